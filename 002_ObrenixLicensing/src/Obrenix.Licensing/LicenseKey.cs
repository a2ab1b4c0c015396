using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Obrenix.Licensing;

/// <summary>
/// A licence key as the user pastes it, and its check against the vendor's public key.
///
/// The text is the Base64 (URL-safe alphabet, no padding) of the key's bytes; white space in it,
/// such as the line breaks of a wrapped key, is ignored. The bytes, numbers big-endian and days
/// counted from 1970-01-01:
/// version (1: 3 for a spin-off key, 2 for an OBRENIX key), kind (1, a <see cref="KeyKind"/>),
/// issued (2 days), customer (1 length, then UTF-8), machine id (10), expiry (2 days, 0 = none),
/// products (1 count, then 2 each), then the ECDSA P-256 signature (64, IEEE P1363) over all
/// the bytes before it.
/// </summary>
public static class LicenseKey
{
    private const int SignatureLength = 64;
    private const int MachineIdLength = 10;
    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly DateOnly Epoch = DateOnly.FromDateTime(Compat.UnixEpoch);

    /// <summary>The Machine ID of ten fingerprint bytes: 16 Crockford Base32 characters in groups of four.</summary>
    public static string FormatMachineId(byte[] ten)
    {
        var builder = new StringBuilder(19);
        int bits = 0, buffer = 0;
        foreach (var b in ten)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                if (builder.Length % 5 == 4)
                    builder.Append('-');
                bits -= 5;
                builder.Append(Crockford[(buffer >> bits) & 31]);
            }
        }
        return builder.ToString();
    }

    /// <summary>The P-256 public key of a bare 64-byte point (X‖Y).</summary>
    public static ECDsa PublicKeyFromXY(ReadOnlySpan<byte> xy) => ECDsa.Create(new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint { X = xy[..32].ToArray(), Y = xy[32..64].ToArray() },
    });

    /// <summary>Days from 1970-01-01 to <paramref name="day"/>.</summary>
    public static int ToDays(DateOnly day) => day.DayNumber - Epoch.DayNumber;

    /// <summary>The key text as it is saved: without white space.</summary>
    public static string Canonical(string text) => string.Concat(text.Where(c => !char.IsWhiteSpace(c)));

    /// <summary>The key <paramref name="text"/> stands for when its signature verifies against
    /// <paramref name="publicKey"/>; else null, with the reason in <paramref name="reference"/>.</summary>
    public static DecodedKey? TryVerify(ECDsa publicKey, string text, out string reference)
    {
        var data = Decode(Canonical(text));
        var key = data is null ? null : Parse(data);
        if (key is null)
        {
            reference = "this is not a licence key.";
            return null;
        }
        if (!Compat.VerifyP1363(publicKey, data!, data!.Length - SignatureLength,
                Compat.Slice(data, data.Length - SignatureLength, SignatureLength)))
        {
            reference = "the key's signature does not verify: it was changed, or it was not issued by OBRENIX.";
            return null;
        }
        reference = "";
        return key;
    }

    private static byte[]? Decode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        var data = new byte[base64.Length];
        return Convert.TryFromBase64String(base64, data, out var length) ? data[..length] : null;
    }

    /// <summary>The fields of a key's bytes, or null when they are not laid out as a key.</summary>
    private static DecodedKey? Parse(byte[] data)
    {
        var payload = data.Length - SignatureLength;
        if (payload < 5 || data[0] is not (2 or 3) || !Enum.IsDefined((KeyKind)data[1]))
            return null;
        var at = 5 + data[4];
        if (at + MachineIdLength + 3 > payload)
            return null;
        var customer = Encoding.UTF8.GetString(data, 5, data[4]);
        var machineId = FormatMachineId(Compat.Slice(data, at, MachineIdLength));
        at += MachineIdLength;
        var expires = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));
        int count = data[at + 2];
        at += 3;
        if (at + 2 * count != payload)
            return null;
        var products = new ushort[count];
        for (int i = 0; i < count; i++)
            products[i] = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at + 2 * i));
        return new DecodedKey(data[0], (KeyKind)data[1],
            Epoch.AddDays(BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2))), customer, machineId,
            expires == 0 ? null : Epoch.AddDays(expires), products);
    }
}
