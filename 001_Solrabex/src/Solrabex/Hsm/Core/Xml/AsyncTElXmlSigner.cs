/*
 * Extends the XML signer so that an awaitable remote callback can produce the SignatureValue.
 * SaveEnvelopedAsync marks the signature as enveloped and calls SaveAsync. SaveAsync writes the
 * Signature element into the node, canonicalizes SignedInfo to UTF-8 bytes, awaits SignRsaAsync
 * for the value, swaps that value into the written element and then adds timestamp objects.
 * SignRsaAsync hashes SignedInfo according to the signature method and first tries the async
 * callback, then the synchronous one. It signs locally with the RSA key material only when neither
 * callback is set.
 */
using SBConstants;
using SBHashFunction;
using SBHMAC;
using SBPublicKeyCrypto;
using SBRSA;
using SBStrUtils;
using SBUtils;
using SBX509;
using SBX509Ext;
using SBXMLCore;
using SBXMLDefs;
using SBXMLEnc;
using SBXMLSec;
using SBXMLSig;
using System;
using System.Threading.Tasks;

namespace Solrabex.Hsm.Core.Xml;

internal class AsyncTElXmlSigner : TElXMLSigner
{
    protected TSBXMLRemoteSignAsyncEvent FOnRemoteSignAsync;

    /// <summary>
    /// Handlers are combined into one multicast delegate, and invoking it awaits only the task
    /// returned by the last handler.
    /// </summary>
    public event TSBXMLRemoteSignAsyncEvent OnRemoteSignAsync
    {
        add { FOnRemoteSignAsync = Delegate.Combine(FOnRemoteSignAsync, value) as TSBXMLRemoteSignAsyncEvent; }
        remove { FOnRemoteSignAsync = Delegate.Remove(FOnRemoteSignAsync, value) as TSBXMLRemoteSignAsyncEvent; }
    }

    public async Task<TElXMLDOMNode> SaveAsync(TElXMLDOMNode Node)
    {
        // The signature structure is built only once, and an existing one from earlier setup is
        // reused.
        if (FSignature == null)
        {
            GenerateSignature();
        }

        TElXMLCustomFormatter Formatter = CreateFormatter();
        string SignedInfoString = null;

        try
        {
            // The element is written first, so SignedInfo can be read back from the DOM and
            // canonicalized.
            InternalSaveSignature(ref Node, Formatter);

            // getting the SignedInfo element in canonicalized form
            SignedInfoString = ((TElXMLCustomElement)FSignature.SignedInfo).XMLElement.GetOuterXMLCanonical(CanonicalizationMethod, FInclNSPrefixList);
            // The canonical text is turned into UTF-8 bytes because the digest is taken over
            // bytes.
            var signedInfoBytes = SBStrUtils.__Global.StrToUTF8(SignedInfoString);
            FSignedInfo = signedInfoBytes;

            // calculating the SignatureValue
            await CalculateSignatureValueAsync(FSignedInfo);

            // storing the SignatureValue in the Signature element
            ReplaceSignatureValue(Formatter);

            // inserting additional signature objects (yet unstored)
            InternalTimestamp(Formatter);
        }
        finally
        {
            // The formatter is freed and the canonical string released even when signing throws.
            object formatterObject = Formatter;
            SBUtils.__Global.FreeAndNil(ref formatterObject);
            SBUtils.__Global.ReleaseString(ref SignedInfoString);
        }

        return Node;
    }

    protected async Task CalculateSignatureValueAsync(byte[] Buf)
    {
        // Key material that is not RSA arrives as null; it is only touched on the local signing
        // path.
        Signature.SignatureValue.Value = await SignRsaAsync(Buf, FKeyMaterial as TElRSAKeyMaterial, FSignatureMethod);
    }

    public async Task<TElXMLDOMElement> SaveEnvelopedAsync(TElXMLDOMElement ParentElement)
    {
        TElXMLDOMNode Node = ParentElement;
        // enveloped signature
        FSignatureType = 4;
        await SaveAsync(Node);
        // The result is the Signature element written inside ParentElement, not the parent itself.
        return ((TElXMLCustomElement)FSignature).XMLElement;
    }

