using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrenix.McpRegister;

/// <summary>One change to the `mcpServers` object: the entry under <paramref name="Name"/> set to
/// <paramref name="Value"/>, or removed when it is null.</summary>
public sealed record ServerEdit(string Name, JsonNode? Value);

/// <summary>
/// Edits MCP config files without reformatting what the user wrote.
///
/// Registering a server has no business rewriting the whole file: the user's
/// layout is theirs. So patching is a splice into the bytes that were already
/// there.
///
/// The JSON model is still the source of truth. The patch path is only taken
/// when re-reading what was written gives back the same tree - otherwise the
/// rewrite is used. Any loss of control becomes at worst loss of layout.
/// </summary>
public static class JsonEdit
{
    /// <summary>
    /// The key under which every MCP client this project registers with
    /// stores its servers.
    /// </summary>
    public const string ServersKey = "mcpServers";

    /// <summary>
    /// Lets JSONC files with comments and trailing commas parse; a strict parse would treat such a
    /// file as broken.
    /// </summary>
    public static readonly JsonDocumentOptions Lenient = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Must accept what Lenient accepts: a file that parses but fails here can never be patched,
    /// only rewritten.
    /// </summary>
    private static readonly JsonReaderOptions LenientReader = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// Keeps non-ASCII text and characters such as + and &amp; unescaped, so inserted values read
    /// as typed; quotes and control characters are still escaped.
    /// </summary>
    private static readonly JavaScriptEncoder Relaxed = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;

    private static readonly JsonSerializerOptions Compact = new() { Encoder = Relaxed };

    internal static readonly JsonSerializerOptions Pretty = new() { Encoder = Relaxed, WriteIndented = true };

