/*
 * RAS dial extension option bit flags, one bit each from 0x1 to 0x2000, combined with bitwise OR;
 * for example, DisableConnectedUI | DisableReconnect gives 0x140.
 */
using System.ComponentModel;
namespace nsoftware.Sys.Internal.Public
{
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	internal enum RDEOptions
	{
		RDEOPT_UsePrefixSuffix           = 0x00000001,
		RDEOPT_PausedStates              = 0x00000002,
		/// <summary>
		/// The Ignore and Set options for the modem speaker, and those for software compression,
		/// are separate bits, so both in a pair can be set at once.
		/// </summary>
		RDEOPT_IgnoreModemSpeaker        = 0x00000004,
		RDEOPT_SetModemSpeaker           = 0x00000008,
		RDEOPT_IgnoreSoftwareCompression = 0x00000010,
		RDEOPT_SetSoftwareCompression    = 0x00000020,
		RDEOPT_DisableConnectedUI        = 0x00000040,
		RDEOPT_DisableReconnectUI        = 0x00000080,
		RDEOPT_DisableReconnect          = 0x00000100,
		RDEOPT_NoUser                    = 0x00000200,
		RDEOPT_PauseOnScript             = 0x00000400,
		RDEOPT_Router                    = 0x00000800,
		RDEOPT_CustomDial                = 0x00001000,
		RDEOPT_UseCustomScripting        = 0x00002000,
	}
} // end of namespace nsoftware.Sys.Internal.Public
