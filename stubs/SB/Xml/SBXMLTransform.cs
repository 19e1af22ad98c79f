// Stand-in for the SBXMLTransform namespace that 001 imports: the transforms of a reference's chain.
using System.Security.Cryptography.Xml;
using System.Xml;
using static SBXMLDefs.__Global;

namespace SBXMLTransform;

public abstract class TElXMLTransform
{
    internal abstract string Algorithm { get; }

    /// <summary>Applies the transform to the referenced data; signatureId names the signature being made.</summary>
    internal abstract XmlDocument Transform(XmlDocument data, string signatureId);
}

/// <summary>Removes the signature that holds the reference from the referenced data.</summary>
public class TElXMLEnvelopedSignatureTransform : TElXMLTransform
{
    internal override string Algorithm => SignedXml.XmlDsigEnvelopedSignatureTransformUrl;

    internal override XmlDocument Transform(XmlDocument data, string signatureId)
    {
        var namespaces = new XmlNamespaceManager(data.NameTable);
        namespaces.AddNamespace(DSigPrefix, DSigNamespace);
        if (data.SelectSingleNode($"//{DSigPrefix}:Signature[@Id='{signatureId}']", namespaces) is XmlNode signature)
            signature.ParentNode.RemoveChild(signature);
        return data;
    }
}
