/*
 * Walks a tree of page content to pull out the text drawn by Tj and TJ operations, to find and
 * replace that text, and to gather or remove chosen kinds of element. ReplaceText first extracts
 * the whole text and finds matches in it case-insensitively. It then walks the children again with
 * a running offset, so each match can be traced back to the Tj or TJ operation that holds it.
 * Nested containers, whether direct children or inside text blocks, run their own search on their
 * own text. Before each replacement, AllowReplacement lets the document context change or cancel
 * it. The sync and async versions take the same steps.
 */
using App.Core;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
namespace PdfSigning
{
internal class ContentContainer: ContentContainer2
{
	/// <summary>
	/// Joins text in child order: a Tj or TJ operation adds its decoded text, a text block adds its
	/// text, and a nested container adds its own extracted text; other elements add nothing. This
	/// order and these lengths define the positions ReplaceText works with, so both walks must stay
	/// in step.
	/// </summary>
	public string ExtractText()
	{
		StringBuilder builder = new StringBuilder();
		foreach (ContentElement element in Children)
		{
			if (element is Operation
				&& (((Operation)element).GetOperator().Equals("TJ") || ((Operation)element).GetOperator().Equals("Tj")))
			{
				builder.Append(((Operation)element).GetText().GetDecodedText());
			}
			else if (element is TextBlock)
			{
				// Blocks the calling thread until the block's text is ready; ExtractTextAsync
				// awaits it instead.
				builder.Append(AsyncResultHelper.WaitResult(((TextBlock)element).GetTextAsync()));
			}
			else if (element is ContentContainer)
			{
				builder.Append(((ContentContainer)element).ExtractText());
			}
		}
		return builder.ToString();
	}
	/// <summary>
	/// Same walk and order as ExtractText, awaiting text blocks and nested containers.
	/// </summary>
	public async Task<string> ExtractTextAsync()
	{
		StringBuilder builder = new StringBuilder();
		foreach (ContentElement element in Children)
		{
			if (element is Operation
				&& (((Operation)element).GetOperator().Equals("TJ") || ((Operation)element).GetOperator().Equals("Tj")))
			{
				builder.Append(((Operation)element).GetText().GetDecodedText());
			}
			else if (element is TextBlock)
			{
				builder.Append(await ((TextBlock)element).GetTextAsync());
			}
			else if (element is ContentContainer)
			{
				builder.Append(await ((ContentContainer)element).ExtractTextAsync());
			}
		}
		return builder.ToString();
	}

	/// <summary>
	/// When the document context implements IFieldOptions, it receives the page index, offset,
	/// search text, a one-element replacement array it may overwrite and a one-element cancel flag.
	/// With no page, or any other kind of context, the replacement goes ahead unchanged.
	/// </summary>
	private bool AllowReplacement(int offset, string searchText, string[] replacement)
	{
		if (GetPage() == null)
			return true;

		if (GetPage().GetDocument().Context is IFieldOptions)
		{
			IFieldOptions options = (IFieldOptions)GetPage().GetDocument().Context;
			int pageIndex = GetPage().GetDocument().Pages2.IndexOf(GetPage());
			// One-element arrays let SetFieldOptions hand back a cancel flag and a changed
			// replacement by writing into element 0.
			bool[] cancel = new bool[1];
			options.SetFieldOptions(pageIndex, offset, searchText, replacement, cancel);
			return !cancel[0];
		}
		return true;
	}

