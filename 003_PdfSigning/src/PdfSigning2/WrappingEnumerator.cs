/*
 * Wraps an IEnumerator so that Current passes each item through the converter, recomputed on every
 * read. MoveNext and Reset go straight to the wrapped enumerator, and null items stay null.
 */
using System.Collections;

namespace PdfSigning2
{
	internal class WrappingEnumerator : IEnumerator
	{
		internal WrappingEnumerator(IEnumerator a, ObjectConverter b)
		{
			innerEnumerator = a;
			converter = b;
		}
		
		protected object ConvertItem(object a)
		{
			if (a != null)
			{
				return converter(a);
			}
			return null;
		}
		
		public object Current
		{
			get { return ConvertItem(innerEnumerator.Current); }
		}
		
		public bool MoveNext()
		{
			return innerEnumerator.MoveNext();
		}
		
		public void Reset()
		{
			innerEnumerator.Reset();
		}
		
		private IEnumerator innerEnumerator;
		
		private ObjectConverter converter;
	}
}
