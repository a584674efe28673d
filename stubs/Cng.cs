// Stand-in off Windows for Windows CNG, which Mono lacks (its RSACng, CngKey and ECDsaCng throw
// NotImplementedException): only the members that src/ calls, over BouncyCastle. RSACng does
// OAEP-SHA256; CngKey keeps named ECDSA P-256 keys per user in a folder of its own; ECDsaCng signs
// with SHA-256 and answers r||s as Windows does. Mono's own CNG enums and parameter classes stay.
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace System.Security.Cryptography
{
    internal sealed class RSACng : RSA
    {
        RSAParameters? parameters;

        public RSACng() : this(2048) { }

        public RSACng(int keySize)
        {
            LegalKeySizesValue = new[] { new KeySizes(2048, 4096, 8) };
            KeySizeValue = keySize;
        }

        /// <summary>A key is made on first use unless one was imported.</summary>
        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (parameters == null) {
                var generator = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
                generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), KeySizeValue));
                parameters = DotNetUtilities.ToRSAParameters(
                    (RsaPrivateCrtKeyParameters)generator.GenerateKeyPair().Private);
            }
            RSAParameters value = parameters.Value;
            if (!includePrivateParameters)
                return new RSAParameters { Modulus = value.Modulus, Exponent = value.Exponent };
            if (value.D == null) throw new CryptographicException("The key has no private part.");
            return value;
        }

        public override void ImportParameters(RSAParameters value)
        {
            parameters = value;
            KeySizeValue = value.Modulus.Length * 8;
        }

        public override byte[] Encrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return Oaep(padding, true, DotNetUtilities.GetRsaPublicKey(ExportParameters(false)), data);
        }

        public override byte[] Decrypt(byte[] data, RSAEncryptionPadding padding)
        {
            return Oaep(padding, false, DotNetUtilities.GetRsaKeyPair(ExportParameters(true)).Private, data);
        }

        static byte[] Oaep(RSAEncryptionPadding padding, bool encrypt, Org.BouncyCastle.Crypto.ICipherParameters key, byte[] data)
        {
            // Only OAEP with SHA-256 is accepted here. The Windows RSACng also handles PKCS#1 v1.5
            // and OAEP with other hashes.
            if (padding != RSAEncryptionPadding.OaepSHA256) throw new CryptographicException("Only OAEP-SHA256 is supported.");
            var cipher = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            cipher.Init(encrypt, key);
            try { return cipher.ProcessBlock(data, 0, data.Length); }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException ex) { throw new CryptographicException(ex.Message); }
        }
    }

    internal sealed class CngKey : IDisposable
    {
        static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        readonly string file;
        readonly BigInteger secret;

        CngKey(string file, BigInteger secret) { this.file = file; this.secret = secret; }

        static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cng-stand-in"); }
        }

        static string FileOf(string name, CngProvider provider)
        {
            return Path.Combine(Folder, Uri.EscapeDataString(provider.Provider + "/" + name) + ".key");
        }

        public static bool Exists(string name, CngProvider provider) { return File.Exists(FileOf(name, provider)); }

        public static CngKey Open(string name, CngProvider provider)
        {
            string file = FileOf(name, provider);
            if (!File.Exists(file)) throw new CryptographicException("The key does not exist.");
            return new CngKey(file, new BigInteger(1, File.ReadAllBytes(file)));
        }

        public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters creationParameters)
        {
            if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException(algorithm.Algorithm);
            string file = FileOf(name, creationParameters.Provider);
            if (File.Exists(file)) throw new CryptographicException("The key exists.");
            var generator = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(new ECDomainParameters(Curve), new SecureRandom()));
            BigInteger secret = ((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D;
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(file, BigIntegers.AsUnsignedByteArray(32, secret));
            return new CngKey(file, secret);
        }

        internal ECPrivateKeyParameters Private
        {
            get { return new ECPrivateKeyParameters(secret, new ECDomainParameters(Curve)); }
        }

        /// <summary>EccPublicBlob: the magic and the coordinate length (8 bytes), then X and Y.</summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            // Only EccPublicBlob is produced here, while the Windows CngKey.Export accepts other
            // blob formats as well.
            if (format != CngKeyBlobFormat.EccPublicBlob) throw new NotSupportedException(format.Format);
            var point = Curve.G.Multiply(secret).Normalize();
            return Arrays.ConcatenateAll(BitConverter.GetBytes(0x31534345), BitConverter.GetBytes(32),
                point.AffineXCoord.GetEncoded(), point.AffineYCoord.GetEncoded());
        }

        public void Delete() { File.Delete(file); }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable
    {
        readonly CngKey key;

        public ECDsaCng(CngKey key) { this.key = key; }

        /// <summary>
        /// This defaults to null here, so SignData throws until it is set. On Windows,
        /// ECDsaCng.HashAlgorithm defaults to SHA-256.
        /// </summary>
        public CngAlgorithm HashAlgorithm { get; set; }

        public byte[] SignData(byte[] data)
        {
            if (HashAlgorithm != CngAlgorithm.Sha256) throw new NotSupportedException(HashAlgorithm.Algorithm);
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(data);
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(key.Private, new SecureRandom()));
            BigInteger[] signature = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, signature[0]),
                BigIntegers.AsUnsignedByteArray(32, signature[1]));
        }

        public void Dispose() { }
    }
}
