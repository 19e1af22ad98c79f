namespace PdfSigning2
{
	/// <summary>
	/// AsnBuilder and AsnParser parsing stack element.
	/// </summary>
	internal class AsnElement : CloneableBase
	{
		/// <summary>
		/// The ASN.1 tag
		/// </summary>
		public int tag;

		/// <summary>
		/// Reserved.
		/// </summary>
        public int reserved = 0; 

		/// <summary>
		/// The length(value.length) of this element.
		/// The length is -1 for an indefinite length element.
		/// </summary>
		public long contentLength = 0L;
		
		/// <summary>
		/// The length(value.length) of current element.
		/// </summary>
		public long consumed = 0L;

		/// <summary>
		/// record the position of the element in builder of the built buffer.
		/// </summary>
		public int dataIndex;
		
		/// <summary>
		/// Parent Element.
		/// </summary>
		public AsnElement next = null;
		
		/// <summary>
		/// Child Element.
		/// </summary>
		public AsnElement previous = null;

		/// <summary>
		/// Checks if the element has a constructed tag.
		/// </summary>
		/// <returns>true if the constructed bit (0x20) of the tag is set</returns>
		public bool IsConstructed()
		{
			return (tag & 0x20) != 0;
		}

		/// <summary>
		/// Checks if the element has an indefinite length.
		/// </summary>
		/// <returns>true if the element is closed by 0x00 0x00</returns>
		public bool IsIndefinite()
		{
			return (contentLength == -1L); 
		}
	}
}
