using System.Net.NetworkInformation;

namespace Obrenix.Licensing;

/// <summary>This machine's identity, which the Machine ID a key is bound to is made from.</summary>
public static class MachineFingerprint
{
    /// <summary>The raw identity: the MachineGuid on Windows, /etc/machine-id elsewhere
    /// (the machine name where that file is missing).</summary>
    public static string Material()
    {
        if (Compat.IsWindows)
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        const string path = "/etc/machine-id";
        return File.Exists(path) ? File.ReadAllText(path).Trim() : Environment.MachineName;
    }

    /// <summary>Whether this PC is joined to a Windows domain, with the domain's name (false with "" off Windows).</summary>
    public static bool DomainJoined(out string name)
    {
        name = Compat.IsWindows ? IPGlobalProperties.GetIPGlobalProperties().DomainName : "";
        return name.Length > 0;
    }

    /// <summary>The first 16 bytes of the SHA-256 of <paramref name="material"/>.</summary>
    public static byte[] Hash16(string material) => Compat.Slice(Compat.Sha256(material), 0, 16);
}
