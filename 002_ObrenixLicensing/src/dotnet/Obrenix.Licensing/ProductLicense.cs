using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing;

/// <summary>
/// What the User has, right now, for one Spin-off: trial, or licence (and whether that
/// is enough). A licence that expired more than the grace period ago is
/// <see cref="ProductLicenseState.Expired"/>, NOT back to the trial.
/// </summary>
public sealed record ProductLicenseStatus(
    Product Product,
    ProductLicenseState State,
    string Message,
    string MachineId,
    bool Commercial,
    string DomainName,
    DecodedKey? Key,
    int TrialDaysLeft,
    int? KeyDaysLeft,
    string BuyUrl)
{
    public bool Allowed => State is ProductLicenseState.Licensed or ProductLicenseState.Trial;
}

public sealed record KeyInstallResult(bool Ok, string Message, DecodedKey? Key, string? Path);

/// <summary>
/// One Spin-off product's licensing: an ECDSA-signed key, verified here against the
/// public key the build carries. No call to anyone, no server.
/// OBRENIX checks its own licence in its core.
/// </summary>
public sealed class ProductLicense
{
    public const int TrialDays = 30;
    public const int GraceDays = 30;
    public const string StoreUrl = "https://obrenix.software";

    private readonly Product _product;
    private readonly LicenseEnvironment _env;

    public ProductLicense(Product product, LicenseEnvironment? env = null)
    {
        if (product == Products.Obrenix)
        {
            throw new ArgumentException("OBRENIX checks its licence in its core (license.cpp)");
        }
        _product = product;
        _env = env ?? LicenseEnvironment.Default;
    }

    public Product Product => _product;

    /// <summary>Opened by the "buy" link; a Machine ID is in it for per seat licences.</summary>
    public static string BuyUrlFor(Product product, string machineId)
        => $"{StoreUrl}/license?product={product.Code}#machine={machineId}";

    /// <summary>
    /// What applies to this PC for this Product, for the banner and the timer.
    ///
    /// <paramref name="startTrial"/> starts the 30 day clock the first time this runs on
    /// the PC; false only asks without starting the trial.
    /// </summary>
    public ProductLicenseStatus Check(bool startTrial = true)
    {
        var material = _env.FingerprintMaterial();
        var machineId = LicenseKey.FormatMachineId(
            Compat.Slice(MachineFingerprint.Hash16(material), 0, 10));
        var domain = _env.DomainJoined(out var domainName);
        var today = _env.TodayUtc();
        var buyUrl = BuyUrlFor(_product, machineId);
        var name = _product.Name;

        // Every valid key for this product that covers this PC counts (on a domain machine
        // only a commercial key is a licence). Keys past the grace period count as history,
        // so a lapsed licence is not answered with the trial.
        //
        // Among the usable keys, commercial wins over personal, then the later expiry.
        DecodedKey? candidate = null;
        DecodedKey? lapsed = null;
        foreach (var key in InstalledKeys(machineId))
        {
            if (!key.Covers(_product) || (domain && !key.IsCommercial))
            {
                continue;
            }
            var delta = key.Expires is DateOnly e ? e.DayNumber - today.DayNumber : (int?)null;
            if (delta is < -GraceDays)
            {
                if (lapsed is null || key.Expires > lapsed.Expires)
                {
                    lapsed = key;
                }
                continue;
            }
            if (candidate is null || Rank(key).CompareTo(Rank(candidate)) > 0)
            {
                candidate = key;
            }
        }

        if (candidate is not null)
        {
            var keyDelta = candidate.Expires is DateOnly exp
                ? exp.DayNumber - today.DayNumber
                : (int?)null;
            var kind = candidate.Kind switch
            {
                KeyKind.Machine => "commercial",
                KeyKind.Site => "commercial site",
                _ => "personal",
            };
            var message = $"{name} is licensed to {candidate.Customer} ({kind} licence"
                + (candidate.Expires is DateOnly until ? $", valid through {until:yyyy-MM-dd})." : ").");
            if (keyDelta is < 0)
            {
                message += $" The licence has expired: install the renewed key within {GraceDays + keyDelta.Value + 1} day(s).";
            }
            else if (keyDelta is <= GraceDays)
            {
                message += $" It expires in {keyDelta} day(s).";
            }
            return new ProductLicenseStatus(_product, ProductLicenseState.Licensed, message, machineId,
                domain, domainName, candidate, 0, keyDelta, buyUrl);
        }

        if (lapsed is not null)
        {
            var message = $"The annual {name} licence for {lapsed.Customer} expired on {lapsed.Expires:yyyy-MM-dd}. "
                + $"Install the renewed key to keep using {name}: {buyUrl}";
            return new ProductLicenseStatus(_product, ProductLicenseState.Expired, message, machineId,
                domain, domainName, lapsed, 0, lapsed.Expires!.Value.DayNumber - today.DayNumber, buyUrl);
        }

        var trialDaysLeft = TrialDaysLeft(material, today, record: startTrial);
        if (trialDaysLeft > 0)
        {
            var message = $"{name}: free trial, {trialDaysLeft} day(s) left. "
                + (domain
                    ? $"This PC is joined to {domainName}, so it needs a commercial licence after the trial: {buyUrl}"
                    : $"A licence keeps it working: {buyUrl}");
            return new ProductLicenseStatus(_product, ProductLicenseState.Trial, message, machineId,
                domain, domainName, null, trialDaysLeft, null, buyUrl);
        }

        if (domain)
        {
            var message = $"The {TrialDays}-day free trial of {name} has ended. This PC is joined to {domainName}, so it needs a commercial licence "
                + $"(Machine ID {machineId}): {buyUrl}";
            return new ProductLicenseStatus(_product, ProductLicenseState.CommercialRequired, message, machineId,
                true, domainName, null, 0, null, buyUrl);
        }
        var blocked = $"The {TrialDays}-day free trial of {name} has ended. Buy a licence for this PC (Machine ID {machineId}): {buyUrl}";
        return new ProductLicenseStatus(_product, ProductLicenseState.TrialEnded, blocked, machineId,
            false, domainName, null, 0, null, buyUrl);
    }

