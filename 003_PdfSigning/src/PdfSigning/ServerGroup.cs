/*
 * Holds a label and its string items, with Count set to the array length at construction.
 */
namespace PdfSigning
{
	class ServerGroup
	{
		public int Count = 0;
		public string Label = "";
		public string[] Items = new string[0];

		internal ServerGroup(string command, string[] keys)
		{
			this.Label = command;
			this.Count = keys.Length;
			this.Items = keys;
		}
	}
}// namespace PdfSigning
