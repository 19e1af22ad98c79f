/*
 * RAS credential mask bits that select which of user name, password and domain apply.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum RASCREDMASK
	{
		RASCM_UserName = 0x0001,
		RASCM_Password = 0x0002,
		RASCM_Domain = 0x0004
	}
} // end of namespace nsoftware.Sys.Internal.Public
