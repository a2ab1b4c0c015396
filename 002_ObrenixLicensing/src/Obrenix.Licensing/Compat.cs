/*
 * Small helpers for the licensing code: SHA-256 of UTF-8 text, byte slicing and lowercase hex,
 * secure random bytes, an overwriting file move, and ECDSA signing and verification with SHA-256
 * and fixed-width signatures.
 */
using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing;

/// <summary>Small cross-version helpers (the BCL API lacks a couple of conveniences).</summary>
internal static class Compat
{
    /// <summary>
    /// Built with DateTimeKind.Utc so differences taken against UTC times are not shifted by the
    /// local offset.
    /// </summary>
    public static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    [System.Runtime.Versioning.SupportedOSPlatformGuard("windows")]
    public static bool IsWindows => OperatingSystem.IsWindows();

    public static byte[] Sha256(string text)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Array.Copy throws if start plus length runs past the end of data, and a length of zero
    /// yields an empty array.
    /// </summary>
    public static byte[] Slice(byte[] data, int start, int length)
    {
        var output = new byte[length];
        Array.Copy(data, start, output, 0, length);
        return output;
    }

    /// <summary>
    /// Each byte becomes two lowercase digits, so 0x0A gives "0a" and a count of 3 gives six
    /// characters.
    /// </summary>
    public static string HexLower(byte[] data, int start, int count)
    {
        var builder = new StringBuilder(count * 2);
        for (int i = start; i < start + count; i++)
            builder.Append(data[i].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    /// <summary>Cryptographically secure bytes.</summary>
    public static byte[] RandomBytes(int count)
    {
        var output = new byte[count];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(output);
        return output;
    }

    /// <summary>Move, replacing any existing target.</summary>
    public static void MoveOverwrite(string source, string target)
        => File.Move(source, target, overwrite: true);

    /// <summary>
    /// Only the first dataLength bytes are hashed, and the signature must be the raw r and s
    /// concatenation rather than DER.
    /// </summary>
    public static bool VerifyP1363(ECDsa key, byte[] data, int dataLength, byte[] signature) =>
        key.VerifyData(data.AsSpan(0, dataLength), signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// Produces the same fixed-width r and s layout that VerifyP1363 expects.
    /// </summary>
    public static byte[] SignP1363(ECDsa key, byte[] data) =>
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
}
