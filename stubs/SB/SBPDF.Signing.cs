// Stand-in for the SBPDF namespace that 001 imports: writes the signatures of a document as an
// incremental update (signature dictionary, field, widgets with their appearance and font objects,
// AcroForm, pages), encrypted with the file's key when the file is encrypted, then fills in the
// byte range and the CMS that the PAdES handler makes over it.
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SBPAdES;

namespace SBPDF;

internal sealed class PdfSignatureWriter
{
    private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    private byte[] file;
    private readonly PdfDocument model;
    private readonly PdfStandardEncryption encryption;
    private readonly bool compress;
    /// <summary>Existing objects rewritten by an earlier signature of the same save.</summary>
    private readonly Dictionary<int, object> overrides = new();

    private SortedDictionary<int, object> objects;
    private int next;

    public PdfSignatureWriter(byte[] file, PdfDocument model, PdfStandardEncryption encryption, bool compress)
    {
        this.file = file;
        this.model = model;
        this.encryption = encryption;
        this.compress = compress;
    }

    public async Task<byte[]> AppendAsync(IEnumerable<TElPDFSignature> signatures)
    {
        foreach (TElPDFSignature signature in signatures)
            file = await AppendAsync(signature);
        return file;
    }

    private int Reserve() => next++;

    private PdfRef Add(object value)
    {
        int number = Reserve();
        objects[number] = value;
        return new PdfRef(number, 0);
    }

    private async Task<byte[]> AppendAsync(TElPDFSignature signature)
    {
        if (signature.Handler is not TElPDFAdvancedPublicKeySecurityHandler handler)
            throw new InvalidOperationException("The signature has no PAdES security handler.");
        __Global.CheckRegistered(handler);
        int reserve = handler.Prepare();

        var reader = new PdfSyntaxReader(file);
        long previousXref = reader.LastStartXref();
        Dictionary<string, object> trailer = reader.LastTrailer();
        objects = new SortedDictionary<int, object>();
        next = Convert.ToInt32(trailer["Size"]);

        var sigDict = new Dictionary<string, object>
        {
            ["Type"] = new PdfNameValue("Sig"),
            ["Filter"] = new PdfNameValue(string.IsNullOrEmpty(handler.CustomName) ? "Adobe.PPKLite" : handler.CustomName),
            ["SubFilter"] = new PdfNameValue(handler.SubFilter),
            ["M"] = new PdfBytes(Encoding.ASCII.GetBytes(
                "D:" + signature.SigningTime.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "+00'00'")),
            ["ByteRange"] = new PdfRaw(ByteRangePlaceholder),
            ["Contents"] = new PdfBytes(new byte[reserve], true)
        };
        if (!string.IsNullOrEmpty(signature.AuthorName))
            sigDict["Name"] = new PdfBytes(PdfModel.TextString(signature.AuthorName));
        PdfRef sigRef = Add(sigDict);

        int pageCount = model.PageCount;
        if (pageCount == 0)
            throw new InvalidOperationException("The document has no page to place the signature on.");
        List<int> pages = signature.Invisible ? new List<int>() : signature.WidgetProps.Pages(pageCount).ToList();
        bool visible = pages.Count > 0;
        if (!visible)
            pages.Add(0);
        PdfRef appearance = visible ? Add(Appearance(signature.WidgetProps)) : null;

        var field = new Dictionary<string, object>
        {
            ["FT"] = new PdfNameValue("Sig"),
            ["T"] = new PdfBytes(Encoding.ASCII.GetBytes($"Signature{sigRef.Number}")),
            ["V"] = sigRef
        };
        PdfRef fieldRef;
        if (pages.Count == 1)
        {
            foreach (var entry in Widget(signature.WidgetProps, pages[0], visible, appearance))
                field[entry.Key] = entry.Value;
            fieldRef = Add(field);
            AddAnnotation(reader, pages[0], fieldRef);
        }
        else
        {
            var kids = new List<object>();
            field["Kids"] = kids;
            fieldRef = Add(field);
            foreach (int page in pages)
            {
                Dictionary<string, object> widget = Widget(signature.WidgetProps, page, visible, appearance);
                widget["Parent"] = fieldRef;
                // The value again on each widget (the same signature), for readers that take a
                // widget with a parent for a field of its own.
                widget["V"] = sigRef;
                PdfRef widgetRef = Add(widget);
                kids.Add(widgetRef);
                AddAnnotation(reader, page, widgetRef);
            }
        }

        AddField(fieldRef);
        return await WriteAsync(trailer, previousXref, sigRef.Number, handler, signature.SigningTime);
    }

