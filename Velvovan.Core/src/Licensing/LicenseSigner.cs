/*
 * Signs and checks license payloads with ECDSA over SHA-256, generates P-256 key pairs, converts
 * signed licenses to and from stored JSON, and derives a short machine fingerprint. Sign and
 * Verify both serialize the payload with CanonicalJson, so a signature covers that compact form
 * rather than the indented text written by SerializeForStorage.
 */
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace Velvovan.Core.Licensing;

public static class LicenseSigner
{
    /// <summary>
    /// Serialises a signed license to the JSON format used on disk.
    /// </summary>
    public static string SerializeForStorage(SignedLicense signed) =>
        JsonSerializer.Serialize(signed, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        });

    public static SignedLicense DeserializeFromStorage(string json) =>
        JsonSerializer.Deserialize<SignedLicense>(json, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
        ?? throw new FormatException("License JSON did not deserialise to a SignedLicense.");

    public static SignedLicense Sign(LicensePayload payload, string privateKeyBase64)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, CanonicalJson);
        using var ecdsa = ECDsa.Create();
        // The curve comes from the imported PKCS#8 key, not from ECDsa.Create.
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(privateKeyBase64), out _);
        var sig = ecdsa.SignData(bytes, HashAlgorithmName.SHA256);
        return new SignedLicense(payload, Convert.ToBase64String(sig));
    }

    public static bool Verify(SignedLicense signed, string publicKeyBase64)
    {
        // A blank key returns false, and so does any exception below, such as bad base64 or a
        // malformed key or signature, instead of throwing.
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return false;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(signed.Payload, CanonicalJson);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            return ecdsa.VerifyData(bytes, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    public static (string publicKeyBase64, string privateKeyBase64) GenerateKeypair()
    {
        // Keys are exported as base64 DER, SubjectPublicKeyInfo for the public half and PKCS#8 for
        // the private half, which matches the imports in Verify and Sign.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        var priv = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey());
        return (pub, priv);
    }

    public static readonly JsonSerializerOptions CanonicalJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string ComputeMachineFingerprint()
    {
        var sb = new StringBuilder();
        sb.Append(Environment.MachineName).Append('|');
        try
        {
            // The first up, non-loopback interface by ordinal Id is chosen so that each call picks
            // the same adapter. If none is found or enumeration throws, only the machine name and
            // separator are hashed.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .OrderBy(n => n.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (nic != null) sb.Append(nic.GetPhysicalAddress());
        }
        catch { /* ignore */ }

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // SHA-256 gives 32 bytes, or 64 hex characters, and the first 32 characters (16 bytes) are
        // kept.
        return Convert.ToHexString(hash)[..32];
    }
}
