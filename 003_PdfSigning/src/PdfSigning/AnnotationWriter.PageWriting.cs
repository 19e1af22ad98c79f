/*
 * Builds nested digests over selected PDF dictionary entries: each method feeds values from a
 * ConfigNode into a CryptoEngine hash. Nested dictionaries get their own hash, and only their
 * finished digest goes into the parent's hash. ReadPageAsync finds a key, optionally walking
 * Parent links, and hands the value to EncryptAllAsync. WriteNamedObjectAsync hashes a prefix
 * byte, the key's length, the key itself and then its value. WriteAnnotationMetadataAsync combines
 * several such digests with two further passes and appends the final result to a ByteBuffer2. The
 * annotations list is shared across calls, and ApplyPageOrderAsync keeps a dictionary in it only
 * while that dictionary is being hashed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class AnnotationWriter : DocumentBase
    {
        /// <summary>
        /// Hashes one dictionary into a fresh engine that uses output's digest algorithm, then
        /// writes only that digest into output, so nested content adds a fixed-length value. A and
        /// AA values that pass the type-4 check are hashed the same way, through recursion.
        /// </summary>
        internal static async Task ApplyPageOrderAsync(CryptoEngine output, ConfigNode dictionary, IList<PdfObject> annotations, IList<PdfObject> references)
        {
            // The dictionary stays in annotations until its nested A and AA dictionaries are
            // hashed. It is removed at the end, but if an await throws, the removal is skipped.
            annotations.Add(dictionary);
            CryptoEngine buffer = new CryptoEngine();
            buffer.InitializeHash(PdfUtil.DigestAlgorithmName(output.GetAlgorithmId()));
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "T", false, annotations, references, false, false);
            // When F is absent, four bytes of this array are hashed in its place, so that position
            // in the stream is never empty.
            if (!await AnnotationWriter.ReadPageAsync(buffer, dictionary, "F", false, annotations, references, false, false))
            {
                buffer.UpdateHashRange(new byte[] { 1, 0, 0, 0, 0 }, 0, 4, false);
            }

            PdfObject action = await dictionary.ResolveValueAsync("A", true);
            if (PdfObject.IsType(action, 4))
            {
                // Recursion writes into buffer, so each nested digest lands between the F and Dest
                // entries of this dictionary's hash.
                await AnnotationWriter.ApplyPageOrderAsync(buffer, (ConfigNode)action, annotations, references);
            }
            action = await dictionary.ResolveValueAsync("AA", true);
            if (PdfObject.IsType(action, 4))
            {
                await AnnotationWriter.ApplyPageOrderAsync(buffer, (ConfigNode)action, annotations, references);
            }
            // The remaining keys are hashed in this fixed order. Absent keys add nothing, because
            // writeMarker is false.
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "Dest", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "QuadPoints", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "Inklist", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "Name", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "FS", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "Sound", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(buffer, dictionary, "AP", false, annotations, references, false, false);
            // An empty update with true as its last argument always comes right before FinishHash
            // in this file.
            buffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
            byte[] digest = buffer.FinishHash();
            output.UpdateHashRange(digest, 0, digest.Length, false);
            annotations.Remove(dictionary);
        }

        /// <summary>
        /// Returns false without hashing anything when name is absent. For name "Dest", it hashes
        /// one byte of Oids.KeyPrefix, then 4 as four bytes from WriteInt32Ordered, then the key
        /// bytes, then the value.
        /// </summary>
        internal static async Task<bool> WriteNamedObjectAsync(ConfigNode owner, string name, CryptoEngine output, IList<PdfObject> children, IList<PdfObject> siblings)
        {
            PdfObject value = await owner.FindValueAsync(name);

            if (value == null)
            {
                return false;
            }

            output.UpdateHashRange(Oids.KeyPrefix, 0, 1, false);

            // Write length of key
            byte[] lengthBytes = new byte[4];
            PdfUtil.WriteInt32Ordered(name.Length, false, lengthBytes, 0);
            output.UpdateHashRange(lengthBytes, 0, 4, false);

            // write key
            byte[] nameBytes = StringUtil.GetBytes(name);
            output.UpdateHashRange(nameBytes, 0, nameBytes.Length, false);

            // A value that passes the type-12 check is replaced by the result of GetTerminalAsync
            // before hashing.
            if (PdfObject.IsType(value, 12))
            {
                value = await ((Tile)value).GetTerminalAsync();
            }
            await AnnotationWriter.EncryptAllAsync(output, value, children, siblings, false);
            return true;
        }

        /// <summary>
        /// Looks up key on owner. If it is missing and checkParent is true, each Parent that passes
        /// the type-4 check is tried in turn, and the first node holding the key supplies the
        /// value. For example, a key absent on owner and its parent but present on the grandparent
        /// hashes the grandparent's value and returns true. With writeMarker set, a missing key
        /// hashes one byte of Oids.MissingValue instead.
        /// </summary>
        internal static async Task<bool> ReadPageAsync(CryptoEngine output, ConfigNode owner, string key, bool recursive, IList<PdfObject> annotations, IList<PdfObject> references, bool checkParent, bool writeMarker)
        {
            ConfigNode current;
            PdfObject value;
            bool found = false;

            current = owner;
            while (current != null)
            {
                value = await current.ResolveValueAsync(key, true);
                if (value != null)
                {
                    found = true;
                    await AnnotationWriter.EncryptAllAsync(output, value, annotations, references, recursive);
                    break;
                }
                else
                {
                    if (!checkParent)
                    {
                        break;
                    }
                    value = await current.ResolveValueAsync("Parent", true);
                    if (PdfObject.IsType(value, 4))
                    {
                        current = (ConfigNode)value;
                    }
                    else
                    {
                        current = null;
                    }
                }
            }

            if (!found && writeMarker)
            {
                output.UpdateHashRange(Oids.MissingValue, 0, 1, false);
            }

            return found;
        }

        /// <summary>
        /// Builds three sub-digests in metaBuffer and folds each into stream. The first covers AA
        /// and Legal of the root field plus the marker bytes. The second covers the four
        /// signature-field entries, with a marker for each missing one. The third covers only an
        /// empty final update and becomes trailer.
        /// </summary>
        internal static async Task WriteAnnotationMetadataAsync(PdfDocument2 source, int algorithmId, IList<PdfObject> annotations, IList<PdfObject> references, bool compress, ByteBuffer2 sink)
        {
            CryptoEngine stream = new CryptoEngine();
            stream.InitializeHash(PdfUtil.DigestAlgorithmName(algorithmId));
            CryptoEngine metaBuffer = new CryptoEngine();
            metaBuffer.InitializeHash(PdfUtil.DigestAlgorithmName(algorithmId));

            ConfigNode page = await source.GetRootFieldAsync();
            await AnnotationWriter.ReadPageAsync(metaBuffer, page, "AA", false, annotations, references, false, false);
            await AnnotationWriter.ReadPageAsync(metaBuffer, page, "Legal", false, annotations, references, false, false);

            byte[] marker = new byte[] { 4, 0, 0, 6, 68, 111, 99, 77, 68, 80 }; // \x4" & 0 & 0 & "6" & "DocMDP"
            metaBuffer.UpdateHashRange(marker, 0, marker.Length, true);
            byte[] digest = metaBuffer.FinishHash();
            stream.UpdateHashRange(digest, 0, digest.Length, false);

            // metaBuffer is reset before each reuse, so each sub-digest starts on its own.
            metaBuffer.ResetImpl();

            ConfigNode info = await source.GetSignatureFieldAsync();
            // When info is null, the second digest goes through the same call sequence as trailer.
            if (info != null)
            {
                await AnnotationWriter.ReadPageAsync(metaBuffer, info, "Title", false, annotations, references, false, true);
                await AnnotationWriter.ReadPageAsync(metaBuffer, info, "Author", false, annotations, references, false, true);
                await AnnotationWriter.ReadPageAsync(metaBuffer, info, "Keywords", false, annotations, references, false, true);
                await AnnotationWriter.ReadPageAsync(metaBuffer, info, "Subject", false, annotations, references, false, true);
            }

            metaBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);

            digest = metaBuffer.FinishHash();
            stream.UpdateHashRange(digest, 0, digest.Length, false);

            metaBuffer.ResetImpl();
            metaBuffer.UpdateHashRange(SecurityProviderBase.EmptyBytes, 0, 0, true);
            byte[] trailer = metaBuffer.FinishHash();

            // trailer is hashed before, between and after the two passes, and the last copy is
            // passed with true before FinishHash.
            stream.UpdateHashRange(trailer, 0, trailer.Length, false);
            await AnnotationWriter.DecryptPageAsync(source, stream, compress, annotations, references);
            stream.UpdateHashRange(trailer, 0, trailer.Length, false);
            await AnnotationWriter.DecryptStreamAsync(source, stream, annotations, references);
            stream.UpdateHashRange(trailer, 0, trailer.Length, true);
            byte[] result = stream.FinishHash();
            // Only the final digest is written to sink here.
            sink.Append(result);
        }
    }
}
