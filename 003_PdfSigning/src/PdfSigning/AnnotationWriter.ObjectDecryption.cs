/*
 * Decrypts PDF stream objects and string objects in place. The path is RC4, AES or a buffered one,
 * chosen from the encryptionAlgorithm field together with cryptFilterMethod for streams or
 * stringFilterMethod for strings. Streams first go through a check of their Filter entry: a
 * leading Crypt filter is stripped from the dictionary and, unless its parameters name a
 * non-Identity filter, the stream is then left undecrypted. Both methods return early for cross
 * reference objects and for objects already listed as excluded or unencrypted. Each path writes
 * the plain bytes back onto the same object, and streams also keep their original encoded bytes.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class AnnotationWriter : DocumentBase
    {
        /// <summary>
        /// Public entry point; all the work happens in DecryptObjInternal, so the override returns
        /// that task directly.
        /// </summary>
        public override Task DecryptObj(PdfStream2 source)
        {
            return DecryptObjInternal(source);
        }

        private async Task DecryptObjInternal(PdfStream2 source)
        {
            ConfigNode streamDict = source.GetDictionary();
            // Type defaults to an empty string, so a stream with no Type entry goes on to the
            // filter check.
            string type = await streamDict.GetTextOrAsync("Type", "", false);
            if (type.Equals("XRef"))
            {
                return; //Don't encrypt cross reference streams.  It's OK to skip this check, because: Normally PDF reader applications avoid this problem, simply by not encrypting cross reference streams. - http://stackoverflow.com/questions/10712889/is-this-comment-about-pdf-cross-reference-streams-encryption-accurate
            }

            PdfObject filterObject = await streamDict.ResolveValueAsync("Filter", true);
            if (filterObject != null)
            {
                type = "";
                // Filter may be a single name (type code 9, cast to RoutePath) or an array (type
                // code 1, cast to PdfArray). For an array only the first element is examined, so a
                // Crypt filter is recognised only in first position.
                if (PdfObject.IsType(filterObject, 9))
                    type = ((RoutePath)filterObject).Path();
                else if (PdfObject.IsType(filterObject, 1))
                {
                    PdfArray filters = (PdfArray)filterObject;
                    if (filters.GetCount() > 0)
                    {
                        PdfObject firstFilter = filters.GetItem(0);
                        if (PdfObject.IsType(firstFilter, 9))
                        {
                            type = ((RoutePath)firstFilter).Path();
                        }
                    }
                }
                if (type.Equals("Crypt"))
                {
                    // The crypt filter parameters are read from DecodeParms, falling back to the
                    // DP key. As with Filter, an array contributes only its first element, and
                    // only when that element is a dictionary (type code 4).
                    PdfObject decodeParmsObject = await streamDict.ResolveValueAsync("DecodeParms", true);
                    if (decodeParmsObject == null)
                    {
                        decodeParmsObject = await streamDict.ResolveValueAsync("DP", true);
                    }
                    ConfigNode cryptFilterDict = null;
                    if (PdfObject.IsType(decodeParmsObject, 4))
                        cryptFilterDict = (ConfigNode)decodeParmsObject;
                    else if (PdfObject.IsType(decodeParmsObject, 1))
                    {
                        PdfArray decodeParamsArray = (PdfArray)decodeParmsObject;
                        if (decodeParamsArray.GetCount() > 0 && PdfObject.IsType(decodeParamsArray.GetItem(0), 4))
                            cryptFilterDict = (ConfigNode)decodeParamsArray.GetItem(0);
                    }

                    // If no parameter dictionary was found, type stays empty and the else branch
                    // below strips the Crypt filter without decrypting. A dictionary with no Type
                    // entry counts as CryptFilterDecodeParms.
                    type = "";
                    if (cryptFilterDict != null)
                    {
                        type = await cryptFilterDict.GetTextOrAsync("Type", "CryptFilterDecodeParms", false);
                    }

                    if (type.Equals("CryptFilterDecodeParms")) //Crypt Filters
                    {
                        // A missing Name means Identity. Identity streams are left undecrypted:
                        // the Crypt entry is removed from Filter and its parameters from
                        // DecodeParms, and the whole key is deleted when it held a single entry.
                        // Any other Name falls through to normal decryption with the filter still
                        // in place.
                        string name = await cryptFilterDict.GetTextOrAsync("Name", "Identity", false);
                        if (name.Equals("Identity"))
                        {
                            if (PdfObject.IsType(filterObject, 9) || (PdfObject.IsType(filterObject, 1) && ((PdfArray)filterObject).GetCount() == 1)) //Single crypt filter
                                await streamDict.RemoveAsync("Filter");
                            else if (PdfObject.IsType(filterObject, 1)) //Multiple crypt filters
                                await ((PdfArray)filterObject).RemoveAsync(((PdfArray)filterObject).GetItem(0));

                            if (PdfObject.IsType(decodeParmsObject, 4) || (PdfObject.IsType(decodeParmsObject, 1) && ((PdfArray)decodeParmsObject).GetCount() == 1)) //Single crypt filter
                                await streamDict.RemoveAsync("DecodeParms");
                            else if (PdfObject.IsType(decodeParmsObject, 1)) //Multiple crypt filters
                                await ((PdfArray)decodeParmsObject).RemoveAsync(cryptFilterDict);
                            return;
                        }
                    }
                    else
                    {
                        if (PdfObject.IsType(filterObject, 9) || (PdfObject.IsType(filterObject, 1) && ((PdfArray)filterObject).GetCount() == 1)) //Single crypt filter
                            await streamDict.RemoveAsync("Filter");
                        else if (PdfObject.IsType(filterObject, 1)) //Multiple crypt filters
                            await ((PdfArray)filterObject).RemoveAsync(((PdfArray)filterObject).GetItem(0));
                        return;
                    }
                }
            }

            //Streams in encrypt dictionary not encrypted.
            if (source == metadataStream && !encryptMetadata)
                return;

            //Avoid infinite loop
            if (excludedObjects.IndexOf(source) >= 0)
                return;

            byte[] data = await source.ExtractStreamContentAsync();
            int dataLength = data.Length;

            source.SetPrefixBytes(SecurityProviderBase.CrLfBytes);

            if (encryptionAlgorithm == 1 || encryptionAlgorithm == 2 || (encryptionAlgorithm == 4 && cryptFilterMethod == 1))  //RC4
            {
                // The encrypted bytes are stored before the cipher is set up, so the stream
                // already has them if anything below throws.
                source.StoreEncodedBytes(data);

                await InitCipherAsync(source, false);

                byte[] decryptKey = DecryptBlock(rc4Cipher, data, 0, dataLength, true);
                // The result is cut back to the input length. For example, 37 input bytes give
                // exactly 37 plain bytes even when DecryptBlock returns a longer array.
                if (decryptKey.Length > dataLength) {
                    decryptKey = StringUtil.CopyRange(decryptKey, 0, dataLength);
                }

               await source.SetStreamDataAsync(decryptKey);
            }
            else if ((encryptionAlgorithm == 4 && cryptFilterMethod == 2) || (encryptionAlgorithm == 5 && cryptFilterMethod == 3))
            {

                // AES data must be whole 16-byte blocks, at least one block long. For example, 40
                // bytes is rejected and 48 bytes is accepted.
                if (dataLength < 16 || (dataLength % 16 != 0))
                {
                    throw new PdfException(870, "Invalid encrypted data.");
                }

                try
                {
                    if (dataLength > 16)
                    {
                        //only decrypt on objects with at least 17 bytes.  Things like XRef streams are often much smaller and just need AES identifier removed.
                        await EncryptObjectWithKeyAsync(source, data, false);

                        // Everything after the first 16 bytes is decrypted; for 48 bytes that is
                        // offset 16, length 32.
                        byte[] buf = ProcessAesBlock(data, 16, dataLength - 16, false);
                        await source.SetStreamDataAsync(buf);
                    }
                    else
                    {
                        // Exactly 16 bytes leave nothing after the first block, so the content
                        // becomes empty.
                        await source.SetStreamDataAsync(SecurityProviderBase.EmptyBytes);
                    }

                    // This runs after the new content is set, so on failure it is skipped and the
                    // catch decides what the stream keeps.
                    source.StoreEncodedBytes(data);
                }
                catch (PdfException se)
                {
                    // A failure on the metadata stream while encryptMetadata is set keeps the raw
                    // bytes as both content and encoded bytes instead of throwing; any other
                    // failure propagates.
                    if (encryptMetadata && source == metadataStream)
                    {
                        await source.SetStreamDataAsync(data);
                        source.StoreEncodedBytes(data);
                    }
                    else
                    {
                        throw se;
                    }
                }
            }
            else if (encryptionAlgorithm == 4)
            {
                // This branch is taken for algorithm 4 with a cryptFilterMethod other than 1 or 2.
                // The content goes through TryEncryptBuffer into a fresh buffer, and
                // TryCompleteBuffer finishes it before it is written back.
                ByteBuffer2 buffer = new ByteBuffer2();
                await EncryptObjectBufferAsync(source);

                TryEncryptBuffer(data, 0, dataLength, buffer);

                TryCompleteBuffer(buffer);
                await source.SetStreamDataAsync(buffer.ToArray());
                source.StoreEncodedBytes(data);
            }
            else
            {
                throw new PdfException(852, "Unsupported encryption algorithm: " + encryptionAlgorithm.ToString());
            }
        }

        /// <summary>
        /// Decrypts a string object in place. Unlike streams there is no Crypt filter handling, and
        /// the original encoded bytes are not stored.
        /// </summary>
        public override async Task DecryptDict(PdfString stream)
        {
            //Prevent infinite loop.
            if (unencryptedStrings.Contains(stream))
                return;

            if(await IsCrossReferenceObjectAsync(stream))
            {
                return;
            }

            // The parent is checked only when it is a dictionary (type code 4). Filter, StmF and
            // StrF must all be non-empty for the skip to apply.
            PdfObject filter = stream.parent;
            ConfigNode streamDict;
            if (PdfObject.IsType(filter, 4))
            {
                streamDict = (ConfigNode)filter;
                //Skip if dictionary names the security handler and its stream and string filters
                if((await streamDict.GetTextOrAsync("Filter", "", false)).Length > 0)
                {
                    if((await streamDict.GetTextOrAsync("StmF", "", false)).Length > 0)
                    {
                        if((await streamDict.GetTextOrAsync("StrF", "", false)).Length > 0)
                        {
                            return;
                        }
                    }
                }
            }

            // DecodeValue supplies the string's raw bytes, which every branch below reads.
            byte[] data = stream.DecodeValue();
            int dataLength = data.Length;

            // String decryption chooses RC4 or AES by the string filter method.
            if (encryptionAlgorithm == 1 || encryptionAlgorithm == 2 || (encryptionAlgorithm == 4 && stringFilterMethod == 1))  //RC4
            {
                await InitCipherAsync(stream, false);

                byte[] decryptKey = DecryptBlock(rc4Cipher, data, 0, dataLength, true);
                await stream.WriteEncodedAsync(decryptKey);
            }
            else if ((encryptionAlgorithm == 4 && stringFilterMethod == 2) || (encryptionAlgorithm == 5 && stringFilterMethod == 3))
            {
                // Unlike streams, a length that is not whole 16-byte blocks throws only when
                // StringUtil.IsValidData rejects the bytes. Accepted data continues, and anything
                // of 16 bytes or fewer becomes an empty string.
                if (dataLength < 16 || (dataLength % 16 != 0))
                {
                    if (!StringUtil.IsValidData(data))
                    {
                        throw new PdfException(870, "Invalid encrypted data.");
                    }
                }

                if(dataLength > 16)
                {
                    await EncryptObjectWithKeyAsync(stream, data, false);

                    // As for streams, the first 16 bytes are skipped. For example, 64 bytes
                    // decrypt from offset 16 with length 48.
                    byte[] buf = ProcessAesBlock(data, 16, dataLength - 16, false);
                    await stream.WriteEncodedAsync(buf);
                }
                else
                {
                    await stream.WriteEncodedAsync(SecurityProviderBase.EmptyBytes);
                }
            }
            else if (encryptionAlgorithm == 4)
            {
                // This is the same buffered path as for streams, taken for algorithm 4 with a
                // stringFilterMethod other than 1 or 2.
                ByteBuffer2 buffer = new ByteBuffer2();
                await EncryptObjectBufferAsync(stream);

                TryEncryptBuffer(data, 0, dataLength, buffer);

                TryCompleteBuffer(buffer);
                await stream.WriteEncodedAsync(buffer.ToArray());
            }
            else
            {
                throw new PdfException(852, "Unsupported encryption algorithm: " + encryptionAlgorithm.ToString());
            }

        }
    }
}
