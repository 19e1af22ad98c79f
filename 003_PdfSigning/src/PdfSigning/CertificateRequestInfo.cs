/*
 * Reads and writes a SEQUENCE of an integer, a time string and an optional extension list. The
 * integer's content bytes are kept in Version and the time in Label.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
    internal class CertificateRequestInfo
    {
        public List<Extension2> Extensions;

        public void Read(Asn1Reader reader)
        {

            reader.BeginSequence();
            Version = reader.ReadContent();
            Label = reader.ReadTimeString();
            // Any child left after the time is read as the extension list.
            if (reader.HasMoreChildren())
            {
                Extensions = new List<Extension2>();
                Extension2.ReadList(reader, Extensions);
            }
            reader.EndSequence();
        }

        public void Write(Asn1Writer writer)
        {
            writer.BeginSequence();
            writer.WriteIntegerBytes(Version);
            writer.WriteTime(Label);
            if (Extensions != null)
            {
                Extension2.WriteList(Extensions, writer);
            }
            writer.EndSequence();
        }

        /// <summary>
        /// These defaults, an empty byte array and an empty string, hold until Read replaces them.
        /// </summary>
        public byte[] Version = SecurityProviderBase.EmptyBytes;
        public string Label = "";
    }
}
