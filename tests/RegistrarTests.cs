/*
 * Checks Registrar's edits to Claude's settings files inside a temporary tree. Comments, layout
 * and byte order marks must survive, and broken files are rebuilt only on a yes. Name clashes,
 * per-product arguments and missing install files are covered too. TestRegisterEnvironment points
 * every settings path, LocalAppData and the Android Studio candidates into its own folder, so
 * Register touches no real user file. Install creates the empty files a server install needs, and
 * the helpers Code and Servers read back the Claude Code result and the mcpServers object.
 */
using System.Text;
using System.Text.Json.Nodes;
using Obrenix.Licensing;
using Obrenix.McpRegister;

namespace McpManager.Tests;

/// <summary>Claude's settings files and the servers' install folders under a temporary folder.</summary>
sealed class TestRegisterEnvironment : RegisterEnvironment, IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("obrenix-register-").FullName;

    /// <summary>
    /// Each override redirects a real user location into Root.
    /// </summary>
    public override string ClassicDesktopConfig => Path.Combine(Root, "Roaming", "Claude", "claude_desktop_config.json");

    public override string ClaudeCodeConfig => Path.Combine(Root, ".claude.json");

    public override string LocalAppData => Path.Combine(Root, "Local");

    /// <summary>
    /// Two candidates, so a test can make the first unusable and see the second chosen.
    /// </summary>
    public override IReadOnlyList<string> AndroidStudioCandidates() => [Path.Combine(Root, "Studio0"), Path.Combine(Root, "Studio1")];

    /// <summary>An install folder of <paramref name="name"/> holding the given (empty) files.</summary>
    public string Install(string name, params string[] files)
    {
        var folder = Path.Combine(Root, "install", name);
        Directory.CreateDirectory(folder);
        foreach (var file in files)
        {
            // Creates subfolders for nested names such as "server/GitMcp.Server.exe" before
            // writing the empty file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), "");
        }
        return folder;
    }

    /// <summary>
    /// A Git install whose server executable sits in the "server" subfolder, where the registrar
    /// looks for it.
    /// </summary>
    public ServerInstall Git() => new(Products.GitMcp, Install("git", "server/GitMcp.Server.exe"));

    public void Dispose() => Directory.Delete(Root, true);
}

public class RegistrarTests
{
    /// <summary>
    /// Single throws unless the report holds exactly one Claude Code result.
    /// </summary>
    private static ConfigResult Code(RegisterReport report) => report.Configs.Single(c => c.Kind == ConfigKind.ClaudeCode);

    /// <summary>
    /// Parses the file and returns its mcpServers object; the null-forgiving operator assumes the
    /// file holds one.
    /// </summary>
    private static JsonObject Servers(string path) => JsonEdit.Servers(JsonEdit.TryParseObject(File.ReadAllText(path)))!;

