// Stand-in for the SBPDF namespace that 001 imports: conversions between PDFsharp's objects, the
// stand-in's own syntax objects and the SBPDFCore objects that callers see.
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SBPDFCore;

namespace SBPDF;

internal static class PdfModel
{
    /// <summary>A dictionary whose entries are converted when a caller asks for them.</summary>
    public static TElPDFDictionary ToSsb(PdfDictionary dict, TElPDFFile file) =>
        new(file) { Source = name => dict.Elements.TryGetValue("/" + name, out PdfItem item) && item is not PdfNull ? ToSsb(item, file, true) : null };

    private static TElPDFObject ToSsb(PdfItem item, TElPDFFile file, bool resolve)
    {
        if (item is PdfReference reference)
        {
            if (!resolve)
                return new TElPDFObject(file);
            item = reference.Value;
        }

        switch (item)
        {
            case PdfDictionary { Stream: not null } d:
                return new TElPDFStream(file) { Stream = d.Stream.Value, Dict = ToSsb(d, file) };
            case PdfDictionary d:
                return ToSsb(d, file);
            case PdfArray a:
            {
                var array = new TElPDFArray(file);
                foreach (PdfItem element in a.Elements)
                    array.Items.Add(ToSsb(element, file, false));
                return array;
            }
            case PdfName n:
                return new TElPDFName(file) { Name = n.Value.TrimStart('/') };
            case PdfString s:
                return new TElPDFString(file) { Str = s.Value };
            case PdfInteger i:
                return new TElPDFReal(file) { RealValue = i.Value };
            case PdfLongInteger l:
                return new TElPDFReal(file) { RealValue = l.Value };
            case PdfReal r:
                return new TElPDFReal(file) { RealValue = r.Value };
            default:
                return new TElPDFObject(file);
        }
    }

    /// <summary>A dictionary read by the stand-in's own reader (strings as they stand in the file).</summary>
    public static TElPDFDictionary ToSsb(Dictionary<string, object> dict, PdfSyntaxReader reader, TElPDFFile file) =>
        new(file) { Source = name => dict.TryGetValue(name, out object value) && value != null ? ToSsb(value, reader, file, true) : null };

    private static TElPDFObject ToSsb(object value, PdfSyntaxReader reader, TElPDFFile file, bool resolve)
    {
        if (value is PdfRef)
        {
            object target = resolve ? reader.Resolve(value) : null;
            // An object the reader cannot reach (in an object stream) still counts as present.
            if (target == null)
                return new TElPDFObject(file);
            value = target;
        }

        switch (value)
        {
            case PdfStreamValue s:
                return new TElPDFStream(file) { Stream = s.Data, Dict = ToSsb(s.Dict, reader, file) };
            case Dictionary<string, object> d:
                return ToSsb(d, reader, file);
            case List<object> list:
            {
                var array = new TElPDFArray(file);
                foreach (object element in list)
                    array.Items.Add(ToSsb(element, reader, file, false));
                return array;
            }
            case PdfNameValue n:
                return new TElPDFName(file) { Name = n.Name };
            case PdfBytes b:
                return new TElPDFString(file) { Str = Encoding.Latin1.GetString(b.Value) };
            case double d:
                return new TElPDFReal(file) { RealValue = d };
            default:
                return new TElPDFObject(file);
        }
    }

    /// <summary>Converts a PDFsharp object into the stand-in's syntax objects (indirect ones as references).</summary>
    public static object FromSharp(PdfItem item, bool top = false)
    {
        if (!top && item is PdfObject { IsIndirect: true } indirect)
            return new PdfRef(indirect.Reference.ObjectNumber, indirect.Reference.GenerationNumber);
        switch (item)
        {
            case null:
            case PdfNull:
                return null;
            case PdfReference r:
                return new PdfRef(r.ObjectNumber, r.GenerationNumber);
            case PdfDictionary d:
            {
                var dict = new Dictionary<string, object>();
                foreach (string key in d.Elements.Keys)
                    dict[key.TrimStart('/')] = FromSharp(d.Elements[key]);
                if (d.Stream == null)
                    return dict;
                var stream = new PdfStreamValue { Data = d.Stream.Value, Encoded = true };
                foreach (var entry in dict)
                    stream.Dict[entry.Key] = entry.Value;
                return stream;
            }
            case PdfArray a:
                return a.Elements.Select(e => FromSharp(e)).ToList();
            case PdfName n:
                return new PdfNameValue(n.Value.TrimStart('/'));
            case PdfString s:
                return new PdfBytes(TextString(s.Value, s.Encoding == PdfStringEncoding.Unicode));
            case PdfInteger i:
                return (double)i.Value;
            case PdfLongInteger l:
                return (double)l.Value;
            case PdfReal r:
                return r.Value;
            case PdfBoolean b:
                return b.Value;
            default:
                return new PdfRaw(item.ToString());
        }
    }

    /// <summary>A text string: UTF-16BE with a byte order mark when it holds characters beyond Latin-1.</summary>
    public static byte[] TextString(string text, bool unicode = false)
    {
        text ??= string.Empty;
        if (!unicode && text.All(c => c < 256))
            return Encoding.Latin1.GetBytes(text);
        return new byte[] { 0xFE, 0xFF }.Concat(Encoding.BigEndianUnicode.GetBytes(text)).ToArray();
    }
}
