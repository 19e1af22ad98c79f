// Stand-in for the SBXMLSig namespace that 001 imports: the XML signer and the ds:Signature it writes.
using System.Xml;
using SBPublicKeyCrypto;
using SBRSA;
using SBXMLAdESIntf;
using SBXMLCore;
using SBXMLSec;
using static SBXMLDefs.__Global;

namespace SBXMLSig;

/// <summary>Asks the handler to sign Hash remotely and to hand the signature back in SignedHash.</summary>
public delegate void TSBXMLRemoteSignEvent(object Sender, byte[] Hash, ref byte[] SignedHash);

/// <summary>
/// Makes a ds:Signature over its References. The steps: UpdateReferencesDigest, GenerateSignature
/// (the structure), InternalSaveSignature (written into the document with an empty SignatureValue),
/// the SignatureValue over the canonical SignedInfo (a derived class's work), InternalTimestamp.
/// </summary>
public class TElXMLSigner : IDisposable
{
    protected TElXMLSignature FSignature;
    /// <summary>Prefixes kept in by exclusive canonicalization of SignedInfo.</summary>
    protected string FInclNSPrefixList;
    /// <summary>The canonical SignedInfo that was signed.</summary>
    protected byte[] FSignedInfo;
    /// <summary>The key of the signing certificate, used when no remote handler signs.</summary>
    protected TElPublicKeyMaterial FKeyMaterial;
    protected short FSignatureMethod = SignatureMethodRsaSha512;
    protected int FSignatureType = SignatureTypeEnveloped;
    protected TSBXMLRemoteSignEvent FOnRemoteSign;
    /// <summary>.NET serves every algorithm, so no crypto provider manager is chosen; it stays null.</summary>
    protected object FCryptoProviderManager;

    private short FCanonicalizationMethod = CanonicalizationC14N;
    private readonly string FSignatureId = "Signature-" + Guid.NewGuid().ToString("N");

    public short SignatureMethod
    {
        get => FSignatureMethod;
        set => FSignatureMethod = value;
    }

    /// <summary>The canonicalization of SignedInfo (numbers in SBXMLDefs).</summary>
    public short CanonicalizationMethod
    {
        get => FCanonicalizationMethod;
        set => FCanonicalizationMethod = value;
    }

    public List<TElXMLReference> References { get; } = new List<TElXMLReference>();

    public TElXMLKeyInfoX509Data KeyData { get; set; }

    /// <summary>Adds the XAdES properties; its Generate must have run before GenerateSignature.</summary>
    public TElXAdESSigner XAdESProcessor { get; set; }

    public object Tag { get; set; }

    public TElXMLSignature Signature => FSignature;

    public event TSBXMLRemoteSignEvent OnRemoteSign
    {
        add { FOnRemoteSign += value; }
        remove { FOnRemoteSign -= value; }
    }

    /// <summary>Digests every reference as its data stands now.</summary>
    public void UpdateReferencesDigest()
    {
        foreach (TElXMLReference reference in References)
            reference.UpdateDigest(FSignatureId);
    }

    /// <summary>
    /// Builds the signature: SignedInfo with the references (and the XAdES SignedProperties
    /// reference), an empty SignatureValue, the key information and the XAdES object.
    /// </summary>
    public void GenerateSignature()
    {
        var references = new List<TElXMLReference>(References);
        if (XAdESProcessor?.SignedPropertiesReference is { } signedProperties)
            references.Add(signedProperties);
        FKeyMaterial?.Dispose();
        FKeyMaterial = TElRSAKeyMaterial.FromCertificate(KeyData?.Certificate);
        FSignature = new TElXMLSignature(FSignatureId, new TElXMLSignedInfo(FCanonicalizationMethod, FSignatureMethod, references),
            KeyData, XAdESProcessor);
    }

    protected TElXMLCustomFormatter CreateFormatter()
    {
        return new TElXMLCustomFormatter();
    }

