/*
 * Keeps the settings in one immutable record behind a lock, so each getter reads one consistent
 * snapshot. Load reads the JSON file once and falls back to defaults when it is missing or
 * unreadable. Each setter builds a changed copy of the record and at once rewrites the whole file.
 * If saving fails, the error is logged and the new value stays in memory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanmeRia.Core;

namespace LanmeRia.Host;

/// <summary>
/// The program's settings, kept in a JSON file.
/// </summary>
public sealed class Settings : ISettings
{
    /// <summary>
    /// Camel-case names, and null values are left out, so an unset LastUpdateCheck or StudioScene
    /// never appears in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    private readonly string path;
    private readonly Action<string>? log;
    private readonly Lock gate = new();
    /// <summary>
    /// Only ever replaced whole inside gate, never changed in place.
    /// </summary>
    private Stored stored;

    private Settings(string path, Stored stored, Action<string>? log)
    {
        this.path = path;
        this.stored = stored;
        this.log = log;
    }

    /// <summary>Reads the settings; a missing or damaged file gives the defaults, and the error goes to the log.</summary>
    public static Settings Load(string path, Action<string>? log = null)
    {
        Stored? stored = null;
        try
        {
            if (File.Exists(path))
            {
                // The JSON literal null deserializes to null here, and the fallback below turns
                // that into defaults too.
                stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(path), Json);
            }
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            log?.Invoke($"settings: cannot read {path}, using the defaults: {exception.Message}");
        }

        return new(path, stored ?? new Stored(), log);
    }

    /// <summary>When an update was last checked for.</summary>
    public DateTimeOffset? LastUpdateCheck
    {
        get { using (gate.EnterScope()) return stored.LastUpdateCheck; }
        set => Change(s => s with { LastUpdateCheck = value });
    }

    /// <summary>Whether the picture is mirrored.</summary>
    public bool MirrorPicture
    {
        get { using (gate.EnterScope()) return stored.MirrorPicture; }
        set => Change(s => s with { MirrorPicture = value });
    }

    /// <summary>The studio scene's arrangement (a JSON object).</summary>
    public string? StudioScene
    {
        get { using (gate.EnterScope()) return stored.StudioScene?.GetRawText(); }
        // Text that fails to parse, or isn't an object, is stored as null: "[1]" or "abc" clears
        // the scene.
        set => Change(s => s with { StudioScene = ObjectOrNull(value) });
    }

    private static JsonElement? ObjectOrNull(string? text)
    {
        if (text is null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(text);

            // Clone is needed because the root element belongs to the document, which is disposed
            // when this scope ends.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Change(Func<Stored, Stored> change)
    {
        using (gate.EnterScope())
        {
            // Memory changes before the save, so a failed save still leaves the new value in
            // effect until the program restarts.
            stored = change(stored);
            try
            {
                var folder = Path.GetDirectoryName(Path.GetFullPath(path));
                if (folder is not null)
                {
                    Directory.CreateDirectory(folder);
                }

                // Writing a side file and then moving it over the target keeps the old file whole
                // if writing fails partway.
                var temporary = path + ".new";
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(stored, Json));
                File.Move(temporary, path, overwrite: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                log?.Invoke($"settings: cannot save {path}: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Properties missing from the file keep their defaults: false or null.
    /// </summary>
    private sealed record Stored
    {
        public bool MirrorPicture { get; init; }

        public DateTimeOffset? LastUpdateCheck { get; init; }

        public JsonElement? StudioScene { get; init; }
    }
}
