namespace Obrenix.Licensing;

/// <summary>What a key certificate may stand for.</summary>
public enum KeyKind : byte
{
    Machine = 1,
    Site = 2,
    Premium = 3,
    Personal = 4,
}