    /// <summary>
    /// Writes the whole ds:Signature, SignatureValue still empty, as the last child of Node
    /// (enveloped), digests the references into it, and leaves Node on the Signature element.
    /// </summary>
    protected void InternalSaveSignature(ref TElXMLDOMNode Node, TElXMLCustomFormatter Formatter)
    {
        if (FSignature == null)
            throw new EElXMLSecurityError(EElXMLSecurityError.InternalError, "The signature has not been generated.");
        if (FSignatureType != SignatureTypeEnveloped || Node is not TElXMLDOMElement parent)
            throw new EElXMLSecurityError(EElXMLSecurityError.UnsupportedMethod, "Only an enveloped signature inside an element can be saved.");

        Formatter?.Push(parent);
        TElXMLDOMElement signature = FSignature.SaveToXML(parent.OwnerDocument, Formatter);
        Formatter?.Clear();
        parent.Node.AppendChild(signature.Node);
        // The SignedProperties are digested where they stand, with the namespaces in scope there.
        XAdESProcessor?.SignedPropertiesReference?.UpdateDigest(FSignatureId);
        Node = signature;
    }

    /// <summary>Adds what the XAdES processor still owes once the SignatureValue is in place.</summary>
    protected void InternalTimestamp(TElXMLCustomFormatter Formatter)
    {
        TElXMLDOMElement signatureValue = FSignature?.SignatureValue.XMLElement;
        if (XAdESProcessor == null || signatureValue == null)
            return;
        Formatter?.Push(FSignature.XMLElement);
        XAdESProcessor.Timestamp(signatureValue.Element, Formatter?.DSigPrefix ?? DSigPrefix);
        Formatter?.Clear();
    }

    public void Dispose()
    {
        FKeyMaterial?.Dispose();
        FKeyMaterial = null;
    }
}

public class TElXMLSignature : TElXMLCustomElement
{
    private readonly string FId;
    private readonly TElXMLKeyInfoX509Data FKeyData;
    private readonly TElXAdESSigner FXAdES;

    internal TElXMLSignature(string id, TElXMLSignedInfo signedInfo, TElXMLKeyInfoX509Data keyData, TElXAdESSigner xades)
    {
        FId = id;
        SignedInfo = signedInfo;
        FKeyData = keyData;
        FXAdES = xades;
    }

    public TElXMLSignedInfo SignedInfo { get; }

    public TElXMLSignatureValue SignatureValue { get; } = new TElXMLSignatureValue();

    internal override XmlElement Write(XmlDocument document, string prefix)
    {
        XmlElement signature = NewElement(document, prefix, "Signature");
        // Declared on the element itself, so that the DOM canonicalizes as its saved form will.
        signature.SetAttribute("xmlns:" + prefix, DSigNamespace);
        signature.SetAttribute("Id", FId);
        signature.AppendChild(SignedInfo.Save(document, prefix));
        signature.AppendChild(SignatureValue.Save(document, prefix));
        if (FKeyData != null)
        {
            XmlElement keyInfo = NewElement(document, prefix, "KeyInfo");
            FKeyData.Write(keyInfo, prefix);
            signature.AppendChild(keyInfo);
        }
        if (FXAdES?.SignedPropertiesReference != null)
            signature.AppendChild(FXAdES.Write(document, prefix, FId));
        return signature;
    }
}

public class TElXMLSignedInfo : TElXMLCustomElement
{
    private readonly short FCanonicalizationMethod;
    private readonly short FSignatureMethod;

    internal TElXMLSignedInfo(short canonicalizationMethod, short signatureMethod, List<TElXMLReference> references)
    {
        FCanonicalizationMethod = canonicalizationMethod;
        FSignatureMethod = signatureMethod;
        References = references;
    }

    internal List<TElXMLReference> References { get; }

    internal override XmlElement Write(XmlDocument document, string prefix)
    {
        XmlElement signedInfo = NewElement(document, prefix, "SignedInfo");
        signedInfo.AppendChild(NewElement(document, prefix, "CanonicalizationMethod", "Algorithm", CanonicalizationUri(FCanonicalizationMethod)));
        signedInfo.AppendChild(NewElement(document, prefix, "SignatureMethod", "Algorithm", SignatureMethodEntry(FSignatureMethod).Uri));
        foreach (TElXMLReference reference in References)
            signedInfo.AppendChild(reference.Save(document, prefix));
        return signedInfo;
    }
}

public class TElXMLSignatureValue : TElXMLCustomElement
{
    public byte[] Value { get; set; }

    internal override XmlElement Write(XmlDocument document, string prefix)
    {
        return NewElement(document, prefix, "SignatureValue", Value == null ? "" : Convert.ToBase64String(Value));
    }
}
