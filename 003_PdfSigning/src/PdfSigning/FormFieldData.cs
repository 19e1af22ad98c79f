/*
 * Carries the data of one form field, either standalone or wrapping an ImageXObject. When an image
 * is attached, the flags, page number and the two references are mirrored onto the image's Width,
 * Height, MaskStream and SoftMaskStream. Setters write both the local field and the image, while
 * getters read only the image, so the local copy goes unread while an image is present. Stream
 * length, kind name, byte writes and GetData also act on the image, and without one they return
 * zero, an empty string, nothing or null. CopyFrom fills the public fields from a
 * DocumentProcessor.
 */
namespace PdfSigning
{
    internal class FormFieldData : DocumentBase
    {
        private ImageXObject image;

        private int flags;

        private int pageNumber;

        public int Rotation;

        public int Level;

        public FieldBounds Bounds = new FieldBounds();

        public string FieldName = "";

        public string FieldValue = "";

        public string ExportValue = "";

        public string Label = "";

        public string Tooltip = "";

        private Utilities.HttpRequestData parentReference;

        private Utilities.HttpRequestData pageReference;

        public FormFieldData()
        {
        }

        /// <summary>
        /// Only this constructor attaches an image; objects built any other way keep every
        /// image-dependent member in its fallback behavior.
        /// </summary>
        public FormFieldData(ImageXObject imageObject)
        {
            image = imageObject;
        }

        public FormFieldData(string text)
        {
        }

        public FormFieldData(byte[] data)
        {
        }

        /// <summary>
        /// Sets the local parent reference, which GetParentReference returns because this
        /// constructor attaches no image.
        /// </summary>
        public FormFieldData(Utilities.HttpRequestData reference)
        {
            parentReference = reference;
        }

        /// <summary>
        /// Does nothing for null or for any source that is not a DocumentProcessor; otherwise it
        /// copies the processor's context into Bounds through Assign and takes the seven remaining
        /// values from its getters, paired as shown below.
        /// </summary>
        public void CopyFrom(PdfPageEditor source)
        {
            if (source != null && source is DocumentProcessor)
            {
                Bounds.Assign(((DocumentProcessor)source).GetContext());
                Rotation = ((DocumentProcessor)source).GetHAlign();
                Level = ((DocumentProcessor)source).GetVAlign();
                FieldName = ((DocumentProcessor)source).GetScaleX();
                FieldValue = ((DocumentProcessor)source).GetScaleY();
                ExportValue = ((DocumentProcessor)source).GetRotation();
                Label = ((DocumentProcessor)source).GetSkewX();
                Tooltip = ((DocumentProcessor)source).GetOwnerPassword();
            }
        }

        public ImageXObject GetInner()
        {
            return image;
        }

        public int GetFlags()
        {
            if (image != null)
            {
                return image.Width;
            }

            return flags;
        }

        public void SetFlags(int value)
        {
            flags = value;
            if (image != null)
            {
                image.Width = value;
            }
        }

        public int GetPageNumber()
        {
            if (image != null)
            {
                return image.Height;
            }

            return pageNumber;
        }

        public void SetPageNumber(int value)
        {
            pageNumber = value;
            if (image != null)
            {
                image.Height = value;
            }
        }

        /// <summary>
        /// Length of the image's Data stream, which grows with each WriteBytes call; 0 when there
        /// is no image.
        /// </summary>
        public long GetStreamLength()
        {
            if (image != null)
            {
                return image.Data.GetLength();
            }

            return 0L;
        }

        /// <summary>
        /// Maps the five listed ImageType values to names; any other type, or no image at all,
        /// yields an empty string.
        /// </summary>
        public string GetKindName()
        {
            if (image != null)
            {
                if (image.GetImageType() == ImageType.pitJPEG2000)
                {
                    return "JPEG2000";
                }

                if (image.GetImageType() == ImageType.pitJPEG)
                {
                    return "JPEG";
                }

                if (image.GetImageType() == ImageType.pitMask)
                {
                    return "Mask";
                }

                if (image.GetImageType() == ImageType.pitMaskInverted)
                {
                    return "MaskInverted";
                }

                if (image.GetImageType() == ImageType.pitCustom)
                {
                    return "Custom";
                }

                return "";
            }

            return "";
        }

        /// <summary>
        /// Appends to the image's Data stream; without an image the bytes are dropped with no
        /// error.
        /// </summary>
        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            if (image != null)
            {
                image.Data.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// Writes the whole buffer from offset 0; a null buffer fails on buffer.Length before the
        /// image is checked.
        /// </summary>
        public void WriteAll(byte[] buffer)
        {
            WriteBytes(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns the image data as an array through Data.ToArray, or null, not an empty array,
        /// when there is no image.
        /// </summary>
        public byte[] GetData()
        {
            if (image != null)
            {
                return image.Data.ToArray();
            }

            return null;
        }

        public Utilities.HttpRequestData GetParentReference()
        {
            if (image != null)
            {
                return image.GetMaskStream();
            }

            return parentReference;
        }

        public void SetParentReference(Utilities.HttpRequestData value)
        {
            parentReference = value;
            if (image != null)
            {
                image.SetMaskStream(value);
            }
        }

        public Utilities.HttpRequestData GetPageReference()
        {
            if (image != null)
            {
                return image.GetSoftMaskStream();
            }

            return pageReference;
        }

        public void SetPageReference(Utilities.HttpRequestData value)
        {
            pageReference = value;
            if (image != null)
            {
                image.SetSoftMaskStream(value);
            }
        }

        public void SetDescription(string value)
        {
        }
    }
}
