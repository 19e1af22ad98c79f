/*
 * Stores vertical metrics for CID codes in five parallel lists and writes them as a PDF W2 array.
 * Each entry is either a single code, recorded with a last code of 0, or a code range, and
 * BuildVerticalArray emits entries in insertion order.
 */
using PdfSigning2.Core;

namespace PdfSigning2
{
	internal class VerticalMetricsArray : CloneableBase
	{
		#region Fields

		System.Collections.Generic.IList<int> _firstCodes = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _lastCodes = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _verticalWidths = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _positionsX = new System.Collections.Generic.List<int>();
		System.Collections.Generic.IList<int> _positionsY = new System.Collections.Generic.List<int>();

		#endregion

		#region Methods

		public int VerticalEntryCount()
		{
			return _firstCodes.Count;
		}

		public void AddDefaultMetrics(int code, int verticalWidth, int positionX, int positionY)
		{
			// Passes 0 as the last code, the marker BuildVerticalArray reads as a single code.
			AddMetrics(code, 0, verticalWidth, positionX, positionY);
		}

		/// <summary>
		/// A lastCode of 0 makes this a single-code entry whatever firstCode is.
		/// </summary>
		public void AddMetrics(int firstCode, int lastCode, int verticalWidth, int positionX, int positionY)
		{
			_firstCodes.Add(firstCode);
			_lastCodes.Add(lastCode);
			_verticalWidths.Add(verticalWidth);
			_positionsX.Add(positionX);
			_positionsY.Add(positionY);
		}

		public PdfArray BuildVerticalArray(AcroFormSigner signer)
		{
			PdfArray array = PdfArray.Create(signer.Document);
			array.SetFormatted(false);

			for (int i = 0; i < VerticalEntryCount(); ++i)
			{
				// Single codes are not merged: each becomes c [w vx vy] with its own three-number
				// array, so code 5 with 900, 500, 880 gives 5 [900 500 880]. Ranges are written
				// flat as first last w vx vy.
				if (_lastCodes[i] == 0)
				{
					PdfReal value = PdfReal.Create(signer.Document);
					value.SetInt(_firstCodes[i]);
					array.Add(value);

					PdfArray metrics = PdfArray.Create(signer.Document);
					metrics.SetFormatted(true);

					PdfHelper.WriteIntegerObject(metrics, _verticalWidths[i]);
					PdfHelper.WriteIntegerObject(metrics, _positionsX[i]);
					PdfHelper.WriteIntegerObject(metrics, _positionsY[i]);

					array.Add(metrics);
				}
				else
				{
					PdfReal value = PdfReal.Create(signer.Document);
					value.SetInt(_firstCodes[i]);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_lastCodes[i]);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_verticalWidths[i]);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_positionsX[i]);
					array.Add(value);

					value = PdfReal.Create(signer.Document);
					value.SetInt(_positionsY[i]);
					array.Add(value);
				}
			}

			array.SetFormatted(true);

			return array;
		}

		#endregion
	}
}
