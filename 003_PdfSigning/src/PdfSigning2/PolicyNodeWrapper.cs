using PdfSigning2;

namespace PdfSigning2 {
/// <summary>
/// A document object that is registered with its owning document on creation.
/// </summary>
internal class PolicyNodeWrapper : PdfObject   {
    /// <summary>
    /// Creates a new instance and registers it with the given document.
    /// </summary>
    /// <param name="name">The owning document.</param>
    /// <returns>The registered instance.</returns>
    public static PolicyNodeWrapper Create(PdfDocument name) { PolicyNodeWrapper rtn = new PolicyNodeWrapper(name); return (PolicyNodeWrapper) name.RegisterParsedObject(rtn); }
    /// <summary>
    /// Internal constructor
    /// </summary>
    /// <param name="name">The owning document.</param>
    private PolicyNodeWrapper(PdfDocument name) : base(name, 7) {
    }

}
}
