/*
 * Plain holder for an enabled flag, a label and six string lists; every list starts empty, so
 * callers can add to it at once.
 */
using System.Collections.Generic;

namespace PdfSigning
{
	internal class ValidationOptions
	{
		public bool Enabled;

		public IList<string> Entries=new List<string>();

		public IList<string> Aliases=new List<string>();

		public IList<string> Tags=new List<string>();

		public IList<string> Paths=new List<string>();

		public IList<string> Hosts=new List<string>();

		public IList<string> Keys=new List<string>();

		public string Label="";
	}
}
