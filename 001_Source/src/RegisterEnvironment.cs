namespace Obrenix.McpRegister;

/// <summary>
/// Where the registrar finds Claude's settings files and the programs it registers, each found from
/// the user's folders (on Linux and macOS they follow HOME).
/// </summary>
public class RegisterEnvironment
{
    public static RegisterEnvironment Default { get; } = new();

    /// <summary>The settings file of the classic Claude Desktop, in the roaming app data.</summary>
    public virtual string ClassicDesktopConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json");

    /// <summary>The settings file of each Claude Desktop installed from the Store (MSIX), in its package's redirected roaming folder.</summary>
    public virtual IReadOnlyList<string> MsixDesktopConfigs()
    {
        var packages = Path.Combine(LocalAppData, "Packages");
        return Directory.Exists(packages)
            ? [.. Directory.GetDirectories(packages, "Claude_*").Select(dir =>
                Path.Combine(dir, "LocalCache", "Roaming", "Claude", "claude_desktop_config.json"))]
            : [];
    }

    /// <summary>Whether the classic Claude Desktop is installed: its Claude folder exists.</summary>
    public virtual bool ClaudeDesktopInstalled => Directory.Exists(Path.GetDirectoryName(ClassicDesktopConfig));

    /// <summary>Claude Code's settings file, in the user's profile folder.</summary>
    public virtual string ClaudeCodeConfig => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude.json");

    /// <summary>The folders Android Studio is usually installed in, for all users first.</summary>
    public virtual IReadOnlyList<string> AndroidStudioCandidates()
    {
        var dirs = new List<string>();
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (programFiles.Length > 0)
            dirs.Add(Path.Combine(programFiles, "Android", "Android Studio"));
        if (LocalAppData.Length > 0)
            dirs.Add(Path.Combine(LocalAppData, "Programs", "Android Studio"));
        return dirs;
    }

    /// <summary>The user's local (non-roaming) app data folder.</summary>
    public virtual string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
