// Stand-in for the SBPDF namespace that 001 imports: the PDF syntax that the stand-in reads and
// writes itself (the trailer and encryption dictionary of a file, and the objects of an
// incremental update), beside what PDFsharp reads.
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace SBPDF;

internal sealed record PdfRef(int Number, int Generation);

internal sealed record PdfNameValue(string Name);

/// <summary>A string's bytes; Plain strings are never encrypted (a signature's Contents).</summary>
internal sealed record PdfBytes(byte[] Value, bool Plain = false);

/// <summary>Text written as it stands (a number already formatted, a placeholder).</summary>
internal sealed record PdfRaw(string Text);

internal sealed class PdfStreamValue
{
    public Dictionary<string, object> Dict { get; } = new();
    public byte[] Data { get; set; }

    /// <summary>The data is already in its final encoding (taken from a file), so it is not compressed again.</summary>
    public bool Encoded { get; set; }
}

/// <summary>Reads direct objects, the trailer and single indirect objects from a file's bytes.</summary>
internal sealed class PdfSyntaxReader
{
    private readonly byte[] data;
    private int pos;

    public PdfSyntaxReader(byte[] data)
    {
        this.data = data;
    }

    /// <summary>The offset given by the last startxref of the file.</summary>
    public long LastStartXref()
    {
        int at = LastIndexOf("startxref", data.Length);
        if (at < 0)
            throw new InvalidDataException("The file has no startxref.");
        pos = at + "startxref".Length;
        return Convert.ToInt64(ReadObject());
    }

    /// <summary>The trailer of the last section: a trailer dictionary or the dictionary of an xref stream.</summary>
    public Dictionary<string, object> LastTrailer()
    {
        long start = LastStartXref();
        pos = (int)start;
        SkipWhite();
        if (Matches("xref"))
        {
            int at = IndexOf("trailer", pos);
            if (at < 0)
                throw new InvalidDataException("The file has no trailer.");
            pos = at + "trailer".Length;
            return (Dictionary<string, object>)ReadObject();
        }

        return ReadIndirectAt(pos) switch
        {
            PdfStreamValue s => s.Dict,
            Dictionary<string, object> d => d,
            _ => throw new InvalidDataException("The xref section is neither a table nor a stream.")
        };
    }

    /// <summary>The last definition of the object in the file (objects outside object streams only).</summary>
    public object FindObject(int number)
    {
        byte[] header = Encoding.ASCII.GetBytes(number.ToString(CultureInfo.InvariantCulture) + " ");
        for (int at = data.Length - header.Length; at >= 0; at--)
        {
            if (data[at] != header[0] || (at > 0 && !IsWhite(data[at - 1]) && !IsDelimiter(data[at - 1])))
                continue;
            if (!data.AsSpan(at, header.Length).SequenceEqual(header))
                continue;
            pos = at + header.Length;
            SkipWhite();
            int genStart = pos;
            while (pos < data.Length && char.IsDigit((char)data[pos]))
                pos++;
            if (pos == genStart)
                continue;
            SkipWhite();
            if (Matches("obj"))
                return ReadIndirectAt(at);
        }

        return null;
    }

    /// <summary>Resolves a reference through FindObject; anything else is returned as it is.</summary>
    public object Resolve(object value) => value is PdfRef r ? FindObject(r.Number) : value;

    private object ReadIndirectAt(int at)
    {
        pos = at;
        ReadObject();
        ReadObject();
        SkipWhite();
        if (!Matches("obj"))
            throw new InvalidDataException($"No object at offset {at}.");
        pos += 3;
        object value = ReadObject();
        SkipWhite();
        if (value is Dictionary<string, object> dict && Matches("stream"))
        {
            pos += 6;
            if (data[pos] == '\r')
                pos++;
            if (data[pos] == '\n')
                pos++;
            int save = pos;
            int length = Convert.ToInt32(Resolve(dict["Length"]));
            pos = save;
            var stream = new PdfStreamValue { Data = data.AsSpan(pos, length).ToArray() };
            foreach (var item in dict)
                stream.Dict[item.Key] = item.Value;
            return stream;
        }

        return value;
    }

