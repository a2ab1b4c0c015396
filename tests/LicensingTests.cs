/*
 * Checks trials, key installation, the cached gate and product-list parsing against a licence
 * environment whose data folders, day and domain each test sets. Each TestLicenseEnvironment owns
 * a fresh temporary folder, deleted on Dispose, so the tests share no trial files. Moving Today
 * forward or setting Domain lets one ProductLicense pass through trial, ended trial and
 * commercial-required states without waiting.
 */
using System.Text;
using Obrenix.Licensing;

namespace McpManager.Tests;

/// <summary>A licence environment on temporary data folders, with a day and a domain of the test's choosing.</summary>
sealed class TestLicenseEnvironment : LicenseEnvironment, IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary folder, so trial files written by one test are never
    /// seen by another.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("obrenix-licence-").FullName;
    public DateOnly Today { get; set; } = DateOnly.FromDateTime(DateTime.UtcNow);
    public string Domain { get; set; } = "";

    /// <summary>
    /// An empty Domain means not joined, matching the real check that treats a non-empty domain
    /// name as joined.
    /// </summary>
    public override bool DomainJoined(out string name)
    {
        name = Domain;
        return name.Length > 0;
    }

    public override DateOnly TodayUtc() => Today;

    /// <summary>
    /// Two data folders stand for the common and the per-user locations; trial files are expected
    /// in each of them.
    /// </summary>
    public override IReadOnlyList<string> DataDirs() => [Path.Combine(Root, "common"), Path.Combine(Root, "user")];

    public void Dispose() => Directory.Delete(Root, true);
}

public class LicensingTests
{
    [Fact]
    public void StartTrialWritesTheTrialIntoEveryDataFolder()
    {
        using var env = new TestLicenseEnvironment();
        // The machine id is read before the trial starts so the start message can be checked for
        // it.
        var machineId = new ProductLicense(Products.GitMcp, env).Check(false).MachineId;

        Assert.Equal(0, TrialStarter.RunFromArgs(["--start-trial", "gitmcp"], out var message, env));

        Assert.Contains("30 day(s) left", message);
        Assert.Contains(machineId, message);
        Assert.All(env.DataDirs(), dir => Assert.StartsWith("MCZT ", File.ReadAllText(Path.Combine(dir, "trial-gitmcp.dat"))));
        // An argument list that is not a trial request gives null rather than an exit code.
        Assert.Null(TrialStarter.RunFromArgs(["--register"], out _, env));
    }

    [Fact]
    public void StartTrialRefusesMissingUnknownAndObrenixCodes()
    {
        using var env = new TestLicenseEnvironment();

        Assert.Equal(1, TrialStarter.Run(" ", out var usage, env));
        Assert.StartsWith("Usage: McpManager.exe --start-trial <product>", usage);
        Assert.Equal(1, TrialStarter.Run("nosuch", out var unknown, env));
        Assert.StartsWith("Unknown product \"nosuch\"", unknown);
        Assert.Equal(1, TrialStarter.Run("obrenix", out var obrenix, env));
        Assert.StartsWith("Unknown product \"obrenix\"", obrenix);
        // Refused codes must not leave a data folder behind.
        Assert.False(Directory.Exists(env.DataDirs()[0]));
    }

    [Fact]
    public void TheTrialEndsAfterThirtyDaysAndADomainNeedsACommercialLicence()
    {
        using var env = new TestLicenseEnvironment();
        var license = new ProductLicense(Products.BlenderMcp, env);
        Assert.Equal(ProductLicenseState.Trial, license.Check().State);

        // Starting from the first check, 29 days later one day is left of the 30-day trial.
        env.Today = env.Today.AddDays(29);
        Assert.Equal(1, license.Check().TrialDaysLeft);
        // Two more days puts the clock at day 31, past the trial.
        env.Today = env.Today.AddDays(2);
        Assert.Equal(ProductLicenseState.TrialEnded, license.Check().State);
        // Joining a domain turns an ended trial into a commercial-licence requirement, and the
        // message names the domain.
        env.Domain = "corp.example";
        var status = license.Check();
        Assert.Equal(ProductLicenseState.CommercialRequired, status.State);
        Assert.Contains("corp.example", status.Message);
    }

