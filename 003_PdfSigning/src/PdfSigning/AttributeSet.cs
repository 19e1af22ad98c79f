/*
 * Holds an ordered list of attributes and converts it to and from a DER element. The tag defaults
 * to 49 (a SET) but can be changed, as SignerInfo does with 160 and 161 for its implicitly tagged
 * attribute blocks. Attributes can be added whole, from an OID plus one pre-encoded value, or
 * built incrementally. For the incremental path, BeginAttribute hands out a fresh writer, the
 * caller writes one value into it, and EndAttribute stores the writer's bytes as that attribute's
 * single value.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    // A set of Attributes [record]
    class AttributeSet
    {
        /// <summary>
        /// Kept in insertion order; Encode writes them in this order without sorting.
        /// </summary>
        private List<Attribute> attributes = new List<Attribute>();
        public int Tag = 49;
        /// <summary>
        /// These hold the attribute being built between BeginAttribute and EndAttribute; both are
        /// null when nothing is pending.
        /// </summary>
        private Asn1Writer pendingWriter;
        private Attribute pendingAttribute;

        public AttributeSet() : this(49) { }

        public AttributeSet(int tag)
        {
            Tag = tag;
        }

        // Decodes an Attributes [record]
        public void Decode(Asn1Reader reader)
        {
            attributes.Clear();
            // Existing attributes are cleared first, and the element must then carry the current
            // Tag, so the tag has to be set before decoding.
            reader.ExpectTag(Tag);
            while (reader.HasMoreChildren()) {
                Attribute attribute = new Attribute();
                attribute.Decode(reader);
                attributes.Add(attribute);
            }
            reader.EndElement();
        }

        // Encodes an Attributes [record]
        public void Encode(Asn1Writer writer)
        {
            writer.BeginElement(Tag);
            for (int i = 0; i < attributes.Count; i++) {
                Attribute attribute = attributes[i];
                attribute.Encode(writer);
            }
            writer.EndElement();
        }

        public void Reset()
        {
            // Also restores the default SET tag and drops any pending attribute, so a half-built
            // attribute is discarded.
            attributes.Clear();
            Tag = 49;
            pendingWriter = null;
            pendingAttribute = null;
        }

        public int GetAttributeCount()
        {
            return attributes.Count;
        }

        public Attribute GetAttribute(int i)
        {
            return attributes[i];
        }

        // Finds the attribute with the given attribute type 'oid'. Returns null if not found.
        public Attribute FindAttribute(string oid)
        {
            // This is a linear scan, so with duplicate OIDs the earliest added attribute is
            // returned.
            int count = attributes.Count;
            for (int i = 0; i < count; i++) {
                Attribute attribute = attributes[i];
                if (attribute.Oid.Equals(oid)) return attribute;
            }
            return null;
        }

        // Returns True if an attribute with the given 'attributeType' OID exists.
        public bool ContainsAttribute(string oid)
        {
            return (FindAttribute(oid) != null);
        }

        // Adds a new Attribute with the given 'attributeType OID' and 'value'.
        public void AddAttribute(string oid, byte[] value)
        {
            // The value must already be a complete DER element, since Encode writes it back
            // verbatim through WriteRaw.
            Attribute attribute = new Attribute();
            attribute.Oid = oid;
            attribute.Values.Add(value);
            attributes.Add(attribute);
        }

        public void AddAttributeEntry(Attribute attribute)
        {
            attributes.Add(attribute);
        }

        public void CopyFrom(AttributeSet other)
        {
            // Copies the list of references, not the Attribute objects, so both sets share the
            // same Attribute instances afterwards; this set's pending state is left as it was.
            Tag = other.Tag;
            attributes.Clear();
            attributes.AddRange(other.attributes);
        }

        public Asn1Writer BeginAttribute(string oid)
        {
            // Calling this again before EndAttribute replaces the pending attribute and writer,
            // losing whatever was written to the earlier one.
            pendingAttribute = new Attribute();
            pendingAttribute.Oid = oid;
            pendingWriter = new Asn1Writer();
            return pendingWriter;
        }

        public void EndAttribute()
        {
            // Without a matching BeginAttribute this does nothing. The whole writer contents
            // become one value. The attribute joins the list only here, so FindAttribute cannot
            // see it before this call.
            if (pendingWriter != null && pendingAttribute != null) {
                pendingAttribute.Values.Add(pendingWriter.ToArray());
                attributes.Add(pendingAttribute);
                pendingWriter = null;
                pendingAttribute = null;
            }
        }

        public byte[] GetEncoded()
        {
            // Encodes into a fresh writer, so the result is the complete element including the
            // current Tag.
            Asn1Writer writer = new Asn1Writer();
            Encode(writer);
            return writer.ToArray();
        }
    }
}
