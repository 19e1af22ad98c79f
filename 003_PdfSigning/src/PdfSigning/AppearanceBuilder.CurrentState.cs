/*
 * Builds and caches the parts of a check box appearance for the current context's document: a font
 * and two Form XObject streams wrapped as Tile records. CreateCheckBoxAppearanceAsync calls
 * GetCurrentStateAsync so that its Font resource can refer to that font by object and generation
 * number. After a first call that sets a result, each builder returns its cached result
 * (sessionState2, lastRecord or defaultRecord) instead of building again. The isEnforced flag
 * chooses between a Type0 font found by shaping text and a ZapfDingbats Type1 font, and also
 * selects the appearance payload and the stream prefix bytes.
 */
using System;
using isp240__I7A;
using isp240__Zv;
using isp240__d1;
using SCG = System.Collections.Generic;
using SREC = System.Runtime.CompilerServices;
using isp240__Y;
using isp240__8;
using SR = System.Runtime;
using isp240__7h;
using SRIC = System.Runtime.InteropServices;
using isp240__N3;
using isp240__1U;
using isp240__h_;
using isp240__4b;
using isp240__B;
using isp240__7o;
using isp240__ury;
using isp240__2;
using PdfSigning;


namespace PdfSigning
{
    internal partial class AppearanceBuilder : PdfPageEditor
    {
        /// <summary>
        /// Returns sessionState2 once it is set. On the isEnforced path, if no shaped font has a
        /// non-empty FontFileName, sessionState2 stays null, so null is returned and the next call
        /// shapes again.
        /// </summary>
        internal async System.Threading.Tasks.Task<FontDictionary> GetCurrentStateAsync()
        {
            if (sessionState2 != null) return sessionState2;

            if (isEnforced)
            {
                // The measurer is reset, given the single character V and has its character map
                // built before Text is set. ShapeAsync then fills the fonts and transforms lists
                // from this state.
                var measurer = await context.CreateTextMeasurerAsync("Arial");
                measurer.Reset();
                measurer.Append("V");
                measurer.BuildCharMap();
                measurer.Text = "F_CheckBox";

                SCG.List<FontDictionary> fonts = new();
                SCG.List<TransformBase> transforms = new();

                await measurer.ShapeAsync(fonts, transforms, 0, isEnforced, sequenceNumber);

                // Only transforms at Position 0 are run, and only fonts whose ObjectNumber is
                // still 0 are loaded. This happens before a candidate is chosen, so the numbers
                // copied below come from loaded fonts.
                foreach (var transform in transforms)
                    if (transform.Position == 0) await transform.TransformAsync(context);

                foreach (var font in fonts)
                    if (font.ObjectNumber == 0) await font.LoadAsync(context);

                // The first font with a non-empty FontFileName wins. Only its file name, object
                // number and generation number are copied into a new Type0Font, and the loop then
                // stops.
                foreach (FontDictionary candidate in fonts)
                {
                    if (candidate.FontFileName.Length > 0)
                    {
                        sessionState2 = new Type0Font();
                        sessionState2.FontFileName = candidate.FontFileName;
                        sessionState2.ObjectNumber = candidate.ObjectNumber;
                        sessionState2.GenerationNumber = candidate.GenerationNumber;
                        break;
                    }
                }

                // This document option is set on every call that reaches this branch, whether or
                // not a font was found.
                context.Document.SetOption(130, "1.3");
                fonts = null;
                transforms = null;
            }
            else
            {
                // Otherwise the standard ZapfDingbats font is used. F_CheckBox becomes the name
                // written into the appearance's Font resources, and the font is loaded before it
                // is returned.
                sessionState2 = new Type1FontDictionary { BaseFont = "ZapfDingbats", FontFileName = "F_CheckBox" };
                await sessionState2.LoadAsync(context);
            }

            return sessionState2;
        }




        /// <summary>
        /// Returns null without a context and the cached lastRecord once built. Unlike the check
        /// box appearance, this form has no Font resource.
        /// </summary>
        internal async global::System.Threading.Tasks.Task<Tile> CreateFormXObjectAsync()
        {
            if (context == null) return null;
            if (lastRecord != null) return lastRecord;

            PdfStream2 stream = PdfStream2.CreateFor(context.Document);
            // In isEnforced mode the stream is given SecurityProviderBase.LineFeedBytes as a
            // prefix, just as in CreateCheckBoxAppearanceAsync.
            if (isEnforced) stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);

            ConfigNode streamDict = ConfigNode.Create(context.Document);
            ConfigNode resources = ConfigNode.Create(context.Document);
            await resources.SetTextAsync("ProcSet", "PDF", true);
            await resources.SetEnabledAsync(true);
            await streamDict.SetTextAsync("Filter", "FlateDecode", true);
            await streamDict.AddEntryAsync("Resources", resources);
            // BBox spans 0,0 to 10.65247,11.16791 in form space. The check box stream below uses
            // the same box.
            await streamDict.SetDoubleQuadAsync("BBox", 0, 0, 10.65247, 11.16791, true);
            await streamDict.SetTextAsync("Subtype", "Form", true);
            await streamDict.SetEnabledAsync(true);

