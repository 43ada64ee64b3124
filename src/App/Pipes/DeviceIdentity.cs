/*
 * Produces a device identifier string, stored in a text file under local application data, and
 * signs caller-supplied text with an ECDSA P-256 key kept in the Windows software key storage
 * provider under a fixed name. The signing key is created on first use and reopened by name
 * afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Pipes;

internal static class DeviceIdentity
{
    const string KeyName = "Dornefen.Windows.DeviceAuth.P256.v1";
    static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dornefen");
    static readonly string DeviceIdPath = Path.Combine(StateDirectory, "device-id.txt");

    public static string DeviceId
    {
        get
        {
            Directory.CreateDirectory(StateDirectory);
            if (File.Exists(DeviceIdPath))
            {
                var existing = File.ReadAllText(DeviceIdPath, Encoding.UTF8).Trim();
                if (existing.StartsWith("sha256:", StringComparison.Ordinal) && existing.Length == 71) return existing;
            }
            // The identifier is the lowercase hex SHA-256 of a fixed prefix plus a new GUID, so it
            // carries no hardware data.
            var bytes = Encoding.UTF8.GetBytes("Dornefen Device v1:" + Guid.NewGuid());
            var id = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
            File.WriteAllText(DeviceIdPath, id, Encoding.UTF8);
            return id;
        }
    }

    // Software P-256 device credential; the private key is not exportable from CNG.
    public static (string publicKeyB64, string signatureB64) SignWithDeviceKey(string canonicalInput)
    {
        // The key is opened by name when it exists; otherwise a signing-only key is created with
        // export disabled, so only its public part leaves CNG.
        using var key = CngKey.Exists(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)
            ? CngKey.Open(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)
            : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
            {
                Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                KeyUsage = CngKeyUsages.Signing,
                ExportPolicy = CngExportPolicies.None
            });
        using var ecdsa = new ECDsaCng(key);
        var spki = Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        // Signs the UTF-8 bytes with SHA-256 and returns a DER SEQUENCE of r and s rather than raw
        // r||s.
        var signature = ecdsa.SignData(Encoding.UTF8.GetBytes(canonicalInput), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return (spki, Convert.ToBase64String(signature));
    }
}