    [Fact]
    public void ServersGoIntoAClaudeCodeFileKeepingItsCommentsAndLayout()
    {
        using var env = new TestRegisterEnvironment();
        // The existing file has a line comment, a setting and a blender-csharp entry carrying its
        // own env block.
        var original = "{\n    // mine\n    \"theme\": \"dark\",\n    \"mcpServers\": {\n"
            + "        \"blender-csharp\": { \"command\": \"old\", \"env\": { \"PORT\": \"1\" } }\n    }\n}\n";
        File.WriteAllText(env.ClaudeCodeConfig, original);
        ServerInstall[] servers =
        [
            env.Git(),
            new(Products.PcHardwareMcp, env.Install("pc", "server/PCHardwareMcp.Server.exe")),
            new(Products.BlenderMcp, env.Install("blender", "server/BlenderMcp.Server.exe")),
        ];

        // The confirm callback throws, so the test fails if a valid file ever leads to a rebuild
        // question.
        var report = Registrar.Register(servers, env, _ => throw new InvalidOperationException());

        var result = Code(report);
        Assert.Equal(RegisterStatus.Registered, result.Status);
        // Entry names follow the order of the servers given, not the order in the file.
        Assert.Equal(["git", "pc-hardware", "blender-csharp"], result.Names);
        // The backup holds the file exactly as it was before the edit.
        Assert.Equal(original, File.ReadAllText(result.Backup!));
        var text = File.ReadAllText(env.ClaudeCodeConfig);
        // The comment and the four-space layout are kept, and the existing entry stays first in
        // place, rewritten with its command.
        Assert.StartsWith("{\n    // mine\n    \"theme\": \"dark\",\n    \"mcpServers\": {\n        \"blender-csharp\": {\n            \"command\": ", text);
        var blender = Servers(env.ClaudeCodeConfig)["blender-csharp"]!;
        Assert.Equal(Path.Combine(servers[2].Folder, "server", "BlenderMcp.Server.exe"), (string?)blender["command"]);
        // The entry's env survives while its command is replaced by the new install path.
        Assert.Equal("1", (string?)blender["env"]!["PORT"]);
        // The git entry is started with the single argument --stdio.
        Assert.Equal(["--stdio"], Servers(env.ClaudeCodeConfig)["git"]!["args"]!.AsArray().Select(a => (string?)a));
        Assert.Empty(report.ServerProblems);

        // Registering the same servers again changes nothing and reports Unchanged; the decline
        // callback is never needed.
        Assert.Equal(RegisterStatus.Unchanged, Code(Registrar.Register(servers, env, _ => false)).Status);
        Assert.Equal(text, File.ReadAllText(env.ClaudeCodeConfig));
    }

    [Fact]
    public void ABrokenClaudeCodeFileIsRebuiltOnlyAfterAYes()
    {
        using var env = new TestRegisterEnvironment();
        // The "cut" entry and the file itself end mid-value, so the file is not valid JSON.
        var broken = "{\n  \"theme\": \"dark\",\n  \"mcpServers\": {\n    \"other\": { \"command\": \"x\" },\n    \"cut\": { \"command\": \n";
        File.WriteAllText(env.ClaudeCodeConfig, broken);
        ServerInstall[] git = [env.Git()];
        ClaudeCodeRebuildQuestion? asked = null;

        // The callback records the question and declines.
        var no = Code(Registrar.Register(git, env, q => { asked = q; return false; }));

        Assert.Equal(RegisterStatus.Skipped, no.Status);
        // After a no, the broken file stays byte for byte as it was.
        Assert.Equal(Encoding.UTF8.GetBytes(broken), File.ReadAllBytes(env.ClaudeCodeConfig));
        // Only the intact entry "other" is recovered; settings list the other top-level members,
        // here "theme", without mcpServers.
        Assert.Equal(["other"], asked!.Servers);
        Assert.Equal(["theme"], asked.Settings);

        var yes = Code(Registrar.Register(git, env, _ => true));

        Assert.Equal(RegisterStatus.Repaired, yes.Status);
        // Each run makes its own backup, and both hold the broken text.
        Assert.NotEqual(no.Backup, yes.Backup);
        Assert.Equal(broken, File.ReadAllText(yes.Backup!));
        Assert.Equal(broken, File.ReadAllText(no.Backup!));
        // The rebuilt file keeps the recovered server first and appends git after it.
        Assert.Equal(["other", "git"], Servers(env.ClaudeCodeConfig).Select(p => p.Key));
        Assert.Equal("dark", (string?)JsonEdit.TryParseObject(File.ReadAllText(env.ClaudeCodeConfig))!["theme"]);
    }

