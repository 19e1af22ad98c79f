/*
 * Plain data record for a signature field with no behaviour. Strings default to empty, numbers and
 * flags to zero or false, Placement to null and AuthMethod to FieldMatchAction.fmaUnknown.
 */
namespace PdfSigning {
  internal class SignatureFieldInfo {
    public string Title = "";

    public string Subject = "";

    public string Caption = "";

    public int PageNumber = 0;

    public string Author = "";

    public int FieldIndex = 0;

    public bool IsHidden = false;

    public bool IsReadOnly = false;

    public ConfigNode Placement = null;

    public double Left = 0d;

    public double Top = 0d;

    public double Right = 0d;

    public double Bottom = 0d;

    public string Keywords = "";

    /// <summary>
    /// Each list field starts as its own empty List per instance, so changes to one object's lists
    /// never reach another's.
    /// </summary>
    public System.Collections.Generic.IList<int> PageRefs = new System.Collections.Generic.List<int>();

    public int Flags = 0;

    public FieldMatchAction AuthMethod = FieldMatchAction.fmaUnknown;

    public bool IsRequired = false;

    public System.Collections.Generic.IList<string> Names = new System.Collections.Generic.List<string>();

    public System.Collections.Generic.IList<string> Values = new System.Collections.Generic.List<string>();

    public System.Collections.Generic.IList<string> Urls = new System.Collections.Generic.List<string>();

    public System.Collections.Generic.IList<string> Emails = new System.Collections.Generic.List<string>();

    public int Priority = 0;

    public string Notes = "";
  }
}
