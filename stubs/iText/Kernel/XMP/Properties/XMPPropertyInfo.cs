// Stand-in for iText.Kernel.XMP.Properties.XMPPropertyInfo, written for this project from its
// callers: an XMP property together with where it stands.
namespace iText.Kernel.XMP.Properties;

public interface XMPPropertyInfo : XMPProperty
{
    string GetNamespace();

    string GetPath();
}
