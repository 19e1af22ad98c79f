/*
 * Sets up the document's security handler from an encryption dictionary, and reads linearization
 * data and object counts when a document is loaded. LoadSecurityHandlerAsync reads the Filter,
 * SubFilter, StmF, StrF, V, Length and CF entries, creates a handler only if the currentSignature
 * field is empty, then has it read the dictionary, compute its key and prepare the document. It
 * then sets the stream and string crypt settings. ReadLinearizationAsync sets the
 * signingInProgress and permissions fields, then reads the xref, embeds fonts and, for unencrypted
 * documents, updates appearances.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver
    {
        /// <summary>
        ///   Initializes the security handler from the given encryption dictionary.
        /// </summary>
        /// <param name="dictionary">
        ///   The encryption dictionary of the document.
        /// </param>
        /// <returns>
        ///   A task for asynchronous result.
        /// </returns>
        /// <exception cref="PdfException">
        ///   Thrown when no security handler is available for the dictionary.
        /// </exception>
        public async Task LoadSecurityHandlerAsync(ConfigNode dictionary)
        {
            string description;
            string subFilter;
            string relationship;
            string fileType;
            int index;
            int count;
            ConfigNode encryptDictionary;

            // Any failure reading these entries is passed on to the caller, leaving the security
            // handler unset; only a missing Filter is treated as required here.
            try
            {
                // Check for Filter and SubFilter.
                description = await dictionary.GetTextOrAsync("Filter", "", true);
                subFilter = await dictionary.GetTextOrAsync("SubFilter", "", false);
                // Crypt filter names for streams and strings.
                relationship = await dictionary.GetTextOrAsync("StmF", "Identity", false);
                fileType = await dictionary.GetTextOrAsync("StrF", "Identity", false);
                // V defaults to 0 and Length to 40 when absent. Both are used only when there is
                // no CF entry.
                index = await dictionary.GetIntAsync("V", 0, false);
                count = await dictionary.GetIntAsync("Length", 40, false);
                PdfObject cryptFilters = await dictionary.ResolveValueAsync("CF", true);
                if (PdfObject.IsType(cryptFilters, 4))
                {
                    encryptDictionary = (ConfigNode)cryptFilters;
                }
                else
                {
                    encryptDictionary = null;
                }
            }
            catch (PdfException)
            {
                throw;
            }

            // A handler already held in currentSignature is kept, and the Filter and SubFilter
            // values are not used to make a new one.
            if (currentSignature == null)
            {
                currentSignature = Signer.CreateHandler(description, subFilter, true, false);
            }
            // A null result from CreateHandler means no handler matched the Filter and SubFilter
            // pair, so loading stops with error 891 before any handler state is touched.
            if (currentSignature == null)
            {
                throw new PdfException(891, "Invalid security handler.");
            }
            currentSignature.Owner = this;
            // The handler reads the dictionary first, then computes its key from the same
            // dictionary, and only then prepares the document.
            await currentSignature.ReadDictionaryAsync(dictionary);
            await currentSignature.ComputeKeyAsync(dictionary);
            // IsLoading stays true only while the handler prepares the document; the finally block
            // clears it even when preparation throws.
            Document.IsLoading = true;
            try
            {
                await currentSignature.PrepareAsync(Document);
                currentSignature.Prepare(Document);
            }
            finally
            {
                Document.IsLoading = false;
            }

            // With a CF entry of type 4, the crypt filters come from it under the StmF and StrF
            // names. Without one, both methods become 1 and the key length depends on V. For
            // example, V=1 with Length=128 gives 40, V=2 with Length=128 gives 128, and V=0 with
            // no Length gives the default 40.
            if (encryptDictionary != null)
            {
                await currentSignature.SetCryptFiltersAsync(encryptDictionary, relationship, fileType);
                await currentSignature.SetDefaultCryptFiltersAsync(encryptDictionary, relationship, fileType);
            }
            else
            {
                currentSignature.StreamMethod = 1;
                currentSignature.StringMethod = 1;
                if (index == 1)
                {
                    currentSignature.StreamKeyLength = 40;
                    currentSignature.StringKeyLength = 40;
                }
                else
                {
                    currentSignature.StreamKeyLength = count;
                    currentSignature.StringKeyLength = count;
                }
            }
        }

        /// <summary>
        ///   Reads the linearization dictionary, if any, and the object count of the document.
        /// </summary>
        /// <returns>
        ///  A task for asynchronous result.
        /// </returns>
        /// <exception cref="PdfException">Thrown when the linearization dictionary is invalid.</exception>
        public async Task ReadLinearizationAsync()
        {
            var objects = Document.Objects;
            int position;
            int objectCount;
            PdfObject item;
            int maxObject;
            ConfigNode linearizationDictionary;

            // Cleared first, so it ends true only when a valid linearization dictionary is found
            // below.
            signingInProgress = false;
            objectCount = objects.GetCount();

            // Skips leading objects of type 3 but never moves past the last index. With 5 objects
            // where the first two are type 3, position ends at 2. If all are type 3, it stops at
            // 4. With 0 objects, the check below fails.
            for (position = 0; position < objectCount - 1 && PdfObject.IsType(objects.GetItem(position), 3); position++)
            {
            }

            if (position < objectCount)
            {
                item = objects.GetItem(position);

                if (PdfObject.IsType(item, 12))
                {
                    item = await ((Tile)item).GetTerminalAsync();

                    if (PdfObject.IsType(item, 4))
                    {
                        linearizationDictionary = (ConfigNode)item;

                        // Linearized is read as a double and rounded, so a value of 1.0 also
                        // counts.
                        if (PdfUtil.RoundToLong(await linearizationDictionary.GetDoubleAsync("Linearized", 0, false)) == 1)
                        {
                            try
                            {
                                // L, O, E, N and T must be present, while P is optional. Their
                                // values are discarded, and any PdfException from these reads or
                                // the H lookup becomes error 881.
                                await linearizationDictionary.GetIntAsync("L", 0, true);
                                await linearizationDictionary.GetIntAsync("O", 0, true);
                                await linearizationDictionary.GetIntAsync("E", 0, true);
                                await linearizationDictionary.GetIntAsync("N", 0, true);
                                await linearizationDictionary.GetIntAsync("T", 0, true);
                                await linearizationDictionary.GetIntAsync("P", 0, false);
                                item = await linearizationDictionary.FindValueAsync("H");
                            }
                            catch (PdfException)
                            {
                                throw new PdfException(881, "Invalid linearization dictionary.");
                            }

                            // The H value must be of type 1, or the document is rejected with
                            // error 1022.
                            if (!PdfObject.IsType(item, 1))
                            {
                                throw new PdfException(1022, "");
                            }

                            signingInProgress = true;
                        }
                    }
                }
            }

            // permissions starts as Size minus 1, or 0 when Size is missing or not type 11. It is
            // raised to the highest object number if that is larger. For example, Size 20 gives
            // 19, and a highest object number of 25 raises it to 25.
            item = await Document.Trailer.FindValueAsync("Size");

            if (PdfObject.IsType(item, 11))
            {
                permissions = ((NumericField)item).AsInt() - 1;
            }
            else
            {
                permissions = 0;
            }

            if ((maxObject = Document.GetMaxObjectNumber()) > permissions)
            {
                permissions = maxObject;
            }

            await ReadXrefAsync();
            await EmbedFontsAsync();

            // Appearances are updated only for documents that are not encrypted.
            if (!Encrypted)
            {
                await UpdateAppearanceAsync();
            }
        }
    }
}
