namespace Obrenix.Licensing;

/// <summary>Starts a product's own trial clock (--start-trial).</summary>
public static class TrialStarter
{
    public const string Switch = "--start-trial";

    /// <summary>Start <paramref name="code"/>'s own trial clock and report the message the product's
    /// license check gives. Only spin-off products have a trial of their own.</summary>
    public static int Run(string? code, out string message, LicenseEnvironment? env = null)
    {
        code = code?.Trim() ?? "";
        if (code.Length == 0)
        {
            message = $"Usage: McpManager.exe {Switch} <product> (one of {Codes()}).";
            return 1;
        }
        var product = Products.Find(code);
        if (product is null || product == Products.Obrenix || !Products.SpinOffs.Contains(product))
        {
            message = $"Unknown product \"{code}\": give one of {Codes()} (bundles and OBRENIX have no trial of their own).";
            return 1;
        }

        try
        {
            var status = new ProductLicense(product, env).Check(true);
            message = status.Message;
            return 0;
        }
        catch (Exception ex)
        {
            message = $"Could not start the {product.Name} trial: {ex.Message}";
            return 1;
        }
    }

    /// <summary>Handle the <see cref="Switch"/> verb in a shell's own argument list. Returns the
    /// exit code when the verb was present (the caller must return it instead of entering Main),
    /// null when it was absent.</summary>
    public static int? RunFromArgs(IReadOnlyList<string> args, out string message, LicenseEnvironment? env = null)
    {
        message = "";
        int switchAt = -1;
        for (int i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], Switch, StringComparison.OrdinalIgnoreCase)) { switchAt = i; break; }
        }
        if (switchAt < 0) return null;
        string? code = switchAt + 1 < args.Count ? args[switchAt + 1] : null;
        return Run(code, out message, env);
    }

    private static string Codes() => string.Join(", ", Products.SpinOffs.Select(p => p.Code));
}
