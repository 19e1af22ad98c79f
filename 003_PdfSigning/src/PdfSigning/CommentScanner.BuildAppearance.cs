/*
 * Builds the field's appearance entries: a node mapping the state name held in title to YesOption
 * and "Off" to OffOption is nested under "N" of a new node, which is stored as "AP" in the
 * dictionary from GetDictionaryAsync. It then makes sure an "MK" node exists and fills "BG" and
 * "BC" only when each is absent, so existing colours are kept.
 */
using System.Threading.Tasks;

namespace PdfSigning {
    internal partial class CommentScanner : DocumentBase {

        private async Task BuildAppearanceAsync(PdfDocument Source, Tile YesOption, Tile OffOption) {
            var rootFolder = ConfigNode.Create(Source);
            await rootFolder.SetLinkAsync(title, YesOption, true);

            await rootFolder.SetLinkAsync("Off", OffOption, true);

            await rootFolder.SetEnabledAsync(true);

            var childSettings = ConfigNode.Create(Source);
            // The state node is filled and enabled before it is nested under "N", the normal
            // appearance key.
            await childSettings.AddEntryAsync("N", rootFolder);

            await childSettings.SetEnabledAsync(true);

            var dictionary = await GetDictionaryAsync();
            await dictionary.AddEntryAsync("AP", childSettings);

            var dictionary1 = await GetDictionaryAsync();
            ConfigNode mainFolder = await dictionary1.GetNodeAsync("MK", false);
            // When the lookup yields null, a new "MK" node is created and attached so the colour
            // checks below have a node to write into.
            if (mainFolder == null) {
                mainFolder = ConfigNode.Create(Source);
                var dictionary2 = await GetDictionaryAsync();
                await dictionary2.AddEntryAsync("MK", mainFolder);
            }

            PdfArray firstItem = await mainFolder.GetQuadAsync("BG", false);
            if (firstItem == null) {
                firstItem = PdfArray.Create(Source);
                // Three components of 1 give a white background in RGB.
                await firstItem.AddAsync(1);
                await firstItem.AddAsync(1);
                await firstItem.AddAsync(1);
                await firstItem.CommitAsync(true);
                await mainFolder.AddEntryAsync("BG", firstItem);
            }

            PdfArray rightItem = await mainFolder.GetQuadAsync("BC", false);
            if (rightItem == null) {
                rightItem = PdfArray.Create(Source);
                // Three components of 0 give a black border in RGB.
                await rightItem.AddAsync(0);
                await rightItem.AddAsync(0);
                await rightItem.AddAsync(0);
                await rightItem.CommitAsync(true);
                await mainFolder.AddEntryAsync("BC", rightItem);
            }

            await mainFolder.SetEnabledAsync(true);

            var dictionary3 = await GetDictionaryAsync();
            await dictionary3.SetEnabledAsync(true);
        }

        private async Task ApplyOptionsAsync(Tile options) {
            // Replaces the stored tile and redraws from it.
            node = options;
            await RefreshAsync();
        }
    }
}
