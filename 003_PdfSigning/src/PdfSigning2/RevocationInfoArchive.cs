/*
 * Gathers revocation evidence for a signature: CRL and OCSP entries, each deduplicated by
 * comparing raw encoded bytes, plus two lists of other data. The byte-based adders ignore null or
 * empty input, parse the rest through PdfHelper and report any exception through the optional
 * logger instead of throwing. MergeFrom copies another archive's four lists into this one,
 * optionally clearing first.
 */
using System;
using System.Collections.Generic;
using PdfSigning2.Core;

namespace PdfSigning2
{
	class RevocationInfoArchive : CloneableBase
	{
		#region Fields

		/// <summary>
		/// Optional; while it is null, Log drops every message.
		/// </summary>
		private IChainBuilder _logger;
		private System.Collections.Generic.List<OcspCertId> _crls = new System.Collections.Generic.List<OcspCertId>();
		private System.Collections.Generic.List<OcspSingleResponse> _ocspResponses = new System.Collections.Generic.List<OcspSingleResponse>();
		private System.Collections.Generic.List<OcspExtension> _otherRevInfos = new System.Collections.Generic.List<OcspExtension>();
		/// <summary>
		/// AddOtherRevInfo appends here, not to _otherRevInfos; IsEmpty and Clear cover both lists.
		/// </summary>
		public System.Collections.Generic.List<Certificate2> OtherData = new System.Collections.Generic.List<Certificate2>();

		#endregion

		#region Methods

		public void SetLogger(IChainBuilder logger)
		{
			_logger = logger;
		}

		public int CrlCount()
		{
			return _crls.Count;
		}

		public int OcspCount()
		{
			return _ocspResponses.Count;
		}

		public int OtherRevInfoCount()
		{
			return _otherRevInfos.Count;
		}


		public OcspExtension GetOtherRevInfo(int index)
		{
			return _otherRevInfos[index];
		}

		public OcspSingleResponse GetOcspResponse(int index)
		{
			return _ocspResponses[index];
		}

		public bool IsEmpty()
		{
			return OtherData.Count == 0 && _crls.Count == 0 && _ocspResponses.Count == 0 && _otherRevInfos.Count == 0;
		}

		public void Clear()
		{
			OtherData.Clear();
			_ocspResponses.Clear();
			_crls.Clear();
			_otherRevInfos.Clear();
		}

		public void AddCrl(OcspCertId crl)
		{
			// Duplicates are found by raw bytes, so adding the same CRL twice stores it once.
			if (ContainsCrl(crl))
			{
				return;
			}

			_crls.Add(crl);
		}

		public void AddCrlBytes(byte[] data)
		{
			if (data != null && data.Length > 0)
			{
				try
				{
					OcspCertId crl = new OcspCertId();
					PdfHelper.ReadNameFromBytes(data, crl);

					AddCrl(crl);
				}
				catch (Exception ex)
				{
					// A parse failure is logged at level 1 and the CRL is dropped; the exception
					// does not reach the caller.
					Log(1, "Failed to parse CRL: " + EngineException.GetErrorText(ex));
				}
			}
		}

		public OcspCertId GetCrl(int index)
		{
			return _crls[index];
		}

		public void RemoveCrl(int index)
		{
			_crls.RemoveAt(index);
		}

		public void AddOtherRevInfo(byte[] data)
		{
			Certificate2 item = new Certificate2(data);
			OtherData.Add(item);
		}

		public void AddOcspResponse(OcspSingleResponse response)
		{
			if (ContainsOcsp(response))
			{
				return;
			}

			_ocspResponses.Add(response);
		}

		public void AddOcspBytes(byte[] data)
		{
			if (data != null && data.Length > 0)
			{
				try
				{
					OcspSingleResponse response = PdfHelper.ReadKeyFromBytes(data);
					AddOcspResponse(response);
				}
				catch (Exception ex)
				{
					Log(1, "Failed to parse OCSP response: " + EngineException.GetErrorText(ex));
				}
			}
		}

		public bool ContainsOcsp(OcspSingleResponse response)
		{
			for (int i = 0; i < _ocspResponses.Count; i++)
			{
				// A response counts as present only when its rawEncoding matches a stored one byte
				// for byte.
				if (StringHelper.BytesEqual(_ocspResponses[i].rawEncoding, response.rawEncoding))
				{
					return true;
				}
			}

			return false;
		}

		public bool ContainsCrl(OcspCertId crl)
		{
			for (int i = 0; i < _crls.Count; i++)
			{
				if (StringHelper.BytesEqual(_crls[i].rawBytes, crl.rawBytes))
				{
					return true;
				}
			}

			return false;
		}

		public void AddUnsupportedData(byte[] data)
		{
			Log(1, "OtherRevInfoData is not implemented.");
		}

		public void MergeFrom(RevocationInfoArchive other, bool replace)
		{
			// With replace false the lists are appended to. Entries are added directly, without
			// ContainsCrl or ContainsOcsp, so merging the same archive twice stores its entries
			// twice.
			if (replace)
			{
				Clear();
			}

			int i;
			for (i = 0; i < other.OtherData.Count; ++i)
			{
				OtherData.Add(other.OtherData[i]);
			}

			for (i = 0; i < other._crls.Count; ++i)
			{
				_crls.Add(other._crls[i]);
			}

			for (i = 0; i < other._ocspResponses.Count; ++i)
			{
				_ocspResponses.Add(other._ocspResponses[i]);
			}

			for (i = 0; i < other._otherRevInfos.Count; ++i)
			{
				_otherRevInfos.Add(other._otherRevInfos[i]);
			}
		}

		/// <summary>
		/// Every message carries the fixed source tag PDFRevocationInfo.
		/// </summary>
		private void Log(int level, string message)
		{
			if (null != _logger)
			{
				_logger.SetChainStatus(level, message, "PDFRevocationInfo");
			}
		}

		#endregion
	}
}
