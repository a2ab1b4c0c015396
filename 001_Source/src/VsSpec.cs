using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>The Visual Studio MCP server: the bridge executable in the given folder, registered
/// as "visualstudio", or under the fallback name when "visualstudio" belongs to another server.</summary>
sealed class VsSpec : ServerSpec
{
    /// <summary>The name used when <see cref="Name"/> belongs to another MCP server.</summary>
    public const string FallbackName = "visualstudio-obrenix";

    public override Product Product => Products.VsMcp;
    public override string Name => "visualstudio";
    public override IReadOnlyList<string> Names => new[] { Name, FallbackName };

    public override JsonObject Build(string folder, Func<string, JsonObject?> existing,
        RegisterEnvironment env)
    {
        var bridge = Path.Combine(folder, "VsMcpBridge.exe");
        if (!File.Exists(bridge))
            throw new RegisterException(
                $"VsMcpBridge.exe is missing from {folder}: reinstall the Visual Studio bridge.");
        return new JsonObject
        {
            ["command"] = bridge,
            ["args"] = new JsonArray(),
        };
    }

    /// <summary>Whether an entry is ours: its command line points at the bridge or at a local MCP endpoint.</summary>
    public static bool IsOurs(JsonNode entry)
    {
        if (entry is not JsonObject obj) return false;
        var sb = new System.Text.StringBuilder();
        if (obj["command"] is JsonValue value && value.TryGetValue<string>(out var command))
            sb.Append(command);
        foreach (var a in Args(obj)) sb.Append(' ').Append(a);
        var blob = sb.ToString();
        return Regex.IsMatch(blob, @"127\.0\.0\.1:\d+/mcp")
            || Regex.IsMatch(blob, @"VsMcpBridge\.exe", RegexOptions.IgnoreCase);
    }

    /// <summary>Something already sits under that key.</summary>
    private static bool Present(JsonObject? servers, string name) =>
        servers is not null && servers.ContainsKey(name) && servers[name] is not null;

    public override IReadOnlyList<ServerEdit>? Edits(JsonObject? servers, JsonObject entry,
        out string? note)
    {
        note = null;
        // Name is reclaimed when empty or already ours, so the fallback is used only while another
        // server holds Name.
        if (!Present(servers, Name) || IsOurs(servers![Name]!))
        {
            // IsOurs returns false for a missing or null node, so the fallback entry is removed
            // only when ours sits there.
            var edits = new List<ServerEdit> { new(Name, entry) };
            // An entry of ours still under the fallback name would mean two servers at once.
            if (servers is not null && IsOurs(servers[FallbackName]!))
                edits.Add(new ServerEdit(FallbackName, null));
            return edits;
        }
        // Another server's entry under the fallback is never overwritten.
        if (!Present(servers, FallbackName) || IsOurs(servers![FallbackName]!))
        {
            note = $"\"{Name}\" belongs to another MCP server, so the Visual Studio bridge " +
                   $"went in as \"{FallbackName}\"";
            return new[] { new ServerEdit(FallbackName, entry) };
        }
        note = $"\"{Name}\" and \"{FallbackName}\" both belong to other MCP servers: " +
               "the Visual Studio bridge was not added (add it by hand under another name)";
        // Null means no edit; only the note reports why.
        return null;
    }
}
