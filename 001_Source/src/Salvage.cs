using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obrenix.McpRegister;

/// <summary>
/// Recovers what can still be read from a config file that no longer parses
/// as a whole: the `mcpServers` entries that are intact, and optionally the
/// other top-level keys.
/// </summary>
public static class Salvage
{
    /// <summary>
    /// A root object holding whatever `mcpServers` entries can be read, with
    /// the other top-level keys kept when asked to.
    /// </summary>
    public static JsonObject Recover(string text, bool keepOtherKeys)
    {
        var root = new JsonObject();
        bool sawServers = false;

        int top = SkipWs(text, 0);
        if (top < text.Length && text[top] == '{')
        {
            Members(text, top, (key, valueStart, valueEnd) =>
            {
                if (key == JsonEdit.ServersKey && valueStart < text.Length && text[valueStart] == '{')
                {
                    var servers = Servers(text, valueStart);
                    // A repeated `mcpServers` merges into the first one, with
                    // later entries replacing earlier ones of the same name.
                    if (root[key] is JsonObject existing)
                    {
                        foreach (var (k, v) in servers.ToList())
                        {
                            // A node can belong to only one parent, so each entry is detached from
                            // the new object before it is attached to the first one. The ToList
                            // copy lets the loop remove entries while it walks.
                            servers.Remove(k);
                            existing[k] = v;
                        }
                    }
                    else
                    {
                        root[key] = servers;
                    }
                    sawServers = true;
                }
                else if (keepOtherKeys && valueEnd > valueStart && !root.ContainsKey(key))
                {
                    if (Parse(text[valueStart..valueEnd]) is { } v)
                    {
                        root[key] = v;
                    }
                }
            });
        }

        if (!sawServers)
        {
            // No readable top-level `mcpServers` object: look for one
            // anywhere in the text.
            var m = System.Text.RegularExpressions.Regex.Match(text, @"""mcpServers""\s*:\s*\{");
            if (m.Success)
            {
                // Drops any non-object value the other-keys branch kept under this name, so the
                // recovered servers take its place.
                root.Remove(JsonEdit.ServersKey);
                // Index plus length less one is the `{` that ends the match: a 15-character match
                // at 10 puts it at 24. The match may lie inside a nested object or a string.
                root[JsonEdit.ServersKey] = Servers(text, m.Index + m.Length - 1);
            }
        }

        return root;
    }

    /// <summary>
    /// The servers object whose `{` is at <paramref name="open"/>: the whole
    /// object when it parses, else every member whose value parses as an
    /// object on its own.
    /// </summary>
    private static JsonObject Servers(string text, int open)
    {
        // A value with no closing bracket gives -1. That fails end > open, so the object is then
        // read member by member.
        int end = ValueEnd(text, open);
        if (end > open && Parse(text[open..end]) is JsonObject whole)
        {
            return whole;
        }
        var servers = new JsonObject();
        Members(text, open, (key, valueStart, valueEnd) =>
        {
            // Within one servers object a repeated name keeps its first entry, and a value that is
            // not an object is dropped.
            if (valueEnd > valueStart && text[valueStart] == '{' && !servers.ContainsKey(key)
                && Parse(text[valueStart..valueEnd]) is JsonObject entry)
            {
                servers[key] = entry;
            }
        });
        return servers;
    }

    private static JsonNode? Parse(string json)
    {
        try
        {
            var node = JsonNode.Parse(json, default, JsonEdit.Lenient);
            JsonEdit.Touch(node);
            return node;
        }
        catch (JsonException) { return null; }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>
    /// Walk the pairs of the object whose `{` is at <paramref name="open"/>,
    /// reporting each key with the span its value occupies.
    /// </summary>
    private static void Members(string text, int open, Action<string, int, int> found)
    {
        int i = open + 1;
        while (true)
        {
            i = SkipWs(text, i);
            if (i >= text.Length || text[i] == '}')
            {
                return;
            }
            // Commas are skipped one at a time, so repeated or trailing commas do not stop the
            // walk.
            if (text[i] == ',')
            {
                i++;
                continue;
            }
            if (text[i] != '"')
            {
                return; // damaged beyond what this file can still be read for
            }
            int keyEnd = StringEnd(text, i);
            if (keyEnd < 0)
            {
                return;
            }
            // A key that never parses ends the walk here: what has been
            // reported already is the whole of what the walk can take back.
            string? key;
            try
            {
                // Deserializing the quoted span unescapes the key, so an escaped key compares
                // equal to its plain spelling.
                key = JsonSerializer.Deserialize<string>(text[i..keyEnd]);
            }
            catch (JsonException)
            {
                return;
            }
            if (key is null)
            {
                return;
            }
            i = SkipWs(text, keyEnd);
            if (i >= text.Length || text[i] != ':')
            {
                return;
            }
            int valueStart = SkipWs(text, i + 1);
            if (valueStart >= text.Length)
            {
                return;
            }
            int valueEnd = ValueEnd(text, valueStart);
            // Give up on the span after reporting it: everything before it has
            // already been taken, and where it ends decides where to stop.
            found(key, valueStart, valueEnd);
            if (valueEnd < 0)
            {
                return;
            }
            i = valueEnd;
        }
    }

    /// <summary>One past the last character of the value starting at <paramref name="i"/>.</summary>
    private static int ValueEnd(string text, int i)
    {
        char c = text[i];
        if (c == '"')
        {
            return StringEnd(text, i);
        }
        if (c is '[' or '{')
        {
            // Brackets are counted without pairing their kinds. Strings and comments are stepped
            // over so brackets inside them do not count.
            int depth = 0;
            for (int k = i; k < text.Length; k++)
            {
                char d = text[k];
                if (d == '"')
                {
                    k = StringEnd(text, k);
                    if (k < 0)
                    {
                        return -1;
                    }
                    k--; // the loop increment lands past the closing quote
                    continue;
                }
                if (d == '/' && k + 1 < text.Length && text[k + 1] is '/' or '*')
                {
                    int after = SkipComment(text, k);
                    if (after < 0)
                    {
                        return -1;
                    }
                    k = after - 1;
                    continue;
                }
                if (d is '[' or '{')
                {
                    depth++;
                }
                else if (d is ']' or '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return k + 1;
                    }
                }
            }
            return -1;
        }
        int j = i;
        while (j < text.Length && (char.IsLetterOrDigit(text[j]) || text[j] is '-' or '.' or '+'))
        {
            j++;
        }
        // A character that starts no scalar still counts as one, so the walk in Members always
        // moves forward and cannot loop on stray input.
        return j > i ? j : i + 1;
    }

    /// <summary>One past the quote that closes the string at <paramref name="i"/>, or -1.</summary>
    private static int StringEnd(string text, int i)
    {
        for (int j = i + 1; j < text.Length; j++)
        {
            if (text[j] == '\\')
            {
                j++;
            }
            else if (text[j] == '"')
            {
                return j + 1;
            }
            else if (text[j] == '\n')
            {
                return -1; // JSON strings do not span lines
            }
        }
        return -1;
    }

    /// <summary>The character after the comment at <paramref name="i"/>, or -1.</summary>
    private static int SkipComment(string text, int i)
    {
        if (text[i + 1] == '/')
        {
            int nl = text.IndexOf('\n', i);
            // A line comment with no newline runs to the end of the text.
            return nl < 0 ? text.Length : nl + 1;
        }
        int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
        return close < 0 ? -1 : close + 2;
    }

    private static int SkipWs(string text, int i)
    {
        while (i < text.Length)
        {
            // A byte-order mark is skipped like whitespace, so a file that starts with one still
            // reaches its `{`.
            if (char.IsWhiteSpace(text[i]) || text[i] == '\uFEFF')
            {
                i++;
                continue;
            }
            if (text[i] == '/' && i + 1 < text.Length && text[i + 1] is '/' or '*')
            {
                int after = SkipComment(text, i);
                if (after < 0)
                {
                    // An unclosed block comment swallows the rest of the text, so callers see the
                    // end of input.
                    return text.Length;
                }
                i = after;
                continue;
            }
            return i;
        }
        return i;
    }
}
