/*
 * Copies PDF objects into the current document and writes images, raw content and text runs onto
 * the page chosen by Cursor. EmbedResourceAsync turns a source Tile into a new target Tile,
 * recording a key-based mapping so a repeated request returns the earlier target. The write
 * methods share the bounds array that ComputeBounds fills before each placement, and each sets
 * isExtended when done. When isEnforced is on, colour use can add a GTS_PDFA1 output intent.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace PdfSigning {
  internal partial class DocumentProcessor : PdfPageEditor, IFieldOptions {
    private async Task<Tile> EmbedResourceAsync(string key, Tile source, bool shared, bool deepCopy)
    {
      // A mapping found for this key and source is reused, so the same source is copied only once
      // per key.
      Tile target = FindMapping(key, source, shared);
      if (target != null)
      {
        return target;
      }
      PdfObject terminal = await source.GetTerminalAsync();
      target = Tile.CreateTile(context.Document);
      if (terminal is PdfArray sourceArray)
      {
        PdfArray array = PdfArray.Create(context.Document);
        await PdfUtil.ResolveObjectAsync(context, array, target);
        // The mapping is recorded before the contents are merged, so the target is already
        // registered while nested entries are copied.
        AddMapping(key, source, target, shared);
        await MergeAsync(key, sourceArray, array, shared, deepCopy);
      }
      else if (terminal is ConfigNode sourceNode)
      {
        ConfigNode node = ConfigNode.Create(context.Document);
        await PdfUtil.ResolveObjectAsync(context, node, target);
        AddMapping(key, source, target, shared);
        await CopyAsync(key, sourceNode, node, shared);
      }
      else if (terminal is PdfStream2 sourceStream)
      {
        PdfStream2 stream = PdfStream2.CreateFor(context.Document);
        if (isEnforced)
        {
          // Under enforcement the new stream gets the line-feed prefix bytes before it is resolved
          // into the target.
          stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);
        }
        await PdfUtil.ResolveObjectAsync(context, stream, target);
        AddMapping(key, source, target, shared);
        ConfigNode dictionary = ConfigNode.Create(context.Document);
        await CopyAsync(key, sourceStream.GetDictionary(), dictionary, shared);
        if (isEnforced)
        {
          // The colour test runs on the decoded bytes, but the stream keeps the raw extracted
          // content set below, so filters and encoding carry over unchanged.
          byte[] decoded = await sourceStream.GetDecodedBytesAsync();
          if (ContainsFillColor(decoded))
          {
            await AddOutputIntentAsync("GTS_PDFA1", context);
          }
        }
        stream.SetDictionary(dictionary);
        byte[] content = await sourceStream.ExtractStreamContentAsync();
        await stream.SetStreamDataAsync(content);
      }
      else
      {
        // Any other terminal type is copied through ApplyAsync rather than rebuilt here.
        PdfObject copy = await ApplyAsync(context.Document, terminal);
        await PdfUtil.ResolveObjectAsync(context, copy, target);
        AddMapping(key, source, target, shared);
      }
      return target;
    }

    /// <summary>
    /// Rebuilds a scalar source value as a fresh object in the given document. Any other type, such
    /// as arrays or dictionaries, falls through and returns null.
    /// </summary>
    private static async Task<PdfObject> ResolveElementAsync(PdfObject source, PdfDocument document)
    {
      PdfObject copy = null;
      if (source is RoutePath sourcePath)
      {
        RoutePath path = RoutePath.Create(document);
        path.SetPath(sourcePath.Path());
        copy = path;
      }
      else if (source is NumericField sourceNumber)
      {
        NumericField number = NumericField.Create(document);
        copy = number;
        await number.SetDoubleAsync(sourceNumber.AsDouble());
      }
      else if (source is PdfString sourceString)
      {
        PdfString text = PdfString.Read(document);
        copy = text;
        await text.WriteEncodedAsync(sourceString.DecodeValue());
      }
      else if (source is PdfBoolean sourceBoolean)
      {
        PdfBoolean flag = PdfBoolean.Read(document);
        copy = flag;
        await flag.WriteBoolAsync(sourceBoolean.IsTrue());
      }
      else if (source is SearchQuery sourceQuery)
      {
        SearchQuery query = SearchQuery.Create(document);
        copy = query;
        TextBuilder builder = new TextBuilder();
        sourceQuery.AppendQuery(builder);
        await query.SendQueryAsync(builder.GetText());
      }
      else if (source is PdfNull)
      {
        copy = PdfNull.Read(document);
      }
      return copy;
    }

    private async Task WriteImageAsync(int width, int height, string format, byte[] data)
    {
      PageRewriter page = model.Pages[Cursor.GetPageIndex()];
      page.AddToken("q");
      // ComputeBounds leaves its result in bounds, which is then scaled to image size. For
      // example, {1,0,0,1} with width 200 and height 100 becomes {200,0,0,100}.
      ComputeBounds(width, height);
      bounds[0] = bounds[0] * width;
      bounds[1] = bounds[1] * width;
      bounds[2] = bounds[2] * height;
      bounds[3] = bounds[3] * height;
      page.AddTransformValues(bounds);
      ImageXObject image = page.AddAnnotation("", null);
      image.Width = width;
      image.Height = height;
      // Format matching is by substring after invariant lower-casing, so "image/JPEG2000-Gray"
      // selects JPEG2000 and the Gray colour space. Unmatched formats default to JPEG and RGB.
      format = format.ToLower(CultureInfo.InvariantCulture);
      if (format.IndexOf("jpeg2000", StringComparison.Ordinal) >= 0)
      {
        image.SetImageType(ImageType.pitJPEG2000);
      }
      else if (format.IndexOf("custom", StringComparison.Ordinal) >= 0)
      {
        image.SetImageType(ImageType.pitCustom);
      }
      else
      {
        image.SetImageType(ImageType.pitJPEG);
      }
      // Bit depth is fixed at 8 for every format.
      image.BitsPerComponent = 8;
      if (format.IndexOf("gray", StringComparison.Ordinal) >= 0)
      {
        image.SetColorSpaceName("Gray");
      }
      else if (format.IndexOf("cmyk", StringComparison.Ordinal) >= 0)
      {
        image.SetColorSpaceName("CMYK");
      }
      else
      {
        image.SetColorSpaceName("RGB");
      }
      image.Data.SetBytes(data);
      page.AddRawContent("").SetImage(image);
      // The closing Q pairs with the q written before the transform, so the image's matrix does
      // not affect later content.
      page.AddToken("Q");
      isExtended = true;
    }

    private async Task WriteContentAsync(byte[] content)
    {
      PageRewriter page = model.Pages[Cursor.GetPageIndex()];
      ComputeBounds(0d, 0d);
      page.AddTransformValues(bounds);
      // The bytes are added as a single token string, with no parsing or validation of operators.
      page.AddToken(ContentStreamParser.BytesToString(content));
      if (isEnforced && ContainsFillColor(content))
      {
        await AddOutputIntentAsync("GTS_PDFA1", context);
      }
      isExtended = true;
    }

    private async Task WriteTextRunAsync(string text)
    {
      PageRewriter page = model.Pages[Cursor.GetPageIndex()];
      TextBlock block = page.AddTextBlock();
      int textWidth = await model.MeasureTextAsync(text, Content.GetFontName());
      // The measured width is in thousandths of the font size. For example, 2500 at size 12 gives
      // a width of 30 and a height of 12.
      ComputeBounds(textWidth / 1000d * Content.GetFontSize(), Content.GetFontSize());
      block.AddTextMatrixValues(bounds);
      FontOperator font = block.AddFont("", Content.GetFontSize(), "Tf");
      // CMYK fill is used only under enforcement on a page that already has a CMYK colour space.
      // Otherwise the RGB colour is written.
      if (isEnforced && page.HasCmykColorSpace())
      {
        block.AddNumericValues("k", Content.GetCmykColor());
      }
      else
      {
        block.AddNumericValues("rg", Content.GetRgbColor());
      }
      TextString textString = page.CreateContentStream("", font);
      textString.SetDecodedText(text);
      textString.SetFontInfo(page.GetOrAddResource(Content.GetFontName()));
      block.AddOperation("TJ", null, textString);
      // Under enforcement, RGB text on a page without a CMYK colour space adds the output intent.
      if (isEnforced && !page.HasCmykColorSpace())
      {
        await AddOutputIntentAsync("GTS_PDFA1", model);
      }
      isExtended = true;
    }

    private async Task FlushPageAsync()
    {
      await ClearRowAsync(-1);
    }

    private async Task<string> ReadCopyFlagAsync(ConfigLine line)
    {
      // For this option, a bare key returns the stored resourceKinds. A line with a value replaces
      // it and returns an empty string.
      if (line.HasName("PageCopyByRefElements"))
      {
        if (line.IsBareKey())
        {
          return resourceKinds;
        }
        resourceKinds = line.GetValue();
        return "";
      }
      // Every other option name is handled by LookupBaseAsync.
      return await LookupBaseAsync(line);
    }
  }
}
