/*
 * Encryption requirement levels for a connection: none, required, required at maximum strength, or
 * optional.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum EncryptionTypes
	{
		ET_None            = 0,
		ET_Require         = 1,
		ET_RequireMax      = 2,
		ET_Optional        = 3
	}
} // end of namespace nsoftware.Sys.Internal.Public