	/// <summary>
	/// Text shown directly in this container counts in allText. Matches lying wholly inside it
	/// are replaced in it, with positions moved by the change in length that newText has had so
	/// far. Returns how many were found; matchIndex is left at the next match after them.
	/// </summary>
	private int ReplaceInDirectText(Operation operation, string chunkText, int offset, ref int matchIndex, string allText, string searchText, string replacementText)
	{
		int count = 0;
		string newText = chunkText;
		// Loops while the current match lies wholly inside chunkText. Example: offset 10, chunk
		// length 8, search length 3; matches from 10 to 15 qualify, while one at 16 would end at
		// 19, past 18. A matchIndex of -1 is below offset and also ends the loop.
		while (matchIndex >= offset && matchIndex + searchText.Length <= offset + chunkText.Length)
		{
			string[] replacement = new string[] { replacementText };
			if (AllowReplacement(offset, searchText, replacement))
			{
				// Turns the match position in allText into one in newText. Example: chunk "abcabc"
				// at offset 0, search "abc", replacement "xy"; the first cut is 0, giving "xyabc";
				// the next match at 3 gives cut 3 + 5 - 6 = 2, giving "xyxy".
				int cut = matchIndex - offset + newText.Length - chunkText.Length;
				newText = newText.Remove(cut, searchText.Length).Insert(cut, replacement[0]);
			}
			// Counted even when the context cancels, so the result counts matches found, not
			// replacements made.
			count++;
			// The search resumes after the whole match, so overlapping matches are not found.
			matchIndex = allText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.CurrentCultureIgnoreCase);
		}
		// Only changed text is written back, so a chunk whose replacements were all cancelled
		// keeps its operation untouched.
		if (!newText.Equals(chunkText))
		{
			PdfFont font = operation.GetText().GetFontInfo();
			// When the font cannot encode the new text, the text takes whatever the page's
			// GetOrAddResource returns for the same base font name.
			if (font != null && !font.CanEncode(newText))
			{
				operation.GetText().SetFontInfo(operation.GetText().GetPage().GetOrAddResource(font.GetBaseFont()));
			}
			operation.GetText().SetDecodedText(newText);
			operation.SetDirty(true);
		}
		return count;
	}

