using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>The Android Studio MCP server: Studio's own java (<c>jbr\bin\java.exe</c> under its
/// folder) running the bridge jar, which is taken from the old entry, the setup folder's bridge
/// subfolder or the per-user bridge folder; the newest version wins when several match.</summary>
sealed class AndroidStudioSpec : ServerSpec
{
    public override Product Product => Products.AsMcp;
    public override string Name => "android-studio";

    public override JsonObject Build(string folder, Func<string, JsonObject?> existing,
        RegisterEnvironment env)
    {
        // The jar is taken as the old entry's -cp, then the setup folder's "bridge" subfolder, then
        // the per-user bridge folder.
        var oldArgs = Args(existing(Name));
        var cp = ArgValue(oldArgs, "-cp");
        var jar = cp is not null && File.Exists(cp) ? cp : NewestJar(folder, env);
        if (jar is null)
            throw new RegisterException(
                $"The bridge jar (AsMcp-<version>.jar) was not found in " +
                $"{BridgeDirs(folder, env).First()}: reinstall the Android Studio bridge.");

        // Studio is found by --studio, then its usual install folders.
        var studio = ArgValue(oldArgs, "--studio") is { } arg && IsStudioDir(arg)
            ? arg
            : env.AndroidStudioCandidates().FirstOrDefault(IsStudioDir);
        if (studio is null)
            throw new RegisterException(
                "Android Studio was not found (no product-info.json and jbr\\bin\\java.exe in its " +
                "usual folders): install it, then register again.");
        studio = Full(studio);

        return new JsonObject
        {
            ["command"] = Path.Combine(studio, "jbr", "bin", "java.exe"),
            ["args"] = Array(new[]
            {
                "-Xmx64m", "--enable-native-access=ALL-UNNAMED",
                "-cp", Full(jar), "asmcp.StdioBridge", "--studio", studio,
            }),
        };
    }

    /// <summary>The full path without a trailing separator, except on a root.</summary>
    static string Full(string p)
    {
        var f = Path.GetFullPath(p);
        return f.Length <= 3 ? f : f.TrimEnd('\\', '/');
    }

    static bool IsStudioDir(string dir) =>
        File.Exists(Path.Combine(dir, "product-info.json"))
        && File.Exists(Path.Combine(dir, "jbr", "bin", "java.exe"));

    static IEnumerable<string> BridgeDirs(string folder, RegisterEnvironment env)
    {
        var trimmed = folder.TrimEnd('\\', '/');
        if (Path.GetFileName(trimmed).Equals("setup", StringComparison.OrdinalIgnoreCase))
        {
            var parent = Path.GetDirectoryName(trimmed);
            if (parent is not null) yield return Path.Combine(parent, "bridge");
        }
        yield return Path.Combine(trimmed, "bridge");
        yield return Path.Combine(env.LocalAppData, "AsMcp", "bridge");
    }

    static string? NewestJar(string folder, RegisterEnvironment env)
    {
        foreach (var dir in BridgeDirs(folder, env).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(dir)) continue;
            var jars = Directory.EnumerateFiles(dir, "AsMcp-*.jar")
                .Select(p => (Path: p, Version: Version.TryParse(
                    Path.GetFileNameWithoutExtension(p)["AsMcp-".Length..], out var v) ? v : new Version(0, 0)))
                .OrderByDescending(x => x.Version)
                .ThenByDescending(x => File.GetLastWriteTimeUtc(x.Path))
                .ToList();
            if (jars.Count > 0) return jars[0].Path;
        }
        return null;
    }
}
