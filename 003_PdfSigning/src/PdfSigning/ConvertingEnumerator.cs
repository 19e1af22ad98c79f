/*
 * Wraps an enumerator so that Current runs each non-null element through the given transform on
 * every read, leaving nulls as they are; moving and resetting go straight to the wrapped
 * enumerator.
 */
using System;
using System.Collections;

namespace PdfSigning {
	internal class ConvertingEnumerator : IEnumerator {
		private IEnumerator source;
		private ObjectTransform converter;

		internal ConvertingEnumerator(IEnumerator source, ObjectTransform converter) {
			this.source = source;
			this.converter = converter;
		}

		protected Object ConvertCurrent(Object value) {
			if (value != null) {
				return converter(value);
			}

			return null;
		}

		public object Current {
			get {
				return ConvertCurrent(source.Current);
			}
		}

		public bool MoveNext() {
			return source.MoveNext();
		}

		public void Reset() {
			source.Reset();
		}
	}
}