    private Dictionary<string, object> Widget(TElPDFSignatureWidgetProps props, int pageIndex, bool visible, PdfRef appearance)
    {
        PdfPage page = model.Pages[pageIndex];
        double x = page.MediaBox.X1 + props.OffsetX;
        double y = page.MediaBox.Y1 + props.OffsetY;
        var widget = new Dictionary<string, object>
        {
            ["Type"] = new PdfNameValue("Annot"),
            ["Subtype"] = new PdfNameValue("Widget"),
            ["Rect"] = visible ? new List<object> { x, y, x + props.Width, y + props.Height } : new List<object> { 0d, 0d, 0d, 0d },
            ["P"] = new PdfRef(page.Reference.ObjectNumber, page.Reference.GenerationNumber),
            // Print, and for an invisible signature also hidden and locked.
            ["F"] = visible ? 4d : 132d
        };
        if (appearance != null)
            widget["AP"] = new Dictionary<string, object> { ["N"] = appearance };
        return widget;
    }

    /// <summary>The appearance form: images and custom text, with the widget's fonts as resources.</summary>
    private PdfStreamValue Appearance(TElPDFSignatureWidgetProps props)
    {
        var fontRefs = new Dictionary<TElPDFFontObject, PdfRef>();
        PdfRef RefOf(TElPDFFontObject font)
        {
            if (font == null)
                return null;
            if (fontRefs.TryGetValue(font, out PdfRef r))
                return r;
            r = new PdfRef(Reserve(), 0);
            fontRefs[font] = r;
            objects[r.Number] = Materialize(font.ToPdf(RefOf));
            return r;
        }

        foreach (TElPDFFontObject font in props.Fonts.Cast<TElPDFFontObject>().Concat(props.FontObjects))
            RefOf(font);

        TElPDFCompositeFont composite = props.Fonts.OfType<TElPDFCompositeFont>().FirstOrDefault();
        var fonts = new Dictionary<string, object>();
        if (composite != null)
        {
            fonts[composite.ResourceName ?? "F0"] = RefOf(composite);
        }
        else if (props.CustomText.Items.Count > 0)
        {
            fonts["Helv"] = Add(new Dictionary<string, object>
            {
                ["Type"] = new PdfNameValue("Font"),
                ["Subtype"] = new PdfNameValue("Type1"),
                ["BaseFont"] = new PdfNameValue("Helvetica"),
                ["Encoding"] = new PdfNameValue("WinAnsiEncoding")
            });
        }

        var images = new Dictionary<string, object>();
        for (int i = 0; i < props.Images.Count; i++)
        {
            TElPDFImage image = props.Images[i].Image;
            var xobject = new PdfStreamValue { Data = image.Data, Encoded = true };
            xobject.Dict["Type"] = new PdfNameValue("XObject");
            xobject.Dict["Subtype"] = new PdfNameValue("Image");
            xobject.Dict["Width"] = (double)image.Width;
            xobject.Dict["Height"] = (double)image.Height;
            xobject.Dict["ColorSpace"] = new PdfNameValue(image.Components switch { 1 => "DeviceGray", 4 => "DeviceCMYK", _ => "DeviceRGB" });
            xobject.Dict["BitsPerComponent"] = 8d;
            xobject.Dict["Filter"] = new PdfNameValue("DCTDecode");
            images[$"Im{i}"] = Add(xobject);
        }

        var form = new PdfStreamValue { Data = props.Content(composite) };
        form.Dict["Type"] = new PdfNameValue("XObject");
        form.Dict["Subtype"] = new PdfNameValue("Form");
        form.Dict["BBox"] = new List<object> { 0d, 0d, (double)props.Width, (double)props.Height };
        var resources = new Dictionary<string, object>();
        if (fonts.Count > 0)
            resources["Font"] = fonts;
        if (images.Count > 0)
            resources["XObject"] = images;
        form.Dict["Resources"] = resources;
        return form;
    }