    public object ReadObject()
    {
        SkipWhite();
        byte c = data[pos];
        switch (c)
        {
            case (byte)'/':
                return new PdfNameValue(ReadName());
            case (byte)'(':
                return new PdfBytes(ReadLiteralString());
            case (byte)'[':
            {
                pos++;
                var list = new List<object>();
                while (true)
                {
                    SkipWhite();
                    if (data[pos] == ']')
                    {
                        pos++;
                        return list;
                    }

                    list.Add(ReadObject());
                }
            }
            case (byte)'<' when data[pos + 1] == '<':
            {
                pos += 2;
                var dict = new Dictionary<string, object>();
                while (true)
                {
                    SkipWhite();
                    if (data[pos] == '>' && data[pos + 1] == '>')
                    {
                        pos += 2;
                        return dict;
                    }

                    string key = ReadName();
                    dict[key] = ReadObject();
                }
            }
            case (byte)'<':
                return new PdfBytes(ReadHexString());
        }

        string token = ReadToken();
        if (token == "true" || token == "false")
            return token == "true";
        if (token == "null")
            return null;
        if (!double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            throw new InvalidDataException($"Unexpected token '{token}'.");

        // "n g R" is a reference.
        int save = pos;
        SkipWhite();
        string second = pos < data.Length && char.IsDigit((char)data[pos]) ? ReadToken() : null;
        if (second != null)
        {
            SkipWhite();
            if (pos < data.Length && data[pos] == 'R' && (pos + 1 >= data.Length || IsWhite(data[pos + 1]) || IsDelimiter(data[pos + 1])))
            {
                pos++;
                return new PdfRef((int)number, int.Parse(second, CultureInfo.InvariantCulture));
            }
        }

        pos = save;
        return number;
    }

    private string ReadName()
    {
        pos++;
        var sb = new StringBuilder();
        while (pos < data.Length && !IsWhite(data[pos]) && !IsDelimiter(data[pos]))
        {
            if (data[pos] == '#' && pos + 2 < data.Length)
            {
                sb.Append((char)Convert.ToByte(Encoding.ASCII.GetString(data, pos + 1, 2), 16));
                pos += 3;
            }
            else
            {
                sb.Append((char)data[pos++]);
            }
        }

        return sb.ToString();
    }

    private string ReadToken()
    {
        int start = pos;
        while (pos < data.Length && !IsWhite(data[pos]) && !IsDelimiter(data[pos]))
            pos++;
        return Encoding.ASCII.GetString(data, start, pos - start);
    }

    private byte[] ReadHexString()
    {
        pos++;
        var hex = new StringBuilder();
        while (data[pos] != '>')
        {
            if (!IsWhite(data[pos]))
                hex.Append((char)data[pos]);
            pos++;
        }

        pos++;
        if (hex.Length % 2 == 1)
            hex.Append('0');
        return Convert.FromHexString(hex.ToString());
    }

    private byte[] ReadLiteralString()
    {
        pos++;
        var result = new List<byte>();
        int depth = 0;
        while (true)
        {
            byte c = data[pos++];
            if (c == '\\')
            {
                byte e = data[pos++];
                switch (e)
                {
                    case (byte)'n': result.Add(10); break;
                    case (byte)'r': result.Add(13); break;
                    case (byte)'t': result.Add(9); break;
                    case (byte)'b': result.Add(8); break;
                    case (byte)'f': result.Add(12); break;
                    case (byte)'\r':
                        if (data[pos] == '\n')
                            pos++;
                        break;
                    case (byte)'\n':
                        break;
                    default:
                        if (e >= '0' && e <= '7')
                        {
                            int value = e - '0';
                            for (int i = 0; i < 2 && data[pos] >= '0' && data[pos] <= '7'; i++)
                                value = value * 8 + (data[pos++] - '0');
                            result.Add((byte)value);
                        }
                        else
                        {
                            result.Add(e);
                        }

                        break;
                }
            }
            else if (c == '(')
            {
                depth++;
                result.Add(c);
            }
            else if (c == ')')
            {
                if (depth-- == 0)
                    return result.ToArray();
                result.Add(c);
            }
            else
            {
                result.Add(c);
            }
        }
    }

    private void SkipWhite()
    {
        while (pos < data.Length)
        {
            if (IsWhite(data[pos]))
            {
                pos++;
            }
            else if (data[pos] == '%')
            {
                while (pos < data.Length && data[pos] != '\n' && data[pos] != '\r')
                    pos++;
            }
            else
            {
                break;
            }
        }
    }

    private bool Matches(string word) =>
        pos + word.Length <= data.Length && Encoding.ASCII.GetString(data, pos, word.Length) == word;

    private int LastIndexOf(string word, int before)
    {
        byte[] w = Encoding.ASCII.GetBytes(word);
        return data.AsSpan(0, before).LastIndexOf(w);
    }

