/*
 * Reads Owlcat-style localization JSON and finds each translatable string token together with its
 * byte position in the file. Scan is shared by both paths. ReadIndex passes each slot's value and
 * key to LocalizationFormats.AddIndex. Apply looks up each slot's key in the edits, re-encodes the
 * strings that changed, and splices them into a copy of the original bytes. Bytes outside the
 * replaced tokens are copied unchanged. When a file has a "strings" key, only slots from that
 * section are used; otherwise top-level string properties are used.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zalredex.Install.Personal;

/// <summary>
/// Owlcat localization <c>*.json</c>. Translatable text lives under the <c>"strings"</c> key,
/// either as an object keyed by GUID or as an array of <c>Key</c>/<c>Value</c> entries.
/// Files without a <c>"strings"</c> key fall back to plain top-level string properties.
/// Edits are spliced into the original bytes, so everything else stays untouched.
/// </summary>
internal sealed class OwlcatJsonFormat : ILocalizationFormat
{
    /// <summary>
    /// Start is an absolute byte offset into the whole file, BOM included, and points at the
    /// opening quote. Length spans the raw token with both quotes, so "abc" gives Length 5.
    /// </summary>
    internal readonly record struct Slot(string Key, int Start, int Length, string Value);

    /// <summary>
    /// Trailing commas and comments are accepted. Nesting deeper than 64 makes the reader throw,
    /// which Scan turns into an empty result.
    /// </summary>
    private static readonly JsonReaderOptions ReaderOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 64,
    };

    public string Name => "json";

    public bool CanHandle(string relativePath)
        => relativePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    public Dictionary<string, List<string>> ReadIndex(byte[] english)
    {
        var index = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var slot in Scan(english))
            LocalizationFormats.AddIndex(index, slot.Value, slot.Key);
        return index;
    }

    public (byte[]? Output, int Count) Apply(byte[] turkish, IReadOnlyDictionary<string, string> edits)
    {
        var replacements = new List<(int Start, int Length, byte[] Replacement)>();
        foreach (var slot in Scan(turkish))
            if (edits.TryGetValue(slot.Key, out var replacement) && slot.Value != replacement)
                replacements.Add((
                    slot.Start,
                    slot.Length,
                    [
                        (byte)'"',
                        ..JsonEncodedText.Encode(replacement, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).EncodedUtf8Bytes,
                        (byte)'"',
                    ]));

        // A null output tells the caller there is nothing to write.
        if (replacements.Count == 0)
            return (null, 0);

        // The splice loop only moves forward through the source, so replacements must be in offset
        // order. Slots are distinct tokens and never overlap.
        replacements.Sort((a, b) => a.Start.CompareTo(b.Start));
        // The size grows or shrinks by each replacement's length difference. For example, a
        // 100-byte file with one 5-byte token replaced by 8 bytes gives 103.
        var output = new byte[turkish.Length + replacements.Sum(r => r.Replacement.Length - r.Length)];
        var readPos = 0;
        var writePos = 0;
        foreach (var (start, length, replacement) in replacements)
        {
            // Copy the untouched gap before this token, write the new token, then skip past the
            // old one.
            turkish.AsSpan(readPos, start - readPos).CopyTo(output.AsSpan(writePos));
            writePos += start - readPos;
            replacement.CopyTo(output.AsSpan(writePos));
            writePos += replacement.Length;
            readPos = start + length;
        }

        // Copy whatever follows the last replaced token.
        turkish.AsSpan(readPos).CopyTo(output.AsSpan(writePos));
        return (output, replacements.Count);
    }

    /// <summary>Parses both plain top-level string keys and the GUID-keyed <c>strings</c> object.</summary>
    internal static List<Slot> Scan(byte[] bytes)
    {
        // The reader starts after a UTF-8 BOM. The offset is added back when positions are
        // recorded so they index the original array.
        var offset = LocalizationFormats.HasBom(bytes) ? 3 : 0;
        var strings = new List<Slot>();
        var top = new List<Slot>();
        bool hasStringsKey = false;
        try
        {
            var reader = new Utf8JsonReader(bytes.AsSpan(offset), ReaderOptions);
            // Set when a top-level "strings" name is read; the very next token decides whether a
            // strings section opens.
            bool expectStringsValue = false;
            bool inStrings = false;
            bool inStringsEntry = false;
            string? pendingKey = null;          // PropertyName awaiting its value token
            string? pendingEntryName = null;    // "Key"/"Value" name within a strings entry
            string? entryKey = null;            // captured Key guid within entry
            Slot? entryValue = null;            // captured Value slot within entry

            while (reader.Read())
            {
                // Depth 1 holds root properties and the strings container. Depth 2 holds GUID
                // properties or array entry objects. Depth 3 holds Key/Value properties inside
                // entries.
                int depth = reader.CurrentDepth;
                switch (reader.TokenType)
                {
                    case JsonTokenType.PropertyName:
                        var name = reader.GetString()!;
                        if (depth == 1 && !inStrings && name.Equals("strings", StringComparison.OrdinalIgnoreCase))
                        {
                            expectStringsValue = true;
                            hasStringsKey = true;
                            pendingKey = null;
                        }
                        else if (depth == 1)
                        {
                            // "$id" properties are never offered as top-level slots.
                            pendingKey = name is "$id" ? null : name;
                        }
                        else if (inStrings && !inStringsEntry && depth == 2)
                        {
                            // GUID key of a strings entry.
                            pendingKey = name;
                        }
                        else if (inStrings && inStringsEntry && depth == 3)
                        {
                            pendingEntryName = name;
                        }
                        break;

                    case JsonTokenType.StartObject:
                    case JsonTokenType.StartArray:
                        if (expectStringsValue && depth == 1)
                        {
                            inStrings = true;
                            // Array form means entries are objects carrying Key and Value; object
                            // form means GUID-named string properties.
                            inStringsEntry = reader.TokenType == JsonTokenType.StartArray;
                        }
                        else if (inStrings && inStringsEntry && depth == 2)
                        {
                            // Each new entry object starts with no captured Key or Value.
                            entryKey = null;
                            entryValue = null;
                        }
                        // Any container start clears pending names, so strings nested under a
                        // property are not attributed to it.
                        expectStringsValue = false;
                        pendingKey = null;
                        pendingEntryName = null;
                        break;

                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        if (inStrings && inStringsEntry && depth == 2 && reader.TokenType == JsonTokenType.EndObject)
                        {
                            // Entries lacking either a Key or a string Value are dropped. Key and
                            // Value may appear in either order.
                            if (entryKey is not null && entryValue is { } v)
                                strings.Add(v with { Key = entryKey });
                            entryKey = null;
                            entryValue = null;
                        }
                        else if (inStrings && depth == 1)
                        {
                            // The strings container closes at depth 1, which ends strings mode.
                            inStrings = false;
                        }
                        pendingKey = null;
                        pendingEntryName = null;
                        break;

                    case JsonTokenType.String:
                        // TokenStartIndex points at the opening quote. ValueSpan holds the raw,
                        // still-escaped bytes, so adding 2 gives the exact token length in the
                        // file.
                        var start = offset + (int)reader.TokenStartIndex;
                        var length = reader.ValueSpan.Length + 2;
                        var value = reader.GetString()!;
                        if (inStrings && !inStringsEntry && depth == 2 && pendingKey is not null)
                        {
                            strings.Add(new Slot(pendingKey, start, length, value));
                        }
                        else if (inStrings && inStringsEntry && depth == 3 && pendingEntryName is not null)
                        {
                            // Key and Value names match case-insensitively. Other entry properties
                            // are ignored.
                            if (pendingEntryName.Equals("Key", StringComparison.OrdinalIgnoreCase))
                                entryKey = value;
                            else if (pendingEntryName.Equals("Value", StringComparison.OrdinalIgnoreCase))
                                entryValue = new Slot("", start, length, value);
                        }
                        else if (!inStrings && depth == 1 && pendingKey is not null)
                        {
                            top.Add(new Slot(pendingKey, start, length, value));
                        }
                        expectStringsValue = false;
                        pendingKey = null;
                        pendingEntryName = null;
                        break;

                    default:
                        // Numbers, booleans and null consume any pending name, so they never
                        // produce slots.
                        expectStringsValue = false;
                        pendingKey = null;
                        pendingEntryName = null;
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Malformed JSON, or a string that is not UTF-8 (GetString throws
            // InvalidOperationException), yields no slots, so ReadIndex returns an empty index and
            // Apply changes nothing.
            return [];
        }

        // A "strings" key suppresses top-level slots even when its section yields none.
        return hasStringsKey ? strings : top;
    }
}
