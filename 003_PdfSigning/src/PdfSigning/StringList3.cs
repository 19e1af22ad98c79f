/*
 * Reads and writes a SEQUENCE made only of OIDs, kept as dotted strings in Items in stream order;
 * Read appends to Items without clearing it.
 */
using System.Collections.Generic;

namespace PdfSigning
{
    internal class StringList3
    {
        public List<string> Items = new List<string>();

        public void Read(Asn1Reader reader)
        {
            reader.BeginSequence();
            while (reader.HasMoreChildren())
            {
                Items.Add(reader.ReadOid());
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            for (int i = 0; i < Items.Count; i++)
            {
                writer.WriteOid(Items[i]);
            }
            writer.EndSequence();
        }
    }
}
