/*
 * Gives a form field's dictionary a check box appearance: an AP entry whose N subdictionary maps
 * the Yes and Off states to the two supplied tiles, plus an MK entry with default BG and BC
 * colors. Both public methods run the same steps in the same order. The field dictionary is
 * fetched again through GetDictionaryAsync before each use. AP is written unconditionally, while
 * existing MK, BG and BC entries are kept as found.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace PdfSigning
{
	partial class CommentScanner : DocumentBase
	{
		/// <summary>
		/// Builds the inner state map first, wraps it under N, then attaches that wrapper as AP, so
		/// each node is complete before its parent references it.
		/// </summary>
		public async Task AddCheckBoxAppearanceAsync(PdfDocument Source, Tile YesOption, Tile OffOption)
		{
			// Keys Yes and Off are the state names a viewer picks from when the box is checked or
			// cleared.
			ConfigNode rootFolder = ConfigNode.Create(Source);
			await rootFolder.SetLinkAsync("Yes", YesOption, true);
			await rootFolder.SetLinkAsync("Off", OffOption, true);
			await rootFolder.SetEnabledAsync(true);
			
			ConfigNode childSettings = ConfigNode.Create(Source);
			await childSettings.AddEntryAsync("N", rootFolder);
			await childSettings.SetEnabledAsync(true);
			
			ConfigNode dictionary = await GetDictionaryAsync();
			await dictionary.AddEntryAsync("AP", childSettings);
			
			dictionary = await GetDictionaryAsync();
			// Passing false looks MK up without creating it, so a null result means the field has
			// no MK yet.
			ConfigNode mainFolder = await dictionary.GetNodeAsync("MK", false);
			if (mainFolder == null)
			{
				mainFolder = ConfigNode.Create(Source);
				dictionary = await GetDictionaryAsync();
				await dictionary.AddEntryAsync("MK", mainFolder);
			}

			
			// Three components of 1 give white in the RGB color space, used only when no
			// background color exists.
			PdfArray firstItem = await mainFolder.GetQuadAsync("BG", false);
			if (firstItem == null)
			{
				firstItem = PdfArray.Create(Source);
				
				await firstItem.AddIntegerAsync(1);
				await firstItem.AddIntegerAsync(1);
				await firstItem.AddIntegerAsync(1);
				await firstItem.SetEnabledAsync(true);
				await mainFolder.AddEntryAsync("BG", firstItem);
			}

			
			// Three zeros give a black border, again only when BC is absent.
			PdfArray rightItem = await mainFolder.GetQuadAsync("BC", false);
			if (rightItem == null)
			{
				rightItem = PdfArray.Create(Source);
				
				await rightItem.AddIntegerAsync(0);
				await rightItem.AddIntegerAsync(0);
				await rightItem.AddIntegerAsync(0);
				await rightItem.SetEnabledAsync(true);
				await mainFolder.AddEntryAsync("BC", rightItem);
			}

			
			// The parent dictionary is enabled last, after MK and its arrays are filled in.
			await mainFolder.SetEnabledAsync(true);
			dictionary = await GetDictionaryAsync();
			await dictionary.SetEnabledAsync(true);
		}

		/// <summary>
		/// Performs exactly the same steps as AddCheckBoxAppearanceAsync, with the same keys,
		/// defaults and order.
		/// </summary>
		public async Task InsertWidgetAsync(PdfDocument Source, Tile YesOption, Tile OffOption)
		{
			ConfigNode rootSettings = ConfigNode.Create(Source);
			await rootSettings.SetLinkAsync("Yes", YesOption, true);
			await rootSettings.SetLinkAsync("Off", OffOption, true);
			await rootSettings.SetEnabledAsync(true);
			
			ConfigNode childSettings = ConfigNode.Create(Source);
			await childSettings.AddEntryAsync("N", rootSettings);
			await childSettings.SetEnabledAsync(true);
			
			ConfigNode dictionary = await GetDictionaryAsync();
			await dictionary.AddEntryAsync("AP", childSettings);
			
			dictionary = await GetDictionaryAsync();
			ConfigNode mainSettings = await dictionary.GetNodeAsync("MK", false);
			if (mainSettings == null)
			{
				mainSettings = ConfigNode.Create(Source);
				dictionary = await GetDictionaryAsync();
				await dictionary.AddEntryAsync("MK", mainSettings);
			}

			
			// A background of white is added only if MK lacks BG.
			PdfArray leftItem = await mainSettings.GetQuadAsync("BG", false);
			if (leftItem == null)
			{
				leftItem = PdfArray.Create(Source);
				
				await leftItem.AddIntegerAsync(1);
				await leftItem.AddIntegerAsync(1);
				await leftItem.AddIntegerAsync(1);
				await leftItem.SetEnabledAsync(true);
				await mainSettings.AddEntryAsync("BG", leftItem);
			}

			
			// A black border is added only if MK lacks BC.
			PdfArray rightItem = await mainSettings.GetQuadAsync("BC", false);
			if (rightItem == null)
			{
				rightItem = PdfArray.Create(Source);
				
				await rightItem.AddIntegerAsync(0);
				await rightItem.AddIntegerAsync(0);
				await rightItem.AddIntegerAsync(0);
				await rightItem.SetEnabledAsync(true);
				await mainSettings.AddEntryAsync("BC", rightItem);
			}

			
			await mainSettings.SetEnabledAsync(true);
			dictionary = await GetDictionaryAsync();
			await dictionary.SetEnabledAsync(true);
		}
	}
}