	/// <summary>
	/// Replaces every case-insensitive match of searchText and returns how many matches were found,
	/// cancelled ones included. offset is where the current child's text starts in allText, and
	/// matchIndex is the next match not yet handled. As children are passed, IndexOf moves
	/// matchIndex forward. The method returns as soon as no match is left.
	/// </summary>
	public virtual int ReplaceText(string searchText, string replacementText)
	{
		// When StringUtil.IsNullOrEmptyText accepts searchText, nothing is extracted and 0 is
		// returned.
		if (StringUtil.IsNullOrEmptyText(searchText))
			return 0;

		// Every position below is an index into this text, taken before any change is made.
		string allText = ExtractText();
		int matchIndex = allText.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
		if (matchIndex == -1)
			return 0;

		int count = 0;
		int offset = 0;
		foreach (ContentElement element in Children)
		{
			if (element is TextBlock)
			{
				TextBlock block = (TextBlock)element;
				string blockText = AsyncResultHelper.WaitResult(block.GetTextAsync());
				// A block that ends at or before matchIndex holds no part of the match; it only
				// adds its length to offset. Example: offset 20, block length 5, match at 25; 25 >
				// 25 is false, so the block is skipped.
				if (offset + blockText.Length > matchIndex)
				{
					// chunkStart and chunkText follow the current Tj or TJ text, or nested
					// section, inside the block; chunkStart moves past the previous chunk before
					// the next one is read.
					int chunkStart = offset;
					string chunkText = "";
					// The header has no increment, so after a removal childIndex already points at
					// the next child.
					for (int childIndex = 0; childIndex < block.GetChildren().Count; )
					{
						if (block.GetChildren()[childIndex] is Operation)
						{
							Operation operation = (Operation)block.GetChildren()[childIndex];
							if ("TJ".Equals(operation.GetOperator()) || "Tj".Equals(operation.GetOperator()))
							{
								chunkStart += chunkText.Length;
								chunkText = operation.GetText().GetDecodedText();
								// A chunk lying wholly inside a match that began in an earlier
								// chunk is removed from the block. Example: match at 8 of length
								// 10 ends at 18; a chunk from 10 to 15 is dropped. chunkText keeps
								// the removed text, so the next chunk's start still counts it.
								if (matchIndex < chunkStart && matchIndex + searchText.Length >= (chunkStart + chunkText.Length))
								{
									block.GetChildren().RemoveAt(childIndex);
									continue;
								}

								// The chunk changes when it holds the tail of a match begun
								// earlier, or when a match starts within it.
								if ((matchIndex < chunkStart && matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									|| (chunkStart + chunkText.Length > matchIndex))
								{
									string newText = operation.GetText().GetDecodedText();
									if (matchIndex < chunkStart && matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									{
										// Tail case: drops the leading characters that belong to
										// the match. Example: a match at 8 of length 5 ends at 13,
										// so a chunk starting at 10 loses its first 3 characters.
										// The replacement and the count went to the chunk where
										// the match started.
										newText = StringUtil.SubstringFrom(newText, matchIndex + searchText.Length - chunkStart);
									}
									else
									{
										string[] replacement = new string[] { replacementText };
										if (AllowReplacement(offset, searchText, replacement))
										{
											// If the match reaches or passes the end of the chunk,
											// everything from the match start is replaced; later
											// chunks remove the rest by the tail and drop cases.
											if ((matchIndex - chunkStart + searchText.Length) < newText.Length)
											{
												newText = StringUtil.SubstringRange(newText, 0, matchIndex - chunkStart) + replacement[0] + StringUtil.SubstringFrom(newText, matchIndex - chunkStart + searchText.Length);
											}
											else
											{
												newText = StringUtil.SubstringRange(newText, 0, matchIndex - chunkStart) + replacement[0];
											}
										}
										// Counted whether or not the context allowed the
										// replacement.
										count++;
									}
									// Further matches are searched for in this chunk only when the
									// current match ends inside it; otherwise matchIndex stays on
									// this match, so the following chunks cut its tail.
									if (matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									{
										matchIndex = allText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.CurrentCultureIgnoreCase);
										// Handles each further match that starts in this chunk,
										// stopping at a match that starts beyond it or at -1.
										while (matchIndex != -1 && (chunkStart + chunkText.Length) > matchIndex)
										{
											string[] nextReplacement = new string[] { replacementText };
											if (AllowReplacement(offset, searchText, nextReplacement))
											{
												// Positions are taken from the original text and moved
												// by the change in length that newText has had so far.
												int cut = matchIndex - chunkStart + newText.Length - chunkText.Length;
												if ((cut + searchText.Length) < newText.Length)
												{
													newText = StringUtil.SubstringRange(newText, 0, cut) + nextReplacement[0] + StringUtil.SubstringFrom(newText, cut + searchText.Length);
												}
												else
												{
													newText = StringUtil.SubstringRange(newText, 0, cut) + nextReplacement[0];
												}
											}
											count++;
											// A match that runs past this chunk is left for the
											// next chunk, which removes its tail.
											if (matchIndex + searchText.Length > (chunkStart + chunkText.Length))
											{
												break;
											}
											matchIndex = allText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.CurrentCultureIgnoreCase);
										}
									}
									PdfFont font = operation.GetText().GetFontInfo();
									if (font != null)
									{
										// If the current font cannot encode the new text, the text
										// is moved to a font that GetOrAddFont returns for the same base
										// font name.
										if (!font.CanEncode(newText))
										{
											operation.GetText().SetFontInfo(operation.GetText().GetPage().GetOrAddFont(font.GetBaseFont()));
										}
									}
									// Written back and marked dirty whenever this branch runs,
									// even if every replacement was cancelled.
									operation.GetText().SetDecodedText(newText);
									operation.SetDirty(true);
									// No match is left anywhere in allText, so the rest of the
									// tree is not visited.
									if (matchIndex == -1)
									{
										return count;
									}
								}
							}
						}
						else if (block.GetChildren()[childIndex] is ContentContainer)
						{
							// A marked-content section inside the block searches its own text,
							// which is part of blockText, so the next chunk starts after it.
							// Matches that start inside it were handled there.
							ContentContainer section = (ContentContainer)block.GetChildren()[childIndex];
							chunkStart += chunkText.Length;
							chunkText = section.ExtractText();
							// The section extracts and searches its own text, apart from this
							// block's allText.
							count += section.ReplaceText(searchText, replacementText);
							if (matchIndex < chunkStart + chunkText.Length)
							{
								// The search resumes at the end of the section, within this
								// container's original text.
								matchIndex = allText.IndexOf(searchText, chunkStart + chunkText.Length, StringComparison.CurrentCultureIgnoreCase);
								if (matchIndex == -1)
								{
									return count;
								}
							}
						}
						// Reached for every child that is kept, including operations other than Tj
						// and TJ.
						childIndex++;
					}
				}
				// offset grows by the block's full text length whether or not the block was
				// searched, so it stays aligned with allText.
				offset += blockText.Length;
			}
			else if (element is Operation
				&& (((Operation)element).GetOperator().Equals("TJ") || ((Operation)element).GetOperator().Equals("Tj")))
			{
				string chunkText = ((Operation)element).GetText().GetDecodedText();
				// matchIndex comes back at the first match not lying wholly inside this text.
				count += ReplaceInDirectText((Operation)element, chunkText, offset, ref matchIndex, allText, searchText, replacementText);
				offset += chunkText.Length;
				// A match that crosses into or out of this text is not found, as at a container
				// boundary.
				if (matchIndex < offset)
				{
					matchIndex = allText.IndexOf(searchText, offset, StringComparison.CurrentCultureIgnoreCase);
					if (matchIndex == -1)
					{
						return count;
					}
				}
			}
			else if (element is ContentContainer)
			{
				// The length is read before the nested replacement changes the text, because
				// offset must follow allText, which was extracted before any change.
				int nestedLength = ((ContentContainer)element).ExtractText().Length;
				count += ((ContentContainer)element).ReplaceText(searchText, replacementText);
				offset += nestedLength;
				// Matches that start inside the nested text were handled there.
				if (matchIndex < offset)
				{
					matchIndex = allText.IndexOf(searchText, offset, StringComparison.CurrentCultureIgnoreCase);
					if (matchIndex == -1)
					{
						return count;
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Same steps as ReplaceText, with text blocks and nested containers awaited rather than waited
	/// on; a change to one must be made in the other too.
	/// </summary>
	public virtual async Task<int> ReplaceTextAsync(string searchText, string replacementText)
	{
		if (StringUtil.IsNullOrEmptyText(searchText))
			return 0;

		string allText = await ExtractTextAsync();
		int matchIndex = allText.IndexOf(searchText, StringComparison.CurrentCultureIgnoreCase);
		if (matchIndex == -1)
			return 0;

		int count = 0;
		int offset = 0;
		foreach (ContentElement element in Children)
		{
			if (element is TextBlock)
			{
				TextBlock block = (TextBlock)element;
				string blockText = await block.GetTextAsync();
				if (offset + blockText.Length > matchIndex)
				{
					int chunkStart = offset;
					string chunkText = "";
					for (int childIndex = 0; childIndex < block.GetChildren().Count; )
					{
						if (block.GetChildren()[childIndex] is Operation)
						{
							Operation operation = (Operation)block.GetChildren()[childIndex];
							if ("TJ".Equals(operation.GetOperator()) || "Tj".Equals(operation.GetOperator()))
							{
								chunkStart += chunkText.Length;
								chunkText = operation.GetText().GetDecodedText();
								if (matchIndex < chunkStart && matchIndex + searchText.Length >= (chunkStart + chunkText.Length))
								{
									block.GetChildren().RemoveAt(childIndex);
									continue;
								}

								if ((matchIndex < chunkStart && matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									|| (chunkStart + chunkText.Length > matchIndex))
								{
									string newText = operation.GetText().GetDecodedText();
									if (matchIndex < chunkStart && matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									{
										newText = StringUtil.SubstringFrom(newText, matchIndex + searchText.Length - chunkStart);
									}
									else
									{
										string[] replacement = new string[] { replacementText };
										if (AllowReplacement(offset, searchText, replacement))
										{
											if ((matchIndex - chunkStart + searchText.Length) < newText.Length)
											{
												newText = StringUtil.SubstringRange(newText, 0, matchIndex - chunkStart) + replacement[0] + StringUtil.SubstringFrom(newText, matchIndex - chunkStart + searchText.Length);
											}
											else
											{
												newText = StringUtil.SubstringRange(newText, 0, matchIndex - chunkStart) + replacement[0];
											}
										}
										count++;
									}
									if (matchIndex + searchText.Length < (chunkStart + chunkText.Length))
									{
										matchIndex = allText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.CurrentCultureIgnoreCase);
										while (matchIndex != -1 && (chunkStart + chunkText.Length) > matchIndex)
										{
											string[] nextReplacement = new string[] { replacementText };
											if (AllowReplacement(offset, searchText, nextReplacement))
											{
												int cut = matchIndex - chunkStart + newText.Length - chunkText.Length;
												if ((cut + searchText.Length) < newText.Length)
												{
													newText = StringUtil.SubstringRange(newText, 0, cut) + nextReplacement[0] + StringUtil.SubstringFrom(newText, cut + searchText.Length);
												}
												else
												{
													newText = StringUtil.SubstringRange(newText, 0, cut) + nextReplacement[0];
												}
											}
											count++;
											// A match that runs past this chunk is left for the
											// next chunk, which removes its tail.
											if (matchIndex + searchText.Length > (chunkStart + chunkText.Length))
											{
												break;
											}
											matchIndex = allText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.CurrentCultureIgnoreCase);
										}
									}
									PdfFont font = operation.GetText().GetFontInfo();
									if (font != null)
									{
										if (!font.CanEncode(newText))
										{
											operation.GetText().SetFontInfo(operation.GetText().GetPage().GetOrAddFont(font.GetBaseFont()));
										}
									}
									operation.GetText().SetDecodedText(newText);
									operation.SetDirty(true);
									if (matchIndex == -1)
									{
										return count;
									}
								}
							}
						}
						else if (block.GetChildren()[childIndex] is ContentContainer)
						{
							// A marked-content section inside the block searches its own text,
							// which is part of blockText, so the next chunk starts after it.
							// Matches that start inside it were handled there.
							ContentContainer section = (ContentContainer)block.GetChildren()[childIndex];
							chunkStart += chunkText.Length;
							chunkText = await section.ExtractTextAsync();
							count += await section.ReplaceTextAsync(searchText, replacementText);
							if (matchIndex < chunkStart + chunkText.Length)
							{
								matchIndex = allText.IndexOf(searchText, chunkStart + chunkText.Length, StringComparison.CurrentCultureIgnoreCase);
								if (matchIndex == -1)
								{
									return count;
								}
							}
						}
						childIndex++;
					}
				}
				offset += blockText.Length;
			}
			else if (element is Operation
				&& (((Operation)element).GetOperator().Equals("TJ") || ((Operation)element).GetOperator().Equals("Tj")))
			{
				string chunkText = ((Operation)element).GetText().GetDecodedText();
				count += ReplaceInDirectText((Operation)element, chunkText, offset, ref matchIndex, allText, searchText, replacementText);
				offset += chunkText.Length;
				// A match that crosses into or out of this text is not found, as at a container
				// boundary.
				if (matchIndex < offset)
				{
					matchIndex = allText.IndexOf(searchText, offset, StringComparison.CurrentCultureIgnoreCase);
					if (matchIndex == -1)
					{
						return count;
					}
				}
			}
			else if (element is ContentContainer)
			{
				// As in ReplaceText, the length is read before the nested replacement runs.
				int nestedLength = (await ((ContentContainer)element).ExtractTextAsync()).Length;
				count += await ((ContentContainer)element).ReplaceTextAsync(searchText, replacementText);
				offset += nestedLength;
				if (matchIndex < offset)
				{
					matchIndex = allText.IndexOf(searchText, offset, StringComparison.CurrentCultureIgnoreCase);
					if (matchIndex == -1)
					{
						return count;
					}
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Appends matching operations in document order: those directly here, those in text blocks via
	/// CollectOperations, and those in nested containers. The list is only added to, so callers can
	/// gather from several containers into one list.
	/// </summary>
	public void CollectOperators(string operatorName, List<Operation> operations)
	{
		foreach (ContentElement element in Children)
		{
			if (element is Operation
				&& ((Operation)element).GetOperator().Equals(operatorName))
			{
				operations.Add((Operation)element);
			}
			else if (element is TextBlock)
			{
				((TextBlock)element).CollectOperations(operatorName, operations);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectOperators(operatorName, operations);
			}
		}
	}
	/// <summary>
	/// Adds each text block found here or in nested containers; text blocks are not searched for
	/// blocks inside them.
	/// </summary>
	public void CollectTextBlocks(List<TextBlock> blocks)
	{
		foreach (ContentElement element in Children)
		{
			if (element is TextBlock)
			{
				blocks.Add((TextBlock)element);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectTextBlocks(blocks);
			}
		}
	}
	/// <summary>
	/// Adds Rectangle elements depth-first, from this container, from text blocks via
	/// CollectRectangles and from nested containers.
	/// </summary>
	public void CollectPaths(List<Rectangle> rectangles)
	{
		foreach (ContentElement element in Children)
		{
			if (element is Rectangle)
			{
				rectangles.Add((Rectangle)element);
			}
			else if (element is TextBlock)
			{
				((TextBlock)element).CollectRectangles(rectangles);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectPaths(rectangles);
			}
		}
	}
	/// <summary>
	/// Adds FontOperator elements from this container, from text blocks via CollectFonts and from
	/// nested containers.
	/// </summary>
	public void CollectImages(List<FontOperator> fonts)
	{
		foreach (ContentElement element in Children)
		{
			if (element is FontOperator)
			{
				fonts.Add((FontOperator)element);
			}
			else if (element is TextBlock)
			{
				((TextBlock)element).CollectFonts(fonts);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectImages(fonts);
			}
		}
	}
	public void CollectColorOperators (List<NumericOperation> colors)
	{
		foreach (ContentElement element in Children)
		{
			// Keeps numeric operations whose operator StringUtil._H5A matches against "rg" or "k".
			if (element is NumericOperation &&
				(StringUtil._H5A(((NumericOperation)element).GetOperator(), "rg")
					|| StringUtil._H5A(((NumericOperation)element).GetOperator(), "k"))
				)
			{
				colors.Add((NumericOperation)element);
			}
			else if (element is TextBlock)
			{
				((TextBlock)element).CollectColors(colors);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectColorOperators(colors);
			}
		}
	}
	/// <summary>
	/// Adds TransformMatrix elements here and in nested containers; text blocks are not searched.
	/// </summary>
	public void CollectShadings(List<TransformMatrix> matrices)
	{
		foreach (ContentElement element in Children)
		{
			if (element is TransformMatrix)
			{
				matrices.Add((TransformMatrix)element);
			}
			else if (element is ContentContainer)
			{
				((ContentContainer)element).CollectShadings(matrices);
			}
		}
	}

	/// <summary>
	/// Removes the given block by reference, searching nested containers depth-first but not inside
	/// text blocks. It returns right after Remove, so the foreach never goes on over the changed
	/// list.
	/// </summary>
	public bool RemoveTextBlock(TextBlock block)
	{
		foreach (ContentElement element in Children)
		{
			if (element is TextBlock
				&& element == block)
			{
				Children.Remove(element);
				return true;
			}
			else if (element is ContentContainer
				&& ((ContentContainer)element).RemoveTextBlock(block))
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Removes the given rectangle by reference from this container, a text block or a nested
	/// container, and stops at the first removal.
	/// </summary>
	public bool RemovePath(Rectangle rectangle)
	{
		foreach (ContentElement element in Children)
		{
			if (element is Rectangle
				&& element == rectangle)
			{
				Children.Remove(element);
				return true;
			}
			else if (element is TextBlock)
			{
				if(((TextBlock)element).RemoveRectangle(rectangle))
				{
					return true;
				}
			}
			else if (element is ContentContainer
				&& ((ContentContainer)element).RemovePath(rectangle))
			{
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Removes every token element, here and in nested containers, whose trimmed rendering ends
	/// with " d", ignoring case.
	/// </summary>
	public void RemoveDashOperators()
	{
		for (int index = 0; index < Children.Count; )
		{
			if (Children[index] is TokenElement
				&& ((TokenElement)Children[index]).Render().Trim().EndsWith(" d", StringComparison.CurrentCultureIgnoreCase))
			{
				// index is not advanced here, so the element that moves into this slot is checked
				// too.
				Children.RemoveAt(index);
			}
			else
			{
				if (Children[index] is ContentContainer)
				{
					((ContentContainer)Children[index]).RemoveDashOperators();
				}
				index++;
			}
		}
	}
}
}
