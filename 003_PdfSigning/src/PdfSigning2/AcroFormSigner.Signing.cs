/*
 * Prepares a PDF for signing by building the AcroForm signature field, its widget annotation and a
 * signature dictionary whose Contents and ByteRange are placeholders. SignDocument first makes
 * sure Root, AcroForm, Fields and SigFlags exist. It then takes the first signature in the
 * signatures list that isn't sealed: it names the field, attaches an optional lock dictionary,
 * places the widget on a page, adds it to page Annots arrays, and finally writes the signature
 * object and points the field's V at it. Every path through that loop body ends in a break, so one
 * call handles one signature. The private helpers supply the Annots handling, signature dictionary
 * entries, transform references, appearance reset and visible text.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace PdfSigning2 {
	internal partial class AcroFormSigner : CloneableBase,IDigestPipeline {

		private void SignDocument(bool option,bool renderFlag,int renderMode) {
			// formIndexes and formCapacity are passed unchanged to WritePageForms for every
			// visible widget.
			int[]	formIndexes=new int[128];
			int	formCapacity=32;
			List<PdfDictionary>	segList=new List<PdfDictionary>();

			ByteBuffer	daBuffer=new ByteBuffer();
			// Default appearance string, set on the AcroForm when its DA entry isn't of type code
			// 14 and on each new widget: Helv font, size 0 (automatic size in PDF), gray level 0.
			daBuffer.SetText("/Helv 0 Tf 0 g ");

			// Part 1: prepare blank signature and byteranges

			Document.LineEnding=PdfConstants.NewLine;

			// Counts signatures whose kind is neither 0 nor 1; the next loop starts checking at
			// index otherCount+1, so with kinds [2, 1, 1] and the last one unsealed, otherCount is
			// 1, index 2 is checked and the call throws 825.
			int	otherCount=0;
			int	sigCount=signatures.Count;
			for(int i=0;i<sigCount;i++) {
				PdfSignature	sigInfo=signatures[i];
				if(sigInfo.SignatureKind!=1 && sigInfo.SignatureKind!=0) {
					otherCount++;
				}
			}
			for(int i=otherCount+1;i<sigCount;i++) {
				PdfSignature	sigInfo=signatures[i];
				if(sigInfo.SignatureKind==1 && !sigInfo.IsSealed) {
					throw new EngineException(825,"Only one MDP signature is allowed (it should be the first signature over the document).");
				}
			}

			// get or create Root

			PdfObject	root=Document.Trailer.ResolveValue("Root",false);
			// Throughout this file, type code 12 is handled as a PdfReference, 4 as a
			// PdfDictionary, 1 as a PdfArray and 8 as a PdfIndirectObject; a referenced Root is
			// resolved for writing before the dictionary check.
			if(PdfObject.IsType(root,12)) {
				root=((PdfReference)root).ResolveForWrite();
			}
			if(!PdfObject.IsType(root,4)) {
				throw new EngineException(822,"Invalid Root entry.");
			}

			// get or create AcroForm

			int	pages=Pages.Count;
			PdfDictionary	rootDict=(PdfDictionary)root;
			rootDict.SetAutoRebuild(true);
			PdfObject	acroForm=rootDict.ResolveValue("AcroForm",false);
			// An AcroForm reference whose target is missing is dropped, so a fresh AcroForm
			// dictionary is created and linked in its place below.
			if(PdfObject.IsType(acroForm,12) && ((PdfReference)acroForm).ResolveTarget()==null) {
				rootDict.RemoveKey("AcroForm");
				acroForm=null;
			}
			if(acroForm==null) {
				acroForm=PdfDictionary.Create(Document);
				PdfHelper.AddElementReference(rootDict,this,acroForm,"AcroForm");
				rootDict.SetAutoRebuild(true);
			}
			else if(PdfObject.IsType(acroForm,12)) {
				PdfIndirectObject	acroFormObject=((PdfReference)acroForm).ResolveTarget();
				// A referenced AcroForm dictionary is edited in place, after the ref count of its
				// indirect object is raised.
				if(acroFormObject!=null && PdfObject.IsType(acroFormObject.GetValue(),4)) {
					acroFormObject.IncrementRefCount();
					acroForm=acroFormObject.GetValue();
				}
			}
			if(!PdfObject.IsType(acroForm,4)) {
				throw new EngineException(821,"Invalid AcroForm entry.");
			}

			PdfDictionary	acroFormDict=(PdfDictionary)acroForm;
			acroFormDict.SetAutoRebuild(true);
			if(!PdfObject.IsType(acroFormDict.GetValue("DA"),14)) {
				acroFormDict.SetBuffer("DA",daBuffer,true);
			}
			PdfObject	fields=acroFormDict.GetValue("Fields");
			if(fields==null) {
				fields=PdfArray.Create(Document);
				PdfHelper.AddElementReference(acroFormDict,this,fields,"Fields");
			}
			else if(PdfObject.IsType(fields,12)) {
				fields=((PdfReference)fields).ResolveForWrite();
			}
			// Fields must end up as an array: a missing one is created and linked, a referenced
			// one is resolved for writing, and anything else is rejected.
			if(!PdfObject.IsType(fields,1)) {
				throw new EngineException(821,"Invalid AcroForm entry.");
			}

			PdfArray	fieldArray=(PdfArray)fields;
			fieldArray.SetSeparator(' ');
			fieldArray.SetFormatted(true);

			// SigFlags becomes 3 whether new or existing (in PDF, bit 1 means signatures exist and
			// bit 2 append-only); a value that is present but not type 11 is rejected.
			PdfObject	sigFlags=acroFormDict.ResolveValue("SigFlags",false);
			if(sigFlags==null) {
				PdfReal	sigFlagsValue=PdfReal.Create(Document);
				sigFlagsValue.SetInt(3);
				acroFormDict.AddEntry("SigFlags",sigFlagsValue);
			}
			else if(PdfObject.IsType(sigFlags,11)) {
				((PdfReal)sigFlags).SetInt(3);
			}
			else {
				throw new EngineException(821,"Invalid AcroForm entry.");
			}

			// Bit 1 of Flags turns on the extra AcroForm preparation.
			if((Flags & 1)!=0) {
				PrepareAcroForm(acroFormDict);
			}

			ByteBuffer	textBuffer=new ByteBuffer();
			// Sealed signatures are skipped; the first unsealed one is processed, and the loop
			// then exits through one of the breaks below, so later signatures are left for another
			// call.
			for(int i=0;i<sigCount;i++) {
				PdfSignature	sigInfo=signatures[i];
				if(sigInfo.IsSealed) {
					continue;
				}

				// An unencrypted signature needs a security handler, whose OnAfterRead runs
				// against the document before any field is built.
				if(!sigInfo.IsEncrypted) {
					if(sigInfo.GetSecurityHandler()==null) {
						throw new EngineException(891,"Security handler is not assigned.");
					}
					sigInfo.GetSecurityHandler().OnAfterRead(Document);
				}

				List<PdfObject>	references=new List<PdfObject>();
				PdfReference		fieldReference=null;
				bool		bodyPass=false;
				// bodyPass is set true before the loop condition is tested, so the body runs once
				// and records the field dictionary in segList for the V entries written after the
				// signature object is created.
				do {
					if(segList.Count>0) {
						// Occurs when next signature appended to previous
						sigInfo.SignatureDictionary=null;
						sigInfo.TimeStampUrl="";
					}
					bodyPass=true;

					// Part 1.1: Make a signature field and widget annotation

					if(segList.Count>0 && sigInfo.SignatureKind==1) {
						throw new EngineException(825,"Only one MDP signature is allowed (it should be the first signature over the document).");
					}
					PdfDictionary	sigField=null;
					// Without a given field dictionary, a new indirect field is created and added
					// to Fields, and fieldReference keeps a separate reference to it for the page
					// Annots arrays. A given dictionary is reused, and its indirect object is
					// added to Fields only if IsFieldListed doesn't find it there.
					if(sigInfo.SignatureDictionary==null) {
						sigField=PdfDictionary.Create(Document);
						sigField.SetAutoRebuild(true);
						PdfReference	xSigField=PdfReference.Create(Document);
						PdfHelper.WriteElementReference(this,sigField,xSigField);
						fieldArray.Add(xSigField);
						fieldReference=PdfReference.Create(Document);
						PdfHelper.WriteObjectNumbers(this,xSigField.GetObjectNumber(),xSigField.GetGeneration(),fieldReference);
						references.Add(fieldReference);
						sigInfo.SignatureDictionary=sigField;
					}
					else {
						sigField=sigInfo.SignatureDictionary;
						fieldReference=null;
						if(PdfObject.IsType(sigField.Parent,8) == true && IsFieldListed(fieldArray,sigField)==false) {
							PdfIndirectObject	fieldObject=(PdfIndirectObject)sigField.Parent;
							PdfReference	xFld=PdfReference.Create(Document);
							PdfHelper.WriteObjectNumbers(this,fieldObject.ObjectNumber,fieldObject.Generation,xFld);
							fieldArray.Add(xFld);
						}
						if(PdfObject.IsType(sigField.Parent,8)) {
							((PdfIndirectObject)sigField.Parent).IncrementRefCount();
						}
					}
					sigField.SetAutoRebuild(true);
					// TimeStampUrl carries the field name here and is written back whenever a name
					// is generated. A new field is cleared down to FT Sig and T. For an existing
					// field whose T is "Sig1": an empty request adopts "Sig1", "Sig1" leaves T
					// alone, and "Sig2" rewrites T to "Sig2".
					string	fieldName=sigInfo.TimeStampUrl;
					if(!sigInfo.HasLongTermData) {
						sigField.ClearEntries();
						sigField.SetName("FT","Sig",false);
						if(fieldName.Length==0) {
							fieldName=CreateFieldName();
							sigInfo.TimeStampUrl=fieldName;
						}
						PdfHelper.WriteTextString(fieldName,textBuffer);
						sigField.SetBuffer("T",textBuffer,false);
					}
					else {
						sigField.GetBytesInto("T",false,textBuffer);
						string	existingName=PdfHelper.ReadTextString(textBuffer.ToArray());
						if(fieldName.Equals(existingName)) {
							if(fieldName.Length==0) {
								fieldName=CreateFieldName();
								sigInfo.TimeStampUrl=fieldName;
								PdfHelper.WriteTextString(fieldName,textBuffer);
								sigField.SetBytes("T",textBuffer.ToArray(),0,true);
							}
						}
						else if(fieldName.Length>0) {
							PdfHelper.WriteTextString(fieldName,textBuffer);
							sigField.SetBytes("T",textBuffer.ToArray(),0,true);
						}
						else {
							fieldName=existingName;
						}
					}

					// find empty and replace
					for(int i2=0;i2<sigInfo.Warnings.Count;i2++) {
						// An empty entry in Warnings stands for this signature's own field; the
						// first one found is replaced by the resolved name, so the lock and the
						// FieldMDP reference list that name.
						if(sigInfo.Warnings[i2].Length==0) {
							sigInfo.Warnings.RemoveAt(i2);
							sigInfo.Warnings.Insert(i2,fieldName);
							break;
						}
					}

					// Part 2: make and apply field permissions dictionary

					PdfDictionary lockDict=null;
					// Kind 1 always gets a lock: all fields with P 1 once signed, otherwise this
					// field alone when Format is unknown, or Format applied to Warnings. Kind 0
					// gets one only with a known Format, its P taken from ValidationLevel. Any
					// existing Lock value is removed before the new one is linked.
					if(sigInfo.SignatureKind==1) {
						lockDict=PdfDictionary.Create(Document);
						if(sigInfo.IsSigned) {
							SetLockAction(lockDict,FieldMatchMode.fmaAll);
							lockDict.SetInteger("P",1,false);
						}
						else if(sigInfo.Format==FieldMatchMode.fmaUnknown) {
							SetLockAction(lockDict,FieldMatchMode.fmaInclude);
							AddLockField(this,lockDict,sigInfo.TimeStampUrl);
						}
						else {
							SetLockAction(lockDict,sigInfo.Format);
							AddLockFields(this,lockDict,sigInfo.Warnings);
						}
					}
					else if(sigInfo.SignatureKind==0 && sigInfo.Format!=FieldMatchMode.fmaUnknown) {
						lockDict=PdfDictionary.Create(Document);
						SetLockAction(lockDict,sigInfo.Format);
						AddLockFields(this,lockDict,sigInfo.Warnings);
						lockDict.SetInteger("P",GetPermissionLevel(sigInfo.ValidationLevel),false);
					}
					if(lockDict!=null) {
						lockDict.SetName("Type","SigFieldLock",false);
						lockDict.SetAutoRebuild(true);
						PdfObject	prevLock=sigField.GetValue("Lock");
						if(prevLock!=null) {
							sigField.RemoveValue(prevLock);
						}
						PdfHelper.AddElementReference(sigField,this,lockDict,"Lock");
					}

					// Part 3: configure signature form field /V, MK and P entries

					if(sigInfo.HasLongTermData) {
						// For an existing field, the page index comes from the matching
						// signatureFields entry. The index is then clamped to the page range; with
						// no pages it ends at -1, leaving pageInfo and appRect null so no widget
						// is written.
						for(int i2=0;i2<signatureFields.Count;i2++) {
							CertificateDetails	fs=signatureFields[i2];
							if(fs.Dictionary==sigInfo.SignatureDictionary) {
								sigInfo.SetPageIndex(fs.KeyUsage);
								break;
							}
						}
					}
					if(sigInfo.GetPageIndex()<0) {
						sigInfo.SetPageIndex(0);
					}
					if(sigInfo.GetPageIndex()>=pages) {
						sigInfo.SetPageIndex(pages-1);
					}
					AnnotationRef	pageInfo=null;
					PdfIndirectObject	appRect=null;
					if(sigInfo.GetPageIndex()>=0 && sigInfo.GetPageIndex()<pages) {
						pageInfo=Pages[sigInfo.GetPageIndex()];
						if(PdfObject.IsType(pageInfo.Dictionary.Parent,8)) {
							appRect=(PdfIndirectObject)pageInfo.Dictionary.Parent;
						}
					}
					// PropagateAnnotations runs for single-page widgets and for every kind 1
					// signature, with appRect possibly null.
					if(sigInfo.PageState.HasMultiplePages()==false || sigInfo.SignatureKind==1) {
						PropagateAnnotations(appRect);
					}
					if(appRect!=null) {
						// The widget is built for new fields, and for existing ones only when
						// PageState is text-only.
						if(!sigInfo.HasLongTermData || sigInfo.PageState.IsTextOnly) {
							PdfDictionary	annot=sigField;
							// When an existing field isn't itself an Annot, the first Kids entry
							// that is an Annot dictionary becomes the widget, and its indirect
							// object's ref count is raised when it has one.
							if(sigInfo.HasLongTermData && !annot.GetStringValue("Type","",false).Equals("Annot")) {
								PdfObject	kids=annot.GetArray("Kids",false);
								if(kids!=null) {
									PdfArray	kidArray=(PdfArray)kids;
									int	n=kidArray.GetCount();
									for(int i2=0;i2<n;i2++) {
										PdfObject	kid=kidArray.GetResolved(i2,true);
										if(PdfObject.IsType(kid,4)) {
											PdfDictionary	obj2=(PdfDictionary)kid;
											if(obj2.GetStringValue("Type","",false).Equals("Annot")) {
												annot=obj2;
												if(!PdfObject.IsType(obj2.Parent,8)) {
													break;
												}
												((PdfIndirectObject)obj2.Parent).IncrementRefCount();
												break;
											}
										}
									}
								}
							}
							annot.SetName("Type","Annot",true);
							annot.SetName("Subtype","Widget",true);
							PdfSignature	prevSigInfo=signatures[0];	// prev sig info
							// signatures[0] is assumed to be the MDP signature. A later visible
							// widget under Adobe8Compatibility needs IsWidgetInvisible, which sets
							// F=128; otherwise it throws so the earlier certification is not
							// invalidated.
							if(i>0 && prevSigInfo.SignatureKind==1) {	// non-zero index means there is a previous signature
								if(!sigInfo.HasLongTermData) {
									if(Adobe8Compatibility) {
										if(sigInfo.IsWidgetInvisible) {
											annot.SetInteger("F", 128, true);
										}
										else {
											throw new EngineException(867, "Current signature settings will make existent MDP signature invalid in Adobe Acrobat 8 and lower. Please either disable compatibility mode (Adobe8Compatibility) or make signature invisible.");
										}
									} else {
										annot.SetInteger("F",GetFieldFlags(sigInfo.PageState),true);
									}
								}
							}
							else if(i==0 || !sigInfo.HasLongTermData) {
								annot.SetInteger("F",GetFieldFlags(sigInfo.PageState),true);
							}
							// P is set to a reference to the page's indirect object.
							PdfReference	xannot=PdfReference.Create(Document);
							PdfHelper.WriteObjectNumbers(this,appRect.ObjectNumber,appRect.Generation,xannot);
							annot.SetReference("P",xannot,true);
							// All four corners stay 0 for an invisible widget, so its Rect is
							// written as 0 0 0 0.
							double	x0=0,y0=0,x1=0,y1=0;
							double	swap=0;
							double	width=0,height=0;
							double	pageWidth=0,pageHeight=0;
							double	offsetX=0,offsetY=0;
							if(!sigInfo.IsWidgetInvisible) {
								// Size example with whole-number margins of 1 and the label shown
								// without a title: certified gives 2+2+6+8=18, otherwise
								// 4+10*66/59 is about 15.19 before CeilingOf; either way the
								// widget is square. Without the label, WidgetWidth and
								// WidgetHeight are used.
								if(sigInfo.PageState.ShowPublicKeyLabel) {
									if(sigInfo.PageState.ShowTitle) {
										width=70;
										height=70;
									}
									else {
										if(sigInfo.PageState.IsCertified) {
											height=(int)(2*PdfHelper.CeilingOf(sigInfo.PageState.MarginLeft)+2*PdfHelper.CeilingOf(sigInfo.PageState.MarginRight)+6*PdfHelper.CeilingOf(sigInfo.PageState.MarginBottom))+8;
										}
										else {
											height=(int)(PdfHelper.CeilingOf(4+(2*sigInfo.PageState.MarginLeft+2*sigInfo.PageState.MarginRight+6*sigInfo.PageState.MarginBottom)*66/59.0));
										}
										width=height;
									}
								}
								else {
									width=sigInfo.PageState.WidgetWidth;
									height=sigInfo.PageState.WidgetHeight;
								}
								// With ShowFrame, the widget rotation is taken relative to the
								// page: page 90 and widget 0 give (360-90+0)%360=270, and any
								// result of 90 or 270 swaps width and height.
								int	rotation=sigInfo.PageState.Rotation;
								if(sigInfo.PageState.ShowFrame) {
									rotation=(360-pageInfo.Rotation+rotation)%360;
								}
								if(rotation%180==90) {
									double	temp=width;
									width=height;
									height= temp;
								}
								// An existing field that uses rotation keeps the rectangle size
								// stored in its signatureFields entry, replacing the computed
								// size.
								if(sigInfo.HasLongTermData && sigInfo.PageState.ShowPublicKeyLabel && sigInfo.PageState.UseRotation) {
									for(int i2=0;i2<signatureFields.Count;i2++) {
										CertificateDetails	fs=signatureFields[i2];
										if(fs.Dictionary==sigInfo.SignatureDictionary) {
											width=fs.RectWidth;
											height=fs.RectHeight;
											break;
										}
									}
								}

								// page dimensions
								if(pageInfo.HasCropBox()) {
									pageWidth=pageInfo.CropWidth;
									pageHeight=pageInfo.CropHeight;
								}
								else {
									pageWidth=pageInfo.MediaWidth;
									pageHeight=pageInfo.MediaHeight;
								}

								// margins
								PopupPlacement	placement;
								// With ShowBackground and no ShowFrame, the widget sits 55 from
								// the right and 45 from the top through ppaDefault: a 612x792 page
								// and a 100x50 widget give offsets 457 and 697, so Rect is 457 697
								// 557 747. With ShowFrame the same margins become ppaTopRight
								// offsets.
								if(sigInfo.PageState.ShowBackground) {
									if(!sigInfo.PageState.ShowFrame) {
										placement=PopupPlacement.ppaDefault;

										if(pageInfo.HasCropBox()) {
											offsetX=PdfHelper.MaxDouble(0,pageInfo.CropWidth-width-55);
											offsetY=PdfHelper.MaxDouble(0,pageInfo.CropHeight-height-45);
										}
										else {
											offsetX=PdfHelper.MaxDouble(0,pageInfo.MediaWidth-width-55);
											offsetY=PdfHelper.MaxDouble(0,pageInfo.MediaHeight-height-45);
										}
									}
									else {
										placement=PopupPlacement.ppaTopRight;
										offsetX=55;
										offsetY=45;
									}
								}
								else {
									placement=sigInfo.PageState.Scaling;
									offsetX=sigInfo.PageState.Left;
									offsetY=sigInfo.PageState.Top;
								}

								// adjust offsets and positions based on page orientation
								if(placement==PopupPlacement.ppaBottomLeft) {
									// Each corner placement is remapped by page rotation, for
									// example ppaBottomLeft becomes ppaBottomRight on a page
									// rotated 90 and ppaTopRight on 180; ppaCenter instead negates
									// one or both offsets.
									if(pageInfo.Rotation==90) {
										placement=PopupPlacement.ppaBottomRight;
									}
									else if(pageInfo.Rotation==180) {
										placement=PopupPlacement.ppaTopRight;
									}
									else if(pageInfo.Rotation==270) {
										placement=PopupPlacement.ppaTopLeft;
									}
								}
								else if(placement==PopupPlacement.ppaBottomRight) {
									if(pageInfo.Rotation==90) {
										placement=PopupPlacement.ppaTopRight;
									}
									else if(pageInfo.Rotation==180) {
										placement=PopupPlacement.ppaTopLeft;
									}
									else if(pageInfo.Rotation==270) {
										placement=PopupPlacement.ppaBottomLeft;
									}
								}
								else if(placement==PopupPlacement.ppaTopLeft) {
									if(pageInfo.Rotation==90) {
										placement=PopupPlacement.ppaBottomLeft;
									}
									else if(pageInfo.Rotation==180) {
										placement=PopupPlacement.ppaBottomRight;
									}
									else if(pageInfo.Rotation==270) {
										placement=PopupPlacement.ppaTopRight;
									}
								}
								else if(placement==PopupPlacement.ppaTopRight) {
									if(pageInfo.Rotation==90) {
										placement=PopupPlacement.ppaTopLeft;
									}
									else if(pageInfo.Rotation==180) {
										placement=PopupPlacement.ppaBottomLeft;
									}
									else if(pageInfo.Rotation==270) {
										placement=PopupPlacement.ppaBottomRight;
									}
								}
								else if(placement==PopupPlacement.ppaCenter) {
									if(pageInfo.Rotation==90) {
										offsetY=-offsetY;
									}
									else if(pageInfo.Rotation==180) {
										offsetX=-offsetX;
										offsetY=-offsetY;
									}
									else if(pageInfo.Rotation==270) {
										offsetX=-offsetX;
									}
								}
								// For every placement except ppaDefault, a page rotated 90 or 270
								// swaps the two offsets.
								if(placement!=PopupPlacement.ppaDefault && pageInfo.Rotation%180==90) {
									swap=offsetX;
									offsetX=offsetY;
									offsetY=swap;
								}

								// corner coordinates
								if(placement==PopupPlacement.ppaBottomLeft) {
									// Corner example for ppaTopRight on 612x792 with a 100x50
									// widget and offsets 55 and 45: x0=612-100-55=457 and
									// y0=792-50-45=697. Corners measured from the right or top
									// edge, or from the center, are clamped at 0.
									x0=offsetX;
									y0=offsetY;
								}
								else if(placement==PopupPlacement.ppaBottomRight) {
									x0=PdfHelper.MaxDouble(0,pageWidth-width-offsetX);
									y0=offsetY;
								}
								else if(placement==PopupPlacement.ppaTopLeft) {
									x0=offsetX;
									y0=PdfHelper.MaxDouble(0,pageHeight-height-offsetY);
								}
								else if(placement==PopupPlacement.ppaTopRight) {
									x0=PdfHelper.MaxDouble(0,pageWidth-width-offsetX);
									y0=PdfHelper.MaxDouble(0,pageHeight-height-offsetY);
								}
								else if(placement==PopupPlacement.ppaCenter) {
									x0=PdfHelper.MaxDouble(0,(pageWidth-width)/2+offsetX);
									y0=PdfHelper.MaxDouble(0,(pageHeight-height)/2+offsetY);
								}
								else {
									x0=offsetX;
									y0=offsetY;
								}
								x1=x0+width;
								y1=y0+height;

								// WritePageForms builds the appearance; new fields also get the
								// default DA string, and an empty MK dictionary is added when
								// missing.
								WritePageForms(sigInfo,annot,width,height,rotation,formIndexes,formCapacity,renderFlag,renderMode);
								if(!sigInfo.HasLongTermData) {
									annot.SetBuffer("DA",daBuffer,true);
								}
								if(annot.GetValue("MK")==null) {
									PdfDictionary	mk=PdfDictionary.Create(Document);
									mk.SetAutoRebuild(true);
									annot.AddEntry("MK",mk);
								}
							}
							else {
								// An invisible widget gets an empty AP dictionary in place of an
								// appearance.
								ResetAppearance(annot);
							}
							// For a visible widget, or when bit 2 of ValidationStep is set, a new
							// field's reference is appended to the page Annots; for a reused
							// field, only a referenced, resolvable Annots is copied inline on the
							// page.
							if(!sigInfo.IsWidgetInvisible || ((sigInfo.ValidationStep&2)!=0)) {
								// render to page content
								PdfObject	pl=appRect.GetValue();
								if(fieldReference!=null && PdfObject.IsType(pl,4)) {
									PdfDictionary	d2=(PdfDictionary)pl;
									AddAnnotReference(d2,fieldReference,false,null);
								}
								else if(PdfObject.IsType(pl,4)) {
									PdfDictionary	d2=(PdfDictionary)pl;
									PdfObject	pageAnnots=d2.GetValue("Annots");
									if(PdfObject.IsType(pageAnnots,12) && ((PdfReference)pageAnnots).ResolveTarget()!=null) {
										EnsureAnnotsArray(d2,(PdfReference)pageAnnots);
									}
								}
							}

							// apply final marks and widget position
							if(!sigInfo.HasLongTermData || !sigInfo.PageState.ShowBackground) {
								// Rect is rewritten for new fields, and for existing ones only
								// when ShowBackground is off.
								if(annot.GetValue("Rect")!=null) {
									annot.RemoveKey("Rect");
								}
								annot.SetRectangle("Rect",x0,y0,x1,y1,true);
							}
							appRect.IncrementRefCount();
						}
					}

					// For multi-page widgets the field reference is added to every other listed
					// page. A referenced Annots target on the first page is seeded into
					// processedAnnots, and AddAnnotReference skips arrays already listed there and
					// records each array it extends.
					if(sigInfo.PageState.HasMultiplePages()) {
						List<PdfObject>	processedAnnots=new List<PdfObject>();
						PdfObject	firstAnnots=((PdfDictionary)appRect.GetValue()).GetValue("Annots");
						if(PdfObject.IsType(firstAnnots,12) && ((PdfReference)firstAnnots).ResolveTarget()!=null) {
							processedAnnots.Add(((PdfReference)firstAnnots).GetResolvedValue());
						}
						for(int i2=0;i2<pages;i2++) {
							if(sigInfo.PageState.ContainsPageIndex(i2)) {
								PdfObject	alt=Pages[i2].Dictionary.Parent;
								if(!object.ReferenceEquals(alt,appRect) && PdfObject.IsType(alt,8)) {
									if(fieldReference!=null) {
										PdfDictionary	altPage=(PdfDictionary)((PdfIndirectObject)alt).GetValue();
										AddAnnotReference(altPage,fieldReference,true,processedAnnots);
									}
									((PdfIndirectObject)alt).IncrementRefCount();
								}
							}
						}
					}

					if(bodyPass==true) {
						segList.Add(sigInfo.SignatureDictionary);
					}
				} while(sigInfo.SignatureKind!=1 && bodyPass==false);
				// An encrypted signature ends the call here, with its field and widget in place
				// but no signature dictionary written.
				if(sigInfo.IsEncrypted) {
					break;
				}

				// Part 2: fill in signature field dictionary

				PdfDictionary	dict=PdfDictionary.Create(Document);
				dict.SetAutoRebuild(true);
				// The dictionary is filled first, then added as a new indirect object, and the
				// object and generation numbers are read back from the returned object.
				WriteSignatureDictionary(sigInfo,dict);

				// Part 3: create actual signature object

				int	objectNumber=0;
				int	generation=0;
				PdfIndirectObject	sigRef=AddObject(dict,objectNumber,generation);
				objectNumber=sigRef.ObjectNumber;
				generation=sigRef.Generation;

				// Part 4: let signature be referenced

				for(int i2=0;i2<segList.Count;i2++) {
					// Each recorded field dictionary gets V pointing at the new signature object.
					PdfReference	valueRef=PdfReference.Create(Document);
					PdfHelper.WriteObjectNumbers(this,objectNumber,generation,valueRef);
					segList[i2].AddEntry("V",valueRef);
				}

				// Part 4.1: Apply certification entries

				if(sigInfo.SignatureKind==0) {
					// Kind 0 clears the byte ranges held on sigInfo and ends the call.
					sigInfo.ClearByteRanges();
					break;
				}
				else if(sigInfo.SignatureKind==1) {
					// Kind 1 registers the signature object as DocMDP in Root's Perms, creating
					// Perms when it is absent.
					PdfDictionary	perms=rootDict.GetDictionary("Perms",false);
					PdfReference	docMDP=PdfReference.Create(Document);
					PdfHelper.WriteObjectNumbers(this,objectNumber,generation,docMDP);
					if(perms!=null) {
						perms.AddEntry("DocMDP",docMDP);
						perms.SetAutoRebuild(true);
					}
					else {
						perms=PdfDictionary.Create(Document);
						perms.AddEntry("DocMDP",docMDP);
						perms.SetAutoRebuild(true);
						rootDict.AddEntry("Perms",perms);
					}

					// name the other widget entries
					for(int pageNo=0;pageNo<pages;pageNo++) {
						// Under certification, every page annotation that isn't a Sig field and
						// has no NM gets a name from GetRandomName; otherCount is reused here only
						// as the array index.
						AnnotationRef	pi=Pages[pageNo];
						if(pi.Dictionary!=null) {
							PdfObject	annotsValue=pi.Dictionary.ResolveValue("Annots",true);
							if(PdfObject.IsType(annotsValue,1)) {
								PdfArray	annots=(PdfArray)annotsValue;
								int	n=annots.GetCount();
								otherCount=0;
								for(;otherCount<n;otherCount++) {
									PdfObject	ae=annots.GetResolved(otherCount,true);
									if(PdfObject.IsType(ae,4)) {
										PdfDictionary	annotDict=(PdfDictionary)ae;
										if(annotDict.GetStringValue("FT","",false).Equals("Sig")==false &&
											annotDict.GetStringValue("NM","",false).Length==0)
										{
											textBuffer.SetText(PdfHelper.GetRandomName());
											annotDict.SetBuffer("NM",textBuffer,false);
											if(PdfObject.IsType(annotDict.Parent,8)) {
												((PdfIndirectObject)annotDict.Parent).IncrementRefCount();
											}
											if(IncludeAnnotationNames || IncludeFieldNames) {
												// reassign, indirect object ID changed
												PdfObject	nameValue=annotDict.GetValue("NM");
												DecryptObject(nameValue);
											}
										}
									}
								}
							}
						}
					}
				}
				break;
			}
		}

		/// <summary>
		/// Replaces the page's referenced Annots with a direct array copied from the referenced
		/// one, or an empty array when the target isn't an array, and returns it so entries go into
		/// the page's own copy.
		/// </summary>
		private PdfArray EnsureAnnotsArray(PdfDictionary page,PdfReference annotsRef) {
			PdfObject	value=annotsRef.GetResolvedValue();
			PdfArray	dest=PdfArray.Create(Document);
			if(PdfObject.IsType(value,1)) {
				dest.CopyFrom((PdfArray)value);
			}
			page.RemoveKey("Annots");
			page.AddEntry("Annots",dest);
			dest.SetSeparator(' ');
			return dest;
		}

		/// <summary>
		/// Appends reference to the page Annots. A dangling Annots reference is removed first; a
		/// missing Annots becomes a one-entry array; a resolvable reference is copied inline
		/// through EnsureAnnotsArray; an Annots of any other type is left unchanged. With
		/// checkExisting, arrays already in processed are skipped and each extended one is added to
		/// it, so processed must be non-null then.
		/// </summary>
		private void AddAnnotReference(PdfDictionary page,PdfReference reference,bool checkExisting,List<PdfObject> processed) {
			PdfArray	annots=null;
			PdfObject	annotsValue=page.GetValue("Annots");
			if(PdfObject.IsType(annotsValue,12) && ((PdfReference)annotsValue).ResolveTarget()==null) {
				page.RemoveKey("Annots");
				annotsValue=null;
			}
			if(annotsValue==null) {
				annots=PdfArray.Create(Document);
				annots.Add(reference);
				annots.SetFormatted(true);
				page.AddEntry("Annots",annots);
			}
			else {
				if(PdfObject.IsType(annotsValue,12)) {
					if(((PdfReference)annotsValue).ResolveTarget()!=null) {
						annots=EnsureAnnotsArray(page,(PdfReference)annotsValue);
					}
				}
				else if(PdfObject.IsType(annotsValue,1)) {
					annots=(PdfArray)annotsValue;
				}
				int	index=-1;
				if(checkExisting) {
					index=processed.IndexOf(annots);
				}
				if(annots!=null && index<0) {
					annots.Add(reference);
					annots.SetFormatted(true);
					// The ref count is raised only when the array is held directly by an indirect
					// object.
					if(annots.Parent!=null && PdfObject.IsType(annots.Parent,8)) {
						((PdfIndirectObject)annots.Parent).IncrementRefCount();
					}
					if(checkExisting) {
						processed.Add(annots);
					}
				}
			}
			if(annots!=null) {
				annots.SetSeparator(' ');
			}
		}

		/// <summary>
		/// Returns the text unchanged; appearance is not read.
		/// </summary>
		string ConvertText(string text,SignatureAppearance appearance) {
			return text;
		}

		/// <summary>
		/// Fills the appearance text builders from PageState. Each of the three layer names equal
		/// to "#auto" is replaced by the signer, detail or issuer text from the handler's
		/// CheckRecipientSet, with fixed fallback strings when there is no handler or it returns
		/// false.
		/// </summary>
		void FillSignerInfo(PdfSignature sigInfo,TextBuilder signerLabel,TextBuilder publicKeyLabel,TextBuilder layerText,TextBuilder backgroundText,TextBuilder noteText,IList<string> lines) {
			signerLabel.SetText(ConvertText(sigInfo.PageState.SignerLabel,sigInfo.PageState));
			publicKeyLabel.SetText(ConvertText(sigInfo.PageState.PublicKeyLabel,sigInfo.PageState));
			string	layerName=sigInfo.PageState.LayerName;
			string	textLayer=sigInfo.PageState.TextLayerName;
			string	backgroundLayer=sigInfo.PageState.BackgroundLayerName;
			TextBuilder	signerText=new TextBuilder(),detailText=new TextBuilder(),issuerText=new TextBuilder();
			if(sigInfo.PageState.LayerName.Equals("#auto") || sigInfo.PageState.TextLayerName.Equals("#auto") || sigInfo.PageState.BackgroundLayerName.Equals("#auto")) {
				SecurityHandler	handler=sigInfo.GetSecurityHandler();
				if(handler==null || !handler.CheckRecipientSet(signerText,detailText,issuerText)) {
					signerText.SetText("UNKNOWN SIGNER");
					detailText.SetText("Not available");
					issuerText.SetText("Unknown");
				}
				if(sigInfo.PageState.LayerName.Equals("#auto")) {
					layerName=signerText.GetText();
				}
				if(sigInfo.PageState.TextLayerName.Equals("#auto")) {
					textLayer=detailText.GetText();
				}
				if(sigInfo.PageState.BackgroundLayerName.Equals("#auto")) {
					backgroundLayer=issuerText.GetText();
				}
			}
			// The text layer is split on CR and LF with empty pieces skipped, and at most the
			// first four pieces go into lines, so "A\r\n\r\nB" gives A and B.
			LineReader	reader=new LineReader();
			reader.SetSkipEmptyTokens(true);
			reader.SetTextAndDelimiters(textLayer,"\r\n");
			for(int i=0;i<4 && reader.HasMoreTokens();i++) {
				string	str=reader.NextToken();
				lines.Add(ConvertText(str,sigInfo.PageState));
			}
			layerText.SetText(ConvertText(layerName,sigInfo.PageState));
			backgroundText.SetText(ConvertText(backgroundLayer,sigInfo.PageState));
			TextBuilder	note=new TextBuilder();
			// With ShowBorder, the note shows SignatureReason if set, else the signing time, else
			// the current date. A Note of "L" encodes that value and uses the timestamp form; a
			// prefix "L:" or "l:" encodes it and passes the rest to FormatValue as the pattern, or
			// uses the timestamp form when nothing follows.
			if(sigInfo.PageState.ShowBorder) {
				string	dateValue;
				if(PdfHelper.IsEmptyString(sigInfo.PageState.SignatureReason)==false) {
					dateValue=sigInfo.PageState.SignatureReason;
				}
				else if(PdfHelper.IsNullDate(sigInfo.SigningTime)==false) {
					dateValue=PdfHelper.FormatDate(sigInfo.SigningTime);
				}
				else {
					dateValue=PdfHelper.GetCurrentDateString();
				}
				note.SetText(sigInfo.PageState.Note);
				if(note.IsEqual("L")) {
					dateValue=PdfHelper.EncodeDateString(dateValue);
					note.Clear();
				}
				else if(note.StartsWith("L:") || note.StartsWith("l:")) {
					dateValue=PdfHelper.EncodeDateString(dateValue);
					note.RemoveStart(2);
				}
				if(note.GetLength()==0) {
					AppendTimestamp(dateValue,noteText);
				}
				else {
					FormatValue(dateValue,note.GetText(),noteText);
				}
				noteText.SetText(ConvertText(noteText.GetText(),sigInfo.PageState));
			}
			else {
				noteText.Clear();
			}
		}

		/// <summary>
		/// Fills the signature dictionary, setting SigningTime to the current time first when it is
		/// null so M always has a value.
		/// </summary>
		private void WriteSignatureDictionary(PdfSignature sigInfo,PdfDictionary sigDict) {
			if(PdfHelper.IsNullDate(sigInfo.SigningTime)) {
				sigInfo.SigningTime=DateTimeValue.CreateNow();
			}
			SecurityHandler	handler=sigInfo.GetSecurityHandler();
			handler.OnFinalizeDictionary(sigDict);
			handler.WriteFilterName(sigDict);
			if(sigDict.GetValue("Type")==null) {
				sigDict.SetName("Type","Sig",false);
			}

			// Contents is reserved as zero bytes, GetPermissions() plus SignatureFlags long,
			// written as a hex string, so 8192 bytes appear as 16384 hex digits. The Contents
			// string and the all-zero ByteRange array are kept on sigInfo, and each ByteRange item
			// gets a ten-space prefix that reserves width beside its 0.
			int	contentLength=handler.GetPermissions();
			contentLength+=sigInfo.SignatureFlags;
			ByteBuffer	buffer=new ByteBuffer();
			buffer.Fill(contentLength,0);
			sigDict.SetBytes("Contents",buffer.ToArray(),1,false);	// 1=hex string
			PdfObject	cnts=sigDict.GetValue("Contents");
			sigInfo.Contents=(PdfString)cnts;
			sigDict.SetRectangleInt("ByteRange",0,0,0,0,false);
			PdfObject	brg=sigDict.GetValue("ByteRange");
			sigInfo.Appearance=(PdfArray)brg;
			sigInfo.Appearance.ClearValueBytes();
			sigInfo.Appearance.SetPrefix(PdfConstants.NewLine);
			for(int i2=0;i2<sigInfo.Appearance.GetCount();i2++) {
				PdfObject	item=sigInfo.Appearance.Get(i2);
				byte[]	blanks=StringHelper.GetBytes("          ");
				item.SetPrefix(blanks);
			}
			sigInfo.Appearance.SetFormatted(true);

			// encoding is 1 for Name, M, Location, Reason and ContactInfo when IsDocumentOpen is
			// set, otherwise 0.
			int	encoding=0;
			if(sigInfo.IsDocumentOpen) {
				encoding=1;
			}
			string	name;
			// Without a SignerName, Name becomes "Not specified", unless bit 1 of ValidationStep
			// is set, in which case no Name entry is written.
			if(sigInfo.SignerName.Length>0) {
				name=sigInfo.SignerName;
			}
			else if((sigInfo.ValidationStep&1)!=0) {
				name="";
			}
			else {
				name="Not specified";
			}
			if(name.Length>0) {
				PdfHelper.WriteTextString(name,buffer);
				sigDict.SetBytes("Name",buffer.ToArray(),encoding,false);
			}
			buffer.Clear();
			// Bit 2 of Flags is passed to WriteDateValue when writing M.
			bool	dateFlag=(Flags & 2)!=0;
			PdfHelper.WriteDateValue(sigInfo.SigningTime,dateFlag,buffer);
			sigDict.SetBytes("M",buffer.ToArray(),encoding,false);
			// Each text entry is written from the property shown in its call, for example Location
			// goes to /Location.
			if(sigInfo.Location.Length>0) {
				PdfHelper.WriteTextString(sigInfo.Location,buffer);
				sigDict.SetBytes("Location",buffer.ToArray(),encoding,false);
			}
			if(sigInfo.Reason.Length>0) {
				PdfHelper.WriteTextString(sigInfo.Reason,buffer);
				sigDict.SetBytes("Reason",buffer.ToArray(),encoding,false);
			}
			if(sigInfo.ContactInfo.Length>0) {
				PdfHelper.WriteTextString(sigInfo.ContactInfo,buffer);
				sigDict.SetBytes("ContactInfo",buffer.ToArray(),encoding,false);
			}

			// Kind 1 always gets a Reference array; kind 0 gets one only when Format is known.
			if(sigInfo.SignatureKind==1) {
				AddDocMdpReference(sigInfo,sigDict);
			}
			else if(sigInfo.SignatureKind==0) {
				AddFieldReference(sigInfo,sigDict);
			}
			// Prop_Build is added only for a non-empty ValidationState, and DocumentDigest is
			// stored under CustomPropertyKey with SignatureVersion as its encoding argument.
			if(sigInfo.ValidationState.IsEmpty()==false) {
				sigDict.AddEntry("Prop_Build",sigInfo.ValidationState.ToDictionary(this));
			}
			if(sigInfo.DocumentDigest.Length!=0) {
				sigDict.SetBytes(CustomPropertyKey,sigInfo.DocumentDigest,sigInfo.SignatureVersion,false);
			}
		}

		/// <summary>
		/// Before signing, two transforms are listed: DocMDP with a permission level from
		/// ChangeCount, and FieldMDP covering either this field's own name (held in TimeStampUrl)
		/// when Format is unknown, or the Warnings names with Format. Once IsSigned, the only
		/// transform listed is FieldMDP over all fields, with Profile as DataRef.
		/// </summary>
		private void AddDocMdpReference(PdfSignature sigInfo,PdfDictionary sigDict) {
			PdfArray	array=PdfArray.Create(Document);
			SignatureDictionaryReference	tr=null;
			if(sigInfo.IsSigned==false) {
				tr=sigInfo.AddReference();
				tr.TransformKind=TransformMethod.tmDocMDP;
				tr.DigestCode=sigInfo.HashAlgorithmId;
				tr.PermissionLevel=GetPermissionLevel(sigInfo.ChangeCount);
				PdfDictionary	dictTr=tr.ToDictionary(this);
				array.Add(dictTr);
				tr=sigInfo.AddReference();
				tr.TransformKind=TransformMethod.tmFieldMDP;
				tr.DigestCode=sigInfo.HashAlgorithmId;
				if(sigInfo.Format==FieldMatchMode.fmaUnknown) {
					tr.FieldAction=FieldMatchMode.fmaInclude;
					tr.FieldNames.Add(sigInfo.TimeStampUrl);
				}
				else {
					tr.FieldAction=sigInfo.Format;
					tr.FieldNames.Clear();
					for(int i=0;i<sigInfo.Warnings.Count;i++) {
						tr.FieldNames.Add(sigInfo.Warnings[i]);
					}
				}
				PdfDictionary	dict2=tr.ToDictionary(this);
				array.Add(dict2);
			}
			else {
				tr=sigInfo.AddReference();
				tr.TransformKind=TransformMethod.tmFieldMDP;
				tr.DigestCode=sigInfo.HashAlgorithmId;
				tr.FieldAction=FieldMatchMode.fmaAll;
				tr.DataRef=sigInfo.Profile;
				PdfDictionary	dict=tr.ToDictionary(this);
				array.Add(dict);
			}
			array.SetFormatted(true);
			sigDict.AddEntry("Reference",array);
		}

		/// <summary>
		/// Writes one FieldMDP transform that matches the lock built in SignDocument: the same
		/// Format, the Warnings names and a permission level from ValidationLevel. Nothing is
		/// written when Format is unknown.
		/// </summary>
		private void AddFieldReference(PdfSignature sigInfo,PdfDictionary sigDict) {
			if(sigInfo.Format!=FieldMatchMode.fmaUnknown) {
				PdfArray	array=PdfArray.Create(Document);
				SignatureDictionaryReference	tr=sigInfo.AddReference();
				tr.TransformKind=TransformMethod.tmFieldMDP;
				tr.DigestCode=sigInfo.HashAlgorithmId;
				tr.DataRef=sigInfo.Profile;
				tr.FieldAction=sigInfo.Format;
				tr.FieldNames.Clear();
				for(int i=0;i<sigInfo.Warnings.Count;i++) {
					tr.FieldNames.Add(sigInfo.Warnings[i]);
				}
				tr.PermissionLevel=GetPermissionLevel(sigInfo.ValidationLevel);
				PdfDictionary	dictTr=tr.ToDictionary(this);
				array.Add(dictTr);
				array.SetFormatted(true);
				sigDict.AddEntry("Reference",array);
			}
		}

		/// <summary>
		/// Swaps any existing AP entry for a new empty dictionary.
		/// </summary>
		private void ResetAppearance(PdfDictionary annot) {
			PdfDictionary	ds=PdfDictionary.Create(Document);
			ds.SetAutoRebuild(true);
			if(annot.ContainsKey("AP")) {
				annot.RemoveKey("AP");
			}
			annot.AddEntry("AP",ds);
		}
	}
}
