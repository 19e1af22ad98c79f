using System;
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal struct RASIPADDR
	{
		public Byte FirstOctet;
		public Byte SecondOctet;
		public Byte ThirdOctet;
		public Byte FourthOctet;
	}
} // end of namespace nsoftware.Sys.Internal.Public
