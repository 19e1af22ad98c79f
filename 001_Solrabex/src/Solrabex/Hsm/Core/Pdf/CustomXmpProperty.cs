/*
 * Holds one XMP property as a fixed namespace, path and value, returned through both the XMP
 * property-info and property interfaces; it keeps no language or options, so both of those getters
 * return null.
 */
using iText.Kernel.XMP.Options;
using iText.Kernel.XMP.Properties;

namespace Solrabex.Hsm.Core.Pdf
{
    public class CustomXmpProperty : XMPPropertyInfo, XMPProperty
    {
        private readonly string @namespace;
        private readonly string path;
        private readonly string value;

        public CustomXmpProperty(string @namespace, string path, string value)
        {
            this.@namespace = @namespace;
            this.path = path;
            this.value = value;
        }

        public string GetLanguage() => null;

        public string GetNamespace() => @namespace;

        public PropertyOptions GetOptions() => null;

        public string GetPath() => path;

        public string GetValue() => value;
    }
}
