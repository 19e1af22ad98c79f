/*
 * Presents an ICollection through a converter. Enumeration and CopyTo hand out each item passed
 * through forwardConverter, while Count, IsSynchronized and SyncRoot come straight from the
 * wrapped collection. Null items stay null and are never passed to a converter.
 */
using System;
using System.Collections;

namespace PdfSigning2
{
	internal class ConvertingCollection : ICollection, IEnumerable
	{
		internal ConvertingCollection(ICollection a, ObjectConverter b, ObjectConverter c, bool d)
		{
			innerCollection = a;
			forwardConverter = b;
			reverseConverter = c;
			isReadOnly = d;
		}
		
		protected object ConvertForward(object a)
		{
			if (a != null)
			{
				return forwardConverter(a);
			}
			return null;
		}
		
		protected object ConvertBackward(object a)
		{
			if (a != null)
			{
				return reverseConverter(a);
			}
			return null;
		}
		
		public void CopyTo(Array array, int index)
		{
			IEnumerator enumerator = innerCollection.GetEnumerator();
			// Copying stops when either the source ends or the array is full, so items that do not
			// fit are dropped without an error.
			while (enumerator.MoveNext() && index < array.Length)
			{
				array.SetValue(ConvertForward(enumerator.Current), index++);
			}
		}
		
		public int Count
		{
			get { return innerCollection.Count; }
		}
		
		public bool IsSynchronized
		{
			get { return innerCollection.IsSynchronized; }
		}
		
		public object SyncRoot
		{
			get { return innerCollection.SyncRoot; }
		}
		
		public IEnumerator GetEnumerator()
		{
			return new WrappingEnumerator(innerCollection.GetEnumerator(), forwardConverter);
		}
		
		private ICollection innerCollection;
		
		protected bool isReadOnly;
		
		internal ObjectConverter forwardConverter;
		
		internal ObjectConverter reverseConverter;
	}
}
