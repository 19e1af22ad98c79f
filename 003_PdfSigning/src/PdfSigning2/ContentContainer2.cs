/*
 * Gives a tree of parsed page content nodes text extraction, text replacement, collection and
 * removal, each done by walking children in order and recursing into nested containers. GetText
 * joins the decoded text of Tj and TJ operators, text objects and nested containers. ReplaceText
 * searches that joined string once, then walks the children with a running offset into it, so each
 * match can be found in the run of text that holds it. Collect methods append to a list the caller
 * owns, and the Remove methods change children in place.
 */
using System;
using System.Collections.Generic;
using System.Text;
#pragma warning disable CS0168, CS0219, CS1591

namespace PdfSigning2
{
	// base class for containers
    // such as start/end marked content, marked content as artifact...
	internal class ContentContainer2 : ContentContainer {
		
		/// <summary>
		/// Text is joined in child order with no separator, so its offsets line up with the running
		/// offsets ReplaceText keeps; other operators add nothing.
		/// </summary>
		public string GetText() {
			StringBuilder text = new StringBuilder();
			
			foreach (ContentNode node in children) {
				if (node is ContentOperator) {
					if (((ContentOperator)node).GetOperatorName().Equals("TJ") || ((ContentOperator)node).GetOperatorName().Equals("Tj")) {
						text.Append(((ContentOperator)node).GetTextOperand().GetDecodedText());
                    }	
                }
				else if (node is TextObject) {
					text.Append(((TextObject)node).GetText());
                }
				else if (node is ContentContainer2) {
					text.Append(((ContentContainer2)node).GetText());
                }
            }
			
			return text.ToString();
        }

        /// <summary>
        /// Asks the document's context, when it implements IAnnotationSink, whether a replacement
        /// may go ahead; with no owner block or no sink the answer is yes. The page index is the
        /// owner block's position in the document's contentStreams list. The sink gets the
        /// one-element replacement array and may change its entry, since callers read
        /// replacement[0] only after this returns; setting cancel[0] refuses the change. The offset
        /// passed is the start of the text object being edited, not of the match.
        /// </summary>
        private bool IsReplacementAllowed(int textOffset, string searchText, string[] replacement) {
            if (GetOwnerBlock() == null) {
                return true;
            }
            
            if (GetOwnerBlock().GetDocument().Context is IAnnotationSink) {
                IAnnotationSink sink = (IAnnotationSink)GetOwnerBlock().GetDocument().Context;
                int pageIndex = GetOwnerBlock().GetDocument().contentStreams.IndexOf(GetOwnerBlock());
                bool[] cancel = new bool[1];
                sink.RedactAnnotations(pageIndex, textOffset, searchText, replacement, cancel);
                return !cancel[0];
            }
            
            return true;
        }

        /// <summary>
        /// Replaces case-insensitive matches of searchText and returns how many matches were
        /// reached, including those the sink cancelled. Matches are located in fullText, taken
        /// before any edit, so matchIndex and textOffset stay in that unedited coordinate space
        /// while operator text is rewritten. Inside one text object a match may span several runs:
        /// the run where it starts gets the replacement, runs it wholly covers are removed, and the
        /// run where it ends loses its leading part. A null or empty searchText, or no match,
        /// returns 0 with nothing changed.
        /// </summary>
        public virtual int ReplaceText(string searchText, string replacement) {
			if (StringHelper.IsNullOrEmpty(searchText)) {
                return 0;
            }
            
            string fullText = GetText();
            int matchIndex = fullText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase);
			if (matchIndex == -1) {
                return 0;
            }
            
            int count = 0;
			int textOffset = 0;
			
