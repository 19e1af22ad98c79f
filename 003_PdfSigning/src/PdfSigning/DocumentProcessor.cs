/*
 * Wraps a PdfDocument5 model and handles several page-editing jobs around it: extracting the text
 * of all pages, remembering object references keyed by a label and a tile position, checking
 * whether the model's image resources and registry items still match, and turning stored scale,
 * rotation and skew text into a six-number placement matrix. It also resolves or creates XMP
 * metadata nodes from paths whose segments are separated by "::", with an optional bracketed array
 * index or language. The constructor builds and attaches the model before ResetState runs, because
 * ResetState writes to the model. Later calls share the model, the two mapping lists and the
 * layout fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace PdfSigning {
	internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions
	{
		private IReplaceEvents documentHandler = null;

		public DocumentProcessor(object host, object settings) : base(host, settings)
		{
			// The model is created and attached before ResetState, which sets model.SubsetFonts
			// and would fail on a null model.
			model = new PdfDocument5(this);
			Attach(model);
			// The host is kept as the replace-event handler only when it implements
			// IReplaceEvents; otherwise the handler stays null.
			if (host is IReplaceEvents) {documentHandler = (IReplaceEvents)host;}
			ResetState();
			model.GetRegistry().SetOwner(this);
		}

		#region Constants and Enums

		public const int AlignLeft = 0;
		public const int AlignCenter = 1;
		public const int AlignRight = 2;
		
		public const int VAlignBottom = 0;
		public const int VAlignMiddle = 1;
		public const int VAlignTop = 2;
		
		#endregion
		
		#region Fields

	    private PageBoxInfo firstBox = null;
		private List<LexerPosition> dynamicMappings = new List<LexerPosition>();
		private List<LexerPosition> staticMappings = new List<LexerPosition>();
		private PageBoxInfo secondBox = null;
		private PdfDocument5 model;
		private string resourceKinds = "Resources";
		private string scaleX = "";
		private string scaleY = "";
		private string rotation = "";
		private string skewX = "";
		private string ownerPassword = "";
		int horizontalAlign;
		int verticalAlign;
		double[] bounds = null;
		
		#endregion
		
		#region Properties
		
		public int flags;
		
		#endregion

		/// <summary>
		/// Clears per-run state. dynamicMappings is emptied, but staticMappings is kept across
		/// resets, so static entries stay available to FindMapping.
		/// </summary>
		protected internal override void ResetState() {
			base.ResetState();

			this.firstBox = null;
			this.secondBox = null;
			this.dynamicMappings.Clear();
			this.scaleX = "";
			this.scaleY = "";
			this.rotation = "";
			this.skewX = "";
			this.ownerPassword = "";
			this.bounds = null;
			this.isEnforced = true;
			this.model.SubsetFonts = true;
			this.resourceKinds = "Resources";
		}

        public string BuildText() {
            StringBuilder builder = new StringBuilder();
            // Page texts are joined with no separator, so the last word of one page runs straight
            // into the first word of the next.
            foreach (PageRewriter page in this.model.Pages2) {
                builder.Append(page.ExtractText());
            }
            return builder.ToString();
        }

		#region Format/Unformat Functions

		public PageBoxInfo GetFirstBox() {
			return this.firstBox;
		}

		public PageBoxInfo GetSecondBox() {
			return this.secondBox;
		}

		public void SetSecondBox(PageBoxInfo box) {
			this.secondBox = box;
		}

		/// <summary>
		/// resourceKinds may use ";" or "," between entries. Both are turned into "," before
		/// splitting, and each entry is compared with StringUtil._H5A, so "Resources;Fonts" accepts
		/// either name.
		/// </summary>
		private bool IsResourceKind(string kind) {
			string normalized = resourceKinds.Replace(";", ",");
			string[] kinds = StringUtil.Split(normalized, ",");
			foreach (string candidate in kinds) {
				if (StringUtil._H5A(candidate, kind)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Looks for an entry whose Label, Index and Line equal the label and the tile's row and
		/// column. Static entries are checked first. When keep is set, a matching static entry is
		/// also copied into dynamicMappings, and that copy is removed by the next ResetState. The
		/// reference is built from the entry's Column and Depth. For example, an entry ("img", 2,
		/// 3, 10, 0) and a tile at row 2, column 3 give GetReference(10, 0). It returns null when
		/// nothing matches.
		/// </summary>
		private Tile FindMapping(string label, Tile tile, bool keep) {
			int index;
			for (index = 0; index < staticMappings.Count; index++) {
				if (staticMappings[index].Label.Equals(label) && staticMappings[index].Index == tile.GetRow() && staticMappings[index].Line == tile.GetColumn()) {
					if (keep) {
						LexerPosition copy = new LexerPosition();
						copy.Label = staticMappings[index].Label;
						copy.Index = staticMappings[index].Index;
						copy.Line = staticMappings[index].Line;
						copy.Column = staticMappings[index].Column;
						copy.Depth = staticMappings[index].Depth;
						dynamicMappings.Add(copy);
					}
					return context.Document.ObjectStore.GetReference(staticMappings[index].Column, staticMappings[index].Depth);
				}
			}
			for (index = 0; index < dynamicMappings.Count; index++) {
				if (dynamicMappings[index].Label.Equals(label) && dynamicMappings[index].Index == tile.GetRow() && dynamicMappings[index].Line == tile.GetColumn()) {
					return context.Document.ObjectStore.GetReference(dynamicMappings[index].Column, dynamicMappings[index].Depth);
				}
			}
			return null;
		}

		/// <summary>
		/// The source tile's row and column are stored in Index and Line, which are the lookup key.
		/// The target's row and column are stored in Column and Depth, which become the reference
		/// FindMapping returns.
		/// </summary>
		private void AddMapping(string label, Tile source, Tile target, bool isDynamic) {
			LexerPosition mapping = new LexerPosition();
			mapping.Label = label;
			mapping.Index = source.GetRow();
			mapping.Line = source.GetColumn();
			mapping.Column = target.GetRow();
			mapping.Depth = target.GetColumn();
			if (isDynamic) {
				this.dynamicMappings.Add(mapping);
			}
			else {
				this.staticMappings.Add(mapping);
			}
		}

		#endregion

		#region Page elements

		/// <summary>
		/// isExtended is only ever set to true here and never cleared. The first pass sets it when
		/// some image resource is not the inner object of any registry child. The second pass sets
		/// it when any registry child has a null inner object. Both passes are skipped once the
		/// flag is set.
		/// </summary>
		protected internal override bool HasPendingWork() {
			if (!isExtended) {
				for (int imageIndex = model.ImageResources.Count - 1; imageIndex >= 0; imageIndex--) {
					ImageXObject image = model.ImageResources[imageIndex];
					int itemIndex = 0;
					// This is a linear search. If it runs to the end without breaking, itemIndex
					// equals the child count, and that means the image has no registry entry.
					for (; itemIndex < model.GetRegistry().GetChildCount(); itemIndex++) {
						if (model.GetRegistry().GetChild(itemIndex).GetInner() == image) {
							break;
						}
					}
					if (itemIndex == this.model.GetRegistry().GetChildCount()) {
						isExtended = true;
						break;
					}
				}
			}
			if (!isExtended) {
				for (int itemIndex = 0; itemIndex < model.GetRegistry().GetChildCount(); itemIndex++) {
					if (model.GetRegistry().GetChild(itemIndex).GetInner() == null) {
						isExtended = true;
						break;
					}
				}
			}
			return isExtended;
		}

		protected internal override void ClearItems() {
		}

		#endregion

		#region This Class

		public override FieldBounds GetCursor() {
			return this.Cursor;
		}

		public DeviceColor GetLayout() {
			return this.Content;
		}

		public void SetAlignment(int horizontal, int vertical) {
			this.horizontalAlign = horizontal;
			this.verticalAlign = vertical;
		}

		public int GetHAlign() {
			return this.horizontalAlign;
		}

		public int GetVAlign() {
			return this.verticalAlign;
		}

		private static double DegreesToRadians(double degrees) {
			return (degrees * System.Math.PI) / 180;
		}

		/// <summary>
		/// Width and height are parsed right away, and the current cursor values are kept as the
		/// default. The other five values are stored as raw text and only parsed in ComputeBounds.
		/// </summary>
		public void ApplyConfig(string width, string height, string newScaleX, string newScaleY, string newRotation, string newSkewX, string newSkewY) {
			this.Cursor.SetWidth(PdfUtil.ParseDoubleOrDefault(width, this.Cursor.GetWidth()));
			this.Cursor.SetHeight(PdfUtil.ParseDoubleOrDefault(height, this.Cursor.GetHeight()));
			this.scaleX = newScaleX;
			this.scaleY = newScaleY;
			this.rotation = newRotation;
			this.skewX = newSkewX;
			// ownerPassword holds the newSkewY text. ComputeBounds reads it back as the Y skew in
			// degrees.
			this.ownerPassword = newSkewY;
		}

		/// <summary>
		/// Text that does not parse falls back to scale 1, rotation 0 and skew 0, which gives the
		/// identity matrix a=1, b=0, c=0, d=1. With rotation 90 and no skew, cos is 0 and sin is 1,
		/// so a=0, b=scaleX, c=-scaleY and d=0.
		/// </summary>
		private void ComputeBounds(double width, double height) {
			double defaultScale = 1;
			double defaultRotation = 0;
			double defaultSkew = 0;
			double scaleXValue = PdfUtil.ParseDoubleOrDefault(scaleX, defaultScale);
			double scaleYValue = PdfUtil.ParseDoubleOrDefault(scaleY, defaultScale);
			double rotationDegrees = PdfUtil.ParseDoubleOrDefault(rotation, defaultRotation);
			double skewXDegrees = PdfUtil.ParseDoubleOrDefault(skewX, defaultSkew);
			double skewYDegrees = PdfUtil.ParseDoubleOrDefault(ownerPassword, defaultSkew);
			double rotationRadians = DegreesToRadians(rotationDegrees);
			double skewXRadians = DegreesToRadians(skewXDegrees);
			double skewYRadians = DegreesToRadians(skewYDegrees);
			double cosRotation = System.Math.Cos(rotationRadians);
			double sinRotation = System.Math.Sin(rotationRadians);
			double tanSkewX = System.Math.Tan(skewXRadians);
			double tanSkewY = System.Math.Tan(skewYRadians);
			double matrixA = scaleXValue * (cosRotation + tanSkewY * sinRotation);
			double matrixB = scaleXValue * (sinRotation - tanSkewY * cosRotation);
			double matrixC = scaleYValue * (tanSkewX * cosRotation - sinRotation);
			double matrixD = scaleYValue * (tanSkewX * sinRotation + cosRotation);
			// The start point is the cursor's width and height, taken as x and y. It is then moved
			// so the box of the given width and height lines up with it.
			double x = this.Cursor.GetWidth();
			double y = this.Cursor.GetHeight();

			// Left alignment (0) leaves x alone. For example, with cursor x 100 and width 40,
			// center gives 80 and right gives 60.
			switch (this.horizontalAlign) {
				case AlignCenter:
					x -= width / 2;
					break;
				case AlignRight:
					x -= width;
					break;
			}

			// Top alignment leaves y alone. Bottom, which is 0 and so the default for a new
			// instance, subtracts the whole height. For example, with y 200 and height 20, middle
			// gives 190 and bottom gives 180.
			switch (this.verticalAlign) {
				case VAlignMiddle:
					y -= height / 2;
					break;
				case VAlignBottom:
					y -= height;
					break;
				case VAlignTop:
					break;
			}

			//rotate
			if (rotationDegrees != 0) {
				// The rotation turns the shifted corner around the center of the box. Only a
				// centered axis takes the rotated coordinate. The y formula uses originalX, so it
				// is not affected by x having just been rotated.
				double centerX = x + width / 2;
				double centerY = y + height / 2;
				double originalX = x;

				if (this.horizontalAlign == AlignCenter)
					x = centerX + (originalX - centerX) * System.Math.Cos(rotationRadians) - (y - centerY) * System.Math.Sin(rotationRadians);

				if (this.verticalAlign == VAlignMiddle)
					y = centerY + (originalX - centerX) * System.Math.Sin(rotationRadians) + (y - centerY) * System.Math.Cos(rotationRadians);
			}

			// The array is laid out like the a b c d e f operands of a PDF transformation matrix:
			// four linear terms, then the offset.
			bounds = new double[] { matrixA, matrixB, matrixC, matrixD, x, y };
		}

		public IList GetItems() {
			return this.model.GetRegistry();
		}

        /// <summary>
        /// Splits on every "::". "a::b[1]::c" gives ["a", "b[1]", "c"], and a path with no
        /// separator gives a one-element array.
        /// </summary>
        private string[] SplitPath(string path)
        {
            IList<string> segments = new List<string>();
            int separatorIndex = path.IndexOf("::", StringComparison.Ordinal);
            while (separatorIndex > -1)
            {
                segments.Add(StringUtil.SubstringRange(path, 0, separatorIndex));
                path = StringUtil.SubstringFrom(path, separatorIndex + 2);
                separatorIndex = path.IndexOf("::", StringComparison.Ordinal);
            }
            string[] result = new string[segments.Count + 1];
            for (int i = 0; i < segments.Count; i++)
            {
                result[i] = segments[i];
            }
            result[segments.Count] = path;

            return result;
        }

		/// <summary>
		/// When create is false, the kind stays Unknown, so each segment is only looked up. When
		/// create is true, a segment followed by a bracketed segment becomes an Array, other inner
		/// segments become a Struct, and the last becomes Simple. The walk stops at the first
		/// segment that resolves to null.
		/// </summary>
		private XmpNode ResolveNode(XmpDocument document, string path, bool create) {
			XmpNode node = null;
			string[] segments = SplitPath(path);
			for (int i = 0; i < segments.Length; i++) {
				ObjectKind kind = ObjectKind.Unknown;
				if (create) {
					if (i < segments.Length-1) {
						if (segments[i + 1].IndexOf("[", StringComparison.Ordinal) > -1) {
							kind = ObjectKind.Array;
						} else {
							kind = ObjectKind.Struct;
						}
					} else {
						kind = ObjectKind.Simple;
					}
				}
				node = ResolveSegment(document, node, segments[i], kind);
				if (node == null) break;
			}
			return node;
		}
		
		private XmpNode ResolveSegment(XmpDocument document, XmpNode parent, string segment, ObjectKind kind) {
            string[] parts = ParseIndex(segment);
            // A name that contains "/" or "#" is split at whichever of the two comes last. For
            // "a/b#Title", the URI is "a/b#" with the separator kept, and the local name is
            // "Title".
            int slashIndex = parts[0].LastIndexOf("/", StringComparison.Ordinal);
            int hashIndex = parts[0].LastIndexOf("#", StringComparison.Ordinal);
			string qualifiedName = parts[0];
			if (hashIndex > -1 || slashIndex > -1) {

                if (hashIndex < slashIndex) hashIndex = slashIndex;
				string namespaceUri = StringUtil.SubstringRange(parts[0],0,hashIndex+1);
				string localName = StringUtil.SubstringFrom(parts[0],hashIndex+1);

                string prefix = document.GetNamespaceMap().GetPrefixByUri(namespaceUri);
				// An empty prefix from a lookup counts as not found. The document's own namespace
				// map is tried first, then the known namespaces.
				if ((prefix.Length == 0)) {
					prefix = document.GetKnownNamespaces().GetPrefixByUri(namespaceUri);
					if ((prefix.Length == 0)) {
						if (kind != ObjectKind.Unknown) {
							int counter = 0;
							// This tries ns1, ns2 and so on until it finds a prefix the document
							// does not use yet. It registers that prefix and creates the node
							// directly without searching, since no existing node can carry a
							// namespace that was just added.
							do {
								counter++;
								prefix = "ns" + PdfUtil.IntToText(counter);
							} while (document.GetNamespaceMap().IndexOfPrefix(prefix) > -1);
							document.GetNamespaceMap().Add(prefix, namespaceUri);
							return CreateNode(prefix, localName, parts[1], document, parent, kind);
						} else {
							return null;
						}
					} else {
						// A known prefix is copied into the document's map only when a node may be
						// created, and never for "xml".
						if ((kind != ObjectKind.Unknown) && !StringUtil._H5A(prefix, "xml")) {
							document.GetNamespaceMap().Add(prefix, namespaceUri);
						}
					}
				}
				qualifiedName = prefix + ":" + localName;
			}

			XmpNode found = null;
			if ((parent == null)) {
				// At the top level, each description is checked, qualifiers before properties, and
				// the first match is used.
				for (int i = 0; i < document.GetDescriptions().Count; i++) {
					found = document.GetDescriptions()[i].GetQualifierList().FindNodeByName(qualifiedName);
					if (found == null) found = document.GetDescriptions()[i].GetProperties().FindNodeByName(qualifiedName);
					if (found != null) break;
				}
			} else {
				if (parent is XmpResourceNode) {
					found = ((XmpResourceNode)parent).GetNodes().FindNodeByName(qualifiedName);
				}
				if (parent is ArrayNode) {
					found = ((ArrayNode)parent).GetChildren().FindNodeByName(qualifiedName);
				}
				if (found == null) found = parent.GetProperties().FindNodeByName(qualifiedName);
			}

			//didn't find it, so create it
			if ((found == null) && (kind != ObjectKind.Unknown)) {
				string prefixPart = "";
				string namePart = qualifiedName;
			    int colonIndex = qualifiedName.IndexOf(":", StringComparison.Ordinal);
				if (colonIndex > 0) {
					prefixPart = StringUtil.SubstringRange(qualifiedName, 0, colonIndex);
					namePart = StringUtil.SubstringFrom(qualifiedName, colonIndex + 1);
				}
				return CreateNode(prefixPart, namePart, parts[1], document, parent, kind);
			}

			if ((found != null) && parts[1].Length > 0) {
				if (found is ArrayNode) {
					ArrayNode array = (ArrayNode) found;
					try {
						// int.Parse throws OverflowException on a number too large for int, and
						// that exception is not caught here. A valid position returns the existing
						// child. Any other number appends a new child at the end when creating,
						// rather than at that position.
						int position = int.Parse(parts[1]);
						if (position > -1 && position < array.GetChildren().GetCount()) {
							return array.GetChildren().GetNode(position);
						}
						if ((kind != ObjectKind.Unknown)) {
							return CreateChild(array, "", kind);
						}
						
						return null;
					} catch (FormatException) {
						// Non-numeric text inside the brackets is treated as a language only for
						// Alt arrays. It returns the child tagged with that language, or adds one
						// when creating.
						if (array.GetArrayType() == StructureKind.Alt) {
							//try to interpret second part as xml:lang
							XmpNode languageNode = FindByLang(array, parts[1]);
							if (languageNode != null)
								return languageNode;
							else if ((kind != ObjectKind.Unknown)) {
								return CreateChild(array,parts[1],kind);
							} 
							return null;
						} else {
							return null;
						}
					}
				} else {
					return null;
				}
			} else {
				return found;
			}
		}

		/// <summary>
		/// Returns the first child that has an xml:lang property whose value matches language
		/// according to StringUtil._H5A.
		/// </summary>
		private XmpNode FindByLang(ArrayNode array, string language) {
			for (int i = 0; i < array.GetChildren().GetCount(); i++) {
				for (int j = 0; j < array.GetChildren().GetNode(i).GetProperties().GetCount(); j++) {
					if ((StringUtil._H5A(array.GetChildren().GetNode(i).GetProperties().GetName(j), "xml:lang")) &&
						        (StringUtil._H5A(array.GetChildren().GetNode(i).GetProperties().GetValueAt(j), language))) {

						return array.GetChildren().GetNode(i);
					}
				}
			}
			return null;
		}

		private XmpNode CreateNode(string prefix, string localName, string index, XmpDocument document, XmpNode parent, ObjectKind kind) {
			//create new prefix if needed
			if ((prefix.Length > 0) && document.GetNamespaceMap().IndexOfPrefix(prefix) == -1) {
				int knownIndex = document.GetKnownNamespaces().IndexOfPrefix(prefix);
				if (knownIndex > -1) {
					document.GetNamespaceMap().Add(prefix, document.GetKnownNamespaces().GetEntry(knownIndex).GetUri());
				} else {
					throw new PdfException(1015, "Cannot create element with unknown prefix.");
				}
			}

			ChildNodes children = null;
			if ((parent == null)) {
				// The first description is created on demand, and the rdf namespace is registered
				// together with it. New top-level nodes always go into the first description's
				// qualifier list.
				if (document.GetDescriptions().Count == 0) {
					XmpDescription description = new XmpDescription();
					document.GetDescriptions().Add(description);
					document.GetNamespaceMap().Add("rdf", document.GetKnownNamespaces().GetUriByPrefix("rdf"));
				}
				children = document.GetDescriptions()[0].GetQualifierList();
			} else {
				if (parent is XmpResourceNode) {
					children = ((XmpResourceNode)parent).GetNodes();
				} else if (parent is ArrayNode) {
					children = ((ArrayNode)parent).GetChildren();
				} else {
					return null;
				}
			}

			// With a bracket, the kind applies to the array's children, not to the named node.
			// "[3]" makes three children and returns the last one. Because the loop is do-while,
			// "[0]" still makes one child. If CreateChild returns null for an Unknown kind, the
			// loop ends.
			if (index.Length > 0) {
				ArrayNode array = children.AddArrayNode(prefix, localName);
				try {
					int count = int.Parse(index);
					XmpNode child;
					do {
						child = CreateChild(array, "", kind);
					} while (array.GetChildren().GetCount() < count && (child != null));
					return child;
				} catch (FormatException) {
					array.SetArrayType(StructureKind.Alt);
					return CreateChild(array, index, kind);
				}
			} else {
				//create new element
				XmpNode created = null;
				switch (kind) {
					case ObjectKind.Simple:
						created = children.AddSimpleNode(prefix, localName, "");
						break;
					case ObjectKind.Struct:
						created = children.AddStructNode(prefix, localName, false);
						break;
					case ObjectKind.Array:
						created = children.AddArrayNode(prefix, localName);
						break;
				}

				return created;
			}
		}

		/// <summary>
		/// Adds an unnamed child of the requested kind, or nothing for Unknown. A non-empty
		/// language is attached to the child as an xml:lang property.
		/// </summary>
		private XmpNode CreateChild(ArrayNode array, string language, ObjectKind kind) {
			XmpNode child = null;
			switch (kind) {
				case ObjectKind.Simple:
					child = array.GetChildren().AddSimpleNode("","","");
					break;
				case ObjectKind.Struct:
					child = array.GetChildren().AddStructNode("","", false);
					break;
				case ObjectKind.Array:
					child = array.GetChildren().AddArrayNode("","");
					break;
			}
			if (child != null && language.Length>0) {
				child.GetProperties().AddSimpleNode("xml","lang",language);
			}
			return child;
		}

		/// <summary>
		/// Splits a path segment into its name and the value between brackets.
		/// </summary>
		/// <param name="segment"></param>
		/// <returns></returns>
		private string[] ParseIndex(string segment) {
			String[] parts = new String[2] { "", "" };
			int bracketIndex = segment.IndexOf("[", StringComparison.Ordinal);
			if (bracketIndex > -1) {
				parts[0] = StringUtil.SubstringRange(segment, 0, bracketIndex).Trim();
				parts[1] = StringUtil.SubstringFrom(segment, bracketIndex + 1).Trim();
				// The closing bracket is optional, so "Title[ 2" and "Title[2]" both give
				// ["Title", "2"].
				if (parts[1].EndsWith("]", StringComparison.Ordinal)) {
					parts[1] = StringUtil.SubstringRange(parts[1], 0, parts[1].Length - 1).Trim();
				}
			} else {
				// no bracket, return entire string
				parts[0] = segment.Trim();
			}
			return parts;
		}

        public string GetScaleX() {
            return this.scaleX;
        }
        
        public void SetScaleX(string value) {
            this.scaleX = value;
        }

        public string GetScaleY() {
            return this.scaleY;
        }
        
        public void SetScaleY(string value) {
            this.scaleY = value;
        }
        
        public string GetRotation() {
            return this.rotation;
        }
        
        public void SetRotation(string value) {
            this.rotation = value;
        }
        
        public string GetSkewX() {
            return this.skewX;
        }

		#endregion

	}
}
