// Stand-in for iText.Kernel.XMP.Options.PropertyOptions, written for this project from its callers:
// the form of an XMP property value.
namespace iText.Kernel.XMP.Options;

/// <summary>
/// The options of a property value (array, struct, qualifiers). This stand-in holds simple text
/// values only, which take none of them.
/// </summary>
public class PropertyOptions
{
}
