using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obrenix.Licensing;

namespace Obrenix.McpRegister;

/// <summary>Writes the chosen servers into every Claude settings file found on this computer.</summary>
public static class Registrar
{
    public const string ClaudeCodeNotRun = "Claude Code has not been run yet (no ~\\.claude.json)";

    /// <summary>Registers <paramref name="servers"/> in every settings file that exists, asking <paramref name="confirm"/> before rebuilding a broken Claude Code file.</summary>
    public static RegisterReport Register(
        IReadOnlyList<ServerInstall> servers, RegisterEnvironment env, Func<ClaudeCodeRebuildQuestion, bool> confirm)
    {
        RegisterReport report = new();
        List<(string Path, ConfigKind Kind)> paths = [];

        // Every MSIX config that exists is written.
        foreach (string path in env.MsixDesktopConfigs())
            if (File.Exists(path))
                paths.Add((path, ConfigKind.DesktopMsix));

        // The classic file is taken when it exists, or, when no MSIX config exists but the desktop
        // app is installed, even before the file exists.
        if (File.Exists(env.ClassicDesktopConfig) || (paths.Count == 0 && env.ClaudeDesktopInstalled))
            paths.Add((env.ClassicDesktopConfig, ConfigKind.DesktopClassic));

        // Checked before the Claude Code file is added, so only desktop files count here.
        if (paths.Count == 0)
            report.Configs.Add(new ConfigResult(
                env.ClassicDesktopConfig, ConfigKind.DesktopClassic, RegisterStatus.Skipped,
                "Claude Desktop is not installed (no config file and no Claude folder).", null, []));

        // The Claude Code file is only ever edited, never created.
        if (File.Exists(env.ClaudeCodeConfig))
            paths.Add((env.ClaudeCodeConfig, ConfigKind.ClaudeCode));
        else
            report.Configs.Add(new ConfigResult(
                env.ClaudeCodeConfig, ConfigKind.ClaudeCode, RegisterStatus.Skipped, ClaudeCodeNotRun, null, []));

        List<(ConfigFile Config, ConfigKind Kind)> files = [];

        foreach ((string path, ConfigKind kind) in paths)
        {
            try
            {
                // A file that cannot be read is reported and left out, also as a source of
                // existing entries.
                files.Add((ConfigFile.Load(path, true), kind));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                report.Configs.Add(new ConfigResult(
                    path, kind, RegisterStatus.Failed, "Could not read the file: " + ex.Message, null, []));
            }
        }

        // The entry a server already has in any of the files, the first one found.
        JsonObject? Existing(string name)
        {
            // Files are searched in the order added: MSIX, then classic, then Claude Code.
            foreach ((ConfigFile config, _) in files)
                if (JsonEdit.Servers(config.Tree)?[name] is JsonObject entry)
                    return entry;

            return null;
        }

        List<(ServerSpec Spec, JsonObject Entry)> entries = [];

        // Entries are built once and written alike to every file. A server whose Build throws is
        // left out of every file and reported once.
        foreach (ServerInstall server in servers)
        {
            ServerSpec spec = ServerSpec.For(server.Product);

            try
            {
                entries.Add((spec, spec.Build(server.Folder, Existing, env)));
            }
            catch (Exception ex) when (ex is RegisterException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                report.ServerProblems.Add(server.Product.Name + ": " + ex.Message);
            }
        }

        foreach ((ConfigFile config, ConfigKind kind) in files)
            report.Configs.Add(Apply(config, kind, entries, env, confirm));

        return report;
    }

