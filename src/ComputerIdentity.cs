/*
 * Keeps one persistent P-256 signing key for this computer in the Windows software key storage
 * provider, publishes its public half and signs verification proofs with it. Every public method
 * goes through Open, so the first call creates the key, and after Forget deletes it the next call
 * creates a new one with a new key_id.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

internal static class ComputerIdentity
{
    readonly static object Gate = new object();
    const string KeyName = "TalveRel Workstation v1";
    readonly static byte[] SpkiPrefix = new byte[] {
        0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x02, 0x01,
        0x06, 0x08, 0x2a, 0x86, 0x48, 0xce, 0x3d, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00,
        0x04
    };

    /// <summary>
    /// The lock keeps the exists check and the create together, so two threads cannot both find the
    /// key missing and both create it.
    /// </summary>
    static CngKey Open()
    {
        lock (Gate) {
            var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            if (CngKey.Exists(KeyName, provider))
                return CngKey.Open(KeyName, provider);
            return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters {
                Provider = provider, ExportPolicy = CngExportPolicies.None,
                KeyUsage = CngKeyUsages.Signing
            });
        }
    }

    public static void Forget()
    {
        lock (Gate) {
            var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            if (!CngKey.Exists(KeyName, provider)) return;
            using (var key = CngKey.Open(KeyName, provider)) key.Delete();
        }
    }

    public static object Describe()
    {
        using (var key = Open()) {
            // The public blob starts with an 8-byte header, followed by X and Y of 32 bytes each
            // for P-256, so any other length is rejected.
            var point = key.Export(CngKeyBlobFormat.EccPublicBlob).Skip(8).ToArray();
            if (point.Length != 64)
                throw new CryptographicException("Unexpected workstation public key.");
            byte[] hash;
            // key_id is the lowercase hex SHA-256 of the fixed prefix followed by X and Y, always
            // 64 characters.
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(SpkiPrefix.Concat(point).ToArray());
            return new {
                ok = true,
                device_name = Environment.MachineName,
                setup_pairing = true,
                key_id = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(),
                public_key = new {
                    kty = "EC", crv = "P-256",
                    x = Encode(point.Take(32).ToArray()), y = Encode(point.Skip(32).ToArray())
                }
            };
        }
    }

    public static object Sign(System.Collections.Generic.Dictionary<string, string> input)
    {
        return new { ok = true, signature = SignProof(input, false) };
    }

    public static string SignProof(
        System.Collections.Generic.Dictionary<string, string> input, bool pairing)
    {
        string purpose, request, nonce;
        // Exactly these three keys are accepted; pairing allows only the pairing purpose,
        // otherwise only enrollment or session, with a hyphenated 8-4-4-4-12 hex request_id and a
        // 43-character base64url nonce.
        if (input == null || input.Count != 3
            || !input.TryGetValue("purpose", out purpose)
            || !input.TryGetValue("request_id", out request)
            || !input.TryGetValue("nonce", out nonce)
            || (pairing ? purpose != "pairing"
                : purpose != "enrollment" && purpose != "session")
            || !Regex.IsMatch(request ?? "",
                @"\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\z")
            || !Regex.IsMatch(nonce ?? "", @"\A[A-Za-z0-9_-]{43}\z"))
            throw new StationException("The workstation verification request is invalid.", null);
        // A verifier must rebuild exactly these bytes: the purpose inside the prefix, then
        // request_id and nonce on separate lines.
        var message = System.Text.Encoding.UTF8.GetBytes(
            "dalrenor-timecard/" + purpose + "/v1\n" + request + "\n" + nonce);
        using (var key = Open())
        using (var ecdsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
            return Encode(ecdsa.SignData(message));
    }

    static string Encode(byte[] bytes)
    {
        // Base64url without padding: the single byte 0xFF gives "/w==", which becomes "_w".
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
