/*
 * Turns a flat set of string and integer fields into the XML property list sent to muxd, and turns
 * the lists muxd sends back into dictionaries. Write emits a fixed prolog, a plist root and one
 * dict with its keys in ordinal order. Parse first streams the text only to bound element depth,
 * then loads it into an XDocument. Value then converts the body recursively into dictionaries,
 * lists, strings, longs, doubles, bools and byte arrays. Int and String pull typed fields out of
 * that result.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace LanmeRia.Wire;

// The XML property lists muxd exchanges, written with XmlWriter and read with XmlReader; a DTD
// is ignored on reading and nesting is bounded.
internal static class MuxPlist
{
    /// <summary>
    /// Value refuses a dict or array deeper than this, counting the top dict as 1. Parse's
    /// streaming check allows one reader level more, so a key or scalar inside the deepest allowed
    /// container still passes it.
    /// </summary>
    public const int DeepestNesting = 32;

    static readonly XmlWriterSettings WriterSettings = new XmlWriterSettings
    {
        Encoding = new System.Text.UTF8Encoding(false),
        Indent = false,
        NewLineHandling = NewLineHandling.None,
    };

    static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings
    {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
    };

    public static byte[] Write(IReadOnlyDictionary<string, object> fields)
    {
        using var stream = new MemoryStream();
        // The writer is disposed before ToArray so that its buffered output reaches the stream.
        // With Indent off, every line break and tab is written by hand.
        using (var writer = XmlWriter.Create(stream, WriterSettings))
        {
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
            writer.WriteWhitespace("\n");
            writer.WriteDocType("plist", "-//Apple//DTD PLIST 1.0//EN",
                "http://www.apple.com/DTDs/PropertyList-1.0.dtd", null);
            writer.WriteWhitespace("\n");
            writer.WriteStartElement("plist");
            writer.WriteAttributeString("version", "1.0");
            writer.WriteWhitespace("\n");
            writer.WriteStartElement("dict");
            // Sorting keys ordinally makes the same fields give the same bytes, whatever order the
            // dictionary holds them in.
            foreach (var (key, value) in fields.OrderBy(field => field.Key, StringComparer.Ordinal))
            {
                writer.WriteWhitespace("\n\t");
                writer.WriteElementString("key", key);
                writer.WriteWhitespace("\n\t");
                switch (value)
                {
                    case string text:
                        writer.WriteElementString("string", text);
                        break;

                    case long number:
                        writer.WriteElementString("integer", number.ToString(CultureInfo.InvariantCulture));
                        break;

                    // Only a boxed long is accepted, so an int value throws here as well;
                    // MuxProtocol's numeric fields are cast to long.
                    default:
                        throw new ArgumentException($"{key}: only strings and integers are written", nameof(fields));
                }
            }

            writer.WriteWhitespace("\n");
            // WriteFullEndElement writes an empty field set as "<dict></dict>" rather than as a
            // self-closing tag.
            writer.WriteFullEndElement();
            writer.WriteWhitespace("\n");
            writer.WriteEndElement();
            writer.WriteWhitespace("\n");
        }

        return stream.ToArray();
    }

    public static Dictionary<string, object> Parse(ReadOnlySpan<byte> xml)
    {
        // A dictionary nested past the depth any muxd message has is refused before the DOM is built.
        var bytes = xml.ToArray();
        XElement root;
        try
        {
            using (var guard = XmlReader.Create(new MemoryStream(bytes), ReaderSettings))
            {
                while (guard.Read())
                {
                    if (guard.NodeType == XmlNodeType.Element && guard.Depth > DeepestNesting + 1)
                    {
                        throw new MuxWireException($"nested more than {DeepestNesting} deep");
                    }
                }
            }

            using var reader = XmlReader.Create(new MemoryStream(bytes), ReaderSettings);
            root = XDocument.Load(reader).Root ?? throw new MuxWireException("empty property list");
        }
        catch (XmlException error)
        {
            // A MuxWireException from the depth pass is not an XmlException and leaves unwrapped.
            // Only XML syntax errors get the "not a property list" message.
            throw new MuxWireException("not a property list: " + error.Message);
        }

        // The body is the first child of a plist root, or the root itself under any other name. A
        // plist with no children, or whose body is not a dict, is refused.
        var body = root.Name.LocalName == "plist" ? root.Elements().FirstOrDefault() : root;
        if (body is null || Value(body, 1) is not Dictionary<string, object> dictionary)
        {
            throw new MuxWireException("the property list is not a dictionary");
        }

        return dictionary;
    }

    public static int? Int(IReadOnlyDictionary<string, object> fields, string key)
    {
        if (!fields.TryGetValue(key, out var value))
        {
            return null;
        }

        switch (value)
        {
            case long number:
                // A long outside int range gives null rather than a truncated value. A real counts
                // only when it is whole and in range, so 3.0 gives 3 while 3.5, NaN or infinity
                // give null. A missing key or any other type also gives null.
                return number is >= int.MinValue and <= int.MaxValue ? (int)number : null;

            case double number:
                return Math.Floor(number) == number && number is >= int.MinValue and <= int.MaxValue
                    ? (int)number
                    : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// A date is kept as its text, so a date field also comes back from here as a string.
    /// </summary>
    public static string? String(IReadOnlyDictionary<string, object> fields, string key) =>
        fields.TryGetValue(key, out var value) ? value as string : null;

    static object? Value(XElement element, int depth)
    {
        var name = element.Name.LocalName;
        if ((name == "dict" || name == "array") && depth > DeepestNesting)
        {
            throw new MuxWireException($"nested more than {DeepestNesting} deep");
        }

        switch (name)
        {
            case "dict":
            {
                var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                using var children = element.Elements().GetEnumerator();
                while (children.MoveNext())
                {
                    // Children must alternate key then value. A non-key where a key belongs, or a
                    // key with nothing after it, is refused, and a repeated key keeps its last
                    // value.
                    if (children.Current.Name.LocalName != "key")
                    {
                        throw new MuxWireException("a dict entry without a key");
                    }

                    var key = children.Current.Value;
                    if (!children.MoveNext())
                    {
                        throw new MuxWireException("no value for " + key);
                    }

                    dictionary[key] = Value(children.Current, depth + 1)!;
                }

                return dictionary;
            }

            case "array":
                return element.Elements().Select(child => Value(child, depth + 1)!).ToList();

            case "date":
            case "string":
                return element.Value;

            case "integer":
                // Surrounding whitespace and a leading sign are allowed. A value outside long
                // range fails TryParse and is refused.
                if (!long.TryParse(element.Value.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                    out var integer))
                {
                    throw new MuxWireException("not an integer: " + element.Value);
                }

                return integer;

            case "real":
                if (!double.TryParse(element.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var real))
                {
                    throw new MuxWireException("not a real: " + element.Value);
                }

                return real;

            case "true":
                return true;

            case "false":
                return false;

            case "data":
                try
                {
                    // Convert.FromBase64String skips whitespace, so line-wrapped data still
                    // decodes.
                    return Convert.FromBase64String(element.Value);
                }
                catch (FormatException)
                {
                    throw new MuxWireException("data that is not base64");
                }

            default:
                throw new MuxWireException("unknown property list element " + element.Name.LocalName);
        }
    }
}
