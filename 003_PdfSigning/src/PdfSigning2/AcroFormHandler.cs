/*
 * Makes sure the document catalog has an interactive-form dictionary with a Fields array, and
 * creates either one when it is missing. It also reads and writes that dictionary's
 * NeedAppearances and SigFlags entries. Reset2 must run before the accessors because they read the
 * AcroForm field that Reset2 fills. While AcroForm is null, the getters return false or zero and
 * the setters do nothing.
 */
using PdfSigning2;

namespace PdfSigning2{
    internal class AcroFormHandler : PageContentProcessor{
        public PdfDictionary AcroForm;

        public AcroFormHandler(IChainBuilder builder): base(builder) {}

        public override void Reset2(){
            base.Reset2();
            // For an encrypted document without field names, AcroForm is not reassigned and no
            // form entries are created, so the accessors may keep working on null.
            if (IsEncrypted && !IncludeFieldNames){
                return;
            }
            PdfDictionary catalog = GetCatalog();
            AcroForm = catalog.GetDictionary("AcroForm", false);
            if (AcroForm == null){
                // A new form gets a default appearance string and is flagged for rebuild, along
                // with the catalog that now references it.
                AcroForm = PdfDictionary.Create(catalog.GetDocument());
                AcroForm.SetStringBytes("DA", "/Helv 10 Tf 0 g", false);
                AcroForm.SetAutoRebuild(true);
                catalog.AddEntry("AcroForm", AcroForm);
                catalog.SetAutoRebuild(true);
            }
            PdfArray fields = AcroForm.GetArray("Fields", false);
            if (fields == null){
                fields = PdfArray.Create(AcroForm.GetDocument());
                AcroForm.AddEntry("Fields", fields);
                fields.SetFormatted(true);
                AcroForm.SetAutoRebuild(true);
            }
        }

        public bool GetNeedAppearances(){
            return AcroForm != null && AcroForm.GetBoolean("NeedAppearances", false, false);
        }

        public void SetNeedAppearances(bool value){
            if (AcroForm != null){
                AcroForm.SetBoolean("NeedAppearances", value, true);
            }
        }

        public int GetSigFlags(){
            if (AcroForm != null){
                return AcroForm.GetInteger("SigFlags", 0, false);
            }
            return 0;
        }

        public void SetSigFlags(int value){
            if (AcroForm != null){
                AcroForm.SetInteger("SigFlags", value, true);
            }
        }
    }
}
