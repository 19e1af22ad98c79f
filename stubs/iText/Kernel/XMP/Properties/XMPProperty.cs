// Stand-in for iText.Kernel.XMP.Properties.XMPProperty, written for this project from its callers:
// the value of one XMP property as read back.
using iText.Kernel.XMP.Options;

namespace iText.Kernel.XMP.Properties;

public interface XMPProperty
{
    string GetValue();

    PropertyOptions GetOptions();

    /// <summary>
    /// The xml:lang of the value, or null when it has none.
    /// </summary>
    string GetLanguage();
}