    [Fact]
    public void DesktopConfigsAreSkippedCreatedOrFoundInTheirPackages()
    {
        using var env = new TestRegisterEnvironment();
        ServerInstall[] git = [env.Git()];

        // With no Claude folder, no Claude Code file and no Store package, only the classic and
        // Claude Code results appear, both Skipped.
        var nothing = Registrar.Register(git, env, _ => false);
        Assert.Equal(2, nothing.Configs.Count);
        Assert.All(nothing.Configs, c => Assert.Equal(RegisterStatus.Skipped, c.Status));
        Assert.False(File.Exists(env.ClassicDesktopConfig));

        // Creating the Claude folder makes the classic app count as installed, so its settings
        // file is created; Backup stays null as no file existed.
        Directory.CreateDirectory(Path.GetDirectoryName(env.ClassicDesktopConfig)!);
        var created = Registrar.Register(git, env, _ => false).Configs.Single(c => c.Kind == ConfigKind.DesktopClassic);
        Assert.Equal(RegisterStatus.Registered, created.Status);
        Assert.Null(created.Backup);
        Assert.True(Servers(env.ClassicDesktopConfig).ContainsKey("git"));

        // A package folder matching "Claude_*" under Local/Packages is found, and its redirected
        // roaming file is edited.
        var msix = Path.Combine(env.LocalAppData, "Packages", "Claude_pzs8sxrjxfjjc", "LocalCache", "Roaming", "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(msix)!);
        File.WriteAllText(msix, "{}");
        var both = Registrar.Register(git, env, _ => false).Configs;
        // The Store result comes before the classic one, and the classic file is Unchanged because
        // git is already in it.
        Assert.Equal([(ConfigKind.DesktopMsix, RegisterStatus.Registered), (ConfigKind.DesktopClassic, RegisterStatus.Unchanged)],
            both.Where(c => c.Kind != ConfigKind.ClaudeCode).Select(c => (c.Kind, c.Status)));
        Assert.True(Servers(msix).ContainsKey("git"));
    }

    [Fact]
    public void AByteOrderMarkIsKeptAndAnEmptyFileIsFilled()
    {
        using var env = new TestRegisterEnvironment();
        // A UTF-8 byte order mark precedes the JSON.
        File.WriteAllBytes(env.ClaudeCodeConfig, [0xEF, 0xBB, 0xBF, .. "{\"theme\": \"dark\"}"u8]);
        Directory.CreateDirectory(Path.GetDirectoryName(env.ClassicDesktopConfig)!);
        // A file holding only white space counts as empty.
        File.WriteAllText(env.ClassicDesktopConfig, " \n");

        var report = Registrar.Register([env.Git()], env, _ => false);

        Assert.Equal(RegisterStatus.Registered, Code(report).Status);
        var bytes = File.ReadAllBytes(env.ClaudeCodeConfig);
        // The mark is kept, and the new mcpServers member is appended compactly after the existing
        // one.
        byte[] start = [0xEF, 0xBB, 0xBF, .. "{\"theme\": \"dark\",\"mcpServers\":{\"git\":"u8];
        Assert.Equal(start, bytes[..start.Length]);
        var empty = report.Configs.Single(c => c.Kind == ConfigKind.DesktopClassic);
        // The empty file is filled, and its backup keeps the white space it held.
        Assert.StartsWith("The file was empty", empty.Message);
        Assert.Equal(" \n", File.ReadAllText(empty.Backup!));
        Assert.True(Servers(env.ClassicDesktopConfig).ContainsKey("git"));
    }

    [Fact]
    public void TheVisualStudioBridgeUsesItsFallbackNameOnlyWhileItsOwnIsTaken()
    {
        using var env = new TestRegisterEnvironment();
        ServerInstall[] vs = [new(Products.VsMcp, env.Install("vs", "VsMcpBridge.exe"))];
        // The bridge's own name is taken by another program's entry.
        File.WriteAllText(env.ClaudeCodeConfig, "{\"mcpServers\": {\"visualstudio\": {\"command\": \"someone-else\"}}}");

        var taken = Code(Registrar.Register(vs, env, _ => false));
        // The fallback name is used and the other entry is left untouched.
        Assert.Equal(["visualstudio-obrenix"], taken.Names);
        Assert.Equal("someone-else", (string?)Servers(env.ClaudeCodeConfig)["visualstudio"]!["command"]);

        // An entry under the fallback name whose command ends in VsMcpBridge.exe counts as the
        // bridge's own.
        File.WriteAllText(env.ClaudeCodeConfig, "{\"mcpServers\": {\"visualstudio-obrenix\": {\"command\": \"C:\\\\old\\\\VsMcpBridge.exe\"}}}");
        var free = Code(Registrar.Register(vs, env, _ => false));
        Assert.Equal(["visualstudio"], free.Names);
        // Once the own name is free, the entry moves back to it and the fallback entry is removed.
        Assert.Equal(["visualstudio"], Servers(env.ClaudeCodeConfig).Select(p => p.Key));

        // Entries without a command under both names count as other servers, so nothing is
        // registered.
        File.WriteAllText(env.ClaudeCodeConfig, "{\"mcpServers\": {\"visualstudio\": {}, \"visualstudio-obrenix\": {}}}");
        var none = Code(Registrar.Register(vs, env, _ => false));
        Assert.Equal(RegisterStatus.Skipped, none.Status);
        Assert.Contains("both belong to other MCP servers", none.Message);
    }

    [Fact]
    public void UnrealKeepsTheArgumentsTypedIntoItsEntryOrTakesTheProjectFromTheInstaller()
    {
        using var env = new TestRegisterEnvironment();
        var folder = env.Install("unreal", "server/UnrealMcp.Server.exe", "Game/Game.uproject");
        // The same key appears under [paths] with another value; the project comes from the
        // [projects] entry, which points into Game/Plugins/UnrealMcp.
        File.WriteAllText(Path.Combine(folder, "install-state.ini"),
            $"[paths]\ndir1=elsewhere\n[projects]\ndir1={Path.Combine(folder, "Game", "Plugins", "UnrealMcp")}\n");
        ServerInstall[] unreal = [new(Products.UnrealMcp, folder)];
        List<string?> Args() => [.. Servers(env.ClaudeCodeConfig)["unreal-csharp"]!["args"]!.AsArray().Select(a => (string?)a)];

        File.WriteAllText(env.ClaudeCodeConfig, "{}");
        Registrar.Register(unreal, env, _ => false);
        // With no existing entry, port 9878 is used, and the project is the .uproject in the
        // folder holding Plugins.
        Assert.Equal(["--port", "9878", "--project", Path.Combine(folder, "Game", "Game.uproject")], Args());

        File.WriteAllText(env.ClaudeCodeConfig,
            "{\"mcpServers\": {\"unreal-csharp\": {\"command\": \"x\", \"args\": [\"--host\", \"box\", \"--port\", \"1234\", \"--project\", \"/p/My.uproject\"]}}}");
        Registrar.Register(unreal, env, _ => false);
        // Arguments typed into the entry win over the installer's: --port comes first and the
        // others keep their order.
        Assert.Equal(["--port", "1234", "--host", "box", "--project", "/p/My.uproject"], Args());
    }

    [Fact]
    public void AndroidStudioTakesTheNewestJarAndTheStudioAndMissingFilesAreServerProblems()
    {
        using var env = new TestRegisterEnvironment();
        File.WriteAllText(env.ClaudeCodeConfig, "{}");
        // One install lacks the bridge jar and one lacks its server executable.
        var problems = Registrar.Register(
            [new(Products.AsMcp, env.Install("empty")), new(Products.GitMcp, env.Install("nogit"))], env, _ => false);
        // Problems are reported in the order the servers were given.
        Assert.Equal(2, problems.ServerProblems.Count);
        Assert.Contains("The bridge jar (AsMcp-<version>.jar) was not found", problems.ServerProblems[0]);
        Assert.Contains("GitMcp.Server.exe is missing", problems.ServerProblems[1]);
        // With every server failing, the Claude Code file gets nothing to register.
        Assert.Equal("Nothing to register.", Code(problems).Message);

        // Two jar versions: 1.10.0 must win over 1.9.0, so versions are not compared as plain
        // text.
        var folder = env.Install("as", "bridge/AsMcp-1.9.0.jar", "bridge/AsMcp-1.10.0.jar");
        // "../" places these folders at Root/Studio0 and Root/Studio1, the two candidates; only
        // Studio1 has jbr/bin/java.exe, so it is chosen.
        env.Install("../Studio0", "product-info.json");
        env.Install("../Studio1", "product-info.json", "jbr/bin/java.exe");
        var studio = env.AndroidStudioCandidates()[1];

        var report = Registrar.Register([new(Products.AsMcp, folder)], env, _ => false);

        Assert.Empty(report.ServerProblems);
        var entry = Servers(env.ClaudeCodeConfig)["android-studio"]!;
        Assert.Equal(Path.Combine(studio, "jbr", "bin", "java.exe"), (string?)entry["command"]);
        var args = entry["args"]!.AsArray().Select(a => (string?)a).ToList();
        // The jar follows -cp and the Studio folder follows --studio in the arguments.
        Assert.Equal(Path.Combine(folder, "bridge", "AsMcp-1.10.0.jar"), args[args.IndexOf("-cp") + 1]);
        Assert.Equal(studio, args[args.IndexOf("--studio") + 1]);
    }

    [Fact]
    public void SelectReadsAllOrCodesAndRefusesUnknownUninstalledAndNone()
    {
        Dictionary<ushort, string> installed = new() { [Products.GitMcp.Id] = "/g", [Products.UnrealMcp.Id] = "/u" };

        // "ALL" is matched after trimming and regardless of case, and gives every installed
        // product.
        Assert.Equal([Products.GitMcp, Products.UnrealMcp], Registrar.Select(" ALL ", installed, out var error).Select(s => s.Product));
        Assert.Null(error);
        // Named codes keep their order as given, and a repeated code appears once.
        Assert.Equal([new ServerInstall(Products.UnrealMcp, "/u"), new ServerInstall(Products.GitMcp, "/g")],
            Registrar.Select("unrealmcp+gitmcp,unrealmcp", installed, out error));
        Assert.Null(error);
        // A single unknown code empties the whole selection.
        Assert.Empty(Registrar.Select("gitmcp obrenix", installed, out error));
        Assert.StartsWith("Unknown server \"obrenix\"", error);
        Assert.Empty(Registrar.Select("blendermcp", installed, out error));
        Assert.Equal("Blender bridge is not installed (or its install folder is unknown): install it first.", error);
        // "gitmcp=" has no folder, so the pair is dropped, git counts as not installed and Main
        // returns 1.
        Assert.Equal(1, Obrenix.McpRegister.Program.Main(["--register", "gitmcp", "gitmcp="]));
        // Separators alone name no server.
        Assert.Empty(Registrar.Select(" ; ", installed, out error));
        Assert.Equal("No server given.", error);
    }

    [Fact]
    public void RecoverKeepsTheIntactServersOfADamagedFile()
    {
        // Entry "b" and the "tail" member are cut off mid-value.
        var text = "{ \"theme\": \"dark\", \"mcpServers\": { \"a\": {\"command\": \"x\"}, \"b\": {\"command\": }, \"c\": {\"command\": \"z\"} }, \"tail\": ";

        // With true, intact settings such as theme are kept beside the intact servers.
        var kept = Salvage.Recover(text, true);

        Assert.Equal(["a", "c"], JsonEdit.Servers(kept)!.Select(p => p.Key));
        Assert.Equal("dark", (string?)kept["theme"]);
        // With false, only the mcpServers member is kept.
        Assert.Equal([JsonEdit.ServersKey], Salvage.Recover(text, false).Select(p => p.Key));
    }

    [Fact]
    public void PatchRemovesAnEntryAndRewritesWhenItCannotKeepTheLayout()
    {
        // A ServerEdit with a null value removes the entry while keeping the surrounding layout.
        var removed = JsonEdit.Patch("{\n  \"mcpServers\": {\n    \"a\": {},\n    \"b\": {}\n  }\n}\n"u8.ToArray(),
            [new ServerEdit("a", null)], out var reformatted);
        Assert.False(reformatted);
        Assert.Equal("{\n  \"mcpServers\": {\n    \"b\": {}\n  }\n}\n", Encoding.UTF8.GetString(removed));

        // Members indented deeper than a JSON writer can indent.
        var deep = "{\"mcpServers\": {\n" + new string(' ', 130) + "\"a\": {}\n}}";
        var rewritten = JsonEdit.Patch(Encoding.UTF8.GetBytes(deep), [new ServerEdit("b", new JsonObject())], out reformatted);
        Assert.True(reformatted);
        // The rewrite uses two-space indents and adds the new entry after the existing one.
        Assert.Equal("{\n  \"mcpServers\": {\n    \"a\": {},\n    \"b\": {}\n  }\n}\n", Encoding.UTF8.GetString(rewritten));
    }
}
