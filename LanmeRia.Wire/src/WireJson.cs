using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace LanmeRia.Wire;

internal static class WireJson
{
    // Relaxed escaping: the default encoder would turn characters such as ampersands
    // into \u0026, diverging from what the Kotlin client writes.
    private static readonly JsonWriterOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static byte[] Write(Action<Utf8JsonWriter> fields)
    {
        using var buffer = new MemoryStream();
        // The writer is disposed, which flushes it, before ToArray reads the buffer; otherwise the
        // tail of the object could be missing.
        using (var writer = new Utf8JsonWriter(buffer, Options))
        {
            writer.WriteStartObject();
            // The callback writes property pairs only; the braces around them are added here.
            fields(writer);
            writer.WriteEndObject();
        }
        return buffer.ToArray();
    }
}
