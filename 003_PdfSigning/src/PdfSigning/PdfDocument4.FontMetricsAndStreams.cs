#if !BRIDGE

using App.Core;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal partial class PdfDocument4 : ExpectSession, IFieldAccess, IFormFieldOps
    {
        #region Fonts

        public async Task ReadFontMetricsAsync(CidFontWriter2 descriptor, string fileName, CidFontWriter writer)
        {
            byte[] cidToGid = new byte[131072];
            ArrayHelper.Fill<byte>(cidToGid, 0);

            descriptor.Flags = 32; // PDF_FONT_NONSYMBOLIC

            TextBuilder token = new TextBuilder();
            TextBuilder line = new TextBuilder();

            LineReader reader = null;

            try
            {
                try
                {
                    reader = LineReader.FromFile(fileName, "r");

                    int pos;
                    while (await reader.ReadLineAsync(line))
                    {
                        line.Trim();

                        if (line.TextLength() == 0)
                            continue;

                        pos = line.IndexOf(' ');
                        if (pos <= 0)
                            continue;

                        token.SetSubstring(line.GetText(), pos);
                        line.RemoveStart(pos + 1);

                        if (token.EqualsIgnoreCase("U"))
                        {
                            pos = line.IndexOfText(" ; WX ");
                            if (pos <= 0)
                                continue;

                            token.SetSubstring(line.GetText(), pos);
                            line.RemoveStart(pos + 6);
                            int unicode = token.ToInt(); // Unicode

                            pos = line.IndexOfText(" ; N ");
                            if (pos <= 0)
                                continue;

                            token.SetSubstring(line.GetText(), pos);
                            line.RemoveStart(pos + 5);
                            int width = token.ToInt();

                            pos = line.IndexOfText(" ; G ");
                            if (pos <= 0)
                                continue;

                            token.SetSubstring(line.GetText(), pos);
                            bool isNotdef = token.EqualsIgnoreCase(".notdef");

                            if (unicode >= 0)
                            {
                                line.RemoveStart(pos + 5);
                                pos = line.IndexOf(' ');
                                if (pos <= 0)
                                    continue;

                                token.SetSubstring(line.GetText(), pos);
                                int glyphId = token.ToInt(); // Ordinal

                                if (unicode < 65535 && glyphId > 0)
                                {
                                    cidToGid[unicode * 2] = (byte)((glyphId >> 8) & 0xFF);
                                    cidToGid[unicode * 2 + 1] = (byte)(glyphId & 0xFF);

                                    writer.WidthTable.AddGlyph(unicode, width);
                                } // if (unicode < 65535 && glyphId > 0)
                            } // if (unicode >= 0)

                            // Use the .notdef width as the missing width.
                            if (descriptor.MissingWidth == 0 && isNotdef)
                                descriptor.MissingWidth = width;
                        }
                        else if (token.EqualsIgnoreCase("FontName"))
                        {
                            descriptor.FontName = line.GetText();
                        }
                        else if (token.EqualsIgnoreCase("Weight"))
                        {
                            if (descriptor.StemV != 0)
                                continue;

                            line.ToLower();
                            if (line.EqualsIgnoreCase("bold") || line.EqualsIgnoreCase("black"))
                            {
                                descriptor.StemV = 120;
                            }
                            else
                            {
                                descriptor.StemV = 70;
                            }
                        }
                        else if (token.EqualsIgnoreCase("ItalicAngle"))
                        {
                            descriptor.ItalicAngle = PdfUtil.ParseDoubleOrDefault(line.GetText(), 0);
                            if (descriptor.ItalicAngle == 0)
                                continue;

                            descriptor.Flags |= 64; // PDF_FONT_ITALIC
                        }
                        else if (token.EqualsIgnoreCase("Ascender"))
                        {
                            descriptor.Ascent = line.ToInt();
                            // "CapHeight" takes precedence.
                            if (descriptor.CapHeight != 0)
                                continue;

                            descriptor.CapHeight = descriptor.Ascent;
                        }
                        else if (token.EqualsIgnoreCase("Descender"))
                        {
                            descriptor.Descent = line.ToInt();
                        }
                        else if (token.EqualsIgnoreCase("IsFixedPitch"))
                        {
                            if (!(line.EqualsIgnoreCase("true")))
                                continue;

                            descriptor.Flags |= 1;
                        }
                        else if (token.EqualsIgnoreCase("FontBBox"))
                        {
                            pos = line.IndexOf(' ');
                            if (pos <= 0)
                                continue;

                            token.SetFrom(line);
                            token.SetRange(0, pos);
                            line.RemoveStart(pos + 1);
                            descriptor.BBoxLeft = token.ToInt();

                            pos = line.IndexOf(' ');
                            if (pos <= 0)
                                continue;

                            token.SetFrom(line);
                            token.SetRange(0, pos);
                            line.RemoveStart(pos + 1);
                            descriptor.BBoxBottom = token.ToInt();

                            pos = line.IndexOf(' ');
                            if (pos <= 0)
                                continue;

                            token.SetFrom(line);
                            token.SetRange(0, pos);
                            line.RemoveStart(pos + 1);
                            descriptor.BBoxRight = token.ToInt();

                            descriptor.BBoxTop = line.ToInt();
                        }
                        else if (token.EqualsIgnoreCase("CapHeight"))
                        {
                            descriptor.CapHeight = line.ToInt();
                        }
                        else if (token.EqualsIgnoreCase("StdVW"))
                        {
                            descriptor.StemV = line.ToInt();
                        }

                        continue;
                    } // while (reader.ReadLineAsync(line))

                    if (descriptor.MissingWidth == 0)
                        descriptor.MissingWidth = 600;

                    writer.CidToGidMapBytes = cidToGid;
                }
                catch (System.Exception) { throw; }
            } // try read file
            finally
            {
                if (reader != null)
                    reader.Flush();
            }
        }

        public async Task ReadWidthsAsync(string fileName, CidFontWriter writer)
        {
            LineReader reader = null;
            TextBuilder token = new TextBuilder();
            TextBuilder line = new TextBuilder();

            try
            {
                try
                {
                    reader = LineReader.FromFile(fileName, "r");

                    while (await reader.ReadLineAsync(line))
                    {
                        line.Trim();
                        if (line.TextLength() <= 0)
                            continue;

                        int pos = line.IndexOf(' ');
                        if (pos <= 0)
                            continue;

                        token.SetSubstring(line.GetText(), pos);
                        line.RemoveStart(pos + 1);
                        int code = token.ToInt();

                        pos = line.IndexOf(' ');
                        if (pos <= 0)
                        {
                            pos = line.ToInt();
                            writer.WidthTable.AddGlyph(code, (int)pos);
                        }
                        else
                        {
                            token.SetSubstring(line.GetText(), pos);
                            line.RemoveStart(pos + 1);
                            int width = token.ToInt();
                            writer.WidthTable.AddGlyph(code, width);
                        }
                    } // while (reader.ReadLineAsync(line))
                }
                catch (System.Exception) { }
            } // try read file
            finally
            {
                if (reader != null)
                    reader.Flush();
            }
        }

        #endregion

        /// <summary>Reinitializes the object.</summary>
        public async Task ResetAsync()
        {
            await context.ResetStateAsync();

            channelOptions.ResetToDefaults();

            keyBytes = SecurityProviderBase.EmptyBytes;
            nonceBytes = SecurityProviderBase.EmptyBytes;
            name = "";
            iv = "";
            sourceKey = null;
            targetKey = null;
            dataBuffer = null;
            nextBuffer = null;
            keySchedule = null;
            cipherMode = null;

            title = "AES256";
            contact = "SHA1";
            message = "";
            defaultName = "SHA256";
            anchor = "";
            displayName = "";
            reference = "";
            binding = "";
            salt = "";
            hint = "";


            tagLength = 0;
            nonceLength = 0;
            isFinal = false;
            seed = "70";
            counter = "70";
            pepper = "0";
            secret = "0";

            comment = "";
            tag = "";
            author = "";
            owner = "SHA256";
            groupName = "SHA256";
            hash = "";
            label = "";

            header.ClearText();
            serial = "";
            issuer = "";
            fallbackName = "";
            description = "";
            alias = "";
            source = "";
            path = "";
            tracker.ResetState();
            region = "";
            url = "";

            blockCount = 0;
            host = "";

            subject = "%EUTL%";
            statistics.SetUserName("");
            statistics.SetPassword("");
            statistics.AuthorizationHeader = "";
            protocolOptions = new FirewallSettings();

            rounds = 3;
            keyLength = 6;
            ivLength = 1;
            version = -1;
            permissions = 0;
            depth = 2;


            isEnabled = false;
            isBound = false;
            isExtended = false;
            isLocked = false;
            isHidden = false;
            isReadOnly = false;

            isSealed = true;
            isTrusted = true;
            isPrimary = true;
            isRetained = true;
            isAvailable = true;
            isSigned = true;
            isVerified = true;
            isDeferred = false;
            isCompressed = false;
            isSynced = false;

            isCached = true;
            isLegacy = false;
            isStrict = false;

            needsReset = false;
            canRetry = false;
            isDirty = true;
            isPaused = true;
            isOpen = false;

            isClosed = true;
            isPending = false;

            paddingScheme = PadScheme.none;
            note = "";
            isEnforced = false;
            enforcementLevel = 0;
            sequenceNumber = 3;
            ratio = 0.0;
            elapsedSeconds = 0.0;
            mode = 1;
            priority = 0;
            timeout = 0;
            flagBits = PdfSignatureHandler.GetDefaultFlags();
            retryCount = 0;

            maxRetries = 0;
            windowSize = 0;
            flags = 0;
            batchSize = 128;
            offset = 0;
            length = 0;
            reserved = 60;
            chunkSize = 0;
            level = 0;

            checksum = -1;
            slot = 1;
            index = 1;
            rank = 0;
            currentBuffer = null;

            ((ICollection<AnnotationWriter>)containers).Clear();

            extensions.Clear();
            sourceBuffers.Clear();
            pendingBuffers.Clear();
            spareBuffers.Clear();

            targetBuffers.Clear();
            chainLinks.Clear();
            recipients.Clear();
            signers.Clear();

            SetLogLevel(1);

            _nbf();
        }

        #region Encryption

        public async Task DecryptAsync(bool force = false)
        {
            if (!(context.IsEncryptedDocument() || context.IsDecryptedDocument()))
                throw new PdfException(860, "The document is not encrypted.");

            await SignDocumentAsync(true);

            if (context.HasSignatures())
                RemoveSignatureFieldsCore(-1, 0);

            await ReadTrustedListAsync();
            isBound = false;
        }

        #endregion

        #region Streams

        public async Task ExportStreamAsync(int streamIndex, string filePath)
        {
            int count = context.EmbeddedFiles.Count;
            if (streamIndex >= count || streamIndex < 0)
                throw new PdfException(815, "Index out of bounds.");

            PdfStream stream = context.EmbeddedFiles[streamIndex];
            SignatureOptions options = extensions[streamIndex];
            StreamAdapter adapter = null;

            try
            {
                bool toMemory = false;
                if (filePath != null && GetLength(filePath) > 0)
                {
                    adapter = StreamAdapter.OpenFile(filePath, false);
                }
                else
                {
                    ByteStream target = options.GetVerifyingCertificate();
                    if (target != null)
                    {
                        adapter = StreamAdapter.Wrap(target);
                    }
                    else
                    {
                        toMemory = true;
                        adapter = StreamAdapter.CreateInMemory();
                    }
                }

                await stream.DecodeAsync(adapter);

                if (toMemory)
                    options.SetContentBytes(adapter.ToArray());
            }
            finally
            {
                if (adapter != null)
                {
                    try
                    {
                        await adapter.FlushAsync();
                    }
                    catch (System.Exception) { }
                    adapter.Close();
                }
            }
        }

        public async Task ProcessStreamAsync(int streamIndex)
        {
            try
            {
                OpenOutput();
                int count = context.GetSignatureCount();
                if (streamIndex < 0 || streamIndex >= count)
                    throw new PdfException(815, "Index out of bounds.");

                await context.GetSignature(streamIndex).SignWithAsync(cipherMode);
            }
            finally
            {
                await CloseOutputAsync();
            }
        }

        #endregion
    } // class PdfDocument4
} // namespace PdfSigning

#endif // !BRIDGE
