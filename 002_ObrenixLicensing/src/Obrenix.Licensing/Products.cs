namespace Obrenix.Licensing;

/// <summary>
/// A product a license certificate can be issued for.
/// </summary>
/// <param name="Id">The certificate's product number.</param>
/// <param name="Code">The short code given on the command line.</param>
/// <param name="Name">Display name.</param>
public sealed record Product(ushort Id, string Code, string Name);

/// <summary>The product registry.</summary>
public static class Products
{
    public static readonly Product Obrenix = new(1, "obrenix", "OBRENIX");

    public static readonly Product GitMcp = new(2, "gitmcp", "Git MCP");

    public static readonly Product VsMcp = new(3, "vsmcp", "Visual Studio bridge");

    public static readonly Product BlenderMcp = new(4, "blendermcp", "Blender bridge");

    public static readonly Product PcHardwareMcp = new(5, "pchardwaremcp", "PC Hardware MCP");

    public static readonly Product UnrealMcp = new(6, "unrealmcp", "Unreal bridge");

    public static readonly Product AsMcp = new(7, "asmcp", "Android Studio bridge");

    /// <summary>Every product — what Find scans.</summary>
    public static IReadOnlyList<Product> All { get; } = [Obrenix, GitMcp, VsMcp, BlenderMcp, PcHardwareMcp, UnrealMcp, AsMcp];

    /// <summary>Every product except Obrenix itself.</summary>
    public static IReadOnlyList<Product> SpinOffs { get; } = [.. All.Where(p => p != Obrenix)];

    /// <summary>Named bundles, each expanding to a set of spin-off products.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<Product>> Bundles { get; } =
        new Dictionary<string, IReadOnlyList<Product>>
        {
            ["mcp-bundle"] = [GitMcp, VsMcp, BlenderMcp, PcHardwareMcp, UnrealMcp, AsMcp],
        };

    /// <summary>The product with this number, or null when there is none.</summary>
    public static Product? Find(ushort id) => All.FirstOrDefault(p => p.Id == id);

    /// <summary>The product with this code (case-insensitive), or null when there is none.</summary>
    public static Product? Find(string code) =>
        All.FirstOrDefault(p => string.Equals(p.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The display name of this product number, or a generic label when it is unknown.</summary>
    public static string NameOf(ushort id) => Find(id)?.Name ?? $"product {id}";

    /// <summary>Parse a list of product codes and bundle names (separated by ',', ';', ' ' or '+')
    /// into the sorted, distinct product numbers they stand for.</summary>
    public static IReadOnlyList<ushort> Parse(string text)
    {
        var ids = new SortedSet<ushort>();
        foreach (var part in text.Split(new[] { ',', ';', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (Bundles.TryGetValue(part.ToLowerInvariant(), out var bundle))
            {
                foreach (var product in bundle)
                    ids.Add(product.Id);
            }
            else
            {
                var product = Find(part)
                    ?? throw new ArgumentException(
                        $"unknown product \"{part}\" (one of {string.Join(", ", SpinOffs.Select(p => p.Code))}, or {string.Join(", ", Bundles.Keys)})");
                if (product == Obrenix)
                    throw new ArgumentException("OBRENIX keys use the OBRENIX format: issue them without a product");
                ids.Add(product.Id);
            }
        }
        if (ids.Count == 0)
            throw new ArgumentException("no product given");
        return [.. ids];
    }
}
