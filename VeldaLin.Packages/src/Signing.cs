/*
 * Generates an RSA key pair and holds its parameters as plain byte arrays, and signs and verifies
 * the catalog. Sign serializes the catalog once and signs those bytes with SHA-256 and PKCS#1 v1.5
 * padding. It then wraps the bytes, the signature and the key id in an envelope. Verify reads the
 * envelope, picks a trusted key by id and checks the signature over the stored bytes. Only then
 * does it read the catalog inside.
 */
using System.IO;
using System.Security.Cryptography;

namespace VeldaLin.Packages
{
    /// <summary>
    /// RSA key pair written as its plain parameters.
    /// </summary>
    public sealed class SigningKey
    {
        /// <summary>
        /// Verify uses the key id to choose which trusted key to try.
        /// </summary>
        public string KeyId { get; set; }
        public byte[] Modulus { get; set; }
        public byte[] Exponent { get; set; }
        public byte[] D { get; set; }
        public byte[] P { get; set; }
        public byte[] Q { get; set; }
        public byte[] DP { get; set; }
        public byte[] DQ { get; set; }
        public byte[] InverseQ { get; set; }

        public static SigningKey Generate(string keyId)
        {
            // This generates a 3072-bit key, and with persisting turned off it is not kept in a
            // key container after disposal.
            using (var rsa = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false })
            {
                var p = rsa.ExportParameters(true);
                return new SigningKey
                {
                    KeyId = keyId,
                    Modulus = p.Modulus,
                    Exponent = p.Exponent,
                    D = p.D,
                    P = p.P,
                    Q = p.Q,
                    DP = p.DP,
                    DQ = p.DQ,
                    InverseQ = p.InverseQ
                };
            }
        }

        /// <summary>The part that goes inside the client: no private material.</summary>
        public SigningKey PublicPart()
        {
            // The returned copy shares the byte arrays of this key, not copies of them.
            return new SigningKey { KeyId = KeyId, Modulus = Modulus, Exponent = Exponent };
        }

        internal RSA CreateRsa()
        {
            // The caller owns the returned instance and must dispose it. On a public-only key the
            // private fields are null, which is enough for VerifyData.
            var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = Modulus, Exponent = Exponent,
                D = D, P = P, Q = Q, DP = DP, DQ = DQ, InverseQ = InverseQ
            });
            return rsa;
        }
    }

    /// <summary>
    /// The catalog's serialized bytes, signed as they are, so verification never
    /// depends on serializing the catalog again.
    /// </summary>
    public sealed class SignedCatalog
    {
        public const string FileName = "catalog.signed.json";

        public string KeyId { get; set; }
        public byte[] Signature { get; set; }
        public byte[] Catalog { get; set; }

        public static byte[] Sign(Catalog catalog, SigningKey key)
        {
            var document = PackageJson.WriteBytes(catalog);
            using (var rsa = key.CreateRsa())
            {
                var envelope = new SignedCatalog
                {
                    KeyId = key.KeyId,
                    Catalog = document,
                    Signature = rsa.SignData(document, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                };
                return PackageJson.WriteBytes(envelope);
            }
        }

        /// <summary>Verifies the signature and returns the catalog it protects.</summary>
        public static Catalog Verify(byte[] document, params SigningKey[] trusted)
        {
            var envelope = PackageJson.Read<SignedCatalog>(document);
            // An envelope without catalog bytes or a signature is refused before any key is tried.
            if (envelope.Catalog == null || envelope.Signature == null)
                throw new InvalidDataException("Catalog is not signed.");

            foreach (var key in trusted)
            {
                // Keys with a different id are skipped. If no key matches, the exception below is
                // thrown.
                if (key.KeyId != envelope.KeyId) continue;
                using (var rsa = key.CreateRsa())
                {
                    // When the signature fails for the matching key, the loop ends and the
                    // exception below is thrown.
                    if (!rsa.VerifyData(envelope.Catalog, envelope.Signature,
                        HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) break;
                }
                var catalog = PackageJson.Read<Catalog>(envelope.Catalog);
                // Only schema 1 with non-null Packages and Blocked lists is accepted, so callers
                // can use both lists without null checks.
                if (catalog.Schema != 1 || catalog.Packages == null || catalog.Blocked == null)
                    throw new InvalidDataException("Unsupported catalog.");
                return catalog;
            }
            throw new InvalidDataException("The catalog signature is not valid for any trusted key.");
        }
    }
}
