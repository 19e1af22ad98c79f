/*
 * Wraps an image for placement. When it is built around a PdfImage, the size, data and mask
 * streams are read from and written through to that image; otherwise they live in local fields.
 * LoadFrom copies the position and text fields from a PdfDocumentEditor, and GetImageKind turns
 * the image type into a name.
 */
using System;
using PdfSigning2;
using App.CertificateStorage;

namespace PdfSigning2{
    internal class EmbeddedImage : CloneableBase{
        private PdfImage _pdf;
        private int width;
        private int height;
        public int ObjectNumber;
        public int GenerationNumber;
        /// <summary>
        /// Position starts at the origin on layer 0, because Coordinates resets itself when
        /// constructed.
        /// </summary>
        public Coordinates Position = new Coordinates();
        public string Title = "";
        public string Author = "";
        public string Subject = "";
        public string Keywords = "";
        public string Creator = "";
        /// <summary>
        /// These are local copies of the mask and soft-mask streams. Once a PdfImage is wrapped,
        /// the getters read the image instead, although the setters still update these fields.
        /// </summary>
        private StreamAdapter filter;
        private StreamAdapter decode;

        public EmbeddedImage(){}

        public EmbeddedImage(PdfImage image){
            _pdf = image;
        }

        public EmbeddedImage(string source){
            
        }

        public EmbeddedImage(byte[] data){
            
        }

        public EmbeddedImage(StreamAdapter stream){
            filter = stream;
        }

        /// <summary>
        /// Only a PdfDocumentEditor supplies values, and a null or other editor leaves every field
        /// unchanged. The fields are filled from editor getters whose names differ from theirs; for
        /// example, ObjectNumber takes GetHorizontalAlignment.
        /// </summary>
        public void LoadFrom(PageEditor editor){
            if (editor != null && (object)editor is PdfDocumentEditor){
                Position.ApplyState(((PdfDocumentEditor)(object)editor).GetCursor());
                ObjectNumber = ((PdfDocumentEditor)(object)editor).GetHorizontalAlignment();
                GenerationNumber = ((PdfDocumentEditor)(object)editor).GetVerticalAlignment();
                Title = ((PdfDocumentEditor)(object)editor).GetScaleX();
                Author = ((PdfDocumentEditor)(object)editor).GetScaleY();
                Subject = ((PdfDocumentEditor)(object)editor).GetRotation();
                Keywords = ((PdfDocumentEditor)(object)editor).GetSkewX();
                Creator = ((PdfDocumentEditor)(object)editor).GetSkewY();
            }
        }

        public PdfImage GetSource(){
            return _pdf;
        }

        /// <summary>
        /// When an image is wrapped, its Width wins, and the local width counts only when there is
        /// none, even though SetWidth updates both.
        /// </summary>
        public int GetWidth(){
            if (_pdf != null){
                return _pdf.Width;
            }
            return width;
        }

        public void SetWidth(int value){
            width = value;
            if (_pdf != null){
                _pdf.Width = value;
            }
        }

        public int GetHeight(){
            if (_pdf != null){
                return _pdf.Height;
            }
            return height;
        }

        public void SetHeight(int value){
            height = value;
            if (_pdf != null){
                _pdf.Height = value;
            }
        }

        public long GetLength(){
            if (_pdf != null){
                return _pdf.ImageData.GetLength();
            }
            return 0L;
        }

        /// <summary>
        /// Each image type is compared in turn; a type not listed, or having no wrapped image,
        /// gives an empty string.
        /// </summary>
        public String GetImageKind(){
            if (_pdf != null){
                if (_pdf.GetImageType() == PdfImageType.pitJPEG2000){
                    return "JPEG2000";
                }
                if (_pdf.GetImageType() == PdfImageType.pitJPEG){
                    return "JPEG";
                }
                if (_pdf.GetImageType() == PdfImageType.pitMask){
                    return "Mask";
                }
                if (_pdf.GetImageType() == PdfImageType.pitMaskInverted){
                    return "MaskInverted";
                }
                if (_pdf.GetImageType() == PdfImageType.pitCustom){
                    return "Custom";
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Writes go to the wrapped image's data stream; without an image the bytes are dropped
        /// without an error.
        /// </summary>
        public void WriteData(byte[] buffer, int offset, int count){
            if (_pdf != null){
                _pdf.ImageData.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// A null buffer throws here, when Length is read, before WriteData is reached.
        /// </summary>
        public void WriteBytes(byte[] buffer){
            WriteData(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing is wrapped, so callers must check
        /// for it.
        /// </summary>
        public byte[] ReadData(){
            if (_pdf != null){
                return _pdf.ImageData.ToArray();
            }
            return null;
        }

        public StreamAdapter GetFilter(){
            if (_pdf != null){
                return _pdf.GetMaskStream();
            }
            return filter;
        }

        public void SetFilter(StreamAdapter value){
            filter = value;
            if (_pdf != null){
                _pdf.SetMaskStream(value);
            }
        }

        /// <summary>
        /// For a wrapped image, GetDecode maps to the soft-mask stream and GetFilter to the mask
        /// stream.
        /// </summary>
        public StreamAdapter GetDecode(){
            if (_pdf != null){
                return _pdf.GetSoftMaskStream();
            }
            return decode;
        }

        public void SetDecode(StreamAdapter value){
            decode = value;
            if (_pdf != null){
                _pdf.SetSoftMaskStream(value);
            }
        }

        public void SetLabel(string label){
            
        }
    }
}