    [Fact]
    public void ATrialFileChangedByHandGivesNoTrial()
    {
        using var env = new TestLicenseEnvironment();
        var license = new ProductLicense(Products.UnrealMcp, env);
        license.Check();
        foreach (var dir in env.DataDirs())
        {
            var file = Path.Combine(dir, "trial-unrealmcp.dat");
            var parts = File.ReadAllText(file).Split(' ');
            // Only the second field is raised by 20 and the third is kept, so the file no longer
            // matches and the trial counts as ended rather than lengthened.
            File.WriteAllText(file, $"MCZT {long.Parse(parts[1]) + 20} {parts[2]}");
        }

        var status = license.Check();

        Assert.Equal(ProductLicenseState.TrialEnded, status.State);
        Assert.False(status.Allowed);
    }

    [Fact]
    public void InstallRefusesTextThatIsNoKeyAndAKeyWhoseSignatureDoesNotVerify()
    {
        using var env = new TestLicenseEnvironment();
        var license = new ProductLicense(Products.GitMcp, env);
        var garbage = license.Install("not a key at all");
        Assert.False(garbage.Ok);
        Assert.Equal("Not installed: this is not a licence key.", garbage.Message);

        // Laid out as a version 3 machine key for gitmcp, signed by nobody.
        var customer = Encoding.UTF8.GetBytes("Someone");
        // Version 3, the kind, two bytes of issue day and the customer's length, in the order
        // LicenseKey.Parse reads them.
        var bytes = new List<byte> { 3, (byte)KeyKind.Machine, 0x50, 0x00, (byte)customer.Length };
        bytes.AddRange(customer);
        // Ten zero bytes for the machine id.
        bytes.AddRange(new byte[10]);
        // Expiry 0 (none), a product count of 1, then the product id as two big-endian bytes with
        // a zero high byte.
        bytes.AddRange(new byte[] { 0, 0, 1, 0, (byte)Products.GitMcp.Id });
        // A signature of 64 zero bytes, so parsing succeeds but verification fails.
        bytes.AddRange(new byte[64]);
        // Written in the URL-safe alphabet without padding, the form LicenseKey.Decode expects.
        var forged = Convert.ToBase64String([.. bytes]).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var result = license.Install(forged);

        Assert.False(result.Ok);
        Assert.StartsWith("Not installed: the key's signature does not verify", result.Message);
        // A refused key leaves no data folder.
        Assert.False(Directory.Exists(env.DataDirs()[0]));
    }

    [Fact]
    public void TheGateKeepsAnAllowedStatusUntilInvalidated()
    {
        using var env = new TestLicenseEnvironment();
        var gate = new LicenseGate(new ProductLicense(Products.AsMcp, env));
        Assert.True(gate.IsAllowed(out _));

        env.Today = env.Today.AddDays(31);
        // The gate keeps its earlier allowed answer; the ended trial is seen only after
        // Invalidate.
        Assert.True(gate.IsAllowed(out _));
        gate.Invalidate();

        Assert.False(gate.IsAllowed(out var message));
        Assert.Contains("trial of Android Studio bridge has ended", message);
    }

    [Fact]
    public void ParseExpandsBundlesAndRefusesUnknownObrenixAndEmptyLists()
    {
        // Codes may be separated by a comma and a space, and a bundle code stands for several
        // product ids.
        Assert.Equal([2, 3, 4, 5, 6, 7], Products.Parse("MCP-Bundle, gitmcp"));
        // '+' also separates codes.
        Assert.Equal([4, 6], Products.Parse("unrealmcp+blendermcp"));
        Assert.Contains("unknown product \"nosuch\"", Assert.Throws<ArgumentException>(() => Products.Parse("gitmcp nosuch")).Message);
        Assert.Contains("OBRENIX keys", Assert.Throws<ArgumentException>(() => Products.Parse("obrenix")).Message);
        // A list of separators alone holds no product.
        Assert.Equal("no product given", Assert.Throws<ArgumentException>(() => Products.Parse(" ; ")).Message);
    }
}
