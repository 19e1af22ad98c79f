using System;
using System.ComponentModel.Design.Serialization;
using System.Threading.Tasks;



#pragma warning disable 1591

namespace PdfSigning
{
	internal partial class AppearanceBuilder : PdfPageEditor
	{
		// Validates and removes the child at the specified index, then reinitializes this node.
		internal async Task RemoveItemAtAsync(int index)
		{
			CommentScanner item = this.items[index];
			await this.ValidateItemAsync(item);
			this.items.RemoveAt(index);
			await this.InitializeAsync();
		}


		// Removes the specified terminal field from the Kids array of its parent or from the Fields array of the form.
		internal async Task RemoveFieldAsync(CommentScanner field)
		{
			// Does nothing unless both a target and the handler's AcroForm dictionary exist, so a
			// field without a form is left in place.
			if ((Target != null)  &&  (this.GetHandler().AcroForm != null))
			{
				if (!field.IsPrintable())
				{
					// Only terminal fields may be removed; a field with kids throws error 1207
					// before anything is changed.
					throw new PdfException(1207, "Cannot remove non-terminal field.");
				}
				int pageIndex = field.GetPageIndex();
				if (pageIndex >= 0)
				{
					// The field is moved off its own page first, then off every page in Indices.
					await this.MoveItemAsync(field, pageIndex);
					for (int index = 0; index < field.Indices.Count; index = index + 1)
					{
						await this.MoveItemAsync(field, field.Indices[index]);
					}
				}

				if (field.Parent != null)
				{
					PdfArray children = await (await field.Parent.GetDictionaryAsync()).GetQuadAsync("Kids", false);
					if (children == null)
					{
						// A missing Kids array is created empty and attached, so the search below
						// simply finds nothing.
						children = PdfArray.Create((await field.Parent.GetDictionaryAsync()).GetSource());
						await (await field.Parent.GetDictionaryAsync()).AddEntryAsync("Kids", children);
					}

					if (children != null)
					{
						for (int index = 0; index < children.Count2(); index = index + 1)
						{
							// The entry is compared after resolving, so an indirect reference
							// matches the field's own dictionary.
							object current = (ConfigNode) (await children.GetItemAsync(index, true));
							if (current == await field.GetDictionaryAsync())
							{
								PdfObject entry = await children.GetItemAsync(index, false);
								// When the raw entry is a type 12 reference, its linked object is
								// marked free before the slot is removed.
								if (PdfObject.IsType(entry, 12))
								{
									PdfStream4 link = await ((Tile) entry).ResolveLinkAsync();
									if (link != null)
									{
										link.MarkFree();
									}
								}
								await children.RemoveAtAsync(index);
								this.isDirty = true;
								// Only the first match is removed; any duplicate entries stay.
								break;
							}
						}
					}
				}
				else
				{
					// A field without a parent is looked up in the form's Fields array instead.
					PdfArray children = await this.GetHandler().AcroForm.GetQuadAsync("Fields", false);
					if (children == null)
					{
						children = PdfArray.Create(this.GetHandler().AcroForm.GetSource());
						await this.GetHandler().AcroForm.AddEntryAsync("Fields", children);
					}

					if (children != null)
					{
						for (int index = 0; index < children.Count2(); index = index + 1)
						{
							object current = (ConfigNode) (await children.GetItemAsync(index, true));
							if (current == await field.GetDictionaryAsync())
							{
								PdfObject entry = await children.GetItemAsync(index, false);
								if (PdfObject.IsType(entry, 12))
								{
									PdfStream4 link = await ((Tile) entry).ResolveLinkAsync();
									if (link != null)
									{
										link.MarkFree();
									}
								}
								await children.RemoveAtAsync(index);
								this.isDirty = true;
								break;
							}
						}
					}
				}
			}
		}


		// Runs the base processing, then clears the list of children.
		internal async Task ClearItemsAsync()
		{
			await this.ProcessBaseAsync();
			if (this.items != null)
			{
				this.items.Clear();
				// Emptying the list resets the dirty flag, since no child is left to write.
				this.isDirty = false;
			}
			this.Incremental = true;
		}


		// Writes the appearance of every child that has changes.
		internal async Task FlushAsync()
		{
			for (int index = 0; index < this.items.Count; index++)
			{
				CommentScanner item = this.items[index];
				if (item.HasChanges())
				{
					await item.WriteAppearanceAsync(this.GetHandler(), false);
				}
			}
		}
	}
}