    /// <summary>Parse leniently (JSONC, trailing commas), without throwing.</summary>
    public static JsonObject? TryParseObject(string? text)
    {
        try
        {
            // A null text throws ArgumentNullException, which is an ArgumentException, so it ends
            // in null like other unparseable input. An array or scalar root also gives null.
            if (JsonNode.Parse(text!, default, Lenient) is not JsonObject root)
            {
                return null;
            }

            // A parsed object reads its members lazily, so a fault in the
            // file would only surface later, outside this catch. Touching
            // every node here makes it fail now.
            Touch(root);
            return root;
        }
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; } // e.g. duplicate property names
        catch (InvalidOperationException) { return null; }
    }

    // ---- patching ---------------------------------------------------------

    /// <summary>Force full decoding of a parsed node.</summary>
    internal static void Touch(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var (_, child) in obj)
            {
                Touch(child);
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var child in arr)
            {
                Touch(child);
            }
        }
    }

    /// <summary>
    /// The appended break makes a rewritten file end with a line break.
    /// </summary>
    public static string Serialize(JsonObject root) =>
        root.ToJsonString(Pretty) + "\n";

    /// <summary>
    /// Null when the root is null, has no mcpServers, or holds something other than an object
    /// there.
    /// </summary>
    public static JsonObject? Servers(JsonObject? root) =>
        root?[ServersKey] as JsonObject;

    /// <summary>
    /// What the file should contain. Always returns a copy; the root passed
    /// in is left as it was.
    /// </summary>
    public static JsonObject Apply(JsonObject root, IEnumerable<ServerEdit> edits)
    {
        // A node can have only one parent, so edit values are cloned as well before they join the
        // copy.
        var copy = (JsonObject)root.DeepClone();
        foreach (var edit in edits)
        {
            // Looked up again on each pass, since an earlier edit may have created the object.
            var servers = copy[ServersKey] as JsonObject;
            if (servers is null)
            {
                // Removing from a missing or non-object mcpServers changes nothing, and no empty
                // object is made for it.
                if (edit.Value is null)
                {
                    continue;
                }
                servers = new JsonObject();
                // A non-object mcpServers is replaced at its own position; a missing one goes to
                // the end of the root, which is where Insert puts it too.
                copy[ServersKey] = servers;
            }
            if (edit.Value is null)
            {
                servers.Remove(edit.Name);
            }
            else
            {
                // An existing name keeps its position and a new one goes last. When two edits name
                // the same server, the later one wins.
                servers[edit.Name] = edit.Value.DeepClone();
            }
        }
        return copy;
    }

    /// <summary>
    /// Whether applying <paramref name="edits"/> would change nothing.
    /// </summary>
    public static bool IsNoOp(JsonObject? root, IEnumerable<ServerEdit> edits)
    {
        var servers = Servers(root);
        foreach (var edit in edits)
        {
            var cur = servers?[edit.Name];
            bool has = servers?.ContainsKey(edit.Name) ?? false;
            // A removal changes something when the name is there; a set changes something when the
            // name is missing or holds a different value. An empty edit list is a no-op.
            if (edit.Value is null ? has : !has || !JsonNode.DeepEquals(cur, edit.Value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Bytes to write: the result of splicing <paramref name="edits"/> into
    /// <paramref name="utf8"/>, if that parses back to what
    /// <see cref="Apply"/> describes - including its member order, so a
    /// patched file can never end up different from what was committed to -
    /// else a full rewrite. Comments and the
    /// original layout are kept on the patch path, which is the common one.
    /// </summary>
    public static byte[] Patch(byte[] utf8, IReadOnlyList<ServerEdit> edits, out bool reformatted)
    {
        // Throws InvalidDataException before any splicing when the bytes are not a JSON object.
        var expected = Apply(
            TryParseObject(Encoding.UTF8.GetString(utf8))
                ?? throw new InvalidDataException("the file is not a JSON object"),
            edits);

        reformatted = false;
        try
        {
            var patched = utf8;
            // Each edit is located afresh on the current bytes, because a splice moves every
            // offset after it.
            foreach (var edit in edits)
            {
                patched = PatchOne(patched, edit);
            }

            // Byte-correct is not enough: a rewrite serializes the tree it
            // built, an edit inserts new keys at the end, so a patch that got
            // the structure right can still put entries in a different order.
            if (TryParseObject(Encoding.UTF8.GetString(patched)) is { } got
                && JsonNode.DeepEquals(got, expected)
                && SameOrder(got, expected))
            {
                return patched;
            }
        }
        catch (Exception e) when (
            e is JsonException or InvalidOperationException
              or ArgumentException or IndexOutOfRangeException)
        {
            // Fall through to the rewrite.
        }

        // Reached both when the patch threw and when it parsed back to something other than
        // expected.
        reformatted = true;
        return Encoding.UTF8.GetBytes(Serialize(expected));
    }

    /// <summary>The key order of everything a patch writes, not just which keys exist.</summary>
    private static bool SameOrder(JsonObject a, JsonObject b)
    {
        // Only the root and mcpServers levels are compared: they are the only objects Insert adds
        // keys to.
        static IEnumerable<string> Keys(JsonObject? o) => o?.Select(p => p.Key) ?? [];
        return Keys(a).SequenceEqual(Keys(b))
            && Keys(Servers(a)).SequenceEqual(Keys(Servers(b)));
    }

    /// <summary>
    /// The byte span of every member of the root object and of its
    /// `mcpServers` object, found by walking the token stream. The JSON
    /// model cannot do this: it thinks in values.
    /// </summary>
    private static (Obj Root, Obj? Servers) Locate(byte[] utf8)
    {
        var reader = new Utf8JsonReader(utf8, LenientReader);

        // Empty input or a non-object root throws, and Patch turns that into a rewrite.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
        {
            throw new InvalidOperationException("root is not an object");
        }
        var root = new Obj { Start = (int)reader.TokenStartIndex };
        Obj? servers = null;

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject)
            {
                root.End = (int)reader.TokenStartIndex;
                break;
            }

            // With comments skipped, the only tokens at this level are property names and the end
            // of the object.
            string name = reader.GetString()!;
            // The offset of the name's opening quote, so a cut from here takes the whole pair.
            int start = (int)reader.TokenStartIndex;
            reader.Read();
            int valueStart = (int)reader.TokenStartIndex;
            var t = reader.TokenType;

            if (t == JsonTokenType.StartObject && name == ServersKey)
            {
                var inner = new Obj { Start = valueStart };
                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.EndObject)
                    {
                        inner.End = (int)reader.TokenStartIndex;
                        break;
                    }
                    string inName = reader.GetString()!;
                    int inStart = (int)reader.TokenStartIndex;
                    reader.Read();
                    int inValueStart = (int)reader.TokenStartIndex;
                    var inType = reader.TokenType;
                    if (inType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                    {
                        reader.Skip();
                    }
                    // After Skip, BytesConsumed is one past the closing bracket; after a scalar it
                    // is one past the token, closing quote included.
                    inner.Members.Add(new Member(inName, inStart, inValueStart, (int)reader.BytesConsumed, inType));
                }
                servers = inner;
            }
            else if (t is JsonTokenType.StartObject or JsonTokenType.StartArray)
            {
                // Skipped so that members of nested values are not read as root members.
                reader.Skip();
            }

            // mcpServers is recorded here too, its ValueEnd one past its closing brace.
            root.Members.Add(new Member(name, start, valueStart, (int)reader.BytesConsumed, t));
        }

        // Only the last mcpServers counts; if it is not an object there is
        // no servers object to add entries to.
        if (root.Members.LastOrDefault(m => m.Name == ServersKey) is { } last
            && last.Type != JsonTokenType.StartObject)
        {
            servers = null;
        }
        return (root, servers);
    }

    private static byte[] PatchOne(byte[] utf8, ServerEdit e)
    {
        var (root, servers) = Locate(utf8);
        // A CRLF file gets CRLF in everything inserted.
        string nl = NewLine(utf8);

        if (servers is null)
        {
            if (e.Value is null)
            {
                return utf8;
            }

            // No mcpServers object: replace a non-object one in place, or
            // add one after whatever already exists.
            var section = new JsonObject { [e.Name] = e.Value.DeepClone() };
            if (root.Members.LastOrDefault(m => m.Name == ServersKey) is { } existing)
            {
                string? indent = LineIndent(utf8, existing.NameStart);
                // A null indent means the name shares its line with other text, so the value is
                // written on one line.
                string unit = indent is null ? "" : Unit(utf8, LeadingIndent(utf8, root.Start), indent);
                return Splice(utf8, existing.ValueStart, existing.ValueEnd,
                    Value(section, indent, unit, nl));
            }
            return Insert(utf8, root, ServersKey, section, nl);
        }

        // Matching is case-sensitive; take the last occurrence.
        var m0 = servers.Members.LastOrDefault(m => m.Name == e.Name);
        if (e.Value is null)
        {
            if (m0 is null)
            {
                return utf8;
            }
            // Remove the pair with one separator: the one after it if
            // another member follows, else the one before it.
            int idx = servers.Members.IndexOf(m0);
            // Not the last member: cut up to the next name, taking the comma and whitespace after
            // it. "a": 1, "b": 2 becomes "b": 2.
            if (idx + 1 < servers.Members.Count)
            {
                return Splice(utf8, m0.NameStart, servers.Members[idx + 1].NameStart, "");
            }
            // Last of several: cut from the previous value's end, taking the comma before, so the
            // text before the closing brace stays.
            if (idx > 0)
            {
                return Splice(utf8, servers.Members[idx - 1].ValueEnd, m0.ValueEnd, "");
            }
            // Only member: also take a trailing comma, which the lenient reader allowed, so the
            // object is left empty.
            int end = m0.ValueEnd;
            int j = SkipSpace(utf8, end);
            if (j < utf8.Length && utf8[j] == (byte)',')
            {
                end = j + 1;
            }
            return Splice(utf8, m0.NameStart, end, "");
        }

        if (m0 is not null)
        {
            string? indent = LineIndent(utf8, m0.NameStart);
            string unit = indent is null ? "" : Unit(utf8, LeadingIndent(utf8, servers.Start), indent);
            // Only the value span changes; the name and everything around it stay as written.
            return Splice(utf8, m0.ValueStart, m0.ValueEnd, Value(e.Value, indent, unit, nl));
        }
        return Insert(utf8, servers, e.Name, e.Value, nl);
    }

    /// <summary>
    /// Add a pair to an object, after whatever it already has.
    ///
    /// Where the object's members share their line with something else, or
    /// the file has no line breaks at all, the pair goes in compact. Otherwise
    /// it goes on its own line, indented like the members around it.
    /// </summary>
    private static byte[] Insert(byte[] utf8, Obj obj, string key, JsonNode value, string nl)
    {
        string keyJson = JsonSerializer.Serialize(key, Compact);

        // The indent of the line the opening brace is on, not the brace's column.
        string leading = LeadingIndent(utf8, obj.Start);

        if (obj.Members.Count > 0)
        {
            var last = obj.Members[^1];
            // The first member decides the style: if it shares its line, as in {"a": 1}, the pair
            // goes in compact.
            string? memberIndent = LineIndent(utf8, obj.Members[0].NameStart);
            if (memberIndent is null)
            {
                // Inserting right after the last value leaves any trailing comma after the new
                // pair.
                return Splice(utf8, last.ValueEnd, last.ValueEnd,
                    "," + keyJson + ":" + Value(value, null, "", nl));
            }
            string unit = Unit(utf8, leading, memberIndent);
            return Splice(utf8, last.ValueEnd, last.ValueEnd,
                "," + nl + memberIndent + keyJson + ": " + Value(value, memberIndent, unit, nl));
        }

        // An empty object in a file without line breaks: {} becomes {"k":...}.
        if (Array.IndexOf(utf8, (byte)'\n') < 0)
        {
            return Splice(utf8, obj.Start + 1, obj.Start + 1,
                keyJson + ":" + Value(value, null, "", nl));
        }

        // The pair gets its own line one unit deeper, and the closing brace a line of its own at
        // the opening line's indent.
        string childIndent = leading + DefaultUnit(utf8);
        string insert = nl + childIndent
            + keyJson + ": " + Value(value, childIndent, DefaultUnit(utf8), nl)
            + nl + leading;

        // Whitespace-only content is replaced so no blank lines remain; anything else, such as a
        // comment, ends up after the new pair.
        bool onlyWhitespace = true;
        for (int i = obj.Start + 1; i < obj.End; i++)
        {
            if (!IsSpace(utf8[i]))
            {
                onlyWhitespace = false;
                break;
            }
        }
        return onlyWhitespace
            ? Splice(utf8, obj.Start + 1, obj.End, insert)
            : Splice(utf8, obj.Start + 1, obj.Start + 1, insert);
    }

    /// <summary>
    /// Serialize a value the way the generated file will hold it: one line
    /// when the surroundings are one, otherwise indented to where it lands.
    /// </summary>
    private static string Value(JsonNode value, string? indent, string unit, string nl)
    {
        if (indent is null || unit.Length == 0)
        {
            return value.ToJsonString(Compact);
        }

        // The writer repeats one character, which is why Unit only returns runs of spaces or of
        // tabs; NewLine only ever yields \n or \r\n.
        var opts = new JsonWriterOptions
        {
            Encoder = Relaxed,
            Indented = true,
            IndentCharacter = unit[0],
            IndentSize = unit.Length,
            NewLine = nl,
        };
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, opts))
        {
            value.WriteTo(writer);
        }
        // The writer indents from column zero; adding the member's indent after every break moves
        // the block to where it lands. Breaks inside strings are escaped, so only the writer's own
        // match. With indent and unit "  ", {\n  "a": 1\n} becomes {\n    "a": 1\n  }.
        return Encoding.UTF8.GetString(stream.ToArray()).Replace(nl, nl + indent);
    }

    /// <summary>The unit one value's lines add on top of its own.</summary>
    private static string Unit(byte[] utf8, string parentIndent, string memberIndent)
    {
        // A parent of "  " and a member of "    " give "  ". A member no deeper than its parent,
        // or mixed tabs and spaces, falls back to the file's unit.
        if (memberIndent.Length > parentIndent.Length
            && memberIndent.StartsWith(parentIndent, StringComparison.Ordinal))
        {
            string u = memberIndent[parentIndent.Length..];
            if (u.All(c => c == ' ') || u.All(c => c == '\t'))
            {
                return u;
            }
        }
        return DefaultUnit(utf8);
    }

    /// <summary>
    /// The file's own indentation unit, found rather than assumed, so a
    /// four-space document gets four-space entries and a tabbed one tabs.
    /// Two spaces when none can be found.
    /// </summary>
    private static string DefaultUnit(byte[] utf8)
    {
        // The first indented line is taken as one level deep; a run longer than 16 is not used and
        // gives two spaces.
        for (int i = 0; i + 1 < utf8.Length; i++)
        {
            if (utf8[i] == (byte)'\n' && (utf8[i + 1] == ' ' || utf8[i + 1] == '\t'))
            {
                byte c = utf8[i + 1];
                int n = 0;
                while (i + 1 + n < utf8.Length && utf8[i + 1 + n] == c)
                {
                    n++;
                }
                if (n is <= 0 or > 16)
                {
                    break;
                }
                return new string((char)c, n);
            }
        }
        return "  ";
    }

    /// <summary>The blank prefix of the line a byte is on, if the line is blank before it.</summary>
    private static string? LineIndent(byte[] utf8, int pos)
    {
        int start = pos;
        // Empty, not null, when pos is at the start of its line.
        while (start > 0 && utf8[start - 1] != (byte)'\n')
        {
            if (utf8[start - 1] != (byte)' ' && utf8[start - 1] != (byte)'\t')
            {
                return null;
            }
            start--;
        }
        return Encoding.ASCII.GetString(utf8, start, pos - start);
    }

    /// <summary>The whitespace at the start of the line a byte is on.</summary>
    private static string LeadingIndent(byte[] utf8, int pos)
    {
        // Unlike LineIndent, other text after the blank prefix is allowed.
        int start = pos;
        while (start > 0 && utf8[start - 1] != (byte)'\n')
        {
            start--;
        }
        int end = start;
        while (end < pos && (utf8[end] == (byte)' ' || utf8[end] == (byte)'\t'))
        {
            end++;
        }
        return Encoding.ASCII.GetString(utf8, start, end - start);
    }

    private static string NewLine(byte[] utf8)
    {
        int i = Array.IndexOf(utf8, (byte)'\n');
        // Decided by the first line break only; i > 0 keeps i - 1 in range. No break at all gives
        // \n.
        return i > 0 && utf8[i - 1] == (byte)'\r' ? "\r\n" : "\n";
    }

    private static bool IsSpace(byte b) =>
        b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n';

    private static int SkipSpace(byte[] utf8, int i)
    {
        while (i < utf8.Length && IsSpace(utf8[i]))
        {
            i++;
        }
        return i;
    }

    private static byte[] Splice(byte[] utf8, int start, int end, string insert)
    {
        // Offsets count bytes, so the insert is measured in UTF-8 bytes. Replacing bytes 3 to 5 of
        // 10 with 4 bytes gives 12. start == end inserts, "" deletes, and the input array is never
        // written to.
        byte[] ins = Encoding.UTF8.GetBytes(insert);
        var result = new byte[utf8.Length - (end - start) + ins.Length];
        Buffer.BlockCopy(utf8, 0, result, 0, start);
        Buffer.BlockCopy(ins, 0, result, start, ins.Length);
        Buffer.BlockCopy(utf8, end, result, start + ins.Length, utf8.Length - end);
        return result;
    }

    /// <summary>
    /// Where a member sits in the byte buffer. ValueStart is the first byte
    /// of the value, and ValueEnd one past its last, not counting a
    /// separating comma.
    /// </summary>
    private sealed record Member(
        string Name, int NameStart, int ValueStart, int ValueEnd, JsonTokenType Type);

    /// <summary>
    /// Start and End are the indices of the braces; Members are in file order.
    /// </summary>
    private sealed class Obj
    {
        public int Start;
        public int End;
        public readonly List<Member> Members = [];
    }
}