    private static (int, int) Rank(DecodedKey k) =>
        (k.IsCommercial ? 1 : 0, k.Expires is DateOnly d ? d.DayNumber : int.MaxValue);

    /// <summary>Keys of THIS product for this machine, wherever they are saved.</summary>
    private IEnumerable<DecodedKey> InstalledKeys(string machineId)
    {
        using var pub = LicenseKey.PublicKeyFromXY(_env.PublicKeyXY);
        var seen = new HashSet<string>();
        var keys = new List<DecodedKey>();
        foreach (var dir in _env.DataDirs())
        {
            string[] files;
            try
            {
                files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.key") : Array.Empty<string>();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var file in files)
            {
                string text;
                try
                {
                    text = File.ReadAllText(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (text.Length > 4096 || !seen.Add(text.Trim()))
                {
                    continue;
                }
                var key = LicenseKey.TryVerify(pub, text, out _);
                if (key is { IsSpinOff: true })
                {
                    // A key bound to another PC is a key that does not apply here.
                    if (!key.IsMachineBound || key.MachineId == machineId)
                    {
                        keys.Add(key);
                    }
                }
            }
        }
        return keys;
    }

    private string TrialTag(string material, long days)
    {
        var raw = Compat.Sha256($"OBRENIX-trial|{_product.Code}|{material}|{days}");
        return Compat.HexLower(raw, 0, 12);
    }

    private int TrialDaysLeft(string material, DateOnly today, bool record = true)
    {
        var dayNow = LicenseKey.ToDays(today);
        var start = long.MaxValue;
        var tampered = false;
        var writeFailed = false;
        var missing = new List<string>();
        foreach (var dir in _env.DataDirs())
        {
            var file = Path.Combine(dir, "trial-" + _product.Code + ".dat");
            string text = "";
            try
            {
                if (File.Exists(file))
                {
                    text = File.ReadAllText(file).Trim();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                writeFailed = true;
                continue;
            }
            if (text.Length == 0)
            {
                missing.Add(file);
                continue;
            }
            var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3 && parts[0] == "MCZT" && long.TryParse(parts[1], out var days)
                && days >= 0 && parts[2] == TrialTag(material, days))
            {
                start = Math.Min(start, days);
            }
            else
            {
                tampered = true;
            }
        }
        if (tampered && start == long.MaxValue)
        {
            return 0;
        }
        // An existing but unreadable trial file is not the same as a fresh install.
        if (start == long.MaxValue && writeFailed)
        {
            return 0;
        }
        if (start == long.MaxValue)
        {
            if (!record)
            {
                return TrialDays;
            }
            start = dayNow;
        }
        var content = $"MCZT {start} {TrialTag(material, start)}\n";
        foreach (var file in missing)
        {
            WriteAtomic(file, content);
        }
        return (int)Math.Max(0, start + TrialDays - dayNow);
    }

    /// <summary>
    /// Save a licence key this PC has been given (paste or file). Verified here first: a
    /// key that does not verify is refused.
    /// </summary>
    public KeyInstallResult Install(string text)
    {
        using var pub = LicenseKey.PublicKeyFromXY(_env.PublicKeyXY);
        var key = LicenseKey.TryVerify(pub, text, out var reference);
        if (key is null)
        {
            return new KeyInstallResult(false, "Not installed: " + reference, null, null);
        }
        // An OBRENIX key goes to OBRENIX, even though it verifies against the same carried
        // key: installing it here would put it where OBRENIX never looks.
        if (!key.IsSpinOff)
        {
            return new KeyInstallResult(
                false,
                "Not installed: this is an OBRENIX licence key. Install it in OBRENIX (Licence...).",
                key, null);
        }
        if (!key.Covers(_product))
        {
            return new KeyInstallResult(
                false,
                $"Not installed: this key is for {string.Join(", ", key.Products.Select(Products.NameOf))}, not {_product.Name}.",
                key, null);
        }
        var machineId = LicenseKey.FormatMachineId(
            Compat.Slice(MachineFingerprint.Hash16(_env.FingerprintMaterial()), 0, 10));
        if (key.IsMachineBound && key.MachineId != machineId)
        {
            return new KeyInstallResult(
                false,
                $"Not installed: the key was issued for Machine ID {key.MachineId}; this PC is {machineId}.",
                key, null);
        }
        // A key more than GraceDays past its day is not worth saving.
        if (key.Expires is DateOnly expired && expired.DayNumber - _env.TodayUtc().DayNumber < -GraceDays)
        {
            return new KeyInstallResult(false, $"Not installed: the key expired on {expired:yyyy-MM-dd}.", key, null);
        }
        var canonical = LicenseKey.Canonical(text);
        var fileName = "key-" + Compat.HexLower(Compat.Sha256(canonical), 0, 6) + ".key";
        string? saved = null;
        foreach (var dir in _env.DataDirs())
        {
            var file = Path.Combine(dir, fileName);
            if (WriteAtomic(file, canonical + "\n") && saved is null)
            {
                saved = file;
            }
        }
        if (saved is null)
        {
            return new KeyInstallResult(false, "Not installed: no licence folder could be written.", key, null);
        }
        var covers = key.Products.Count > 1
            ? " It covers " + string.Join(", ", key.Products.Select(Products.NameOf)) + "."
            : "";
        var hint = _env.DomainJoined(out var domainName) && !key.IsCommercial
            ? $" Note: this PC is joined to {domainName}, which needs a commercial licence; a personal key does not cover it."
            : "";
        return new KeyInstallResult(true, $"Licence installed for {key.Customer}.{covers}{hint}", key, saved);
    }

    /// <remarks>
    /// The temp file carries a random suffix so writers never share a temp name, and a
    /// failing writer always cleans its own temp up. Returns false instead of throwing
    /// when the write or the replace fails.
    /// </remarks>
    private static bool WriteAtomic(string path, string text)
    {
        var tmp = path + "." + Compat.HexLower(Compat.RandomBytes(8), 0, 8) + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var output = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(bytes, 0, bytes.Length);
            }
            Compat.MoveOverwrite(tmp, path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                File.Delete(tmp);
            }
            catch (Exception inner) when (inner is IOException or UnauthorizedAccessException)
            {
            }
            return false;
        }
    }
}
