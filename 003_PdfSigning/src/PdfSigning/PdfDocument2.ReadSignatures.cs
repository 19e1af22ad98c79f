/*
 * Reads the document catalog to collect existing signatures and unsigned signature fields, after
 * first applying the current options. Root/Perms/UR3 is checked first and recorded as a PdfSigner
 * with a randomised name. Next, the dictionaries in Root/AcroForm/Fields are gathered, passed to
 * ApplySignaturesAsync when AutoUpdate is set, and always passed to ResolveFieldsAsync. Each field
 * whose FT is Sig then adds its name to errors. A dictionary V adds a PdfSigner to
 * signatureFields; a missing V adds a SignatureFieldInfo to signatureFieldInfos, built from the
 * field flags, the SV seed, the Lock dictionary and the widget annotation. Finally signatureFields
 * is sorted when it holds more than one entry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Threading.Tasks;

namespace PdfSigning {
	internal partial class PdfDocument2 : DocumentBase, IPdfSaver {
		// inspect the document catalog for usage rights and signature fields
		public async System.Threading.Tasks.Task ReadSignaturesAsync() {
			// Awaited before any catalog lookup; every read below runs after it completes.
			await this.ApplyOptionsAsync(this.Options);

			// Shared by every WriteToAsync and AppendDecodedTo call below, and each result is read
			// back with GetBytes or GetString immediately after it is written.
			ByteBuffer2 objectStore = new ByteBuffer2(); // used in functions to obtain string values

			// Move through the PDF structure from the root element
			string name = ""; // name of the signature field

			// look for Root/Perms/UR3 first
			// get root
			PdfObject obj = await Document.Trailer.ResolveValueAsync("Root", true);
			// If Root is not of type 4, nothing is read and no sorting happens.
			if (PdfObject.IsType(obj, 4)) {
				ConfigNode currentDictionary = (ConfigNode)obj;
				// get perms
				obj = await currentDictionary.ResolveValueAsync("Perms", true);
				if (PdfObject.IsType(obj, 4)) {
					// get user rights
					obj = await ((ConfigNode)obj).ResolveValueAsync("UR3", true);
					PdfObject currentObject = obj;
					if (PdfObject.IsType(currentObject, 4)) {
						PdfSigner reference;
						reference = new PdfSigner();
						reference.Document = this;
						// A PdfException from MergeFieldsAsync is swallowed, so the usage-rights
						// entry is simply not added; null is passed as the parent because UR3 is
						// read directly, not through a field.
						try {
							// gather details for UR3 signature and add it to signature list
							await MergeFieldsAsync((ConfigNode)currentObject, null, reference);
							reference.IsDirty = true;
							reference.Dictionary = (ConfigNode)currentObject;
							// The random suffix from RandomIdText makes the name differ between
							// reads of the same document.
							reference.SignerName = "UsageRightsSignature-";
							reference.SignerName += PdfUtil.RandomIdText();
							this.signatureFields.Add(reference);
						} catch (PdfException) { }
					}
				}

				// look for Root/AcroForm/Fields
				var dictionaries = new List<ConfigNode>();

				// get acroform
				obj = await currentDictionary.ResolveValueAsync("AcroForm", true);
				if (PdfObject.IsType(obj, 4)) {
					// get form fields
					obj = await ((ConfigNode)obj).ResolveValueAsync("Fields", true);
					// Only a Fields value of type 1 is walked, and entries that do not resolve to
					// type 4 are dropped, so the list can be shorter than the array.
					if (PdfObject.IsType(obj, 1)) {
						PdfArray page = (PdfArray)obj;
						for (int count = 0; count < page.GetCount(); count++) {
							// get form
							obj = await page.GetResolvedAsync(count, true);
							if (PdfObject.IsType(obj, 4))
								dictionaries.Add((ConfigNode)obj);
						}
					}
				}

				// move through list of AcroForm fields to locate those which are signature fields
				if (this.AutoUpdate) {
					// Runs only when AutoUpdate is set, and before ResolveFieldsAsync; both
					// receive the same list that the loop below scans.
					await this.ApplySignaturesAsync(dictionaries);
				}
				await this.ResolveFieldsAsync(dictionaries);

				for (int count = 0; count < dictionaries.Count; count++) {
					ConfigNode parentDictionary = dictionaries[count];

					// look for a signature field
					obj = await parentDictionary.FindValueAsync("FT");
					if (PdfObject.IsType(obj, 9)) {
						// The FT value must be type 9 with Path() exactly "Sig"; all other field
						// types are skipped.
						if (StringUtil.AreEqual(((RoutePath)obj).Path(), "Sig")) {
							// found signature field, fetch the signature name
							await parentDictionary.WriteToAsync("T", false, objectStore);
							name = PdfUtil.DecodeTextString(objectStore.GetBytes());
							// add to list of signature names if not empty
							if (!StringUtil.IsEmpty(name)) {
								this.errors.Add(name);
							}

							// check if the signature field has a signature value
							obj = await parentDictionary.ResolveValueAsync("V", true);
							// Three outcomes: a type-4 V is read as a signature, a null V as an
							// unsigned field, and any other V is ignored.
							if (PdfObject.IsType(obj, 4)) {
								ConfigNode childDictionary = (ConfigNode)obj;
								// Signature details are read only when HasFieldWithValue returns
								// false for the value dictionary.
								if (!this.HasFieldWithValue(childDictionary)) {
									// found a signature value, get details
									PdfSigner reference;
									reference = new PdfSigner();
									reference.Document = this;
									try {
										await MergeFieldsAsync(childDictionary, parentDictionary, reference);
										reference.IsDirty = true;
										reference.Dictionary = childDictionary;
										reference.SignerName = name;
										reference.SigningDate = await this.GetFieldValueAsync(childDictionary, name);
										this.signatureFields.Add(reference);
									}
									catch (PdfException ex) {
										// if any exception occurs while reading signature data, move on to the next signature
										string message = "Ignore invalid signature: \n";
										message += parentDictionary.ToString();
										message += "\nSignature details: ";
										message += childDictionary.ToString();
										message += "\nError: ";
										message += PdfException.GetMessage(ex);
										this.Signer.Log(2, message, "PDFInvalidSignature");
									}
								}
								childDictionary = null;
							}
							else if (obj == null) {
								// unsigned signature field, collect its details
								SignatureFieldInfo stream = new SignatureFieldInfo();
								stream.Title = name;
								// Taken from the field dictionary itself, since no V exists here.
								stream.Subject = await this.GetFieldValueAsync(parentDictionary, name);

								// handle field attribute bits
								await parentDictionary.WriteToAsync("TM", false, objectStore);
								stream.Caption = PdfUtil.DecodeTextString(objectStore.GetBytes());
								await parentDictionary.WriteToAsync("TU", false, objectStore);
								stream.Author = PdfUtil.DecodeTextString(objectStore.GetBytes());
								stream.Placement = parentDictionary;

								stream.PageNumber = 0;
								// Only Ff bits 1, 2 and 4 are kept; for example Ff = 13 (8+4+1)
								// gives PageNumber 5.
								int fieldFlags = await parentDictionary.GetIntAsync("Ff", 0, false);
								if ((fieldFlags & 1) == 1) stream.PageNumber |= 1;
								if ((fieldFlags & 2) == 2) stream.PageNumber |= 2;
								if ((fieldFlags & 4) == 4) stream.PageNumber |= 4;

								// seed dictionary
								stream.FieldIndex = 0;
								PdfArray page;
								int index;
								// When there is no SV dictionary, FieldIndex stays 0 and none of
								// the seed-derived members below are set here.
								ConfigNode childDictionary = await parentDictionary.GetNodeAsync("SV", false);
								if (childDictionary != null) {
									// Bits 0x1 through 0x100 are copied; for example Ff = 0x203
									// gives FieldIndex 0x3, dropping 0x200.
									int seedFlags = await childDictionary.GetIntAsync("Ff", 0, false);
									if ((seedFlags & 1) == 1) stream.FieldIndex |= 1;
									if ((seedFlags & 2) == 2) stream.FieldIndex |= 2;
									if ((seedFlags & 4) == 4) stream.FieldIndex |= 4;
									if ((seedFlags & 8) == 8) stream.FieldIndex |= 8;
									if ((seedFlags & 0x10) == 0x10) stream.FieldIndex |= 0x10;
									if ((seedFlags & 0x20) == 0x20) stream.FieldIndex |= 0x20;
									if ((seedFlags & 0x40) == 0x40) stream.FieldIndex |= 0x40;
									if ((seedFlags & 0x80) == 0x80) stream.FieldIndex |= 0x80;
									if ((seedFlags & 0x100) == 0x100) stream.FieldIndex |= 0x100;
									stream.Keywords = await childDictionary.GetTextOrAsync("Filter", "", false);

									// Only type-9 entries are added to Names, using their Path()
									// text.
									page = await childDictionary.GetQuadAsync("SubFilter", false);
									if (page != null) {
										for (index = 0; index < page.GetCount(); index++) {
											obj = await page.GetResolvedAsync(index, true);
											if (PdfObject.IsType(obj, 9))
												stream.Names.Add(((RoutePath)obj).Path());
										}
									}

									page = await childDictionary.GetQuadAsync("DigestMethod", false);
									if (page != null) {
										for (index = 0; index < page.GetCount(); index++) {
											obj = await page.GetResolvedAsync(index, true);
											int digestCode;
											string digestName;
											if (PdfObject.IsType(obj, 9)) {
												digestName = ((RoutePath)obj).Path();
												// Names are compared case-sensitively; an
												// unrecognised name maps to -1 and is skipped, so
												// PageRefs can hold fewer codes than the array has
												// entries.
												if (digestName.Equals("SHA1"))
													digestCode = 23;
												else if (digestName.Equals("SHA256"))
													digestCode = 25;
												else if (digestName.Equals("SHA384"))
													digestCode = 30;
												else if (digestName.Equals("SHA512"))
													digestCode = 0x1B;
												else if (digestName.Equals("RIPEMD160"))
													digestCode = 0x1F; // ripemd160
												else
													digestCode = -1; // ignore other digest methods
												if (digestCode != -1)
													stream.PageRefs.Add(digestCode);
											}
										}
									}

									page = await childDictionary.GetQuadAsync("Reasons", false);
									if (page != null) {
										for (index = 0; index < page.GetCount(); index++) {
											obj = await page.GetResolvedAsync(index, true);
											// Only type-0xE entries are decoded through
											// objectStore into Values; other entries are skipped.
											if (PdfObject.IsType(obj, 0xE)) {
												PdfString reason = (PdfString)obj;
												reason.AppendDecodedTo(objectStore);
												stream.Values.Add(objectStore.GetString());
											}
										}
									}

									ConfigNode dictionaryResult = await childDictionary.GetNodeAsync("TimeStamp", false);
									if (dictionaryResult != null) {
										await dictionaryResult.WriteToAsync("URL", false, objectStore);
										stream.Notes = objectStore.GetString();

										int timeStampFlags = await dictionaryResult.GetIntAsync("Ff", 0, false);
										// IsHidden is true only when Ff is exactly 1; a value of
										// 3, for example, gives false.
										stream.IsHidden = (timeStampFlags == 1);
									}
									else {
										stream.Notes = "";
										stream.IsHidden = false;
									}

									page = await childDictionary.GetQuadAsync("LegalAttestation", false);
									if (page != null) {
										for (index = 0; index < page.GetCount(); index++) {
											obj = await page.GetResolvedAsync(index, true);
											if (PdfObject.IsType(obj, 9))
												stream.Urls.Add(((RoutePath)obj).Path());
										}
									}

									// Defaults to false when AddRevInfo is absent.
									stream.IsReadOnly = await childDictionary.GetBoolAsync("AddRevInfo", false, false);
									page = null;
									dictionaryResult = null;
								}

								// Stays fmaUnknown when there is no Lock dictionary, when Action
								// is empty, or when Action is not All, Include or Exclude.
								stream.AuthMethod = FieldMatchAction.fmaUnknown;
								ConfigNode resourceDictionary = await parentDictionary.GetNodeAsync("Lock", false);
								if (resourceDictionary != null) {
									// A missing P gives -1, which is passed on to MapPermission
									// through index.
									int permission = await resourceDictionary.GetIntAsync("P", -1, false);
									index = permission;
									stream.Priority = MapPermission(index);

									string action = await resourceDictionary.GetTextOrAsync("Action", "", false);
									// Fields is read whenever Action is non-empty, even if the
									// action text was not recognised; its type-0xE entries are
									// decoded into Emails.
									if (action.Length > 0) {
										if (action.Equals("All"))
											stream.AuthMethod = FieldMatchAction.fmaAll;
										else if (action.Equals("Include"))
											stream.AuthMethod = FieldMatchAction.fmaInclude;
										else if (action.Equals("Exclude"))
											stream.AuthMethod = FieldMatchAction.fmaExclude;

										page = await resourceDictionary.GetQuadAsync("Fields", false);
										if (page != null) {
											for (index = 0; index < page.GetCount(); index++) {
												obj = await page.GetResolvedAsync(index, true);
												if (PdfObject.IsType(obj, 0xE)) {
													PdfString fieldName = (PdfString)obj;
													fieldName.AppendDecodedTo(objectStore);
													stream.Emails.Add(objectStore.GetString());
												}
											}
										}
										page = null;
									}
								}

								// get pointer to the widget dictionary
								ConfigNode annotationDictionary = parentDictionary;

								// check if the signature element is a hybrid, that is, 
								// it has both Signature and Annotation entries
								if (!(await annotationDictionary.GetTextOrAsync("Type", "", false)).Equals("Annot")) {
									// When the field itself is not an Annot, the first type-4 kid
									// whose Type is "Annot" becomes the widget; with no such kid,
									// annotationDictionary stays null and the widget block is
									// skipped.
									page = await annotationDictionary.GetQuadAsync("Kids", false);
									annotationDictionary = null;
									if (page != null) {
										for (index = 0; index < page.GetCount(); index++) {
											PdfObject currentObject = await page.GetResolvedAsync(index, true);
											if (PdfObject.IsType(currentObject, 4)) {
												if ((await ((ConfigNode)currentObject).GetTextOrAsync("Type", "", false)).Equals("Annot")) {
													annotationDictionary = (ConfigNode)currentObject;
													break;
												}
											}
											currentObject = null;
										}
									}
									page = null;
								}

								// parse the hybrid field Widget dictionary
								if (annotationDictionary != null) {
									// check if it is an invisible signature
									stream.IsRequired = (await annotationDictionary.GetNodeAsync("AP", false) == null);
									// fetch the page the widget refers to
									ConfigNode pageDictionary = await annotationDictionary.GetNodeAsync("P", false);
									// locate the widget's page index
									index = -1;
									// The widget's P entry is matched by reference against each
									// Annotations entry's Dictionary, and index becomes the
									// position of the first match.
									if (pageDictionary != null) {
										for (int annotationIndex = 0; annotationIndex < this.Annotations.Count; annotationIndex++) {
											if (this.Annotations[annotationIndex].Dictionary == pageDictionary) {
												index = annotationIndex;
												break;
											}
										}
									}
									// As a fallback, each page's Annots array is scanned for a
									// type-0xC entry whose GetTerminalAsync result is the widget;
									// the outer loop stops as soon as index becomes non-negative.
									if (index < 0) {
										// search the Annots entries of the pages for the widget
										for (int pageCount = 0; pageCount < this.Annotations.Count && index < 0; pageCount++) {
											Annotation annotation = this.Annotations[pageCount];
											if (annotation.Dictionary != null) {
												page = await annotation.Dictionary.GetQuadAsync("Annots", false);
												if (page != null) {
													for (int objectCount = 0; objectCount < page.GetCount(); objectCount++) {
														obj = page.Get(objectCount);
														if (PdfObject.IsType(obj, 0xC) && annotationDictionary == (await ((Tile)obj).GetTerminalAsync())) {
															index = pageCount;
															break;
														}
													}
												}
												page = null;
											}
										}
									}

									// Holds the found position, or -1 when neither search matched.
									stream.Flags = index;

									// check widget bounds
									var bounds = await annotationDictionary.GetQuadAsync("Rect", false);
									// Rect is used only when it has exactly four entries, all of
									// type 0xB.
									if (bounds != null && bounds.GetCount() == 4) {
										PdfObject x1Value = bounds.Get(0);
										PdfObject y1Value = bounds.Get(1);
										PdfObject x2Value = bounds.Get(2);
										PdfObject y2Value = bounds.Get(3);

										if (PdfObject.IsType(x1Value, 0xB)
											&& PdfObject.IsType(y1Value, 0xB)
											&& PdfObject.IsType(x2Value, 0xB)
											&& PdfObject.IsType(y2Value, 0xB)
										) {
											double x1 = ((NumericField)x1Value).AsDouble();
											double y1 = ((NumericField)y1Value).AsDouble();
											double x2 = ((NumericField)x2Value).AsDouble();
											double y2 = ((NumericField)y2Value).AsDouble();

											// Right and Bottom take the smaller coordinates, while
											// Top and Left take the width and height; for example
											// Rect [300 700 100 650] gives Right 100, Bottom 650,
											// Top 200 and Left 50.
											stream.Right = PdfUtil.MinDouble(x1, x2);
											stream.Bottom = PdfUtil.MinDouble(y1, y2);

											stream.Top = PdfUtil.MaxDouble(x1, x2) - stream.Right; // width
											stream.Left = PdfUtil.MaxDouble(y1, y2) - stream.Bottom; // height
											// A near-zero width or height sets IsRequired to true,
											// the same value a missing AP entry gives above.
											if (stream.Top < 0.00001 || stream.Left < 0.00001) {
												// zero or near zero width or height, consider it invisible
												stream.IsRequired = true;
											}
										}
									}
								}
								// Added for every unsigned Sig field, whether or not a widget or
								// Rect was found.
								this.signatureFieldInfos.Add(stream);
								stream = null;
								childDictionary = null;
								resourceDictionary = null;
								annotationDictionary = null;
							}
						}

						parentDictionary = null;
					}
				}

				// Sorting is skipped for zero or one entry.
				if (this.signatureFields.Count > 1)
					SortBySignatureOrder(this.signatureFields);
			}
		}
	}
}
