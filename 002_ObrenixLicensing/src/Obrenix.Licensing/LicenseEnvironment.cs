using System.Security.Cryptography;

namespace Obrenix.Licensing;

/// <summary>
/// Platform-neutral environment: the fingerprint material, the embedded public key, the product data
/// directories and the clock.
/// </summary>
public class LicenseEnvironment
{
    public static LicenseEnvironment Default { get; } = new();

    /// <summary>The raw fingerprint material for this machine.</summary>
    public virtual string FingerprintMaterial() => MachineFingerprint.Material();

    public virtual bool DomainJoined(out string name) => MachineFingerprint.DomainJoined(out name);

    public virtual DateOnly TodayUtc() => DateOnly.FromDateTime(DateTime.UtcNow);

    public virtual ReadOnlySpan<byte> PublicKeyXY => VendorKey.PublicKeyXY;

    /// <summary>The per-product data directories that are searched for installed licenses (Windows: common first).</summary>
    public virtual IReadOnlyList<string> DataDirs()
    {
        var dirs = new List<string>();
        if (Compat.IsWindows)
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (programData.Length > 0)
                dirs.Add(Path.Combine(programData, "OBRENIX", "products"));
            if (localAppData.Length > 0)
                dirs.Add(Path.Combine(localAppData, "OBRENIX", "products"));
        }
        else
        {
            dirs.Add("/var/lib/obrenix/products");
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrEmpty(configHome))
            {
                var home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                    configHome = Path.Combine(home, ".config");
            }
            if (!string.IsNullOrEmpty(configHome))
                dirs.Add(Path.Combine(configHome, "obrenix", "products"));
        }
        return dirs;
    }
}
