/*
 * Extends the document save step so that an unencrypted or opened document's catalog ends up with
 * an AcroForm dictionary holding a Fields array, then exposes that dictionary's NeedAppearances
 * and SigFlags entries. SaveAsync2 must run first, since it is the only method here that assigns
 * Document2; until then the getters return false and 0 and the setters do nothing.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class FormUpdater : PdfDocument5
    {
        public ConfigNode Document2;

        public FormUpdater(IFormFieldOps fieldOps)
            : base(fieldOps)
        {
        }

        public override async Task SaveAsync2()
        {
            await base.SaveAsync2();
            // Skipped for an encrypted document that is not Opened, which leaves Document2 as it
            // was.
            if (!Encrypted || Opened)
            {
                ConfigNode root = await GetRootFieldAsync();
                Document2 = await root.GetNodeAsync("AcroForm", false);
                // A missing AcroForm is created with the default appearance string "/Helv 10 Tf 0
                // g" and linked into the root under AcroForm, and both nodes are passed to
                // SetEnabledAsync(true).
                if (Document2 == null)
                {
                    Document2 = ConfigNode.Create(root.GetSource());
                    await Document2.SetEncodedStringAsync("DA", "/Helv 10 Tf 0 g", false);
                    await Document2.SetEnabledAsync(true);
                    await root.AddEntryAsync("AcroForm", Document2);
                    await root.SetEnabledAsync(true);
                }

                PdfArray fields = await Document2.GetQuadAsync("Fields", false);
                // Fields is created when absent, whether the AcroForm was new or already present;
                // an existing array is kept as it is.
                if (fields == null)
                {
                    fields = PdfArray.Create(Document2.GetSource());
                    await Document2.AddEntryAsync("Fields", fields);
                    await fields.SetDirtyAsync(true);
                    await Document2.SetEnabledAsync(true);
                }
            }
        }

        public async Task<bool> GetNeedAppearancesAsync()
        {
            if (Document2 != null)
            {
                return await Document2.GetBoolAsync("NeedAppearances", false, false);
            }

            return false;
        }

        public async Task SetNeedAppearancesAsync(bool value)
        {
            if (Document2 != null)
            {
                await Document2.SetBoolAsync("NeedAppearances", value, true);
            }
        }

        public async Task<int> GetSigFlagsAsync()
        {
            if (Document2 != null)
            {
                return await Document2.GetIntAsync("SigFlags", 0, false);
            }

            return 0;
        }

        public async Task SetSigFlagsAsync(int value)
        {
            if (Document2 != null)
            {
                await Document2.SetIntAsync("SigFlags", value, true);
            }
        }
    }
}
