/*
 * Creates an opaque-typed PdfObject only through FromSource, which registers it and returns what
 * AddIndirectObject gives back.
 */
namespace PdfSigning
{
  /// <summary>
  /// PDF Opaque object
  /// </summary>
  internal class OpaquePdfObject : PdfObject
  {
    public static OpaquePdfObject FromSource(PdfDocument a)
    {
      OpaquePdfObject b = new OpaquePdfObject(a);
      return (OpaquePdfObject)a.AddIndirectObject(b);
    }

    private OpaquePdfObject(PdfDocument a) : base(a, PdfObject.TypeOpaque)
    {
    }
  }
}