    /// <summary>Turns the streams that font objects refer to into objects of their own.</summary>
    private object Materialize(object value)
    {
        switch (value)
        {
            case PdfStreamData data:
            {
                var stream = new PdfStreamValue { Data = data.Data };
                foreach (var entry in data.Dict ?? new Dictionary<string, object>())
                    stream.Dict[entry.Key] = entry.Value;
                return Add(stream);
            }
            case Dictionary<string, object> dict:
                foreach (string key in dict.Keys.ToList())
                    dict[key] = Materialize(dict[key]);
                return dict;
            case List<object> list:
                for (int i = 0; i < list.Count; i++)
                    list[i] = Materialize(list[i]);
                return list;
            default:
                return value;
        }
    }

    /// <summary>The current value of an existing object: as rewritten before, else as PDFsharp read it.</summary>
    private object Current(int number, int generation = 0)
    {
        if (overrides.TryGetValue(number, out object value))
            return value;
        PdfObject existing = model.Internals.GetObject(new PdfObjectID(number, generation));
        return PdfModel.FromSharp(existing, true);
    }

    private void Rewrite(int number, object value)
    {
        objects[number] = value;
        overrides[number] = value;
    }

    private void AddAnnotation(PdfSyntaxReader reader, int pageIndex, PdfRef annotation)
    {
        PdfPage page = model.Pages[pageIndex];
        int number = page.Reference.ObjectNumber;
        var pageDict = (Dictionary<string, object>)Current(number, page.Reference.GenerationNumber);
        // Keeps the parent the file gives (PDFsharp flattens the page tree when it reads).
        if (!overrides.ContainsKey(number) && reader.FindObject(number) is Dictionary<string, object> raw
                                          && raw.GetValueOrDefault("Parent") is PdfRef parent)
            pageDict["Parent"] = parent;

        switch (pageDict.GetValueOrDefault("Annots"))
        {
            case PdfRef annotsRef:
            {
                var annots = (List<object>)Current(annotsRef.Number, annotsRef.Generation);
                annots.Add(annotation);
                Rewrite(annotsRef.Number, annots);
                break;
            }
            case List<object> annots:
                annots.Add(annotation);
                break;
            default:
                pageDict["Annots"] = new List<object> { annotation };
                break;
        }

        Rewrite(number, pageDict);
    }

    private void AddField(PdfRef field)
    {
        PdfCatalog catalog = model.Internals.Catalog;
        int catalogNumber = catalog.Reference.ObjectNumber;
        var catalogDict = (Dictionary<string, object>)Current(catalogNumber, catalog.Reference.GenerationNumber);
        Dictionary<string, object> form;
        switch (catalogDict.GetValueOrDefault("AcroForm"))
        {
            case PdfRef formRef:
                form = (Dictionary<string, object>)Current(formRef.Number, formRef.Generation);
                Rewrite(formRef.Number, form);
                break;
            case Dictionary<string, object> direct:
                form = direct;
                Rewrite(catalogNumber, catalogDict);
                break;
            default:
                form = new Dictionary<string, object>();
                catalogDict["AcroForm"] = form;
                Rewrite(catalogNumber, catalogDict);
                break;
        }

        switch (form.GetValueOrDefault("Fields"))
        {
            case PdfRef fieldsRef:
            {
                var fields = (List<object>)Current(fieldsRef.Number, fieldsRef.Generation);
                fields.Add(field);
                Rewrite(fieldsRef.Number, fields);
                break;
            }
            case List<object> fields:
                fields.Add(field);
                break;
            default:
                form["Fields"] = new List<object> { field };
                break;
        }

        // Signatures exist, and the file is to be appended to only.
        form["SigFlags"] = 3d;
    }

    /// <summary>Appends an update that rewrites the catalog without the entry (one PDFsharp adds on saving).</summary>
    public byte[] RemoveCatalogEntry(string key)
    {
        var reader = new PdfSyntaxReader(file);
        long previousXref = reader.LastStartXref();
        Dictionary<string, object> trailer = reader.LastTrailer();
        objects = new SortedDictionary<int, object>();
        next = Convert.ToInt32(trailer["Size"]);
        PdfCatalog catalog = model.Internals.Catalog;
        var catalogDict = (Dictionary<string, object>)Current(catalog.Reference.ObjectNumber, catalog.Reference.GenerationNumber);
        if (!catalogDict.Remove(key))
            return file;
        Rewrite(catalog.Reference.ObjectNumber, catalogDict);
        return WriteUpdate(trailer, previousXref, out _, out _);
    }

