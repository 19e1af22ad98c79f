/*
 * Reads one PDF signature dictionary into a PdfSigner context and, when AutoFlatten is set,
 * attaches a handler to it. The Contents, ByteRange and Reference entries come first. If no parent
 * field dictionary is given, one is looked up through the trailer's Root. The first signature
 * reference's transform picks a form kind, and a lone FieldMDP reference copies its settings into
 * the context. Text entries, the field's rectangle and the byte ranges follow. Last, Signer
 * creates a handler that reads the dictionary again. Several lookups discard their results.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace PdfSigning {
    internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
        /// <summary>
        /// The parent field dictionary may be null. In that case it is found through the document
        /// catalog, and the field-dependent steps further down are skipped when none is found.
        /// </summary>
        private async Task LoadSignatureAsync(ConfigNode dictionary, PdfSigner context, ConfigNode parentDictionary) {
            await dictionary.GetTextOrAsync("Type", "Sig", false);
            string filter = await dictionary.GetTextOrAsync("Filter", "", true);
            string subFilter = await dictionary.GetTextOrAsync("SubFilter", "", false);
            ByteBuffer2 contentsBuffer = new ByteBuffer2();
            await dictionary.WriteToAsync("Contents", true, contentsBuffer);
            PdfObject value = await dictionary.ResolveValueAsync("Contents", true);
            // Contents must pass this type check before it is cast and stored. Anything else
            // raises error 882.
            if (PdfObject.IsType(value, 14)) {
                context.Contents = (PdfString)value;
            } else {
                throw new PdfException(882, "Invalid signature information.");
            }
            bool isRsaSha1 = subFilter.Equals("adbe.x509.rsa_sha1");
            ByteBuffer2 certBuffer = new ByteBuffer2();
            await dictionary.WriteToAsync("Cert", false, certBuffer);
            // Cert is fetched as an array only when writing it produced no bytes. That lookup's
            // required flag is true only for the adbe.x509.rsa_sha1 subfilter.
            if (certBuffer.GetLength() == 0) {
                await dictionary.GetQuadAsync("Cert", isRsaSha1);
            }
            // ByteRange is required here, but its contents are checked only near the end, where
            // the pairs are read.
            PdfArray byteRange = await dictionary.GetQuadAsync("ByteRange", true);
            value = await dictionary.ResolveValueAsync("Reference", true);
            // Reference is handed to LinkWidgetAsync only when it passes this type check.
            // Otherwise it is ignored.
            if (PdfObject.IsType(value, 1)) {
                await LinkWidgetAsync((PdfArray)value, context);
            }

            // A new visited list is created for each call and passed to ResolveKidAsync.
            List<ConfigNode> visited = new List<ConfigNode>();
            if (parentDictionary == null) {
                value = await Document.Trailer.ResolveValueAsync("Root", true);
                if (PdfObject.IsType(value, 4)) {
                    parentDictionary = await ResolveKidAsync((ConfigNode)value, dictionary, visited);
                }
            }

            int referenceCount = context.GetReferenceCount();
            int formKind;
            // Only the first reference decides the form kind: 0 for no references, 1 for FieldMDP
            // or DocMDP, 2 for UR or UR3, 3 for Identity, 4 for any other transform. For example,
            // references [Identity, FieldMDP] give 3.
            if (referenceCount == 0) {
                formKind = 0;
            } else {
                SignatureReference firstReference = context.GetReference(0);
                if (firstReference.TransformKind == TransformMethod.tmFieldMDP || firstReference.TransformKind == TransformMethod.tmDocMDP) {
                    formKind = 1;
                } else if (firstReference.TransformKind == TransformMethod.tmUR || firstReference.TransformKind == TransformMethod.tmUR3) {
                    formKind = 2;
                } else if (firstReference.TransformKind == TransformMethod.tmIdentity) {
                    formKind = 3;
                } else {
                    formKind = 4;
                }
            }
            // IsAnnotated is reset so that it ends up true only when the FieldMDP branch below
            // runs.
            context.IsAnnotated = false;
            if (formKind == 1) {
                int fieldMdpIndex = -1;
                int docMdpIndex = -1;
                // The loop keeps the last index of each transform kind, so later duplicates
                // override earlier ones.
                for (int i = 0; i < referenceCount; i++) {
                    SignatureReference reference = context.GetReference(i);
                    if (reference.TransformKind == TransformMethod.tmFieldMDP) {
                        fieldMdpIndex = i;
                    } else if (reference.TransformKind == TransformMethod.tmDocMDP) {
                        docMdpIndex = i;
                    }
                }
                // The settings are copied only when a FieldMDP reference exists and no DocMDP
                // reference does. For example, [FieldMDP] sets IsAnnotated and resets formKind to
                // 0, while [FieldMDP, DocMDP] leaves formKind at 1.
                if (fieldMdpIndex >= 0 && docMdpIndex == -1) {
                    SignatureReference fieldMdp = context.GetReference(fieldMdpIndex);
                    context.IsAnnotated = true;
                    context.Timestamp = fieldMdp.DigestLocation;
                    context.Format = fieldMdp.ActionMode;
                    // ChainNames is cleared first so it holds only this reference's field names.
                    context.ChainNames.Clear();
                    for (int i = 0; i < fieldMdp.FieldNames.Count; i++) {
                        context.ChainNames.Add(fieldMdp.FieldNames[i]);
                    }
                    formKind = 0;
                    if (parentDictionary != null) {
                        value = await parentDictionary.ResolveValueAsync("Lock", true);
                        if (PdfObject.IsType(value, 4)) {
                            // P defaults to 3 when the Lock dictionary lacks it, and
                            // MapPermission's result goes to SizeMultiplier.
                            int permission = await ((ConfigNode)value).GetIntAsync("P", 3, false);
                            context.SizeMultiplier = MapPermission(permission);
                        }
                    }
                }
            }

            // One buffer is shared by every text entry read below, and each read is decoded right
            // after it is written.
            ByteBuffer2 infoBuffer = new ByteBuffer2();
            await dictionary.GetQuadAsync("Changes", false);
            await dictionary.WriteToAsync("Name", false, infoBuffer);
            context.Name = PdfUtil.DecodeTextString(infoBuffer.ToArray());
            await dictionary.WriteToAsync("M", false, infoBuffer);
            string signingTime = PdfUtil.DecodeTextString(infoBuffer.ToArray());
            context.Lock = PdfUtil.ParsePdfDate(signingTime);
            await dictionary.WriteToAsync("Location", false, infoBuffer);
            context.Location = PdfUtil.DecodeTextString(infoBuffer.ToArray());
            await dictionary.WriteToAsync("Reason", false, infoBuffer);
            context.ContactInfo = PdfUtil.DecodeTextString(infoBuffer.ToArray());
            await dictionary.WriteToAsync("ContactInfo", false, infoBuffer);
            context.Reason = PdfUtil.DecodeTextString(infoBuffer.ToArray());
            await dictionary.WriteToAsync(ProviderClass, false, infoBuffer);
            // The entry named by ProviderClass is kept as a hex string instead of decoded text.
            context.PendingBytes = StringUtil.ToHexString(infoBuffer.ToArray());
            await dictionary.GetIntAsync("R", 0, false);
            await dictionary.GetIntAsync("V", 0, false);
            ConfigNode propBuild = await dictionary.GetNodeAsync("Prop_Build", false);
            await dictionary.GetIntAsync("Prop_AuthTime", 0, false);
            await dictionary.GetTextOrAsync("Prop_AuthType", "", false);

            // signedIndex stays -1 when there is no parent or no annotation matches the parent's P
            // node. It is then passed to SetRevision unchanged.
            int signedIndex = -1;
            bool hasErrors = true;
            if (parentDictionary != null) {
                ConfigNode node = await parentDictionary.GetNodeAsync("AP", false);
                // hasErrors starts as true and becomes false only when the parent has an AP
                // dictionary. A degenerate rectangle below sets it back to true.
                hasErrors = node == null;
                node = await parentDictionary.GetNodeAsync("P", false);
                for (int i = 0; i < Annotations.Count; i++) {
                    // Matching uses reference identity, so only the same node instance counts.
                    if (ReferenceEquals(Annotations[i].Node, node)) {
                        signedIndex = i;
                        break;
                    }
                }
                PdfArray rect = await parentDictionary.GetQuadAsync("Rect", false);
                if (rect != null && rect.Count() == 4) {
                    PdfObject left = rect.Get(0);
                    PdfObject bottom = rect.Get(1);
                    PdfObject right = rect.Get(2);
                    PdfObject top = rect.Get(3);
                    // All four rectangle entries must pass the numeric type check. Otherwise the
                    // tracker keeps its default position and size.
                    if (PdfObject.IsType(left, 11) && PdfObject.IsType(bottom, 11) && PdfObject.IsType(right, 11) && PdfObject.IsType(top, 11)) {
                        context.Tracker.UseDefaultPosition = false;
                        context.Tracker.UseDefaultSize = false;
                        context.Tracker.Left = ((NumericField)left).AsDouble();
                        context.Tracker.Bottom = ((NumericField)bottom).AsDouble();
                        double rightValue = ((NumericField)right).AsDouble();
                        double topValue = ((NumericField)top).AsDouble();
                        // Width and height are derived from the corners. For example, Rect [10 20
                        // 110 70] gives Left 10, Bottom 20, Width 100 and Height 50, while [100
                        // 200 100 250] gives width 0, which marks hasErrors.
                        context.Tracker.Width = rightValue - context.Tracker.Left;
                        context.Tracker.Height = topValue - context.Tracker.Bottom;
                        if (context.Tracker.Width < 1E-05 || context.Tracker.Height < 1E-05) {
                            hasErrors = true;
                        }
                    }
                }
            }
            context.SignatureMode = formKind;
            context.IsVerified = hasErrors;
            context.SetRevision(signedIndex);
            if (propBuild != null) {
                await context.Writer.LoadPropBuildAsync(propBuild);
            }

            // ByteRange must hold offset and length pairs. For example, [0 840 960 240] adds (0,
            // 840) and (960, 240), while an odd count raises error 882.
            if (byteRange.Count() % 2 != 0) {
                throw new PdfException(882, "Invalid signature information.");
            }
            for (int i = 0; i < byteRange.Count(); i += 2) {
                PdfObject offset = byteRange.Get(i);
                PdfObject length = byteRange.Get(i + 1);
                // A non-numeric offset or length aborts the load, and ranges added before it stay
                // in the context.
                if (!PdfObject.IsType(offset, 11) || !PdfObject.IsType(length, 11)) {
                    throw new PdfException(882, "Invalid signature information.");
                }
                context.AddByteRange(((NumericField)offset).AsInt(), ((NumericField)length).AsInt());
            }

            if (AutoFlatten) {
                AnnotationWriter handler = null;
                // A creation failure is only reported here. The null handler then triggers the
                // exception below.
                try {
                    handler = Signer.CreateHandler(filter, subFilter, false, true);
                } catch (PdfException ex) {
                    handler = null;
                    Signer.ReportError(ex.GetCode(), ex.GetMessage());
                }
                if (handler == null || !handler.IsAuthenticated()) {
                    throw new PdfException("Invalid security handler.");
                }
                // The handler gets this document as its context and is attached before it reads
                // the dictionary.
                handler.Context = this;
                context.SetHandler(handler);
                try {
                    handler.OnDictionaryRead(dictionary, formKind);
                    await handler.WriteRevisionAsync(dictionary, formKind);
                } catch (PdfException ex) {
                    Signer.ReportError(ex.GetCode(), "Failed to load signature: " + dictionary.ToString() + "\nMessage: " + ex.GetMessage());
                }
            } else {
                // Without AutoFlatten, the context's handler is cleared.
                context.SetHandler(null);
            }
        }
    }
}
