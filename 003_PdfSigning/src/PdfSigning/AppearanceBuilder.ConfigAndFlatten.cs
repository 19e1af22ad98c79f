/*
 * Answers and sets configuration properties for the appearance builder, and flattens its form
 * items into page content. For EnforcePDFA, PDFALevel and PDFAPolicy, ConfigAsync lets
 * ResolveBaseAsync update the shared fields, then copies any changed value onto every entry of the
 * items list. FlattenAsync walks that same list and picks a normal appearance stream according to
 * each item's field type, or else draws text for it. It places the result on the item's own page
 * and on each extra page listed in Indices, then drains the list through ProcessPageAsync.
 * IndexOfAsync finds an item's position by its title.
 */
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
	internal partial class AppearanceBuilder : PdfPageEditor
	{
		/// <summary>
		/// A bare key reads the current value. A key with a value sets it and returns an empty
		/// string, except for the three compliance properties, which return whatever
		/// ResolveBaseAsync returns.
		/// </summary>
		public override async Task<string> ConfigAsync(ConfigLine configLine)
		{
			string result;
			if (configLine.HasName("OptionsFormat"))
			{
				if (!configLine.IsBareKey())
				{
					this.SetFormatName(configLine.GetValue());
					result = "";
				}
				else
				{
					result = this.GetFormatName();
				}
			}
			else
			{
				if (configLine.HasName("ListboxFlatten"))
				{
					if (!configLine.IsBareKey())
					{
						this.SetContentMode(configLine.GetValue());
						result = "";
					}
					else
					{
						result = this.GetContentModeName();
					}
				}
				else
				{
					if (configLine.HasName("EnforcePDFA"))
					{
						// The snapshot is taken before ResolveBaseAsync because that call is what
						// may change isEnforced. Comparing afterwards means items are rewritten
						// only when a set really changed the value.
						bool previousEnforced = this.isEnforced;
						string value = await this.ResolveBaseAsync(configLine);
						if (!configLine.IsBareKey())
						{
							bool changed = previousEnforced != this.isEnforced;
							if (changed)
							{
								int index = 0;
								while (index < this.items.Count)
								{
									this.items[index].EnforceCompliance = this.isEnforced;
									int next = index + 1;
									index = next;
								}
							}
						}
						result = value;
					}
					else
					{
						if (configLine.HasName("PDFALevel"))
						{
							// Same pattern: sequenceNumber is copied to each item's Order only
							// when a set changed it.
							int previousLevel = this.sequenceNumber;
							string value = await this.ResolveBaseAsync(configLine);
							if (!configLine.IsBareKey())
							{
								bool changed = previousLevel != this.sequenceNumber;
								if (changed)
								{
									int index = 0;
									while (index < this.items.Count)
									{
										this.items[index].Order = this.sequenceNumber;
										int next = index + 1;
										index = next;
									}
								}
							}
							result = value;
						}
						else
						{
							if (configLine.HasName("PDFAPolicy"))
							{
								// enforcementLevel is copied into each item's Index property, and
								// only when a set changed it.
								int previousPolicy = this.enforcementLevel;
								string value = await this.ResolveBaseAsync(configLine);
								if (!configLine.IsBareKey())
								{
									bool changed = previousPolicy != this.enforcementLevel;
									if (changed)
									{
										for (int i = 0; i < this.items.Count; i++)
										{
											this.items[i].Index = this.enforcementLevel;
										}
									}
								}
								result = value;
							}
							else
							{
								// AFRelationship is rejected with error 202 instead of reaching
								// ResolveBaseAsync; every other name not handled above is
								// delegated to it.
								bool isRelationship = configLine.HasName("AFRelationship");
								if (isRelationship)
								{
									throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
								}
								result = await this.ResolveBaseAsync(configLine);
							}
						}
					}
				}
			}
			return result;
		}

		public override async Task FlattenAsync()
		{
			// Items that are not visible, or that are hidden, are skipped entirely and get no
			// placement.
			foreach (CommentScanner item in this.items)
			{
				bool visible = item.IsVisible();
				if (visible)
				{
					bool hidden = item.IsHidden();
					if (hidden)
					{
						continue;
					}
					string state = null;
					PdfStream2 appearance = null;
					double left = 0.0;
					double top = 0.0;
					try
					{
						// Parse failures are swallowed, so an empty or non-numeric coordinate
						// leaves left, or top below, at 0.0.
						left = double.Parse(item.GetLeft(), System.Globalization.CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
					}
					try
					{
						top = double.Parse(item.GetTop(), System.Globalization.CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
					}
					int fieldType = item.GetFieldTypeCode();
					if (fieldType == PdfUtil.EnumToInt(FormFieldType.CheckBox) || fieldType == PdfUtil.EnumToInt(FormFieldType.RadioButton) || fieldType == PdfUtil.EnumToInt(FormFieldType.RadioGroup))
					{
						// AS names the state whose appearance is used. If AS is empty, a check box
						// falls back to a V value of type 9. A radio uses its own title when the
						// parent's hint contains it, and otherwise uses "Off".
						state = await (await item.GetDictionaryAsync()).GetTextOrAsync("AS", "", false);
						if (state.Length == 0)
						{
							if (fieldType == PdfUtil.EnumToInt(FormFieldType.CheckBox))
							{
								PdfObject value = await CommentScanner.GetObjectAsync(await item.GetDictionaryAsync(), "V");
								if (value != null && PdfObject.IsType(value, 9))
								{
									state = ((RoutePath)value).Path();
								}
							}
							else
							{
								bool inParent = item.Parent != null && StringUtil.ContainsName(item.Parent.GetHint(), item.GetTitle());
								if (inParent)
								{
									state = item.GetTitle();
								}
								else
								{
									state = "Off";
								}
							}
						}
						// The lookup is AP, then N, then the chosen state; only a result of type
						// 13 is accepted as the appearance stream.
						ConfigNode appearances = await (await item.GetDictionaryAsync()).GetNodeAsync("AP", false);
						if (appearances != null)
						{
							ConfigNode normal = await appearances.GetNodeAsync("N", false);
							if (normal != null)
							{
								PdfObject stream = await normal.ResolveValueAsync(state, true);
								bool isStream = PdfObject.IsType(stream, 13);
								if (isStream)
								{
									appearance = (PdfStream2)stream;
								}
							}
						}
						state = null;
					}
					else
					{
						if (fieldType == PdfUtil.EnumToInt(FormFieldType.Text) || fieldType == PdfUtil.EnumToInt(FormFieldType.ComboBox) || fieldType == PdfUtil.EnumToInt(FormFieldType.PushButton) || fieldType == PdfUtil.EnumToInt(FormFieldType.Signature))
						{
							ConfigNode appearances = await (await item.GetDictionaryAsync()).GetNodeAsync("AP", false);
							if (appearances != null)
							{
								// These field types carry a single normal appearance directly
								// under AP/N rather than one per state.
								PdfObject stream = await appearances.ResolveValueAsync("N", true);
								bool isStream = PdfObject.IsType(stream, 13);
								if (isStream)
								{
									appearance = (PdfStream2)stream;
								}
							}
						}
						else
						{
							bool isListBox = fieldType == PdfUtil.EnumToInt(FormFieldType.ListBox);
							if (isListBox)
							{
								// In OnlyValue mode a list box ignores its appearance stream and
								// has its alternate-name text drawn directly. The continue below
								// skips the shared placement step.
								bool onlyValue = this.contentMode == SerializeMode.OnlyValue;
								if (onlyValue)
								{
									DeviceColor font = await item.GetFontAsync(this.GetHandler()) ?? this.Content;
									try
									{
										// The baseline is moved down by the field height, then
										// back up by the text height. For example, top 100, height
										// 20 and text height 12 give 108.
										top += double.Parse(item.GetHeight(), System.Globalization.CultureInfo.InvariantCulture);
									}
									catch (Exception)
									{
									}
									top -= CommentScanner.MeasureTextHeight(item.GetAlternateName(), font);
									this.GetHandler().Pages[item.GetPageIndex()].DrawText(item.GetAlternateName(), PdfUtil.DoubleToText(left), PdfUtil.DoubleToText(top), font, this.isEnforced);
									for (int i = 0; i < item.Indices.Count; i++)
									{
										int pageIndex = item.Indices[i];
										this.GetHandler().Pages[pageIndex].DrawText(item.GetAlternateName(), PdfUtil.DoubleToText(left), PdfUtil.DoubleToText(top), font, this.isEnforced);
									}
									// After drawing with enforcement on, a page that is not
									// compliant gets a GTS_PDFA1 output intent added.
									bool needsOutputIntent = this.isEnforced && !this.GetHandler().Pages[item.GetPageIndex()].IsCompliant();
									if (needsOutputIntent)
									{
										await this.AddOutputIntentAsync("GTS_PDFA1", this.context);
									}
									continue;
								}
								else
								{
									ConfigNode appearances = await (await item.GetDictionaryAsync()).GetNodeAsync("AP", false);
									if (appearances != null)
									{
										PdfObject stream = await appearances.ResolveValueAsync("N", true);
										bool isStream = PdfObject.IsType(stream, 13);
										if (isStream)
										{
											appearance = (PdfStream2)stream;
										}
									}
								}
							}
						}
					}
					bool hasAppearance = appearance != null;
					if (hasAppearance)
					{
						// The extra pages in Indices receive the appearance only when placement on
						// the main page succeeded; their own results are ignored.
						bool placed = await this.CanPlaceAsync(appearance, item, item.GetPageIndex(), left, top);
						if (placed)
						{
							int index = 0;
							while (index < item.Indices.Count)
							{
								await this.CanPlaceAsync(appearance, item, item.Indices[index], left, top);
								int next = index + 1;
								index = next;
							}
						}
					}
					else
					{
						// When there is no appearance stream, text and combo boxes draw their
						// alternate name and push buttons draw their caption, in each case only
						// when the text is non-empty.
						if (item.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.Text) || item.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.ComboBox))
						{
							bool hasText = item.GetAlternateName().Length > 0;
							if (hasText)
							{
								await this.PlaceItemAsync(item, item.GetAlternateName(), left, top);
							}
						}
						if (item.GetFieldTypeCode() == PdfUtil.EnumToInt(FormFieldType.PushButton))
						{
							bool hasCaption = item.GetCaption().Length > 0;
							if (hasCaption)
							{
								await this.PlaceItemAsync(item, item.GetCaption(), left, top);
							}
						}
					}
					appearance = null;
					state = null;
				}
			}
			// ProcessPageAsync is always called with the last index, so this loop ends only once
			// that call removes items from the list. isDirty is set on each pass.
			while (this.items.Count > 0)
			{
				await this.ProcessPageAsync(this.items.Count - 1);
				this.isDirty = true;
			}
		}

		/// <summary>
		/// This is a linear, case-sensitive exact title match. The first match wins, and the result
		/// is -1 for no match or an empty list. Nothing is awaited, so the task completes
		/// synchronously.
		/// </summary>
		internal async Task<int> IndexOfAsync(string name)
		{
			int result;
			for (int i = 0; i < this.items.Count; i++)
			{
				bool found = this.items[i].GetTitle().Equals(name);
				if (found)
				{
					result = i;
					return result;
				}
			}
			result = -1;
			return result;
		}
	}
}
