/*
 * Signs and verifies the catalog with RSA. SigningKey holds the RSA parameters as plain byte
 * arrays. Sign serialises the catalog, signs those bytes with SHA-256 and PKCS#1 padding, and
 * wraps the bytes and the signature in an envelope. Verify checks the signature with the key whose
 * id matches, then parses the catalog from the signed bytes.
 */
using System; using System.Collections.Generic; using System.IO; using System.Security.Cryptography;
namespace VeldaLin.Packages {
// A signing key pair, stored as portable RSA parameters.
public sealed class SigningKey
{
 public string KeyId{get;set;}
 public byte[] Modulus{get;set;}public byte[] Exponent{get;set;}
 public byte[] D{get;set;}public byte[] P{get;set;}public byte[] Q{get;set;}
 public byte[] DP{get;set;}public byte[] DQ{get;set;}public byte[] InverseQ{get;set;}
 public static SigningKey Generate(string keyId)
 {
  // A throwaway key: no key container is left behind in the user's profile.
  using(var rsa=new RSACryptoServiceProvider(3072){PersistKeyInCsp=false}){var p=rsa.ExportParameters(true);return new SigningKey{KeyId=keyId,Modulus=p.Modulus,Exponent=p.Exponent,D=p.D,P=p.P,Q=p.Q,DP=p.DP,DQ=p.DQ,InverseQ=p.InverseQ};}
 }
 /// <summary>
 /// Keeps only the modulus and exponent, so an RSA object built from it can verify but not sign.
 /// </summary>
 public SigningKey PublicPart()=>new SigningKey{KeyId=KeyId,Modulus=Modulus,Exponent=Exponent};
 // netstandard 2.0: RSA.Create() picks the implementation by platform.
 internal RSA CreateRsa(){var rsa=RSA.Create();rsa.ImportParameters(new RSAParameters{Modulus=Modulus,Exponent=Exponent,D=D,P=P,Q=Q,DP=DP,DQ=DQ,InverseQ=InverseQ});return rsa;}
}

// A catalog document together with its signature.
public sealed class SignedCatalog
{
 public const string FileName="catalog.signed.json";
 public string KeyId{get;set;}
 public byte[] Signature{get;set;}           // SHA-256withRSA over Catalog
 public byte[] Catalog{get;set;}             // the catalog document as published, byte for byte
 public static byte[] Sign(Catalog catalog,SigningKey key)
 {
  // Hashed and published verbatim: the signed bytes must survive every parser and
  // serializer on the way unchanged.
  var bytes=PackageJson.WriteBytes(catalog);
  using(var rsa=key.CreateRsa())
   return PackageJson.WriteBytes(new SignedCatalog{KeyId=key.KeyId,Catalog=bytes,Signature=rsa.SignData(bytes,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)});
 }
 /// <summary>
 /// Only a key whose id equals the envelope's id is tried. A failed signature check leaves the loop
 /// at once and ends in the same error as an unknown key id.
 /// </summary>
 public static Catalog Verify(byte[] document,params SigningKey[] trusted)
 {
  var signed=PackageJson.Read<SignedCatalog>(document);
  if(signed.Catalog==null||signed.Signature==null)throw new InvalidDataException("Catalog is not signed.");
  foreach(var key in trusted)if(key.KeyId==signed.KeyId)
  {
   using(var rsa=key.CreateRsa())
    if(!rsa.VerifyData(signed.Catalog,signed.Signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))break;
   // Parsed from the signed bytes, not from `document`.
   var catalog=PackageJson.Read<Catalog>(signed.Catalog);
   // Even a correctly signed catalog is refused unless it is schema 1 with both lists present, so
   // callers can use those lists without null checks.
   if(catalog.Schema!=1||catalog.Packages==null||catalog.Blocked==null)throw new InvalidDataException("Unsupported catalog.");
   return catalog;
  }
  throw new InvalidDataException("The catalog signature is not valid for any trusted key.");
 }
}
}
