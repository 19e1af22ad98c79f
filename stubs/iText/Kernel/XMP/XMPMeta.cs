// Stand-in for iText.Kernel.XMP.XMPMeta, written for this project from its callers: an XMP metadata
// packet holding simple properties by namespace and name.
using System.Globalization;
using iText.Kernel.XMP.Options;
using iText.Kernel.XMP.Properties;

namespace iText.Kernel.XMP;

/// <summary>
/// Made by XMPMetaFactory.Create or ParseFromBuffer; written out with XMPMetaFactory.SerializeToBuffer.
/// </summary>
public class XMPMeta
{
    private readonly OrderedDictionary<(string Namespace, string Name), string> properties = new();

    /// <summary>
    /// Sets (or replaces) a simple property; the value is stored as its invariant-culture text.
    /// </summary>
    public void SetProperty(string schemaNS, string propName, object propValue)
    {
        properties[(schemaNS, propName)] = Convert.ToString(propValue, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The property, or null when it isn't set.
    /// </summary>
    public XMPProperty GetProperty(string schemaNS, string propName) =>
        properties.TryGetValue((schemaNS, propName), out var value) ? new Property(schemaNS, propName, value) : null;

    internal IEnumerable<XMPPropertyInfo> Properties() =>
        properties.Select(p => new Property(p.Key.Namespace, p.Key.Name, p.Value));

    private sealed class Property(string schemaNS, string path, string value) : XMPPropertyInfo
    {
        public string GetNamespace() => schemaNS;

        public string GetPath() => path;

        public string GetValue() => value;

        public PropertyOptions GetOptions() => new();

        public string GetLanguage() => null;
    }
}
