/*
 * Provides elliptic-curve signing, key agreement and ECIES-style encryption as an
 * AsymmetricAlgorithm, and every operation reads the single key held in keyParams. Signing and
 * verifying branch on the key type: Edwards-curve keys go to the Ed25519 and Ed448 routines, and
 * all other keys are hashed and run through ECDSA using BigNumber arithmetic and a BinaryFieldOps
 * point multiplier chosen by the curve's field type code. Key derivation first computes a shared
 * secret (X25519, X448 or a scalar multiplication of the peer point), then applies a TLS PRF, a
 * combined hash or a concatenation KDF to it. Encryption keeps state across calls, so
 * ConfigureEncryption must run first to choose the hash, cipher and MAC and, when encrypting, to
 * create the ephemeral key and cipher. EncryptBlocks and DecryptBlocks then stream data, and
 * FinishEncrypt or FinishDecrypt emit or check the tag.
 */
namespace PdfSigning2
{
/// <summary>
/// Key material lives in keyParams and the encryption fields below. The XML and Dispose overrides
/// do not touch that state.
/// </summary>
internal class EccAlgorithm:System.Security.Cryptography.AsymmetricAlgorithm
{
/// <summary>
/// A value of 0 makes EcdsaSignHash emit raw fixed-length r followed by s. Any other value makes it
/// emit a DER encoding. A value of 1 combined with reduceHashModOrder also changes how the hash is
/// fitted to the order.
/// </summary>
private int signatureFormat;
/// <summary>
/// Passed to CurveNames.IsValid by ImportParameters and CheckKey, so it decides which form of
/// validation the key must pass.
/// </summary>
private bool includePrivate;
/// <summary>
/// When set, a hash larger than the order is reduced modulo the order. Otherwise it is shifted
/// right to the order's bit length. Signing honours it only when signatureFormat is 1, and
/// verifying honours it only for non-DER signatures.
/// </summary>
private bool reduceHashModOrder;
/// <summary>
/// Code read by SetupCipher. Values 0 to 4 pick SHA1, SHA224, SHA256, SHA384 or SHA512 for the KDF,
/// and any other value throws.
/// </summary>
private int kdfHashAlgorithm;
/// <summary>
/// Code for the symmetric part. 0 is AES-CBC, 1 is 3DES-CBC, 2 is an XOR keystream and 3 is
/// AES-GCM, which uses its own tag instead of the HMAC.
/// </summary>
private int encryptionAlgorithm;
/// <summary>
/// When positive, fixes the MAC key length, or for GCM the nonce length, at macKeyBits/8 bytes, so
/// 128 gives 16 bytes.
/// </summary>
private int macKeyBits;
/// <summary>
/// GCM tag length in bytes. It is also the default length of the GCM nonce taken from the KDF
/// output.
/// </summary>
private const int GcmTagSize=16;
/// <summary>
/// Zero makes Kdf2 start its counter at 0, and any other value starts it at 1. Both produce the
/// same number of blocks.
/// </summary>
private int kdfCounterStart;
/// <summary>
/// Passed to ComputeSharedSecret during SetupCipher. When set and the curve cofactor exceeds 1, the
/// private scalar is multiplied by the cofactor before point multiplication.
/// </summary>
private bool useCofactor;
/// <summary>
/// Shared info hashed after the counter by Kdf2 in the CBC and XOR modes. GCM uses the ephemeral
/// public key instead.
/// </summary>
private byte[] kdfSharedInfo;
/// <summary>
/// Fed into the HMAC after the ciphertext by ComputeMac, followed by its bit length.
/// </summary>
private byte[] macSharedInfo;
/// <summary>
/// Optional CBC IV. When it is null or empty, SetupCipher uses a fresh zero-filled array of one
/// block size.
/// </summary>
private byte[] cipherIV;
/// <summary>
/// Created by SetupCipher and set to null by FinishEncrypt. EncryptBlocks throws while it is null,
/// so ConfigureEncryption must run before streaming.
/// </summary>
private System.Security.Cryptography.ICryptoTransform cipherTransform;
/// <summary>
/// HMAC chosen in ConfigureEncryption and keyed in SetupCipher. Every non-GCM path feeds ciphertext
/// into it, and FinishEncrypt and EncryptXor clear it.
/// </summary>
private HmacBase mac;
/// <summary>
/// When encrypting, holds the encoded ephemeral public key until it has been written once at the
/// front of the output. When decrypting, collects the leading ciphertext bytes until
/// ephemeralKeyLength of them are present.
/// </summary>
private byte[] ephemeralKey;
/// <summary>
/// Bytes carried between calls. When encrypting, it holds the partial block not yet transformed.
/// When decrypting, it holds the withheld final block(s) plus the tag.
/// </summary>
private byte[] pendingData;
/// <summary>
/// Byte length of the encoded ephemeral key expected at the front of ciphertext.
/// ConfigureEncryption sets it for decryption, and EncryptXor sets it from the key it generates.
/// </summary>
private int ephemeralKeyLength;
/// <summary>
/// Selects Kdf2Truncated instead of Kdf2 for the CBC and XOR key derivation.
/// </summary>
private bool useTruncatedKdf;
/// <summary>
/// When set, the KDF bytes after the cipher key are not copied into the MAC key in the CBC and GCM
/// paths.
/// </summary>
private bool skipMacKey;
/// <summary>
/// 64 bytes. This is the Ed25519 signature length, the required prehash length for the ph variants
/// and the required TLS seed length for kdf code 12.
/// </summary>
private const int Sha512Length=64;
/// <summary>
/// 57 bytes of encoded point plus 57 bytes of scalar area, with the last byte kept zero.
/// </summary>
private const int Ed448SignatureSize=114;
private const int X448KeySize=56;
private const int Ed448ScalarSize=56;
/// <summary>
/// Layout used by ExpandSecretKey: bytes 0 to 55 hold the scalar, 56 to 111 the encoded public key
/// and 112 to 143 the 32-byte seed, so 56+56+32 = 144.
/// </summary>
private const int SecretKeySize=144;
/// <summary>
/// Two 56-byte fields. This is the offset of the seed inside the 144-byte secret key and the
/// minimum length of a 56/56 signature.
/// </summary>
private const int DoubleScalarSize=112;
private const string BadKeyLength="Bad key parameter length";
private const string BadPublicKeyLength="Bad public key parameter length";
private const string BadSecretKeyLength="Bad secret key parameter length";
private const string BadSignatureLength="Bad signature parameter length";
private const string BadHashLength="Bad message hash length";
private const string BadContextLength="Bad context parameter length";
/// <summary>
/// Returns the same result as Create("ECC").
/// </summary>
public static System.Security.Cryptography.AsymmetricAlgorithm CreateDefault()
{
return Create("ECC");
}
/// <summary>
/// The name must equal "ECC" exactly, with case counted, and any other name throws. A null name
/// throws from the Equals call before the check.
/// </summary>
public static System.Security.Cryptography.AsymmetricAlgorithm Create(string
 algorithmName)
{
if(algorithmName.Equals("ECC"))
{
return new EccAlgorithm();
}
throw new System.Security.Cryptography.CryptographicException("ECC implementation "+algorithmName+" is not" +
" supported.");
}
/// <summary>
/// The one key every signing, verification, derivation and encryption path reads. ExportParameters
/// may replace it with a newly generated pair.
/// </summary>
private CurveNames keyParams=new CurveNames();
/// <summary>
/// Cipher key size in bits for AES-CBC and AES-GCM. ConfigureEncryption overwrites it.
/// </summary>
private int aesKeySize=256;
/// <summary>
/// Padding applied to the CBC ciphers in SetupCipher. It is why FinishEncrypt always reserves one
/// full block for the final transform.
/// </summary>
private System.Security.Cryptography.PaddingMode padding=
System.Security.Cryptography.PaddingMode.PKCS7;
/// <summary>
/// Never changed in this class, so the non-GCM KDF input is the ephemeral key followed by the
/// shared secret. ComputeMac appends the 8-byte length, and the XOR mode takes the MAC key first.
/// </summary>
private bool includeEphemeralKey=true;
public EccAlgorithm()
{
}
public void SetSignatureFormat(int format)
{
signatureFormat=format;
}
public void SetIncludePrivate(bool include)
{
includePrivate=include;
}
public bool IsPrivateIncluded()
{
return includePrivate;
}
/// <summary>
/// Sets the curve identifier that ExportParameters, ConfigureEncryption and the decryption key
/// decoder generate or decode for.
/// </summary>
public void SetCurveSize(int curve)
{
keyParams.Curve=curve;
}
public int GetCurveSize()
{
return keyParams.Curve;
}
public override void FromXmlString(string xmlString)
{
}
public override string ToXmlString(bool includePrivateParameters)
{
return "";
}
public CurveNames GetParameters()
{
return keyParams;
}
/// <summary>
/// Generates a new key pair for the current curve when no public key is present, so exporting from
/// a fresh instance creates a key. The result is a new CurveNames filled by CopyFrom, with private
/// parts only when requested.
/// </summary>
public CurveNames ExportParameters(bool includePrivateParameters)
{
if(!keyParams.HasPublicKey())
{
keyParams=CurveNames.GenerateKey(keyParams.Curve);
}
CurveNames exported=new CurveNames();
exported.CopyFrom(keyParams,includePrivateParameters);
return exported;
}
/// <summary>
/// Validation runs against includePrivate before anything changes, so an invalid import leaves
/// keyParams as it was. A valid one is copied with its private parts.
/// </summary>
public void ImportParameters(CurveNames parameters)
{
if(!parameters.IsValid(includePrivate))
{
throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters" +
" are" +
" invalid.");
}
keyParams.CopyFrom(parameters,true);
}
/// <summary>
/// For Edwards keys, hashAlgorithm is ignored and the raw data is signed in pure mode with an empty
/// context. Other keys hash the data with the resolved algorithm and pass the digest to SignHash.
/// </summary>
public byte[] SignDataWithHash(byte[] data,object hashAlgorithm)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaSign(data,false,EmptyBytes);
}
System.Security.Cryptography.HashAlgorithm hash=GetHashAlgorithm(hashAlgorithm);
return SignHash(hash.ComputeHash(data));
}
/// <summary>
/// Non-Edwards data is hashed with a new Sha1Hash before ECDSA. VerifyData uses the same hash, so
/// the two must stay matched.
/// </summary>
public byte[] SignData(byte[] data)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaSign(data,false,EmptyBytes);
}
System.Security.Cryptography.HashAlgorithm hash=new Sha1Hash();
return SignHash(hash.ComputeHash(data));
}
public bool VerifyData(byte[] data,byte[] signature)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaVerify(data,signature,false,EmptyBytes);
}
System.Security.Cryptography.HashAlgorithm hash=new Sha1Hash();
return VerifyHash(hash.ComputeHash(data),signature);
}
/// <summary>
/// The caller supplies the hash instance, which must be the one used when signing. Edwards keys
/// ignore it.
/// </summary>
public bool VerifyDataWithHash(byte[] data,byte[] signature,
System.Security.Cryptography.HashAlgorithm hash)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaVerify(data,signature,false,EmptyBytes);
}
return VerifyHash(hash.ComputeHash(data),signature);
}
/// <summary>
/// For Edwards keys, the input is treated as a 64-byte prehash and the ph signing variants are
/// used. ECDSA checks need both public coordinates and the private key before EcdsaSignHash runs.
/// </summary>
public byte[] SignHash(byte[] hash)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaSign(hash,true,EmptyBytes);
}
if(hash==null)
{
throw new System.ArgumentNullException("rgbHash");
}
if(keyParams.PublicX==null||keyParams.PublicY==null)
{
throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters" +
" are" +
" invalid.");
}
if(keyParams.PrivateKey==null)
{
throw new System.Security.Cryptography.CryptographicException("Cannot sign without a private" +
" key.");
}
return EcdsaSignHash(hash);
}
/// <summary>
/// Mirrors SignHash. Edwards keys verify the input as a prehash, and ECDSA needs a non-null hash, a
/// signature and both public coordinates.
/// </summary>
public bool VerifyHash(byte[] hash,byte[] signature)
{
if(keyParams.IsEdwardsCurve())
{
return EddsaVerify(hash,signature,true,EmptyBytes);
}
if(hash==null)
{
throw new System.ArgumentNullException("rgbHash");
}
if(signature==null)
{
throw new System.ArgumentNullException("rgbSignature");
}
if(keyParams.PublicX==null||keyParams.PublicY==null)
{
throw new System.Security.Cryptography.CryptographicException("Specified ECC parameters" +
" are" +
" invalid.");
}
return EcdsaVerifyHash(hash,signature);
}
/// <summary>
/// The kdf code chooses the output form. Code 12 gives a 48-byte TLS PRF result, code 99 gives the
/// raw shared secret and other codes go to CryptoHelpers.ComputeCombinedHash.
/// </summary>
public byte[] DeriveKeyMaterial(CurveNames peerKey,int kdf,byte[] label,byte[] seed,byte[] extra)
{
return DeriveKeyMaterialCore(peerKey,kdf,label,seed,extra);
}
/// <summary>
/// A null or empty hash name falls back to "SHA256", which makes the derived key 32 bytes long
/// because one hash output is produced.
/// </summary>
public byte[] DeriveKeyConcatenation(CurveNames peerKey,string hashName,byte[] algorithmId,byte[] partyUInfo,byte[] partyVInfo,byte[] suppPubInfo,byte[] suppPrivInfo)
{
if(hashName==null||hashName.Length==0)
{
hashName="SHA256";
}
return DeriveKeyConcatenationCore(peerKey,hashName,algorithmId,partyUInfo,partyVInfo,suppPubInfo,suppPrivInfo);
}
/// <summary>
/// Reported as "ECDsa" for every curve, Edwards keys included.
/// </summary>
public override string SignatureAlgorithm
{
get
{
return "ECDsa";
}
}
public override string KeyExchangeAlgorithm
{
get
{
return null;
}
}
~EccAlgorithm()
{
}
protected override void Dispose(bool disposing)
{
}
/// <summary>
/// Accepts either an algorithm name, resolved through CryptoHelpers, or a HashAlgorithm instance
/// used as given. Any other type throws ArgumentException, and null throws ArgumentNullException.
/// </summary>
private static System.Security.Cryptography.HashAlgorithm GetHashAlgorithm(object hashAlgorithm)
{
if(hashAlgorithm==null)
{
throw new System.ArgumentNullException("halg");
}
System.Security.Cryptography.HashAlgorithm hash;
if(hashAlgorithm is string)
{
hash=CryptoHelpers.CreateHashAlgorithm((string)hashAlgorithm);
}
else if(hashAlgorithm is System.Security.Cryptography.HashAlgorithm)
{
hash=
(System.Security.Cryptography.HashAlgorithm)
hashAlgorithm;
}
else
{
throw new System.ArgumentException("EC requires a hash.");
}
return hash;
}
/// <summary>
/// Runs before every ECDSA operation and every key derivation. It requires a curve specification
/// that reports itself valid and a key that passes IsValid under includePrivate.
/// </summary>
private void CheckKey()
{
if(keyParams.GetCurveSpec()==null||!keyParams.GetCurveSpec().IsValid())
{
throw new System.Security.Cryptography.CryptographicException("Invalid curve parameters");
}
if(!keyParams.IsValid(includePrivate))
{
throw new System.Security.Cryptography.CryptographicException("The key is invalid");
}
}
/// <summary>
/// Computes the ECDSA pair r = x(k·G) mod n and s = k⁻¹·(h + d·r) mod n. Here n is the order, d the
/// private scalar, h the fitted hash and k a fresh random nonce for each attempt.
/// </summary>
private byte[] EcdsaSignHash(byte[] hash)
{
EcCurveSpec curve=keyParams.GetCurveSpec();
byte[] orderBytes=curve.Order;byte[] fieldBytes=curve.FieldModulus;
byte[] privateKey=keyParams.PrivateKey;
byte[] coeffA=curve.A;
byte[] coeffB=curve.B;
byte[] generatorX=curve.GeneratorX;
byte[] generatorY=curve.GeneratorY;
int fieldSize=curve.FieldSize;
int fieldType=curve.FieldType;
// Every curve constant and the private key must be non-empty before CheckKey runs. Otherwise the
// method throws "Bad key material."
if(orderBytes==null||orderBytes.Length==0||fieldBytes==null||fieldBytes.Length==0||privateKey==null||privateKey.Length==0||coeffA==null||coeffA.Length==0||
coeffB==null||coeffB.Length==0||generatorX==null||generatorX.Length==0||generatorY==null||generatorY.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("Bad key material.");
}
CheckKey();
BigNumber message=new BigNumber();
BigNumber gx=new BigNumber();
BigNumber gy=new BigNumber();
BigNumber a=new BigNumber();
BigNumber b=new BigNumber();
BigNumber order=new BigNumber();
BigNumber field=new BigNumber();
BigNumber privateScalar=new BigNumber();
BigNumber r=new BigNumber();
BigNumber s=new BigNumber();
BigNumber pointX=new BigNumber();
BigNumber temp=new BigNumber();
BigNumber nonce=new BigNumber();
BigNumber nonceInverse=new BigNumber();
BigNumber scratch=new BigNumber();
BigNumber.FromBytesRange(fieldBytes,0,fieldBytes.Length,field);
BigNumber.FromBytesRange(orderBytes,0,orderBytes.Length,order);
// The generator and coefficients go through ToFieldElement against the field modulus, while the
// order and private key are read as plain integers.
EcCurveSpec.ToFieldElement(generatorX,field,ref gx);
EcCurveSpec.ToFieldElement(generatorY,field,ref gy);
EcCurveSpec.ToFieldElement(coeffA,field,ref a);
EcCurveSpec.ToFieldElement(coeffB,field,ref b);
// Byte length of the order rounded up, since + binds tighter than >>. A 163-bit order gives
// (163+7)>>3 = 21 bytes, which becomes the width of r and s.
int orderLength=BigNumber.BitLength(order)+7>>3;
BigNumber.FromBytesRange(hash,0,hash.Length,message);
BigNumber.FromBytesRange(privateKey,0,privateKey.Length,privateScalar);
// Fits the hash to the order. With the shift path, a 256-bit hash and a 163-bit order give
// excessBits = 93, so only the leftmost 163 bits remain. A hash no longer than the order is left
// untouched.
if(signatureFormat==1&&reduceHashModOrder)
{
if(BigNumber.IsGreaterThan(message,order))
{
BigNumber.Modulo(message,order,ref scratch);
BigNumber.CopyFrom(ref message,scratch);
}
}
else
{
int excessBits=(hash.Length<<3)-BigNumber.BitLength(order);
if(excessBits>0)
{
BigNumber.ShiftRight(message,excessBits);
}
}
byte[] rBytes,sBytes,signature;
do
{
// The size argument is orderLength divided by four and rounded up, so 21 bytes give (21+3)>>2 = 6.
BigNumber.Randomize(nonce,orderLength+3>>2);
// Reduces the nonce modulo the order. If the reduction gives zero, the nonce becomes 1 instead, so
// k is never zero.
BigNumber.Modulo(nonce,order,ref scratch);
if(BigNumber.IsZero(scratch))
{
BigNumber.AddWord(scratch,1U,nonce);
}
else
{
BigNumber.CopyFrom(ref nonce,scratch);
}
// The field type code chooses the point multiplier. Only codes 24577 and 24578 are handled, and
// anything else throws before a signature is produced.
if(fieldType==24577)
{
BinaryFieldOps.LadderMultiply(gx,gy,field,a,nonce,fieldSize,ref pointX,ref temp);
}
else if(fieldType==24578)
{
BinaryFieldOps.ScalarMultiplyLadder(gx,gy,a,b,field,nonce,fieldSize,ref pointX,ref temp);
}
else
{
throw new System.Security.Cryptography.CryptographicException("Unsupported field");
}
BigNumber.Modulo(pointX,order,ref r);
}while(BigNumber.IsZero(r));
// scratch receives a by-product of the inversion. The next steps compute d·r, add h and multiply
// by k⁻¹, reusing pointX and temp as scratch space, then reduce modulo n into s.
BigNumber.ModInverse(nonce,order,ref scratch,ref nonceInverse);
BigNumber.Multiply(privateScalar,r,ref temp);
BigNumber.Add(temp,message,pointX);
BigNumber.Multiply(pointX,nonceInverse,ref temp);
BigNumber.Modulo(temp,order,ref s);
// Both halves are padded to orderLength, so the raw format always splits evenly. A 21-byte order
// gives a 42-byte r||s.
rBytes=BinaryFieldOps.ToFixedLengthBytes(r,orderLength);
sBytes=BinaryFieldOps.ToFixedLengthBytes(s,orderLength);
if(signatureFormat==0)
{
signature=new byte[rBytes.Length+sBytes.Length];
System.Array.Copy(rBytes,0,signature,0,rBytes.Length);
System.Array.Copy(sBytes,0,signature,rBytes.Length,sBytes.Length);
}
else
{
signature=CryptoHelpers.EncodeDerSignature(rBytes,sBytes);
}
return signature;
}
/// <summary>
/// Accepts a DER signature or, failing that, a raw signature cut in half. It then checks that u1·G
/// + u2·Q has an x coordinate congruent to r modulo the order.
/// </summary>
private bool EcdsaVerifyHash(byte[] hash,byte[] signature)
{
EcCurveSpec curve=keyParams.GetCurveSpec();
CheckKey();
SignatureComponents parts=new SignatureComponents();
bool isDer=CryptoHelpers.TryParseDerSignature(signature,parts);
if(!isDer)
{
// For odd lengths the extra byte goes to S, so 43 bytes split into a 21-byte R and a 22-byte S. An
// empty signature returns false here.
int rLength=signature.Length>>1;
int sLength=signature.Length-rLength;
if(sLength<=0)
{
return false;
}
parts.R=new byte[rLength];
parts.S=new byte[sLength];
System.Array.Copy(signature,0,parts.R,0,rLength);
System.Array.Copy(signature,rLength,parts.S,0,sLength);
}
byte[] orderBytes=curve.Order;byte[] fieldBytes=curve.FieldModulus;
byte[] coeffA=curve.A;
byte[] coeffB=curve.B;
byte[] generatorX=curve.GeneratorX;
byte[] generatorY=curve.GeneratorY;
byte[] publicX=keyParams.PublicX;byte[] publicY=keyParams.PublicY;
int fieldSize=curve.FieldSize;
int fieldType=curve.FieldType;
if(orderBytes==null||orderBytes.Length==0||fieldBytes==null||fieldBytes.Length==0||coeffA==null||coeffA.Length==0||coeffB==null||
coeffB.Length==0||generatorX==null||generatorX.Length==0||generatorY==null||generatorY.Length==0||publicX==null||publicX.Length==0||
publicY==null||publicY.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("Bad key material.");
}
BigNumber message=new BigNumber();
BigNumber gx=new BigNumber();
BigNumber gy=new BigNumber();
BigNumber a=new BigNumber();
BigNumber b=new BigNumber();
BigNumber order=new BigNumber();
BigNumber field=new BigNumber();
BigNumber qx=new BigNumber();
BigNumber qy=new BigNumber();
BigNumber r=new BigNumber();
BigNumber s=new BigNumber();
BigNumber sInverse=new BigNumber();
BigNumber firstX=new BigNumber();
BigNumber firstY=new BigNumber();
BigNumber secondX=new BigNumber();
BigNumber secondY=new BigNumber();
BigNumber u1=new BigNumber();
BigNumber u2=new BigNumber();
BigNumber scratch=new BigNumber();
BigNumber.FromBytesRange(fieldBytes,0,fieldBytes.Length,field);
BigNumber.FromBytesRange(orderBytes,0,orderBytes.Length,order);
EcCurveSpec.ToFieldElement(generatorX,field,ref gx);
EcCurveSpec.ToFieldElement(generatorY,field,ref gy);
EcCurveSpec.ToFieldElement(coeffA,field,ref a);
EcCurveSpec.ToFieldElement(coeffB,field,ref b);
int fieldLength=BigNumber.BitLength(field)+7>>3;
// Public coordinates longer than the field's byte length are rejected before conversion. A 163-bit
// field allows at most 21 bytes each.
if(publicX.Length>fieldLength||publicY.Length>fieldLength)
{
return false;
}
EcCurveSpec.ToFieldElement(publicX,field,ref qx);
EcCurveSpec.ToFieldElement(publicY,field,ref qy);
BigNumber.FromBytesRange(hash,0,hash.Length,message);
BigNumber.FromBytesRange(parts.R,0,parts.R.Length,r);
BigNumber.FromBytesRange(parts.S,0,parts.S.Length,s);
// Unlike signing, the choice depends on whether the signature was DER rather than on
// signatureFormat. DER signatures therefore always use the right shift, even when
// reduceHashModOrder is set.
if(!isDer&&reduceHashModOrder)
{
if(BigNumber.IsGreaterThan(message,order))
{
BigNumber.Modulo(message,order,ref scratch);
BigNumber.CopyFrom(ref message,scratch);
}
}
else
{
int excessBits=(hash.Length<<3)-BigNumber.BitLength(order);
if(excessBits>0)
{
BigNumber.ShiftRight(message,excessBits);
}
}
// Zero values and values above the order fail without any point arithmetic.
if(BigNumber.IsGreaterThan(r,order)||BigNumber.IsGreaterThan(s,order)||BigNumber.IsZero(r)||BigNumber.IsZero(s))
{
return false;
}
// u1 = h·s⁻¹ mod n and u2 = r·s⁻¹ mod n, both computed through the shared scratch value.
BigNumber.ModInverse(s,order,ref scratch,ref sInverse);
BigNumber.Multiply(sInverse,message,ref scratch);
BigNumber.Modulo(scratch,order,ref u1);
BigNumber.Multiply(sInverse,r,ref scratch);
BigNumber.Modulo(scratch,order,ref u2);
// Both products use the same multiplier family as signing, and their sum is written back into gx
// and gy. A generator value read after this point would therefore be wrong.
if(fieldType==24577)
{
BinaryFieldOps.LadderMultiply(gx,gy,field,a,u1,fieldSize,ref firstX,ref firstY);
BinaryFieldOps.LadderMultiply(qx,qy,field,a,u2,fieldSize,ref secondX,ref secondY);
BinaryFieldOps.ProjectiveAdd(firstX,firstY,secondX,secondY,field,a,fieldSize,ref gx,ref gy);
}
else if(fieldType==24578)
{
BinaryFieldOps.ScalarMultiplyLadder(gx,gy,a,b,field,u1,fieldSize,ref firstX,ref firstY);
BinaryFieldOps.ScalarMultiplyLadder(qx,qy,a,b,field,u2,fieldSize,ref secondX,ref secondY);
BinaryFieldOps.AddMixedProjective(firstX,firstY,secondX,secondY,a,field,fieldSize,ref gx,ref gy);
}
else
{
throw new System.Security.Cryptography.CryptographicException("Unsupported field");
}
// A sum whose x coordinate has no words (zero) fails verification.
if(gx.WordCount==0)
{
return false;
}
BigNumber.Modulo(gx,order,ref scratch);
return BigNumber.IsEqualTo(scratch,r);
}
/// <summary>
/// The TLS inputs are checked before the key, so a bad label or seed throws even when the key is
/// valid. The peer key is validated against this key before the shared secret is computed without
/// the cofactor.
/// </summary>
private byte[] DeriveKeyMaterialCore(CurveNames peerKey,int kdf,byte[] label,byte[] seed,byte[] extra)
{
if(kdf==12)
{
if(label==null||seed==null||seed.Length==0||label.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("TLSSeed and TLSLabel" +
" must be" +
" set.");
}
if(seed.Length!=Sha512Length)
{
throw new System.Security.Cryptography.CryptographicException("TLSSeed must be 64" +
" bytes long.");
}
}
CheckKey();
keyParams.ValidatePeer(peerKey);
byte[] sharedSecret=ComputeSharedSecret(keyParams.GetPrivateKeyBytes(),peerKey,false);
byte[] result;
if(kdf==12)
{
// Passes the label and the 64-byte seed through TlsPrf for exactly 48 bytes of output.
result=TlsPrf(sharedSecret,label,seed,48);
}
else if(kdf==99)
{
result=sharedSecret;
}
else
{
result=CryptoHelpers.ComputeCombinedHash(kdf,label,sharedSecret,seed,extra);
}
return result;
}
/// <summary>
/// The algorithm ID and both party info values must be non-empty, while the supplementary values
/// may be null. The output is exactly one hash length, for example 48 bytes for SHA384.
/// </summary>
private byte[] DeriveKeyConcatenationCore(CurveNames peerKey,string hashName,byte[] algorithmId,byte[] partyUInfo,byte[] partyVInfo,byte[] suppPubInfo,byte[] suppPrivInfo)
{
CheckKey();
keyParams.ValidatePeer(peerKey);
if(algorithmId==null||algorithmId.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("AlgorithmID must be" +
" specified.");
}
if(partyUInfo==null||partyUInfo.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("PartyUInfo must be" +
" specified.");
}
if(partyVInfo==null||partyVInfo.Length==0)
{
throw new System.Security.Cryptography.CryptographicException("PartyVInfo  must be" +
" specified.");
}
byte[] sharedSecret=ComputeSharedSecret(keyParams.GetPrivateKeyBytes(),peerKey,false);
byte[] otherInfo=CurveNames.BuildOtherInfo(algorithmId,partyUInfo,partyVInfo,suppPubInfo,suppPrivInfo);
System.Security.Cryptography.HashAlgorithm hash=CryptoHelpers.CreateHashAlgorithm(hashName);
int keyLength=CryptoHelpers.GetHashSize(hash)/8;
// keyLength equals the hash length, so ConcatKdf runs exactly one block with counter 1.
return ConcatKdf(sharedSecret,hash,keyLength,otherInfo);
}
/// <summary>
/// Each block hashes a 4-byte counter, then the secret, then otherInfo, with the counter starting
/// at 1. A null otherInfo is hashed as empty.
/// </summary>
private static byte[] ConcatKdf(byte[] secret,System.Security.Cryptography.HashAlgorithm
 hash,int keyLength,byte[] otherInfo)
{
int hashLength=CryptoHelpers.GetHashSize(hash)/8;
// The block count is keyLength/hashLength, floored and raised to at least 1, so a 32-byte key with
// a 32-byte hash uses one block.
int blocks=keyLength/hashLength;
if(blocks<1)
{
blocks=1;
}
byte[] result=new byte[keyLength];
if(otherInfo==null)
{
otherInfo=EmptyBytes;
}
for(int counter=1;counter<=blocks;counter++)
{
byte[] counterBytes=StringHelper.IntToBytes(counter,4);
hash.Initialize();
hash.TransformBlock(counterBytes,0,counterBytes.Length,counterBytes,0);
hash.TransformBlock(secret,0,secret.Length,secret,0);
hash.TransformFinalBlock(otherInfo,0,otherInfo.Length);
System.Array.Copy(CryptoHelpers.GetHashValue(hash),0,result,(counter-1)*hashLength,hashLength);
}
return result;
}
/// <summary>
/// The hashed seed is the label followed by the seed. A null or empty label leaves the seed
/// unchanged, so a 13-byte label and a 64-byte seed give a 77-byte input to
/// KeyDerivation.ComputeTlsPrf.
/// </summary>
private static byte[] TlsPrf(byte[] secret,byte[] label,byte[] seed,int length)
{
byte[] fullSeed=seed;
if(label!=null&&label.Length!=0)
{
fullSeed=new byte[seed.Length+label.Length];
System.Array.Copy(label,0,fullSeed,0,label.Length);
System.Array.Copy(seed,0,fullSeed,label.Length,seed.Length);
}
return KeyDerivation.ComputeTlsPrf(secret,fullSeed,length);
}
/// <summary>
/// The peer key decides the method. X25519 gives 32 bytes, X448 gives 56 bytes, and any other curve
/// gives the x coordinate from ComputeSharedPoints.
/// </summary>
public static byte[] ComputeSharedSecret(byte[] privateKey,CurveNames peerKey,bool applyCofactor)
{
if(peerKey.IsX25519())
{
byte[] secret=new byte[32];
CurveMath.ComputeX25519(privateKey,peerKey.PublicKeyBytes,secret);
return secret;
}
if(peerKey.IsX448())
{
byte[] secret=new byte[56];
CurveMath.ComputeX448(privateKey,peerKey.PublicKeyBytes,secret);
return secret;
}
return ComputeSharedPoints(privateKey,peerKey,applyCofactor)[0];
}
/// <summary>
/// Multiplies the peer point by the private scalar and returns the x and y coordinates as two byte
/// arrays. Unlike ECDSA, the coordinates and coefficients are read as plain integers here, not
/// through ToFieldElement.
/// </summary>
public static byte[][] ComputeSharedPoints(byte[] privateKey,CurveNames peerKey,bool applyCofactor)
{
EcCurveSpec curve=peerKey.GetCurveSpec();
byte[] publicX=peerKey.PublicX;byte[] publicY=peerKey.PublicY;
byte[] scalarBytes=privateKey;
byte[] orderBytes=curve.Order;byte[] fieldBytes=curve.FieldModulus;
byte[] coeffA=curve.A;byte[] coeffB=curve.B;
int fieldSize=curve.FieldSize;int fieldType=curve.FieldType;
BigNumber qx=new BigNumber();
BigNumber qy=new BigNumber();
BigNumber a=new BigNumber();
BigNumber b=new BigNumber();
BigNumber order=new BigNumber();
BigNumber field=new BigNumber();
BigNumber scalar=new BigNumber();
BigNumber resultX=new BigNumber();
BigNumber resultY=new BigNumber();
BigNumber.FromBytesRange(publicX,0,publicX.Length,qx);
BigNumber.FromBytesRange(publicY,0,publicY.Length,qy);
BigNumber.FromBytesRange(orderBytes,0,orderBytes.Length,order);
BigNumber.FromBytesRange(scalarBytes,0,scalarBytes.Length,scalar);
BigNumber.FromBytesRange(fieldBytes,0,fieldBytes.Length,field);
BigNumber.FromBytesRange(coeffA,0,coeffA.Length,a);
BigNumber.FromBytesRange(coeffB,0,coeffB.Length,b);
// Multiplies the scalar by the cofactor through repeated addition. With cofactor 4, the original
// is added three more times, giving 4·scalar.
if(applyCofactor&&curve.Cofactor>1)
{
BigNumber original=new BigNumber();
BigNumber.CopyFrom(ref original,scalar);
for(int multiple=2;multiple<=curve.Cofactor;multiple++)
{
BigNumber.Add(scalar,original,scalar);
}
}
if(fieldType==24577)
{
BinaryFieldOps.LadderMultiply(qx,qy,field,a,scalar,fieldSize,ref resultX,ref resultY);
}
else if(fieldType==24578)
{
BinaryFieldOps.ScalarMultiplyLadder(qx,qy,a,b,field,scalar,fieldSize,ref resultX,ref resultY);
}
else
{
throw new System.Security.Cryptography.CryptographicException("Unsupported field");
}
// x is first written at its full word width and then trimmed from the front to the field's byte
// length. A 163-bit field gives 21 bytes, so a 6-word (24-byte) value loses its first 3 bytes.
int wordBytes=resultX.WordCount*4;
byte[] xBytes=BinaryFieldOps.ToFixedLengthBytes(resultX,wordBytes);
int coordinateLength=curve.GetFieldBits();
coordinateLength=coordinateLength+7>>3;
byte[][] result;
result=new byte[2][];
if(xBytes.Length>coordinateLength)
{
result[0]=new byte[coordinateLength];
System.Array.Copy(xBytes,xBytes.Length-coordinateLength,result[0],0,coordinateLength);
}
else
{
result[0]=xBytes;
}
// y is padded or sized to the same coordinate length through ToFixedLengthBytes.
result[1]=BinaryFieldOps.ToFixedLengthBytes(resultY,coordinateLength);
return result;
}
/// <summary>
/// Must run before any encryption or decryption call. It stores the KDF, cipher and MAC choices,
/// creates the HMAC for non-GCM modes and, when encrypting in a block mode, builds the ephemeral
/// key and cipher at once.
/// </summary>
public void ConfigureEncryption(byte[] iv,int keySize,int macKeySize,int algorithm,int hashAlgorithm,int macAlgorithm,byte[] macInfo,int counterStart,byte[]
 kdfInfo,bool cofactor,bool encrypt,bool truncatedKdf,bool noMacKey)
{
// Keys based on Curve25519 or Curve448 are refused, and encryption needs a public key while
// decryption needs the private key.
if(keyParams.IsCurve25519Based()||keyParams.IsCurve448Based())
{
throw new EngineException("ECIES is not supported for this algorithm.");
}
if(encrypt&&!keyParams.HasPublicKey())
{
throw new EngineException("ECC key not set.");
}
if(!encrypt&&!keyParams.HasPrivateKey())
{
throw new EngineException("ECC key not set.");
}
aesKeySize=keySize;
macKeyBits=macKeySize;
encryptionAlgorithm=algorithm;
kdfHashAlgorithm=hashAlgorithm;
kdfCounterStart=counterStart;
cipherIV=iv;
macSharedInfo=macInfo;
kdfSharedInfo=kdfInfo;
useCofactor=cofactor;
// Clearing the ephemeral key here discards any key bytes collected by an earlier decryption run.
ephemeralKey=null;
useTruncatedKdf=truncatedKdf;
skipMacKey=noMacKey;
// GCM supplies its own tag, so an HMAC is created only for other modes. MAC codes 0 to 5 pick the
// HMAC by name, and other codes throw.
if(algorithm!=3)
{
if(macAlgorithm==0)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACSHA1");
}
else if(macAlgorithm==1)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACSHA224");
}
else if(macAlgorithm==2)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACSHA256");
}
else if(macAlgorithm==3)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACSHA384");
}
else if(macAlgorithm==4)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACSHA512");
}
else if(macAlgorithm==5)
{
mac=(HmacBase)
(object)CryptoHelpers.CreateKeyedHashAlgorithm("HMACRIPEMD160");
}
else
{
throw new EngineException("Invalid HMAC algorithm.");
}
((System.Security.Cryptography.HashAlgorithm)mac).Initialize();
}
// The XOR mode generates its ephemeral key inside EncryptXor, so a key and cipher are prepared
// here only for the block modes.
if(encrypt)
{
if(encryptionAlgorithm!=2)
{
CurveNames ephemeral=CurveNames.GenerateKey(keyParams.Curve);
ephemeralKey=ephemeral.EncodePublicKey(false);
SetupCipher(ephemeral.PrivateKey,keyParams,ephemeralKey,true,0);
}
}
else
{
// Computes the expected ephemeral key length as two coordinates plus one byte. With field type
// 24577 and a 163-bit modulus, (163+7)>>3 = 21 gives 43 bytes, and in the other branch a 164-bit
// modulus gives (164+6)>>3 = 21, also 43.
EcCurveSpec curve=keyParams.GetCurveSpec();
if(curve.FieldType==24577)
{
ephemeralKeyLength=
((EcCurveSpec.GetBitLength(curve.FieldModulus)+7>>3)<<1)+
1;
}
else
{
ephemeralKeyLength=
((EcCurveSpec.GetBitLength(curve.FieldModulus)+7-1>>3)<<1)+1;
}
}
}
/// <summary>
/// One-shot form of the streaming calls. The output is the ephemeral key, then the ciphertext, then
/// the GCM tag or HMAC.
/// </summary>
public byte[] EncryptData(byte[] data)
{
if(encryptionAlgorithm==2)
{
return EncryptXor(data);
}
byte[] body=EncryptBlocks(data,0,data.Length);
byte[] tail=FinishEncrypt();
return StringHelper.Concat(body,tail);
}
/// <summary>
/// One-shot decryption. A null or empty tail from FinishDecrypt leaves the body as the whole
/// result.
/// </summary>
public byte[] DecryptData(byte[] data)
{
if(encryptionAlgorithm==2)
{
return DecryptXor(data);
}
byte[] body=DecryptBlocks(data,0,data.Length);
byte[] tail=FinishDecrypt();
if(tail==null||tail.Length==0)
{
return body;
}
return StringHelper.Concat(body,tail);
}
/// <summary>
/// Emits only whole cipher blocks and buffers the remainder in pendingData. The ephemeral key is
/// placed in front of the first output and then cleared so it appears once.
/// </summary>
public byte[] EncryptBlocks(byte[] data,int offset,int count)
{
bool hasEphemeralKey=false;
if(cipherTransform==null)
{
throw new EngineException("ECIES not initialized.");
}
if(ephemeralKey!=null)
{
hasEphemeralKey=true;
}
// With the key already sent and nothing new to encrypt, an empty array is returned without
// touching the cipher.
if(!hasEphemeralKey&&count==0)
{
return EmptyBytes;
}
bool isGcm=encryptionAlgorithm==3;
int blockSize=CryptoHelpers.GetInputBlockSize(cipherTransform);
int pendingLength=pendingData==null?0:pendingData.Length;
int outputLength;
// Example with a 16-byte block and a 65-byte key: a first call with 40 bytes returns 65+32 = 97
// bytes and keeps 8 pending. A second call with 10 bytes then returns (8+10)/16·16 = 16 bytes and
// keeps 2.
if(hasEphemeralKey)
{
outputLength=ephemeralKey.Length+(count/blockSize)*blockSize;
}
else
{
outputLength=((count+pendingLength)/blockSize)*blockSize;
}
byte[] output=new byte[outputLength];
int outputOffset=0;
if(hasEphemeralKey)
{
System.Array.Copy(ephemeralKey,0,output,outputOffset,ephemeralKey.Length);
outputOffset+=ephemeralKey.Length;
ephemeralKey=null;
}
byte[] input;
int inputOffset,inputLength;
int written;
if(pendingLength>0)
{
inputLength=pendingLength+count;
inputOffset=0;
input=new byte[inputLength];
System.Array.Copy(pendingData,0,input,0,pendingLength);
System.Array.Copy(data,offset,input,pendingLength,count);
pendingData=null;
}
else
{
input=data;
inputOffset=offset;
inputLength=count;
}
while(inputLength/blockSize>0)
{
try
{
written=cipherTransform.TransformBlock(input,inputOffset,(inputLength/blockSize)*blockSize,output,
outputOffset);
}
catch(System.Exception ex)
{
throw new System.Security.Cryptography.CryptographicException(ex.Message);
}
// In the CBC modes the HMAC covers the ciphertext just written, in output order. DecryptBlocks
// feeds it the same bytes.
if(!isGcm)
{
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(output,outputOffset,written,output,outputOffset);
}
outputOffset+=written;
inputOffset+=written;
inputLength-=written;
}
// Any trailing partial block is kept for the next call or for FinishEncrypt.
if(inputLength>0)
{
pendingData=new byte[inputLength];
System.Array.Copy(input,inputOffset,pendingData,0,inputLength);
}
return output;
}
/// <summary>
/// Transforms the buffered remainder and appends the authentication value. It then clears the
/// cipher, MAC and buffer, so ConfigureEncryption must run again before more encryption.
/// </summary>
public byte[] FinishEncrypt()
{
bool hasEphemeralKey=ephemeralKey!=null;
int blockSize=CryptoHelpers.GetInputBlockSize(cipherTransform);
int pendingLength=pendingData==null?0:pendingData.Length;
bool isGcm=encryptionAlgorithm==3;
int outputLength;
// The buffer is sized in advance. GCM needs the pending bytes plus 16, while CBC with PKCS7 needs
// one full block plus the MAC length, for example 16+32 = 48 with HMAC-SHA256.
if(isGcm)
{
outputLength=pendingLength+GcmTagSize;
}
else
{
outputLength=blockSize+CryptoHelpers.GetHashSize(mac)/8;
}
// If EncryptBlocks never ran, the ephemeral key has not been sent yet and is written here first.
if(hasEphemeralKey)
{
outputLength+=ephemeralKey.Length;
}
byte[] output=new byte[outputLength];
int outputOffset=0;
if(hasEphemeralKey)
{
System.Array.Copy(ephemeralKey,0,output,outputOffset,ephemeralKey.Length);
outputOffset+=ephemeralKey.Length;
}
if(pendingData==null)
{
pendingData=EmptyBytes;
}
byte[] finalBlock;
try
{
finalBlock=cipherTransform.TransformFinalBlock(pendingData,0,pendingLength);
}
catch(System.Exception ex)
{
throw new System.Security.Cryptography.CryptographicException(ex.Message);
}
System.Array.Copy(finalBlock,0,output,outputOffset,finalBlock.Length);
outputOffset+=finalBlock.Length;
// GCM takes its tag from the transform after the final block. The other modes add the final
// ciphertext block to the HMAC and then append the MAC over the shared info and its length.
if(isGcm)
{
byte[] tag=((IIncrementalCryptoTransform)cipherTransform).FinishTransform();
System.Array.Copy(tag,0,output,outputOffset,tag.Length);
}
else
{
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(finalBlock,0,finalBlock.Length,finalBlock,0);
byte[] macValue=ComputeMac(mac,macSharedInfo,includeEphemeralKey);
System.Array.Copy(macValue,0,output,outputOffset,macValue.Length);
}
cipherTransform=null;
mac=null;
pendingData=null;
return output;
}
/// <summary>
/// First collects the ephemeral key, which may arrive across several calls. It then decrypts only
/// as much as leaves at least one block plus the tag length buffered, so FinishDecrypt always
/// receives the final block and the tag.
/// </summary>
public byte[] DecryptBlocks(byte[] data,int offset,int count)
{
if(count==0)
{
return EmptyBytes;
}
int taken,available,position;
byte[] buffer;
// Still collecting the key. At most the missing number of bytes is taken from this call.
if(ephemeralKey==null||ephemeralKey.Length<ephemeralKeyLength)
{
int haveLength=ephemeralKey==null?0:ephemeralKey.Length;
taken=System.Math.Min(count,ephemeralKeyLength-haveLength);
byte[] keyBuffer=new byte[taken+haveLength];
if(haveLength>0)
{
System.Array.Copy(ephemeralKey,0,keyBuffer,0,haveLength);
}
System.Array.Copy(data,offset,keyBuffer,haveLength,taken);
offset+=taken;
ephemeralKey=keyBuffer;
// Once the key is complete, its first byte must be 4. The sender key is decoded on this curve, and
// SetupCipher derives the decrypting cipher and MAC key from it.
if(ephemeralKeyLength==ephemeralKey.Length)
{
if(ephemeralKey[0]!=4)
{
throw new EngineException("Public key not found");
}
if(encryptionAlgorithm==2)
{
throw new EngineException("Stream mode is not supported for XOR.");
}
CurveNames senderKey=new CurveNames();
senderKey.Curve=keyParams.Curve;
senderKey.DecodePublicKey(ephemeralKey);
SetupCipher(keyParams.PrivateKey,senderKey,ephemeralKey,false,0);
}
// The bytes left after the key become the pending buffer. If none are left, nothing can be
// decrypted yet.
taken=count-taken;
if(taken>0)
{
pendingData=new byte[taken];
System.Array.Copy(data,
offset,pendingData,0,taken);
buffer=pendingData;
position=0;
available=taken;
}
else
{
return EmptyBytes;
}
}
else
{
// After the key phase, new bytes are appended to whatever was held back from the previous call.
int pendingLength=pendingData==null?0:pendingData.Length;
if(pendingLength>0)
{
available=pendingLength+count;
position=0;
buffer=new byte[available];
System.Array.Copy(pendingData,0,buffer,0,pendingLength);
System.Array.Copy(data,offset,
buffer,pendingLength,count);
}
else
{
buffer=data;
position=offset;
available=count;
}
}
bool isGcm=encryptionAlgorithm==3;
int tagLength=isGcm?GcmTagSize:CryptoHelpers.GetHashSize(mac)/8;
byte[] output=EmptyBytes;
// Example with AES-CBC and HMAC-SHA256 (32-byte tag) and 100 bytes available: payload is 68 and
// blocks = 68/16-1 = 3. The call decrypts 48 bytes and keeps 52 pending, one possible final block
// plus the tag.
if(available>tagLength)
{
int payload=available-tagLength;
int blockSize=CryptoHelpers.GetInputBlockSize(cipherTransform);
int blocks=payload/blockSize-1;
if(blocks>0)
{
output=new byte[blocks*blockSize];
int outputOffset=0;
// The HMAC is fed the ciphertext before decryption, matching the order used when encrypting.
if(!isGcm)
{
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(buffer,position,
output.Length,buffer,position);
}
while(blocks>0)
{
try
{
taken=cipherTransform.TransformBlock(buffer,position,blocks*blockSize,
output,outputOffset);
}
catch(System.Exception ex)
{
throw new System.Security.Cryptography.CryptographicException(ex.Message);
}
outputOffset+=taken;
position+=blocks*blockSize;
available-=blocks*blockSize;
payload-=blocks*blockSize;
blocks=payload/blockSize-1;
}
// Trims the output when TransformBlock returns fewer bytes than it was given.
if(outputOffset<output.Length)
{
System.Array.Resize(ref output,outputOffset);
}
}
}
// Whatever was not transformed, tag included, stays pending for the next call or for
// FinishDecrypt.
pendingData=new byte[available];
System.Array.Copy(buffer,position,pendingData,0,available);
return output;
}
/// <summary>
/// Splits the pending bytes into ciphertext and a trailing tag of 16 bytes for GCM or the HMAC
/// length otherwise. Fewer pending bytes than the tag throws.
/// </summary>
public byte[] FinishDecrypt()
{
bool isGcm=encryptionAlgorithm==3;
if(!isGcm&&mac==null)
{
throw new System.Security.Cryptography.CryptographicException("Invalid cipher.");
}
int tagLength=isGcm?GcmTagSize:CryptoHelpers.GetHashSize(mac)/8;
if(pendingData==null||pendingData.Length<tagLength)
{
throw new System.Security.Cryptography.CryptographicException("Invalid cipher.");
}
int dataLength=pendingData.Length-tagLength;
byte[] tag,plain;
// The GCM tag is handed to the transform before the final block, so the tag check happens inside
// TransformFinalBlock.
if(isGcm)
{
tag=new byte[GcmTagSize];
System.Array.Copy(pendingData,dataLength,tag,0,GcmTagSize);
((IIncrementalCryptoTransform)cipherTransform).SetTransformKey(tag);
try
{
plain=cipherTransform.TransformFinalBlock(
pendingData,0,dataLength);
}
catch(System.Exception ex)
{
throw new System.Security.Cryptography.CryptographicException(ex.Message);
}
}
else
{
byte[] result=EmptyBytes;
// Remaining ciphertext is added to the HMAC before the shared info and length are appended.
if(dataLength>0)
{
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(pendingData,0,dataLength,pendingData,0);
}
// Every expected MAC byte must equal the received one; the first mismatch throws. The ciphertext is
// only decrypted after a full match.
byte[] expected=ComputeMac(mac,macSharedInfo,includeEphemeralKey);
for(int i=0;i<expected.Length;i++)
{
if(expected[i]!=
pendingData[dataLength+i])
{
throw new System.Security.Cryptography.CryptographicException("Failed to decrypt.");
}
}
// With no ciphertext left, the result is an empty array.
if(dataLength>0)
{
try
{
result=cipherTransform.TransformFinalBlock(pendingData,0,dataLength);
}
catch(System.Exception ex)
{
throw new System.Security.Cryptography.CryptographicException(ex.Message);
}
}
return result;
}
return plain;
}
/// <summary>
/// Selects the KDF hash and cipher from the stored codes, derives keyLength+macKeyLength bytes from
/// the shared secret and splits them into a cipher key and a MAC key or GCM nonce. It returns the
/// keystream for the XOR mode and null otherwise.
/// </summary>
private byte[] SetupCipher(byte[] privateKey,CurveNames peerKey,byte[] ephemeralPublicKey,bool encrypt,int streamLength)
{
System.Security.Cryptography.HashAlgorithm kdfHash;
if(kdfHashAlgorithm==0)
{
kdfHash=
CryptoHelpers.CreateHashAlgorithm("SHA1");
}
else if(kdfHashAlgorithm==1)
{
kdfHash=
CryptoHelpers.CreateHashAlgorithm("SHA224");
}
else if(kdfHashAlgorithm==2)
{
kdfHash=
CryptoHelpers.CreateHashAlgorithm("SHA256");
}
else if(kdfHashAlgorithm==3)
{
kdfHash=
CryptoHelpers.CreateHashAlgorithm("SHA384");
}
else if(kdfHashAlgorithm==4)
{
kdfHash=
CryptoHelpers.CreateHashAlgorithm("SHA512");
}
else
{
throw new EngineException("Invalid hash algorithm.");
}
System.Security.Cryptography.SymmetricAlgorithm cipher;
if(encryptionAlgorithm==1)
{
cipher=
CryptoHelpers.CreateSymmetricAlgorithm("3DES");
CryptoHelpers.SetCipherMode(cipher,System.Security.Cryptography.CipherMode.CBC);
// 3DES is fixed at 192 bits, a 24-byte key, whatever aesKeySize holds.
CryptoHelpers.SetKeySize(cipher,192);
}
else if(encryptionAlgorithm==0)
{
cipher=CryptoHelpers.CreateSymmetricAlgorithm("AES");
CryptoHelpers.SetCipherMode(cipher,System.Security.Cryptography.CipherMode.CBC);
CryptoHelpers.SetKeySize(cipher,aesKeySize);
}
else if(encryptionAlgorithm==3)
{
cipher=CryptoHelpers.CreateSymmetricAlgorithm(
"aes-gcm");
CryptoHelpers.SetKeySize(cipher,aesKeySize);
((AuthenticatedCipher)cipher).SetTagSize(128);
}
else if(encryptionAlgorithm==2)
{
cipher=null;
}
else
{
throw new EngineException("Unsupported encryption algorithm.");
}
// Without macKeyBits, GCM uses a 16-byte nonce and the other modes use the HMAC output size, for
// example 20 bytes for HMACSHA1.
int macKeyLength;
if(macKeyBits>0)
{
macKeyLength=
macKeyBits/8;
}
else if(encryptionAlgorithm==3)
{
macKeyLength=GcmTagSize;
}
else
{
macKeyLength=CryptoHelpers.GetHashSize(mac)/8;
}
int keyLength;
// The XOR mode needs exactly one keystream byte per plaintext byte, so its key length is the
// stream length passed in.
if(encryptionAlgorithm==2)
{
keyLength=streamLength;
}
else
{
keyLength=CryptoHelpers.GetKeySize(cipher)/8;
}
byte[] keyMaterial;
byte[] sharedSecret=ComputeSharedSecret(privateKey,peerKey,useCofactor);
// For GCM the KDF shared info is the ephemeral public key and the secret is not extended. For
// AES-256 with a 16-byte nonce, 32+16 = 48 bytes are derived.
if(encryptionAlgorithm==3)
{
keyMaterial=Kdf2(sharedSecret,ephemeralPublicKey,kdfHash,keyLength+macKeyLength,kdfCounterStart);
}
else
{
// In the other modes the KDF secret is the ephemeral public key followed by the shared secret.
if(includeEphemeralKey)
{
keyMaterial=new byte[ephemeralPublicKey.Length+sharedSecret.Length];
System.Array.Copy(ephemeralPublicKey,0,keyMaterial,0,ephemeralPublicKey.Length);
System.Array.Copy(sharedSecret,0,keyMaterial,ephemeralPublicKey.Length,sharedSecret.Length);
sharedSecret=keyMaterial;
}
if(useTruncatedKdf)
{
keyMaterial=Kdf2Truncated(sharedSecret,kdfSharedInfo,kdfHash,keyLength+macKeyLength,kdfCounterStart);
}
else
{
keyMaterial=Kdf2(sharedSecret,kdfSharedInfo,kdfHash,keyLength+macKeyLength,kdfCounterStart);
}
}
byte[] cipherKey=new byte[keyLength];byte[] macKey=new byte[macKeyLength];
// In the XOR mode the MAC key is taken first and the keystream follows. A 20-byte MAC key and 10
// data bytes use KDF bytes 0 to 19 for the MAC and 20 to 29 for the stream.
if(encryptionAlgorithm==2)
{
if(includeEphemeralKey)
{
System.Array.Copy(keyMaterial,0,macKey,0,macKeyLength);
System.Array.Copy(keyMaterial,macKeyLength,cipherKey,0,keyLength);
}
else
{
System.Array.Copy(keyMaterial,0,cipherKey,0,keyLength);
System.Array.Copy(keyMaterial,keyLength,macKey,0,macKeyLength);
}
}
else
{
// Block modes put the cipher key first. AES-256-CBC with HMAC-SHA256 takes bytes 0 to 31 as the
// key and 32 to 63 as the MAC key.
System.Array.Copy(keyMaterial,0,cipherKey,0,keyLength);
if(!skipMacKey)
{
System.Array.Copy(keyMaterial,keyLength,macKey,0,
macKeyLength);
}
}
if(encryptionAlgorithm==3)
{
AuthenticatedCipher gcm=(AuthenticatedCipher)cipher;
gcm.SetKey(cipherKey);
// The bytes after the GCM key serve as the nonce.
gcm.SetNonce(macKey);
if(encrypt)
{
cipherTransform=gcm.CreateEncryptor();
}
else
{
cipherTransform=gcm.CreateDecryptor();
}
return null;
}
else if(encryptionAlgorithm==2)
{
mac.ApplyKey(macKey);
return cipherKey;
}
mac.ApplyKey(macKey);
byte[] iv;
if(cipherIV!=null&&cipherIV.Length>0)
{
iv=cipherIV;
}
else
{
iv=new byte[CryptoHelpers.GetBlockSize(cipher)/8];
}
CryptoHelpers.SetPaddingMode(cipher,padding);
if(encrypt)
{
cipherTransform=cipher.CreateEncryptor(cipherKey,iv);
}
else
{
cipherTransform=cipher.CreateDecryptor(cipherKey,iv);
}
return null;
}
/// <summary>
/// Generates a one-time ephemeral key pair and derives a keystream as long as the data. It returns
/// the encoded key, then data XOR keystream, then the HMAC over the XORed bytes.
/// </summary>
private byte[] EncryptXor(byte[] data)
{
int length=data.Length;
CurveNames ephemeral=CurveNames.GenerateKey(keyParams.Curve);
ephemeralKey=ephemeral.EncodePublicKey(false);
ephemeralKeyLength=ephemeralKey.Length;
byte[] keyStream=SetupCipher(ephemeral.PrivateKey,keyParams,ephemeralKey,
true,length);
int macLength=CryptoHelpers.GetHashSize(mac)/8;
// A 65-byte key, 10 data bytes and a 20-byte MAC give 95 bytes.
int outputLength=ephemeralKeyLength+length+macLength;
byte[] output=new byte[outputLength];
int position=0;
System.Array.Copy(ephemeralKey,0,output,position,ephemeralKeyLength);
position+=ephemeralKeyLength;
for(int i=0;i<length;i++)
{
output[position++]=(byte)((data[i]^keyStream[i])&0xff);
}
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(output,ephemeralKeyLength,length,output,ephemeralKeyLength);
byte[] macValue=ComputeMac(mac,macSharedInfo,includeEphemeralKey);
System.Array.Copy(macValue,0,output,position,macValue.Length);
// Clears the ephemeral pair and the MAC and cipher fields, so the next XOR encryption needs
// another ConfigureEncryption.
ephemeral.Clear();
ephemeralKey=null;cipherTransform=null;mac=null;
return output;
}
/// <summary>
/// Expects the key length computed by ConfigureEncryption and subtracts it and the MAC length from
/// the input. For example, 95-65-20 gives 10 bytes of payload, and a negative payload length
/// throws.
/// </summary>
private byte[] DecryptXor(byte[] data)
{
int macLength=CryptoHelpers.GetHashSize(mac)/8;
int length=data.Length-ephemeralKeyLength-macLength;
if(length<0)
{
throw new EngineException("Invalid cipher.");
}
ephemeralKey=StringHelper.CopyRange(data,0,ephemeralKeyLength);
CurveNames senderKey=new CurveNames();
senderKey.Curve=keyParams.Curve;
senderKey.DecodePublicKey(ephemeralKey);
byte[] keyStream=SetupCipher(keyParams.PrivateKey,senderKey,ephemeralKey,false,
length);
byte[] output=new byte[length];
// The plaintext is built first, but it is returned only after every MAC byte matches.
for(int i=0;i<length;i++)
{
output[i]=(byte)((keyStream[i]^data[ephemeralKeyLength+i])&0xff);
}
((System.Security.Cryptography.HashAlgorithm)mac).TransformBlock(data,ephemeralKeyLength,length,data,ephemeralKeyLength);
byte[] expected=ComputeMac(mac,macSharedInfo,includeEphemeralKey);
for(int i=0;i<macLength;i++)
{
if(expected[i]!=data[ephemeralKeyLength+length+i])
{
throw new System.Security.Cryptography.CryptographicException("Failed to decrypt.");
}
}
return output;
}
/// <summary>
/// Requires private and public key arrays of equal length. Ed25519 uses the ph variant for
/// prehashed input, the pure variant for an empty context and the ctx variant otherwise, while
/// Ed448 chooses only between ph and plain.
/// </summary>
public byte[] EddsaSign(byte[] data,bool prehashed,byte[] context)
{
if(keyParams.PrivateKeyBytes==null||keyParams.PublicKeyBytes==null||keyParams.PrivateKeyBytes.Length!=keyParams.PublicKeyBytes.Length)
{
throw new System.Security.Cryptography.CryptographicException("Bad key material.");
}
byte[] signature;
if(keyParams.IsEd25519())
{
signature=new byte[Sha512Length];
if(prehashed)
{
Ed25519phSign(data,0,data.Length,true,context,keyParams.PublicKeyBytes,keyParams.PrivateKeyBytes,signature);
}
else if(context==null||context.Length==0)
{
Ed25519Sign(data,0,data.Length,keyParams.PublicKeyBytes,keyParams.PrivateKeyBytes,
signature);
}
else
{
Ed25519ctxSign(data,0,data.Length,context,keyParams.PublicKeyBytes,keyParams.PrivateKeyBytes,signature);
}
}
else if(keyParams.IsEd448())
{
signature=new byte[Ed448SignatureSize];
if(prehashed)
{
Ed448phSign(data,0,data.Length,true,context,keyParams.PublicKeyBytes,keyParams.PrivateKeyBytes,signature);
}
else
{
Ed448Sign(data,0,data.Length,context,keyParams.PublicKeyBytes,
keyParams.PrivateKeyBytes,signature);
}
}
else
{
throw new System.Security.Cryptography.CryptographicException("Bad key material.");
}
return signature;
}
/// <summary>
/// Length problems return false instead of throwing, because the public key and signature lengths
/// are checked before the inner routines, which would throw on them. Keys that are neither Ed25519
/// nor Ed448 also return false.
/// </summary>
public bool EddsaVerify(byte[] data,byte[] signature,bool prehashed,byte[] context)
{
if(keyParams.PublicKeyBytes==null||keyParams.PublicKeyBytes.Length!=keyParams.GetPublicKeyLength())
{
return false;
}
if(keyParams.IsEd25519())
{
if(signature.Length!=Sha512Length)
{
return false;
}
if(prehashed)
{
return Ed25519phVerify(data,0,data.Length,true,context,keyParams.PublicKeyBytes,signature);
}
if(context==null||context.Length==0)
{
return Ed25519Verify(data,0,data.Length,
keyParams.PublicKeyBytes,signature);
}
return Ed25519ctxVerify(data,0,data.Length,context,keyParams.PublicKeyBytes,signature);
}
if(keyParams.IsEd448())
{
if(signature.Length!=Ed448SignatureSize)
{
return false;
}
if(prehashed)
{
return Ed448phVerify(data,0,data.Length,true,context,keyParams.PublicKeyBytes,signature);
}
return Ed448Verify(data,0,data.Length,context,keyParams.PublicKeyBytes,
signature);
}
return false;
}
/// <summary>
/// Finishes an HMAC the caller has already fed with ciphertext. It appends the shared info and,
/// when asked, an 8-byte bit length, so 10 bytes of info give 80 and missing info gives 8 zero
/// bytes.
/// </summary>
private static byte[] ComputeMac(HmacBase hmac,byte[] sharedInfo,bool appendLength)
{
if(sharedInfo!=null&&sharedInfo.Length>0)
{
((System.Security.Cryptography.HashAlgorithm)hmac).TransformBlock(sharedInfo,0,sharedInfo.Length,sharedInfo,0);
}
if(appendLength)
{
byte[] lengthBytes;
if(sharedInfo!=null&&sharedInfo.Length>0)
{
lengthBytes=StringHelper.LongToBytes(sharedInfo.Length*8L,8);
}
else
{
lengthBytes=new byte[8];
}
((System.Security.Cryptography.HashAlgorithm)hmac).TransformBlock(lengthBytes,0,lengthBytes.Length,lengthBytes,0);
}
((System.Security.Cryptography.HashAlgorithm)hmac).TransformFinalBlock(EmptyBytes,0,0);
return CryptoHelpers.GetHashValue(hmac);
}
/// <summary>
/// Each block hashes the secret, then the 4-byte counter, then the shared info. Example: 64 bytes
/// from a 32-byte hash gives lastCounter = 2, so counters 1 and 2 are used with a start of 1, or 0
/// and 1 with a start of 0.
/// </summary>
private static byte[] Kdf2(byte[] secret,byte[] sharedInfo,
System.Security.Cryptography.HashAlgorithm hash,int length,int counterStart)
{
int hashLength=CryptoHelpers.GetHashSize(hash)/8;
int lastCounter=(length-1)/hashLength+1;
int counter;
if(counterStart==0)
{
counter=0;
lastCounter--;
}
else
{
counter=1;
}
if(sharedInfo==null)
{
sharedInfo=EmptyBytes;
}
byte[] output=new byte[length];
int outputOffset=0;
for(;counter<=lastCounter;counter++)
{
byte[] counterBytes=StringHelper.IntToBytes(counter,4);
hash.Initialize();
hash.TransformBlock(secret,0,secret.Length,secret,0);
hash.TransformBlock(counterBytes,0,counterBytes.Length,counterBytes,0);
hash.TransformFinalBlock(sharedInfo,0,sharedInfo.Length);
byte[] digest=CryptoHelpers.GetHashValue(hash);
// Only the last block is cut. 48 bytes from a 32-byte hash take 32 bytes and then 48-32 = 16.
if(counter==lastCounter)
{
System.Array.Copy(digest,0,output,outputOffset,length-outputOffset);
}
else
{
System.Array.Copy(digest,0,output,outputOffset,hashLength);
}
outputOffset+=hashLength;
}
return output;
}
/// <summary>
/// Same block sequence as Kdf2, but the final block copies length % hashLength bytes. For 48 bytes
/// with a 32-byte hash that is 16, the same as Kdf2.
/// </summary>
private static byte[] Kdf2Truncated(byte[] secret,byte[] sharedInfo,
System.Security.Cryptography.HashAlgorithm hash,int length,int counterStart)
{
int hashLength=CryptoHelpers.GetHashSize(hash)/8;
int lastCounter=(length-1)/hashLength+1;
int counter;
if(counterStart==0)
{
counter=0;
lastCounter--;
}
else
{
counter=1;
}
if(sharedInfo==null)
{
sharedInfo=EmptyBytes;
}
byte[] output=new byte[length];
int outputOffset=0;
for(;counter<=lastCounter;counter++)
{
byte[] counterBytes=StringHelper.IntToBytes(counter,4);
hash.Initialize();
hash.TransformBlock(secret,0,secret.Length,secret,0);
hash.TransformBlock(counterBytes,0,counterBytes.Length,counterBytes,0);
hash.TransformFinalBlock(sharedInfo,0,sharedInfo.Length);
byte[] digest=CryptoHelpers.GetHashValue(hash);
if(counter==lastCounter)
{
System.Array.Copy(digest,0,output,outputOffset,
length%hashLength);
}
else
{
System.Array.Copy(digest,0,output,outputOffset,hashLength);
}
outputOffset+=hashLength;
}
return output;
}
/// <summary>
/// Ed25519 signing. The 32-byte seed is hashed with SHA512, and the low half is clamped (low 3 bits
/// cleared, top bits set to 01) to form the secret scalar. R = r·B uses the nonce r = H(upper half
/// || M), and S comes from the challenge H(R || A || M).
/// </summary>
private static void Ed25519Sign(byte[] data,int offset,int count,byte[] publicKey,byte[] privateKey,byte[] signature)
{
if(privateKey.Length!=32||publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
if(signature.Length<Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
MvdQuad noncePoint=new MvdQuad();
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
byte[] expandedKey=sha512.ComputeHash(privateKey,0,32);
expandedKey[0]=(byte)(expandedKey[0]&248);
expandedKey[31]=(byte)((expandedKey[31]&0x3f)|0x40);
sha512.Initialize();
sha512.TransformBlock(expandedKey,32,32,expandedKey,32);
sha512.TransformFinalBlock(data,offset,count);
byte[] nonce=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(nonce);
CurveMath.MultiplyBase(ref noncePoint,nonce);
// R is written into signature bytes 0 to 31 before the challenge hash, which reads it back from
// there.
CurveMath.EncodePoint(signature,noncePoint);
sha512.Initialize();
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(data,offset,count);
byte[] challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
// Writes the scalar half at offset 32, computed from the reduced challenge, the clamped key and
// the nonce.
CurveMath.ComputeSignatureScalar(signature,32,challenge,expandedKey,nonce);
}
/// <summary>
/// Same steps as Ed25519Sign, but both hashes start with the ctx prefix, a length prefix and the
/// context. The context must be 1 to 255 bytes long.
/// </summary>
private static void Ed25519ctxSign(byte[] data,int offset,int count,byte[] context,byte[] publicKey,byte[] privateKey,
byte[] signature)
{
if(privateKey.Length!=32||publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
if(context.Length==0||context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
if(signature.Length<Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
MvdQuad noncePoint=new MvdQuad();
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
byte[] expandedKey=sha512.ComputeHash(privateKey);
expandedKey[0]=(byte)(expandedKey[0]&248);
expandedKey[31]=(byte)((expandedKey[31]&0x3f)|0x40);
sha512.Initialize();
sha512.TransformBlock(Ed25519ctxPrefix,0,Ed25519ctxPrefix.Length,Ed25519ctxPrefix,0);
byte[] contextLength=StringHelper.LengthPrefix(context.Length);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(expandedKey,32,32,expandedKey,32);
sha512.TransformFinalBlock(data,offset,count);
byte[] nonce=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(nonce);
CurveMath.MultiplyBase(ref noncePoint,nonce);
CurveMath.EncodePoint(signature,noncePoint);
sha512.Initialize();
sha512.TransformBlock(Ed25519ctxPrefix,0,Ed25519ctxPrefix.Length,Ed25519ctxPrefix,0);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(data,offset,count);
byte[] challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
CurveMath.ComputeSignatureScalar(signature,32,challenge,expandedKey,nonce);
}
/// <summary>
/// The ph variant signs a 64-byte message hash. Prehashed input must be exactly 64 bytes, and
/// otherwise the data is hashed with SHA512 first. The context may be empty but no longer than 255
/// bytes.
/// </summary>
private static void Ed25519phSign(byte[] data,int offset,int count,bool prehashed,byte[] context,
byte[] publicKey,byte[] privateKey,byte[] signature)
{
if(privateKey.Length!=32||publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
if(signature.Length<Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
MvdQuad noncePoint=new MvdQuad();
byte[] expandedKey,nonce,challenge,contextLength,messageHash;
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
if(prehashed)
{
if(count!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadHashLength);
}
messageHash=new byte[count];
System.Array.Copy(data,offset,messageHash,0,count);
}
else
{
messageHash=sha512.ComputeHash(data,offset,count);
sha512.Initialize();
}
expandedKey=sha512.ComputeHash(privateKey,0,privateKey.Length);
expandedKey[0]=(byte)(expandedKey[0]&248);
expandedKey[31]=(byte)((expandedKey[31]&0x3f)|0x40);
sha512.Initialize();
sha512.TransformBlock(Ed25519phPrefix,0,Ed25519phPrefix.Length,Ed25519phPrefix,0);
contextLength=StringHelper.LengthPrefix(context.Length);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(expandedKey,32,32,expandedKey,32);
sha512.TransformFinalBlock(messageHash,0,messageHash.Length);
nonce=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(nonce);
CurveMath.MultiplyBase(ref noncePoint,nonce);
CurveMath.EncodePoint(signature,noncePoint);
sha512.Initialize();
sha512.TransformBlock(Ed25519phPrefix,0,Ed25519phPrefix.Length,Ed25519phPrefix,0);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(messageHash,0,messageHash.Length);
challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
CurveMath.ComputeSignatureScalar(signature,32,challenge,expandedKey,nonce);
}
/// <summary>
/// Rejects a signature whose last byte has any of its top three bits set, or a public key that does
/// not decode. It then rebuilds the R encoding from S, the challenge and the public point and
/// compares it byte by byte with signature bytes 0 to 31.
/// </summary>
private static bool Ed25519Verify(byte[] data,int offset,int count,byte[] publicKey,byte[] signature)
{
if(publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
MvdQuad publicPoint=new MvdQuad();
 
MvdTriple checkPoint=new MvdTriple();
byte[] sScalar,encoded,challenge;
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
if((signature[63]&224)!=0||!CurveMath.DecodePoint(ref publicPoint,publicKey))
{
return false;
}
sScalar=new byte[32];
System.Array.Copy(signature,32,sScalar,0,32);
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(data,offset,count);
challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
CurveMath.DoubleScalarMultiplyVartime(ref checkPoint,challenge,publicPoint,sScalar);
encoded=new byte[32];
CurveMath.EncodeTriple(encoded,checkPoint);
for(int i=0;i<32;i++)
{
if(encoded[i]!=signature[i])
{
return false;
}
}
return true;
}
/// <summary>
/// Like Ed25519Verify, but the challenge hash is preceded by the ctx prefix, the length prefix and
/// a context of 1 to 255 bytes.
/// </summary>
private static bool Ed25519ctxVerify(byte[] data,int offset,int count,byte[] context,byte[] publicKey,byte[] signature)
{
if(publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
if(context.Length==0||context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
MvdQuad publicPoint=new MvdQuad();
 
MvdTriple checkPoint=new MvdTriple();
byte[] sScalar,encoded,challenge;
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
if((signature[63]&224)!=0||!CurveMath.DecodePoint(ref publicPoint,publicKey))
{
return false;
}
sScalar=new byte[32];
System.Array.Copy(signature,32,sScalar,0,32);
byte[] contextLength=StringHelper.LengthPrefix(context.Length);
sha512.TransformBlock(Ed25519ctxPrefix,0,Ed25519ctxPrefix.Length,Ed25519ctxPrefix,0);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(data,offset,count);
challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
CurveMath.DoubleScalarMultiplyVartime(ref checkPoint,challenge,publicPoint,sScalar);
encoded=new byte[32];
CurveMath.EncodeTriple(encoded,checkPoint);
for(int i=0;i<32;i++)
{
if(encoded[i]!=signature[i])
{
return false;
}
}
return true;
}
/// <summary>
/// The message hash is rebuilt or checked the same way as in Ed25519phSign, so a prehash must be 64
/// bytes. The context may be empty.
/// </summary>
private static bool Ed25519phVerify(byte[] data,int offset,int count,bool prehashed,byte[] context,byte[] publicKey,
byte[] signature)
{
if(publicKey.Length!=32)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
MvdQuad publicPoint=new MvdQuad();
 
MvdTriple checkPoint=new MvdTriple();
if((signature[63]&224)!=0||!CurveMath.DecodePoint(ref publicPoint,publicKey))
{
return false;
}
byte[] sScalar,encoded,challenge,messageHash;
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
if(prehashed)
{
if(count!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadHashLength);
}
messageHash=new byte[count];
System.Array.Copy(data,offset,messageHash,0,count);
}
else
{
messageHash=sha512.ComputeHash(data,offset,count);
sha512.Initialize();
}
sScalar=new byte[32];
System.Array.Copy(signature,32,sScalar,0,32);
byte[] contextLength=StringHelper.LengthPrefix(context.Length);
sha512.TransformBlock(Ed25519phPrefix,0,Ed25519phPrefix.Length,Ed25519phPrefix,0);
sha512.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
sha512.TransformBlock(context,0,context.Length,context,0);
sha512.TransformBlock(signature,0,32,signature,0);
sha512.TransformBlock(publicKey,0,32,publicKey,0);
sha512.TransformFinalBlock(messageHash,0,messageHash.Length);
challenge=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceScalar(challenge);
CurveMath.DoubleScalarMultiplyVartime(ref checkPoint,challenge,publicPoint,sScalar);
encoded=new byte[32];
CurveMath.EncodeTriple(encoded,checkPoint);
for(int i=0;i<32;i++)
{
if(encoded[i]!=signature[i])
{
return false;
}
}
return true;
}
/// <summary>
/// Ed448 signing with 57-byte keys and a 114-byte signature. Keccak512Hash is set to a 912-bit
/// output, which is 114 bytes, and the hash size is set again after every Initialize.
/// </summary>
private static void Ed448Sign(byte[] data,int offset,int count,byte[] context,byte[] publicKey,byte[] privateKey,
byte[] signature)
{
if(privateKey.Length!=57||publicKey.Length!=57)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
if(signature.Length!=Ed448SignatureSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
uint[] secretScalar,challenge,nonce;
BlockFive noncePoint=new BlockFive();
Keccak512Hash shake=new Keccak512Hash();
shake.SetHashSize(912);
byte[] expandedKey=shake.ComputeHash(privateKey,0,57);
// Clamps the expanded key by clearing the low 2 bits of byte 0 and setting the top bit of byte 55.
// It is then parsed into the 14-word secret scalar.
expandedKey[0]=(byte)(expandedKey[0]&0xfc);
expandedKey[55]=(byte)(expandedKey[55]|0x80);
secretScalar=new uint[14];
CurveMath.ParseBytesWithDefault(ref secretScalar,expandedKey);
shake.Initialize();
shake.SetHashSize(912);
shake.TransformBlock(Ed448Prefix,0,Ed448Prefix.Length,Ed448Prefix,0);
byte[] nonceHash,challengeHash,scalarBytes;
byte[] contextLength=StringHelper.LengthPrefix(context.Length);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
// The nonce hash uses the second half of the expansion, bytes 57 to 113, after the prefix, length
// prefix and context.
shake.TransformBlock(expandedKey,57,57,expandedKey,57);
shake.TransformFinalBlock(data,offset,count);
nonceHash=CryptoHelpers.GetHashValue(shake);
nonce=new uint[14];
CurveMath.ReduceBytesWithDefault(ref nonce,nonceHash,nonceHash.Length);
CurveMath.MultiplyByFixedBase(noncePoint,nonce);
// R fills signature bytes 0 to 56 and is then hashed, together with the public key and data, into
// the challenge.
CurveMath.EncodeBlockFive(signature,noncePoint);
shake.Initialize();
shake.SetHashSize(912);
shake.TransformBlock(Ed448Prefix,0,Ed448Prefix.Length,Ed448Prefix,0);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
shake.TransformBlock(signature,0,57,signature,0);
shake.TransformBlock(publicKey,0,57,publicKey,0);
shake.TransformFinalBlock(data,offset,count);
challengeHash=CryptoHelpers.GetHashValue(shake);
challenge=new uint[14];
CurveMath.ReduceBytesWithDefault(ref challenge,challengeHash,challengeHash.Length);
// Combines the nonce, challenge and secret scalar into nonce. The result is written as 56 bytes at
// offset 57, and byte 113 is zeroed.
CurveMath.ModularMultiplyDefault(ref nonce,14,challenge,14,secretScalar,14,-1);
scalarBytes=new byte[56];
CurveMath.WriteWordsAsBytes(ref scalarBytes,nonce,(56));
System.Array.Copy(scalarBytes,0,signature,(57),(56));
signature[113]=(byte)0;
}
/// <summary>
/// Same as Ed448Sign with the ph prefix over a message hash. Prehashed input must be 64 bytes, and
/// otherwise the data is hashed to 512 bits with the same Keccak512Hash instance.
/// </summary>
private static void Ed448phSign(byte[] data,int offset,int count,bool prehashed,byte[] context,byte[] publicKey,
byte[] privateKey,byte[] signature)
{
if(privateKey.Length!=57||publicKey.Length!=57)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
if(signature.Length!=Ed448SignatureSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
uint[] secretScalar,challenge,nonce;
BlockFive noncePoint=new BlockFive();
byte[] expandedKey,nonceHash,challengeHash,scalarBytes,contextLength,messageHash;
Keccak512Hash shake=new Keccak512Hash();
if(prehashed)
{
if(count!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadHashLength);
}
messageHash=new byte[count];
System.Array.Copy(data,offset,messageHash,0,count);
}
else
{
shake.SetHashSize(512);
messageHash=shake.ComputeHash(data,offset,count);
}
shake.Initialize();
shake.SetHashSize(912);
expandedKey=shake.ComputeHash(privateKey,0,57);
expandedKey[0]=(byte)(expandedKey[0]&0xfc);
expandedKey[55]=(byte)(expandedKey[55]|0x80);
secretScalar=new uint[14];
CurveMath.ParseBytesWithDefault(ref secretScalar,expandedKey);
shake.Initialize();
shake.SetHashSize(912);
shake.TransformBlock(Ed448phPrefix,0,Ed448phPrefix.Length,Ed448phPrefix,0);
contextLength=StringHelper.LengthPrefix(context.Length);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
shake.TransformBlock(expandedKey,57,57,expandedKey,57);
shake.TransformFinalBlock(messageHash,0,messageHash.Length);
nonceHash=CryptoHelpers.GetHashValue(shake);
nonce=new uint[14];
CurveMath.ReduceBytesWithDefault(ref nonce,nonceHash,nonceHash.Length);
CurveMath.MultiplyByFixedBase(noncePoint,nonce);
CurveMath.EncodeBlockFive(signature,noncePoint);
shake.Initialize();
shake.SetHashSize(912);
shake.TransformBlock(Ed448phPrefix,0,Ed448phPrefix.Length,Ed448phPrefix,0);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
shake.TransformBlock(signature,0,57,signature,0);
shake.TransformBlock(publicKey,0,57,publicKey,0);
shake.TransformFinalBlock(messageHash,0,messageHash.Length);
challengeHash=CryptoHelpers.GetHashValue(shake);
challenge=new uint[14];
CurveMath.ReduceBytesWithDefault(ref challenge,challengeHash,challengeHash.Length);
CurveMath.ModularMultiplyDefault(ref nonce,14,challenge,14,secretScalar,14,-1);
scalarBytes=new byte[56];
CurveMath.WriteWordsAsBytes(ref scalarBytes,nonce,(56));
System.Array.Copy(scalarBytes,0,signature,(57),(56));
signature[113]=(byte)0;
}
/// <summary>
/// Rejects a non-zero byte 113, an undecodable public point or R, or an S that
/// ParseBytesWithDefault reports as 0. It then accepts only when S·B equals R + k·A in normalized
/// projective form.
/// </summary>
private static bool Ed448Verify(byte[] data,int offset,int count,byte[] context,byte[] publicKey,byte[] signature)
{
if(publicKey.Length!=57)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length!=Ed448SignatureSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
BlockGroup sum=new BlockGroup();
BlockGroup nonceGroup=new BlockGroup();
BlockGroup scalarProduct=new BlockGroup();
TrioWithBlock nonceTrio=new TrioWithBlock();
BlockFive publicPoint=new BlockFive();
BlockFive noncePoint=new BlockFive();
if(signature[113]!=0||!CurveMath.DecodeBlockFive(ref publicPoint,publicKey)||!CurveMath.DecodeBlockFive(ref noncePoint,signature))
{
return false;
}
uint[] nonceScalar,challenge,sScalar;
byte[] sBytes=new byte[57];
sScalar=new uint[14];
System.Array.Copy(signature,57,sBytes,0,57);
if(CurveMath.ParseBytesWithDefault(ref sScalar,sBytes)==0)
{
return false;
}
 
Keccak512Hash shake=new Keccak512Hash();
shake.SetHashSize(912);
shake.TransformBlock(Ed448Prefix,0,Ed448Prefix.Length,Ed448Prefix,0);
byte[] contextLength=StringHelper.LengthPrefix(context.Length);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
shake.TransformBlock(signature,0,57,signature,0);
shake.TransformBlock(publicKey,0,57,publicKey,0);
shake.TransformFinalBlock(data,offset,count);
byte[] challengeHash=CryptoHelpers.GetHashValue(shake);
challenge=new uint[14];
CurveMath.ReduceBytesWithDefault(ref challenge,challengeHash,challengeHash.Length);
nonceScalar=new uint[14];
CurveMath.ParseBytesWithDefault(ref nonceScalar,signature);
// scalarProduct holds S·B. sum starts as A, is multiplied by the challenge k and then has R added.
CurveMath.TryMultiplyRecodedScalar(ref scalarProduct,sScalar,448);
CurveMath.ToBlockGroup(ref sum,publicPoint);
CurveMath.MultiplyWindowedScalar(ref sum,challenge);
CurveMath.ToBlockGroup(ref nonceGroup,noncePoint);
CurveMath.ToTrio(ref nonceTrio,nonceGroup);
CurveMath.AddTrio(ref sum,nonceTrio);
CurveMath.NormalizeGroup(scalarProduct);
CurveMath.NormalizeGroup(sum);
return CurveMath.AreProjectiveEqual(sum,scalarProduct);
}
/// <summary>
/// Ed448Verify's checks and comparison applied to the ph hash input. A prehash must be 64 bytes,
/// and otherwise the data is hashed to 512 bits first.
/// </summary>
private static bool Ed448phVerify(byte[] data,int offset,int count,bool prehashed,byte[] context,byte[] publicKey,
byte[] signature)
{
if(publicKey.Length!=57)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length!=Ed448SignatureSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
if(context.Length>255)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadContextLength);
}
BlockGroup sum=new BlockGroup();
BlockGroup nonceGroup=new BlockGroup();
BlockGroup scalarProduct=new BlockGroup();
TrioWithBlock nonceTrio=new TrioWithBlock();
BlockFive publicPoint=new BlockFive();
BlockFive noncePoint=new BlockFive();
if(signature[113]!=0||!CurveMath.DecodeBlockFive(ref publicPoint,publicKey)||!CurveMath.DecodeBlockFive(ref noncePoint,signature))
{
return false;
}
uint[] nonceScalar,challenge,sScalar;
byte[] sBytes=new byte[57];
sScalar=new uint[14];
System.Array.Copy(signature,57,sBytes,0,57);
if(CurveMath.ParseBytesWithDefault(ref sScalar,sBytes)==0)
{
return false;
}
 
byte[] challengeHash,contextLength,messageHash;
Keccak512Hash shake=new Keccak512Hash();
if(prehashed)
{
if(count!=Sha512Length)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadHashLength);
}
messageHash=new byte[count];
System.Array.Copy(data,offset,messageHash,0,count);
}
else
{
shake.SetHashSize(512);
messageHash=shake.ComputeHash(data,offset,count);
}
shake.Initialize();
shake.SetHashSize(912);
shake.TransformBlock(Ed448phPrefix,0,Ed448phPrefix.Length,Ed448phPrefix,0);
contextLength=StringHelper.LengthPrefix(context.Length);
shake.TransformBlock(contextLength,0,contextLength.Length,contextLength,0);
shake.TransformBlock(context,0,context.Length,context,0);
shake.TransformBlock(signature,0,57,signature,0);
shake.TransformBlock(publicKey,0,57,publicKey,0);
shake.TransformFinalBlock(messageHash,0,messageHash.Length);
challengeHash=CryptoHelpers.GetHashValue(shake);
challenge=new uint[14];
nonceScalar=new uint[14];
CurveMath.ReduceBytesWithDefault(ref challenge,challengeHash,challengeHash.Length);
CurveMath.ParseBytesWithDefault(ref nonceScalar,signature);
CurveMath.TryMultiplyRecodedScalar(ref scalarProduct,sScalar,448);
CurveMath.ToBlockGroup(ref sum,publicPoint);
CurveMath.MultiplyWindowedScalar(ref sum,challenge);
CurveMath.ToBlockGroup(ref nonceGroup,noncePoint);
CurveMath.ToTrio(ref nonceTrio,nonceGroup);
CurveMath.AddTrio(ref sum,nonceTrio);
CurveMath.NormalizeGroup(scalarProduct);
CurveMath.NormalizeGroup(sum);
return CurveMath.AreProjectiveEqual(sum,scalarProduct);
}
/// <summary>
/// Builds the 144-byte secret key from a 32-byte seed. The reduced SHA512(label || seed) goes to
/// bytes 0 to 55, its public encoding to 56 to 111 and the seed itself to 112 to 143.
/// </summary>
private static void ExpandSecretKey(byte[] seed,byte[] secretKey)
{
if(seed.Length!=32||secretKey.Length!=SecretKeySize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadKeyLength);
}
byte[] digest;
BlockGroup publicGroup=new BlockGroup();
UIntRecord publicRecord=new UIntRecord();
System.Array.Copy(seed,0,secretKey,DoubleScalarSize,32);
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
sha512.TransformBlock(DeriveKeyLabel,0,DeriveKeyLabel.Length,DeriveKeyLabel,0);
sha512.TransformFinalBlock(seed,0,seed.Length);
digest=CryptoHelpers.GetHashValue(sha512);
uint[] scalar=new uint[14];
CurveMath.ReduceBytesWithDefault(ref scalar,digest,digest.Length);
CurveMath.WriteWordsAsBytes(ref secretKey,scalar,(56));
CurveMath.TryMultiplyRecodedScalar(ref publicGroup,scalar,448);
CurveMath.ToRecord(ref publicRecord,publicGroup);
byte[] publicBytes=new byte[56];
CurveMath.EncodeRecord(publicBytes,publicRecord);
System.Array.Copy(publicBytes,0,secretKey,(56),(56));
}
/// <summary>
/// Returns bytes 56 to 111 of a 144-byte secret key, the public encoding written by
/// ExpandSecretKey.
/// </summary>
private static void ExtractPublicKey(byte[] secretKey,byte[] publicKey)
{
if(secretKey.Length!=SecretKeySize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSecretKeyLength);
}
if(publicKey.Length!=56)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
System.Array.Copy(secretKey,(56),publicKey,0,(56));
}
/// <summary>
/// Produces a 112-byte signature from a 144-byte secret key, with the nonce point encoding in bytes
/// 0 to 55 and the scalar in 56 to 111. The nonce hashes the label, then the seed, then the data,
/// then the seed again.
/// </summary>
private static void SignWithSecretKey(byte[] data,int offset,int count,byte[] secretKey,byte[] signature)
{
if(secretKey.Length!=SecretKeySize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSecretKeyLength);
}
if(signature.Length<DoubleScalarSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
byte[] digest;
BlockGroup nonceGroup=new BlockGroup();
UIntRecord nonceRecord=new UIntRecord();
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
uint carry;
uint[] secretScalar=new uint[14];
uint[] nonce=new uint[14];
uint[] challenge=new uint[14];
if(CurveMath.ParseBytesWithDefault(ref secretScalar,secretKey)==0)
{
throw new
 
System.Security.Cryptography.CryptographicException("Invalid secret key");
}
sha512.TransformBlock(SignNonceLabel,0,SignNonceLabel.Length,SignNonceLabel,0);
sha512.TransformBlock(secretKey,DoubleScalarSize,32,secretKey,DoubleScalarSize);
sha512.TransformBlock(data,offset,count,data,offset);
sha512.TransformFinalBlock(secretKey,DoubleScalarSize,32);
digest=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceBytesWithDefault(ref nonce,digest,digest.Length);
CurveMath.TryMultiplyRecodedScalar(ref nonceGroup,nonce,448);
CurveMath.NormalizeGroup(nonceGroup);
CurveMath.ToRecord(ref nonceRecord,nonceGroup);
byte[] buffer=new byte[56];
CurveMath.EncodeRecord(buffer,nonceRecord);
sha512.Initialize();
// The challenge hashes the public encoding stored at secret-key offset 56, then the nonce
// encoding, then the data.
sha512.TransformBlock(secretKey,56,56,secretKey,56);
sha512.TransformBlock(buffer,0,buffer.Length,buffer,0);
sha512.TransformFinalBlock(data,offset,count);
digest=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceBytesWithDefault(ref challenge,digest,digest.Length);
CurveMath.NormalizeWithDefaultModulus(ref challenge,14);
CurveMath.ModularMultiplyDefault(ref nonce,14,challenge,14,secretScalar,14,-1);
// The scalar is combined through AddMaskedWords, and the resulting carry is folded back by
// ReduceWithDefaultModulus before the 56 bytes are written.
carry=(uint)CurveMath.AddMaskedWords(ref nonce,nonce,14,nonce,0,14,-1);
CurveMath.ReduceWithDefaultModulus(ref nonce,14,carry);
System.Array.Copy(buffer,0,signature,0,(56));
CurveMath.WriteWordsAsBytes(ref buffer,nonce,(56));
System.Array.Copy(buffer,0,signature,(56),(56));
}
/// <summary>
/// Checks a 56/56 signature against a 56-byte public key. The challenge hashes the public key, then
/// R, then the data, and verification succeeds only when the recomputed point record equals the
/// decoded R.
/// </summary>
private static bool VerifyWithPublicKey(byte[] data,int offset,int count,byte[] publicKey,byte[] signature)
{
if(publicKey.Length!=(56))
{
throw new
 
System.Security.Cryptography.CryptographicException(BadPublicKeyLength);
}
if(signature.Length<DoubleScalarSize)
{
throw new
 
System.Security.Cryptography.CryptographicException(BadSignatureLength);
}
UIntRecord publicRecord=new UIntRecord();
UIntRecord nonceRecord=new UIntRecord();
byte[] digest;
BlockGroup checkGroup=new BlockGroup();
System.Security.Cryptography.HashAlgorithm sha512=CryptoHelpers.CreateHashAlgorithm("SHA512");
if(!CurveMath.DecodeRecord(ref publicRecord,publicKey))
{
return false;
}
uint[] sScalar=new uint[14];
uint[] challenge=new uint[14];
byte[] sBytes=new byte[(56)];
System.Array.Copy(signature,(56),sBytes,0,(56));
// An S that ParseBytesWithDefault reports as 0 fails before any hashing.
if(CurveMath.ParseBytesWithDefault(ref sScalar,sBytes)==0)
{
return false;
}
sha512.TransformBlock(publicKey,0,publicKey.Length,publicKey,0);
sha512.TransformBlock(signature,0,(56),signature,0);
sha512.TransformFinalBlock(data,offset,count);
digest=CryptoHelpers.GetHashValue(sha512);
CurveMath.ReduceBytesWithDefault(ref challenge,digest,digest.Length);
if(!CurveMath.DecodeRecord(ref nonceRecord,signature))
{
return false;
}
if(CurveMath.EncodePointWithBase(ref checkGroup,publicRecord)==0)
{
return false;
}
// Combines the challenge and S with the public point, using 446 as the bit length for both
// scalars.
CurveMath.DoubleScalarMultiply(checkGroup,challenge,448-2,sScalar,448-2);
CurveMath.ToRecord(ref publicRecord,checkGroup);
return CurveMath.RecordsEqual(nonceRecord,publicRecord)!=0;
}
/// <summary>
/// Shared zero-length array used as the default context and as empty KDF or MAC input. It is never
/// written to.
/// </summary>
private static byte[] EmptyBytes=new byte[0];
/// <summary>
/// Fixed prefix hashed before the length prefix and context in the Ed25519 ctx routines. It differs
/// from Ed25519phPrefix only in its last element, 0x00 against 0x01.
/// </summary>
private static byte[] Ed25519ctxPrefix=new byte[]{83,105,103,
 
0x45,100,0x32,0x35,0x35,49,0x39,
0x20,110,111,0x20,0x45,100,0x32,0x35,0x35,49,
0x39,0x20,99,111,108,108,105,115,105,111,
0x6e,115,0x00};
private static byte[] Ed25519phPrefix=new byte[]{83,105,103,
 
0x45,100,0x32,0x35,0x35,49,0x39,
0x20,110,111,0x20,0x45,100,0x32,0x35,0x35,49,
0x39,0x20,99,111,108,108,105,115,105,111,
0x6e,115,0x01};
/// <summary>
/// Fixed prefix hashed first in Ed448 signing and verifying. It differs from Ed448phPrefix only in
/// its last element.
/// </summary>
private static byte[] Ed448Prefix=new byte[]{83,
 
0x69,0x67,0x45,0x64,0x34,0x34,0x38,
0x00};
private static byte[] Ed448phPrefix=new byte[]{
 
0x53,0x69,103,0x45,100,0x34,0x34,0x38,
0x01};
/// <summary>
/// Label hashed before the seed when ExpandSecretKey derives the scalar.
/// </summary>
private static byte[] DeriveKeyLabel=new byte[]{116,
 
58,19,31,59,0x7B,2,
0x60};
/// <summary>
/// Label hashed first when SignWithSecretKey derives its nonce.
/// </summary>
private static byte[] SignNonceLabel=new byte[]{115,0x69,
 
0x67,110,111,110,0x63,
0x65};
}
}
