/*
 * Collects the widget tiles found under Trailer/Root/Pages and answers questions about them.
 * GetWidgetsAsync builds the list that both the index lookup and the match search walk; the match
 * search compares tiles against this scanner's own resolved dictionary. Other helpers test whether
 * a page's Annots array holds a given object, pick the non-Off appearance state name, and add a
 * named reference to a page node only when that key is missing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PdfSigning {
  internal partial class CommentScanner : DocumentBase {

    internal async Task EnsurePageEntryAsync(PdfDocument5 pages, string key, int firstIndex, int lastIndex)
    {
      // Uses the scanner's pageIndex rather than a parameter; out-of-range values make the call do
      // nothing.
      if (pageIndex <= -1 || pageIndex >= pages.Pages2.Count) {
        return;
      }
      ConfigNode page = await pages.Pages2[pageIndex].GetPageNodeAsync();
      // An existing entry under key is left untouched, so repeat calls never overwrite it.
      if (await page.GetNodeAsync(key, false) != null) {
        return;
      }
      await PdfUtil.WriteNamedRefAsync(await pages.Pages2[pageIndex].GetPageNodeAsync(), pages, firstIndex, lastIndex, key);
      await (await pages.Pages2[pageIndex].GetPageNodeAsync()).SetEnabledAsync(true);
    }

    internal static async Task<bool> HasAnnotationAsync(Tile page, ConfigNode target)
    {
      PdfObject terminal = await page.GetTerminalAsync();
      // Only a terminal of type 4 is read as a ConfigNode with an Annots array; any other terminal
      // counts as having no annotation.
      if (!PdfObject.IsType(terminal, 4)) {
        return false;
      }
      PdfArray annots = await ((ConfigNode)terminal).GetQuadAsync("Annots", false);
      if (annots != null) {
        for (int index = 0; index < annots.GetCount(); index++) {
          // This is an identity comparison, so a distinct object with equal contents does not
          // match.
          if (ReferenceEquals(await annots.GetItemAsync(index, true), target)) {
            return true;
          }
        }
      }
      return false;
    }

    internal async Task<Tile> GetWidgetAsync(PdfDocument document, int pageIndex, bool throwIfMissing)
    {
      List<Tile> widgets = await GetWidgetsAsync(document);
      if (widgets != null && pageIndex >= 0 && pageIndex < widgets.Count) {
        return widgets[pageIndex];
      }
      if (throwIfMissing) {
        // An empty widget list or an index outside 0..Count-1 lands here, raising code 1203 or
        // returning null as requested.
        throw new PdfException(1203, "Page index is out of bounds.");
      }
      return null;
    }

    internal async Task<int> FindWidgetIndexAsync(PdfDocument document, PdfObject target, List<int> matches)
    {
      int firstMatch = -1;
      List<Tile> pageList = await GetWidgetsAsync(document);
      if (pageList != null) {
        for (int position = 0; position < pageList.Count; position++) {
          if (target != null) {
            // Type-12 targets match by row and column; other targets match only by identity with
            // the tile's terminal object.
            if (PdfObject.IsType(target, 12)) {
              Tile targetTile = (Tile)target;
              if (pageList[position].GetRow() == targetTile.GetRow() && pageList[position].GetColumn() == targetTile.GetColumn()) {
                return position;
              }
              continue;
            }
            if (ReferenceEquals(await pageList[position].GetTerminalAsync(), target)) {
              return position;
            }
            continue;
          }
          // With no target, every tile matching this scanner's dictionary counts. The first index
          // is returned and later ones are appended to matches, e.g. hits at 1 and 4 return 1 and
          // add 4.
          ConfigNode dictionary = await GetDictionaryAsync();
          if (await MatchesWidgetAsync(dictionary, pageList[position])) {
            if (firstMatch == -1) {
              firstMatch = position;
            } else {
              matches.Add(position);
            }
          }
        }
      }
      return firstMatch;
    }

    internal async Task<List<Tile>> GetWidgetsAsync(PdfDocument document)
    {
      List<Tile> collected = new List<Tile>();
      ConfigNode root = await document.Trailer.GetNodeAsync("Root", false);
      if (root != null) {
        ConfigNode pagesNode = await root.GetNodeAsync("Pages", false);
        if (pagesNode != null) {
          await CollectWidgetsAsync(pagesNode, collected);
        }
      }
      // Returns an empty list, not null, when Root or Pages is absent.
      return collected;
    }

    internal static async Task<string> GetOnStateAsync(ConfigNode source)
    {
      ConfigNode appearanceDict = await source.GetNodeAsync("AP", false);
      if (appearanceDict != null) {
        ConfigNode normal = await appearanceDict.GetNodeAsync("N", false);
        // Only a two-entry appearance dictionary is read, returning the name that isn't "Off",
        // e.g. {Off, On} gives "On".
        if (normal != null && normal.ChildCount() == 2) {
          for (int i = 0; i < normal.ChildCount(); i++) {
            if (!StringUtil.AreEqual(normal.GetNameAt(i), "Off")) {
              return normal.GetNameAt(i);
            }
          }
        }
        ConfigNode down = await appearanceDict.GetNodeAsync("D", false);
        if (down != null && down.ChildCount() == 2) {
          for (int i = 0; i < down.ChildCount(); i++) {
            if (!StringUtil.AreEqual(down.GetNameAt(i), "Off")) {
              return down.GetNameAt(i);
            }
          }
        }
      }
      // Falls back to "Yes" when neither N nor D yields a name.
      return "Yes";
    }

    internal async Task<ConfigNode> GetDictionaryAsync()
    {
      // Without a bound node there is nothing to resolve.
      if (node == null) {
        return null;
      }
      return (ConfigNode)await node.GetTerminalAsync();
    }
  }
}
