/*
 * Represents one relative distinguished name, a SET of attribute type-and-value pairs, with
 * reading, writing and the order-independent comparison that DistinguishedName.Equals relies on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfSigning
{
    internal class RelativeName
    {
        public List<AttributeValuePair> Attributes = new List<AttributeValuePair>();

        public void ReadEntry(Asn1Reader reader)
        {
            reader.BeginSet();
            // Reads pairs until the SET has no more children. A SET with several pairs yields a
            // multi-valued entry, which ParseEntries never builds from text.
            while (reader.HasMoreChildren())
            {
                AttributeValuePair attribute = new AttributeValuePair();
                attribute.Read(reader);
                Attributes.Add(attribute);
            }
            reader.EndSet();
        }

        public void WriteEntry(Asn1Writer writer)
        {
            writer.BeginSet();
            for (int i = 0; i < Attributes.Count; i++)
            {
                // Pairs are written in list order, with no sorting of the SET content here.
                Attributes[i].Write(writer);
            }
            writer.EndSet();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RelativeName))
            {
                return false;
            }
            if (this == obj)
            {
                return true;
            }
            RelativeName other = (RelativeName)obj;
            // As in DistinguishedName, the counts must match and each own pair must appear in the
            // other list. Because one match may serve several pairs, the result can differ by
            // direction when a list has duplicates.
            int count = Attributes.Count;
            if (count != other.Attributes.Count)
            {
                return false;
            }
            {
                bool found;
                int i;
                i = 0;
                for (; i < count; i++)
                {
                    AttributeValuePair attribute = Attributes[i];
                    found = false;
                    for (int j = 0; j < count; j++)
                    {
                        if (attribute.Equals(other.Attributes[j]))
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
    }
}
