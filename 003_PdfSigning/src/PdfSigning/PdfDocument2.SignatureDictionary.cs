/*
 * Fills in a PDF signature dictionary and its reference arrays for a PdfSigner. The two reference
 * methods each build a PdfArray from objects obtained through signer.AddReference and
 * BuildReferenceAsync, serialize it, and add it under "Reference". BuildSignatureDictionaryAsync
 * first lets the signer's handler save and validate its own entries. It then reserves zero-filled
 * Contents and a fixed-width ByteRange and keeps both objects on the signer. Finally it writes the
 * name, date and optional text entries, and hands field work to PrepareFieldAsync or
 * CommitFieldAsync according to SignatureMode.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver
    {
        /// <summary>
        /// An annotated signer gets a single FieldMDP reference that covers all fields and takes
        /// its digest location from Timestamp. Any other signer gets two references in order: a
        /// DocMDP one whose permission is derived from Generation, then a FieldMDP one.
        /// </summary>
        public async Task AddSignatureReferencesAsync(PdfSigner signer, ConfigNode dictionary)
        {
            PdfArray references = PdfArray.Create(Document);

            // The same variable is reused, and each signer.AddReference call supplies the object
            // that is configured next.
            SignatureReference reference = null;
            if (signer.IsAnnotated == true)
            {
                reference = signer.AddReference();
                reference.TransformKind = TransformMethod.tmFieldMDP;
                reference.DigestCode = signer.DigestAlgorithm;
                reference.ActionMode = FieldMatchAction.fmaAll;
                reference.DigestLocation = signer.Timestamp;
                ConfigNode fieldReference = await reference.BuildReferenceAsync(this);
                await references.AddAsync(fieldReference);
            }
            else
            {
                reference = signer.AddReference();
                reference.TransformKind = TransformMethod.tmDocMDP;
                reference.DigestCode = signer.DigestAlgorithm;
                reference.DocMdpPermission = GetSubFilterFromFlags(signer.Generation);
                ConfigNode docReference = await reference.BuildReferenceAsync(this);
                await references.AddAsync(docReference);

                reference = signer.AddReference();
                reference.TransformKind = TransformMethod.tmFieldMDP;
                reference.DigestCode = signer.DigestAlgorithm;
                // With fmaUnknown the FieldMDP reference falls back to including only the signer's
                // own field name. Otherwise the action comes from Format and the names come from
                // ChainNames, cleared first so that the list holds exactly those names.
                if (signer.Format == FieldMatchAction.fmaUnknown)
                {
                    reference.ActionMode = FieldMatchAction.fmaInclude;
                    reference.FieldNames.Add(signer.SignerName);
                }
                else
                {
                    reference.ActionMode = signer.Format;
                    reference.FieldNames.Clear();
                    for (int index = 0; index < signer.ChainNames.Count; index++)
                    {
                        reference.FieldNames.Add(signer.ChainNames[index]);
                    }
                }
                ConfigNode fieldReference = await reference.BuildReferenceAsync(this);
                await references.AddAsync(fieldReference);
            }

            // Serialization runs only after every reference has been added, so the array written
            // out contains all of them.
            await references.SerializeAsync(true);

            await dictionary.AddEntryAsync("Reference", references);
        }

        /// <summary>
        /// Nothing is added when Format is fmaUnknown, so the dictionary then has no "Reference"
        /// entry at all.
        /// </summary>
        public async Task AddFieldMdpReferenceAsync(PdfSigner signer, ConfigNode dictionary)
        {
            if (signer.Format != FieldMatchAction.fmaUnknown)
            {
                PdfArray references = PdfArray.Create(Document);

                SignatureReference reference = signer.AddReference();
                reference.TransformKind = TransformMethod.tmFieldMDP;
                reference.DigestCode = signer.DigestAlgorithm;
                reference.DigestLocation = signer.Timestamp;
                reference.ActionMode = signer.Format;
                reference.FieldNames.Clear();
                for (int index = 0; index < signer.ChainNames.Count; index++)
                {
                    reference.FieldNames.Add(signer.ChainNames[index]);
                }
                // The permission here is derived from SizeMultiplier, whereas
                // AddSignatureReferencesAsync derives it from Generation.
                reference.DocMdpPermission = GetSubFilterFromFlags(signer.SizeMultiplier);
                ConfigNode fieldReference = await reference.BuildReferenceAsync(this);
                await references.AddAsync(fieldReference);
                await references.SerializeAsync(true);

                await dictionary.AddEntryAsync("Reference", references);
            }
        }

        //This creates the dictionary that the signature points to
        public async Task BuildSignatureDictionaryAsync(PdfSigner signer, ConfigNode dictionary)
        {
            // A null Lock date is replaced so that the "M" entry written later always has a value
            // to format.
            if (PdfUtil.IsNullDate(signer.Lock))
            {
                signer.Lock = Asn1Time.Create();
            }
            AnnotationWriter handler = signer.GetHandler();

            // The handler writes its entries before the Type check, so a Type it supplies is kept
            // and "Sig" is used only when none exists.
            await handler.SaveDictionaryAsync(dictionary);

            await handler.ValidateDictionaryAsync(dictionary);

            //set the signature type
            PdfObject type = await dictionary.FindValueAsync("Type");
            if (type == null)
            {
                await dictionary.SetTextAsync("Type", "Sig", false);
            }

            // The reserved size is the handler's key length plus PageIndex, e.g. 8192 + 2 gives
            // 8194 zero bytes.
            int length = await handler.ReadKeyLengthAsync();

            //allow room to fill in the signature
            length += signer.PageIndex;

            //make space for the signature
            ByteBuffer2 buffer = new ByteBuffer2();
            buffer.Fill(length, 0);

            await dictionary.SetBytesAsync("Contents", buffer.ToArray(), 1, false);

            // Contents is read back and kept on the signer so the signature bytes can later be
            // placed in this reserved string.
            PdfObject contents = await dictionary.FindValueAsync("Contents");

            signer.Contents = (PdfString)contents;
            //fill in the byte range
            await dictionary.SetIntQuadAsync("ByteRange", 0, 0, 0, 0, false);
            // ByteRange starts as four zeros; its array data is set to CRLF bytes and each item is
            // set to ten spaces, giving every number a fixed width.
            PdfObject byteRange = await dictionary.FindValueAsync("ByteRange");

            signer.Appearance = (PdfArray)byteRange;

            signer.Appearance.ClearStreamData();
            signer.Appearance.SetEncodedData(SecurityProviderBase.CrLfBytes);

            for (int index = 0; index < signer.Appearance.GetCount(); index++)
            {
                PdfObject item = signer.Appearance.GetItem(index);
                item.SetEncodedData(StringUtil.ToBytes("          "));
            }

            await signer.Appearance.SerializeAsync(true);

            // The encoding argument passed to the following SetBytesAsync calls is 1 for a signed
            // signer and 0 otherwise.
            int encoding = 0;
            if (signer.IsSigned == true)
            {
                encoding = 1;
            }

            string name;
            if (signer.Name.Length > 0)
            {
                name = signer.Name;
            }
            else
            {
                // When no name is given, bit 0 of ErrorCode suppresses the Name entry; otherwise
                // the placeholder "Not specified" is written.
                if ((signer.ErrorCode & 1) != 0)
                    name = "";
                else
                    name = "Not specified";
            }

            if (name.Length > 0)
            {
                PdfUtil.WriteTextString(name, buffer);
                await dictionary.SetBytesAsync("Name", buffer.ToArray(), encoding, false);
            }

            buffer.Clear();
            // Bit 1 (value 2) of Version decides whether the date is written as UTC.
            bool utc = (Version & 2) != 0;
            PdfUtil.WriteDate(signer.Lock, utc, buffer);

            await dictionary.SetBytesAsync("M", buffer.ToArray(), encoding, false);

            if (signer.Location.Length > 0)
            {
                PdfUtil.WriteTextString(signer.Location, buffer);
                await dictionary.SetBytesAsync("Location", buffer.ToArray(), encoding, false);
            }

            if (signer.ContactInfo.Length > 0)
            {
                PdfUtil.WriteTextString(signer.ContactInfo, buffer);
                await dictionary.SetBytesAsync("Reason", buffer.ToArray(), encoding, false);
            }

            if (signer.Reason.Length > 0)
            {
                PdfUtil.WriteTextString(signer.Reason, buffer);
                await dictionary.SetBytesAsync("ContactInfo", buffer.ToArray(), encoding, false);
            }

            // Mode 1 prepares the field and mode 0 commits it; any other mode does neither.
            if (signer.SignatureMode == 1)
            {
                await PrepareFieldAsync(signer, dictionary);
            }
            else if (signer.SignatureMode == 0)
            {
                await CommitFieldAsync(signer, dictionary);
            }

            // Prop_Build is written only when the Writer has content.
            if (!(signer.Writer.IsEmpty()))
            {
                ConfigNode build = await signer.Writer.BuildAsync(this);
                await dictionary.AddEntryAsync("Prop_Build", build);
            }

            // PendingBytes is stored under the key held in ProviderClass, with signer.Version
            // passed as the encoding argument.
            if (signer.PendingBytes.Length > 0)
            {
                await dictionary.SetBytesAsync(ProviderClass, signer.PendingBytes, signer.Version, false);
            }
        }
    }
}
