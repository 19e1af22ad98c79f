/*
 * Plain holder for the details of one certificate: version, flags, CA and self-signed state, key
 * usage, path length, subject, issuer, serial and policy strings, name lists and rectangle values.
 * It has no methods; strings start empty, lists start as empty List instances and KeyAlgorithm
 * starts as fmaUnknown, so only Dictionary needs a null check.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning2
{
	internal class CertificateDetails
	{
		#region Fields

		public int Version;
		public PdfDictionary Dictionary;
		public int Flags;
		public bool IsCA;
		public bool IsSelfSigned;
		public System.Collections.Generic.IList<int> KeyUsageBits = new System.Collections.Generic.List<int>();
		public FieldMatchMode KeyAlgorithm = FieldMatchMode.fmaUnknown;
		public double RectHeight;
		public double RectWidth;
		public double RectLeft;
		public double RectBottom;
		public int KeyUsage;
		public bool IsPrimary;
		public int PathLength;
		public string Subject = "";
		public string Issuer = "";
		public string SerialNumber = "";
		public string PolicyOid = "";
		public System.Collections.Generic.IList<string> SubjectNames = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.IList<string> IssuerNames = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.IList<string> PolicyIds = new System.Collections.Generic.List<string>();
		public System.Collections.Generic.IList<string> AltNames = new System.Collections.Generic.List<string>();
		public string Summary = "";
		public string ContactAddress = "";
		#endregion
	}
}