    private int IndexOf(string word, int from)
    {
        int at = data.AsSpan(from).IndexOf(Encoding.ASCII.GetBytes(word));
        return at < 0 ? -1 : at + from;
    }

    private static bool IsWhite(byte c) => c is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelimiter(byte c) => c is (byte)'(' or (byte)')' or (byte)'<' or (byte)'>' or (byte)'['
        or (byte)']' or (byte)'{' or (byte)'}' or (byte)'/' or (byte)'%';
}

/// <summary>Writes objects (in the shapes PdfSyntaxReader returns) with the file's encryption, if any.</summary>
internal sealed class PdfSyntaxWriter
{
    private readonly MemoryStream output;
    private readonly PdfStandardEncryption encryption;
    private readonly bool compress;

    public PdfSyntaxWriter(MemoryStream output, PdfStandardEncryption encryption, bool compress)
    {
        this.output = output;
        this.encryption = encryption;
        this.compress = compress;
    }

    /// <summary>Offset (in the output) of the last plain string written.</summary>
    public long PlainStringStart { get; private set; }

    public long PlainStringEnd { get; private set; }

    public long Position => output.Position;

    public void WriteRaw(string text) => output.Write(Encoding.Latin1.GetBytes(text));

    public void WriteIndirect(int number, object value)
    {
        WriteRaw($"{number} 0 obj\n");
        if (value is PdfStreamValue stream)
        {
            byte[] body = stream.Data ?? Array.Empty<byte>();
            if (compress && !stream.Encoded && !stream.Dict.ContainsKey("Filter"))
            {
                body = Deflate(body);
                stream.Dict["Filter"] = new PdfNameValue("FlateDecode");
            }

            if (encryption != null)
                body = encryption.Encrypt(number, 0, body);
            stream.Dict["Length"] = (double)body.Length;
            Write(number, stream.Dict);
            WriteRaw("\nstream\n");
            output.Write(body);
            WriteRaw("\nendstream");
        }
        else
        {
            Write(number, value);
        }

        WriteRaw("\nendobj\n");
    }

    /// <summary>Writes a direct object (a trailer), outside any indirect object.</summary>
    public void WriteValue(object value) => Write(0, value);

    private void Write(int number, object value)
    {
        switch (value)
        {
            case null:
                WriteRaw("null");
                break;
            case bool b:
                WriteRaw(b ? "true" : "false");
                break;
            case double d:
                WriteRaw(FormatNumber(d));
                break;
            case int i:
                WriteRaw(i.ToString(CultureInfo.InvariantCulture));
                break;
            case PdfRaw raw:
                WriteRaw(raw.Text);
                break;
            case PdfRef r:
                WriteRaw($"{r.Number} {r.Generation} R");
                break;
            case PdfNameValue n:
                WriteRaw(EncodeName(n.Name));
                break;
            case PdfBytes s:
            {
                byte[] bytes = s.Plain || encryption == null ? s.Value : encryption.Encrypt(number, 0, s.Value);
                if (s.Plain)
                    PlainStringStart = output.Position;
                WriteRaw("<" + Convert.ToHexString(bytes) + ">");
                if (s.Plain)
                    PlainStringEnd = output.Position;
                break;
            }
            case List<object> list:
                WriteRaw("[");
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0)
                        WriteRaw(" ");
                    Write(number, list[i]);
                }

                WriteRaw("]");
                break;
            case Dictionary<string, object> dict:
                WriteRaw("<<");
                foreach (var item in dict.Where(i => i.Value != null))
                {
                    WriteRaw(EncodeName(item.Key) + " ");
                    Write(number, item.Value);
                    WriteRaw("\n");
                }

                WriteRaw(">>");
                break;
            default:
                throw new NotSupportedException($"Cannot write a {value.GetType().Name} into a PDF.");
        }
    }

    internal static string FormatNumber(double d) =>
        Math.Abs(d - Math.Round(d)) < 1e-9
            ? ((long)Math.Round(d)).ToString(CultureInfo.InvariantCulture)
            : d.ToString("0.####", CultureInfo.InvariantCulture);

    internal static string EncodeName(string name)
    {
        var sb = new StringBuilder("/");
        foreach (char c in name)
        {
            if (c < 33 || c > 126 || "()<>[]{}/%#".Contains(c))
                sb.Append('#').Append(((int)c & 0xFF).ToString("X2"));
            else
                sb.Append(c);
        }

        return sb.ToString();
    }

    internal static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true))
            z.Write(data);
        return ms.ToArray();
    }
}