			foreach(ContentNode node in children) {
                if (node is TextObject) {
                    TextObject textObject = (TextObject) node;
                    string objectText = textObject.GetText();
					// A text object whose text ends at or before the current match holds none of
					// it and is only stepped over by advancing textOffset.
					if (textOffset + objectText.Length > matchIndex) {
						int runStart = textOffset;
						// Example: one text object with runs "Hel", "lo Wor" and "ld" and
						// searchText "lo W" gives matchIndex 3. The first run ends at 3 and is
						// left alone. The second starts at 3 and becomes the replacement followed
						// by "or". The next search from 7 finds nothing, so the method returns 1.
						string runText = "";
						int i = 0;
						
						while (i < textObject.GetChildren().Count) {
                            if (textObject.GetChildren()[i] is ContentOperator) {
                                ContentOperator op = (ContentOperator)textObject.GetChildren()[i];
								if ("TJ".Equals(op.GetOperatorName()) || "Tj".Equals(op.GetOperatorName())) {
									runStart = runStart + runText.Length;
									runText = op.GetTextOperand().GetDecodedText();
									
									// The match began in an earlier run and covers this one to its
									// end, so the whole operator is dropped; i is stepped back so
									// the child moved into this slot is not skipped.
									if (matchIndex < runStart && matchIndex + searchText.Length >= runStart + runText.Length) {
										textObject.GetChildren().RemoveAt(i);
										i--;
									}
									else if ((matchIndex < runStart && matchIndex + searchText.Length < runStart + runText.Length) || runStart + runText.Length > matchIndex) {
										string newText = op.GetTextOperand().GetDecodedText();
                                        
										// Tail of a match begun in an earlier run: the characters
										// it covers are cut from the start of this run, and the
										// match is not counted again.
										if (matchIndex < runStart && matchIndex + searchText.Length < runStart + runText.Length) {
                                            newText = StringHelper.SubstringFrom(newText, matchIndex + searchText.Length - runStart);
                                        }
										else {
											string[] replacements = new string[] {replacement};
                                            if (IsReplacementAllowed(textOffset, searchText, replacements)) {
                                                // Text after the match is kept only when the match
                                                // ends before this run does.
                                                if (matchIndex - runStart + searchText.Length < newText.Length) {
                                                    newText = StringHelper.SubstringRange(newText, 0, matchIndex - runStart) + replacements[0] + StringHelper.SubstringFrom(newText, matchIndex - runStart + searchText.Length);
                                                }
                                                else {
                                                    newText = StringHelper.SubstringRange(newText, 0, matchIndex - runStart) + replacements[0];
                                                }
                                            }
											count++;
                                        }
										
										// More matches may fall inside the same run. fullText
										// offsets are moved by the change in length that newText
										// has had so far. A match that runs past this run is left
										// for the next run, which removes its tail.
										if (matchIndex + searchText.Length < runStart + runText.Length) {
											matchIndex = fullText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.OrdinalIgnoreCase);
											while (matchIndex != -1 && runStart + runText.Length > matchIndex) {
                                                string[] moreReplacements = new string[] {replacement};
                                                if (IsReplacementAllowed(textOffset, searchText, moreReplacements)) {
                                                    // cut maps the match into newText by adding the
                                                    // length change made so far. Example: run "aXbX",
                                                    // searchText "X", replacement "YY". The first edit
                                                    // gives "aYYbX", one character longer, so the second
                                                    // match at run offset 3 is cut at 4, giving
                                                    // "aYYbYY".
                                                    int cut = matchIndex - runStart + newText.Length - runText.Length;
                                                    if (cut + searchText.Length < newText.Length) {
                                                        newText = StringHelper.SubstringRange(newText, 0, cut) + moreReplacements[0] + StringHelper.SubstringFrom(newText, cut + searchText.Length);
                                                    }
                                                    else {
                                                        newText = StringHelper.SubstringRange(newText, 0, cut) + moreReplacements[0];
                                                    }
                                                }
												count++;
												// This match runs past the run and was cut off after
												// its replacement; matchIndex stays on it so the
												// next run trims its tail.
												if (matchIndex + searchText.Length > runStart + runText.Length) {
													break;
												}
                                                matchIndex = fullText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.OrdinalIgnoreCase);
                                            }
                                        }
										
										// When the current font cannot encode the new text, the
										// operand switches to a font with the same base font name,
										// obtained through its owner block's GetOrAddFont.
										FontInfo font = op.GetTextOperand().GetFontInfo();
										if (font != null && !font.CanEncode(newText)) {
											op.GetTextOperand().SetFontInfo(op.GetTextOperand().GetOwnerBlock().GetOrAddFont(font.GetBaseFontName()));
                                        }
										op.GetTextOperand().SetDecodedText(newText);
											
										op.SetMarked(true);
										
										// No further match exists anywhere in fullText, so the
										// remaining children need no visit.
										if (matchIndex == -1) {
                                            return count;
                                        }
                                    }
								}
							}
							else if (textObject.GetChildren()[i] is ContentContainer2) {
								// A marked-content section inside the text object searches its
								// own text, which is part of objectText, so the next run starts
								// after it. Matches that start inside it were handled there.
								ContentContainer2 section = (ContentContainer2)textObject.GetChildren()[i];
								runStart = runStart + runText.Length;
								runText = section.GetText();
								count = count + section.ReplaceText(searchText, replacement);
								if (matchIndex < runStart + runText.Length) {
									matchIndex = fullText.IndexOf(searchText, runStart + runText.Length, StringComparison.OrdinalIgnoreCase);
									if (matchIndex == -1) {
										return count;
									}
								}
							}
							i++;
                        }
					}
					// textOffset advances for text objects, nested containers and Tj or TJ
					// operators placed directly in this container, as GetText includes them all.
					textOffset = textOffset + objectText.Length;
                }
				else if (node is ContentOperator && ("TJ".Equals(((ContentOperator)node).GetOperatorName()) || "Tj".Equals(((ContentOperator)node).GetOperatorName()))) {
                    ContentOperator op = (ContentOperator)node;
                    string runText = op.GetTextOperand().GetDecodedText();
                    string newText = runText;
                    // Matches lying wholly inside this text are replaced in it, with offsets moved
                    // by the change in length that newText has had so far.
                    while (matchIndex >= textOffset && matchIndex + searchText.Length <= textOffset + runText.Length) {
                        string[] replacements = new string[] {replacement};
                        if (IsReplacementAllowed(textOffset, searchText, replacements)) {
                            // As in the text object case, cut shifts the match by the length
                            // change newText has had so far.
                            int cut = matchIndex - textOffset + newText.Length - runText.Length;
                            newText = newText.Remove(cut, searchText.Length).Insert(cut, replacements[0]);
                        }
                        count++;
                        matchIndex = fullText.IndexOf(searchText, matchIndex + searchText.Length, StringComparison.OrdinalIgnoreCase);
                    }
                    // When every match was cancelled or the edits left the text as it was, the
                    // operator is neither rewritten nor marked.
                    if (!newText.Equals(runText)) {
                        FontInfo font = op.GetTextOperand().GetFontInfo();
                        if (font != null && !font.CanEncode(newText)) {
                            op.GetTextOperand().SetFontInfo(op.GetTextOperand().GetOwnerBlock().GetOrAddFont(font.GetBaseFontName()));
                        }
                        op.GetTextOperand().SetDecodedText(newText);
                        op.SetMarked(true);
                    }
                    textOffset = textOffset + runText.Length;
                    // A match that crosses into or out of this text is not found, as at a
                    // container boundary.
                    if (matchIndex < textOffset) {
                        matchIndex = fullText.IndexOf(searchText, textOffset, StringComparison.OrdinalIgnoreCase);
                        if (matchIndex == -1) {
                            return count;
                        }
                    }
                }
				else if (node is ContentContainer2) {
                    // The nested length is read before replacing, because replacing may change it
                    // while textOffset must keep measuring the unedited fullText.
                    int nestedLength = ((ContentContainer2)node).GetText().Length;
                    count = count + ((ContentContainer2)node).ReplaceText(searchText, replacement);
                    textOffset = textOffset + nestedLength;
                    // Matches that start inside the nested text were handled there.
                    if (matchIndex < textOffset) {
                        matchIndex = fullText.IndexOf(searchText, textOffset, StringComparison.OrdinalIgnoreCase);
                        if (matchIndex == -1) {
                            return count;
                        }
                    }
                }
            }
			
			return count;
        }

        /// <summary>
        /// Gathers operators named operatorName in document order: direct ones here, those inside
        /// text objects through TextObject.CollectOperators, and those in nested containers by
        /// recursion.
        /// </summary>
        public void CollectTextShowOperators(string operatorName, List<ContentOperator> result) {
			foreach(ContentNode node in children) {
                if (node is ContentOperator && ((ContentOperator)node).GetOperatorName().Equals(operatorName)) {
                    result.Add((ContentOperator)node);
                }
				else if (node is TextObject) {
                    ((TextObject)node).CollectOperators(operatorName, result);
                }
				else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectTextShowOperators(operatorName, result);
                }
            }
        }
		
		/// <summary>
		/// Text objects are gathered from here and nested containers but not searched inside.
		/// </summary>
		public void CollectTextObjects(List<TextObject> result) {
			foreach(ContentNode node in children) {
                if (node is TextObject) {
                    result.Add((TextObject)node);
                }
				else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectTextObjects(result);
                }
            }
        }
		
		/// <summary>
		/// Gathers rectangle operators from children, text objects and nested containers, in
		/// document order.
		/// </summary>
		public void CollectPositionedItems(List<RectangleOperator> result) {
			foreach(ContentNode node in children) {
                if (node is RectangleOperator) {
                    result.Add((RectangleOperator)node);
                }
				else if (node is TextObject) {
                    ((TextObject)node).CollectRectangles(result);
                }
				else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectPositionedItems(result);
                }
            }
        }
		
		public void CollectOperators(List<SetFontOperator> result) {
			foreach(ContentNode node in children) {
                if (node is SetFontOperator) {
                    result.Add((SetFontOperator)node);
                }
				else if (node is TextObject) {
                    ((TextObject)node).CollectFontSelectors(result);
                }
				else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectOperators(result);
                }
            }
        }

        /// <summary>
        /// rg and k are the PDF operators that set an RGB or CMYK fill colour; they are gathered
        /// from children, text objects and nested containers.
        /// </summary>
        public void CollectColorOperators(List<NamedOperator> result) {
            foreach (ContentNode node in children) {
                if (node is NamedOperator) {
                    if (StringHelper.AreEqual(((NamedOperator)node).GetOperatorName(), "rg") || StringHelper.AreEqual(((NamedOperator)node).GetOperatorName(), "k")) {
                        result.Add((NamedOperator)node);
                    }
                }
                else if (node is TextObject) {
                    ((TextObject)node).CollectColorOperators(result);
                }
                else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectColorOperators(result);
                }
            }
        }
        
		/// <summary>
		/// ConcatMatrix nodes are gathered only from children and nested containers; text objects
		/// are not entered.
		/// </summary>
		public void CollectContentMarkers(List<ConcatMatrix> result) {
			foreach (ContentNode node in children) {
                if (node is ConcatMatrix) {
                    result.Add((ConcatMatrix)node);
                }
				else if (node is ContentContainer2) {
                    ((ContentContainer2)node).CollectContentMarkers(result);
                }
            }
		}
		
		/// <summary>
		/// Removes the given text object, matched by reference, from the first container holding
		/// it. Returning right after Remove stops the foreach from continuing over a changed List,
		/// which would throw.
		/// </summary>
		public bool RemoveTextObject(TextObject textObject) {
			foreach(ContentNode node in children) {
                if (node is TextObject && node == textObject) {
                    children.Remove(node);
                    return true;
                }
				else if (node is ContentContainer2 && ((ContentContainer2)node).RemoveTextObject(textObject)) {
                    return true;
                }
            }
			
			return false;
        }
		
		/// <summary>
		/// Removes the given rectangle, matched by reference, from children, text objects or nested
		/// containers, stopping at the first hit; the immediate return avoids enumerating the
		/// changed list.
		/// </summary>
		public bool RemovePositionedItem(RectangleOperator rectangle) {
			foreach(ContentNode node in children) {
                if (node is RectangleOperator && node == rectangle) {
                    children.Remove(node);
                    return true;
                }
				else if (node is TextObject) {
                    if (!((TextObject)node).RemoveRectangle(rectangle)) {
                        continue;
                    }
                    return true;
                }
				else if (node is ContentContainer2 && ((ContentContainer2)node).RemovePositionedItem(rectangle)) {
                    return true;
                }
            }
			
			return false;
        }
		
		public void RemoveDashOperators() {
            // removes operators that set a dash pattern
			int i = 0;
			while (i < children.Count) {
                // Raw content whose serialized form ends in " d", the PDF d operator, is dropped.
                // The i-- offsets the i++ below so the element moved into this slot is checked.
                // Text objects are not entered.
                if (children[i] is RawContent && ((RawContent)children[i]).Serialize().Trim().EndsWith(" d", StringComparison.OrdinalIgnoreCase)) {
                    children.RemoveAt(i);
                    i--;
                }
				else {
					if (children[i] is ContentContainer2) {
                        ((ContentContainer2)children[i]).RemoveDashOperators();
                    }
                }
                i++;
            }
		}
	}
}