    protected async Task<byte[]> SignRsaAsync(byte[] Buf, TElRSAKeyMaterial KeyMaterial, short AMethod)
    {
        byte[] result = null;
        // Starting empty means a synchronous callback that leaves result untouched yields a
        // zero-length value rather than null.
        SBUtils.__Global.SetLength(ref result, 0);

        var digestMethod = SBXMLSec.__Global.GetDigestMethodFromSignatureMethod(AMethod);
        var hash_alg = SBXMLSec.__Global.DigestMethodToHashAlgorithm(digestMethod);

        int SigFormat;
        // The methods listed first use format 0 (PKCS#1 v1.5). Method 19 and methods 20 to 27 use
        // format 11, which selects PSS below. Any other method throws before hashing.
        switch (AMethod)
        {
            case 1:
            case 2:
            case 3:
            case 4:
            case 5:
            case 6:
            case 10:
            case 11:
                SigFormat = 0;
                break;
            case 19:
                SigFormat = 11;
                // For method 19 the hash comes from the key material and overrides the one derived
                // from the method. The digest method is then derived again so that the digest
                // below matches it.
                hash_alg = KeyMaterial.HashAlgorithm;
                digestMethod = SBXMLSec.__Global.HashAlgorithmToDigestMethod(hash_alg);
                break;
            case >= 20 and <= 27:
                SigFormat = 11;
                break;
            default:
                throw new EElXMLSecurityError(0xB1313, "Signature method not supported for this type of the certificate.");
        }

        // Only this digest reaches a remote signer; the callbacks never see the XML itself.
        var hashToSign = SBXMLSec.__Global.CalculateDigest(Buf, digestMethod, FCryptoProviderManager, null);

        try
        {
            if (FOnRemoteSignAsync != null)
            {
                result = await FOnRemoteSignAsync(this, hashToSign);
            }
            else if (FOnRemoteSign != null)
            {
                // Use the original synchronous event if async is not available
                FOnRemoteSign(this, hashToSign, ref result);
            }
            else
            {
                var decryptor = new TElRSAPublicKeyCrypto(SigFormat, FCryptoProviderManager, null);
                try
                {
                    decryptor.KeyMaterial = KeyMaterial;
                    decryptor.InputEncoding = TSBPublicKeyCryptoEncoding.pkeBinary;
                    decryptor.OutputEncoding = TSBPublicKeyCryptoEncoding.pkeBinary;
                    decryptor.InputIsHash = true;
                    decryptor.HashAlgorithm = hash_alg;
                    decryptor.UseAlgorithmPrefix = true;
                    // Format 11 selects PSS; format 0 selects PKCS#1, with the algorithm prefix
                    // added because UseAlgorithmPrefix is set.
                    if (SigFormat == 11)
                    {
                        decryptor.CryptoType = TSBRSAPublicKeyCryptoType.rsapktPSS;
                    }
                    else
                    {
                        decryptor.CryptoType = TSBRSAPublicKeyCryptoType.rsapktPKCS1;
                    }
                    var SigLen = 0;
                    // The first call, with an empty buffer, only reports the needed size in
                    // SigLen. The buffer is then sized to fit, and the second call writes the
                    // signature.
                    decryptor.SignDetached(hashToSign, 0, hashToSign?.Length ?? 0, ref result, 0, ref SigLen);
                    SBUtils.__Global.SetLength(ref result, SigLen);
                    decryptor.SignDetached(hashToSign, 0, hashToSign?.Length ?? 0, ref result, 0, ref SigLen);
                    SBUtils.__Global.SetLength(ref result, SigLen);
                }
                finally
                {
                    object decryptorObject = decryptor;
                    SBUtils.__Global.FreeAndNil(ref decryptorObject);
                }
            }
        }
        finally
        {
            // The hash array is released on every path, including when a callback throws.
            SBUtils.__Global.ReleaseArray(ref hashToSign);
        }

        return result;
    }

    protected void ReplaceSignatureValue(TElXMLCustomFormatter Formatter)
    {
        // The placeholder SignatureValue written by InternalSaveSignature is replaced in place, so
        // it must already exist in the DOM.
        TElXMLDOMElement SVElement = ((TElXMLCustomElement)FSignature.SignatureValue).XMLElement;
        if (SVElement == null) 
        {
            throw new EElXMLSecurityError(0xB1001, "Internal error");
        }

        if (Formatter != null)
        {
            Formatter.Push(null);
            Formatter.Push(((TElXMLCustomElement)FSignature).XMLElement);
            ((TElXMLCustomElement)FSignature).XMLElement.ReplaceChild(((TElXMLCustomElement)FSignature.SignatureValue).SaveToXML(SVElement.OwnerDocument, Formatter), SVElement);
            // The formatter stack is cleared after use, so the pushed Signature element does not
            // affect later formatting.
            Formatter.Clear();
        }
        else
        {
            TElXMLDOMElement SigValueEl = ((TElXMLCustomElement)FSignature.SignatureValue).SaveToXML(SVElement.OwnerDocument);
            ((TElXMLCustomElement)FSignature).XMLElement.ReplaceChild(SigValueEl, SVElement);
        }
    }
}
