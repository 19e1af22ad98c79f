using System;
using System.ComponentModel;
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace nsoftware.Sys.Internal.Public
{
	/// <summary>
	/// The marshaler converts the string fields to and from null-terminated UTF-16 text, so this
	/// struct is not blittable.
	/// </summary>
	[EditorBrowsableAttribute(EditorBrowsableState.Never)]
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal unsafe struct NCryptKeyName
	{
		/*
		  typedef struct NCryptKeyName
	      {
		    __in_z  LPWSTR pszName;
		    __in_z  LPWSTR pszAlgId;
		    DWORD          dwLegacyKeySpec;
		    DWORD          dwFlags;
	      } NCryptKeyName;
		*/
		[MarshalAsAttribute(UnmanagedType.LPWStr)]
		public string pszName;
		[MarshalAsAttribute(UnmanagedType.LPWStr)]
		public string pszAlgid;
		public UInt32 dwLegacyKeySpec;
		public UInt32 dwFlags;
	}
} // end of namespace nsoftware.Sys.Internal.Public
