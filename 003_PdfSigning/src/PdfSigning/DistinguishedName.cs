/*
 * Models a distinguished name as an ordered list of relative names and converts it between DER and
 * a comma-separated text form. The ASN.1 side reads and writes a SEQUENCE of SETs through
 * RelativeName. The text side formats entries using OID friendly names and parses type=value
 * pairs. The static Encode and Decode chain the parser with the writer, or the reader with the
 * formatter. Equality ignores entry order; TbsCertificate relies on it to compare issuers and
 * subjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning
{
    internal class DistinguishedName
    {
        /// <summary>
        /// Entries keep stream order; FormatEntries can reverse them for display.
        /// </summary>
        public List<RelativeName> Entries = new List<RelativeName>();

        public void ReadSequence(Asn1Reader reader)
        {
            ReadSequenceTagged(reader, 48);
        }

        /// <summary>
        /// Reads relative names until the element has no more children and appends them to Entries,
        /// so reading twice into one instance accumulates entries.
        /// </summary>
        public void ReadSequenceTagged(Asn1Reader reader, int tag)
        {
            reader.ExpectTag(tag);
            while (reader.HasMoreChildren())
            {
                RelativeName entry = new RelativeName();
                entry.ReadEntry(reader);
                Entries.Add(entry);
            }
            reader.EndElement();
        }

        public void WriteSequence(Asn1Writer writer)
        {
            WriteSequenceTagged(writer, 48);
        }

        public void WriteSequenceTagged(Asn1Writer writer, int tag)
        {
            writer.BeginElement(tag);
            for (int i = 0; i < Entries.Count; i++)
            {
                Entries[i].WriteEntry(writer);
            }
            writer.EndElement();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DistinguishedName))
            {
                return false;
            }
            DistinguishedName other = (DistinguishedName)obj;
            // The counts must match, then each own entry has to occur somewhere in the other list.
            // Order is ignored and one match may serve several entries, so [A, A] equals [A, B]
            // while [A, B] does not equal [A, A].
            int count = Entries.Count;
            if (other.Entries.Count != count)
            {
                return false;
            }
            {
                bool found;
                int i;
                i = 0;
                for (; i < count; i++)
                {
                    RelativeName entry = Entries[i];
                    found = false;
                    for (int j = 0; j < count; j++)
                    {
                        RelativeName otherEntry = other.Entries[j];
                        if (entry.Equals(otherEntry))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override string ToString()
        {
            return FormatEntries(false, false);
        }

        /// <summary>
        /// Builds the text form. Attributes of one relative name are joined by a space and relative
        /// names by ", ". For example, entries a=1 and b=2 give "a=1, b=2", or "b=2, a=1" when
        /// reverse prepends each new entry.
        /// </summary>
        public string FormatEntries(bool useHex, bool reverse)
        {
            string result;
            result = "";
            for (int i = 0; i < Entries.Count; i++)
            {
                RelativeName entry = Entries[i];
                string text;
                text = "";
                for (int j = 0; j < entry.Attributes.Count; j++)
                {
                    AttributeValuePair attribute = entry.Attributes[j];
                    string type;
                    type = attribute.Type;
                    string value;
                    value = "";
                    bool known;
                    known = false;
                    // Known OIDs are shown by their name from Asn1Element2. Unknown ones keep the
                    // dotted OID and, when useHex is set, show the raw value bytes as "#" plus hex
                    // instead of the decoded string.
                    if (Asn1Element2.LookupOidName(type) != null)
                    {
                        type = Asn1Element2.LookupOidName(type);
                        known = true;
                    }
                    if (!known && useHex)
                    {
                        value = "#" + StringUtil.ToHex(attribute.Encoded);
                    }
                    else
                    {
                        value = attribute.Value;
                    }
                    text = text + (text.Length > 0 ? " " : "") + type + "=" + value;
                }
                if (reverse)
                {
                    result = text + (result.Length > 0 ? ", " : "") + result;
                }
                else
                {
                    result = result + (result.Length > 0 ? ", " : "") + text;
                }
            }
            return result;
        }

        /// <summary>
        /// Parses text such as "x=a, y=b" into one single-attribute relative name per
        /// comma-separated part, appending them to any entries already present.
        /// </summary>
        public void ParseEntries(string text)
        {
            Utilities.StringBuilderLite type = new Utilities.StringBuilderLite();
            Utilities.StringBuilderLite value = new Utilities.StringBuilderLite();
            bool inType;
            inType = true;
            bool inQuotes;
            inQuotes = false;
            bool complete;
            complete = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // In the type part, spaces are dropped and "=" switches to the value part, so the
                // blank after a comma never reaches the next type.
                if (inType)
                {
                    if (ch == '=')
                    {
                        inType = false;
                    }
                    else if (ch != ' ')
                    {
                        type.Append(ch);
                    }
                }
                else
                {
                    // Quote characters are kept in the value and only toggle inQuotes, so a comma
                    // inside quotes stays part of the value. Unescape strips the quotes when the
                    // pair is written.
                    if (inQuotes)
                    {
                        if (ch == '"')
                        {
                            inQuotes = false;
                            value.Append(ch);
                        }
                        else
                        {
                            value.Append(ch);
                        }
                    }
                    else if (ch == '"')
                    {
                        inQuotes = true;
                        value.Append(ch);
                    }
                    else if (ch == ',')
                    {
                        inType = true;
                        complete = true;
                    }
                    else
                    {
                        value.Append(ch);
                    }
                    // The last character also ends the entry, after it has been appended. A
                    // trailing comma therefore yields no extra empty entry, and text that ends in
                    // the type part or right at "=" yields no entry for that part.
                    if (i == text.Length - 1)
                    {
                        complete = true;
                    }
                    if (complete)
                    {
                        RelativeName entry = new RelativeName();
                        // Pairs built here keep _tag 0 and a null Encoded, so Write later picks
                        // their string type through ResolveTag.
                        AttributeValuePair attribute = new AttributeValuePair();
                        attribute.Type = type.GetText();
                        attribute.Value = value.GetText();
                        entry.Attributes.Add(attribute);
                        Entries.Add(entry);
                        complete = false;
                        type = new Utilities.StringBuilderLite();
                        value = new Utilities.StringBuilderLite();
                    }
                }
            }
        }

        /// <summary>
        /// Converts text to DER: parses it into a fresh name and writes that name as a SEQUENCE
        /// (48) of SETs.
        /// </summary>
        public static byte[] Encode(string text)
        {
            DistinguishedName name = new DistinguishedName();
            name.ParseEntries(text);
            Asn1Writer writer = new Asn1Writer();
            name.WriteSequenceTagged(writer, 48);
            return writer.ToArray();
        }

        /// <summary>
        /// Reads a DER SEQUENCE into a fresh name and formats it with the given hex and order
        /// options.
        /// </summary>
        public static string Decode(byte[] data, bool useHex, bool reverse)
        {
            DistinguishedName name = new DistinguishedName();
            name.ReadSequence(new Asn1Reader(data));
            return name.FormatEntries(useHex, reverse);
        }
    }
}
