// Stand-in for the SBX509Ext namespace that 001 imports: the kinds of general name that a CRL
// distribution point gives its location in.
using Org.BouncyCastle.Asn1.X509;

namespace SBX509Ext;

public enum TSBGeneralName
{
    gnUnknown = -1,
    gnDirectoryName = GeneralName.DirectoryName,
    gnUniformResourceIdentifier = GeneralName.UniformResourceIdentifier
}
