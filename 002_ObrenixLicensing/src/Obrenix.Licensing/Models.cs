namespace Obrenix.Licensing;

/// <summary>The decoded contents of a signed key's payload.</summary>
public sealed record DecodedKey(
    int Version,
    KeyKind Kind,
    DateOnly Issued,
    string Customer,
    string MachineId,
    DateOnly? Expires,
    IReadOnlyList<ushort> Products)
{
    public bool IsSpinOff => Version == 3;
    public bool IsCommercial => Kind is KeyKind.Machine or KeyKind.Site;
    public bool IsMachineBound => Kind is not KeyKind.Site;

    /// <summary>True when this key unlocks the supplied product.</summary>
    public bool Covers(Product product)
    {
        if (!IsSpinOff)
            return product == Obrenix.Licensing.Products.Obrenix;
        return Products.Contains(product.Id);
    }
}
