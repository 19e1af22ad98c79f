/*
 * Writes a form field widget's pending property values into its PDF dictionary, then redraws its
 * normal appearance stream when the visible text changed. Each block runs when includeHidden is
 * true or when that property's changed flag is set, so one call can push everything or only the
 * edited parts. Title, tooltip, page link, rectangle, field flags, annotation flags, rotation,
 * value, default value, max length, options, caption and action are written in that order. The
 * value and caption blocks set a local ready flag, and only then is the appearance stream edited
 * in place or rebuilt. ApplyFlag copies one option bit from the alignment bit set into the Ff
 * word.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace PdfSigning {
	internal partial class CommentScanner : DocumentBase {
		/// <summary>
		/// Returns at once when there is no underlying node. The dictionary is fetched again for
		/// each write rather than cached in a local.
		/// </summary>
		internal async Task WriteAppearanceAsync(bool includeHidden, FormDocumentContext request) {
			if (this.node == null) {
				return;
			}
			// The widget's font settings, or a default DeviceColor when none is set, supply the
			// measurements used for centring and the font name and size of rebuilt streams.
			DeviceColor session = this.Font;
			if (session == null) {
				session = new DeviceColor();
			}
			// Set only when a text, combo or list value is written or cleared, or a push button
			// caption is written. It gates the appearance redraw at the end, so check boxes and
			// radio buttons never get a redrawn stream here.
			bool ready = false;

			// An empty title is never written, even with includeHidden.
			if ((includeHidden || this.TitleChanged) && this.title.Length > 0) {
				if (this.fieldType != FormFieldType.RadioButton) {
					ByteBuffer2 reader = new ByteBuffer2();
					reader.Append(this.title);
					await (await this.GetDictionaryAsync()).SetFromWriterAsync("T", reader, true);
				}
				else {
					// For a radio button, the title is the name of its on state, not its T entry.
					// The first appearance state in N whose name is not Off is renamed to the
					// title, and its old name is kept in label.
					string label = "";
					ConfigNode appearance = await (await this.GetDictionaryAsync()).GetNodeAsync("AP", false);
					if (appearance != null) {
						ConfigNode normal = await appearance.GetNodeAsync("N", false);
						if (normal != null) {
							for (int i = 0; i < normal.ChildCount(); i++) {
								if (!StringUtil.AreEqual(normal.GetNameAt(i), "Off")) {
									label = normal.GetEntry(i).Name;
									normal.GetEntry(i).Name = this.title;
									break;
								}
							}
						}
						// The same rename is done on the first non-Off state in the down
						// appearance, so N and D keep matching state names.
						ConfigNode down = await appearance.GetNodeAsync("D", false);
						if (down != null) {
							for (int j = 0; j < down.ChildCount(); j++) {
								if (!StringUtil.AreEqual(down.GetNameAt(j), "Off")) {
									down.GetEntry(j).Name = this.title;
									break;
								}
							}
						}
					}
					// If no state was renamed, label stays empty and AS and the parent's value are
					// left alone.
					if (label.Length > 0) {
						// AS is moved to the new name only if the widget was showing the renamed
						// state, so a widget that was Off stays Off.
						if (StringUtil.AreEqual(await (await this.GetDictionaryAsync()).GetTextOrAsync("AS", "", false), label)) {
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", this.title, true);
						}
						// The parent group's value follows the rename when it pointed at the old
						// state name.
						if (this.Parent != null && StringUtil.AreEqual(this.Parent.GetAlternateName(), label)) {
							this.Parent.SetAlternateName(this.title);
						}
					}
				}
			}

			// An empty tooltip removes TU instead of writing an empty string. This block is tied
			// to ValueChanged, not to a tooltip flag of its own.
			if (includeHidden || this.ValueChanged) {
				if (this.tooltip.Length > 0) {
					ByteBuffer2 reader = new ByteBuffer2();
					reader.Append(this.tooltip);
					await (await this.GetDictionaryAsync()).SetFromWriterAsync("TU", reader, true);
				}
				else {
					await (await this.GetDictionaryAsync()).RemoveAsync("TU");
				}
			}

			// Only with includeHidden: links the widget to its page through P and lists it in that
			// page's Annots array. The Annots array is created when the page has none.
			if (includeHidden && this.pageIndex >= 0) {
				Tile page = await this.GetWidgetAsync((await this.GetDictionaryAsync()).GetSource(), this.pageIndex, true);
				await (await this.GetDictionaryAsync()).SetLinkAsync("P", page, true);
				ConfigNode pageNode = (ConfigNode)await page.GetTerminalAsync();
				PdfArray annotations = await pageNode.GetQuadAsync("Annots", false);
				if (annotations == null) {
					annotations = PdfArray.Create((await this.GetDictionaryAsync()).GetSource());
					await pageNode.AddEntryAsync("Annots", annotations);
				}
				// Annots is appended to without a membership check; the only includeHidden caller,
				// AnnotateAsync, runs once for a newly created node.
				await annotations.AddAsync(this.node);
				await annotations.MarkChangedAsync(true);
				// When the array's parent object is of type 8, that container is marked in use so
				// the change is kept with it.
				PdfObject owner = annotations.parent;
				if (PdfObject.IsType(owner, 8)) {
					((PdfStream4)owner).MarkInUse();
				}
			}

			// Rect is rebuilt from left, top, width and height. If the widget has no Rect yet, a
			// zero rectangle is written first so the four numeric slots exist to be filled.
			if (includeHidden || this.GeometryChanged) {
				PdfArray rect = await this.GetKidsAsync();
				if (rect == null) {
					await (await this.GetDictionaryAsync()).SetDoubleQuadAsync("Rect", 0d, 0d, 0d, 0d, true);
					rect = await this.GetKidsAsync();
				}
				// Slots are written as [left, top, left+width, top+height]. For example, left 10,
				// top 20, width 100 and height 30 give [10, 20, 110, 50].
				NumericField firstSlot = (NumericField)rect.GetItem(0);
				await firstSlot.SetDoubleAsync(this.left);
				await firstSlot.PrepareAsync();
				NumericField secondSlot = (NumericField)rect.GetItem(1);
				await secondSlot.SetDoubleAsync(this.top);
				await secondSlot.PrepareAsync();
				NumericField thirdSlot = (NumericField)rect.GetItem(2);
				await thirdSlot.SetDoubleAsync(this.left + this.width);
				await thirdSlot.PrepareAsync();
				NumericField fourthSlot = (NumericField)rect.GetItem(3);
				await fourthSlot.SetDoubleAsync(this.top + this.height);
				await fourthSlot.PrepareAsync();
			}

			// The existing Ff value is the starting point, so bits not handled by the ten
			// ApplyFlag calls below are kept. If Ff is missing or not numeric (type 11), the word
			// starts from 0.
			if (includeHidden || this.AlignmentChanged) {
				int fieldFlags = 0;
				PdfObject current = await GetObjectAsync(await this.GetDictionaryAsync(), "Ff");
				if (current != null && PdfObject.IsType(current, 11)) {
					fieldFlags = ((NumericField)current).AsInt();
				}
				// Each call sets or clears one Ff bit according to whether the matching option is
				// present in the alignment bit set.
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.ReadOnly, FieldFlagBits.FIELD_READONLY);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.Required, FieldFlagBits.FIELD_REQUIRED);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.NoExport, FieldFlagBits.FIELD_NO_EXPORT);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.Password, FieldFlagBits.FIELD_PASSWORD);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.MultiLine, FieldFlagBits.FIELD_MULTILINE);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.MultiSelect, FieldFlagBits.FIELD_MULTISELECT);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.UnisonSelect, FieldFlagBits.FIELD_RADIOS_IN_UNISON_RICH_TEXT);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.IncludeEdit, FieldFlagBits.FIELD_EDIT);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.Sort, FieldFlagBits.FIELD_SORT);
				fieldFlags = ApplyFlag(fieldFlags, this.alignment, FieldFlags.NoToggleToOff, FieldFlagBits.FIELD_NO_TOGGLE_TO_OFF);
				// Radio buttons that belong to a group store their flags on the parent, and the
				// widget's own Ff is removed. That move happens only when AlignmentChanged is set,
				// so includeHidden alone writes nothing for such a widget.
				if (this.fieldType != FormFieldType.RadioButton) {
					await (await this.GetDictionaryAsync()).SetIntAsync("Ff", fieldFlags, true);
				}
				else if (this.Parent == null) {
					await (await this.GetDictionaryAsync()).SetIntAsync("Ff", fieldFlags, true);
				}
				else if (this.AlignmentChanged) {
					await (await this.Parent.GetDictionaryAsync()).SetIntAsync("Ff", fieldFlags, true);
					await (await this.GetDictionaryAsync()).RemoveAsync("Ff");
				}
			}

			// Annotation flags are written only when positive; zero or a negative value removes F.
			if (includeHidden || this.FlagsChanged) {
				if (this.flags > 0) {
					await (await this.GetDictionaryAsync()).SetIntAsync("F", this.flags, true);
				}
				else {
					await (await this.GetDictionaryAsync()).RemoveAsync("F");
				}
			}

			// Rotation goes into the MK characteristics dictionary as R. MK is created when
			// absent.
			if (includeHidden || this.RotationChanged) {
				ConfigNode characteristics = await (await this.GetDictionaryAsync()).GetNodeAsync("MK", false);
				if (characteristics == null) {
					characteristics = ConfigNode.Create((await this.GetDictionaryAsync()).GetSource());
					await (await this.GetDictionaryAsync()).AddEntryAsync("MK", characteristics);
				}
				await characteristics.SetIntAsync("R", this.rotation, true);
				await characteristics.SetEnabledAsync(true);
			}

			// The value is written in a form that depends on the field type. A non-empty value
			// goes to V and/or AS, and an empty one clears them, except for radio buttons.
			if (includeHidden || this.AlternateNameChanged) {
				if (this.alternateName.Length > 0) {
					ByteBuffer2 reader = new ByteBuffer2();
					// A check box value of Yes, true, On or 1 selects the widget's on state as
					// read by ReadNameAsync, and both AS and V get that name. Any other value sets
					// both to Off.
					if (this.fieldType == FormFieldType.CheckBox) {
						if (StringUtil.AreEqual(this.alternateName, "Yes") || StringUtil.AreEqual(this.alternateName, "true") || StringUtil.AreEqual(this.alternateName, "On") || StringUtil.AreEqual(this.alternateName, "1")) {
							string label = await this.ReadNameAsync(await this.GetDictionaryAsync());
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", label, true);
							await (await this.GetDictionaryAsync()).SetTextAsync("V", label, true);
						}
						else {
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", "Off", true);
							await (await this.GetDictionaryAsync()).SetTextAsync("V", "Off", true);
						}
					}
					else if (this.fieldType == FormFieldType.RadioGroup) {
						// Keeps the old group value so a kid-less group can move its own AS from
						// the old state to the new one.
						string label = await (await this.GetDictionaryAsync()).GetTextOrAsync("V", "", false);
						await (await this.GetDictionaryAsync()).SetTextAsync("V", this.alternateName, true);
						// For a group with kids, each dictionary kid whose radio value equals the
						// new value gets that value as AS, and every other kid is set to Off. The
						// result is that at most the matching kids show as on.
						PdfArray kids = await (await this.GetDictionaryAsync()).GetQuadAsync("Kids", false);
						if (kids != null) {
							for (int i = 0; i < kids.ItemCount(); i++) {
								PdfObject entry = await kids.GetItemAsync(i, true);
								if (PdfObject.IsType(entry, 4)) {
									if ((await this.ReadValueAsync((ConfigNode)entry, FormFieldType.RadioButton)).Equals(this.alternateName)) {
										await ((ConfigNode)entry).SetTextAsync("AS", this.alternateName, true);
									}
									else {
										await ((ConfigNode)entry).SetTextAsync("AS", "Off", true);
									}
									PdfObject owner = entry.parent;
									if (PdfObject.IsType(owner, 8)) {
										((PdfStream4)owner).MarkInUse();
									}
								}
							}
						}
						else if (label.Length > 0 && StringUtil.AreEqual(await (await this.GetDictionaryAsync()).GetTextOrAsync("AS", "", false), label)) {
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", this.alternateName, true);
						}
					}
					else if (this.fieldType == FormFieldType.RadioButton) {
						// A single radio button shows its title as AS when the parent's value
						// names it, and Off otherwise. Its own value is not written to V.
						if (this.Parent != null) {
							if (StringUtil.AreEqual(this.Parent.GetAlternateName(), this.GetTitle())) {
								await (await this.GetDictionaryAsync()).SetTextAsync("AS", this.GetTitle(), true);
							}
							else {
								await (await this.GetDictionaryAsync()).SetTextAsync("AS", "Off", true);
							}
						}
					}
					else if (this.fieldType == FormFieldType.Text) {
						// Text values are written as PDF text strings into V, and a redraw is
						// requested.
						PdfUtil.WriteTextString(this.alternateName, reader);
						await (await this.GetDictionaryAsync()).SetFromWriterAsync("V", reader, true);
						ready = true;
					}
					else if (this.fieldType == FormFieldType.ComboBox || this.fieldType == FormFieldType.ListBox) {
						PdfUtil.WriteTextString(this.alternateName, reader);
						await (await this.GetDictionaryAsync()).SetFromWriterAsync("V", reader, true);
						ready = true;
					}
				}
				else if (this.fieldType == FormFieldType.RadioButton) {
					// With an empty value a radio button still re-syncs AS against the parent's
					// value, as in the non-empty case.
					if (this.Parent != null) {
						if (StringUtil.AreEqual(this.Parent.GetAlternateName(), this.GetTitle())) {
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", this.GetTitle(), true);
						}
						else {
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", "Off", true);
						}
					}
				}
				else {
					// Clearing the value removes both V and AS; text, combo and list boxes are
					// redrawn, other types keep their old appearance.
					await (await this.GetDictionaryAsync()).RemoveAsync("V");
					await (await this.GetDictionaryAsync()).RemoveAsync("AS");
					if (this.fieldType == FormFieldType.Text || this.fieldType == FormFieldType.ComboBox || this.fieldType == FormFieldType.ListBox) {
						ready = true;
					}
				}
			}

			// Default value (DV) handling: a check box maps Yes, true or 1 to Yes and anything
			// else to Off. A radio group's hint is stored as is, and text, combo and list boxes
			// get a PDF text string. An empty hint removes DV.
			if (includeHidden || this.HintChanged) {
				if (this.hint.Length > 0) {
					if (this.fieldType == FormFieldType.CheckBox) {
						if (StringUtil.AreEqual(this.hint, "Yes") || StringUtil.AreEqual(this.hint, "true") || StringUtil.AreEqual(this.hint, "1")) {
							await (await this.GetDictionaryAsync()).SetTextAsync("DV", "Yes", true);
						}
						else {
							await (await this.GetDictionaryAsync()).SetTextAsync("DV", "Off", true);
						}
					}
					else if (this.fieldType == FormFieldType.RadioGroup) {
						await (await this.GetDictionaryAsync()).SetTextAsync("DV", this.hint, true);
					}
					else if (this.fieldType == FormFieldType.Text || this.fieldType == FormFieldType.ComboBox || this.fieldType == FormFieldType.ListBox) {
						ByteBuffer2 reader = new ByteBuffer2();
						PdfUtil.WriteTextString(this.hint, reader);
						await (await this.GetDictionaryAsync()).SetFromWriterAsync("DV", reader, true);
					}
				}
				else {
					await (await this.GetDictionaryAsync()).RemoveAsync("DV");
				}
			}

			// MaxLen applies only to text fields. A value of zero or less removes it, which means
			// no limit is written.
			if (this.fieldType == FormFieldType.Text && (includeHidden || this.MaxLengthChanged)) {
				if (this.maxLength > 0) {
					await (await this.GetDictionaryAsync()).SetIntAsync("MaxLen", this.maxLength, true);
				}
				else {
					await (await this.GetDictionaryAsync()).RemoveAsync("MaxLen");
				}
			}

			// Opt is cleared and rebuilt from the options text, one entry per CRLF-separated line.
			// Any existing Opt that is not an array (type 1) is ignored and a new array is added.
			if ((this.fieldType == FormFieldType.ComboBox || this.fieldType == FormFieldType.ListBox) && (includeHidden || this.OptionsChanged)) {
				PdfArray choices = null;
				PdfObject current = await GetObjectAsync(await this.GetDictionaryAsync(), "Opt");
				if (current != null && PdfObject.IsType(current, 1)) {
					choices = (PdfArray)current;
				}
				if (choices == null) {
					choices = PdfArray.Create((await this.GetDictionaryAsync()).GetSource());
					await (await this.GetDictionaryAsync()).AddEntryAsync("Opt", choices);
				}
				await choices.ClearAsync();
				string[] pathsA = StringUtil.Split(this.options, "\r\n");
				for (int i = 0; i < pathsA.Length; i++) {
					string option = pathsA[i];
					// A line with exactly one '=' becomes a two-element array with the right part
					// first. For example, "US=United States" is stored as ["United States", "US"].
					// A line with no '=' or with more than one is stored whole as a single string.
					string[] pathsB = StringUtil.Split(option, "=");
					if (pathsB.Length == 2) {
						PdfArray listing = PdfArray.Create((await this.GetDictionaryAsync()).GetSource());
						await choices.AddAsync(listing);
						ByteBuffer2 buffer = new ByteBuffer2();
						PdfUtil.WriteTextString(pathsB[1], buffer);
						await listing.AddStringAsync(buffer.ToArray(), 0);
						buffer = new ByteBuffer2();
						PdfUtil.WriteTextString(pathsB[0], buffer);
						await listing.AddStringAsync(buffer.ToArray(), 0);
						await listing.MarkChangedAsync(true);
					}
					else {
						ByteBuffer2 buffer = new ByteBuffer2();
						PdfUtil.WriteTextString(option, buffer);
						await choices.AddStringAsync(buffer.ToArray(), 0);
					}
				}
				await choices.MarkChangedAsync(true);
			}

			// Push-button-only properties: caption and action.
			if (this.fieldType == FormFieldType.PushButton) {
				if (includeHidden || this.CaptionChanged) {
					ConfigNode characteristics = await (await this.GetDictionaryAsync()).GetNodeAsync("MK", false);
					// A new MK dictionary also gets a one-component BG of 0.75293, a gray
					// background. An existing MK keeps its background.
					if (characteristics == null) {
						characteristics = ConfigNode.Create((await this.GetDictionaryAsync()).GetSource());
						await (await this.GetDictionaryAsync()).AddEntryAsync("MK", characteristics);
						PdfArray background = PdfArray.Create((await this.GetDictionaryAsync()).GetSource());
						await background.AddNumberAsync(0.75293, true);
						await background.MarkChangedAsync(true);
						await characteristics.AddEntryAsync("BG", background);
					}
					ByteBuffer2 buffer = new ByteBuffer2();
					PdfUtil.WriteTextString(this.caption, buffer);
					await characteristics.SetFromWriterAsync("CA", buffer, true);
					await characteristics.SetEnabledAsync(true);
					ready = true;
				}
				if (includeHidden || this.ActionChanged) {
					// The action is written only when compliance is not enforced and the action
					// text is not empty; otherwise A is removed. A newly created A is typed as
					// JavaScript. An existing A keeps its S and only its JS is replaced.
					if (!this.EnforceCompliance && this.action.Length > 0) {
						ConfigNode script = await (await this.GetDictionaryAsync()).GetNodeAsync("A", false);
						if (script == null) {
							script = ConfigNode.Create((await this.GetDictionaryAsync()).GetSource());
							await script.SetTextAsync("S", "JavaScript", true);
							await (await this.GetDictionaryAsync()).AddEntryAsync("A", script);
						}
						ByteBuffer2 buffer = new ByteBuffer2();
						buffer.Append(this.action);
						await script.SetFromWriterAsync("JS", buffer, true);
						await script.SetEnabledAsync(true);
					}
					else {
						await (await this.GetDictionaryAsync()).RemoveAsync("A");
					}
				}
			}

			// Enables the widget dictionary and marks the resolved node in use whenever anything
			// was written, so the edits are kept.
			if (includeHidden || this.HasChanges()) {
				await (await this.GetDictionaryAsync()).SetEnabledAsync(true);
				(await this.node.ResolveLinkAsync()).MarkInUse();
			}

			// First tries to edit the existing normal appearance in place; a new stream is built
			// only when none could be found. Both read the fonts of the widget's page, so a widget
			// whose page is unknown (index -1) keeps its old appearance.
			if (ready && this._pageIndex >= 0) {
				ContentContainer writer = null;
				PdfStream2 stream = null;
				ConfigNode appearance = await (await this.GetDictionaryAsync()).GetNodeAsync("AP", false);
				if (appearance != null) {
					// If N is a dictionary with exactly one child, that child is taken as the
					// stream. A state dictionary with several entries is not descended into, and
					// no in-place edit happens.
					PdfObject entry = await appearance.ResolveValueAsync("N", true);
					if (PdfObject.IsType(entry, 4) && ((ConfigNode)entry).ChildCount() == 1) {
						entry = await ((ConfigNode)entry).GetChildAsync(0);
					}
					if (PdfObject.IsType(entry, 13)) {
						stream = (PdfStream2)entry;
						if (this.EnforceCompliance && this.Index == 2) {
							stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
						}
						// The decoded stream content is parsed into an element tree against the
						// page's resources, so its text and operators can be found and changed
						// before it is rendered back.
						string content = StringUtil.FromBytes(await stream.GetDecodedBytesAsync());
						writer = new ContentContainer();
						ContentStreamParser.ParseContentStream(content, null, writer, request.Pages[this.pageIndex], request);
						bool done = false;
						string label = await writer.ExtractTextAsync();
						// Text and combo boxes only swap the shown text for the new value. If the
						// text already matches, done stays false and the stream is left untouched.
						if (this.fieldType == FormFieldType.Text || this.fieldType == FormFieldType.ComboBox) {
							if (!label.Equals(this.alternateName)) {
								await writer.ReplaceTextAsync(label, this.alternateName);
								done = true;
							}
						}
						else if (this.fieldType == FormFieldType.PushButton) {
							// The push button's BBox is resized to the widget size only when it is
							// a four-number array.
							PdfArray box = await stream.GetDictionary().GetQuadAsync("BBox", false);
							if (box != null && box.ItemCount() == 4 && box.GetItem(2) is NumericField && box.GetItem(3) is NumericField) {
								await ((NumericField)box.GetItem(2)).SetDoubleAsync(this.width);
								await ((NumericField)box.GetItem(3)).SetDoubleAsync(this.height);
							}
							await writer.ReplaceTextAsync(label, this.caption);
							List<Operation> moves = new List<Operation>();
							writer.CollectOperators("Td", moves);
							// Re-centring runs only when there is exactly one Td move. The nearby
							// font operator, or a '/Name size Tf' pair, is looked for only to
							// confirm a font is set; the measurements themselves use session.
							if (moves.Count == 1) {
								DeviceColor font = null;
								ContentContainer2 container = moves[0].GetParent();
								for (int i = 0; i < container.GetChildren().Count; i++) {
									var elements = container.GetChildren();
									if (elements[i] is FontOperator) {
										font = new DeviceColor();
										font.SetFontName(((FontOperator)elements[i]).GetFontName());
										font.SetFontSize(((FontOperator)elements[i]).GetFontSize());
										break;
									}
									if (i > 0 && elements[i] is Operation && StringUtil.AreEqual(((Operation)elements[i]).GetOperator(), "Tf") && elements[i - 1] is TokenElement && elements[i - 1].Render().StartsWith("/", StringComparison.Ordinal)) {
										string fontName = StringUtil.Substring(elements[i - 1].Render(), 1).Trim();
										Operation fontOperation = (Operation)elements[i];
										if (fontOperation.GetOperands().Length == 1) {
											try {
												double fontSize = double.Parse(fontOperation.GetOperands()[0], CultureInfo.InvariantCulture);
												font = new DeviceColor();
												font.SetFontName(fontName);
												font.SetFontSize(fontSize);
												break;
											}
											catch (Exception) {
											}
										}
									}
								}
								// Centring example: width 100 with caption width 40 gives x = 30,
								// and height 20 with text height 10 gives y = 5. Negative results
								// are clamped to 0. If measuring throws, x stays 2 and y stays 0
								// unless they were already assigned.
								if (font != null) {
									double x = 2d;
									double y = 0d;
									try {
										x = (this.width - MeasureTextWidth(this.caption, session)) / 2d;
										y = (this.height - MeasureTextHeight(this.caption, session)) / 2d;
									}
									catch (Exception) {
									}
									if (x < 0d) {
										x = 0d;
									}
									if (y < 0d) {
										y = 0d;
									}
									moves[0].SetOperand(0, PdfUtil.DoubleToText(x));
									moves[0].SetOperand(1, PdfUtil.DoubleToText(y));
								}
							}
							List<Rectangle> rects = new List<Rectangle>();
							writer.CollectPaths(rects);
							// A single rectangle path is taken as the button face and resized to
							// the widget. With zero or several rectangles the geometry is left as
							// it was.
							if (rects.Count == 1) {
								rects[0].SetValue(2, this.width);
								rects[0].SetValue(3, this.height);
							}
							done = true;
						}
						else if (this.fieldType == FormFieldType.ListBox) {
							// A list box's highlight is moved only when the stream has exactly one
							// rectangle and a font size can be found. The size comes first from
							// the font elements CollectImages gathers, and otherwise from the last
							// operand of the first Tf operator.
							List<Rectangle> rects = new List<Rectangle>();
							writer.CollectPaths(rects);
							if (rects.Count == 1) {
								DeviceColor font = null;
								List<FontOperator> fonts = new List<FontOperator>();
								writer.CollectImages(fonts);
								if (fonts.Count > 0) {
									font = new DeviceColor();
									font.SetFontName(fonts[0].GetFontName());
									font.SetFontSize(fonts[0].GetFontSize());
								}
								else {
									List<Operation> fontOperations = new List<Operation>();
									writer.CollectOperators("Tf", fontOperations);
									if (fontOperations.Count > 0 && fontOperations[0].GetOperands().Length != 0) {
										try {
											double fontSize = double.Parse(fontOperations[0].GetOperands()[fontOperations[0].GetOperands().Length - 1], CultureInfo.InvariantCulture);
											font = new DeviceColor();
											font.SetFontSize(fontSize);
										}
										catch (Exception) {
										}
									}
								}
								if (font != null) {
									// ExportMode is switched to NamesOnly just to read the option
									// names, then restored, so the caller's mode is unchanged.
									ChoiceExportMode mode = this.ExportMode;
									this.ExportMode = ChoiceExportMode.NamesOnly;
									string names = this.GetOptions();
									this.ExportMode = mode;
									int selected = -1;
									string value = this.alternateName;
									string[] items = StringUtil.Split(names, "\r\n");
									for (int i = 0; i < items.Length; i++) {
										if (StringUtil.AreEqual(items[i], value)) {
											selected = i;
											break;
										}
									}
									try {
										double lineHeight = MeasureTextHeight(value, font);
										// Row i occupies lineHeight+1 from the top, with a 2-point
										// margin. For example, height 60, lineHeight 11 and
										// selected 1 give y = 60 − 12×2 − 2 = 34 and a row height
										// of 12. If the value is not found, selected is −1 and y =
										// height − 2.
										rects[0].SetValue(1, this.height - (lineHeight + 1d) * (selected + 1) - 2d);
										rects[0].SetValue(3, lineHeight + 1d);
										done = true;
									}
									catch (Exception) {
									}
								}
							}
						}
						// The edited tree is rendered back into the stream. If the stream had a
						// Filter, the old filter is removed because the new data are plain, and
						// the data are flate-encoded again only when compression is requested.
						if (done) {
							TextBuilder text = new TextBuilder();
							text.Append(writer.Render().Trim());
							await stream.SetStreamDataAsync(text.ToBytes());
							if (await stream.GetDictionary().FindValueAsync("Filter") != null) {
								await stream.GetDictionary().RemoveAsync("Filter");
								if (request.CompressStreams) {
									await PdfUtil.ApplyFlateFilterAsync(stream, false);
								}
							}
							if (PdfObject.IsType(entry.parent, 8)) {
								((PdfStream4)entry.parent).MarkInUse();
							}
						}
					}
				}
				// A new stream is built when there was no AP, or when N did not resolve to a
				// stream. The stream gets its own Resources dictionary that the font lookup fills,
				// and a BBox of [0 0 width height].
				if (stream == null) {
					stream = PdfStream2.CreateFor(request.Source);
					if (this.EnforceCompliance) {
						stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
					}
					ConfigNode parentNode = ConfigNode.Create(request.Source);
					stream.SetDictionary(parentNode);
					bool done = true;
					if (this.fieldType == FormFieldType.Text || this.fieldType == FormFieldType.ComboBox) {
						ConfigNode rootNode = ConfigNode.Create(request.Source);
						await rootNode.SetEnabledAsync(true);
						await parentNode.AddEntryAsync("Resources", rootNode);
						PdfArray box = PdfArray.Create(request.Source);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(this.width, true);
						await box.AddNumberAsync(this.height, true);
						await box.MarkChangedAsync(true);
						await parentNode.AddEntryAsync("BBox", box);
						// Text and combo boxes get a Tx marked-content block, a rectangle inset by
						// 2 on the sides and 1 at top and bottom, and the value set at x = 2 and
						// vertically centred.
						writer = new MarkedContentBlock("BMC", "Tx");
						writer.AddElement(new NumericOperation("q", new string[0]));
						writer.AddElement(new Rectangle(2d, 1d, this.width - 4d, this.height - 2d));
						TextBlock options = new TextBlock();
						writer.AddElement(options);
						// resources is cleared before ResolveValueAsync so a value left from an
						// earlier call is not reused. If the lookup sets it, the text is stored
						// encoded with that font; otherwise it is stored as decoded text.
						this.resources = null;
						FontOperator font = new FontOperator(await this.ResolveValueAsync(session.GetFontName(), rootNode, this.alternateName, request), session.GetFontSize(), "Tf");
						options.AddElement(font);
						TextString text = new TextString(request.Pages[this.pageIndex], "", font);
						if (this.resources != null) {
							TextBuilder encoded = new TextBuilder();
							this.resources.Encode(this.alternateName, encoded);
							text.SetEncodedText(encoded.GetText());
						}
						else {
							text.SetDecodedText(this.alternateName);
						}
						writer.AddElement(new NumericOperation("g", new string[] { "1" }));
						double x = 2d;
						double y = 0d;
						try {
							y = (this.height - MeasureTextHeight(this.alternateName, session)) / 2d;
						}
						catch (Exception) {
						}
						options.AddElement(new Operation("Td", new string[] { PdfUtil.DoubleToText(x), PdfUtil.DoubleToText(y) }, null));
						options.AddElement(new Operation("TJ", null, text));
						writer.AddElement(new NumericOperation("Q", new string[0]));
					}
					else if (this.fieldType == FormFieldType.PushButton) {
						ConfigNode rootNode = ConfigNode.Create(request.Source);
						await rootNode.SetEnabledAsync(true);
						await parentNode.AddEntryAsync("Resources", rootNode);
						PdfArray box = PdfArray.Create(request.Source);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(this.width, true);
						await box.AddNumberAsync(this.height, true);
						await box.MarkChangedAsync(true);
						await parentNode.AddEntryAsync("BBox", box);
						// A push button is drawn as a gray fill over the whole box, a black stroke
						// inset by half a point, and the caption centred as in the in-place case.
						writer = new ContentContainer();
						writer.AddElement(new NumericOperation("q", new string[0]));
						writer.AddElement(new NumericOperation("g", new string[] { "0.75293" }));
						writer.AddElement(new Rectangle(0d, 0d, this.width, this.height));
						writer.AddElement(new NumericOperation("f", new string[0]));
						writer.AddElement(new NumericOperation("G", new string[] { "0" }));
						writer.AddElement(new Rectangle(0.5, 0.5, this.width - 1d, this.height - 1d));
						writer.AddElement(new NumericOperation("s", new string[0]));
						writer.AddElement(new NumericOperation("Q", new string[0]));
						TextBlock options = new TextBlock();
						writer.AddElement(options);
						this.resources = null;
						FontOperator font = new FontOperator(await this.ResolveValueAsync(session.GetFontName(), rootNode, this.caption, request), session.GetFontSize(), "Tf");
						options.AddElement(font);
						TextString text = new TextString(request.Pages[this.pageIndex], "", font);
						if (this.resources != null) {
							TextBuilder encoded = new TextBuilder();
							this.resources.Encode(this.caption, encoded);
							text.SetEncodedText(encoded.GetText());
						}
						else {
							text.SetDecodedText(this.caption);
						}
						double x = 2d;
						double y = 0d;
						try {
							x = (this.width - MeasureTextWidth(this.caption, session)) / 2d;
							y = (this.height - MeasureTextHeight(this.caption, session)) / 2d;
						}
						catch (Exception) {
						}
						if (x < 0d) {
							x = 0d;
						}
						if (y < 0d) {
							y = 0d;
						}
						options.AddElement(new Operation("Td", new string[] { PdfUtil.DoubleToText(x), PdfUtil.DoubleToText(y) }, null));
						options.AddElement(new Operation("TJ", null, text));
					}
					else if (this.fieldType == FormFieldType.ListBox) {
						ConfigNode rootNode = ConfigNode.Create(request.Source);
						await rootNode.SetEnabledAsync(true);
						await parentNode.AddEntryAsync("Resources", rootNode);
						PdfArray box = PdfArray.Create(request.Source);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(0d, true);
						await box.AddNumberAsync(this.width, true);
						await box.AddNumberAsync(this.height, true);
						await box.MarkChangedAsync(true);
						await parentNode.AddEntryAsync("BBox", box);
						MarkedContentBlock block = new MarkedContentBlock("BMC", "Tx");
						if (writer != null) {
							writer.AddElement(block);
						}
						writer = block;
						ChoiceExportMode mode = this.ExportMode;
						this.ExportMode = ChoiceExportMode.NamesOnly;
						string names = this.GetOptions();
						this.ExportMode = mode;
						int selected = -1;
						string value = this.alternateName;
						string[] pathsA = StringUtil.Split(names, "\r\n");
						for (int i = 0; i < pathsA.Length; i++) {
							if (StringUtil.AreEqual(pathsA[i], value)) {
								selected = i;
								break;
							}
						}
						// The selected-row highlight is light blue in RGB. The CMYK form is used
						// only when compliance is enforced and the page reports CMYK output.
						bool useCmyk = false;
						if (this.EnforceCompliance && this.pageIndex >= 0 && this.pageIndex < request.Pages.Count) {
							useCmyk = request.Pages[this.pageIndex].IsCmykOutput();
						}
						if (!useCmyk) {
							writer.AddElement(new NumericOperation("rg", new string[] { "0.600006", "0.756866", "0.854904" }));
						}
						else {
							writer.AddElement(new NumericOperation("k", new string[] { "0.29816", "0.114677", "0", "0.145096" }));
						}
						double ratio = MeasureTextHeight(value, session);
						// Uses the same row formula as the in-place edit, with x inset 1 and width
						// − 2. If measuring throws here, it is not caught.
						writer.AddElement(new Rectangle(1d, this.height - (ratio + 1d) * (selected + 1) - 2d, this.width - 2d, ratio + 1d));
						writer.AddElement(new NumericOperation("f", new string[0]));
						FontOperator font = null;
						// One text block is written per option, with row i's baseline set at
						// height − (ratio+1)×(i+1). The font is resolved once, on the first row,
						// from all option names joined by spaces, and that single FontOperator is
						// reused for every row.
						for (int i = 0; i < pathsA.Length; i++) {
							TextBlock options = new TextBlock();
							writer.AddElement(options);
							if (i == 0) {
								string all = pathsA[0];
								for (int j = 1; j < pathsA.Length; j++) {
									all = string.Concat(all, " ", pathsA[j]);
								}
								this.resources = null;
								font = new FontOperator(await this.ResolveValueAsync(session.GetFontName(), rootNode, all, request), session.GetFontSize(), "Tf");
								options.AddElement(font);
								options.AddElement(new NumericOperation("g", new string[] { "0" }));
							}
							options.AddElement(new Operation("Td", new string[] { "2", PdfUtil.DoubleToText(this.height - (ratio + 1d) * (i + 1)) }, null));
							TextString text = new TextString(request.Pages[this.pageIndex], "", font);
							if (this.resources != null) {
								TextBuilder encoded = new TextBuilder();
								this.resources.Encode(pathsA[i], encoded);
								text.SetEncodedText(encoded.GetText());
							}
							else {
								text.SetDecodedText(pathsA[i]);
							}
							options.AddElement(new Operation("TJ", null, text));
						}
					}
					else {
						done = false;
					}
					if (done) {
						TextBuilder content = new TextBuilder();
						content.Append(writer.Render().Trim());
						await stream.SetStreamDataAsync(content.ToBytes());
						if (request.CompressStreams) {
							await PdfUtil.ApplyFlateFilterAsync(stream, false);
						}
						// The stream is wrapped as an indirect object so AP can link to it. AP is
						// created on the widget if it has none.
						Tile page = Tile.CreateTile(request.Source);
						await PdfUtil.ResolveObjectAsync(request, stream, page);
						if (appearance == null) {
							appearance = ConfigNode.Create(request.Source);
							await (await this.GetDictionaryAsync()).AddEntryAsync("AP", appearance);
						}
						// Under compliance a push button's N becomes a state dictionary with the
						// single state OFF pointing at the stream, and AS is set to OFF to select
						// it. Other cases link N directly to the stream.
						if (this.EnforceCompliance && this.fieldType == FormFieldType.PushButton) {
							ConfigNode rootNode = ConfigNode.Create(request.Source);
							await rootNode.SetLinkAsync("OFF", page, true);
							await rootNode.SetEnabledAsync(true);
							await appearance.AddEntryAsync("N", rootNode);
							await (await this.GetDictionaryAsync()).SetTextAsync("AS", "OFF", false);
						}
						else {
							await appearance.SetLinkAsync("N", page, true);
						}
						await appearance.SetEnabledAsync(true);
						if (PdfObject.IsType(stream.parent, 8)) {
							((PdfStream4)stream.parent).MarkInUse();
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns value with bit set when every bit of option's mask is present in selected, and
		/// cleared otherwise. For example, value 0b0100, option mask 0b0010 present in selected
		/// 0b0011, and bit mask 0b0001 give 0b0101; if selected were 0b0001, the result would be
		/// 0b0100.
		/// </summary>
		private static int ApplyFlag(int value, int selected, Enum option, Enum bit) {
			int mask = PdfUtil.EnumToFlagMask(option);
			if ((selected & mask) == mask) {
				return value | PdfUtil.EnumToFlagMask(bit);
			}
			return value & ~PdfUtil.EnumToFlagMask(bit);
		}
	}
}
