/*
 * Presents a wrapped collection with each non-null element passed through a forward transform:
 * CopyTo and the enumerator convert elements on the way out, nulls stay null, and Count,
 * IsSynchronized and SyncRoot come straight from the wrapped collection. The reverse transform is
 * used only by ConvertBackward, and the read-only flag is just stored.
 */
using System; 
using System.Collections;

namespace PdfSigning {
	internal class ConvertingCollection : ICollection {
		internal ConvertingCollection(ICollection source, ObjectTransform forward, ObjectTransform reverse, bool readOnly) {
			this.source = source;
			forwardConverter = forward;
			reverseConverter = reverse;
			isReadOnly = readOnly;
		}

		protected Object ConvertForward(Object value) {
			if (value != null) {
				return forwardConverter(value);
			}

			return null;
		}

		protected Object ConvertBackward(Object value) {
			if (value != null) {
				return reverseConverter(value);
			}

			return null;
		}

		public void CopyTo(Array array, int index) {
			var enumerator = source.GetEnumerator();
			// Stops when the array is full instead of throwing, so a short array receives only the
			// first converted elements.
			while (enumerator.MoveNext() && index < array.Length) {
				array.SetValue(ConvertForward(enumerator.Current), index++);
			}
		}

		public int Count {
			get {
				return source.Count;
			}
		}

		public bool IsSynchronized {
			get {
				return source.IsSynchronized;
			}
		}

		public Object SyncRoot {
			get {
				return source.SyncRoot;
			}
		}

		public IEnumerator GetEnumerator() {
			return new ConvertingEnumerator(source.GetEnumerator(), forwardConverter);
		}

		private ICollection source;
		protected bool isReadOnly;
		internal ObjectTransform forwardConverter;
		internal ObjectTransform reverseConverter;
	}
}
