using System.Text;
using System.Text.Json.Nodes;

namespace Obrenix.McpRegister;

public enum ConfigKind
{
    DesktopClassic,
    DesktopMsix,
    ClaudeCode,
}

public enum ConfigState { Missing, Empty, Valid, Invalid }

/// <summary>What a registration did with a config.</summary>
public enum RegisterStatus { Registered, Unchanged, Repaired, Skipped, Failed }

/// <summary>A settings file as it was read: its state, its bytes and what could be made of them.</summary>
/// <param name="Body">The file's bytes without a UTF-8 byte order mark.</param>
/// <param name="HadBom">Whether the file began with a UTF-8 byte order mark.</param>
/// <param name="Root">The file's object, when it is valid.</param>
/// <param name="Recovered">What <see cref="Salvage.Recover"/> could read of it, when it is invalid.</param>
public sealed record ConfigFile(
    string Path, ConfigState State, byte[] Body, bool HadBom, JsonObject? Root, JsonObject? Recovered)
{
    internal static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    /// <summary>The file's object, or what was recovered of it.</summary>
    public JsonObject? Tree => Root ?? Recovered;

    /// <summary>Reads <paramref name="path"/>; <paramref name="keepOtherKeys"/> keeps the other top-level keys of a broken file.</summary>
    public static ConfigFile Load(string path, bool keepOtherKeys)
    {
        if (!File.Exists(path))
            return new ConfigFile(path, ConfigState.Missing, [], false, null, null);
        byte[] bytes = File.ReadAllBytes(path);
        bool bom = bytes.AsSpan().StartsWith(Bom);
        byte[] body = bom ? bytes[Bom.Length..] : bytes;
        string text = Encoding.UTF8.GetString(body);
        if (string.IsNullOrWhiteSpace(text))
            return new ConfigFile(path, ConfigState.Empty, body, bom, null, null);
        return JsonEdit.TryParseObject(text) is { } root
            ? new ConfigFile(path, ConfigState.Valid, body, bom, root, null)
            : new ConfigFile(path, ConfigState.Invalid, body, bom, null, Salvage.Recover(text, keepOtherKeys));
    }
}

/// <summary>Writes settings files safely: a backup first, then the new bytes all at once.</summary>
public static class ConfigWriter
{
    /// <summary>Writes <paramref name="bytes"/> to <paramref name="path"/> atomically, after backing an
    /// existing file up unless <paramref name="backup"/> already holds one. Returns the backup.</summary>
    public static string? Write(string path, byte[] bytes, RegisterEnvironment env, string? backup)
    {
        if (backup is null && File.Exists(path))
            backup = Backup(path, env);
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            File.Delete(tmp);
        }
        return backup;
    }

    /// <summary><paramref name="bytes"/> with the byte order mark <paramref name="file"/> had put back.</summary>
    public static byte[] WithBom(ConfigFile file, byte[] bytes) => file.HadBom ? [.. ConfigFile.Bom, .. bytes] : bytes;

    /// <summary>Copies <paramref name="path"/> to a new backup beside it, earlier backups kept, and returns the backup's path.</summary>
    public static string Backup(string path, RegisterEnvironment env)
    {
        string backup = path + ".bak";
        for (int n = 2; File.Exists(backup); n++)
            backup = path + ".bak" + n;
        File.Copy(path, backup);
        return backup;
    }
}