            stream.SetDictionary(streamDict);

            // Because the dictionary declares FlateDecode, a PDF reader inflates these bytes as
            // the form's content.
            byte[] alternateState = StringUtil.HexToBytes("48896C8E4B0E80300844AFC2091A20C1CA093C89BAB11B5D787DA71F1BD318C2A41D86178476629470984C8D44824CD1E95C69230EC68A80A05256AEC383BCA5BB3157C3DFBF7E9F0ACDB468EAC00DCBA91B8849D1BAD298FA83078D1644EF7C63E9018AFBAF478001003EF62CF3");

            await stream.SetStreamDataAsync(alternateState);

            // The Tile is stored in lastRecord before ResolveObjectAsync ties the stream to it, so
            // later calls return it without rebuilding.
            lastRecord = Tile.CreateTile(context.Document);
            await PdfUtil.ResolveObjectAsync(context, stream, lastRecord);

            stream = null;
            streamDict = null;
            resources = null;

            return lastRecord;
        }

        internal async global::System.Threading.Tasks.Task<Tile> CreateCheckBoxAppearanceAsync()
        {
            if (context == null) return null;
            if (defaultRecord != null) return defaultRecord;

            PdfStream2 stream = PdfStream2.CreateFor(context.Document);
            if (isEnforced) stream.SetPrefixBytes(SecurityProviderBase.LineFeedBytes);

            ConfigNode streamDict = ConfigNode.Create(context.Document);
            ConfigNode resources = ConfigNode.Create(context.Document);
            ConfigNode fontDict;

            await resources.SetTextAsync("ProcSet", "PDF", true);

            // The font must be resolved first. Its ObjectNumber, GenerationNumber and FontFileName
            // become the reference and the name written into the Font resource dictionary.
            FontDictionary font = await GetCurrentStateAsync();
            fontDict = ConfigNode.Create(context.Document);
            await PdfUtil.WriteNamedRefAsync(fontDict, context, font.ObjectNumber, font.GenerationNumber, font.FontFileName);

            await fontDict.SetEnabledAsync(true);
            await resources.AddEntryAsync("Font", fontDict);
            await resources.SetEnabledAsync(true);

            await streamDict.SetTextAsync("Filter", "FlateDecode", true);
            await streamDict.AddEntryAsync("Resources", resources);
            await streamDict.SetDoubleQuadAsync("BBox", 0, 0, 10.65247, 11.16791, true);
            await streamDict.SetTextAsync("Subtype", "Form", true);
            await streamDict.SetEnabledAsync(true);

            stream.SetDictionary(streamDict);

            byte[] alternateState;
            // The payload is picked by the same isEnforced flag that decided which font
            // GetCurrentStateAsync returned.
            if (isEnforced)
            {
                alternateState = StringUtil.HexToBytes("789C5C8ECD8EC230" +
                    "0C84EF798A7982E0B84DDA4888431170D90B52A43DEE016811501070601F1FA73F515559B5DC99F1171B34202943DA5" +
                    "9B630461B5778BC4EA841DA124BC048B5B1536FDEE0877412CA5EF0E33F4F47961E6985652FB8D9729B0489C5A7C695" +
                    "813919135368D849F4136FECBE1954EE7FE3D9815CEF14C9F8C55DD61B54412DB67FEBF3E970AD1EFFC8116A956997" +
                    "E58C5C337B8F7014A1B48CF0A39644D6AD102E6A1314F65F000000FFFF05C081000000000090FF6B00" +
                    "765C41F5");
            } else
            {
                alternateState = StringUtil.HexToBytes("789C5C8E3DCFC230" +
                    "0C84F7FC8A1B6109899BA4CD5A042C2C489118DFE1A52D020A0206F8F938FD88AACAAAE5DE9D9F58A381E2D24A3A4B16" +
                    "5A4BED728F57851A4A5A451CD05C6DECAA376FF0433A09452FF8F19FA623718FB4DC9267DC6CB94D02C7E253E3CAC09C8C8" +
                    "9C934EC38FA893776DF0CCAF7BFF1EC40AE77F2641C71E7F5066510ABEDDFFA5CFD5FCBC71706A116997499211849E43DC2" +
                    "8985C212C25E2CCC12E1223641E0F0030000FFFF05C081000000000090FF6B00B019" +
                    "4135");
            }

            await stream.SetStreamDataAsync(alternateState);

            // Caching in defaultRecord means the font lookup and stream construction run only
            // while this field is still null.
            defaultRecord = Tile.CreateTile(context.Document);
            await PdfUtil.ResolveObjectAsync(context, stream, defaultRecord);

            stream = null;
            streamDict = null;
            resources = null;
            fontDict = null;

            return defaultRecord;
        }
    }
}
