/*
 * Extends the base profile settings with one extra text field that is stored in the node under the
 * key REx. It is written after all the base entries and read back after the base fields are
 * filled.
 */
namespace PdfSigning {
    internal class ExtendedProfileSettings : ProfileSettings {
        public string Extra = "";
        public override async System.Threading.Tasks.Task<ConfigNode> LoadAsync(PdfDocument2 document) {
            ConfigNode node = await base.LoadAsync(document);
            // An empty Extra adds no REx entry, so IsEmpty and the node stay consistent.
            if (Extra.Length > 0) {
                ByteBuffer2 buffer = new ByteBuffer2();
                PdfUtil.WriteTextString(Extra, buffer);
                await node.SetFromWriterAsync("REx", buffer, false);
            }
            return node;
        }
        public override async System.Threading.Tasks.Task SaveAsync(ConfigNode node) {
            // The base call invokes the virtual Reset, which here also clears Extra before REx is
            // decoded into it.
            await base.SaveAsync(node);
            ByteBuffer2 buffer = new ByteBuffer2();
            await node.WriteToAsync("REx", false, buffer);
            Extra = PdfUtil.DecodeTextString(buffer.ToArray());
        }
        public override void Reset() {
            base.Reset();
            Extra = "";
        }
        public override bool IsEmpty() {
            return base.IsEmpty() && Extra.Length == 0;
        }
    }
}
