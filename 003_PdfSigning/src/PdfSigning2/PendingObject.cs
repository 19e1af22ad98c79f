using System.Collections.Generic;

namespace PdfSigning2
{
	/// <summary>
	/// One entry of the catalog's /Requirements array: the requirement type (/S) and the scripts of
	/// its requirement handlers (/RH).
	/// </summary>
	internal class PendingObject
	{
		private string kind = "";
		private readonly List<ScriptEntry2> scripts = new List<ScriptEntry2>();

		public void SetKind(string value)
		{
			kind = value ?? "";
		}

		public string GetKind()
		{
			return kind;
		}

		public void AddScript(ScriptEntry2 entry)
		{
			scripts.Add(entry);
		}

		public IList<ScriptEntry2> GetScripts()
		{
			return scripts;
		}
	}

	/// <summary>A requirement handler: its type (/S) and script text (/Script).</summary>
	internal class ScriptEntry2
	{
		public string Kind = "";
		public string Script = "";
	}
}