    /// <summary>Puts the entries into one settings file, whatever state it is in.</summary>
    private static ConfigResult Apply(
        ConfigFile file, ConfigKind kind, List<(ServerSpec Spec, JsonObject Entry)> entries,
        RegisterEnvironment env, Func<ClaudeCodeRebuildQuestion, bool> confirm)
    {
        string path = file.Path;

        // Nothing to register when no server was given or every Build failed.
        if (entries.Count == 0)
            return new ConfigResult(path, kind, RegisterStatus.Skipped, "Nothing to register.", null, []);

        List<ServerEdit> edits = [];
        List<string> notes = [];
        List<string> names = [];

        string Notes() => notes.Count > 0 ? " Note: " + string.Join("; ", notes) + "." : "";

        string Names() => string.Join(", ", names.Select(n => "\"" + n + "\""));

        var servers = JsonEdit.Servers(file.Tree);

        foreach ((ServerSpec spec, JsonObject entry) in entries)
        {
            // A null list means this spec writes nothing here; its note is still kept.
            IReadOnlyList<ServerEdit>? specEdits = spec.Edits(servers, entry, out string? note);

            if (note is not null)
                notes.Add(note);

            if (specEdits is not null)
            {
                edits.AddRange(specEdits);
                // Only entries being set are named, not removals.
                names.AddRange(specEdits.Where(x => x.Value is not null).Select(x => x.Name));
            }
        }

        if (edits.Count == 0)
            return new ConfigResult(path, kind, RegisterStatus.Skipped, "Nothing could be added." + Notes(), null, names);

        // Stays null until a write returns a backup path; the failure message below depends on
        // that.
        string? backup = null;

        try
        {
            switch (file.State)
            {
                // A missing file has nothing to back up.
                case ConfigState.Missing:
                    ConfigWriter.Write(
                        path, Encoding.UTF8.GetBytes(JsonEdit.Serialize(JsonEdit.Apply(new JsonObject(), edits))), env, null);
                    return new ConfigResult(
                        path, kind, RegisterStatus.Registered, "Created with " + Names() + "." + Notes(), null, names);

                case ConfigState.Empty:
                    backup = ConfigWriter.Write(
                        path,
                        ConfigWriter.WithBom(file, Encoding.UTF8.GetBytes(JsonEdit.Serialize(JsonEdit.Apply(new JsonObject(), edits)))),
                        env, null);
                    return new ConfigResult(
                        path, kind, RegisterStatus.Registered, "The file was empty; wrote " + Names() + "." + Notes(), backup, names);

                case ConfigState.Valid:
                    // When every edit is already in place, nothing is written and no backup is
                    // made.
                    if (JsonEdit.IsNoOp(file.Root, edits))
                        return new ConfigResult(
                            path, kind, RegisterStatus.Unchanged,
                            "Already registered (" + Names() + "); nothing changed." + Notes(), null, names);

                    // Throws InvalidDataException if the body is not a JSON object, which is
                    // reported below as a failure.
                    byte[] body = JsonEdit.Patch(file.Body, edits, out bool rewritten);
                    backup = ConfigWriter.Write(path, ConfigWriter.WithBom(file, body), env, null);
                    return new ConfigResult(
                        path, kind, RegisterStatus.Registered,
                        "Registered " + Names() + "; everything else in the file was left as it was."
                        + (rewritten ? " (The file's layout could not be kept, so it was rewritten with the same content.)" : "")
                        + Notes(),
                        backup, names);

                // Every other state is a file that is not valid JSON.
                default:
                    return Repair(file, kind, edits, names, Notes(), env, confirm);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return new ConfigResult(
                path, kind, RegisterStatus.Failed,
                "Could not write the file: " + ex.Message + (backup != null ? "" : " The file was not changed."),
                backup, []);
        }
    }

    /// <summary>Rebuilds a file that is not valid JSON from what could be recovered of it, after a backup.</summary>
    private static ConfigResult Repair(
        ConfigFile file, ConfigKind kind, List<ServerEdit> edits, List<string> names, string notes,
        RegisterEnvironment env, Func<ClaudeCodeRebuildQuestion, bool> confirm)
    {
        string path = file.Path;
        // With nothing recovered, the rebuilt file holds only the new entries.
        JsonObject recovered = file.Recovered ?? new JsonObject();

        List<string> servers = (JsonEdit.Servers(recovered)?.Select(p => p.Key) ?? []).ToList();
        List<string> settings = recovered.Select(p => p.Key).Where(k => k != JsonEdit.ServersKey).ToList();

        // Made before the question so the question can name it; it stays even when the answer is
        // no.
        string backup = ConfigWriter.Backup(path, env);

        // Only the Claude Code file is asked about; desktop files are rebuilt without asking.
        if (kind == ConfigKind.ClaudeCode && !confirm(new ClaudeCodeRebuildQuestion(path, backup, servers, settings)))
            return new ConfigResult(
                path, kind, RegisterStatus.Skipped,
                "The file is not valid JSON and you chose not to rebuild it, so it was left exactly as it was. Fix it by hand or register again.",
                backup, []);

        byte[] body = Encoding.UTF8.GetBytes(JsonEdit.Serialize(JsonEdit.Apply(recovered, edits)));
        ConfigWriter.Write(path, ConfigWriter.WithBom(file, body), env, backup);

        // Recovered servers other than the ones just written.
        List<string> others = servers.Where(n => !names.Contains(n)).ToList();

        string recoveredText = servers.Count == 0 && settings.Count == 0
            ? "Nothing could be recovered from it, so it now holds only the OBRENIX servers."
            : (others.Count > 0
                  ? "Recovered the other MCP servers (" + string.Join(", ", others) + ")"
                  : "No other MCP servers were recovered")
              + (settings.Count > 0 ? " and these settings: " + string.Join(", ", settings) + "." : ".");

        return new ConfigResult(
            path, kind, RegisterStatus.Repaired,
            $"The file was not valid JSON. Rebuilt it with {string.Join(", ", names.Select(n => "\"" + n + "\""))}. {recoveredText} The original is in the backup."
            + notes,
            backup, names);
    }

    /// <summary>The servers named by <paramref name="code"/> ("all" or codes separated by commas, semicolons, spaces or plus signs), each with its install folder.</summary>
    public static IReadOnlyList<ServerInstall> Select(
        string code, IReadOnlyDictionary<ushort, string> installed, out string? error)
    {
        error = null;
        code = code.Trim();

        // "all" takes every installed spin-off in Products.SpinOffs order, and sets no error when
        // none is installed.
        if (code.Equals("all", StringComparison.OrdinalIgnoreCase))
            return [.. Products.SpinOffs.Where(p => installed.ContainsKey(p.Id)).Select(p => new ServerInstall(p, installed[p.Id]))];

        List<ServerInstall> chosen = [];

        // Separators may repeat; empty parts are dropped.
        foreach (string part in code.Split(new[] { ',', ';', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            Product? product = Products.Find(part);

            // One bad code rejects the whole selection.
            if (product is null || !Products.SpinOffs.Contains(product))
            {
                error = $"Unknown server \"{part}\": give all or one of {string.Join(", ", Products.SpinOffs.Select(x => x.Code))}.";
                return [];
            }

            // An empty folder counts as not installed.
            if (!installed.TryGetValue(product.Id, out string? folder) || folder.Length == 0)
            {
                error = product.Name + " is not installed (or its install folder is unknown): install it first.";
                return [];
            }

            // A repeated code is kept once, at its first place.
            if (chosen.All(s => s.Product != product))
                chosen.Add(new ServerInstall(product, folder));
        }

        // Reached when the code held only separators.
        if (chosen.Count == 0)
            error = "No server given.";

        return chosen;
    }
}

/// <summary>A server to register and the folder it is installed in.</summary>
public sealed record ServerInstall(Product Product, string Folder);

/// <summary>What a registration did: one result per settings file, and the servers that could not be registered.</summary>
public sealed class RegisterReport
{
    public List<ConfigResult> Configs { get; } = [];

    public List<string> ServerProblems { get; } = [];
}

/// <summary>What a registration did with one settings file.</summary>
/// <param name="Backup">The copy of the file made before it was changed, if one was.</param>
/// <param name="Names">The entries written.</param>
public sealed record ConfigResult(
    string Path, ConfigKind Kind, RegisterStatus Status, string Message, string? Backup, IReadOnlyList<string> Names);

/// <summary>What the user is asked before a broken Claude Code file is rebuilt from what could be recovered of it.</summary>
public sealed record ClaudeCodeRebuildQuestion(
    string Path, string Backup, IReadOnlyList<string> Servers, IReadOnlyList<string> Settings);

/// <summary>What the registrar does for one of the servers and how they are written down in the file.</summary>
public abstract class ServerSpec
{
    /// <summary>Every server that can be registered.</summary>
    public static IReadOnlyList<ServerSpec> All { get; } =
    [
        new GitSpec(), new VsSpec(), new BlenderSpec(), new PcHardwareSpec(),
        new UnrealSpec(), new AndroidStudioSpec()
    ];

    /// <summary>The spec of the server <paramref name="p"/> installs.</summary>
    public static ServerSpec For(Product p) => All.First(s => s.Product == p);

    /// <summary>The product that installs this server.</summary>
    public abstract Product Product { get; }

    /// <summary>The entry of the file: what the servers call this product today.</summary>
    public abstract string Name { get; }

    /// <summary>Every entry this product has ever been registered under, the one it goes by today always first.</summary>
    public virtual IReadOnlyList<string> Names => [Name];

    /// <summary>
    /// The edits that put <paramref name="entry"/> among <paramref name="servers"/>; <paramref name="note"/>
    /// says what was left alone, when anything was.
    /// </summary>
    public virtual IReadOnlyList<ServerEdit>? Edits(
        JsonObject? servers, JsonObject entry, out string? note)
    {
        // The default writes the entry under today's name only and never removes older names.
        note = null;
        return [new ServerEdit(Name, entry)];
    }

    /// <summary>The entry that registers the copy installed in <paramref name="folder"/>.</summary>
    /// <param name="existing">Looks up the entry a file already has under a name, if any; each server keeps the settings typed into it.</param>
    public abstract JsonObject Build(string folder, Func<string, JsonObject?> existing, RegisterEnvironment env);

    /// <summary>A registered server's executable, which has to be where the installer put it.</summary>
    protected static string ServerExe(string folder, string exe)
    {
        // The executable has to be in the server subfolder of the install folder.
        string path = Path.Combine(folder, "server", exe);

        if (!File.Exists(path))
            throw new RegisterException(
                exe + " is missing from " + Path.Combine(folder, "server") + ": reinstall the server.");

        return path;
    }

    /// <summary>The command-line arguments of an entry: none without an args array, and an empty string for any value that is not a string.</summary>
    protected static List<string> Args(JsonObject? entry)
        => entry?["args"] is not JsonArray args
            ? []
            : args.Select(x => x is JsonValue v && v.TryGetValue<string>(out string? s) ? s : "")
                  .ToList();

    /// <summary>The value of one option of an argument list, or null when the option is not there or came without a value.</summary>
    protected static string? ArgValue(List<string> args, string key)
    {
        // The first occurrence counts. Args keeps one string per position, so the value is always
        // the item after its key; an empty value counts as missing, so ["--port", ""] gives null.
        int i = args.IndexOf(key);
        return i >= 0 && i + 1 < args.Count && args[i + 1].Length > 0 ? args[i + 1] : null;
    }

    /// <summary>A JSON array of the given strings, in their order.</summary>
    protected static JsonArray Array(IEnumerable<string> items) => [.. items.Select(s => (JsonNode?)JsonValue.Create(s))];
}

/// <summary>A configuration problem worth reporting before writing anything.</summary>
public sealed class RegisterException(string message) : Exception(message);

/// <summary>GitMcp, run over stdio.</summary>
internal sealed class GitSpec : ServerSpec
{
    public override Product Product => Products.GitMcp;
    public override string Name => "git";
    /// <summary>
    /// Built fresh, so nothing else typed into an existing entry is kept.
    /// </summary>
    public override JsonObject Build(string folder, Func<string, JsonObject?> existing, RegisterEnvironment env)
        => new() { ["command"] = ServerExe(folder, "GitMcp.Server.exe"), ["args"] = Array(["--stdio"]) };
}

/// <summary>PCHardwareMcp.</summary>
internal sealed class PcHardwareSpec : ServerSpec
{
    public override Product Product => Products.PcHardwareMcp;
    public override string Name => "pc-hardware";
    /// <summary>
    /// Built fresh with no args; nothing typed into an existing entry is kept.
    /// </summary>
    public override JsonObject Build(string folder, Func<string, JsonObject?> existing, RegisterEnvironment env)
        => new() { ["command"] = ServerExe(folder, "PCHardwareMcp.Server.exe") };
}

/// <summary>BlenderMcp, with the settings that were typed into its entry kept.</summary>
internal sealed class BlenderSpec : ServerSpec
{
    public override Product Product => Products.BlenderMcp;
    public override string Name => "blender-csharp";

    public override JsonObject Build(string folder, Func<string, JsonObject?> existing, RegisterEnvironment env)
    {
        string command = ServerExe(folder, "BlenderMcp.Server.exe");
        // Cloned because the entry belongs to a file's tree, which setting command directly would
        // change. Every key but command is kept.
        JsonObject entry = existing(Name)?.DeepClone() as JsonObject ?? [];

        entry["command"] = command;
        return entry;
    }
}

/// <summary>UnrealMcp, which is wired up per project; the project is taken from its existing entry, or from what the installer left behind.</summary>
internal sealed class UnrealSpec : ServerSpec
{
    public const string DefaultPort = "9878";

    /// <summary>
    /// The order arguments are written in; any argument not listed here is dropped.
    /// </summary>
    private static readonly string[] Keys = ["--port", "--host", "--timeout", "--project", "--engine"];

    public override Product Product => Products.UnrealMcp;
    public override string Name => "unreal-csharp";

    public override JsonObject Build(string folder, Func<string, JsonObject?> existing, RegisterEnvironment env)
    {
        string command = ServerExe(folder, "UnrealMcp.Server.exe");

        // What the entry in the file already says wins over what the installer left in its state
        // file: that is what the user has always typed, and a dated file can name a project the
        // user has long replaced.
        Dictionary<string, string> settings = [];

        // An existing entry without --project does not fall back to the state file.
        if (existing(Name) is JsonObject entry)
        {
            List<string> args = Args(entry);
            foreach (string key in Keys)
                if (ArgValue(args, key) is { Length: > 0 } value)
                    settings[key] = value;
        }
        else if (ProjectFromState(folder) is { } project)
        {
            settings["--project"] = project;
        }

        // Applies whether or not an entry or state file supplied anything else.
        settings.TryAdd("--port", DefaultPort);

        List<string> list = [];

        // Written in Keys order whatever order the entry had, e.g. ["--port", "9878", "--project",
        // "C:\\P\\G.uproject"].
        foreach (string key in Keys)
        {
            if (settings.TryGetValue(key, out string? value))
            {
                list.Add(key);
                // Made absolute against the current directory.
                list.Add(key is "--project" or "--engine" ? Path.GetFullPath(value) : value);
            }
        }

        return new() { ["command"] = command, ["args"] = Array(list) };
    }

    /// <summary>The project the UnrealMcp installer settled on.</summary>
    private static string? ProjectFromState(string folder)
    {
        string path = Path.Combine(folder, "install-state.ini");
        if (!File.Exists(path))
            return null;

        bool inProjects = false;
        SortedDictionary<int, string> dirs = [];

        foreach (string line in File.ReadAllLines(path))
        {
            string t = line.Trim();

            // Any section header ends [projects]; its name matches case-insensitively.
            if (t.StartsWith('['))
            {
                inProjects = t.Equals("[projects]", StringComparison.OrdinalIgnoreCase);
            }
            else if (inProjects && System.Text.RegularExpressions.Regex.Match(
                         t, @"^dir(\d+)\s*=\s*(.+)$",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase) is { Success: true } m)
            {
                // Keyed by number, so dir2 comes before dir10, and a repeated number keeps the
                // last line.
                dirs[int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)]
                    = m.Groups[2].Value.Trim();
            }
        }

        foreach (string dir in dirs.Values)
        {
            // Two levels above the trimmed dir: C:\A\B\C\ gives C:\A.
            string? project = Path.GetDirectoryName(Path.GetDirectoryName(dir.TrimEnd('\\', '/')));
            // The first dir whose folder exists and holds a .uproject wins; within it, the first
            // file name in case-insensitive order. Only that folder is searched, not its
            // subfolders.
            if (project is not null && Directory.Exists(project))
                if (Directory.EnumerateFiles(project, "*.uproject") is { } files
                    && files.Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                    is { } file)
                    return file;
        }

        return null;
    }
}
