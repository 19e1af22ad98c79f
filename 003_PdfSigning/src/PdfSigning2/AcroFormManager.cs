/*
 * Manages the interactive form fields of an opened PDF and also draws text, images and raw content
 * onto its pages. LoadSignatures reads the fields from the AcroForm's Fields array and from page
 * Annots into one flat list in which each loaded parent comes before its children. Callers then
 * work with fields by their index in that list. Adding or removing a field updates the PDF
 * structure at once, through RegisterField and UnregisterField; pending value and flag edits are
 * applied later, when OnBeforeSave calls ApplyFieldChanges. FlattenFields copies each visible
 * field's appearance into its page content and then removes every field. Export, PDF/A and
 * list-box settings held here are copied into each field as it is created or loaded, and pushed to
 * all fields when they change; the isSigned and fieldsModified flags together decide
 * IsSignatureRequired.
 */
namespace PdfSigning2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    /// <summary>
    /// All drawing goes to the handler's contentStreams list, which holds one PageContentBuilder
    /// per page in page order, so a page index from the cursor layer or a field's page index
    /// selects the builder. The radio and check box appearance streams and the check box font are
    /// built on first use and then shared by every field that needs them.
    /// </summary>
    internal class AcroFormManager : PageEditor
    {
        /// <summary>
        /// Set only when the owner implements IDocumentInfoEvents; while it is null the On*
        /// overrides at the end of the class do nothing.
        /// </summary>
        private IDocumentInfoEvents events;
        /// <summary>
        /// Becomes true when a widget is added to or removed from a Kids or Fields array, or when
        /// FlattenFields removes fields. ResetDefaults, LoadSignatures and OnBeforeSave clear it.
        /// While it is true, IsSignatureRequired returns true and OnBeforeSave marks the AcroForm
        /// for rebuild.
        /// </summary>
        private bool fieldsModified;
        /// <summary>
        /// These four references are filled lazily by their Get* methods. The stream behind each is
        /// built once, using the enforcePdfA value current at that first call, and is reused by
        /// every later field.
        /// </summary>
        private PdfReference radioOnAppearance;
        private PdfReference radioOffAppearance;
        private PdfReference checkBoxOnAppearance;
        private PdfReference checkBoxOffAppearance;
        /// <summary>
        /// Filled by GetCheckBoxFont on first use; its alias, object number and generation are what
        /// check box appearances and widgets refer to.
        /// </summary>
        private FontDictionary checkBoxFont;
        /// <summary>
        /// A direct assignment here reaches only fields created or loaded later, through
        /// CreateField and LoadField; SetOptionsFormat is the path that also updates existing
        /// fields.
        /// </summary>
        public ExportMode ExportMode;
        /// <summary>
        /// AddImage and AddRawContent reach page builders through this field, while the other
        /// methods go through GetFormHandler.
        /// </summary>
        private AcroFormHandler formHandler;
        /// <summary>
        /// Chooses how FlattenFields treats list boxes. Default clips rows drawn below the box
        /// origin, OnlyValue draws only the current value as text, and Full keeps the whole
        /// appearance.
        /// </summary>
        private ValueDisplayMode listBoxFlattenMode;

        /// <summary>
        /// A field's position in this list is the index that the Add* methods return and that
        /// GetFieldFlag, SetFieldProperty and RemoveField take; removing a field shifts every later
        /// index down by one.
        /// </summary>
        private readonly List<FormField> fields = new List<FormField>();
        /// <summary>
        /// The separator used with ExportMode.NamesAndValues; SetOptionsFormat resets it to "|"
        /// whenever the format names no separator or an empty one.
        /// </summary>
        public string Separator = "|";

        public AcroFormManager(object owner, object settings)
            : base(owner, settings)
        {
            // The handler is created around this manager and attached before ResetDefaults runs
            // and before the resource map owner is set, so both of those steps see an attached
            // document.
            formHandler = new AcroFormHandler(this);
            AttachDocument(formHandler);

            if (owner is IDocumentInfoEvents)
            {
                events = (IDocumentInfoEvents)owner;
            }

            // Set before ResetDefaults; the base reset does not touch this field.
            listBoxFlattenMode = ValueDisplayMode.Default;

            ResetDefaults();

            // Makes this manager the owner of the handler's resource map; this must come after the
            // handler is created above.
            formHandler.GetResourceMap().SetOwner(this);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so changing it directly skips RegisterField,
        /// UnregisterField and the leaf-status update.
        /// </summary>
        public List<FormField> GetFields()
        {
            return fields;
        }

        public override Coordinates GetCursor()
        {
            return Cursor;
        }

        public TextStyle GetDefaultFont()
        {
            return Content;
        }

        /// <summary>
        /// Empties the field list and clears fieldsModified, but leaves any PDF objects already
        /// written untouched. After the base reset it turns enforcePdfA on, so fields created later
        /// start in PDF/A mode.
        /// </summary>
        protected internal override void ResetDefaults()
        {
            base.ResetDefaults();

            if (fields != null)
            {
                fields.Clear();
                fieldsModified = false;
            }

            enforcePdfA = true;
        }

        protected internal override string ProcessOption(SettingsReader option)
        {
            // A get returns the format text at once. A set falls through to the final return of ""
            // at the end of the method.
            if (option.Matches("OptionsFormat"))
            {
                if (option.IsGet())
                {
                    return GetOptionsFormat();
                }
                else
                {
                    SetOptionsFormat(option.GetValue());
                }
            }
            else if (option.Matches("ListboxFlatten"))
            {
                if (option.IsGet())
                {
                    return GetListBoxFlatten();
                }
                else
                {
                    SetListBoxFlatten(option.GetValue());
                }
            }
            else if (option.Matches("EnforcePDFA"))
            {
                // The previous value is saved before the base call applies the option. The new
                // value is copied to all fields only when the option was set and its value
                // changed, so reads and no-op sets leave the fields alone.
                bool previous = enforcePdfA;
                string result = base.ProcessOption(option);

                if (!option.IsGet() && previous != enforcePdfA)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        fields[i].EnforcePdfA = enforcePdfA;
                    }
                }

                return result;
            }
            else if (option.Matches("PDFALevel"))
            {
                // The manager's pdfALevel goes into each field's FontIndex. CreateField and
                // LoadField use the same mapping, so existing, created and loaded fields stay in
                // agreement.
                int previous = pdfALevel;
                string result = base.ProcessOption(option);

                if (!option.IsGet() && previous != pdfALevel)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        fields[i].FontIndex = pdfALevel;
                    }
                }

                return result;
            }
            else if (option.Matches("PDFAPolicy"))
            {
                // The manager's pdfAPolicy goes into each field's PdfALevel, the same mapping used
                // by CreateField and LoadField.
                int previous = pdfAPolicy;
                string result = base.ProcessOption(option);

                if (!option.IsGet() && previous != pdfAPolicy)
                {
                    for (int i = 0; i < fields.Count; i++)
                    {
                        fields[i].PdfALevel = pdfAPolicy;
                    }
                }

                return result;
            }
            else if (option.Matches("AFRelationship"))
            {
                // This name is rejected here with error 202 for both get and set, and never
                // reaches the base class.
                throw new EngineException(202, "Unknown config property name \"" + option.GetName() + "\".");
            }
            else
            {
                return base.ProcessOption(option);
            }

            // Reached only after a set of OptionsFormat or ListboxFlatten; every other branch
            // returns or throws earlier.
            return "";
        }

        /// <summary>
        /// The field is unregistered from the PDF before it leaves the list, so if UnregisterField
        /// throws for a non-terminal field, the list is left unchanged. Leaf statuses are then
        /// recomputed, because a parent whose last child was removed becomes a leaf.
        /// </summary>
        private void RemoveFieldAt(int index)
        {
            UnregisterField(fields[index]);
            fields.RemoveAt(index);
            UpdateLeafStatuses();
        }

        /// <summary>
        /// Looks up one named flag case-insensitively and returns "True" or "False". "Flags" and
        /// "AnnotationFlags" return the whole integer as text, an unknown name returns "", and an
        /// index outside 0..Count-1 throws error 1203.
        /// </summary>
        public string GetFieldFlag(int index, string name)
        {
            if (index >= 0 && index < fields.Count)
            {
                FormField field = fields[index];

                if (StringHelper.EqualsIgnoreCase(name, "ReadOnly"))
                {
                    // The flag counts as set only when every bit of its mask is present. For
                    // example, with flags 6 and a mask of 2, 6 & 2 gives 2, which equals the mask,
                    // so the result is "True".
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly)) != PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "Required"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.Required)) != PdfHelper.EnumToFlagBit(FormFieldFlags.Required))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "NoExport"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport)) != PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "Password"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.Password)) != PdfHelper.EnumToFlagBit(FormFieldFlags.Password))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "MultiLine"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine)) != PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "MultiSelect"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect)) != PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "UnisonSelect"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect)) != PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "IncludeEdit"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit)) != PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "Sort"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.Sort)) != PdfHelper.EnumToFlagBit(FormFieldFlags.Sort))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "NoToggleToOff"))
                {
                    if ((field.GetFieldFlags() & PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff)) != PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                // Returns the raw field flag integer, not a single bit.
                if (StringHelper.EqualsIgnoreCase(name, "Flags"))
                {
                    return PdfHelper.IntToString(field.GetFieldFlags());
                }

                // The Annotation* names test the widget's annotation flags from
                // GetAnnotationFlags, which are separate from the field flags above.
                if (StringHelper.EqualsIgnoreCase(name, "AnnotationInvisible"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible)) != PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationHidden"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden)) != PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationPrint"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.Print)) != PdfHelper.EnumToFlagBit(AnnotationFlags.Print))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoZoom"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.NoZoom)) != PdfHelper.EnumToFlagBit(AnnotationFlags.NoZoom))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoRotate"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.NoRotate)) != PdfHelper.EnumToFlagBit(AnnotationFlags.NoRotate))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoView"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.NoView)) != PdfHelper.EnumToFlagBit(AnnotationFlags.NoView))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationReadOnly"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.ReadOnly)) != PdfHelper.EnumToFlagBit(AnnotationFlags.ReadOnly))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationLocked"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.Locked)) != PdfHelper.EnumToFlagBit(AnnotationFlags.Locked))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationToggleNoView"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.ToggleNoView)) != PdfHelper.EnumToFlagBit(AnnotationFlags.ToggleNoView))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationLockedContents"))
                {
                    if ((field.GetAnnotationFlags() & PdfHelper.EnumToFlagBit(AnnotationFlags.LockedContents)) != PdfHelper.EnumToFlagBit(AnnotationFlags.LockedContents))
                    {
                        return "False";
                    }
                    else
                    {
                        return "True";
                    }
                }

                if (StringHelper.EqualsIgnoreCase(name, "AnnotationFlags"))
                {
                    return PdfHelper.IntToString(field.GetAnnotationFlags());
                }

                // An index in range with an unrecognised name yields an empty string, not an
                // error.
                return "";
            }
            else
            {
                throw new EngineException(1203, "Field index is out of bounds.");
            }
        }

        /// <summary>
        /// Sets one named flag on the field at the given index; the name rules match GetFieldFlag.
        /// Unknown names are ignored without error, and an index out of range throws error 1203.
        /// </summary>
        public void SetFieldProperty(int index, string name, string value)
        {
            if (index >= 0 && index < fields.Count)
            {
                FormField field = fields[index];

                if (StringHelper.EqualsIgnoreCase(name, "ReadOnly") || StringHelper.EqualsIgnoreCase(name, "Required") || StringHelper.EqualsIgnoreCase(name, "NoExport") || StringHelper.EqualsIgnoreCase(name, "Password") || StringHelper.EqualsIgnoreCase(name, "MultiLine") ||
                    StringHelper.EqualsIgnoreCase(name, "MultiSelect") || StringHelper.EqualsIgnoreCase(name, "UnisonSelect") || StringHelper.EqualsIgnoreCase(name, "IncludeEdit") || StringHelper.EqualsIgnoreCase(name, "Sort") || StringHelper.EqualsIgnoreCase(name, "NoToggleToOff"))
                {
                    // Reads the flags, changes one bit and writes them back once, so every other
                    // bit keeps its value.
                    int flags = field.GetFieldFlags();
                    // Only "Yes", "true", "On" and "1" (in any case) set the bit; any other value,
                    // including an empty string, clears it.
                    bool enabled = StringHelper.EqualsIgnoreCase(value, "Yes") || StringHelper.EqualsIgnoreCase(value, "true") || StringHelper.EqualsIgnoreCase(value, "On") || StringHelper.EqualsIgnoreCase(value, "1");

                    if (StringHelper.EqualsIgnoreCase(name, "ReadOnly"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.ReadOnly);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "Required"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Required);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.Required);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "NoExport"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.NoExport);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "Password"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Password);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.Password);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "MultiLine"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.MultiLine);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "MultiSelect"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.MultiSelect);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "UnisonSelect"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.UnisonSelect);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "IncludeEdit"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.IncludeEdit);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "Sort"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.Sort);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.Sort);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "NoToggleToOff"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(FormFieldFlags.NoToggleToOff);
                        }
                    }

                    // One write covers whichever single bit the branch above changed.
                    field.SetFieldFlags(flags);
                }
                else if (StringHelper.EqualsIgnoreCase(name, "Flags"))
                {
                    // Replaces all field flags with the parsed integer. int.Parse throws a
                    // FormatException on non-numeric text.
                    field.SetFieldFlags(int.Parse(value));
                }
                else if (StringHelper.EqualsIgnoreCase(name, "AnnotationInvisible") || StringHelper.EqualsIgnoreCase(name, "AnnotationHidden") || StringHelper.EqualsIgnoreCase(name, "AnnotationPrint") || StringHelper.EqualsIgnoreCase(name, "AnnotationNoZoom") ||
                    StringHelper.EqualsIgnoreCase(name, "AnnotationNoRotate") || StringHelper.EqualsIgnoreCase(name, "AnnotationNoView") || StringHelper.EqualsIgnoreCase(name, "AnnotationReadOnly") || StringHelper.EqualsIgnoreCase(name, "AnnotationLocked") ||
                    StringHelper.EqualsIgnoreCase(name, "AnnotationToggleNoView") || StringHelper.EqualsIgnoreCase(name, "AnnotationLockedContents"))
                {
                    // Works like the field flag branch, but reads and writes the annotation flags.
                    int flags = field.GetAnnotationFlags();
                    bool enabled = StringHelper.EqualsIgnoreCase(value, "Yes") || StringHelper.EqualsIgnoreCase(value, "true") || StringHelper.EqualsIgnoreCase(value, "On") || StringHelper.EqualsIgnoreCase(value, "1");

                    if (StringHelper.EqualsIgnoreCase(name, "AnnotationInvisible"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Invisible);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationHidden"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Hidden);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationPrint"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.Print);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Print);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoZoom"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.NoZoom);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.NoZoom);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoRotate"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.NoRotate);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.NoRotate);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationNoView"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.NoView);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.NoView);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationReadOnly"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.ReadOnly);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.ReadOnly);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationLocked"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.Locked);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.Locked);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationToggleNoView"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.ToggleNoView);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.ToggleNoView);
                        }
                    }
                    else if (StringHelper.EqualsIgnoreCase(name, "AnnotationLockedContents"))
                    {
                        if (enabled)
                        {
                            flags |= PdfHelper.EnumToFlagBit(AnnotationFlags.LockedContents);
                        }
                        else
                        {
                            flags &= ~PdfHelper.EnumToFlagBit(AnnotationFlags.LockedContents);
                        }
                    }

                    field.SetAnnotationFlags(flags);
                }
                else if (StringHelper.EqualsIgnoreCase(name, "AnnotationFlags"))
                {
                    // Replaces all annotation flags with the parsed integer; non-numeric text
                    // throws just as it does for "Flags".
                    field.SetAnnotationFlags(int.Parse(value));
                }

                // Names that match no branch reach this return without changing anything.
                return;
            }

            throw new EngineException(1203, "Field index is out of bounds.");
        }

        /// <summary>
        /// Removes the field at the given index from the PDF and the list, and sets isSigned, which
        /// makes IsSignatureRequired report true.
        /// </summary>
        public void RemoveField(int index)
        {
            if (index >= 0 && index < fields.Count)
            {
                RemoveFieldAt(index);
                isSigned = true;

                return;
            }

            throw new EngineException(1203, "Field index is out of bounds.");
        }

        /// <summary>
        /// Removes every field whose GetOnValue equals the name exactly, with a case-sensitive
        /// match.
        /// </summary>
        public void RemoveFieldsNamed(string name)
        {
            int i = 0;

            while (i < fields.Count)
            {
                if (fields[i].GetOnValue().Equals(name))
                {
                    // i is not advanced after a removal, because the next field shifts into slot
                    // i. For example, with matches at 2 and 3, the removal at 2 brings the old
                    // index 3 into slot 2, and the loop tests that slot again.
                    RemoveFieldAt(i);
                    isSigned = true;
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// Returns the index of the first field whose GetOnValue matches exactly, or -1 if none
        /// does. Unlike the radio group lookup in AddRadioButton, this match is case-sensitive.
        /// </summary>
        public int IndexOfField(string name)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].GetOnValue().Equals(name))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Draws text at the cursor on the page named by the cursor layer, in the Content style.
        /// </summary>
        public void WriteText(string text)
        {
            int page = Cursor.GetLayer();
            string x = Cursor.GetXText();
            string y = Cursor.GetYText();

            // The page index is checked against document.GetAttachmentCount() before the
            // contentStreams list is indexed.
            if (page < 0 || page >= document.GetAttachmentCount())
            {
                throw new EngineException(1203, "Page index is out of bounds.");
            }

            // The cursor's X and Y are passed as their text forms, together with the current PDF/A
            // setting.
            GetFormHandler().contentStreams[page].AddTextRun(text, x, y, Content, enforcePdfA);

            // Under PDF/A, an output intent is added whenever the page builder reports no CMYK
            // color space.
            if (enforcePdfA && !GetFormHandler().contentStreams[page].HasCmykColorSpace())
            {
                AddOutputIntent("GTS_PDFA1", document);
            }

            // Unless KeepPosition is set, the cursor moves right by the measured text width plus
            // RightPadding. For example, X 72, width 40 and padding 5 give X 117.
            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + FormField.MeasureTextWidth(text, Content) + RightPadding);
            }

            // Sets isSigned so that IsSignatureRequired reports true after page content changes.
            isSigned = true;
        }

        /// <summary>
        /// Every new field takes the manager's current export mode, separator and PDF/A settings,
        /// so later setting changes reach it through the propagation loops in ProcessOption and
        /// SetOptionsFormat.
        /// </summary>
        private FormField CreateField(FormFieldKind kind, string name, string parentName, int page)
        {
            return new FormField(PdfHelper.EnumToInt(kind), name, parentName, page)
            {
                ExportMode = ExportMode,
                ExportSeparator = Separator,
                EnforcePdfA = enforcePdfA,
                FontIndex = pdfALevel,
                PdfALevel = pdfAPolicy
            };
        }

        /// <summary>
        /// The field is registered before it joins the list. RegisterField's unique-name loop
        /// searches the list, and at that point it cannot find the new field itself. A parent field
        /// is also resolved by name at this step.
        /// </summary>
        private void AddField(FormField field)
        {
            RegisterField(field);
            fields.Add(field);
            UpdateLeafStatuses();
        }

        /// <summary>
        /// Creates a text field at the cursor on the cursor's page, sized from the default width
        /// and height for text fields in the Content style, and returns its index.
        /// </summary>
        public int AddTextField(string name, string value, bool password)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.Text, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.Text, Content));
            FormField field = CreateField(FormFieldKind.Text, name, "", page);

            // The value becomes both the current and the default value, so the field starts out
            // unchanged.
            field.SetCurrentValue(value);
            field.SetDefaultValue(value);
            field.SetLeft(left);
            field.SetBottom(bottom);
            field.SetWidth(width);
            field.SetHeight(height);

            // For a password field, the flags are set to the Password bit alone, replacing any
            // flags the field had.
            if (password)
            {
                field.SetFieldFlags(PdfHelper.EnumToFlagBit(FormFieldFlags.Password));
            }

            AddField(field);

            if (!KeepPosition)
            {
                // The width was formatted to text above and is parsed back here, with 0 as the
                // default argument. For example, X 72, width "100" and RightPadding 5 move the
                // cursor to 177.
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            // AddField appends, so the new field is always the last entry.
            return fields.Count - 1;
        }

        /// <summary>
        /// Creates a list box at the cursor; the options string is passed to the field unchanged,
        /// and the value becomes both current and default.
        /// </summary>
        public int AddListBox(string name, string options, string value)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.ListBox, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.ListBox, Content));
            FormField field = CreateField(FormFieldKind.ListBox, name, "", page);

            field.SetOptions(options);
            field.SetCurrentValue(value);
            field.SetDefaultValue(value);
            field.SetLeft(left);
            field.SetBottom(bottom);
            field.SetWidth(width);
            field.SetHeight(height);
            AddField(field);

            // Under PDF/A, a list box always adds an output intent; combo boxes below do not.
            if (enforcePdfA)
            {
                AddOutputIntent("GTS_PDFA1", document);
            }

            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            return fields.Count - 1;
        }

        /// <summary>
        /// Creates a combo box at the cursor; it is built like AddListBox, but adds no output
        /// intent.
        /// </summary>
        public int AddComboBox(string name, string options, string value)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.ComboBox, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.ComboBox, Content));
            FormField field = CreateField(FormFieldKind.ComboBox, name, "", page);

            field.SetOptions(options);
            field.SetCurrentValue(value);
            field.SetDefaultValue(value);
            field.SetLeft(left);
            field.SetBottom(bottom);
            field.SetWidth(width);
            field.SetHeight(height);
            AddField(field);

            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            return fields.Count - 1;
        }

        /// <summary>
        /// Creates a push button at the cursor. It has a caption but no value, and the cursor then
        /// advances by the button width.
        /// </summary>
        public int AddPushButton(string name, string caption)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.PushButton, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.PushButton, Content));
            FormField field = CreateField(FormFieldKind.PushButton, name, "", page);

            field.SetButtonCaption(caption);
            field.SetLeft(left);
            field.SetBottom(bottom);
            field.SetWidth(width);
            field.SetHeight(height);
            AddField(field);

            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            return fields.Count - 1;
        }

        /// <summary>
        /// Creates a check box. Its current and default values are the strings "true" or "false",
        /// and the widget gets the shared check box appearances and font through RegisterField.
        /// </summary>
        public int AddCheckBox(string name, bool isChecked)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.CheckBox, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.CheckBox, Content));
            FormField field = CreateField(FormFieldKind.CheckBox, name, "", page);

            if (isChecked)
            {
                field.SetCurrentValue("true");
                field.SetDefaultValue("true");
            }
            else
            {
                field.SetCurrentValue("false");
                field.SetDefaultValue("false");
            }

            field.SetLeft(left);
            field.SetBottom(bottom);
            field.SetWidth(width);
            field.SetHeight(height);
            AddField(field);

            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            return fields.Count - 1;
        }

        /// <summary>
        /// Adds one radio button under the radio group named groupName and returns the button's
        /// index. The group is created with no page when it does not exist yet.
        /// </summary>
        public int AddRadioButton(string groupName, string value, bool selected)
        {
            int page = Cursor.GetLayer();
            string left = Cursor.GetXText();
            string bottom = Cursor.GetYText();
            string width = PdfHelper.FormatNumber(FormField.GetDefaultWidth(FormFieldKind.RadioButton, Content));
            string height = PdfHelper.FormatNumber(FormField.GetDefaultHeight(FormFieldKind.RadioButton, Content));
            int groupIndex = -1;

            // The group is found by a case-insensitive match of its GetOnValue against groupName;
            // the first match wins.
            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioGroup) && StringHelper.EqualsIgnoreCase(fields[i].GetOnValue(), groupName))
                {
                    groupIndex = i;
                    break;
                }
            }

            FormField group = null;

            // A new group gets page -1 and is added before the button, so its index is lower than
            // the button's.
            if (groupIndex == -1)
            {
                group = CreateField(FormFieldKind.RadioGroup, groupName, "", -1);
                AddField(group);
            }
            else
            {
                group = fields[groupIndex];
            }

            // This handles an existing group whose first button shares the group's own dictionary
            // as its widget. LoadChildFields produces that shape for a group without Kids. Here
            // the widget part is split out into its own dictionary, so that the group can hold
            // several kids.
            if (groupIndex != -1 && groupIndex + 1 < fields.Count && fields[groupIndex + 1].GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioButton) && fields[groupIndex + 1].GetWidget() == group.GetWidget())
            {
                FormField firstButton = fields[groupIndex + 1];

                // Pending changes of the button and the group are applied first, so the keys moved
                // below carry their latest values.
                if (firstButton.HasChanges())
                {
                    firstButton.ApplyChanges(GetFormHandler(), false);
                }

                if (group.HasChanges())
                {
                    group.ApplyChanges(GetFormHandler(), false);
                }

                // The new widget dictionary points back to the group through Parent, so the group
                // becomes a true parent field.
                PdfDictionary widget = PdfDictionary.Create(document.Document);

                widget.SetName("Type", "Annot", true);
                widget.SetName("Subtype", "Widget", true);
                widget.SetReference("Parent", group.GetWidget(), true);

                // The loop runs backwards so that RemoveAt(i) only shifts entries that were
                // already visited.
                for (int i = group.GetWidgetDictionary().GetCount() - 1; i >= 0; i--)
                {
                    string key = group.GetWidgetDictionary().GetKeyAt(i);

                    // Only the annotation-level keys listed here move to the new widget;
                    // field-level keys stay on the group.
                    if (StringHelper.EqualsIgnoreCase(key, "Rect") || StringHelper.EqualsIgnoreCase(key, "Contents") || StringHelper.EqualsIgnoreCase(key, "P") || StringHelper.EqualsIgnoreCase(key, "NM") || StringHelper.EqualsIgnoreCase(key, "M") || StringHelper.EqualsIgnoreCase(key, "F") ||
                        StringHelper.EqualsIgnoreCase(key, "AP") || StringHelper.EqualsIgnoreCase(key, "AS") || StringHelper.EqualsIgnoreCase(key, "Border") || StringHelper.EqualsIgnoreCase(key, "C") || StringHelper.EqualsIgnoreCase(key, "StructParent") || StringHelper.EqualsIgnoreCase(key, "OC") ||
                        StringHelper.EqualsIgnoreCase(key, "H") || StringHelper.EqualsIgnoreCase(key, "MK") || StringHelper.EqualsIgnoreCase(key, "A") || StringHelper.EqualsIgnoreCase(key, "AA") || StringHelper.EqualsIgnoreCase(key, "BS"))
                    {
                        widget.AddEntry(key, group.GetWidgetDictionary().GetObjectAt(i));
                        group.GetWidgetDictionary().RemoveAt(i);
                    }
                }

                // The new widget is written as an indirect object, and the first button is
                // re-attached to that reference.
                widget.SetAutoRebuild(true);

                PdfReference widgetReference = PdfReference.Create(document.Document);

                PdfHelper.WriteElementReference(document, widget, widgetReference);

                firstButton.Attach(widgetReference);

                // A Kids array is created when the group has none, and the new widget reference is
                // appended to it.
                PdfArray kids = group.GetWidgetDictionary().GetArray("Kids", false);

                if (kids == null)
                {
                    kids = PdfArray.Create(group.GetWidgetDictionary().GetDocument());
                    group.GetWidgetDictionary().AddEntry("Kids", kids);
                }

                kids.Add(widgetReference);
                kids.SetFormatted(true);

                // On the group's page, the group dictionary is taken out of Annots and replaced by
                // the new widget reference, so the page lists the widget and not the parent field.
                int groupPage = group.GetPageIndex();

                if (groupPage >= 0 && groupPage < GetFormHandler().contentStreams.Count)
                {
                    PdfArray annots = GetFormHandler().contentStreams[groupPage].GetPageDictionary().GetArray("Annots", false);

                    for (int i = 0; i < annots.GetCount(); i++)
                    {
                        if (annots.GetResolved(i, true) == group.GetWidgetDictionary())
                        {
                            annots.RemoveAt(i);
                            break;
                        }
                    }

                    annots.Add(widgetReference);
                    annots.SetFormatted(true);
                }
            }

            // Only a selected button changes the group; its value becomes both the group's current
            // and default value.
            if (selected && group != null)
            {
                group.SetCurrentValue(value);
                group.SetDefaultValue(value);
            }

            // The button's value serves as its name and groupName as its parent name;
            // RegisterField uses that parent name to attach the button to the group.
            FormField button = CreateField(FormFieldKind.RadioButton, value, groupName, page);

            button.SetLeft(left);
            button.SetBottom(bottom);
            button.SetWidth(width);
            button.SetHeight(height);
            AddField(button);

            if (!KeepPosition)
            {
                Cursor.SetX(Cursor.GetX() + PdfHelper.ParseDoubleOrDefault(width, 0) + RightPadding);
            }

            return fields.Count - 1;
        }

        /// <summary>
        /// Draws an image inside a q/Q pair at the cursor on the cursor layer's page, and sets
        /// isSigned.
        /// </summary>
        public void AddImage(string imageType, byte[] data, int width, int height, string scaleX, string scaleY)
        {
            PageContentBuilder builder = formHandler.contentStreams[Cursor.GetLayer()];

            builder.AddText("q");

            // The pixel size is multiplied by the scale factors, with 1 passed as the default. The
            // image is placed below the cursor, so its top edge sits at the cursor Y. For example,
            // with a height of 100, scale "2" and cursor Y 700, the image spans 500 to 700.
            double scaledWidth = width * PdfHelper.ParseDoubleOrDefault(scaleX, 1);
            double scaledHeight = height * PdfHelper.ParseDoubleOrDefault(scaleY, 1);
            double x = Cursor.GetX();
            double y = Cursor.GetY() - scaledHeight;
            double[] matrix = { scaledWidth, 0, 0, scaledHeight, x, y };

            builder.AddConcatMatrix(matrix);

            PdfImage image = builder.AddXObject("", null);

            image.Width = width;
            image.Height = height;

            // The type string is lowercased with the invariant culture, so the substring tests
            // below ignore case.
            imageType = imageType.ToLower(CultureInfo.InvariantCulture);

            // "jpeg2000" is tested before "custom"; every other type, including an empty one, is
            // treated as JPEG.
            if (imageType.IndexOf("jpeg2000", StringComparison.Ordinal) >= 0)
            {
                image.SetImageType(PdfImageType.pitJPEG2000);
            }
            else if (imageType.IndexOf("custom", StringComparison.Ordinal) >= 0)
            {
                image.SetImageType(PdfImageType.pitCustom);
            }
            else
            {
                image.SetImageType(PdfImageType.pitJPEG);
            }

            // Bits per component is always 8, whatever the type.
            image.BitsPerComponent = 8;

            // "gray" wins over "cmyk" when both appear; anything else is RGB.
            if (imageType.IndexOf("gray", StringComparison.Ordinal) >= 0)
            {
                image.SetColorSpace("Gray");
            }
            else if (imageType.IndexOf("cmyk", StringComparison.Ordinal) >= 0)
            {
                image.SetColorSpace("CMYK");
            }
            else
            {
                image.SetColorSpace("RGB");
            }

            // The image bytes are written as given; no decoding or checking happens here.
            image.ImageData.Write(data);

            // The invocation is given the image and added before Q closes the graphics state.
            builder.AddXObjectInvoke("").SetImage(image);
            builder.AddText("Q");

            isSigned = true;
        }

        /// <summary>
        /// Appends caller-supplied content-stream text to the current page, scaled and moved to the
        /// cursor inside a q/Q pair. Unlike AddImage, nothing is subtracted from the cursor Y.
        /// </summary>
        public void AddRawContent(string name, byte[] content, string scaleX, string scaleY)
        {
            PageContentBuilder builder = formHandler.contentStreams[Cursor.GetLayer()];
            builder.AddText("q");
            double[] matrix = { PdfHelper.ParseDoubleOrDefault(scaleX, 1), 0, 0, PdfHelper.ParseDoubleOrDefault(scaleY, 1), Cursor.GetX(), Cursor.GetY() };

            builder.AddConcatMatrix(matrix);
            builder.AddText(ContentStreamUtil.BytesToString(content));
            builder.AddText("Q");

            // Under PDF/A, an output intent is added when the content uses a color operator.
            if (enforcePdfA && HasColorOperator(content))
            {
                AddOutputIntent("GTS_PDFA1", document);
            }

            isSigned = true;
        }

        /// <summary>
        /// Makes the fonts used by flattened appearance content available on the target page. For
        /// each set-font operator, the font of that name is taken from the appearance stream's
        /// resources. If the page already holds the same font dictionary under another name, the
        /// operator is renamed to it. If the page uses the name for a different font, a fresh name
        /// is made, added and used; otherwise the font is added under its own name.
        /// </summary>
        private void MergeFontResources(ContentContainer2 container, PdfDictionary streamDictionary, int page)
        {
            List<SetFontOperator> fontOperators = new List<SetFontOperator>();

            container.CollectOperators(fontOperators);

            foreach (SetFontOperator fontOperator in fontOperators)
            {
                // The lookup is skipped when the stream has no Resources or no Font dictionary, or
                // when the name is missing from it, so that operator keeps its name.
                PdfDictionary resources = streamDictionary.GetDictionary("Resources", false);

                if (resources != null)
                {
                    PdfDictionary fonts = resources.GetDictionary("Font", false);

                    if (fonts != null)
                    {
                        PdfDictionary font = fonts.GetDictionary(fontOperator.GetFontName(), false);

                        if (font != null)
                        {
                            string existingName = GetFormHandler().contentStreams[page].GetFontName(font);

                            // An empty name from GetFontName means the page does not hold this
                            // font dictionary yet.
                            if (existingName.Length > 0)
                            {
                                if (!existingName.Equals(fontOperator.GetFontName()))
                                {
                                    fontOperator.SetFontName(existingName);
                                }
                            }
                            else if (GetFormHandler().contentStreams[page].FindFont(fontOperator.GetFontName()) != null)
                            {
                                string newName;

                                // A random id is appended until the page has no font with that
                                // name, so an existing page font is never overwritten.
                                do
                                {
                                    newName = fontOperator.GetFontName() + PdfHelper.GenerateRandomId();
                                } while (GetFormHandler().contentStreams[page].FindFont(newName) != null);

                                GetFormHandler().contentStreams[page].AddFont(newName, font);
                                fontOperator.SetFontName(newName);
                            }
                            else
                            {
                                GetFormHandler().contentStreams[page].AddFont(fontOperator.GetFontName(), font);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does the same work as MergeFontResources for XObjects, but on the raw content text
        /// before it is parsed. Each renaming is a plain text replacement of "/Name Do", and the
        /// content is returned with those replacements made.
        /// </summary>
        private string MergeXObjectResources(string content, PdfDictionary streamDictionary, int page)
        {
            string result = content;
            PdfDictionary resources = streamDictionary.GetDictionary("Resources", false);

            if (resources != null)
            {
                PdfDictionary xObjects = resources.GetDictionary("XObject", false);

                if (xObjects != null)
                {
                    for (int i = 0; i < xObjects.GetCount(); i++)
                    {
                        // Only values that pass the type check are cast to PdfStream and merged;
                        // all other XObject entries are skipped.
                        PdfObject value = xObjects.ResolveObjectAt(i, true);

                        if (PdfObject.IsType(value, 13))
                        {
                            PdfStream stream = (PdfStream)value;
                            string existingName = GetFormHandler().contentStreams[page].GetXObjectName(stream);

                            if (existingName.Length > 0)
                            {
                                if (!existingName.Equals(xObjects.GetKeyAt(i)))
                                {
                                    // Only the exact pattern "/Name Do", with a single space, is
                                    // rewritten.
                                    result = result.Replace("/" + xObjects.GetKeyAt(i) + " Do", "/" + existingName + " Do");
                                }
                            }
                            else if (GetFormHandler().contentStreams[page].FindXObject(xObjects.GetKeyAt(i)) != null)
                            {
                                string newName;

                                do
                                {
                                    newName = xObjects.GetKeyAt(i) + PdfHelper.GenerateRandomId();
                                } while (GetFormHandler().contentStreams[page].FindXObject(newName) != null);

                                GetFormHandler().contentStreams[page].AddXObject(newName, stream);
                                result = result.Replace("/" + xObjects.GetKeyAt(i) + " Do", "/" + newName + " Do");
                            }
                            else
                            {
                                GetFormHandler().contentStreams[page].AddXObject(xObjects.GetKeyAt(i), stream);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Draws text for a field at x and y on the field's page and on each of its duplicate
        /// pages. The field's default appearance style is used, or Content when the field has none.
        /// </summary>
        public void WriteFieldText(FormField field, string text, double x, double y)
        {
            TextStyle style = field.ReadDefaultAppearance(GetFormHandler());

            if (style == null)
            {
                style = Content;
            }

            // Q is the field's alignment. 0, or a missing entry, keeps x; 1 centres the text and 2
            // right-aligns it.
            int alignment = field.GetWidgetDictionary().GetInteger("Q", 0, false);

            if (alignment > 0)
            {
                double fieldWidth = 0;

                try
                {
                    // If the width does not parse, the field width stays 0, so centred text moves
                    // left by half its width.
                    fieldWidth = double.Parse(field.GetWidth(), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }

                // The offset is measured from the text being drawn, value or button caption.
                double textWidth = FormField.MeasureTextWidth(text, style);

                if (alignment == 1)
                {
                    // For example, with width 100, text width 40 and x 50, centring gives x 80 and
                    // right alignment gives x 110.
                    x += (fieldWidth - textWidth) / 2;
                }
                else if (alignment == 2)
                {
                    x = x + fieldWidth - textWidth;
                }
            }

            GetFormHandler().contentStreams[field.GetPageIndex()].AddTextRun(text, PdfHelper.FormatNumber(x), PdfHelper.FormatNumber(y), style, enforcePdfA);

            // Duplicate pages get the same coordinates as the main page.
            for (int i = 0; i < field.DuplicatePageIndices.Count; i++)
            {
                int duplicatePage = field.DuplicatePageIndices[i];

                GetFormHandler().contentStreams[duplicatePage].AddTextRun(text, PdfHelper.FormatNumber(x), PdfHelper.FormatNumber(y), style, enforcePdfA);
            }

            // Only the main page's builder is checked for a CMYK color space when the output
            // intent is decided.
            if (enforcePdfA && !GetFormHandler().contentStreams[field.GetPageIndex()].HasCmykColorSpace())
            {
                AddOutputIntent("GTS_PDFA1", document);
            }
        }

        /// <summary>
        /// Copies one appearance stream into a page's content at x and y. It returns false when it
        /// drew the value or caption as plain text instead, because WriteFieldText has then already
        /// covered the duplicate pages.
        /// </summary>
        private bool FlattenAppearance(PdfStream appearance, FormField field, int page, double x, double y)
        {
            string content = StringHelper.FromBytes(appearance.GetDecodedData());

            // XObject names are fixed in the text before parsing; font names are fixed after
            // parsing, on the parsed operators.
            content = MergeXObjectResources(content, appearance.GetDictionary(), page);

            ContentContainer2 container = new ContentContainer2();

            ContentStreamUtil.ParseContentStream(content, null, container, GetFormHandler().contentStreams[page], GetFormHandler());

            // A text or combo field that has a value, but whose appearance contains no text
            // object, gets its value drawn directly instead.
            if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.Text) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.ComboBox))
            {
                if (field.GetCurrentValue().Length > 0)
                {
                    List<TextObject> textObjects = new List<TextObject>();

                    container.CollectTextObjects(textObjects);

                    if (textObjects.Count == 0)
                    {
                        WriteFieldText(field, field.GetCurrentValue(), x, y);
                        return false;
                    }
                }
            }

            // A push button whose appearance has no text object gets its caption drawn directly,
            // in the same way.
            if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.PushButton) && field.GetButtonCaption().Length > 0)
            {
                List<TextObject> textObjects = new List<TextObject>();

                container.CollectTextObjects(textObjects);

                if (textObjects.Count == 0)
                {
                    WriteFieldText(field, field.GetButtonCaption(), x, y);
                    return false;
                }
            }

            // In Default mode, list box rows placed below the box origin are removed. A rectangle
            // is dropped when its Y is negative, and a text object is dropped when the Y operand
            // of its first Td is negative. This clips the hidden rows out of the flattened result.
            if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.ListBox))
            {
                if (listBoxFlattenMode == ValueDisplayMode.Default)
                {
                    List<RectangleOperator> rectangles = new List<RectangleOperator>();

                    container.CollectPositionedItems(rectangles);

                    for (int i = 0; i < rectangles.Count; i++)
                    {
                        if (rectangles[i].GetY() < 0)
                        {
                            container.RemovePositionedItem(rectangles[i]);
                        }
                    }

                    List<TextObject> textObjects = new List<TextObject>();

                    container.CollectTextObjects(textObjects);

                    for (int i = 0; i < textObjects.Count; i++)
                    {
                        List<ContentOperator> moves = new List<ContentOperator>();

                        textObjects[i].CollectOperators("Td", moves);

                        if (moves.Count > 0 && double.Parse(moves[0].GetOperands()[1]) < 0)
                        {
                            container.RemoveTextObject(textObjects[i]);
                        }
                    }
                }
            }

            // The first four matrix entries rotate the content by the field's rotation, and x or y
            // is then shifted so the rotated content lands back on the field. Any rotation other
            // than 90, 180 or 270 uses the identity matrix.
            double[] matrix = new double[6];

            // This matrix maps (u, v) to (-v, u), so the content extends to the left of the
            // anchor. Adding the width moves it back. For example, with left 100 and width 20, x
            // becomes 120, and content from v 0 to 20 lands between 120 and 100.
            if (field.GetRotation() == 90)
            {
                matrix[0] = 0;
                matrix[1] = 1;
                matrix[2] = -1;
                matrix[3] = 0;

                try
                {
                    x += double.Parse(field.GetWidth(), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            else if (field.GetRotation() == 180)
            {
                // For 180 degrees the content would extend below and left of the anchor, so x and
                // y are shifted by the field width and height.
                matrix[0] = -1;
                matrix[1] = 0;
                matrix[2] = 0;
                matrix[3] = -1;

                try
                {
                    x += double.Parse(field.GetWidth(), CultureInfo.InvariantCulture);
                    y += double.Parse(field.GetHeight(), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            else if (field.GetRotation() == 270)
            {
                // This matrix maps (u, v) to (v, -u), so the content extends below the anchor;
                // adding the height moves it back up.
                matrix[0] = 0;
                matrix[1] = -1;
                matrix[2] = 1;
                matrix[3] = 0;

                try
                {
                    y += double.Parse(field.GetHeight(), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                matrix[0] = 1;
                matrix[1] = 0;
                matrix[2] = 0;
                matrix[3] = 1;
            }

            // If parsing the width or height fails above, the offset is skipped, and the plain
            // anchor is used.
            matrix[4] = x;
            matrix[5] = y;

            // cm is inserted at index 0 first and q after it, so the content begins with "q" and
            // then "cm"; the Q appended at the end restores the page state.
            container.InsertChild(0, new ConcatMatrix(matrix));
            container.InsertChild(0, new NamedOperator("q", new string[0]));
            container.AddChild(new NamedOperator("Q", new string[0]));
            // Dash operators are removed from the appearance content before it is merged.
            container.RemoveDashOperators();

            // Fonts are merged after the q, cm and Q wrapping, and before the container is added
            // to the page.
            MergeFontResources(container, appearance.GetDictionary(), page);

            GetFormHandler().contentStreams[page].AddChild(container);
            GetFormHandler().contentStreams[page].SetModified(true);

            return true;
        }

        /// <summary>
        /// Flattens each visible, non-hidden field into the page content and then deletes all
        /// fields. Each field's appearance stream is chosen by its kind, and the field's stored
        /// rectangle origin is the anchor.
        /// </summary>
        public void FlattenFields()
        {
            foreach (FormField field in fields)
            {
                if (field.IsVisible() && !field.IsHidden())
                {
                    PdfStream appearance = null;
                    double x = 0;
                    double y = 0;

                    // A left or bottom value that does not parse stays 0, so the content is
                    // anchored at the page origin.
                    try
                    {
                        x = double.Parse(field.GetLeft(), CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        y = double.Parse(field.GetBottom(), CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                    }

                    if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.CheckBox) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioButton) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioGroup))
                    {
                        // For check boxes and radio fields, the stream is picked by the appearance
                        // state in AS.
                        string state = field.GetWidgetDictionary().GetStringValue("AS", "", false);

                        if (state.Length == 0)
                        {
                            if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.CheckBox))
                            {
                                // A check box without AS uses the inherited V value, but only when
                                // it passes the name type check; otherwise the state stays empty.
                                PdfObject value = FormField.FindInheritedAttribute(field.GetWidgetDictionary(), "V");

                                if (value != null && PdfObject.IsType(value, 9))
                                {
                                    state = ((PdfName)value).GetName();
                                }
                            }
                            else if (field.ParentField != null && StringHelper.EqualsIgnoreCase(field.ParentField.GetDefaultValue(), field.GetOnValue()))
                            {
                                // A radio field without AS counts as on when its parent's default
                                // value matches its own on value, case-insensitively; otherwise it
                                // uses "Off".
                                state = field.GetOnValue();
                            }
                            else
                            {
                                state = "Off";
                            }
                        }

                        PdfDictionary appearances = field.GetWidgetDictionary().GetDictionary("AP", false);

                        if (appearances != null)
                        {
                            PdfDictionary normal = appearances.GetDictionary("N", false);

                            if (normal != null)
                            {
                                // The state names an entry of the normal appearance dictionary,
                                // and only a stream value is used.
                                PdfObject stateAppearance = normal.ResolveValue(state, true);

                                if (PdfObject.IsType(stateAppearance, 13))
                                {
                                    appearance = (PdfStream)stateAppearance;
                                }
                            }
                        }
                    }
                    else if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.Text) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.ComboBox) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.PushButton) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.Signature))
                    {
                        // For these kinds, the normal appearance entry itself must be a stream.
                        PdfDictionary appearances = field.GetWidgetDictionary().GetDictionary("AP", false);

                        if (appearances != null)
                        {
                            PdfObject normal = appearances.ResolveValue("N", true);

                            if (PdfObject.IsType(normal, 13))
                            {
                                appearance = (PdfStream)normal;
                            }
                        }
                    }
                    else if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.ListBox))
                    {
                        // In ValueOnly mode, no appearance stream is used; only the current value
                        // is drawn as text near the top of the box.
                        if (listBoxFlattenMode == ValueDisplayMode.OnlyValue)
                        {
                            TextStyle style = field.ReadDefaultAppearance(GetFormHandler());

                            if (style == null)
                            {
                                style = Content;
                            }

                            try
                            {
                                // The baseline is placed one font size below the top edge. For
                                // example, with bottom 500, height 40 and size 12, y is 528. If
                                // the height does not parse, y starts from the bottom.
                                y += double.Parse(field.GetHeight(), CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                            }

                            y -= FormField.GetFontSize(field.GetCurrentValue(), style);

                            GetFormHandler().contentStreams[field.GetPageIndex()].AddTextRun(field.GetCurrentValue(), PdfHelper.FormatNumber(x), PdfHelper.FormatNumber(y), style, enforcePdfA);

                            // The same text is drawn on each duplicate page at the same
                            // coordinates.
                            for (int i = 0; i < field.DuplicatePageIndices.Count; i++)
                            {
                                int duplicatePage = field.DuplicatePageIndices[i];

                                GetFormHandler().contentStreams[duplicatePage].AddTextRun(field.GetCurrentValue(), PdfHelper.FormatNumber(x), PdfHelper.FormatNumber(y), style, enforcePdfA);
                            }

                            if (enforcePdfA && !GetFormHandler().contentStreams[field.GetPageIndex()].HasCmykColorSpace())
                            {
                                AddOutputIntent("GTS_PDFA1", document);
                            }
                        }
                        else
                        {
                            PdfDictionary appearances = field.GetWidgetDictionary().GetDictionary("AP", false);

                            if (appearances != null)
                            {
                                PdfObject normal = appearances.ResolveValue("N", true);

                                if (PdfObject.IsType(normal, 13))
                                {
                                    appearance = (PdfStream)normal;
                                }
                            }
                        }
                    }

                    if (appearance != null)
                    {
                        // Duplicate pages are flattened only when the main page returned true. A
                        // false result means WriteFieldText has already drawn the text on all
                        // pages.
                        if (FlattenAppearance(appearance, field, field.GetPageIndex(), x, y))
                        {
                            for (int i = 0; i < field.DuplicatePageIndices.Count; i++)
                            {
                                FlattenAppearance(appearance, field, field.DuplicatePageIndices[i], x, y);
                            }
                        }
                    }
                    else
                    {
                        // When no appearance stream was found, text and combo values and push
                        // button captions are still drawn as text; other kinds are not drawn.
                        if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.Text) || field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.ComboBox))
                        {
                            if (field.GetCurrentValue().Length > 0)
                            {
                                WriteFieldText(field, field.GetCurrentValue(), x, y);
                            }
                        }

                        if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.PushButton) && field.GetButtonCaption().Length > 0)
                        {
                            WriteFieldText(field, field.GetButtonCaption(), x, y);
                        }
                    }
                }
            }

            // Fields are removed from the end of the list. Children come after their parents, so
            // each field is a leaf by the time its turn comes, and UnregisterField does not throw.
            while (fields.Count > 0)
            {
                RemoveFieldAt(fields.Count - 1);
                fieldsModified = true;
            }
        }

        /// <summary>
        /// Loads one referenced field, and then its children, into the list. Only dictionaries that
        /// pass the widget annotation check become fields, so for anything else neither it nor its
        /// kids are visited. The counter is returned so that numbering continues across siblings.
        /// </summary>
        private int LoadField(PdfReference reference, FormField parent, int untitledCounter)
        {
            if (FormField.IsWidgetAnnotation(reference.GetResolvedValue()))
            {
                FormField field = new FormField(reference, parent);

                field.ReadFromDictionary();
                field.ExportMode = ExportMode;
                field.ExportSeparator = Separator;
                field.EnforcePdfA = enforcePdfA;
                field.FontIndex = pdfALevel;
                field.PdfALevel = pdfAPolicy;

                // A field without a name gets "Untitled" plus the counter. For example, two
                // unnamed siblings become Untitled1 and Untitled2.
                if (field.GetOnValue().Length == 0)
                {
                    field.FallbackName = "Untitled" + PdfHelper.IntToString(untitledCounter);
                    untitledCounter++;
                }

                fields.Add(field);

                // The parent is added before its children are loaded, which keeps each loaded
                // parent ahead of its children in the list.
                LoadChildFields(field);
            }

            return untitledCounter;
        }

        /// <summary>
        /// Returns the text form of ExportMode. The default "|" separator is left out, so a plain
        /// "NamesAndValues" round-trips through SetOptionsFormat.
        /// </summary>
        public string GetOptionsFormat()
        {
            if (ExportMode == ExportMode.NamesOnly)
            {
                return "NamesOnly";
            }
            else if (ExportMode == ExportMode.ValuesOnly)
            {
                return "ValuesOnly";
            }
            else if (ExportMode == ExportMode.NamesAndValues)
            {
                if (Separator.Equals("|"))
                {
                    return "NamesAndValues";
                }
                else
                {
                    return "NamesAndValues," + Separator;
                }
            }

            return "Default";
        }

        /// <summary>
        /// Parses a format string case-insensitively. "NamesAndValues,;" selects NamesAndValues
        /// with ";" as the separator, while an empty separator after the comma falls back to "|".
        /// Unknown text selects Default and keeps the current separator.
        /// </summary>
        public void SetOptionsFormat(string format)
        {
            ExportMode previousMode = ExportMode;
            string previousSeparator = Separator;

            if (StringHelper.EqualsIgnoreCase(format, "NamesOnly"))
            {
                ExportMode = ExportMode.NamesOnly;
            }
            else if (StringHelper.EqualsIgnoreCase(format, "ValuesOnly"))
            {
                ExportMode = ExportMode.ValuesOnly;
            }
            else if (StringHelper.EqualsIgnoreCase(format, "NamesAndValues"))
            {
                ExportMode = ExportMode.NamesAndValues;
                Separator = "|";
            }
            else if (format.ToUpper(CultureInfo.InvariantCulture).StartsWith("NAMESANDVALUES,", StringComparison.Ordinal))
            {
                ExportMode = ExportMode.NamesAndValues;
                // The separator is all text after the first comma, so "NamesAndValues,a,b" gives
                // "a,b".
                Separator = StringHelper.Substring(format, format.IndexOf(",", StringComparison.Ordinal) + 1);

                if (Separator.Length == 0)
                {
                    Separator = "|";
                }
            }
            else
            {
                ExportMode = ExportMode.Default;
            }

            // Fields are updated only when the mode or the separator actually changed.
            if (ExportMode != previousMode || !Separator.Equals(previousSeparator))
            {
                for (int i = 0; i < fields.Count; i++)
                {
                    fields[i].ExportMode = ExportMode;
                    fields[i].ExportSeparator = Separator;
                }
            }
        }

        /// <summary>
        /// Loads the kids of a field. Each Kids entry must pass the reference type check, or error
        /// 1202 is thrown. The Untitled counter starts again at 1 for every Kids array.
        /// </summary>
        private void LoadChildFields(FormField field)
        {
            PdfArray kids = field.GetWidgetDictionary().GetArray("Kids", false);

            if (kids != null)
            {
                int untitledCounter = 1;

                for (int i = 0; i < kids.GetCount(); i++)
                {
                    PdfObject kid = kids.GetResolved(i, false);

                    if (PdfObject.IsType(kid, 12))
                    {
                        untitledCounter = LoadField((PdfReference)kid, field, untitledCounter);
                    }
                    else
                    {
                        throw new EngineException(1202, "Invalid field type.");
                    }
                }
            }
            else
            {
                // A radio group with no Kids is loaded a second time, from its own widget, as its
                // own child. This gives the group and its single button the same dictionary, which
                // AddRadioButton later splits apart.
                if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioGroup))
                {
                    LoadField(field.GetWidget(), field, 1);
                }
            }
        }

        /// <summary>
        /// Reports structural changes through fieldsModified, and pending edits through each
        /// field's HasChanges.
        /// </summary>
        private bool HasModifiedFields()
        {
            if (fieldsModified)
            {
                return true;
            }

            for (int i = 0; i < fields.Count; i++)
            {
                if (fields[i].HasChanges())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Applies pending changes for each changed field, in list order.
        /// </summary>
        private void ApplyFieldChanges()
        {
            for (int i = 0; i < fields.Count; i++)
            {
                FormField field = fields[i];

                if (field.HasChanges())
                {
                    field.ApplyChanges(GetFormHandler(), false);
                }
            }
        }

        /// <summary>
        /// Returns "ValueOnly", "Full" or "Default" for the list-box flatten mode.
        /// </summary>
        private string GetListBoxFlatten()
        {
            if (listBoxFlattenMode == ValueDisplayMode.OnlyValue)
            {
                return "ValueOnly";
            }
            else if (listBoxFlattenMode == ValueDisplayMode.Full)
            {
                return "Full";
            }

            return "Default";
        }

        /// <summary>
        /// Accepts the names "Full" and "ValueOnly" or the digits "1" and "2", in any case;
        /// anything else selects Default.
        /// </summary>
        private void SetListBoxFlatten(string mode)
        {
            if (StringHelper.EqualsIgnoreCase(mode, "Full") || StringHelper.EqualsIgnoreCase(mode, "1"))
            {
                listBoxFlattenMode = ValueDisplayMode.Full;
            }
            else if (StringHelper.EqualsIgnoreCase(mode, "ValueOnly") || StringHelper.EqualsIgnoreCase(mode, "2"))
            {
                listBoxFlattenMode = ValueDisplayMode.OnlyValue;
            }
            else
            {
                listBoxFlattenMode = ValueDisplayMode.Default;
            }
        }

        /// <summary>
        /// Returns the first field whose full name matches case-insensitively, or null.
        /// </summary>
        private FormField FindFieldByFullName(string fullName)
        {
            for (int i = 0; i < fields.Count; i++)
            {
                FormField field = fields[i];

                if (StringHelper.EqualsIgnoreCase(field.GetFullName(), fullName))
                {
                    return field;
                }
            }

            return null;
        }

        /// <summary>
        /// Leaf status is recomputed for every field after each add or remove, because removing or
        /// adding a child changes whether its parent is a leaf.
        /// </summary>
        private void UpdateLeafStatuses()
        {
            for (int i = 0; i < fields.Count; i++)
            {
                fields[i].UpdateLeafStatus();
            }
        }

        /// <summary>
        /// Copies one appearance sub-dictionary (N, D or R) from a sibling radio widget. Only
        /// reference values are kept: "Off" keeps its key, and any other state is renamed to the
        /// new button's on state. For example, a sibling's {Off, A} becomes {Off, B} for a button
        /// valued B.
        /// </summary>
        private void CopyAppearanceStates(PdfDictionary target, PdfDictionary source, string key, string onState)
        {
            PdfDictionary states = source.GetDictionary(key, false);

            if (states != null)
            {
                PdfDictionary copy = PdfDictionary.Create(target.Document);

                for (int i = 0; i < states.GetCount(); i++)
                {
                    PdfKeyValue entry = states.GetEntryAt(i);

                    if (PdfObject.IsType(entry.GetValue(), 12))
                    {
                        if (StringHelper.EqualsIgnoreCase(entry.Key, "Off"))
                        {
                            copy.SetReference("Off", (PdfReference)entry.GetValue(), true);
                        }
                        else
                        {
                            copy.SetReference(onState, (PdfReference)entry.GetValue(), true);
                        }
                    }
                }

                copy.SetAutoRebuild(true);
                target.AddEntry(key, copy);
            }
        }

        /// <summary>
        /// Links a new field into the PDF structure. Nothing happens when no document is attached
        /// or no AcroForm exists.
        /// </summary>
        private void RegisterField(FormField field)
        {
            if (document == null)
            {
                return;
            }

            if (GetFormHandler().AcroForm == null)
            {
                return;
            }

            // An unnamed field gets DefaultFieldName plus the lowest counter that makes its full
            // name unique. For example, if the names ending in 1 and 2 exist, it gets 3.
            if (field.GetOnValue().Length == 0)
            {
                int counter = 0;

                do
                {
                    counter++;

                    field.FallbackName = FormField.DefaultFieldName + PdfHelper.IntToString(counter);
                } while (FindFieldByFullName(field.GetFullName()) != null);
            }

            // A parent is resolved only from the parent name, and only when none is set yet. A
            // missing parent, or a radio button whose parent is not a radio group, throws error
            // 1206.
            if (field.ParentField == null && field.GetParentName().Length > 0)
            {
                FormField parent = FindFieldByFullName(field.GetParentName());

                if (parent != null)
                {
                    if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioButton) && parent.GetKindCode() != PdfHelper.EnumToInt(FormFieldKind.RadioGroup))
                    {
                        throw new EngineException(1206, "Invalid parent label.");
                    }

                    field.ParentField = parent;
                }
                else
                {
                    throw new EngineException(1206, "Invalid parent label.");
                }
            }

            PdfArray container;

            // The field goes into its parent's Kids, or into the AcroForm's Fields array for a
            // top-level field, and the array is created when it is missing.
            if (field.ParentField != null)
            {
                container = field.ParentField.GetWidgetDictionary().GetArray("Kids", false);

                if (container == null)
                {
                    container = PdfArray.Create(field.ParentField.GetWidgetDictionary().GetDocument());
                    field.ParentField.GetWidgetDictionary().AddEntry("Kids", container);
                }
            }
            else
            {
                container = GetFormHandler().AcroForm.GetArray("Fields", false);

                if (container == null)
                {
                    container = PdfArray.Create(GetFormHandler().AcroForm.GetDocument());
                    GetFormHandler().AcroForm.AddEntry("Fields", container);
                }
            }

            // The array is searched for the same resolved dictionary, so a widget that is already
            // listed is not added a second time.
            bool alreadyListed = false;

            if (field.GetWidgetDictionary() != null)
            {
                for (int i = 0; i < container.GetCount(); i++)
                {
                    if (container.GetResolved(i, true) == (PdfObject)field.GetWidgetDictionary())
                    {
                        alreadyListed = true;
                        break;
                    }
                }
            }

            if (!alreadyListed)
            {
                // A widget is built only for fields that do not have one yet; fields attached to
                // an existing widget keep their appearance.
                if (field.GetWidget() == null)
                {
                    field.CreateWidget(GetFormHandler(), Content);

                    // A new radio button copies the appearances and MK entry of the first other
                    // sibling that has AP, so that buttons in one group look alike.
                    if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.RadioButton))
                    {
                        bool appearanceCopied = false;
                        PdfArray siblings = field.ParentField != null ? field.ParentField.GetWidgetDictionary().GetArray("Kids", false) : null;

                        if (siblings != null)
                        {
                            for (int i = 0; i < siblings.GetCount(); i++)
                            {
                                PdfObject sibling = siblings.GetResolved(i, true);

                                // The button's own widget is skipped, and only siblings that pass
                                // the dictionary type check are examined.
                                if (PdfObject.IsType(sibling, 4) && sibling != (PdfObject)field.GetWidgetDictionary())
                                {
                                    PdfDictionary siblingAppearances = ((PdfDictionary)sibling).GetDictionary("AP", false);

                                    if (siblingAppearances != null)
                                    {
                                        appearanceCopied = true;

                                        PdfDictionary appearances = PdfDictionary.Create(container.GetDocument());

                                        CopyAppearanceStates(appearances, siblingAppearances, "N", field.GetOnValue());
                                        CopyAppearanceStates(appearances, siblingAppearances, "D", field.GetOnValue());
                                        CopyAppearanceStates(appearances, siblingAppearances, "R", field.GetOnValue());
                                        appearances.SetAutoRebuild(true);

                                        field.GetWidgetDictionary().SetValue("AP", appearances);

                                        PdfObject characteristics = ((PdfDictionary)sibling).GetValue("MK");

                                        if (characteristics != null)
                                        {
                                            field.GetWidgetDictionary().SetValue("MK", characteristics);
                                        }

                                        field.GetWidgetDictionary().SetAutoRebuild(true);

                                        break;
                                    }
                                }
                            }
                        }

                        // Without a sibling to copy from, the shared radio on/off appearance
                        // streams are used.
                        if (!appearanceCopied)
                        {
                            field.SetValueAppearance(GetRadioOnAppearance(), GetRadioOffAppearance(), container.GetDocument());
                        }
                    }

                    // Check boxes get the shared on/off appearances, and the check box font is
                    // added to the field when it is missing.
                    if (field.GetKindCode() == PdfHelper.EnumToInt(FormFieldKind.CheckBox))
                    {
                        field.SetYesOffAppearance(GetCheckBoxOnAppearance(), GetCheckBoxOffAppearance(), container.GetDocument());

                        FontDictionary font = GetCheckBoxFont();

                        field.AddFontIfMissing(font.Alias, font.ObjectNumber, font.Generation, GetFormHandler());
                    }
                }

                // The widget reference is appended and fieldsModified is set, so OnBeforeSave
                // rebuilds the AcroForm.
                container.Add(field.GetWidget());
                container.SetFormatted(true);
                fieldsModified = true;
            }
        }

        /// <summary>
        /// Removes the first Annots entry on the given page that resolves to this field's widget
        /// dictionary.
        /// </summary>
        private void RemoveWidgetFromPage(FormField field, int pageIndex)
        {
            PdfReference page = field.GetPage(field.GetWidgetDictionary().GetDocument(), pageIndex, false);

            if (page != null)
            {
                PdfArray annots = ((PdfDictionary)page.GetResolvedValue()).GetArray("Annots", false);

                if (annots != null)
                {
                    for (int i = 0; i < annots.GetCount(); i++)
                    {
                        if (annots.GetResolved(i, true) == field.GetWidgetDictionary())
                        {
                            annots.RemoveAt(i);
                            annots.SetFormatted(true);

                            PdfObject parent = annots.Parent;

                            // When the Annots array lives inside an indirect object, that object's
                            // reference count is raised after the edit.
                            if (PdfObject.IsType(parent, 8))
                            {
                                ((PdfIndirectObject)parent).IncrementRefCount();
                            }

                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a field out of the PDF: off its page, off every duplicate page, and out of its
        /// parent's Kids or the Fields array.
        /// </summary>
        private void UnregisterField(FormField field)
        {
            if (document == null)
            {
                return;
            }

            if (GetFormHandler().AcroForm == null)
            {
                return;
            }

            // Only leaf fields can be removed; any other field throws error 1207 before anything
            // changes.
            if (!field.IsLeaf())
            {
                throw new EngineException(1207, "Cannot remove non-terminal field.");
            }

            int pageIndex = field.GetPageIndex();

            // A field with a negative page index, such as a newly created radio group, has no page
            // entry to remove.
            if (pageIndex >= 0)
            {
                RemoveWidgetFromPage(field, pageIndex);

                for (int i = 0; i < field.DuplicatePageIndices.Count; i++)
                {
                    RemoveWidgetFromPage(field, field.DuplicatePageIndices[i]);
                }
            }

            PdfArray container;

            if (field.ParentField != null)
            {
                container = field.ParentField.GetWidgetDictionary().GetArray("Kids", false);

                // If the array is missing, an empty one is created and added, and the search below
                // then finds nothing to remove.
                if (container == null)
                {
                    container = PdfArray.Create(field.ParentField.GetWidgetDictionary().GetDocument());
                    field.ParentField.GetWidgetDictionary().AddEntry("Kids", container);
                }
            }
            else
            {
                container = GetFormHandler().AcroForm.GetArray("Fields", false);

                if (container == null)
                {
                    container = PdfArray.Create(GetFormHandler().AcroForm.GetDocument());
                    GetFormHandler().AcroForm.AddEntry("Fields", container);
                }
            }

            if (container != null)
            {
                for (int i = 0; i < container.GetCount(); i++)
                {
                    if (container.GetResolved(i, true) == (PdfObject)field.GetWidgetDictionary())
                    {
                        // When the matching entry is a reference, its target's reference count is
                        // cleared before the entry is removed.
                        PdfObject entry = container.GetResolved(i, false);

                        if (PdfObject.IsType(entry, 12))
                        {
                            PdfIndirectObject target = ((PdfReference)entry).ResolveTarget();

                            if (target != null)
                            {
                                target.ClearRefCount();
                            }
                        }

                        // Only the first match is removed; fieldsModified is set and the method
                        // returns.
                        container.RemoveAt(i);
                        fieldsModified = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the shared radio "on" appearance, building it on the first call, or null when no
        /// document is attached.
        /// </summary>
        private PdfReference GetRadioOnAppearance()
        {
            if (document == null)
            {
                return null;
            }

            if (radioOnAppearance == null)
            {
                PdfStream stream = PdfStream.Create(document.Document);

                // Under PDF/A, the stream gets the PDF/A end padding.
                if (enforcePdfA)
                {
                    stream.SetEndPadding(PdfConstants.PdfAStreamPadding);
                }

                PdfDictionary streamDictionary = PdfDictionary.Create(document.Document);
                PdfArray filters = PdfArray.Create(document.Document);

                // Filter, ProcSet, the fixed BBox and the Form subtype describe the embedded
                // stream bytes below.
                filters.AddName("FlateDecode");
                filters.SetFormatted(true);

                PdfArray procSet = PdfArray.Create(document.Document);

                procSet.AddName("PDF");
                procSet.SetFormatted(true);

                PdfDictionary resources = PdfDictionary.Create(document.Document);

                resources.AddEntry("ProcSet", procSet);
                resources.SetAutoRebuild(true);

                streamDictionary.AddEntry("Filter", filters);
                streamDictionary.AddEntry("Resources", resources);
                streamDictionary.SetRectangle("BBox", 0, 0, 10.73178, 11.21959, true);
                streamDictionary.SetName("Subtype", "Form", true);
                streamDictionary.SetAutoRebuild(true);

                stream.SetDictionary(streamDictionary);

                // The bytes are stored as hex and set exactly as given; the Filter entry above
                // tells readers how to decode them.
                byte[] streamData = StringHelper.HexToBytes("48899C524B0E42210CBC4A2F30848FC0E304AE8D4720D1950BE3C2EBCB7BBEF615485C18161D984E992138BAD3931CD9B61C4513522CAD245B16AA0F3EB024D09B9242E222FC0E2AA167D0CB20822A9815987A2053076A50AAA137BAB41CEF86CFBF729DCCC2B976E84D5A72E422FC0EB65C9A412F8308AA605660EA814C1DA841A986BE5A2E6BA2F55B2E6BB2CD8E0BFAED14361C6103BB76213A2EC207155633E8650887AFEBE62B475FFE3006E58C315F8DE93284E3D53A6A508EEE7EFF70D79EDA7F2D3034C597C845F81DD4359566D0CB64BB76720B73530F64EA400D4A3574FDE11F0106003841BA06");

                stream.SetData(streamData);
                // The stream is written once under a new reference, and that reference is cached
                // in radioOnAppearance for all later radio buttons.
                radioOnAppearance = PdfReference.Create(document.Document);

                PdfHelper.WriteElementReference(document, stream, radioOnAppearance);
            }

            return radioOnAppearance;
        }

        /// <summary>
        /// Returns the shared radio "off" appearance. It is built the same way as the on
        /// appearance, from a different byte payload.
        /// </summary>
        private PdfReference GetRadioOffAppearance()
        {
            if (document == null)
            {
                return null;
            }

            if (radioOffAppearance == null)
            {
                PdfStream stream = PdfStream.Create(document.Document);

                if (enforcePdfA)
                {
                    stream.SetEndPadding(PdfConstants.PdfAStreamPadding);
                }

                PdfDictionary streamDictionary = PdfDictionary.Create(document.Document);
                PdfArray filters = PdfArray.Create(document.Document);

                filters.AddName("FlateDecode");
                filters.SetFormatted(true);

                PdfArray procSet = PdfArray.Create(document.Document);

                procSet.AddName("PDF");
                procSet.SetFormatted(true);

                PdfDictionary resources = PdfDictionary.Create(document.Document);

                resources.AddEntry("ProcSet", procSet);
                resources.SetAutoRebuild(true);

                streamDictionary.AddEntry("Filter", filters);
                streamDictionary.AddEntry("Resources", resources);
                streamDictionary.SetRectangle("BBox", 0, 0, 10.73178, 11.21959, true);
                streamDictionary.SetName("Subtype", "Form", true);
                streamDictionary.SetAutoRebuild(true);

                stream.SetDictionary(streamDictionary);

                byte[] streamData = StringHelper.HexToBytes("48899C9041AEC3200C44AFE20B0C025C209CE0AFBF7A04A476D545D545AF5F14C50E06A98B2A0B4F323C339340777A5220DF9F40C9714EB58FECEB46ED211F3CA98CAE66CE32D43F442358071683024DB51058CE40B74ED6440E4B6FF4DF7BBCBBFEFBD6EBE236E975C8E8F256920CF50FB1F71A1D580C0A34D542603903DD3A5913392C7DF55EDE251FF75EDE155F820CD8D7A52C9F655952074E4186FA3C941D1D580C7CE6BAEEB94A8AF5876018928996ABB15C063EFF9AB126D2A6FB08300092239086");

                stream.SetData(streamData);
                radioOffAppearance = PdfReference.Create(document.Document);

                PdfHelper.WriteElementReference(document, stream, radioOffAppearance);
            }

            return radioOffAppearance;
        }

        /// <summary>
        /// Returns the font used by check box appearances, creating it once. Under PDF/A, a font is
        /// produced by shaping text with the loaded Arial font; otherwise a ZapfDingbats Type1 font
        /// with alias F_CheckBox is written.
        /// </summary>
        private FontDictionary GetCheckBoxFont()
        {
            if (checkBoxFont == null)
            {
                if (enforcePdfA)
                {
                    TextShaper shaper = document.GetOrLoadFont("Arial");

                    shaper.Reset();
                    shaper.AppendText("V");
                    shaper.Prepare();
                    shaper.Features = "F_CheckBox";

                    List<FontDictionary> fonts = new List<FontDictionary>();
                    List<ObjectWriterBase> writers = new List<ObjectWriterBase>();

                    // Layout fills the two lists. Writers and fonts whose ObjectNumber is still 0
                    // are written to the document, and the rest are left as they are.
                    shaper.Layout(fonts, writers, 0, enforcePdfA, pdfALevel);

                    foreach (ObjectWriterBase writer in writers)
                    {
                        if (writer.ObjectNumber == 0)
                        {
                            writer.WriteObject(document);
                        }
                    }

                    foreach (FontDictionary font in fonts)
                    {
                        if (font.ObjectNumber == 0)
                        {
                            font.WriteObject(document);
                        }
                    }

                    // The first font with a non-empty alias supplies the alias, object number and
                    // generation for the cached Type0 descriptor.
                    foreach (FontDictionary font in fonts)
                    {
                        if (font.Alias.Length > 0)
                        {
                            checkBoxFont = new Type0Font();
                            checkBoxFont.Alias = font.Alias;
                            checkBoxFont.ObjectNumber = font.ObjectNumber;
                            checkBoxFont.Generation = font.Generation;
                            break;
                        }
                    }

                    // Passes 130 and "1.3" to UpgradeVersion after the PDF/A font has been
                    // written.
                    document.Document.UpgradeVersion(130, "1.3");
                }
                else
                {
                    checkBoxFont = new Type1Font();
                    checkBoxFont.BaseFontName = "ZapfDingbats";
                    checkBoxFont.Alias = "F_CheckBox";
                    checkBoxFont.WriteObject(document);
                }
            }

            return checkBoxFont;
        }

        /// <summary>
        /// Returns the shared check box "on" appearance, built on the first call, or null without a
        /// document.
        /// </summary>
        private PdfReference GetCheckBoxOnAppearance()
        {
            if (document == null)
            {
                return null;
            }

            if (checkBoxOnAppearance == null)
            {
                PdfStream stream = PdfStream.Create(document.Document);

                if (enforcePdfA)
                {
                    stream.SetEndPadding(PdfConstants.PdfAStreamPadding);
                }

                PdfDictionary streamDictionary = PdfDictionary.Create(document.Document);
                PdfDictionary resources = PdfDictionary.Create(document.Document);

                resources.SetName("ProcSet", "PDF", true);

                // The font resources name the check box font under its alias, so GetCheckBoxFont
                // runs before the stream data is chosen.
                FontDictionary font = GetCheckBoxFont();
                PdfDictionary fontResources = PdfDictionary.Create(document.Document);

                PdfHelper.AddReferenceEntry(fontResources, document, font.ObjectNumber, font.Generation, font.Alias);
                fontResources.SetAutoRebuild(true);
                resources.AddEntry("Font", fontResources);
                resources.SetAutoRebuild(true);
                streamDictionary.SetName("Filter", "FlateDecode", true);
                streamDictionary.AddEntry("Resources", resources);
                streamDictionary.SetRectangle("BBox", 0, 0, 10.65247, 11.16791, true);
                streamDictionary.SetName("Subtype", "Form", true);
                streamDictionary.SetAutoRebuild(true);

                stream.SetDictionary(streamDictionary);

                byte[] streamData;

                // Separate byte payloads are stored for PDF/A and non-PDF/A; which one is used is
                // fixed by enforcePdfA at the first call.
                if (enforcePdfA)
                {
                    streamData = StringHelper.HexToBytes("789C5C8ECD8EC2300C84EF798A7982E0B84DDA4888431170D90B52A43DEE016811501070601F1FA73F515559B5DC99F1171B34202943DA59B630461B5778BC4EA841DA124BC048B5B1536FDEE0877412CA5EF0E33F4F47961E6985652FB8D9729B0489C5A7C695813919135368D849F4136FECBE1954EE7FE3D9815CEF14C9F8C55DD61B54412DB67FEBF3E970AD1EFFC8116A956997E58C5C337B8F7014A1B48CF0A39644D6AD102E6A1314F65F000000FFFF05C081000000000090FF6B00765C41F5");
                }
                else
                {
                    streamData = StringHelper.HexToBytes("789C5C8E3DCFC2300C84F7FC8A1B6109899BA4CD5A042C2C489118DFE1A52D020A0206F8F938FD88AACAAAE5DE9D9F58A381E2D24A3A4B165A4BED728F57851A4A5A451CD05C6DECAA376FF0433A09452FF8F19FA623718FB4DC9267DC6CB94D02C7E253E3CAC09C8C89C934EC38FA893776DF0CCAF7BFF1EC40AE77F2641C71E7F5066510ABEDDFFA5CFD5FCBC71706A116997499211849E43DC28985C212C25E2CCC12E1223641E0F0030000FFFF05C081000000000090FF6B00B0194135");
                }

                stream.SetData(streamData);
                checkBoxOnAppearance = PdfReference.Create(document.Document);

                PdfHelper.WriteElementReference(document, stream, checkBoxOnAppearance);
            }

            return checkBoxOnAppearance;
        }

        /// <summary>
        /// Returns the shared check box "off" appearance, built on the first call. It has no font
        /// resources.
        /// </summary>
        private PdfReference GetCheckBoxOffAppearance()
        {
            if (document == null)
            {
                return null;
            }

            if (checkBoxOffAppearance == null)
            {
                PdfStream stream = PdfStream.Create(document.Document);

                if (enforcePdfA)
                {
                    stream.SetEndPadding(PdfConstants.PdfAStreamPadding);
                }

                PdfDictionary streamDictionary = PdfDictionary.Create(document.Document);
                PdfDictionary resources = PdfDictionary.Create(document.Document);

                resources.SetName("ProcSet", "PDF", true);
                resources.SetAutoRebuild(true);
                streamDictionary.SetName("Filter", "FlateDecode", true);
                streamDictionary.AddEntry("Resources", resources);
                streamDictionary.SetRectangle("BBox", 0, 0, 10.65247, 11.16791, true);
                streamDictionary.SetName("Subtype", "Form", true);
                streamDictionary.SetAutoRebuild(true);

                stream.SetDictionary(streamDictionary);

                byte[] streamData = StringHelper.HexToBytes("48896C8E4B0E80300844AFC2091A20C1CA093C89BAB11B5D787DA71F1BD318C2A41D86178476629470984C8D44824CD1E95C69230EC68A80A05256AEC383BCA5BB3157C3DFBF7E9F0ACDB468EAC00DCBA91B8849D1BAD298FA83078D1644EF7C63E9018AFBAF478001003EF62CF3");

                stream.SetData(streamData);
                checkBoxOffAppearance = PdfReference.Create(document.Document);

                PdfHelper.WriteElementReference(document, stream, checkBoxOffAppearance);
            }

            return checkBoxOffAppearance;
        }

        /// <summary>
        /// A signature is needed once content was drawn or a field removed (isSigned), or once any
        /// field changed.
        /// </summary>
        protected internal override bool IsSignatureRequired()
        {
            return isSigned || HasModifiedFields();
        }

        /// <summary>
        /// Rebuilds the field list from the document: first from the AcroForm's Fields array, each
        /// entry of which must be a reference or error 1202 is thrown, and then from page Annots.
        /// </summary>
        protected internal override void LoadSignatures()
        {
            fields.Clear();

            int untitledCounter = 1;
            // Without an AcroForm or a Fields array, the first loop loads nothing.
            PdfArray formFields = GetFormHandler().AcroForm == null ? null : GetFormHandler().AcroForm.GetArray("Fields", false);

            for (int i = 0; formFields != null && i < formFields.GetCount(); i++)
            {
                PdfObject entry = formFields.GetResolved(i, false);

                if (PdfObject.IsType(entry, 12))
                {
                    untitledCounter = LoadField((PdfReference)entry, null, untitledCounter);
                }
                else
                {
                    throw new EngineException(1202, "Invalid field type.");
                }
            }

            for (int i = 0; i < GetFormHandler().contentStreams.Count; i++)
            {
                PdfArray annots = GetFormHandler().contentStreams[i].GetPageDictionary().GetArray("Annots", false);

                if (annots != null)
                {
                    for (int j = 0; j < annots.GetCount(); j++)
                    {
                        PdfObject annot = annots.GetResolved(j, false);

                        // Only reference entries in Annots are considered. An entry is known when
                        // its resolved dictionary is the widget dictionary of a field already
                        // loaded.
                        if (PdfObject.IsType(annot, 12))
                        {
                            PdfObject annotValue = ((PdfReference)annot).GetResolvedValue();
                            bool known = false;

                            for (int k = 0; k < fields.Count; k++)
                            {
                                if (annotValue == fields[k].GetWidgetDictionary())
                                {
                                    known = true;
                                    break;
                                }
                            }

                            // When the form has a Fields array, widgets found on pages but not
                            // reached through it are appended to Fields and loaded as top-level
                            // fields, so every page widget becomes manageable.
                            if (!known && formFields != null)
                            {
                                formFields.Add(annot);
                                formFields.SetFormatted(true);

                                untitledCounter = LoadField((PdfReference)annot, null, untitledCounter);
                            }
                        }
                    }
                }
            }

            // Reset last, so loading, including any orphan widgets appended above, does not itself
            // count as a modification.
            fieldsModified = false;
        }

        /// <summary>
        /// Only empties the in-memory list; the PDF objects stay as they are.
        /// </summary>
        protected internal override void CleanupSignatures()
        {
            fields.Clear();
        }

        /// <summary>
        /// Runs before every save. Pending field changes are applied first, then the AcroForm is
        /// marked for rebuild if its structure changed, and fonts are substituted last.
        /// </summary>
        protected internal override void OnBeforeSave()
        {
            ApplyFieldChanges();

            if (fieldsModified)
            {
                GetFormHandler().AcroForm.SetAutoRebuild(true);

                PdfObject parent = GetFormHandler().AcroForm.Parent;

                // If the AcroForm lives in an indirect object, that object's reference count is
                // raised. Otherwise, the same is done for the target of a Fields reference.
                if (PdfObject.IsType(parent, 8))
                {
                    ((PdfIndirectObject)parent).IncrementRefCount();
                }
                else
                {
                    PdfObject formFields = GetFormHandler().AcroForm.ResolveValue("Fields", false);

                    if (PdfObject.IsType(formFields, 12))
                    {
                        ((PdfReference)formFields).ResolveTarget().IncrementRefCount();
                    }
                }

                fieldsModified = false;
            }

            // Font substitution runs on every save, whether or not any fields changed.
            GetFormHandler().SubstituteFonts(enforcePdfA, pdfAPolicy, pdfALevel);
        }

        /// <summary>
        /// Builds a content builder for a newly added page and keeps contentStreams in page order.
        /// An index that is negative or past the end appends the builder, and any other index
        /// inserts it there.
        /// </summary>
        protected internal override void OnPageAdded(AnnotationRef page, int index)
        {
            PageContentBuilder builder = new PageContentBuilder(GetFormHandler());

            builder.ProcessPage(page.Dictionary, GetFormHandler().forceSpacing);

            if (index < 0 || index >= GetFormHandler().contentStreams.Count)
            {
                GetFormHandler().contentStreams.Add(builder);
            }
            else
            {
                GetFormHandler().contentStreams.Insert(index, builder);
            }
        }

        /// <summary>
        /// Casts the attached document to AcroFormHandler.
        /// </summary>
        private AcroFormHandler GetFormHandler()
        {
            return (AcroFormHandler)document;
        }

        /// <summary>
        /// Forwards warnings to FireError; without an events sink they are dropped.
        /// </summary>
        public override void OnWarning(int code, string message)
        {
            if (events != null)
            {
                events.FireError(code, message);
            }
        }

        /// <summary>
        /// Forwards errors to FireLog with their level and log type.
        /// </summary>
        public override void OnError(int level, string message, string logType)
        {
            if (events != null)
            {
                events.FireLog(level, message, logType);
            }
        }

        /// <summary>
        /// Forwards to FirePassword. The cancel array lets the handler set a flag that the caller
        /// reads back.
        /// </summary>
        public override void OnResolveSignature(bool required, bool[] cancel)
        {
            if (events != null)
            {
                events.FirePassword(required, cancel);
            }
        }

        /// <summary>
        /// Forwards recipient details to FireRecipientInfo, with the same cancel array.
        /// </summary>
        public override void OnProcessSignature(string issuer, string serialNumber, string subjectKeyIdentifier, bool isEncrypted, bool[] cancel)
        {
            if (events != null)
            {
                events.FireRecipientInfo(issuer, serialNumber, subjectKeyIdentifier, isEncrypted, cancel);
            }
        }

        /// <summary>
        /// Reports the page and signature counts through FireDocumentInfo.
        /// </summary>
        public override void OnSignatureCount(int pageCount, int signatureCount)
        {
            if (events != null)
            {
                events.FireDocumentInfo(pageCount, signatureCount);
            }
        }
    }
}