    /// <summary>Writes the file with the objects, an xref section and a trailer appended.</summary>
    private byte[] WriteUpdate(Dictionary<string, object> trailer, long previousXref,
        out SortedDictionary<int, long> offsets, out PdfSyntaxWriter writer)
    {
        using var output = new MemoryStream();
        output.Write(file);
        if (file.Length > 0 && file[^1] != '\n')
            output.WriteByte((byte)'\n');
        writer = new PdfSyntaxWriter(output, encryption?.FileKey != null ? encryption : null, compress);
        offsets = new SortedDictionary<int, long>();
        foreach (var (number, value) in objects)
        {
            offsets[number] = output.Position;
            writer.WriteIndirect(number, value);
        }

        long xref = output.Position;
        var sb = new StringBuilder("xref\n0 1\n0000000000 65535 f \n");
        var numbers = offsets.Keys.ToList();
        for (int i = 0; i < numbers.Count;)
        {
            int j = i;
            while (j + 1 < numbers.Count && numbers[j + 1] == numbers[j] + 1)
                j++;
            sb.Append($"{numbers[i]} {j - i + 1}\n");
            for (int k = i; k <= j; k++)
                sb.Append($"{offsets[numbers[k]]:D10} 00000 n \n");
            i = j + 1;
        }

        writer.WriteRaw(sb.ToString());
        var newTrailer = new Dictionary<string, object> { ["Size"] = (double)next };
        foreach (string key in new[] { "Root", "Info", "Encrypt", "ID" })
        {
            if (trailer.GetValueOrDefault(key) is { } value)
                newTrailer[key] = value;
        }

        newTrailer["Prev"] = (double)previousXref;
        writer.WriteRaw("trailer\n");
        new PdfSyntaxWriter(output, null, false).WriteValue(newTrailer);
        writer.WriteRaw($"\nstartxref\n{xref}\n%%EOF\n");
        return output.ToArray();
    }

    private async Task<byte[]> WriteAsync(Dictionary<string, object> trailer, long previousXref, int sigNumber,
        TElPDFAdvancedPublicKeySecurityHandler handler, DateTime signingTime)
    {
        byte[] result = WriteUpdate(trailer, previousXref, out var offsets, out var writer);
        long contentsStart = writer.PlainStringStart;
        long contentsEnd = writer.PlainStringEnd;
        byte[] placeholder = Encoding.ASCII.GetBytes(ByteRangePlaceholder);
        int at = result.AsSpan((int)offsets[sigNumber]).IndexOf(placeholder) + (int)offsets[sigNumber];
        string byteRange = $"[0 {contentsStart} {contentsEnd} {result.Length - contentsEnd}]".PadRight(placeholder.Length);
        Encoding.ASCII.GetBytes(byteRange).CopyTo(result, at);

        IDigestSource digest = new IDigestSource(handler.HashAlgorithm);
        digest.Update(result, 0, (int)contentsStart);
        digest.Update(result, (int)contentsEnd, result.Length - (int)contentsEnd);
        byte[] cms = await handler.CreateSignatureAsync(digest.Finish(), signingTime);
        string hex = Convert.ToHexString(cms);
        if (hex.Length > contentsEnd - contentsStart - 2)
            throw new InvalidOperationException("The signature is larger than the space reserved for it.");
        Encoding.ASCII.GetBytes(hex).CopyTo(result, contentsStart + 1);
        return result;
    }

    /// <summary>A running hash of the algorithm id.</summary>
    private sealed class IDigestSource
    {
        private readonly Org.BouncyCastle.Crypto.IDigest digest;

        public IDigestSource(int algorithm)
        {
            digest = SBUtils.__Global.CreateDigest(algorithm);
        }

        public void Update(byte[] data, int offset, int length) => digest.BlockUpdate(data, offset, length);

        public byte[] Finish()
        {
            byte[] result = new byte[digest.GetDigestSize()];
            digest.DoFinal(result, 0);
            return result;
        }
    }
}
