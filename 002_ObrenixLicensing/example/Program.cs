// The licensing library's example: Example <product code> [key file]. Installs the key file when one
// is given, then says whether the product's licence gate lets it run.
using Obrenix.Licensing;

if (args.Length == 0)
{
    Console.WriteLine("Usage: Example <product code> [key file]");
    return 1;
}
var product = Products.Find(args[0]);
// Find also knows products that are not spin-offs, so a found product is still refused unless it
// is in SpinOffs.
if (product is null || !Products.SpinOffs.Contains(product))
{
    Console.WriteLine($"\"{args[0]}\" is no spin-off product: give one of {string.Join(", ", Products.SpinOffs.Select(p => p.Code))}.");
    return 1;
}

var license = new ProductLicense(product);
var gate = new LicenseGate(license);
if (args.Length > 1)
{
    try
    {
        Console.WriteLine(license.Install(File.ReadAllText(args[1])).Message);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        Console.WriteLine("Not installed: " + ex.Message);
    }
    // This drops any status the gate holds, so the check below reads the key just installed.
    gate.Invalidate();
}
var allowed = gate.IsAllowed(out var message);
Console.WriteLine($"{product.Name} is {(allowed ? "allowed" : "not allowed")}: {message}");
return allowed ? 0 : 1;
