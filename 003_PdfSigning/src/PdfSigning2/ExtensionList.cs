using App.CertificateStorage;

namespace PdfSigning2
{
    /// <summary>
    /// A class that represents a collection of TlsExtension instances.
    /// </summary>
    internal class ExtensionList
    {
        /// <summary>
        /// Order is kept, and Serialize writes extensions in insertion order. Duplicate types are
        /// allowed, and Find returns the first.
        /// </summary>
        public ObjectList Items = new ObjectList();

        /// <summary>
        /// Adds the provided extension
        /// </summary>
        /// <param name="extension">an extension</param>
        public void Add(TlsExtension extension)
        {
            Items.Add(extension);
        }

        /// <summary>
        /// Gets the number of extension present in this collection
        /// </summary>
        /// <returns>the number of extensions</returns>
        public int GetCount()
        {
            return Items.Count;
        }

        /// <summary>
        /// Gets the indexed extension
        /// </summary>
        /// <param name="index">the index -- which should be less than Count</param>
        /// <returns>the extension</returns>
        public TlsExtension GetAt(int index)
        {
            return (TlsExtension)Items[index];
        }

        /// <summary>
        /// Gets an extension by type
        /// </summary>
        /// <param name="type">the extension type to find</param>
        /// <returns>the found extension</returns>
        public TlsExtension Find(int type)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                TlsExtension candidate = (TlsExtension)Items[i];
                if (candidate.extensionType == type)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries to find the specified extension type, if not found and add is
        /// true, a new TlsExtension instance is created, added to the collection, and
        /// returned.
        /// </summary>
        /// <param name="type">the extension type to search for</param>
        /// <param name="add">true if a new extension element should be created and
        /// added to the collection if the search otherwise fails</param>
        /// <returns>the found extension</returns>
        public TlsExtension FindOrCreate(int type, bool add)
        {
            TlsExtension exElement = Find(type);
            if (exElement == null && add)
            {
                Items.Add(new TlsExtension());
                exElement = (TlsExtension)Items[Items.Count - 1];
                exElement.extensionType = type;
            }
            return exElement;
        }

        /// <summary>
        /// Determines if a extension instance exists that matches the specified type
        /// </summary>
        /// <param name="type">the type of extension instance to find</param>
        /// <returns>true if there is an instance whose extension type matches the one specified</returns>
        public bool Contains(int type)
        {
            return Find(type) != null;
        }

        // parses the contents of a stream into the structures described in 4.2 Extensions
        // and drops the values into the collection
        public void Parse(PacketBuffer buffer)
        {
            // n is the byte length of the whole extension block; each entry takes 2 type bytes, 2
            // length bytes and its body.
            int n = buffer.ReadUInt16();
            while (n > 0)
            {
                int nLength;
                TlsExtension ex = new TlsExtension();
                ex.extensionType = buffer.ReadUInt16(); // ext type
                nLength = buffer.ReadUInt16();
                ex.data = buffer.ReadBytes(nLength);
                Items.Add(ex);
                // A total that does not match the entries keeps the loop reading past the block.
                n -= 2 + 2 + ex.data.Length;
            }
        }

        // populates buffer for writing
        public byte[] Serialize()
        {
            PacketBuffer uiBuffer = new PacketBuffer();
            // Placeholder for the block length, filled in once all entries are written.
            uiBuffer.WriteUInt16(0); // initialize buffer with zero length

            // write the extensions
            for (int i = 0; i < Items.Count; i++)
            {
                TlsExtension ex = (TlsExtension)Items[i];
                uiBuffer.WriteUInt16(ex.extensionType); // ext type
                uiBuffer.WriteUInt16(ex.data.Length);
                if (ex.data.Length != 0)
                {
                    uiBuffer.WriteBytes(ex.data);
                }
            }

            // fill out length
            uiBuffer.SetInt16(0, uiBuffer.GetDataLength() - 2);

            return uiBuffer.ToArray();
        }
    }
}
