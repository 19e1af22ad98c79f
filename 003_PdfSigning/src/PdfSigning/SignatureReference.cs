/*
 * Builds and parses the signature reference dictionary (Type SigRef) that records a transform
 * method, its parameters, a digest method and where the signed data lives. BuildReferenceAsync
 * turns the public fields into a new ConfigNode, and ParseReferenceAsync reads such a node back
 * into the same fields. Both share one mapping: transform names to TransformMethod values, and
 * MD5/SHA1 to DigestCode 24/23. The constructor's defaults (DigestCode 24, permission 2, empty
 * version and field list) apply on output whenever the caller does not set them, and they stay in
 * place on input when the node lacks the matching entries.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class SignatureReference : DocumentBase
    {
        public int Revision;
        public TransformMethod TransformKind;
        public bool ShouldValidate;
        /// <summary>
        /// Set by ParseReferenceAsync from the Data entry. BuildReferenceAsync uses its parent as
        /// the Data target when that parent passes the type-8 check.
        /// </summary>
        public PdfObject DigestLocation;
        /// <summary>
        /// Filled only for DocMDP and FieldMDP references, and only from a two-item DigestLocation
        /// array; otherwise it stays at its previous value.
        /// </summary>
        public int LocationStart;
        public int LocationLength;
        public ValidationOptions Options;
        /// <summary>
        /// The code pairs 24 with MD5 and 23 with SHA1; ParseReferenceAsync stores -1 for any other
        /// method name.
        /// </summary>
        public int DigestCode;
        public ByteBuffer2 DigestBuffer;
        public int DocMdpPermission;
        public string FormatVersion;
        public FieldMatchAction ActionMode;
        public System.Collections.Generic.IList<string> FieldNames;

        public SignatureReference() : base()
        { 
            this.Options = new ValidationOptions();
            this.DigestCode = 24;
            this.DigestBuffer = new ByteBuffer2();
            this.DocMdpPermission = 2;
            this.FormatVersion = "";
            this.ActionMode = FieldMatchAction.fmaUnknown;
            this.FieldNames = new System.Collections.Generic.List<string>();
        }

        /// <summary>
        /// Builds a fresh reference node from this object's fields and returns it enabled. Nothing
        /// here reads LocationStart, LocationLength, ShouldValidate or Options.
        /// </summary>
        public async Task<ConfigNode> BuildReferenceAsync(PdfDocument2 document)
        {
            ConfigNode rootField = await document.GetRootFieldAsync();
            PdfStream4 rootStream = null;
            PdfStream4 dataStream = null;
            if (rootField != null && PdfObject.IsType(rootField.parent, 8))
            {
                rootStream = (PdfStream4)rootField.parent;
            }
            if (this.DigestLocation != null && PdfObject.IsType(this.DigestLocation.parent, 8))
            {
                dataStream = (PdfStream4)this.DigestLocation.parent;
            }
            // The parent of DigestLocation wins; the parent of the root field is the fallback. If
            // neither passes the type check, no Data entry is written at all.
            if (dataStream == null)
            {
                dataStream = rootStream;
            }

            ConfigNode reference = ConfigNode.Create(document.Document);
            await reference.SetTextAsync("Type", "SigRef", false);

            if (this.TransformKind == TransformMethod.tmDocMDP)
            {
                await reference.SetTextAsync("TransformMethod", "DocMDP", false);
                ConfigNode transformParams = ConfigNode.Create(document.Document);
                await transformParams.SetTextAsync("Type", "TransformParams", false);
                await transformParams.SetIntAsync("P", this.DocMdpPermission, false);
                // An empty FormatVersion falls back to "1.2". This is the same default
                // ParseReferenceAsync applies when V is absent.
                if (this.FormatVersion.Length > 0)
                {
                    await transformParams.SetTextAsync("V", this.FormatVersion, false);
                }
                else
                {
                    await transformParams.SetTextAsync("V", "1.2", false);
                }
                await transformParams.SetEnabledAsync(true);
                // DocMDP parameters are attached directly as an entry. The FieldMDP branch below
                // goes through PdfUtil.WriteNamedObjectAsync instead.
                await reference.AddEntryAsync("TransformParams", transformParams);
            }
            else if (this.TransformKind == TransformMethod.tmFieldMDP)
            {
                await reference.SetTextAsync("TransformMethod", "FieldMDP", false);
                ConfigNode transformParams = ConfigNode.Create(document.Document);
                await transformParams.SetTextAsync("Type", "TransformParams", false);
                if (this.FormatVersion.Length > 0)
                {
                    await transformParams.SetTextAsync("V", this.FormatVersion, false);
                }
                else
                {
                    await transformParams.SetTextAsync("V", "1.2", false);
                }
                // Action is left out when ActionMode is fmaUnknown, and Fields is left out when
                // FieldNames is empty.
                await WriteActionAsync(transformParams, this.ActionMode);
                await WriteFieldsAsync(document, transformParams, this.FieldNames);
                await transformParams.SetEnabledAsync(true);
                await PdfUtil.WriteNamedObjectAsync(reference, document, transformParams, "TransformParams");
            }
            else if (this.TransformKind == TransformMethod.tmUR)
            {
                await reference.SetTextAsync("TransformMethod", "UR", false);
            }
            else if (this.TransformKind == TransformMethod.tmUR3)
            {
                await reference.SetTextAsync("TransformMethod", "UR3", false);
            }
            else if (this.TransformKind == TransformMethod.tmIdentity)
            {
                await reference.SetTextAsync("TransformMethod", "Identity", false);
            }

            // DigestLocation is always written as two zero integers plus padding set as encoded
            // data. The real LocationStart and LocationLength fields are not used here.
            PdfArray location = PdfArray.Create(document.Document);
            await PdfUtil.WriteIntegerObjectAsync(location, 0);
            await PdfUtil.WriteIntegerObjectAsync(location, 0);
            TextBuilder padding = new TextBuilder();
            padding.AppendRepeated(20, 32);
            location.SetEncodedData(padding.ToBytes());
            await location.RegisterAsync(true);
            await reference.AddEntryAsync("DigestLocation", location);

            PdfString digest = PdfString.Read(document.Document);
            digest.SetFormat(1);
            string digestMethod;
            // The digest string is filled with spaces sized to the method. 32 characters for MD5
            // and 40 for SHA1 equal the hex lengths of their digests. Any DigestCode other than
            // 24, including 23 and -1, takes the SHA1 branch.
            if (this.DigestCode == 24)
            {
                await digest.WriteTextAsync(new string(' ', 32));
                digestMethod = "MD5";
            }
            else
            {
                await digest.WriteTextAsync(new string(' ', 40));
                digestMethod = "SHA1";
            }
            await reference.AddEntryAsync("DigestValue", digest);
            await reference.SetTextAsync("DigestMethod", digestMethod, false);

            if (dataStream != null)
            {
                await PdfUtil.WriteNamedRefAsync(reference, document, dataStream.ObjectNumber, dataStream.GenerationNumber, "Data");
            }
            await reference.SetEnabledAsync(true);
            return reference;
        }

        /// <summary>
        /// Reads a reference node into this object's fields. Missing entries fall back to defaults:
        /// an empty transform name gives tmUnknown, and a missing DigestMethod is taken as "MD5".
        /// </summary>
        public async Task ParseReferenceAsync(ConfigNode node)
        {
            string transformMethod = await node.GetTextOrAsync("TransformMethod", "", true);
            if (transformMethod.Equals("DocMDP"))
            {
                this.TransformKind = TransformMethod.tmDocMDP;
            }
            else if (transformMethod.Equals("FieldMDP"))
            {
                this.TransformKind = TransformMethod.tmFieldMDP;
            }
            else if (transformMethod.Equals("UR"))
            {
                this.TransformKind = TransformMethod.tmUR;
            }
            else if (transformMethod.Equals("UR3"))
            {
                this.TransformKind = TransformMethod.tmUR3;
            }
            else if (transformMethod.Equals("Identity"))
            {
                this.TransformKind = TransformMethod.tmIdentity;
            }
            else
            {
                this.TransformKind = TransformMethod.tmUnknown;
            }

            string digestMethod = await node.GetTextOrAsync("DigestMethod", "MD5", false);
            if (digestMethod.Equals("MD5"))
            {
                this.DigestCode = 24;
            }
            else if (digestMethod.Equals("SHA1"))
            {
                this.DigestCode = 23;
            }
            else
            {
                this.DigestCode = -1;
            }

            // The DigestValue bytes are written into the existing DigestBuffer rather than into a
            // new buffer.
            await node.WriteToAsync("DigestValue", false, this.DigestBuffer);
            this.DigestLocation = await node.ResolveValueAsync("Data", true);

            PdfObject value = null;
            // The byte range is read only for the two MDP transforms. For example, an array [120
            // 4000] sets LocationStart 120 and LocationLength 4000. An array of another length is
            // ignored, and so is any item that fails the numeric type check.
            if (this.TransformKind == TransformMethod.tmDocMDP || this.TransformKind == TransformMethod.tmFieldMDP)
            {
                value = await node.ResolveValueAsync("DigestLocation", true);
                if (PdfObject.IsType(value, 1) && ((PdfArray)value).Count() == 2)
                {
                    PdfArray range = (PdfArray)value;
                    value = range.GetItem(0);
                    if (PdfObject.IsType(value, 11))
                    {
                        this.LocationStart = ((NumericField)value).AsInt();
                    }
                    value = range.GetItem(1);
                    if (PdfObject.IsType(value, 11))
                    {
                        this.LocationLength = ((NumericField)value).AsInt();
                    }
                }
            }

            ConfigNode transformParams = null;
            value = await node.ResolveValueAsync("TransformParams", true);
            if (PdfObject.IsType(value, 4))
            {
                transformParams = (ConfigNode)value;
            }
            // With no TransformParams dictionary, parsing ends here, so DocMdpPermission,
            // FormatVersion, ActionMode and FieldNames keep their current values.
            if (transformParams == null)
            {
                return;
            }

            if (this.TransformKind == TransformMethod.tmDocMDP)
            {
                // P defaults to 2 and V defaults to "1.2", the same values the constructor and
                // BuildReferenceAsync use.
                this.DocMdpPermission = await transformParams.GetIntAsync("P", 2, false);
                this.FormatVersion = await transformParams.GetTextOrAsync("V", "1.2", false);
            }
            else if (this.TransformKind == TransformMethod.tmFieldMDP)
            {
                string action = await transformParams.GetTextOrAsync("Action", "", true);
                if (action.Equals("All"))
                {
                    this.ActionMode = FieldMatchAction.fmaAll;
                }
                else if (action.Equals("Include"))
                {
                    this.ActionMode = FieldMatchAction.fmaInclude;
                }
                else if (action.Equals("Exclude"))
                {
                    this.ActionMode = FieldMatchAction.fmaExclude;
                }
                else
                {
                    this.ActionMode = FieldMatchAction.fmaUnknown;
                }

                // One buffer is shared across every entry in Fields. Each string item is appended
                // to it as decoded text and then added to FieldNames, and FieldNames is appended
                // to rather than cleared. Items that fail the string type check are skipped.
                ByteBuffer2 buffer = new ByteBuffer2();
                value = await transformParams.ResolveValueAsync("Fields", true);
                if (PdfObject.IsType(value, 1))
                {
                    PdfArray fields = (PdfArray)value;
                    for (int i = 0; i < fields.Count(); i++)
                    {
                        value = fields.GetItem(i);
                        if (PdfObject.IsType(value, 14))
                        {
                            ((PdfString)value).AppendDecodedTo(buffer);
                            this.FieldNames.Add(buffer.ToText());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes nothing for fmaUnknown, so a reference built with that mode has no Action entry.
        /// </summary>
        private static async Task WriteActionAsync(ConfigNode node, FieldMatchAction mode)
        {
            if (mode == FieldMatchAction.fmaInclude)
            {
                await node.SetTextAsync("Action", "Include", true);
            }
            else if (mode == FieldMatchAction.fmaExclude)
            {
                await node.SetTextAsync("Action", "Exclude", true);
            }
            else if (mode == FieldMatchAction.fmaAll)
            {
                await node.SetTextAsync("Action", "All", true);
            }
        }

        /// <summary>
        /// Returns without adding a Fields entry when the list is empty. Otherwise each name is
        /// encoded through PdfUtil.WriteTextString into a shared buffer, its bytes are added as a
        /// string item, and the array is registered before it is attached.
        /// </summary>
        private static async Task WriteFieldsAsync(PdfDocument2 document, ConfigNode node, IList<string> fields)
        {
            if (fields.Count == 0)
            {
                return;
            }
            PdfArray array = PdfArray.Create(document.Document);
            ByteBuffer2 buffer = new ByteBuffer2();
            for (int i = 0; i < fields.Count; i++)
            {
                PdfUtil.WriteTextString(fields[i], buffer);
                await array.AddStringAsync(buffer.ToArray(), 0);
            }
            await array.RegisterAsync(true);
            await node.AddEntryAsync("Fields", array);
        }

        /// <summary>
        /// Wraps one field name in a one-item list so that it follows the same path as
        /// WriteFieldsAsync.
        /// </summary>
        private static async Task WriteFieldAsync(PdfDocument2 document, ConfigNode node, string fieldName)
        {
            IList<string> fields = new List<string>();
            fields.Add(fieldName);
            await WriteFieldsAsync(document, node, fields);
        }
    }
}
