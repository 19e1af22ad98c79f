/*
 * Groups four profile sections (App, Filter, PubSec and the preview stage) and converts them to
 * and from a config node. RunAsync writes each non-empty section under its key, storing the
 * preview under "SigQ", then enables the node. ApplyAsync resets every section and reloads each
 * one whose key holds a value that passes the type check. AreAllValid is true only when all four
 * sections are empty.
 */
using System.Threading.Tasks;

namespace PdfSigning
{
	internal class ValidationPipeline : DocumentBase
	{
		public ExtendedProfileSettings App=new ExtendedProfileSettings();

		public ProfileSettings Filter=new ProfileSettings();

		public ProfileSettings PubSec=new ProfileSettings();

		public PreviewStage Preview=new PreviewStage();

		public void ResetAll()
		{
			App.Reset();
			Filter.Reset();
			PubSec.Reset();
			Preview.Reset();
		}

		public bool AreAllValid()
		{
			return App.IsEmpty()&&Filter.IsEmpty()&&PubSec.IsEmpty()&&Preview.IsEmpty();
		}

		/// <summary>
		/// Empty sections get no key, so applying the result leaves those sections in their reset
		/// state.
		/// </summary>
		public async Task<ConfigNode> RunAsync(PdfDocument2 document)
		{
			ConfigNode node=ConfigNode.Create(document.Document);
			if (!Filter.IsEmpty())
			{
				await node.AddEntryAsync("Filter",await Filter.LoadAsync(document));
			}

			if (!PubSec.IsEmpty())
			{
				await node.AddEntryAsync("PubSec",await PubSec.LoadAsync(document));
			}

			if (!App.IsEmpty())
			{
				await node.AddEntryAsync("App",await App.LoadAsync(document));
			}

			if (!Preview.IsEmpty())
			{
				await node.AddEntryAsync("SigQ",await Preview.LoadAsync(document));
			}

			await node.SetEnabledAsync(true);
			return node;
		}

		/// <summary>
		/// Resetting first means a key missing from the node, or holding another type, clears that
		/// section instead of keeping older values.
		/// </summary>
		public async Task ApplyAsync(ConfigNode node)
		{
			App.Reset();
			Filter.Reset();
			PubSec.Reset();
			Preview.Reset();
			PdfObject app=await node.FindValueAsync("App");
			if (PdfObject.IsType(app,4))
				await App.SaveAsync((ConfigNode) app);
			PdfObject filter=await node.FindValueAsync("Filter");
			if (PdfObject.IsType(filter,4))
				await Filter.SaveAsync((ConfigNode) filter);
			PdfObject pubSec=await node.FindValueAsync("PubSec");
			if (PdfObject.IsType(pubSec,4))
				await PubSec.SaveAsync((ConfigNode) pubSec);
			PdfObject preview=await node.FindValueAsync("SigQ");
			if (PdfObject.IsType(preview,4))
				await Preview.SaveAsync((ConfigNode) preview);
		}

		/// <summary>
		/// Items is appended to, not replaced, so repeated calls add up entries until App is reset.
		/// </summary>
		public void ConfigureApp(string name,int revision,string extra,string item)
		{
			App.Name=name;
			App.Revision=revision;
			App.Extra=extra;
			App.Items.Add(item);
		}

		public void ConfigureFilter(string name,Asn1Time data,int revision)
		{
			Filter.Name=name;
			Filter.Data=data;
			Filter.Revision=revision;
		}

		public void ConfigurePubSec(Asn1Time data,int revision)
		{
			PubSec.Data=data;
			PubSec.Revision=revision;
		}

		public void ConfigurePreview(int revision,bool strict)
		{
			Preview.Revision=revision;
			// Sets PreviewDone, so the Preview flag is written.
			Preview.Strict=strict;
			Preview.PreviewDone=true;
		}
	}
}
