/*
 * Reads and writes one attribute type-and-value pair of a distinguished name: an OID followed by a
 * string whose ASN.1 string tag is remembered in _tag. Read decodes the string according to that
 * tag, keeps the raw value bytes in Encoded, and stores Value in quoted form when it holds special
 * characters. Write undoes the quoting, maps a friendly type name back to its OID, and picks a
 * string tag for pairs that were built in code rather than read. DistinguishedName and
 * RelativeName use these pairs for parsing, formatting and comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PdfSigning
{
    internal class AttributeValuePair
    {
        public string Type = "";
        public string Value = "";
        /// <summary>
        /// Universal tag of the value string. 0 means the pair was not read from ASN.1, which makes
        /// Write choose a tag.
        /// </summary>
        private int _tag;

        /// <summary>
        /// Raw encoding of the value element, captured between BeginRawData and EndRawData. It
        /// stays null for pairs built from text.
        /// </summary>
        public byte[] Encoded;

        public void Read(Asn1Reader reader)
        {

            reader.BeginSequence();
            Type = reader.ReadOid();
            reader.BeginRawData();
            _tag = reader.PeekTagByte();
            // The tags map as 19 PrintableString, 4 OCTET STRING, 12 UTF8String, 22 IA5String
            // (read with ReadVisibleString), 20 TeletexString and 30 BMPString. OCTET STRING and
            // any unknown tag are read as ASCII.
            switch (_tag)
            {
                case 19:
                    Value = reader.ReadAsciiString();
                    break;

                case 4:
                    Value = reader.ReadAsciiString();
                    break;

                case 12:
                    Value = reader.ReadUtf8String();
                    break;

                case 22:
                    Value = reader.ReadVisibleString();
                    break;

                case 20:
                    Value = reader.ReadTeletexString();
                    break;

                case 30:
                    Value = reader.ReadBmpString();
                    break;

                default:
                    Value = reader.ReadAsciiString();
                    break;
            }
            Encoded = reader.EndRawData();
            // Escaping happens after Encoded is captured, so Encoded keeps the bytes as stored
            // while Value may gain quotes.
            Value = Escape(Value);
            reader.EndSequence();

        }

        public void Write(Asn1Writer writer)
        {
            // Once _tag is set it is kept, so a pair read as UTF8String is written back as
            // UTF8String even if Value was changed since.
            if (_tag == 0)
            {
                _tag = ResolveTag(Type, Value);
            }
            string text = Unescape(Value);
            writer.BeginSequence();
            // Type may be a friendly name that came from parsed text. LookupAlias turns it into
            // its OID when the name table knows it.
            writer.WriteOid(LookupAlias(Type));
            if (_tag == 12)
            {
                writer.WriteUtf8String(text);
            }
            else if (_tag == 19)
            {
                writer.WritePrintableString(text);
            }
            else if (_tag == 4)
            {
                writer.WriteOctetStringValue(text);
            }
            else if (_tag == 22)
            {
                writer.WriteIA5String(text);
            }
            else if (_tag == 20)
            {
                writer.WriteTeletexString(text);
            }
            else if (_tag == 30)
            {
                writer.WriteBmpString(text);
            }
            else
            {
                throw new PdfException(445, "CAsnAttributeTypeAndValue: unsupported tag value '" + _tag.ToString() + "'");
            }
            writer.EndSequence();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is AttributeValuePair))
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            AttributeValuePair other = (AttributeValuePair)obj;
            // Equality needs the same tag, the same type and the same escaped value. A pair read
            // from ASN.1 therefore differs from an otherwise equal pair built from text until
            // Write has set the built pair's tag.
            if (_tag != other._tag || !Type.Equals(other.Type))
            {
                return false;
            }
            else
            {
                if (Value.Equals(other.Value))
                {
                    return true;
                }
            }
            return false;
        }

        public static int ResolveTag(string type, string value)
        {
            // Four fixed attribute-type OIDs always get IA5String (22). Any other value becomes
            // PrintableString (19) when the writer accepts every one of its characters, and
            // UTF8String (12) otherwise.
            if (type.Equals("1.2.840.113549.1.9.1") || type.Equals("0.9.2342.19200300.100.1.25") || type.Equals("0.9.2342.19200300.100.1.3") || type.Equals("1.2.840.113549.1.9.2"))
            {
                return 22;
            }
            if (Asn1Writer.IsPrintableString(value))
            {
                return 19;
            }
            return 12;
        }

        public static string Escape(string value)
        {
            string text = value;
            // The whole value is quoted when it contains any of , + = # < > or a double quote, or
            // when it begins or ends with a space; inner double quotes get a backslash. For
            // example, Acme, Inc becomes "Acme, Inc" and a"b becomes "a\"b".
            if (text.Contains(",") || text.Contains("+") || text.Contains("=") || text.Contains("#") || text.Contains("<") || text.Contains(">") || text.Contains("\"") || text.StartsWith(" ", StringComparison.Ordinal) || text.EndsWith(" ", StringComparison.Ordinal))
            {
                if (text.Contains("\""))
                {
                    text = text.Replace("\"", "\\\"");
                }
                return "\"" + text + "\"";
            }
            return text;
        }

        public static string Unescape(string value)
        {
            string text = value;
            // Only a value that both starts and ends with a quote is unwrapped. The text between
            // the quotes then has each \" turned back into a plain quote, reversing Escape.
            if (text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal))
            {
                text = StringUtil.Substring(text, 1, text.Length - 1);
                if (text.Contains("\\\""))
                {
                    text = text.Replace("\\\"", "\"");
                }
            }
            return text;
        }

        public static string LookupAlias(string name)
        {
            IEnumerator keys;
            // Scans the entries of Asn1Element2.OidNames and returns the first OID whose name
            // equals the argument, ignoring case. A name with no match comes back unchanged, so a
            // dotted OID passes through when no alias equals it.
            keys = CoreUtilities.GetDictionaryKeyEnumerator(Asn1Element2.OidNames);
            while (keys.MoveNext())
            {
                string oid = (string)keys.Current;
                string alias = (string)CoreUtilities.SyncGet(Asn1Element2.OidNames, oid);
                if (StringUtil.EqualsIgnoreCase(name, alias))
                {
                    return oid;
                }
            }
            return name;
        }
    }
}
