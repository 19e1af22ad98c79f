/*
 * Edits an already loaded PDF. It copies a pending source page into the page tree, removes pages,
 * and rewrites text in the parsed content streams. It also draws text, images and raw operators at
 * the cursor, switches stream compression, and reads or writes XMP metadata through a path syntax.
 * Text and drawing work on contentProcessor, whose contentStreams list gets one PageContentBuilder
 * per page through OnPageAdded and is indexed by the cursor's layer. Page copying is a recursive
 * deep copy across CopyPage, CopyReference, CopyDictionary and CopyArray, which share two mapping
 * tables so each source object is copied once and reference cycles end. Modifying calls set
 * isSigned, which IsSignatureRequired reports, and OnBeforeSave turns resource-map items that have
 * no source into drawing operators.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using System.Globalization;

namespace PdfSigning2
{

  internal class PdfDocumentEditor : PageEditor, IAnnotationSink
  {
    //Private members saved from the constructor for internal use.
    private IReplaceTextEvents events = null;

    /// <summary>
    /// Running counter passed as the second argument of each FireReplaceText call made by
    /// RedactAnnotations. ReplaceText and ReplaceTextAt reset it to 0, so numbering restarts with
    /// each replace request.
    /// </summary>
    public int ReplaceCount;

    //Constants
    public const int AlignLeft = 0;
    public const int AlignCenter = 1;
    public const int AlignRight = 2;
    /// <summary>
    /// In ComputeTransform, VAlignBottom subtracts the full height, so the box spans from y minus
    /// height up to y. VAlignTop is not matched by any case, so y is left as given.
    /// </summary>
    public const int VAlignBottom = 0;
    public const int VAlignMiddle = 1;
    public const int VAlignTop = 2;

    /// <summary>
    /// Geometry of the page chosen by SelectPage. It is null before the first selection and after a
    /// failed one.
    /// </summary>
    private PageGeometry currentPage = null;

    /// <summary>
    /// Source page for InsertPageAt. While it is null, InsertPageAt inserts a blank page instead of
    /// a copy.
    /// </summary>
    private PageGeometry pendingPage = null;
    private PageContentProcessor contentProcessor;
    /// <summary>
    /// Source-to-target object maps for page copying, each entry keyed by page label plus source
    /// object number and generation. copyMappings is cleared at the start of every copying
    /// InsertPageAt call. byRefMappings is cleared only by ResetDefaults and LoadSignatures, so
    /// objects copied by reference stay shared across later copies of pages with the same label.
    /// </summary>
    private List<SpanInfo> byRefMappings = new List<SpanInfo>();
    private List<SpanInfo> copyMappings = new List<SpanInfo>();
    private int horizontalAlignment = 0;
    private int verticalAlignment = 0;
    /// <summary>
    /// Six values a, b, c, d, e, f written by ComputeTransform and read right after it by the
    /// drawing methods. It is null until the first computation.
    /// </summary>
    private double[] transformMatrix = null;
    /// <summary>
    /// Raw user text for scale, rotation and skew. It is parsed only inside ComputeTransform, so an
    /// unparsable value falls back to the default there and is never rejected when set.
    /// </summary>
    private string scaleXText = "";
    private string scaleYText = "";
    private string rotationText = "";
    private string skewXText = "";
    private string skewYText = "";

    public PdfDocumentEditor(object a, object b) : base(a, b)
    {
      // contentProcessor must exist before ResetDefaults runs, because ResetDefaults writes
      // contentProcessor.forceSpacing.
      contentProcessor = new PageContentProcessor(this);
      AttachDocument(contentProcessor);
      if (a is IReplaceTextEvents)
        events = (IReplaceTextEvents)a;
      ResetDefaults();
      contentProcessor.GetResourceMap().SetOwner(this);
    }

    //Methods

    protected internal override void ResetDefaults()
    {
      // Returns the editor to defaults. copyMappings is left alone because InsertPageAt clears it
      // per copy. enforcePdfA is switched on here, which affects CIDSet and Group skipping, stream
      // padding and output intents elsewhere.
      base.ResetDefaults();
      currentPage = null;
      pendingPage = null;
      byRefMappings.Clear();
      scaleXText = "";
      scaleYText = "";
      rotationText = "";
      skewXText = "";
      skewYText = "";
      transformMatrix = null;
      enforcePdfA = true;
      contentProcessor.forceSpacing = true;
      pageCopyByRefElements = "Resources";
    }

    /// <summary>
    /// Handles only the PageCopyByRefElements option and passes every other option to the base
    /// class. A query returns the stored list. A set stores the value as given and returns an empty
    /// string.
    /// </summary>
    protected internal override string ProcessOption(SettingsReader a)
    {
      if (!a.IsNamed("PageCopyByRefElements"))
        return base.ProcessOption(a);
      if (a.IsQuery())
        return pageCopyByRefElements;
      pageCopyByRefElements = a.GetValue();
      return "";
    }

    /// <summary>
    /// A page index of -2 keeps the cursor's current layer. Any other index that differs from the
    /// current layer moves there with GoToPage before the position is set.
    /// </summary>
    public void ReplacePageContent(int a, String b, String c)
    {
      if (a != -2 && (a != Cursor.GetLayer()))
        GoToPage(a);
      SetCursorPosition(b, c);
    }


    /// <summary>
    /// Comma- or semicolon-separated key names read by IsCopyByReference. ResetDefaults restores it
    /// to "Resources".
    /// </summary>
    private string pageCopyByRefElements = "Resources";      //Keep "PageCopyByRefElements" value in case of a new request.

    /// <summary>
    /// Concatenates the text of every page's content builder in list order, with no separator
    /// between pages.
    /// </summary>
    public String GetContentStream()
    {
      StringBuilder a = new StringBuilder();
      foreach(PageContentBuilder c in contentProcessor.contentStreams)
        a.Append(c.GetText());
      return a.ToString();
    }

    public String GetEntryContent(int a)
    {
      return contentProcessor.contentStreams[a].GetText();
    }

    /// <summary>
    /// Applies the replacement to every page stream and returns the total count. isSigned is set
    /// only when at least one replacement happened, so a search that matches nothing leaves the
    /// document unmodified.
    /// </summary>
    public int ReplaceText(string a, string b)
    {
      int c = 0;
      ReplaceCount = 0;
      foreach(PageContentBuilder e in contentProcessor.contentStreams)
        c += e.ReplaceText(a, b);
      if (c > 0)
        isSigned = true;
      return c;
    }


    /// <summary>
    /// Same as ReplaceText but limited to the stream at index a. An index outside contentStreams
    /// throws from the list indexer.
    /// </summary>
    public int ReplaceTextAt(int a, string b, string c)
    {
      ReplaceCount = 0;
      int d = contentProcessor.contentStreams[a].ReplaceText(b, c);
      if (d > 0)
        isSigned = true;
      return d;
    }

    public PageGeometry GetCurrentPage()
    {
      return currentPage;
    }

    public PageGeometry GetPendingPage()
    {
      return pendingPage;
    }

    public void SetPendingPage(PageGeometry a)
    {
      pendingPage = a;
    }

    public void SelectPage(int a)
    {
      // Cleared before the bounds check, so a failed selection leaves no stale page behind.
      currentPage = null;
      if (a < 0 || a >= document.GetAttachmentCount())
        throw new EngineException(1203, "Page index is out of bounds.");
      currentPage = new PageGeometry(document.Pages[a].Dictionary, contentProcessor.resourceId);
      currentPage.LoadGeometry();
    }

    /// <summary>
    /// Copies pendingPage into the page tree. An index outside 0 to count minus 1 appends after the
    /// last page. Any other index inserts before the page currently at that index. Both branches
    /// map the source page's GetParentNode reference to the target page's one before copying, so a
    /// Parent entry in the copy resolves to the destination tree instead of dragging in the source
    /// tree.
    /// </summary>
    public void InsertPageAt(int a)
    {
      if (pendingPage == null)
      {
        InsertBlankPage(a);
        return;
      }
      // Each insert starts a fresh copy map, so the same source object copied by a second insert
      // is duplicated again unless it was copied by reference.
      copyMappings.Clear();
      if (a < 0 || a >= document.GetAttachmentCount())
      {
        PdfArray c = GetKidsArray(document.Pages[document.GetAttachmentCount() - 1].Dictionary);
        if (c != null)
        {
          PdfReference b = GetParentNode(pendingPage.PageDictionary);
          PdfReference d = GetParentNode(document.Pages[document.GetAttachmentCount() - 1].Dictionary);
          AddMapping(pendingPage.PageLabel, b, d, false);
          PdfReference e = CopyPage(pendingPage);
          c.Add(e);
          c.SetFormatted(true);
          // The node returned by GetParentNode for the target page has its indirect object's ref
          // count increased after its kids array changes. UpdatePageCounts then applies +1 for the
          // new page.
          d.ResolveTarget().IncrementRefCount();
          UpdatePageCounts((PdfDictionary)e.GetResolvedValue(), 1);
          AddPageEntry((PdfDictionary)e.GetResolvedValue(), a);
        }
        else
          throw new EngineException(1209, "Invalid PDF structure.");
      }
      else
      {
        PdfArray b = GetKidsArray(document.Pages[a].Dictionary);
        if (b != null)
        {
          PdfReference c = GetParentNode(pendingPage.PageDictionary);
          PdfReference d = GetParentNode(document.Pages[a].Dictionary);
          AddMapping(pendingPage.PageLabel, c, d, false);
          PdfReference e = CopyPage(pendingPage);
          // Finds the target page's position inside its parent's kids array. If it is not found, f
          // stays 0 and the copy goes first in that array.
          int f = 0;
          for (int g = 0; g < b.GetCount(); g++)
          {
            if (b.GetResolved(g, true) == document.Pages[a].Dictionary)
            {
              f = g;
              break;
            }
          }
          b.Insert(e, f);
          b.SetFormatted(true);
          d.ResolveTarget().IncrementRefCount();
          UpdatePageCounts((PdfDictionary)e.GetResolvedValue(), 1);
          AddPageEntry((PdfDictionary)e.GetResolvedValue(), a);
        }
        else
          throw new EngineException(1209, "Invalid PDF structure.");
      }
      // Reached only when a kids array was found. Both failure branches throw before the document
      // is flagged.
      isSigned = true;
    }

    public void AppendPage()
    {
      InsertPageAt(-1);
    }

    /// <summary>
    /// Removes up to b pages starting at a, working from the highest index down so earlier indices
    /// do not shift. Example: a=2, b=3 with 4 pages gives min(5,4)-1 = 3, so pages 3 then 2 are
    /// removed. If the range would empty the document, RemovePage throws once one page is left.
    /// </summary>
    public void RemovePageRange(int a, int b)
    {
      if (a < 0 || a >= document.GetAttachmentCount())
        throw new EngineException(1203, "Page index is out of bounds.");
      for (int c = PdfHelper.MinInt(a + b, document.GetAttachmentCount()) - 1; c >= a; c--)
        RemovePage(c);
    }

    public void RemovePage(int a)
    {
      // Checked before the index, so a one-page document reports this error even for an invalid
      // index.
      if (document.GetAttachmentCount() == 1)
        throw new EngineException(1210, "Cannot remove last page.");
      if (a < 0 || a >= document.GetAttachmentCount())
        throw new EngineException(1203, "Page index is out of bounds.");
      PdfDictionary d = document.Pages[a].Dictionary;
      PdfReference c = PdfHelper.FindPageNode(d);
      bool e = false;
      // Looks for another page entry whose FindPageNode reference has the same object number and
      // generation. If one exists, only the kids entry and counts change, and the shared page's
      // contents, node and Pages list entry stay in place.
      for (int f = 0; f < document.GetAttachmentCount(); f++)
      {
        if (f != a)
        {
          PdfReference g = PdfHelper.FindPageNode(document.Pages[f].Dictionary);
          if (g.GetObjectNumber() == c.GetObjectNumber() && g.GetGeneration() == c.GetGeneration())
          {
            e = true;
            break;
          }
        }
      }
      PdfArray h = GetKidsArray(d);
      if (h != null)
      {
        RemoveFromKids(h, d);
        UpdatePageCounts(d, -1);
      }
      else
        throw new EngineException(1209, "Invalid PDF structure.");
      if (!e)
      {
        // When the contents are a reference, its indirect object's ref count is cleared along with
        // the page node's own, then the page leaves document.Pages.
        PdfObject i = d.ResolveValue("Contents", false);
        if (i is PdfReference)
        {
          PdfIndirectObject i1 = ((PdfReference)i).ResolveTarget();
          if (i1 != null)
            i1.ClearRefCount();
        }
        PdfIndirectObject j = c.ResolveTarget();
        if (j != null)
          j.ClearRefCount();
        document.Pages.RemoveAt(a);
      }
      isSigned = true;
    }

    /// <summary>
    /// Splits the option on commas after turning semicolons into commas, then compares each part
    /// with StringHelper.AreEqual. Example: "Resources;Font" yields ["Resources", "Font"], so both
    /// keys copy by reference.
    /// </summary>
    private bool IsCopyByReference(string a)
    {
      string[] d = StringHelper.Split(pageCopyByRefElements.Replace(";", ","), ",");
      for (int e = 0; e < d.Length; e++)
      {
        if (StringHelper.AreEqual(d[e], a))
          return true;
      }
      return false;
    }

    /// <summary>
    /// Removes only the first kid that resolves to the given dictionary. If the page's Parent entry
    /// passes the IsType check, that reference's target has its ref count increased. The loop stops
    /// after the first match either way.
    /// </summary>
    private void RemoveFromKids(PdfArray a, PdfDictionary b)
    {
      for (int c = 0; c < a.GetCount(); c++)
      {
        if (a.GetResolved(c, true) == b)
        {
          a.RemoveAt(c);
          a.SetFormatted(true);
          PdfObject d = b.ResolveValue("Parent", false);
          if (!PdfObject.IsType(d, 12))
            break;
          ((PdfReference)d).ResolveTarget().IncrementRefCount();
          break;
        }
      }
    }

    /// <summary>
    /// Builds a new page dictionary bound to a new reference before anything is copied. The source
    /// page's own FindPageNode reference is mapped to the new reference, so a back-reference to the
    /// source page inside copied objects (found through FindMapping) resolves to the new page. The
    /// loop covers the page's own keys, then the four inheritable keys if the page lacks them.
    /// </summary>
    private PdfReference CopyPage(PageGeometry a)
    {
      PdfDictionary c = PdfDictionary.Create(document.Document);
      PdfReference d = PdfReference.Create(document.Document);
      PdfHelper.WriteElementReference(document, c, d);
      AddMapping(pendingPage.PageLabel, PdfHelper.FindPageNode(a.PageDictionary), d, false);
      string[] inheritedKeys = { "Resources", "MediaBox", "CropBox", "Rotate" };
      int keyCount = a.PageDictionary.GetCount();
      for (int g = 0; g < keyCount + inheritedKeys.Length; g++)
      {
        // After the page's own keys, the inheritable ones it lacks are taken from its parents.
        string h = g < keyCount ? a.PageDictionary.GetKeyAt(g) : inheritedKeys[g - keyCount];
        // An inheritable key the page already holds was handled during the first pass, so it is
        // not written twice.
        if (g >= keyCount && a.PageDictionary.ContainsKey(h))
          continue;
        // With PDF/A level 1 enforced, the Group entry is dropped from the copy.
        if (enforcePdfA && pdfALevel == 1 && StringHelper.AreEqual(h, "Group"))
          continue;
        PdfObject e = null;
        // These four keys go through FindInheritedAttribute rather than being read by position. If
        // an inheritable key is found nowhere in the parent chain, the second pass skips it
        // instead of writing a null value.
        if (StringHelper.AreEqual(h, "Resources") || StringHelper.AreEqual(h, "MediaBox") || StringHelper.AreEqual(h, "CropBox") || StringHelper.AreEqual(h, "Rotate"))
          e = PdfHelper.FindInheritedAttribute(a.PageDictionary, h, false);
        else
          e = a.PageDictionary.GetObjectAt(g);
        if (e == null && g >= keyCount)
          continue;
        bool f = IsCopyByReference(h);
        if (e is PdfReference)
        {
          // Annots references and arrays are copied with the form-field flag set. CopyArray then
          // registers each copied annotation reference in the catalog's AcroForm Fields through
          // AddFormField.
          PdfReference c1 = CopyReference(a.PageLabel, (PdfReference)e, f, StringHelper.AreEqual(h, "Annots"));
          c.SetValue(h, c1);
        }
        else if (e is PdfDictionary)
        {
          PdfDictionary d1 = PdfDictionary.Create(document.Document);
          CopyDictionary(a.PageLabel, (PdfDictionary)e, d1, f);
          c.SetValue(h, d1);
        }
        else if (e is PdfArray)
        {
          PdfArray e1 = PdfArray.Create(document.Document);
          CopyArray(a.PageLabel, (PdfArray)e, e1, f, StringHelper.AreEqual(h, "Annots"));
          c.SetValue(h, e1);
        }
        else
        {
          PdfObject f1 = CopyValue(document.Document, e);
          c.SetValue(h, f1);
        }
      }
      // The page dictionary is returned through its reference, which InsertPageAt adds to the kids
      // array.
      c.SetAutoRebuild(true);
      return d;
    }

    /// <summary>
    /// Returns the existing target reference when FindMapping knows the source. Otherwise it
    /// creates the target, binds it with WriteElementReference, and records the mapping before
    /// copying the contents. Recording first is what stops infinite recursion when the object
    /// refers back to itself through a chain of references.
    /// </summary>
    private PdfReference CopyReference(string a, PdfReference b, bool c, bool d)
    {
      PdfReference e = FindMapping(a, b, c);
      if (e == null)
      {
        PdfObject f = b.GetResolvedValue();
        e = PdfReference.Create(document.Document);
        if (f is PdfArray)
        {
          PdfArray g = PdfArray.Create(document.Document);
          PdfHelper.WriteElementReference(document, g, e);
          AddMapping(a, b, e, c);
          CopyArray(a, (PdfArray)f, g, c, d);
        }
        else if (f is PdfDictionary)
        {
          PdfDictionary g = PdfDictionary.Create(document.Document);
          PdfHelper.WriteElementReference(document, g, e);
          AddMapping(a, b, e, c);
          CopyDictionary(a, (PdfDictionary)f, g, c);
        }
        else if (f is PdfStream)
        {
          PdfStream g = PdfStream.Create(document.Document);
          // With PDF/A enforced, a copied stream gets end padding. If its decoded data contains a
          // color operator, a GTS_PDFA1 output intent is added to the document.
          if (enforcePdfA)
            g.SetEndPadding(PdfConstants.StreamEndPadding);
          PdfHelper.WriteElementReference(document, g, e);
          AddMapping(a, b, e, c);
          PdfDictionary h = PdfDictionary.Create(document.Document);
          CopyDictionary(a, ((PdfStream)f).GetDictionary(), h, c);
          if (enforcePdfA && HasColorOperator(((PdfStream)f).GetDecodedData()))
            AddOutputIntent("GTS_PDFA1", document);
          g.SetDictionary(h);
          // The stream body comes from ExtractData, not GetDecodedData, while the dictionary
          // (including any Filter key) is copied as is.
          g.SetData(((PdfStream)f).ExtractData());
        }
        else
        {
          PdfObject g = CopyValue(document.Document, f);
          PdfHelper.WriteElementReference(document, g, e);
          AddMapping(a, b, e, c);
        }
      }
      return e;
    }

    /// <summary>
    /// Creates a new object of the same kind in document a and copies the value over. Names, reals,
    /// strings, booleans, comments and nulls are handled. Any other kind, such as a number type not
    /// listed, returns null, and the caller stores that null.
    /// </summary>
    private PdfObject CopyValue(PdfDocument a, PdfObject b)
    {
      PdfObject c = null;
      if (b is PdfName)
      {
        c = PdfName.Create(a);
        ((PdfName)c).SetName(((PdfName)b).GetName());
      }
      else if (b is PdfReal)
      {
        c = PdfReal.Create(a);
        ((PdfReal)c).SetDouble(((PdfReal)b).GetDouble());
      }
      else if (b is PdfString)
      {
        c = PdfString.Create(a);
        ((PdfString)c).SetValue(((PdfString)b).DecodeString());
      }
      else if (b is PdfBoolean)
      {
        c = PdfBoolean.Create(a);
        ((PdfBoolean)c).SetValue(((PdfBoolean)b).IsTrue());
      }
      else if (b is PdfComment)
      {
        c = PdfComment.Create(a);
        TextBuilder e = new TextBuilder();
        ((PdfComment)b).ReadCommentText(e);
        ((PdfComment)c).SetComment(e.GetText());
      }
      else if (b is PdfNull)
        c = PdfNull.Create(a);
      return c;
    }

    private void CopyDictionary(string a, PdfDictionary b, PdfDictionary c, bool d)
    {
      string h = b.GetStringValue("Type", "", false);
      for (int g = 0; g < b.GetCount(); g++)
      {
        string f = b.GetKeyAt(g);
        // With PDF/A at a level other than 1, a FontDescriptor's CIDSet entry is dropped from the
        // copy.
        if (StringHelper.AreEqual(h, "FontDescriptor") && enforcePdfA && pdfALevel != 1 && StringHelper.AreEqual(f, "CIDSet"))
          continue;
        PdfObject e = b.GetObjectAt(g);
        if (e is PdfReference)
        {
          // The by-reference flag is inherited downward: once a key such as Resources copies by
          // reference, everything beneath it does as well.
          PdfReference i = CopyReference(a, (PdfReference)e, d || IsCopyByReference(f), false);
          c.SetValue(f, i);
        }
        else if (e is PdfDictionary)
        {
          PdfDictionary i = PdfDictionary.Create(document.Document);
          CopyDictionary(a, (PdfDictionary)e, i, d || IsCopyByReference(f));
          c.SetValue(f, i);
        }
        else if (e is PdfArray)
        {
          PdfArray i = PdfArray.Create(document.Document);
          CopyArray(a, (PdfArray)e, i, d || IsCopyByReference(f), false);
          c.SetValue(f, i);
        }
        else
        {
          PdfObject i = CopyValue(document.Document, e);
          c.SetValue(f, i);
        }
      }
      c.SetAutoRebuild(true);
    }

    /// <summary>
    /// Parameter e is honoured only at this level. Nested arrays and dictionaries are copied with
    /// it off, so only direct references in an Annots array become form fields.
    /// </summary>
    private void CopyArray(string a, PdfArray b, PdfArray c, bool d, bool e)
    {
      for (int f = 0; f < b.GetCount(); f++)
      {
        PdfObject g = b.Get(f);
        if (g is PdfReference)
        {
          PdfReference h = CopyReference(a, (PdfReference)g, d, false);
          c.Add(h);
          if (e)
            AddFormField(h);
        }
        else if (g is PdfDictionary)
        {
          PdfDictionary h = PdfDictionary.Create(document.Document);
          CopyDictionary(a, (PdfDictionary)g, h, d);
          c.Add(h);
        }
        else if (g is PdfArray)
        {
          PdfArray h = PdfArray.Create(document.Document);
          CopyArray(a, (PdfArray)g, h, d, false);
          c.Add(h);
        }
        else
        {
          PdfObject g1 = CopyValue(document.Document, g);
          c.Add(g1);
        }
      }
      c.SetFormatted(true);
    }

    /// <summary>
    /// Creates AcroForm with a default appearance string and an empty Fields array if either is
    /// missing. A field with a non-empty T name that clashes with an existing top-level field gets
    /// the first free numeric suffix. Example: with "Name" and "Name1" present, attempt 0 and 1
    /// clash, attempt 2 is free, so T becomes "Name2".
    /// </summary>
    private void AddFormField(PdfReference a)
    {
      PdfDictionary b = document.GetCatalog();
      PdfDictionary c = b.GetDictionary("AcroForm", false);
      if (c == null)
      {
        c = PdfDictionary.Create(b.GetDocument());
        c.SetStringBytes("DA", "/Helv 0 Tf 0 g", false);
        b.AddEntry("AcroForm", c);
      }
      PdfArray d = c.GetArray("Fields", false);
      if (d == null)
      {
        d = PdfArray.Create(c.GetDocument());
        c.AddEntry("Fields", d);
      }
      PdfObject e = a.GetResolvedValue();
      if (e is PdfDictionary)
      {
        PdfDictionary f1 = (PdfDictionary)e;
        string g = GetTextValue(f1, "T");
        if (g.Length > 0)
        {
          // Only top-level Fields entries that resolve to dictionaries are checked for clashing
          // names, and the comparison is ordinal.
          List<string> h = new List<string>();
          for (int f2 = 0; f2 < d.GetCount(); f2++)
          {
            PdfObject f3 = d.GetResolved(f2, true);
            if (f3 is PdfDictionary)
              h.Add(GetTextValue((PdfDictionary)f3, "T"));
          }
          int i = -1;
          bool f4;
          do
          {
            i++;
            f4 = false;
            string j = g;
            if (i > 0)
              j += PdfHelper.IntToString(i);
            for (int f5 = 0; f5 < h.Count; f5++)
            {
              if (h[f5].Equals(j))
              {
                f4 = true;
                break;
              }
            }
          }
          while (f4);
          if (i > 0)
            f1.SetStringBytes("T", g + PdfHelper.IntToString(i), true);
        }
      }
      // The field is appended whether or not it had a name or needed renaming.
      d.Add(a);
      d.SetFormatted(true);
      c.SetAutoRebuild(true);
    }

    /// <summary>
    /// Reads the raw bytes of key b and converts them with ReadTextString. A missing key gives
    /// whatever ReadTextString returns for an empty buffer.
    /// </summary>
    private string GetTextValue(PdfDictionary a, string b)
    {
      ByteBuffer buffer = new ByteBuffer();
      a.GetBytesInto(b, false, buffer);
      return PdfHelper.ReadTextString(buffer.ToArray());
    }

    /// <summary>
    /// Looks in copyMappings first. A hit there with the by-reference flag also records the entry
    /// in byRefMappings, so it outlives the next clear of copyMappings. byRefMappings is consulted
    /// only when copyMappings has no match. The stored target number and generation are turned back
    /// into a reference through the object table.
    /// </summary>
    private PdfReference FindMapping(string a, PdfReference b, bool c)
    {
      for (int d = 0; d < copyMappings.Count; d++)
      {
        if (copyMappings[d].Text.Equals(a) && copyMappings[d].Index == b.GetObjectNumber() && copyMappings[d].Length == b.GetGeneration())
        {
          if (c)
          {
            SpanInfo h = new SpanInfo();
            h.Text = copyMappings[d].Text;
            h.Index = copyMappings[d].Index;
            h.Length = copyMappings[d].Length;
            h.Offset = copyMappings[d].Offset;
            h.Level = copyMappings[d].Level;
            byRefMappings.Add(h);
          }
          return document.Document.ObjectTable.FindReference(copyMappings[d].Offset, copyMappings[d].Level);
        }
      }
      for (int e = 0; e < byRefMappings.Count; e++)
      {
        if (byRefMappings[e].Text.Equals(a) && byRefMappings[e].Index == b.GetObjectNumber() && byRefMappings[e].Length == b.GetGeneration())
          return document.Document.ObjectTable.FindReference(byRefMappings[e].Offset, byRefMappings[e].Level);
      }
      return null;
    }

    /// <summary>
    /// Reuses SpanInfo fields as a mapping record. Text holds the page label, Index and Length hold
    /// the source object number and generation, and Offset and Level hold the target's. Flag d
    /// picks the by-reference table.
    /// </summary>
    private void AddMapping(string a, PdfReference b, PdfReference c, bool d)
    {
      SpanInfo e = new SpanInfo();
      e.Text = a;
      e.Index = b.GetObjectNumber();
      e.Length = b.GetGeneration();
      e.Offset = c.GetObjectNumber();
      e.Level = c.GetGeneration();
      if (d)
        byRefMappings.Add(e);
      else
        copyMappings.Add(e);
    }

    /// <summary>
    /// Reports the flag, also setting it when OnBeforeSave would change content. That happens when
    /// an image in xObjects no longer has a resource-map item pointing to it as its source, or when
    /// a resource-map item has no source and is still to be drawn.
    /// </summary>
    protected internal override bool IsSignatureRequired()
    {
      if (!isSigned)
      {
        for (int b = contentProcessor.xObjects.Count - 1; b >= 0; b--)
        {
          PdfImage a = contentProcessor.xObjects[b];
          int c = 0;
          for (; c < contentProcessor.GetResourceMap().ItemCount(); c++)
          {
            if (contentProcessor.GetResourceMap().GetItemAt(c).GetSource() == a)
              break;
          }
          if (c == contentProcessor.GetResourceMap().ItemCount())
          {
            isSigned = true;
            break;
          }
        }
      }
      if (!isSigned)
      {
        for (int c = 0; c < contentProcessor.GetResourceMap().ItemCount(); c++)
        {
          if (contentProcessor.GetResourceMap().GetItemAt(c).GetSource() == null)
          {
            isSigned = true;
            break;
          }
        }
      }
      return isSigned;
    }

    protected internal override void LoadSignatures()
    {
      currentPage = null;
      pendingPage = null;
      byRefMappings.Clear();
    }

    protected internal override void CleanupSignatures()
    {
    }

    /// <summary>
    /// Does two passes. First, every image in xObjects without a matching resource-map item is
    /// removed from every page stream, and its stream's indirect object has its ref count cleared.
    /// Second, every resource-map item without a source is drawn on the page saved in its Position,
    /// inside a q/Q pair.
    /// </summary>
    protected internal override void OnBeforeSave()
    {
      int b;
      for (b = contentProcessor.xObjects.Count - 1; b >= 0; b--)
      {
        PdfImage c = contentProcessor.xObjects[b];
        int d = 0;
        for (; d < contentProcessor.GetResourceMap().ItemCount(); d++)
        {
          if (contentProcessor.GetResourceMap().GetItemAt(d).GetSource() == c)
            break;
        }
        if (d == contentProcessor.GetResourceMap().ItemCount())
        {
          foreach (PageContentBuilder f in contentProcessor.contentStreams)
            f.RemoveXObject(c);
          PdfIndirectObject h = PdfHelper.FindPageNode(c.GetStream()).ResolveTarget();
          if (h != null)
            h.ClearRefCount();
        }
      }
      for (b = 0; b < contentProcessor.GetResourceMap().ItemCount(); b++)
      {
        EmbeddedImage i = contentProcessor.GetResourceMap().GetItemAt(b);
        if (i.GetSource() == null)
        {
          Cursor.ApplyState(i.Position);
          PageContentBuilder j = contentProcessor.contentStreams[Cursor.GetLayer()];
          j.AddText("q");
          PdfImage k = j.AddShadingResource(i);
          // The item's number, generation and text fields are read as alignment and transform
          // settings. They overwrite the editor's own values, which keep these settings after this
          // method. The matrix is used as ComputeTransform returns it, without the width and
          // height scaling DrawImage applies.
          horizontalAlignment = i.ObjectNumber;
          verticalAlignment = i.GenerationNumber;
          scaleXText = i.Title;
          scaleYText = i.Author;
          rotationText = i.Subject;
          skewXText = i.Keywords;
          skewYText = i.Creator;
          ComputeTransform(k.Width, k.Height);
          j.AddConcatMatrix(transformMatrix);
          j.AddXObjectInvoke("").SetImage(k);
          j.AddText("Q");
        }
      }
      // Runs last, after the passes above have added their content.
      contentProcessor.SubstituteFonts(enforcePdfA, pdfAPolicy, pdfALevel);
    }

    /// <summary>
    /// Parses the page's content into a new builder. Inserting at index b keeps contentStreams in
    /// page order. An index outside the list, such as a negative one, appends.
    /// </summary>
    protected internal override void OnPageAdded(AnnotationRef a, int b)
    {
      PageContentBuilder c = new PageContentBuilder(contentProcessor);
      c.ProcessPage(a.Dictionary, contentProcessor.forceSpacing);
      if (b >= 0 && b < contentProcessor.contentStreams.Count)
        contentProcessor.contentStreams.Insert(b, c);
      else
        contentProcessor.contentStreams.Add(c);
    }

    //Properties

    public override Coordinates GetCursor()
    {
      return Cursor;
    }

    public TextStyle GetTextStyle()
    {
      return Content;
    }

    /// <summary>
    /// Stores raw values without range checks. ComputeTransform treats any horizontal value other
    /// than 1 or 2 like AlignLeft, and any vertical value other than 0 or 1 like VAlignTop.
    /// </summary>
    public void SetAlignment(int a, int b)
    {
      horizontalAlignment = a;
      verticalAlignment = b;
    }

    public int GetHorizontalAlignment()
    {
      return horizontalAlignment;
    }

    public int GetVerticalAlignment()
    {
      return verticalAlignment;
    }

    private static double DegreesToRadians(double a)
    {
      return a * System.Math.PI / 180;
    }

    /// <summary>
    /// Empty or unparsable x and y keep the current cursor coordinate. The five transform strings
    /// are stored unparsed for ComputeTransform.
    /// </summary>
    public void SetTextPlacement(string a, string b, string c, string d, string e, string o, string p)
    {
      Cursor.SetX(PdfHelper.ParseDoubleOrDefault(a, Cursor.GetX()));
      Cursor.SetY(PdfHelper.ParseDoubleOrDefault(b, Cursor.GetY()));
      scaleXText = c;
      scaleYText = d;
      rotationText = e;
      skewXText = o;
      skewYText = p;
    }

    /// <summary>
    /// Builds a PDF matrix from scale, rotation (degrees, default 0), skew (degrees, default 0) and
    /// alignment for a box a wide and b high. Example: cursor (100, 200), a=50, b=20, centred
    /// horizontally, VAlignBottom, no rotation, unit scale gives {1, 0, 0, 1, 75, 180}.
    /// </summary>
    private void ComputeTransform(double a, double b)
    {
      double k = 1;
      double m = 0;
      double n = 0;
      double scaleX = PdfHelper.ParseDoubleOrDefault(scaleXText, k);
      double scaleY = PdfHelper.ParseDoubleOrDefault(scaleYText, k);
      double rotate = PdfHelper.ParseDoubleOrDefault(rotationText, m);
      double skewX = PdfHelper.ParseDoubleOrDefault(skewXText, n);
      double skewY = PdfHelper.ParseDoubleOrDefault(skewYText, n);
      double l = DegreesToRadians(rotate);
      double q = DegreesToRadians(skewX);
      double r = DegreesToRadians(skewY);
      double s = System.Math.Cos(l);
      double t = System.Math.Sin(l);
      double u = System.Math.Tan(q);
      double v = System.Math.Tan(r);
      // Linear part of the matrix. Example: rotate 90 with unit scale and no skew gives cos 0 and
      // sin 1, so op1=0, op2=1, op3=-1 and op4=0.
      double op1 = scaleX * (s + v * t);
      double op2 = scaleX * (t - v * s);
      double op3 = scaleY * (u * s - t);
      double op4 = scaleY * (u * t + s);
      double tx = Cursor.GetX();
      double ty = Cursor.GetY();
      switch (horizontalAlignment)
      {
        case 1:
          tx -= a / 2;
          break;
        case 2:
          tx -= a;
          break;
      }
      switch (verticalAlignment)
      {
        case 1:
          ty -= b / 2;
          break;
        case 0:
          ty -= b;
          break;
      }
      // With rotation, only a centred axis is moved around the box centre (gcx, gcy), so the
      // centre stays at the cursor. Left, right, top and bottom alignments keep their unrotated
      // offset.
      if (rotate != 0)
      {
        double gcx = tx + a / 2;
        double gcy = ty + b / 2;
        if (horizontalAlignment == 1)
          tx = gcx + (tx - gcx) * System.Math.Cos(l) - (ty - gcy) * System.Math.Sin(l);
        if (verticalAlignment == 1)
          ty = gcy + (-a / 2) * System.Math.Sin(l) + (ty - gcy) * System.Math.Cos(l);
      }
      transformMatrix = new double[] { op1, op2, op3, op4, tx, ty };
    }

    /// <summary>
    /// Width is the measured text in 1/1000 font units times the font size, and height is the font
    /// size. Example: a measure of 2500 at size 12 gives a 30-by-12 box for alignment. The text
    /// goes into a new text object on the current layer's stream.
    /// </summary>
    public void DrawText(string a)
    {
      PageContentBuilder b = contentProcessor.contentStreams[Cursor.GetLayer()];
      TextObject c = b.AddTextObject();
      ComputeTransform(contentProcessor.MeasureText(a, Content.GetFontName()) / 1000.0 * Content.GetFontSize(), Content.GetFontSize());
      c.AddTextMatrix(transformMatrix);
      SetFontOperator h = c.AddFontSelector("", Content.GetFontSize(), "Tf");
      // Under PDF/A, a stream that already uses a CMYK color space gets a CMYK fill (k). Otherwise
      // an RGB fill (rg) is written, and under PDF/A a GTS_PDFA1 output intent is added to match
      // it.
      if (enforcePdfA && b.HasCmykColorSpace())
        c.AddNamedOperator("k", Content.ToCmykColor());
      else
        c.AddNamedOperator("rg", Content.GetRgbColor());
      TextOperand i = b.CreateTextRun("", h);
      i.SetDecodedText(a);
      i.SetFontInfo(b.GetOrAddFont(Content.GetFontName()));
      c.AddOperator("TJ", null, i);
      if (enforcePdfA && !b.HasCmykColorSpace())
        AddOutputIntent("GTS_PDFA1", contentProcessor);
      isSigned = true;
    }

    public System.Collections.IList GetEntries()
    {
      return contentProcessor.GetResourceMap();
    }

    /// <summary>
    /// Draws an image of c by d pixels inside q/Q at the cursor.
    /// </summary>
    public void DrawImage(string a, byte[] b, int c, int d)
    {
      PageContentBuilder e = contentProcessor.contentStreams[Cursor.GetLayer()];
      e.AddText("q");
      ComputeTransform(c, d);
      // An image XObject is painted into the unit square, so the first column of the matrix is
      // scaled by the pixel width and the second by the pixel height. Example: width 200 at unit
      // scale turns op1 from 1 into 200.
      transformMatrix[0] = transformMatrix[0] * c;
      transformMatrix[1] = transformMatrix[1] * c;
      transformMatrix[2] = transformMatrix[2] * d;
      transformMatrix[3] = transformMatrix[3] * d;
      e.AddConcatMatrix(transformMatrix);
      PdfImage i = e.AddXObject("", null);
      i.Width = c;
      i.Height = d;
      // The format string is matched by lowercase substring. jpeg2000 is tested before the JPEG
      // fallback, and anything not matching gray or cmyk becomes RGB. Bits per component are
      // always 8.
      a = a.ToLower(CultureInfo.InvariantCulture);
      if (a.IndexOf("jpeg2000", System.StringComparison.Ordinal) >= 0)
        i.SetImageType(PdfImageType.pitJPEG2000);
      else if (a.IndexOf("custom", System.StringComparison.Ordinal) >= 0)
        i.SetImageType(PdfImageType.pitCustom);
      else
        i.SetImageType(PdfImageType.pitJPEG);
      i.BitsPerComponent = 8;
      if (a.IndexOf("gray", System.StringComparison.Ordinal) >= 0)
        i.SetColorSpace("Gray");
      else if (a.IndexOf("cmyk", System.StringComparison.Ordinal) >= 0)
        i.SetColorSpace("CMYK");
      else
        i.SetColorSpace("RGB");
      i.ImageData.Append(b);
      e.AddXObjectInvoke("").SetImage(i);
      e.AddText("Q");
      isSigned = true;
    }

    /// <summary>
    /// Zero width and height make every alignment offset 0, so only the cursor, scale, rotation and
    /// skew count. The matrix is not wrapped in q/Q, so under PDF rules it stays in effect for
    /// later operators in the same stream.
    /// </summary>
    public void AppendRawContent(string a, byte[] b)
    {
      PageContentBuilder v1 = contentProcessor.contentStreams[Cursor.GetLayer()];
      ComputeTransform(0, 0);
      v1.AddConcatMatrix(transformMatrix);
      v1.AddText(ContentStreamUtil.BytesToString(b));
      if (enforcePdfA && HasColorOperator(b))
        AddOutputIntent("GTS_PDFA1", document);
      isSigned = true;
    }

    /// <summary>
    /// Accepts only UncompressedPDF or CompressedPDF and ignores any other value. It walks every
    /// object in the object table, and each one that passes the type check is handled as a stream.
    /// Uncompressed decodes filtered streams and drops Filter. Compressed flate-encodes streams
    /// that have no Filter. Streams already in the requested state are left unchanged.
    /// </summary>
    public void SetStreamCompression(string a)
    {
      if (!StringHelper.AreEqual(a, "UncompressedPDF") && !StringHelper.AreEqual(a, "CompressedPDF"))
        return;
      bool c = StringHelper.AreEqual(a, "UncompressedPDF");
      for (int d = 0; d < document.Document.ObjectTable.GetCount(); d++)
      {
        PdfObject e = document.Document.ObjectTable.GetResolved(d, true);
        if (PdfObject.IsType(e, 13))
        {
          PdfStream f = (PdfStream)e;
          if (enforcePdfA && pdfAPolicy == 2)
            f.SetEndPadding(PdfConstants.StreamEndPadding);
          if (c && f.GetDictionary().GetValue("Filter") != null)
          {
            byte[] g = f.GetDecodedData();
            f.SetData(g);
            f.GetDictionary().RemoveKey("Filter");
            PdfObject v1 = f.Parent;
            if (PdfObject.IsType(v1, 8))
              ((PdfIndirectObject)v1).IncrementRefCount();
            isSigned = true;
          }
          else if (!c && f.GetDictionary().GetValue("Filter") == null)
          {
            PdfHelper.ApplyFlateFilter(f, false);
            PdfObject v1 = f.Parent;
            if (PdfObject.IsType(v1, 8))
              ((PdfIndirectObject)v1).IncrementRefCount();
            isSigned = true;
          }
        }
      }
    }

    /// <summary>
    /// Takes a name such as "xmp[dc:title]", split by SplitIndex into "xmp" and "dc:title". With no
    /// path, the whole packet is returned. A simple node returns its value, an Alt array returns
    /// its x-default entry, and a Seq array returns its simple items joined by ";". Anything else
    /// returns "". "xmpstream" with no path returns the packet through EncodeBytes.
    /// </summary>
    public String GetMetadata(String a)
    {
      String[] b = SplitIndex(a);
      if (StringHelper.AreEqual(b[0], "xmp"))
      {
        String c = ReadMetadata(false);
        if (b[1].Length == 0)
          return c;
        XmpDocument d = new XmpDocument();
        d.Parse(c);
        PropertyNode e = FindNode(d, b[1], false);
        if (e is SimplePropertyNode)
          return ((SimplePropertyNode)e).GetValue();
        if (e is ArrayNode)
        {
          ArrayNode f = (ArrayNode)e;
          if (f.GetArrayKind() == ContainerKind.Alt)
          {
            PropertyNode g = FindAlternative(f, "x-default");
            if (g is SimplePropertyNode)
              return ((SimplePropertyNode)g).GetValue();
          }
          else if (f.GetArrayKind() == ContainerKind.Seq)
          {
            String h = "";
            for (int i = 0; i < f.GetChildNodes().GetCount(); i++)
            {
              if (f.GetChildNodes().GetNode(i) is SimplePropertyNode)
              {
                if (h.Length > 0)
                  h += ";";
                h += f.GetChildNodes().GetValueAt(i);
              }
            }
            return h;
          }
        }
        return "";
      }
      else if (StringHelper.AreEqual(b[0], "xmpstream"))
      {
        String c = ReadMetadata(true);
        if (b[1].Length == 0)
          return c;
        return "";
      }
      return "";
    }

    public void SetMetadata(String a, String b)
    {
      String[] c = SplitIndex(a);
      int e;
      if (StringHelper.AreEqual(c[0], "xmp"))
      {
        if (c[1].Length == 0)
        {
          // A whole-packet replacement is parsed first only to validate it. On a parse failure it
          // throws 1014 before anything is written, and the text is stored as given rather than
          // re-serialized.
          try
          {
            XmpDocument d = new XmpDocument();
            d.Parse(b);
          }
          catch (Exception err)
          {
            e = EngineException.GetErrorCode(err);
            throw new EngineException(1014, "Invalid RDF object. (" + e + ". " + EngineException.GetErrorText(err) + ")");
          }
          WriteMetadata(b, false);
          isSigned = true;
          return;
        }
        Boolean f = false;
        String g = ReadMetadata(false);
        XmpDocument h = new XmpDocument();
        try
        {
          h.Parse(g);
        }
        catch (Exception err)
        {
          e = EngineException.GetErrorCode(err);
          throw new EngineException(1014, "Invalid RDF object. (" + e + ". " + EngineException.GetErrorText(err) + ")");
        }
        // Lookup with creation enabled, so missing namespaces, structs, arrays and items along the
        // path are added to the parsed packet.
        PropertyNode i = FindNode(h, c[1], true);
        // The literal value "<null>" deletes the node from its parent instead of storing text.
        if (StringHelper.AreEqual(b, "<null>"))
        {
          if (i.GetParent() != null)
          {
            i.GetParent().Remove(i);
            f = true;
          }
        }
        else if (i is SimplePropertyNode)
        {
          ((SimplePropertyNode)i).SetValue(b);
          f = true;
        }
        else if (i is ArrayNode)
        {
          ArrayNode j = (ArrayNode)i;
          if (j.GetArrayKind() == ContainerKind.Alt)
          {
            PropertyNode k = FindAlternative(j, "x-default");
            // A missing x-default entry is created with an xml:lang qualifier before the value is
            // set.
            if (k == null)
            {
              k = j.GetChildNodes().AddSimpleNode("", "", "");
              k.GetQualifiers().AddSimpleNode("xml", "lang", "x-default");
            }
            if (k is SimplePropertyNode)
            {
              ((SimplePropertyNode)k).SetValue(b);
              f = true;
            }
          }
          else if (j.GetArrayKind() == ContainerKind.Seq)
          {
            // A Seq is replaced wholesale. Example: "a;b" leaves two items, "a" and "b".
            j.GetChildNodes().Clear();
            String[] l = StringHelper.Split(b, ";");
            for (int m = 0; m < l.Length; m++)
              j.GetChildNodes().AddSimpleNode("", "", l[m]);
            f = true;
          }
        }
        // The packet is written back only when something changed. Otherwise the stream and
        // isSigned stay as they were.
        if (f)
        {
          WriteMetadata(h.Serialize(), false);
          isSigned = true;
          return;
        }
      }
      else if (StringHelper.AreEqual(c[0], "xmpstream"))
      {
        if (c[1].Length == 0)
        {
          try
          {
            XmpDocument d = new XmpDocument();
            byte[] inBuf = StringHelper.DecodeBytes(b);
            d.Parse(StringHelper.BytesToString(inBuf));
          }
          catch (Exception err)
          {
            e = EngineException.GetErrorCode(err);
            throw new EngineException(1014, "Invalid RDF object. (" + e + ". " + EngineException.GetErrorText(err) + ")");
          }
          WriteMetadata(b, true);
          isSigned = true;
        }
      }
    }

    /// <summary>
    /// Writes the raw data of the image at index a. It goes to the file named by b when b has
    /// content, or else to the image's soft-mask stream. Without either, it goes to an in-memory
    /// buffer whose bytes are appended to the image's ImageData.
    /// </summary>
    public void EmbedFont(int a, string b)
    {
      int g = contentProcessor.xObjects.Count;
      if (a >= g || a < 0)
        throw new EngineException(815, "Index out of bounds.");
      PdfImage d = contentProcessor.xObjects[a];
      ByteStreamAdapter f = null;
      try
      {
        bool e = false;
        if (b != null && StringLength(b) > 0)
        {
          f = ByteStreamAdapter.FromFile(b, false);
        }
        else
        {
          App.CertificateStorage.StreamAdapter h = d.GetSoftMaskStream();
          if (h != null)
            f = ByteStreamAdapter.FromSource(h);
          else
          {
            e = true;
            f = ByteStreamAdapter.CreateInMemory();
          }
        }
        d.WriteDataTo(f);
        if (e)
        {
          byte[] i = f.GetBytes();
          d.ImageData.Append(i);
        }
      }
      finally
      {
        // Flush failures are swallowed so that Close still runs.
        if (f != null)
        {
          try
          {
            f.Flush();
          }
          catch (Exception)
          {
          }
          f.Close();
        }
      }
    }

    /// <summary>
    /// With a set, the decoded bytes are returned through StringHelper.EncodeBytes. Otherwise they
    /// are converted with BytesToText. A missing Metadata stream gives "", and unpack errors are
    /// rethrown with the same code.
    /// </summary>
    private String ReadMetadata(bool a)
    {
      PdfObject b = document.GetCatalog().ResolveValue("Metadata", true);
      if (PdfObject.IsType(b, 13))
      {
        try
        {
          byte[] d = ((PdfStream)b).GetDecodedData();
          if (a)
            return StringHelper.EncodeBytes(d);
          return StringHelper.BytesToText(d);
        }
        catch (EngineException e)
        {
          throw new EngineException(e.GetCode(), "Failed to unpack object data (" + e.GetMessageText() + ")");
        }
      }
      else
        return "";
    }

    /// <summary>
    /// Creates the Metadata stream, its dictionary and its catalog reference when missing. Flag b
    /// selects whether the text is passed through StringHelper.DecodeBytes or TextToBytes.
    /// </summary>
    private void WriteMetadata(String a, bool b)
    {
      PdfDictionary c = document.GetCatalog();
      PdfObject f = c.ResolveValue("Metadata", true);
      if (!PdfObject.IsType(f, 13))
      {
        f = PdfStream.Create(document.Document);
        if (enforcePdfA)
          ((PdfStream)f).SetEndPadding(PdfConstants.StreamEndPadding);
        PdfDictionary g = PdfDictionary.Create(document.Document);
        g.SetAutoRebuild(true);
        ((PdfStream)f).SetDictionary(g);
        PdfReference h = PdfReference.Create(document.Document);
        PdfHelper.WriteElementReference(document, f, h);
        c.SetReference("Metadata", h, true);
        c.SetAutoRebuild(true);
      }
      else if (enforcePdfA && pdfAPolicy == 2)
        ((PdfStream)f).SetEndPadding(PdfConstants.StreamEndPadding);
      if (b)
        ((PdfStream)f).SetData(StringHelper.DecodeBytes(a));
      else
        ((PdfStream)f).SetData(StringHelper.TextToBytes(a));
      // The new data is raw, so an old Filter key is removed. For an incremental document, the
      // stream is then flate-encoded again.
      if (((PdfStream)f).GetDictionary().GetValue("Filter") != null)
      {
        ((PdfStream)f).GetDictionary().RemoveKey("Filter");
        if (document.IsIncremental)
          PdfHelper.ApplyFlateFilter((PdfStream)f, false);
      }
      PdfObject i = f.Parent;
      if (PdfObject.IsType(i, 8))
        ((PdfIndirectObject)i).IncrementRefCount();
    }

    /// <summary>
    /// Splits a path on "::". Example: "a::b[1]::c" gives ["a", "b[1]", "c"]. A path without "::"
    /// gives one element.
    /// </summary>
    private String[] SplitPath(String a)
    {
      IList<string> b = new List<string>();
      int c = a.IndexOf("::", System.StringComparison.Ordinal);
      while (c > -1)
      {
        b.Add(StringHelper.Substring(a, 0, c));
        a = StringHelper.SubstringFrom(a, c + 2);
        c = a.IndexOf("::", System.StringComparison.Ordinal);
      }
      string[] d = new string[b.Count + 1];
      for (int e = 0; e < b.Count; e++)
        d[e] = b[e];
      d[b.Count] = a;
      return d;
    }

    /// <summary>
    /// With c set, each segment that has a following segment is created as an Array when that next
    /// segment contains "[" and as a Struct otherwise. The last segment is created as Simple.
    /// Without c, the kind stays Unknown, so nothing is created and the walk stops at the first
    /// missing node with null.
    /// </summary>
    private PropertyNode FindNode(XmpDocument a, String b, Boolean c)
    {
      PropertyNode d = null;
      String[] e = SplitPath(b);
      for (int f = 0; f < e.Length; f++)
      {
        ValueKind g = ValueKind.Unknown;
        if (c)
        {
          if (f < e.Length - 1)
          {
            if (e[f + 1].IndexOf("[", System.StringComparison.Ordinal) > -1)
              g = ValueKind.Array;
            else
              g = ValueKind.Struct;
          }
          else
            g = ValueKind.Simple;
        }
        d = ResolveNode(a, d, e[f], g);
        if (d == null)
          break;
      }
      return d;
    }

    /// <summary>
    /// Resolves one path segment under node b, or among the top-level properties when b is null. A
    /// name holding "/" or "#" is split after the last of them into a namespace URI and a local
    /// name, then rewritten as prefix:local.
    /// </summary>
    private PropertyNode ResolveNode(XmpDocument a, PropertyNode b, string c, ValueKind d)
    {
      string[] e = SplitIndex(c);
      int g = e[0].LastIndexOf("/", System.StringComparison.Ordinal);
      int h = e[0].LastIndexOf("#", System.StringComparison.Ordinal);
      {
        String i = e[0];
        if (h > -1 || g > -1)
        {
          if (h < g)
            h = g;
          string j = StringHelper.Substring(e[0], 0, h + 1);
          string k = StringHelper.SubstringFrom(e[0], h + 1);
          string m = a.GetNamespaces().GetPrefixByUri(j);
          if (m.Length == 0)
          {
            m = a.GetKnownNamespaces().GetPrefixByUri(j);
            if (m.Length == 0)
            {
              if (d != ValueKind.Unknown)
              {
                // When the namespace is known nowhere and creation is on, the first unused prefix
                // among ns1, ns2 and so on is registered, and the node is created directly.
                for (int f = 0; ; f++)
                {
                  string prefix = "ns" + PdfHelper.IntToString(f + 1);
                  int n = a.GetNamespaces().IndexOfPrefix(prefix);
                  if (n == -1)
                  {
                    a.GetNamespaces().AddNamespace(prefix, j);
                    return CreateNode(prefix, k, e[1], a, b, d);
                  }
                }
              }
              return null;
            }
            else if (d != ValueKind.Unknown)
            {
              // A prefix found only among the known namespaces is registered in the document when
              // creating, except for xml.
              if (!StringHelper.AreEqual(m, "xml"))
                a.GetNamespaces().AddNamespace(m, j);
            }
          }
          i = m + ":" + k;
        }

        PropertyNode c1 = null;
        if (b == null)
        {
          // At top level, each rdf:Description is searched in its child nodes and then its
          // properties. The first match wins.
          for (int l = 0; l < a.GetRdfDescriptions().Count; l++)
          {
            c1 = a.GetRdfDescriptions()[l].GetChildNodes().FindByQualifiedName(i);
            if (c1 == null)
              c1 = a.GetRdfDescriptions()[l].GetProperties().FindByQualifiedName(i);
            if (c1 != null)
              break;
          }
        }
        else
        {
          if (b is StructNode)
            c1 = ((StructNode)b).GetChildNodes().FindByQualifiedName(i);
          if (b is ArrayNode)
            c1 = ((ArrayNode)b).GetChildNodes().FindByQualifiedName(i);
          if (c1 == null)
            c1 = b.GetQualifiers().FindByQualifiedName(i);
        }
        if (c1 == null)
        {
          if (d == ValueKind.Unknown)
            return null;
          String prefix = "";
          string n = i;
          int o = i.IndexOf(":", System.StringComparison.Ordinal);
          if (o > 0)
          {
            prefix = StringHelper.Substring(i, 0, o);
            n = StringHelper.SubstringFrom(i, o + 1);
          }
          return CreateNode(prefix, n, e[1], a, b, d);
        }
        if (c1 != null && e[1].Length > 0)
        {
          if (c1 is ArrayNode)
          {
            ArrayNode o = (ArrayNode)c1;
            try
            {
              // A numeric index inside the array returns that item. One outside it appends a
              // single new item when creating, so "[5]" on a two-item array adds one item, not
              // four.
              int p = int.Parse(e[1]);
              if (p > -1 && p < o.GetChildNodes().GetCount())
                return o.GetChildNodes().GetNode(p);
              if (d != ValueKind.Unknown)
                return AddArrayItem(o, "", d);
              return null;
            }
            catch (FormatException)
            {
              // A non-numeric index on an Alt array is taken as a language and looked up by
              // xml:lang. Indexes on other arrays, and on nodes that are not arrays, give null.
              if (o.GetArrayKind() == ContainerKind.Alt)
              {
                PropertyNode p = FindAlternative(o, e[1]);
                if (p != null)
                  return p;
                if (d != ValueKind.Unknown)
                  return AddArrayItem(o, e[1], d);
                return null;
              }
              else
                return null;
            }
          }
          else
            return null;
        }
        else
          return c1;
      }
    }

    /// <summary>
    /// Returns the first child carrying an xml:lang qualifier equal to b, or null.
    /// </summary>
    private PropertyNode FindAlternative(ArrayNode a, string b)
    {
      for (int c = 0; c < a.GetChildNodes().GetCount(); c++)
      {
        for (int d = 0; d < a.GetChildNodes().GetNode(c).GetQualifiers().GetCount(); d++)
        {
          if (StringHelper.AreEqual(a.GetChildNodes().GetNode(c).GetQualifiers().GetQualifiedNameAt(d), "xml:lang") && StringHelper.AreEqual(a.GetChildNodes().GetNode(c).GetQualifiers().GetValueAt(d), b))
            return a.GetChildNodes().GetNode(c);
        }
      }
      return null;
    }

    private PropertyNode CreateNode(String a, String b, String c, XmpDocument d, PropertyNode e, ValueKind o)
    {
      ChildNodeList p;
      // A prefix not yet in the document must be among the known namespaces, else error 1015 is
      // thrown.
      if (a.Length > 0 && d.GetNamespaces().IndexOfPrefix(a) == -1)
      {
        int g = d.GetKnownNamespaces().IndexOfPrefix(a);
        if (g > -1)
          d.GetNamespaces().AddNamespace(a, d.GetKnownNamespaces().GetEntry(g).GetUri());
        else
          throw new EngineException(1015, "Cannot create element with unknown prefix.");
      }
      p = null;
      if (e == null)
      {
        // A packet with no rdf:Description gets one, along with the rdf namespace, before the
        // first top-level node is added.
        if (d.GetRdfDescriptions().Count == 0)
        {
          RdfDescription q = new RdfDescription();
          d.GetRdfDescriptions().Add(q);
          d.GetNamespaces().AddNamespace("rdf", d.GetKnownNamespaces().GetUriByPrefix("rdf"));
        }
        p = d.GetRdfDescriptions()[0].GetChildNodes();
      }
      else if (e is StructNode)
        p = ((StructNode)e).GetChildNodes();
      else if (e is ArrayNode)
        p = ((ArrayNode)e).GetChildNodes();
      else
        return null;
      // With an index, the new node is an array. A numeric index appends items until the count
      // reaches it and returns the last, so "[3]" creates three items and "[0]" still creates one.
      // A non-numeric index turns it into an Alt array with one item tagged by that language.
      if (c.Length > 0)
      {
        ArrayNode g = p.AddArray(a, b);
        try
        {
          int h = int.Parse(c);
          PropertyNode i = null;
          do
          {
            i = AddArrayItem(g, "", o);
          }
          while (g.GetChildNodes().GetCount() < h && i != null);
          return i;
        }
        catch (FormatException)
        {
          g.SetArrayKind(ContainerKind.Alt);
          return AddArrayItem(g, c, o);
        }
      }
      else
      {
        // Without an index, the node is created by kind. ValueKind.Unknown creates nothing and
        // returns null.
        PropertyNode g = null;
        switch (o)
        {
          case ValueKind.Simple:
            g = p.AddSimpleNode(a, b, "");
            break;
          case ValueKind.Struct:
            g = p.AddStruct(a, b, false);
            break;
          case ValueKind.Array:
            g = p.AddArray(a, b);
            break;
        }
        return g;
      }
    }

    /// <summary>
    /// Adds one child of the requested kind and tags it with xml:lang when b is non-empty. Unknown
    /// kind adds nothing and returns null.
    /// </summary>
    private PropertyNode AddArrayItem(ArrayNode a, String b, ValueKind c)
    {
      PropertyNode d = null;
      switch (c)
      {
        case ValueKind.Simple:
          d = a.GetChildNodes().AddSimpleNode("", "", "");
          break;
        case ValueKind.Struct:
          d = a.GetChildNodes().AddStruct("", "", false);
          break;
        case ValueKind.Array:
          d = a.GetChildNodes().AddArray("", "");
          break;
      }
      if (d != null && b.Length > 0)
        d.GetQualifiers().AddSimpleNode("xml", "lang", b);
      return d;
    }

    /// <summary>
    /// Splits at the first "[" into a trimmed name and a trimmed index. A trailing "]" is optional.
    /// Example: "xmp[ dc:title ]" gives "xmp" and "dc:title". Without "[", the index is "".
    /// </summary>
    private String[] SplitIndex(String a)
    {
      String[] b = new String[2];
      b[0] = "";
      b[1] = "";
      int c = a.IndexOf("[", System.StringComparison.Ordinal);
      if (c > -1)
      {
        b[0] = StringHelper.Substring(a, 0, c).Trim();
        b[1] = StringHelper.SubstringFrom(a, c + 1).Trim();
        if (b[1].EndsWith("]", System.StringComparison.Ordinal))
          b[1] = StringHelper.Substring(b[1], 0, b[1].Length - 1).Trim();
      }
      else
        b[0] = a.Trim();
      return b;
    }

    public string GetScaleX()
    {
      return scaleXText;
    }

    public void SetScaleX(string a)
    {
      scaleXText = a;
    }

    public string GetScaleY()
    {
      return scaleYText;
    }

    public void SetScaleY(string a)
    {
      scaleYText = a;
    }

    public string GetRotation()
    {
      return rotationText;
    }

    public void SetRotation(string a)
    {
      rotationText = a;
    }

    public string GetSkewX()
    {
      return skewXText;
    }

    public void SetSkewX(string a)
    {
      skewXText = a;
    }

    public string GetSkewY()
    {
      return skewYText;
    }

    public void SetSkewY(string a)
    {
      skewYText = a;
    }

    /// <summary>
    /// Forwards the current ReplaceCount as the running number, then increments it for the next
    /// call.
    /// </summary>
    public void RedactAnnotations(int a, int b, string c, string[] d, bool[] e)
    {
      ForwardReplaceText(a, ReplaceCount, b, c, d, e);
      ReplaceCount++;
    }

    /// <summary>
    /// Each of these callbacks only forwards to the event sink, and its arguments are passed
    /// through unchanged.
    /// </summary>
    public override void OnWarning(int a, string b)
    {
      if (events != null)
        events.FireError(a, b);
    }

    public override void OnError(int a, string b, string c)
    {
      if (events != null)
        events.FireLog(a, b, c);
    }

    public override void OnResolveSignature(bool a, bool[] b)
    {
      if (events != null)
        events.FirePassword(a, b);
    }

    public override void OnProcessSignature(string a, string b, string c, bool d, bool[] e)
    {
      if (events != null)
        events.FireRecipientInfo(a, b, c, d, e);
    }

    /// <summary>
    /// Only the first count is forwarded. The second argument is not passed on.
    /// </summary>
    public override void OnSignatureCount(int a, int b)
    {
      if (events != null)
        events.FireDocumentInfo(a);
    }

    public void ForwardReplaceText(int a, int b, int c, string d, string[] e, bool[] o)
    {
      if (events != null)
        events.FireReplaceText(a, b, c, d, e, o);
    }
  }

}
