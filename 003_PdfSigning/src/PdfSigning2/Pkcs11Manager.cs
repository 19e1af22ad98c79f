/*
 * Loads a PKCS#11 native library by path, opens a read-write session on a chosen slot, logs in,
 * and turns the token's certificate objects into an in-memory certificate list whose entries carry
 * the native object handles. Native functions are reached through Cdecl delegate fields, and
 * search templates are built in unmanaged memory by CreateAttribute and released with
 * FreeAttributes in finally blocks. The methods share state through fields: SetDllPath, then
 * SetSlotId, then Login must come before LoadCertificates or the remove methods, and Logout or
 * SetSlotId clears that state through ResetState. LoadFromDllSlot runs this sequence for each slot
 * and merges the results. A background thread started by SetWatching polls for slot events and
 * reports token presence to an optional sink and to the SlotStateChanged event, while CheckResult
 * turns each non-zero return code it is given into an EngineException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using App.CertificateStorage;

namespace PdfSigning2
{
	partial class Pkcs11Manager : RecordingSession
	{
		// Return type
		private const int ResultOk = 0x00000000; // CKR_OK
		
		// Class type definition
		private const int ObjectClassCode = 0x00000008;

		// Error
		private const int SignatureInvalid = 0x000000C0; // CKR_SIGNATURE_INVALID
		private const int SignatureLenRange = 0x000000C1; // CKR_SIGNATURE_LEN_RANGE
		private const int UserAlreadyLoggedIn = 0x00000100; // CKR_USER_ALREADY_LOGGED_IN
		private const int CryptokiAlreadyInitialized = 0x00000191; // CKR_CRYPTOKI_ALREADY_INITIALIZED
		
		// Session flag
		private const int SessionFlagOne = 0x0000001;
		private const int ReadWriteSessionFlag = 0x0000002; // CKF_RW_SESSION
		private const int SerialSessionFlag = 0x00000004; // CKF_SERIAL_SESSION
		
		// Operation type
		private const int OperationTypeOne = 0x00000001;
		private const int OperationTypeTwo = 0x00000002;
		private const int OperationTypeFour = 0x00000004;
		
		// Slot flag
		private const int TokenPresentFlag = 0x00000001;  // CKF_TOKEN_PRESENT
		private const int RemovableDeviceFlag = 0x00000002;  // CKF_REMOVABLE_DEVICE
		private const int HardwareSlotFlag = 0x00000004;   // CKF_HW_SLOT
		
		// Mechanism flag
		private const int MechanismFlag8 = 0x00000008;
		private const int MechanismFlag32 = 0x00000020;
		private const int MechanismFlag64 = 0X00000040;
		private const int MechanismFlag256 = 0x00000100;
		private const int MechanismFlag512 = 0x00000200;
		private const int MechanismFlag1024 = 0x00000400;
		private const int MechanismFlag2048 = 0x00000800;
		private const int MechanismFlag65536 = 0x00010000;
		private const int MechanismFlag131072 = 0x00020000;
		private const int MechanismFlag262144 = 0x00040000;
		private const int MechanismFlag524288 = 0x00080000;
		private const int MechanismFlag1048576 = 0x00100000;
		private const int MechanismFlag2097152 = 0x00200000;
		private const int MechanismFlag4194304 = 0x00400000;
		private const int MechanismFlag8388608 = 0x00800000;
		
		// Attribute code
		private const int ClassAttribute = 0x00000000; // CKA_CLASS
		private const int TokenAttribute = 0x00000001; // CKA_TOKEN
		private const int PrivateAttribute = 0x00000002; // CKA_PRIVATE
		private const int UsageCode1 = 0x00000001;
		private const int UsageCode2 = 0x00000002;
		private const int UsageCode3 = 0x00000003;
		private const int UsageCode4 = 0x00000004;
		
		// Attribute type
		private const int BoolAttributeType = 0x00000000;
		private const int LongAttributeType = 0x00000001;
		private const int LabelAttribute = 0x00000003; // CKA_LABEL
		
		// Attribute Value
		private const int ValueAttribute = 0x00000011; // CKA_VALUE
		private const int CertificateTypeAttribute = 0x00000080; // CKA_CERTIFICATE_TYPE
		private const int KeyTypeAttribute = 0x00000100; // CKA_KEY_TYPE
		private const int SubjectAttribute = 0x00000101; // CKA_SUBJECT
		private const int IdAttribute = 0x00000102; // CKA_ID
		private const int EncryptAttribute = 0x00000104; // CKA_ENCRYPT
		private const int DecryptAttribute = 0x00000105; // CKA_DECRYPT
		private const int WrapAttribute = 0x00000106; // CKA_WRAP
		private const int UnwrapAttribute = 0x00000107; // CKA_UNWRAP
		private const int SignAttribute = 0x00000108; // CKA_SIGN
		private const int VerifyAttribute = 0x0000010A; // CKA_VERIFY
		private const int ModulusAttribute = 0x00000120; // CKA_MODULUS
		private const int ModulusBitsAttribute = 0x00000121; // CKA_MODULUS_BITS
		private const int PublicExponentAttribute = 0x00000122; // CKA_PUBLIC_EXPONENT
		private const int ValueLenAttribute = 0x00000161; // CKA_VALUE_LEN
		private const int ExtractableAttribute = 0x00000162; // CKA_EXTRACTABLE
		private const int EcParamsAttribute = 0x00000180; // CKA_EC_PARAMS
		private const int EcPointAttribute = 0x00000181; // CKA_EC_POINT
		
		// Function return value
		private const int FunctionReturnCode = 0x00000202;
		
		// Other values
		private const int InvalidHandle = 0x00000000; // CK_INVALID_HANDLE
		private const int UnavailableValue = 0x00000003;
		private const int NullCallback = 0x00000000; // (CK_CREATEMUTEX) NULL callback

		/// <summary>
		/// Sentinel for "no slot selected": SetSlotId maps any negative id to it, ResetState
		/// restores it, and GetSlotId converts it back to -1.
		/// </summary>
		private static readonly IntPtr InvalidSlot = new IntPtr(-1);   // (CK_SLOT_ID) Unavailable
		
		// Key types
		public const int AttrClass = 0x00000001;
		public const int AttrToken = 0x00000002;
		public const int AttrPrivate = 0x00000003;
		public const int AttrLabel = 0x00000004;
		public const int AttrValue = 0x00000005;
		public const int AttrKeyType = 0x00000006;
		public const int AttrId = 0x00000007;
		public const int AttrSensitive = 0x00000008;
		public const int AttrModulusBits = 0x0000000d;
		public const int AttrExponentBits = 0x0000000e;

		// Mechanism codes
		public const int AttributeCode64 = 0x00000040;
		public const int AttributeCode65 = 0x00000041;
		public const int AttributeCode66 = 0x00000042;
		public const int AttributeCode67 = 0x00000043;
		public const int AttributeCode68 = 0x00000044;
		public const int AttributeCode69 = 0x00000045;
		public const int AttributeCode70 = 0x00000046;
		public const int AttributeCode71 = 0x00000047;
		public const int AttributeCode257 = 0x00000101;
		public const int AttributeCode258 = 0x00000102;
		public const int AttributeCode273 = 0x00000111;
		public const int AttributeCode289 = 0x00000121;
		public const int AttributeCode290 = 0x00000122;
		public const int AttributeCode306 = 0x00000132;
		public const int AttributeCode307 = 0x00000133;
		public const int AttributeCode4161 = 0x00001041;
		public const int AttributeCode544 = 0x00000220;
		public const int AttributeCode592 = 0x00000250;
		public const int AttributeCode597 = 0x00000255;
		public const int AttributeCode608 = 0x00000260;
		public const int AttributeCode624 = 0x00000270;
		
		// Object class
		public const int SessionStateOne = 0x00000001;
		public const int SessionStateTwo = 0x00000002;
		public const int SessionStateThree = 0x00000003;
		public const int SessionStateFour = 0x00000004;
		public const int SessionStateFive = 0x00000005;

		private const int UserTypeZero = 0x00000000;
		
		// Exception definition
		private const int ErrorCode = 0x00000384; // 900

		// Key Source Type
		public const int ZeroSlot = 0;
		public const int OneSlot = 1;

		// Key operation type
		private const string KeyTypeUnknown = "Unknown";
		private const string KeyTypePublic = "PublicKey";
		private const string KeyTypePrivate = "PrivateKey";
		private const string KeyTypeSecret = "SecretKey";
		
		// The C_Initialize function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int InitializeDelegate(IntPtr initArgs);

		// The C_Finalize function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int FinalizeDelegate(IntPtr reserved);

		// The C_GetSlotList function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int GetSlotListDelegate(bool tokenPresent, uint[] slotList, ref IntPtr count);

		// The C_GetSlotInfo function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int GetSlotInfoDelegate(IntPtr slotId, IntPtr slotInfo);

		// The C_OpenSession function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int OpenSessionDelegate(IntPtr slotId, IntPtr flags, IntPtr pApplication, Pkcs11Manager.SlotNotifyDelegate notify, ref IntPtr hSession);

		// The session notification callback delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int SlotNotifyDelegate(uint hSession, uint evt, IntPtr pApplication);

		// The C_CloseSession function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int CloseSessionDelegate(IntPtr hSession);

		// The C_Login function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int LoginDelegate(IntPtr hSession, IntPtr userType, string pin, IntPtr pinLen);

		// The C_Logout function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int LogoutDelegate(IntPtr hSession);

		// The C_FindObjectsInit function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int FindObjectsInitDelegate(IntPtr hSession, IntPtr template, IntPtr count);

		// The C_FindObjects function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int FindObjectsDelegate(IntPtr hSession, IntPtr[] hObjects, IntPtr maxObjectCount, ref IntPtr objectCount);

		// The cancel operation function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int CancelOperationDelegate(IntPtr hSession);

		// The C_EncryptInit function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int EncryptInitDelegate(IntPtr hSession, IntPtr mechanism, IntPtr key);

		// The C_Decrypt function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int DecryptDelegate(IntPtr hSession, byte[] encryptedData, IntPtr encryptedDataLen, IntPtr data, ref IntPtr dataLen);

		// The C_DecryptUpdate function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int DecryptUpdateDelegate(IntPtr hSession, byte[] encryptedPart, IntPtr encryptedPartLen, IntPtr part, ref IntPtr partLen);

		// The C_EncryptUpdate function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int EncryptUpdateDelegate(IntPtr hSession, byte[] part, IntPtr partLen, IntPtr encryptedPart, ref IntPtr encryptedPartLen);

		// The C_VerifyInit function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int VerifyInitDelegate(IntPtr hSession, IntPtr mechanism, IntPtr key);

		// The C_Verify function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int VerifyDelegate(IntPtr hSession, byte[] data, IntPtr dataLen, byte[] signature, IntPtr signatureLen);

		// The C_SignInit function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int SignInitDelegate(IntPtr hSession, IntPtr mechanism, IntPtr key);

		// The C_Sign function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int SignDelegate(IntPtr hSession, byte[] data, IntPtr dataLen, IntPtr signature, ref IntPtr signatureLen);

		// The C_Encrypt function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int EncryptDelegate(IntPtr hSession, byte[] data, IntPtr dataLen, IntPtr encryptedData, ref IntPtr encryptedDataLen);

		// The C_GetAttributeValue function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int GetAttributeDelegate(IntPtr hSession, IntPtr hObject, IntPtr template, IntPtr count);

		// The C_DestroyObject function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int DestroyObjectDelegate(IntPtr hSession, IntPtr hObject);

		// The C_DecryptInit function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int DecryptInitDelegate(IntPtr hSession, IntPtr mechanism, IntPtr key);

		// The C_WrapKey function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int WrapKeyDelegate(IntPtr hSession, IntPtr mechanism, IntPtr hWrappingKey, IntPtr hkey, IntPtr wrappedKey, ref IntPtr wrappedKeyLen);

		// The C_UnwrapKey function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int UnwrapKeyDelegate(IntPtr hSession, IntPtr mechanism, IntPtr hwrappingKey, IntPtr wrappedKey, IntPtr wrappedKeyLen, IntPtr template, IntPtr count, ref IntPtr hKey);

		// The C_GetTokenInfo function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int GetTokenInfoDelegate(IntPtr slotId, IntPtr info);

		// The C_GenerateKeyPair function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int GenerateKeyPairDelegate(IntPtr hSession, IntPtr mechanism, IntPtr pubKeyTemp, IntPtr pubKeyAttrCount, IntPtr privKeyTemp, IntPtr privKeyAttrCount, ref IntPtr pubKeyHandle, ref IntPtr privKeyHandle);

		// The C_CreateObject function delegate.
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int CreateObjectDelegate(IntPtr hSession, IntPtr mechanism, IntPtr template, IntPtr count, ref IntPtr hKey);

		// The C_WaitForSlotEvent function delegate
		[UnmanagedFunctionPointerAttribute(CallingConvention.Cdecl)]
		private delegate int WaitForSlotEventDelegate(IntPtr flags, ref CLong slotId, IntPtr pReserved);

		// Device event listener thread
		private Thread watchThread;
		/// <summary>
		/// Set by SetWatching(false) and checked by WatchSlotEvents before each wait; it is cleared
		/// again after the thread has been joined so a later start runs its loop.
		/// </summary>
		private bool stopWatching;

		// Device event callback
		private IFontSink fontSink;
		/// <summary>
		/// Raised from RaiseSlotEvent; when WatchSlotEvents triggers it, handlers run on the
		/// watcher thread rather than the caller's thread.
		/// </summary>
		public event EventHandler<StatusEventArgs> SlotStateChanged;

		// Member variables for special types of delegates for C#
		// The C_Initialize function delegate.
		private InitializeDelegate initializeFunction;

		// The C_Finalize function delegate.
		private FinalizeDelegate finalizeFunction;

		// The C_GetSlotList function delegate.
		private GetSlotListDelegate getSlotListFunction;

		// The C_GetSlotInfo function delegate.
		private GetSlotInfoDelegate getSlotInfoFunction;

		// The C_OpenSession function delegate.
		private OpenSessionDelegate openSessionFunction;

		// The C_CloseSession function delegate.
		private CloseSessionDelegate closeSessionFunction;

		// The C_Login function delegate.
		private LoginDelegate loginFunction;

		// The C_Logout function delegate.
		private LogoutDelegate logoutFunction;

		// The C_FindObjectsInit function delegate.
		private FindObjectsInitDelegate findObjectsInitFunction;

		// The C_FindObjects function delegate.
		private FindObjectsDelegate findObjectsFunction;

		// The cancel operation function delegate.
		private CancelOperationDelegate cancelOperationFunction;

		// The C_EncryptInit function delegate.
		private EncryptInitDelegate encryptInitFunction;

		// The C_Decrypt function delegate.
		private DecryptDelegate decryptFunction;

		// The C_DecryptUpdate function delegate.
		private DecryptUpdateDelegate decryptUpdateFunction;

		// The C_EncryptUpdate function delegate.
		private EncryptUpdateDelegate encryptUpdateFunction;

		// The C_VerifyInit function delegate.
		private VerifyInitDelegate verifyInitFunction;

		// The C_Verify function delegate.
		private VerifyDelegate verifyFunction;

		// The C_SignInit function delegate.
		private SignInitDelegate signInitFunction;

		// The C_Encrypt function delegate.
		private EncryptDelegate encryptFunction;

		// The C_UnwrapKey function delegate.
		private UnwrapKeyDelegate unwrapKeyFunction;

		// The C_DecryptInit function delegate.
		private DecryptInitDelegate decryptInitFunction;

		// The C_WrapKey function delegate.
		private WrapKeyDelegate wrapKeyFunction;

		// The C_Sign function delegate.
		private SignDelegate signFunction;

		// The C_GetAttributeValue function delegate.
		private GetAttributeDelegate getAttributeFunction;

		// The C_GetTokenInfo function delegate.
		private GetTokenInfoDelegate getTokenInfoFunction;

		// The C_DestroyObject function delegate.
		private DestroyObjectDelegate destroyObjectFunction;

		// The C_GenerateKeyPair function delegate.
		private GenerateKeyPairDelegate generateKeyPairFunction;

		// The C_CreateObject function delegate.
		private CreateObjectDelegate createObjectFunction;

		// The C_WaitForSlotEvent function delegate
		private WaitForSlotEventDelegate waitForSlotEventFunction;
		
		// PKCS#11 buffer structure
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct Pkcs11Buffer
		{
			/// <summary>
			/// Sequential layout with Pack=1 mirrors a type, pointer, length record with no
			/// padding; the CLong fields take the platform's C long width.
			/// </summary>
			private CLong bufferType;
			public IntPtr BufferPointer;
			private CLong bufferLength;

			/// <summary>
			/// The int accessors wrap the CLong fields, so callers fill the record the same way
			/// whether C long is 4 or 8 bytes; values beyond int range are cut by the cast.
			/// </summary>
			public int BufferType {get {return (int)bufferType.Value;} set {bufferType = new CLong(value);}}
			public int BufferLength {get {return (int)bufferLength.Value;} set {bufferLength = new CLong(value);}}
		};
		
		// PKCS#11 runtime version information structure
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct VersionInfo
		{
			/// <summary>
			/// ByValArray with SizeConst 1 marshals each version part as a single inline byte.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=1)]
			public Byte[] Major;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=1)]
			public Byte[] Minor;
		}
		
		// PKCS#11 token information structure
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct TokenInfo
		{
			/// <summary>
			/// Fixed-width text fields are marshalled inline as byte arrays of exactly the stated
			/// lengths, so the struct size matches the native record.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]
			public Byte[] Label;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]
			public Byte[] Manufacturer;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
			public Byte[] Model;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
			public Byte[] SerialNumber;
			private CLong sessionLimit;
			public CLong MaxSessionCount;
			public CLong SessionCount;
			public CLong MaxRwSessionCount;
			public CLong RwSessionCount;
			public CLong MaxPinLength;
			public CLong MinPinLength;
			/// <summary>
			/// Memory sizes are declared as IntPtr and therefore take pointer width.
			/// </summary>
			public IntPtr TotalPublicMemory;
			public IntPtr FreePublicMemory;
			public IntPtr TotalPrivateMemory;
			public IntPtr FreePrivateMemory;
			public VersionInfo TokenHardwareVersion;
			public VersionInfo TokenFirmwareVersion;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=16)]
			public Byte[] UtcTime;

			/// <summary>
			/// Exposes the private CLong as int, the same pattern used by the other structures
			/// here.
			/// </summary>
			public int SessionLimit { get{ return (int)sessionLimit.Value; } set {sessionLimit = new CLong(value); } }
		}
		
		// PKCS#11 slot information structure
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct SlotInfo
		{
			/// <summary>
			/// Description and manufacturer are inline byte arrays of 64 and 32 bytes.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=64)]
			public Byte[] Description;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst=32)]
			public Byte[] ManufacturerId;
			private CLong flags;
			public VersionInfo HardwareVersion;
			public VersionInfo FirmwareVersion;

			/// <summary>
			/// Flags holds slot flag bits such as those defined by the slot flag constants above,
			/// read as int from the CLong field.
			/// </summary>
			public int Flags { get{ return (int)flags.Value; } set {flags = new CLong(value); } }
		}

		/// <summary>
		/// With Pack=1 the size is the sum of the fields: 16 bytes where C long is 4 bytes and
		/// pointers 8, 24 where both are 8. AttributesToPointer and PointerToAttributes step
		/// through arrays by this size.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack=1)]
		internal struct Pkcs11Attribute
		{
			// PKCS#11 attribute structure definition
			private CLong attributeType;
			public IntPtr AttributeValue;
			private CLong attributeLength;

			/// <summary>
			/// Type and length go through int accessors so attribute templates can be built
			/// identically on 4- and 8-byte long platforms.
			/// </summary>
			public int AttributeType { get{ return (int)attributeType.Value; } set {attributeType = new CLong(value); } }
			public int AttributeLength { get{ return (int)attributeLength.Value; } set {attributeLength = new CLong(value); } }
		}

		/// <summary>
		/// The sink is optional; an object that does not implement IFontSink is ignored and the
		/// sink-forwarding callbacks then do nothing.
		/// </summary>
		public Pkcs11Manager(object sink, object owner) : base(owner)
		{
			if (sink is IFontSink)
			{
				fontSink = (IFontSink)sink;
			}
		}
		
		#region API Mapping Methods
		
		/// <summary>
		/// Setting the path also calls OpenLibrary, so the library for the new path is opened at
		/// once rather than on first use.
		/// </summary>
		public void SetDllPath(string path)
		{
			dllPath = path;
			OpenLibrary();
		}
		
		public string GetDllPath()
		{
			return dllPath;
		}

		/// <summary>
		/// Negative ids select InvalidSlot; any login flag, key selection, buffers and certificate
		/// list from the previous slot are discarded first.
		/// </summary>
		public void SetSlotId(int slotId)
		{
			// ResetState sets currentSlot to InvalidSlot, so it must run before the new slot is
			// assigned or the assignment would be lost.
			ResetState();
			currentSlot = (slotId<0) ? InvalidSlot : new IntPtr(slotId);
		}
		
		/// <summary>
		/// InvalidSlot converts back to -1, so this returns -1 until a non-negative id has been
		/// set.
		/// </summary>
		public int GetSlotId()
		{
			return (int)currentSlot;
		}
		
		/// <summary>
		/// Stored as given; ResetState replaces it with the empty array.
		/// </summary>
		public void SetDataToSign(byte[] value)
		{
			dataToSign = value;
		}
		
		public byte[] GetDataToSign()
		{
			return dataToSign;
		}
		
		/// <summary>
		/// Returns the empty array after ResetState.
		/// </summary>
		public byte[] GetSignatureBytes()
		{
			return signatureBytes;
		}
		
		public int GetKeyIndex()
		{
			return keyIndex;
		}
		
		public void SetKeyIndex(int value)
		{
			keyIndex = value;
		}
		
		public int GetProfileCode()
		{
			return profileCode;
		}
		
		public void SetProfileCode(int value)
		{
			profileCode = value;
		}
		
		public bool IsLoggedIn()
		{
			return (loggedIn);
		}
		
		internal void SetLoggedIn(bool value)
		{
			loggedIn = value;
		}
		
		/// <summary>
		/// Starts or stops the background thread that runs WatchSlotEvents.
		/// </summary>
		public void SetWatching(bool value)
		{
			// Requesting the current state does nothing, which keeps a second thread from starting
			// and keeps Join from being called on a null thread.
			if ( value == this.IsWatching())
				return;

			if (value)
			{
				watchThread = new Thread(new ThreadStart(WatchSlotEvents));
				// A background thread does not keep the process alive on exit.
				watchThread.IsBackground = true;
				watchThread.Start();
			}
			else
			{
				// Stopping blocks until WatchSlotEvents sees the flag and returns; the flag is
				// then cleared and the thread reference dropped, which makes IsWatching false.
				stopWatching = true;
				watchThread.Join();
				stopWatching = false;
				watchThread = null;
			}
		}

		public bool IsWatching()
		{
			return watchThread != null;
		}

		/// <summary>
		/// Returns the live list field filled by RefreshSlots, not a copy.
		/// </summary>
		public List<DeviceEntry> GetSlotList()
		{
			return slots;
		}

		/// <summary>
		/// Returns the current list object; LoadFromDllSlot later replaces the field with a new
		/// list, so a reference taken earlier keeps pointing to the old one.
		/// </summary>
		public ObjectList GetCertificateStore()
		{
			return certificates;
		}

		
		public void SetAlgorithmParameter(byte[] value)
		{
			algorithmParameter = value;
		}
		
		public byte[] GetAlgorithmParameter()
		{
			return algorithmParameter;
		}
		
		/// <summary>
		/// Handles the AlgorithmParameter, KeyId and KeyLength options and forwards every other
		/// option to the base class. A read returns the current value as text (hex for the byte
		/// options); a write stores the decoded value and returns an empty string.
		/// </summary>
		protected internal override string ProcessOption(SettingsReader option)
		{
			if (option.IsSetting("AlgorithmParameter"))
			{
				if (option.IsReadRequest())
					return StringHelper.ToHexText(algorithmParameter);
				else
					algorithmParameter = StringHelper.HexDecode(option.GetSettingValue());
			}
			else if (option.IsSetting("KeyId"))
			{
				if (option.IsReadRequest())
					return StringHelper.ToHexText(keyId);
				else
					keyId = StringHelper.HexDecode(option.GetSettingValue());
			}
			else if (option.IsSetting("KeyLength"))
			{
				// For writes, GetInteger parses the option value into keyLength.
				if (option.IsReadRequest())
					return keyLength.ToString();
				else
					keyLength = option.GetInteger();
			}
			else
			{
				return base.ProcessOption(option);
			}
			return "";
		}
		
		/// <summary>
		/// Opens a session on currentSlot and logs in; it returns at once if loggedIn is already
		/// set, so a second call neither opens another session nor resends the PIN.
		/// </summary>
		public void Login(string pin)
		{
			CheckDllPath();

			if (loggedIn)
				return;

			// The slot must have been selected with SetSlotId; a negative id leaves InvalidSlot
			// and ends here with code 202.
			if (currentSlot == InvalidSlot)
				throw new EngineException(202, "Please set the slot id first");

			// When no slot list is loaded yet, RefreshSlots fills it; if it stays empty the lookup
			// below finds nothing and the slot-not-found error is thrown.
			if (slots.Count == 0)
				RefreshSlots();

			DeviceEntry slot = null;
			// Linear search by DeviceEntry.Number; with slot 2 selected and entries numbered 0, 1,
			// 2 the third entry is taken, and only the first match is used.
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Number == currentSlot.ToInt32())
				{
					slot = slots[i];
					break;
				}
			}

			if ( null == slot )
				throw new EngineException(202, "The specified slot id is not found.");

			// Open a read-write session
			int result = openSessionFunction(currentSlot, new IntPtr(ReadWriteSessionFlag|SerialSessionFlag), IntPtr.Zero, null, ref sessionHandle);
			// The session is opened with the read-write and serial flags and no notify callback,
			// the handle arriving in sessionHandle by ref; a non-zero result throws here before
			// any login is tried, leaving loggedIn false.
			CheckResult(result, "C_OpenSession");
			
			// Login the token
			bool hardwareLogin = (slot.Capacity & HardwareSlotFlag) > 0;
			// Any exception from here on, including those from CheckResult, closes the just-opened
			// session and zeroes sessionHandle before rethrowing, so a failed login leaves no open
			// session.
			try
			{
				// C_Login is sent when the slot's Capacity has the HardwareSlotFlag bit or a PIN
				// is given: Capacity 5 with a null PIN still sends it (5 & 4 = 4), while Capacity
				// 1 with an empty PIN skips it and keeps the session unauthenticated.
				if ( hardwareLogin || !string.IsNullOrEmpty(pin) )
				{
					// The PIN length is pin.Length, or 0 for a null PIN, and the user type is the
					// shared userType field.
					result = loginFunction(sessionHandle, userType, pin, new IntPtr(pin == null ? 0 : pin.Length));
					// On hardware slots an already-logged-in result counts as success; on other
					// slots every non-zero result goes to CheckResult, so
					// CKR_USER_ALREADY_LOGGED_IN throws there.
					if (hardwareLogin == true)
					{
						if (result != ResultOk && result != UserAlreadyLoggedIn)
							CheckResult(result, "C_Login");
					}
					else
					{
						CheckResult(result, "C_Login");
					}
				}
			}
			catch
			{
				closeSessionFunction(sessionHandle);
				sessionHandle = IntPtr.Zero;
				throw;
			}

			// Reached only after the session is open and any login succeeded; the PIN is kept so
			// LoadCertificates can pass it to each Certificate2 it builds.
			loggedIn = true;
			loginPin = pin;
		}

		/// <summary>
		/// Requires a prior Login; logs out, closes the session, then resets all per-slot state, so
		/// SetSlotId and Login are needed again before further token calls.
		/// </summary>
		public void Logout()
		{
			CheckDllPath();
			
			if (!loggedIn)
				throw new EngineException(202, "Please login first");
			
			int result = logoutFunction(sessionHandle);
			// CKR_USER_NOT_LOGGED_IN is accepted, since Login sends no C_Login without a PIN on
			// non-hardware slots.
			if (result != 0x00000101) // CKR_USER_NOT_LOGGED_IN
				CheckResult(result, "C_Logout");
				
			// A non-zero close result throws here, before sessionHandle is cleared and before
			// ResetState runs, so loggedIn stays true in that case.
			result = closeSessionFunction(sessionHandle);
			CheckResult(result, "C_CloseSession");
			
			// Once the session is closed its handle is dropped; ResetState then clears loggedIn,
			// the slot, the PIN and the certificate list.
			sessionHandle = IntPtr.Zero;
			ResetState();
		}
		
		/// <summary>
		/// Rebuilds the certificates list from the logged-in token in two passes: secret-key
		/// objects are only reported to the sink, then each certificate object becomes a
		/// Certificate2 carrying its PEM, label, id, subject, the handle of its matching private
		/// key and its own object handle.
		/// </summary>
		public void LoadCertificates()
		{
			CheckDllPath();

			if ( !loggedIn )
				throw new EngineException(202, "Please login first.");
			
			//clear the cert list
			certificates.Clear();

			// Both templates are declared outside their try blocks so each finally can release the
			// unmanaged value buffers already allocated, even when a later CreateAttribute or
			// FindObjects call throws.
			Pkcs11Attribute[] secretTemplate = null;
			Pkcs11Attribute[] certificateTemplate = null;

			try
			{
				// search all of the secret key objects
				secretTemplate = new Pkcs11Attribute[2];
				// IntegerToBytes widens the class value to the platform C long width (4 or 8
				// bytes) so the value buffer has the size of a native CK_ULONG.
				secretTemplate[0] = CreateAttribute(ClassAttribute, IntegerToBytes(SessionStateFour));   // CKA_CLASS
				// A single byte 1 is the CK_BBOOL true value, limiting the search to objects
				// stored on the token.
				secretTemplate[1] = CreateAttribute(TokenAttribute, new byte[]{1}); // CKA_TOKEN

				// Search key objects
				ulong[] handles = FindObjects(secretTemplate);

				// Get the relative attribute value
				int[] attributeTypes = new int[]{ClassAttribute, KeyTypeAttribute, IdAttribute, LabelAttribute, ValueAttribute};

				// Each handle's attributes are freed in the inner finally before the next handle;
				// an exception on one object still ends the whole pass, after which the outer
				// finally frees the template.
				for (int i = 0; i < handles.Length; i++)
				{
					Pkcs11Attribute[] attributes = null;
					try
					{
						// The returned array follows the order of attributeTypes: 0 class, 1 key
						// type, 2 id, 3 label, 4 value.
						attributes = ReadAttributes(handles[i], attributeTypes);

						// Must use Marshal.ReadInt32 to read
						int keyType = Marshal.ReadInt32(attributes[1].AttributeValue);
						
						// Lengths come from the token; a zero-length attribute gives an empty
						// array, and Marshal.Copy with length 0 copies nothing.
						byte[] id = new byte[attributes[2].AttributeLength];
						Marshal.Copy(attributes[2].AttributeValue, id, 0, attributes[2].AttributeLength);

						byte[] label = new byte[attributes[3].AttributeLength];
						Marshal.Copy(attributes[3].AttributeValue, label, 0, attributes[3].AttributeLength);

						byte[] value = new byte[attributes[4].AttributeLength];
						Marshal.Copy(attributes[4].AttributeValue, value, 0, value.Length);

						// Secret keys are not added to certificates; index -1 tells the sink that
						// the entry has no position in that list.
						NotifyKeyImported(id, StringHelper.BytesAsText(label), value, KeyTypeSecret, keyType, -1);
					}
					finally
					{
						if (attributes != null)
							FreeAttributes(attributes);   
					}
				}
			}
			finally
			{
				if (secretTemplate != null)
					FreeAttributes(secretTemplate);   
			}

			// search all of the certificate objects
			certificateTemplate = null;
			try
			{
				// Find all of the certificates
				certificateTemplate = new Pkcs11Attribute[2];
				// Same search shape as the secret-key pass, but with the certificate class value
				// SessionStateOne that GetCertificatePem also uses.
				certificateTemplate[0] = CreateAttribute(ClassAttribute, IntegerToBytes(SessionStateOne));   // CKA_CLASS
				certificateTemplate[1] = CreateAttribute(TokenAttribute, new byte[]{1}); // CKA_TOKEN

				// Search certificate objects
				ulong[] handles = FindObjects(certificateTemplate);

				// Get the relative attribute value
				int[] attributeTypes = new int[]{ClassAttribute, CertificateTypeAttribute, IdAttribute, LabelAttribute, SubjectAttribute, ValueAttribute};

				// Certificates are appended in the order FindObjects returns their handles, and
				// that order fixes the indexes used by RemoveKey and the handle getters.
				for (int i = 0; i < handles.Length; i++)
				{
					Pkcs11Attribute[] attributes = null;

					try
					{
						// Indexes follow attributeTypes: 0 class, 1 certificate type, 2 id, 3
						// label, 4 subject, 5 value. An object whose id, label and subject are all
						// empty is skipped; its continue still runs the finally, so its buffers
						// are freed.
						attributes = ReadAttributes(handles[i], attributeTypes);

						// Ignore the unsupported objects
						if (attributes[2].AttributeLength <= 0 && attributes[3].AttributeLength <= 0 && attributes[4].AttributeLength <= 0)
							continue;
						
						// Must use Marshal.ReadInt32 to read
						int certificateType = Marshal.ReadInt32(attributes[1].AttributeValue);
						
						byte[] id = new byte[attributes[2].AttributeLength];
						Marshal.Copy(attributes[2].AttributeValue, id, 0, attributes[2].AttributeLength);
						
						byte[] labelBytes = new byte[attributes[3].AttributeLength];
						Marshal.Copy(attributes[3].AttributeValue, labelBytes, 0, attributes[3].AttributeLength);
						// The label bytes are turned into text once and used both as
						// PKCS11_CERT_NAME and as the label sent to the sink.
						string label = StringHelper.BytesAsText(labelBytes);
						
						byte[] subject = new byte[attributes[4].AttributeLength];
						Marshal.Copy(attributes[4].AttributeValue, subject, 0, subject.Length);
						byte[] value = new byte[attributes[5].AttributeLength];
						Marshal.Copy(attributes[5].AttributeValue, value, 0, value.Length);
						// The DER bytes from CKA_VALUE are wrapped as PEM with a CERTIFICATE
						// header; this text is stored as PKCS11_PUBLIC_KEY_PEM and also sent to
						// the sink.
						string pem = StringHelper.BytesAsText(StringHelper.ToPemBytes(value, "CERTIFICATE"));
						
						// The private key is searched by id, subject and label through
						// FindKeyObject; if the search yields 0, that 0 is stored,
						// GetPrivateKeyHandle then throws for this entry and GetAnyKeyHandle falls
						// back to the public handle.
						ulong privateKeyHandle = FindKeyHandle(id, subject, labelBytes, true);

						// Handles are stored as boxed ulong values and unboxed with (ulong) casts
						// in RemoveKey, RemoveCertificate and the handle getters, so the stored
						// type must stay ulong.
						Hashtable storeAttributes = new Hashtable();
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PUBLIC_KEY_PEM", pem);
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_CERT_NAME", label);
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_KEY_ID", id);
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_CERT_SUBJECT", subject);
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PRIVATE_KEY_HANDLE", privateKeyHandle);
						// The public handle slot holds the certificate object's own handle, which
						// is what RemoveCertificate destroys.
						SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PUBLIC_KEY_HANDLE", handles[i]);

						// The entry is built from ExportStoreData of this table plus the login
						// PIN, the same constructor shape that GetCertificateFromHandle uses.
						Certificate2 certificate = new Certificate2(20, ExportStoreData(storeAttributes), loginPin, "*");
						certificates.Add(certificate);

						// certificates.Count-1 is the index of the entry just added, so the sink
						// can map it to GetCertificateStore positions; the third certificate added
						// is reported with index 2.
						NotifyKeyImported(id, label, StringHelper.GetBytes(pem), KeyTypePublic, certificateType, certificates.Count-1);
					}
					finally
					{
						if (attributes != null)
							FreeAttributes(attributes); 
					}
				}
			}
			finally
			{
				if (certificateTemplate != null)
					FreeAttributes(certificateTemplate);   
			}
		}

		/// <summary>
		/// Shortcut for LoadFromDllSlot with an empty slot string, which processes every slot.
		/// </summary>
		public void LoadFromDll(string path, string pin)
		{
			LoadFromDllSlot(path, "", pin);    
		}

		/// <summary>
		/// Loads the library at path and, for every slot or only the numbered one, selects it, logs
		/// in, loads certificates and logs out again; the certificates of all slots are merged and
		/// replace the list at the end.
		/// </summary>
		public void LoadFromDllSlot(string path, string slot, string pin)
		{
			// Any previously loaded library is released before SetDllPath opens the new one and
			// RefreshSlots lists its slots.
			CloseLibrary();

			Exception firstError = null;
			bool anyLogin = false;

			ObjectList loaded = new ObjectList();

			SetDllPath(path);
			RefreshSlots();

			// A non-empty slot string must parse as an integer or int.Parse throws before any slot
			// is tried; slotNumber is compared only when a slot string was given.
			int slotNumber = ((slot.Length > 0) ? int.Parse(slot) : -1);
			for (int i = 0; i < slots.Count; i++)
			{
				// With slot "2" only entries whose Number is 2 are processed; with "" every entry
				// is.
				if (slot.Length > 0 && slotNumber != slots[i].Number)
					continue;

				try
				{
					// SetSlotId runs ResetState, which clears certificates and the login flag, so
					// each iteration starts from an empty list.
					SetSlotId(slots[i].Number);

					Login(pin);
					
					// Set before LoadCertificates, so a slot that logs in but then fails to load
					// still counts as a successful login and suppresses the final rethrow.
					anyLogin = true;

					LoadCertificates();

					// Copied into loaded before the finally block's Logout, whose ResetState
					// clears certificates.
					loaded.AddAll(certificates);
				}
				catch (Exception ex)
				{
					// Only the first failure is kept; continue moves to the next slot and still
					// runs the finally.
					if (null == firstError)
						firstError = ex;
					continue;
				}
				finally
				{
					// Logout errors are swallowed so one slot's cleanup failure neither stops the
					// loop nor replaces the first recorded error.
					if (IsLoggedIn())
					{
						try
						{
							Logout();
						}
						catch (Exception)
						{
						}
					}
				}
			}
			
			// Throws only when no slot logged in at all: if slot 0 fails with a PIN error and slot
			// 1 logs in but holds no certificates, nothing is thrown and the list ends up empty.
			if (!anyLogin && null != firstError)
				throw firstError;
			
			// The merged list replaces the field; indexes into it now span all processed slots in
			// slot order.
			certificates = loaded;
		}
		
		/// <summary>
		/// Accepts only entries whose IsSmartCardStore is true and passes their stored attributes
		/// and password to SelectCertificateKey.
		/// </summary>
		public void ImportCertificate(Certificate2 certificate)
		{
			if (!certificate.IsSmartCardStore())
				throw new EngineException(202, "Cannot load a non-PKCS#11 certificate");

			SelectCertificateKey(certificate.GetStoreAttributes(), certificate.GetStorePassword());
		}

		// This method is used to delete both public key and private key
		public void RemoveKey(int index)
		{
			// The index must lie in [0, Count); the list entry itself stays in certificates after
			// its token objects are destroyed.
			if (index < 0 || index >= certificates.Count)
				throw new EngineException(202, "Invalid key index");

			Certificate2 certificate = (Certificate2)certificates.ItemAt(index);
			// The stored public handle is destroyed first, then the private handle; a stored 0
			// means no object and is skipped.
			ulong publicHandle = (ulong)SystemUtilities.GetSynchronized(certificate.GetStoreAttributes(), "PKCS11_PUBLIC_KEY_HANDLE");
			if (publicHandle > 0)
				DestroyObject((long)publicHandle);

			ulong privateHandle = (ulong)SystemUtilities.GetSynchronized(certificate.GetStoreAttributes(), "PKCS11_PRIVATE_KEY_HANDLE");
			if (privateHandle > 0)
				DestroyObject((long)privateHandle);
		}

		public void RemoveCertificate(int index)
		{
			if (index < 0 || index >= certificates.Count)
				throw new EngineException(202, "Invalid certificate index");

			// Only the stored public handle is destroyed; the private key object stays on the
			// token.
			ulong publicHandle = (ulong)SystemUtilities.GetSynchronized(((Certificate2)certificates.ItemAt(index)).GetStoreAttributes(), "PKCS11_PUBLIC_KEY_HANDLE");
			if (publicHandle > 0)
				DestroyObject((long)publicHandle);
		}

		/// <summary>
		/// Shared by both remove methods; it requires a set library path and an active login, and
		/// any non-zero result from the destroy call is thrown through CheckResult.
		/// </summary>
		private void DestroyObject(long handle)
		{
			CheckDllPath();

			if ( !loggedIn )
				throw new EngineException(202, "Please login first.");

			 // The caller's ulong handle arrives as long and is passed to the native call as
			 // IntPtr.
			 int result = destroyObjectFunction(sessionHandle, new IntPtr(handle));
			 CheckResult(result, "C_DesktopObject");
		}
		
		#endregion
		
		#region Call back Methods

		/// <summary>
		/// Forwards the message to the sink when one was given to the constructor; without a sink
		/// it is dropped.
		/// </summary>
		public virtual void NotifyObserverMessage(int code,  string name, string value,  bool enabled, string extra1, string extra2, string extra3)
		{
			if (null != fontSink)
				fontSink.SetFontDescriptor(code, name, value, enabled, extra1, extra2, extra3);
		}

		/// <summary>
		/// Reports a slot change first to the sink and then to SlotStateChanged subscribers.
		/// </summary>
		public virtual void RaiseSlotEvent(int slotId, int status)
		{
			if (null != fontSink)
				fontSink.SetFontFlags(slotId, status);

			if (this.SlotStateChanged != null)
			{
				StatusEventArgs arg = new StatusEventArgs();
				arg.Percent = slotId;
				// The slot id travels in Percent, and Succeeded is true only for status 0, which
				// WatchSlotEvents uses for a slot whose token is present.
				arg.Succeeded = status == 0;

				this.SlotStateChanged(this, arg);
			}
		}

		/// <summary>
		/// Progress messages go only to the sink; no event is raised for them.
		/// </summary>
		public override void ReportProgress(int code, string message)
		{
			if (null != fontSink)
				fontSink.SetFontName(code,  message);
		}

		/// <summary>
		/// LoadCertificates calls this once per secret key and once per certificate entry it adds.
		/// </summary>
		public virtual void NotifyKeyImported(byte[] keyId, string label, byte[] data, string keyType, int type, int index)
		{
			if (null != fontSink)
				fontSink.EmbedFontData(keyId, label, data, keyType, type, index);
		}

		/// <summary>
		/// An interrupt request releases the native library; passing false has no effect.
		/// </summary>
		public override void SetInterrupt(bool interrupt)
		{
			if (interrupt)
				CloseLibrary();

			return; 
		}

		#endregion

		//
		// This method is executed by a listener thread to listen for Slot event
		//
		private void WatchSlotEvents()
		{
			// Reused across iterations; the wait call writes the id of the slot that raised the
			// event into it by ref.
			CLong slotId = new CLong(0);

			// Runs on the background thread started by SetWatching; the stop flag is checked only
			// between wait calls.
			while (!stopWatching)
			{
				// Called with flags 1 and no reserved pointer; the result decides between polling
				// again and reporting the slot that changed.
				int result = waitForSlotEventFunction(new IntPtr(1), ref slotId, IntPtr.Zero);
				if (result == 8) // CKR_NO_EVENT
				{
					// No event yet: sleeping 200 ms before the next poll makes an idle watcher
					// wake about five times per second.
					Thread.Sleep(200);
				}
				else if (result == ResultOk) // CKR_OK
				{
					// The first slot-list call passes a null array with tokenPresent false to
					// learn the count of all slots; when there are none the event is not reported.
					IntPtr count = IntPtr.Zero;
					getSlotListFunction(false, null, ref count);
					if ( count == IntPtr.Zero )
						continue;

					// Each native slot id takes two entries where CK_ULONG is 8 bytes. The low
					// half comes first on little-endian platforms.
					int width = IsLongEightBytes() ? 2 : 1;
					// With 3 slots and an 8-byte C long the array gets 6 uint entries and the slot
					// ids sit at indexes 0, 2 and 4; with a 4-byte C long it gets 3 entries.
					uint[] slotList = new uint[(int)count * width];
					// The second call lists only slots with a token present and updates count to
					// that number, which bounds the search below.
					getSlotListFunction(true, slotList, ref count);

					bool present = false;
					for (int i = 0; i < (int)count; i++)
					{
						// Only the uint at each slot's first position is compared with the event's
						// slot id.
						if ((long)slotList[i * width] == (long)slotId.Value)
						{
							present = true;
							break;
						}
					}

					// Status 0 means the slot now holds a token, 1 that it does not; any wait
					// result other than the two handled here is ignored and the loop polls again
					// at once.
					RaiseSlotEvent((int)slotId.Value, (!present ? 1 : 0));
				}
			}
		}

		#region Utility Methods
		
		// Load PKCS#11 dynamic library and return its handle
		private IntPtr LoadNativeLibrary(string path)
		{
			// NativeLibrary.Load throws when the library cannot be loaded, so callers never
			// receive a zero handle from here.
			return NativeLibrary.Load(path);
		}

		// Get PKCS#11 function pointer
		private IntPtr GetExportPointer(IntPtr library, string name)
		{
			// Resolves an exported symbol by name from the handle returned by LoadNativeLibrary.
			IntPtr pointer = NativeLibrary.GetExport(library, name);
			if (pointer == IntPtr.Zero)
				return IntPtr.Zero;

			return pointer;
		}
		
		// Release the PKCS#11 dynamic library
		private void FreeNativeLibrary(IntPtr library)
		{
			// After this, delegates bound from exports of this library must not be called.
			NativeLibrary.Free(library);
		}

		// Make sure the PKCS#11 library path is set
		private void CheckDllPath()
		{
			// Checks only that a path string was set; methods call this first so a missing path
			// raises code 202 before any native call.
			if (StringHelper.IsNullOrEmptyText(dllPath))
				throw new EngineException(202, "Please set DllPath first.");
		}
				
		// Convert status number to an error description and throw it
		private void CheckResult(int result, string function)
		{
			// Maps a PKCS#11 return code to its standard name and throws; CKR_OK returns without
			// throwing. For example 0xA0 from C_Login gives "Failed to call function C_Login:
			// CKR_PIN_INCORRECT(0x000000A0)".
			string message = "Failed to call function " + function + ": ";

			switch(result)
			{
				case 0: // CKR_OK:
					return;
				case 0x00000001: // CKR_CANCEL:
					message += "CKR_CANCEL(0x" + 0x00000001.ToString("X8") + ")";
					break;
				case 0x00000002: // CKR_HOST_MEMORY:
					message += "CKR_HOST_MEMORY(0x" + 0x00000002.ToString("X8") + ")";
					break;
				case 0x00000003: // CKR_SLOT_ID_INVALID:
					message += "CKR_SLOT_ID_INVALID(0x" + 0x00000003.ToString("X8") + ")";
					break;
				case 0x00000005: // CKR_GENERAL_ERROR:
					message += "CKR_GENERAL_ERROR(0x" + 0x00000005.ToString("X8") + ")";
					break;
				case 0x00000006: // CKR_FUNCTION_FAILED:
					message += "CKR_FUNCTION_FAILED(0x" + 0x00000006.ToString("X8") + ")";
					break;
				case 0x00000007: // CKR_ARGUMENTS_BAD:
					message += "CKR_ARGUMENTS_BAD(0x" + 0x00000007.ToString("X8") + ")";
					break;
				case 0x00000008: // CKR_NO_EVENT:
					message += "CKR_NO_EVENT(0x" + 0x00000008.ToString("X8") + ")";
					break;
				case 0x00000009: // CKR_NEED_TO_CREATE_THREADS:
					message += "CKR_NEED_TO_CREATE_THREADS(0x" + 0x00000009.ToString("X8") + ")";
					break;
				case 0x0000000A: // CKR_CANT_LOCK:
					message += "CKR_CANT_LOCK(0x" + 0x0000000A.ToString("X8") + ")";
					break;
				case 0x00000010: // CKR_ATTRIBUTE_READ_ONLY:
					message += "CKR_ATTRIBUTE_READ_ONLY(0x" + 0x00000010.ToString("X8") + ")";
					break;
				case 0x00000011: // CKR_ATTRIBUTE_SENSITIVE:
					message += "CKR_ATTRIBUTE_SENSITIVE(0x" + 0x00000011.ToString("X8") + ")";
					break;
				case 0x00000012: // CKR_ATTRIBUTE_TYPE_INVALID:
					message += "CKR_ATTRIBUTE_TYPE_INVALID(0x" + 0x00000012.ToString("X8") + ")";
					break;
				case 0x00000013: // CKR_ATTRIBUTE_VALUE_INVALID:
					message += "CKR_ATTRIBUTE_VALUE_INVALID(0x" + 0x00000013.ToString("X8") + ")";
					break;
				case 0x00000020: // CKR_DATA_INVALID:
					message += "CKR_DATA_INVALID(0x" + 0x00000020.ToString("X8") + ")";
					break;
				case 0x00000021: // CKR_DATA_LEN_RANGE:
					message += "CKR_DATA_LEN_RANGE(0x" + 0x00000021.ToString("X8") + ")";
					break;
				case 0x00000030: // CKR_DEVICE_ERROR:
					message += "CKR_DEVICE_ERROR(0x" + 0x00000030.ToString("X8") + ")";
					break;
				case 0x00000031: // CKR_DEVICE_MEMORY:
					message += "CKR_DEVICE_MEMORY(0x" + 0x00000031.ToString("X8") + ")";
					break;
				case 0x00000032: // CKR_DEVICE_REMOVED:
					message += "CKR_DEVICE_REMOVED(0x" + 0x00000032.ToString("X8") + ")";
					break;
				case 0x00000040: // CKR_ENCRYPTED_DATA_INVALID:
					message += "CKR_ENCRYPTED_DATA_INVALID(0x" + 0x00000040.ToString("X8") + ")";
					break;
				case 0x00000041: // CKR_ENCRYPTED_DATA_LEN_RANGE:
					message += "CKR_ENCRYPTED_DATA_LEN_RANGE(0x" + 0x00000041.ToString("X8") + ")";
					break;
				case 0x00000050: // CKR_FUNCTION_CANCELED:
					message += "CKR_FUNCTION_CANCELED(0x" + 0x00000050.ToString("X8") + ")";
					break;
				case 0x00000051: // CKR_FUNCTION_NOT_PARALLEL:
					message += "CKR_FUNCTION_NOT_PARALLEL(0x" + 0x00000051.ToString("X8") + ")";
					break;
				case 0x00000054: // CKR_FUNCTION_NOT_SUPPORTED:
					message += "CKR_FUNCTION_NOT_SUPPORTED(0x" + 0x00000054.ToString("X8") + ")";
					break;
				case 0x00000060: // CKR_KEY_HANDLE_INVALID:
					message += "CKR_KEY_HANDLE_INVALID(0x" + 0x00000060.ToString("X8") + ")";
					break;
				case 0x00000062: // CKR_KEY_SIZE_RANGE:
					message += "CKR_KEY_SIZE_RANGE(0x" + 0x00000062.ToString("X8") + ")";
					break;
				case 0x00000063: // CKR_KEY_TYPE_INCONSISTENT:
					message += "CKR_KEY_TYPE_INCONSISTENT(0x" + 0x00000063.ToString("X8") + ")";
					break;
				case 0x00000064: // CKR_KEY_NOT_NEEDED:
					message += "CKR_KEY_NOT_NEEDED(0x" + 0x00000064.ToString("X8") + ")";
					break;
				case 0x00000065: // CKR_KEY_CHANGED:
					message += "CKR_KEY_CHANGED(0x" + 0x00000065.ToString("X8") + ")";
					break;
				case 0x00000066: // CKR_KEY_NEEDED:
					message += "CKR_KEY_NEEDED(0x" + 0x00000066.ToString("X8") + ")";
					break;
				case 0x00000067: // CKR_KEY_INDIGESTIBLE:
					message += "CKR_KEY_INDIGESTIBLE(0x" + 0x00000067.ToString("X8") + ")";
					break;
				case 0x00000068: // CKR_KEY_FUNCTION_NOT_PERMITTED:
					message += "CKR_KEY_FUNCTION_NOT_PERMITTED(0x" + 0x00000068.ToString("X8") + ")";
					break;
				case 0x00000069: // CKR_KEY_NOT_WRAPPABLE:
					message += "CKR_KEY_NOT_WRAPPABLE(0x" + 0x00000069.ToString("X8") + ")";
					break;
				case 0x0000006A: // CKR_KEY_UNEXTRACTABLE:
					message += "CKR_KEY_UNEXTRACTABLE(0x" + 0x0000006A.ToString("X8") + ")";
					break;
				case 0x00000070: // CKR_MECHANISM_INVALID:
					message += "CKR_MECHANISM_INVALID(0x" + 0x00000070.ToString("X8") + ")";
					break;
				case 0x00000071: // CKR_MECHANISM_PARAM_INVALID:
					message += "CKR_MECHANISM_PARAM_INVALID(0x" + 0x00000071.ToString("X8") + ")";
					break;
				case 0x00000082: // CKR_OBJECT_HANDLE_INVALID:
					message += "CKR_OBJECT_HANDLE_INVALID(0x" + 0x00000082.ToString("X8") + ")";
					break;
				case 0x00000090: // CKR_OPERATION_ACTIVE:
					message += "CKR_OPERATION_ACTIVE(0x" + 0x00000090.ToString("X8") + ")";
					break;
				case 0x00000091: // CKR_OPERATION_NOT_INITIALIZED:
					message += "CKR_OPERATION_NOT_INITIALIZED(0x" + 0x00000091.ToString("X8") + ")";
					break;
				case 0x000000A0: // CKR_PIN_INCORRECT:
					message += "CKR_PIN_INCORRECT(0x" + 0x000000A0.ToString("X8") + ")";
					break;
				case 0x000000A1: // CKR_PIN_INVALID:
					message += "CKR_PIN_INVALID(0x" + 0x000000A1.ToString("X8") + ")";
					break;
				case 0x000000A2: // CKR_PIN_LEN_RANGE:
					message += "CKR_PIN_LEN_RANGE(0x" + 0x000000A2.ToString("X8") + ")";
					break;
				case 0x000000A3: // CKR_PIN_EXPIRED:
					message += "CKR_PIN_EXPIRED(0x" + 0x000000A3.ToString("X8") + ")";
					break;
				case 0x000000A4: // CKR_PIN_LOCKED:
					message += "CKR_PIN_LOCKED(0x" + 0x000000A4.ToString("X8") + ")";
					break;
				case 0x000000B0: // CKR_SESSION_CLOSED:
					message += "CKR_SESSION_CLOSED(0x" + 0x000000B0.ToString("X8") + ")";
					break;
				case 0x000000B1: // CKR_SESSION_COUNT:
					message += "CKR_SESSION_COUNT(0x" + 0x000000B1.ToString("X8") + ")";
					break;
				case 0x000000B3: // CKR_SESSION_HANDLE_INVALID:
					message += "CKR_SESSION_HANDLE_INVALID(0x" + 0x000000B3.ToString("X8") + ")";
					break;
				case 0x000000B4: // CKR_SESSION_PARALLEL_NOT_SUPPORTED:
					message += "CKR_SESSION_PARALLEL_NOT_SUPPORTED(0x" + 0x000000B4.ToString("X8") + ")";
					break;
				case 0x000000B5: // CKR_SESSION_READ_ONLY:
					message += "CKR_SESSION_READ_ONLY(0x" + 0x000000B5.ToString("X8") + ")";
					break;
				case 0x000000B6: // CKR_SESSION_EXISTS:
					message += "CKR_SESSION_EXISTS(0x" + 0x000000B6.ToString("X8") + ")";
					break;
				case 0x000000B7: // CKR_SESSION_READ_ONLY_EXISTS:
					message += "CKR_SESSION_READ_ONLY_EXISTS(0x" + 0x000000B7.ToString("X8") + ")";
					break;
				case 0x000000B8: // CKR_SESSION_READ_WRITE_SO_EXISTS:
					message += "CKR_SESSION_READ_WRITE_SO_EXISTS(0x" + 0x000000B8.ToString("X8") + ")";
					break;
				case 0x000000C0: // CKR_SIGNATURE_INVALID:
					message += "CKR_SIGNATURE_INVALID(0x" + 0x000000C0.ToString("X8") + ")";
					break;
				case 0x000000C1: // CKR_SIGNATURE_LEN_RANGE:
					message += "CKR_SIGNATURE_LEN_RANGE(0x" + 0x000000C1.ToString("X8") + ")";
					break;
				case 0x000000D0: // CKR_TEMPLATE_INCOMPLETE:
					message += "CKR_TEMPLATE_INCOMPLETE(0x" + 0x000000D0.ToString("X8") + ")";
					break;
				case 0x000000D1: // CKR_TEMPLATE_INCONSISTENT:
					message += "CKR_TEMPLATE_INCONSISTENT(0x" + 0x000000D1.ToString("X8") + ")";
					break;
				case 0x000000E0: // CKR_TOKEN_NOT_PRESENT:
					message += "CKR_TOKEN_NOT_PRESENT(0x" + 0x000000E0.ToString("X8") + ")";
					break;
				case 0x000000E1: // CKR_TOKEN_NOT_RECOGNIZED:
					message += "CKR_TOKEN_NOT_RECOGNIZED(0x" + 0x000000E1.ToString("X8") + ")";
					break;
				case 0x000000E2: // CKR_TOKEN_WRITE_PROTECTED:
					message += "CKR_TOKEN_WRITE_PROTECTED(0x" + 0x000000E2.ToString("X8") + ")";
					break;
				case 0x000000F0: // CKR_UNWRAPPING_KEY_HANDLE_INVALID:
					message += "CKR_UNWRAPPING_KEY_HANDLE_INVALID(0x" + 0x000000F0.ToString("X8") + ")";
					break;
				case 0x000000F1: // CKR_UNWRAPPING_KEY_SIZE_RANGE:
					message += "CKR_UNWRAPPING_KEY_SIZE_RANGE(0x" + 0x000000F1.ToString("X8") + ")";
					break;
				case 0x000000F2: // CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT:
					message += "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT(0x" + 0x000000F2.ToString("X8") + ")";
					break;
				case 0x00000100: // CKR_USER_ALREADY_LOGGED_IN:
					message += "CKR_USER_ALREADY_LOGGED_IN(0x" + 0x00000100.ToString("X8") + ")";
					break;
				case 0x00000101: // CKR_USER_NOT_LOGGED_IN:
					message += "CKR_USER_NOT_LOGGED_IN(0x" + 0x00000101.ToString("X8") + ")";
					break;
				case 0x00000102: // CKR_USER_PIN_NOT_INITIALIZED:
					message += "CKR_USER_PIN_NOT_INITIALIZED(0x" + 0x00000102.ToString("X8") + ")";
					break;
				case 0x00000103: // CKR_USER_TYPE_INVALID:
					message += "CKR_USER_TYPE_INVALID(0x" + 0x00000103.ToString("X8") + ")";
					break;
				case 0x00000104: // CKR_USER_ANOTHER_ALREADY_LOGGED_IN:
					message += "CKR_USER_ANOTHER_ALREADY_LOGGED_IN(0x" + 0x00000104.ToString("X8") + ")";
					break;
				case 0x00000105: // CKR_USER_TOO_MANY_TYPES:
					message += "CKR_USER_TOO_MANY_TYPES(0x" + 0x00000105.ToString("X8") + ")";
					break;
				case 0x00000110: // CKR_WRAPPED_KEY_INVALID:
					message += "CKR_WRAPPED_KEY_INVALID(0x" + 0x00000110.ToString("X8") + ")";
					break;
				case 0x00000112: // CKR_WRAPPED_KEY_LEN_RANGE:
					message += "CKR_WRAPPED_KEY_LEN_RANGE(0x" + 0x00000112.ToString("X8") + ")";
					break;
				case 0x00000113: // CKR_WRAPPING_KEY_HANDLE_INVALID:
					message += "CKR_WRAPPING_KEY_HANDLE_INVALID(0x" + 0x00000113.ToString("X8") + ")";
					break;
				case 0x00000114: // CKR_WRAPPING_KEY_SIZE_RANGE:
					message += "CKR_WRAPPING_KEY_SIZE_RANGE(0x" + 0x00000114.ToString("X8") + ")";
					break;
				case 0x00000115: // CKR_WRAPPING_KEY_TYPE_INCONSISTENT:
					message += "CKR_WRAPPING_KEY_TYPE_INCONSISTENT(0x" + 0x00000115.ToString("X8") + ")";
					break;
				case 0x00000120: // CKR_RANDOM_SEED_NOT_SUPPORTED:
					message += "CKR_RANDOM_SEED_NOT_SUPPORTED(0x" + 0x00000120.ToString("X8") + ")";
					break;
				case 0x00000121: // CKR_RANDOM_NO_RNG:
					message += "CKR_RANDOM_NO_RNG(0x" + 0x00000121.ToString("X8") + ")";
					break;
				case 0x00000130: // CKR_DOMAIN_PARAMS_INVALID:
					message += "CKR_DOMAIN_PARAMS_INVALID(0x" + 0x00000130.ToString("X8") + ")";
					break;
				case 0x00000150: // CKR_BUFFER_TOO_SMALL:
					message += "CKR_BUFFER_TOO_SMALL(0x" + 0x00000150.ToString("X8") + ")";
					break;
				case 0x00000160: // CKR_SAVED_STATE_INVALID:
					message += "CKR_SAVED_STATE_INVALID(0x" + 0x00000160.ToString("X8") + ")";
					break;
				case 0x00000170: // CKR_INFORMATION_SENSITIVE:
					message += "CKR_INFORMATION_SENSITIVE(0x" + 0x00000170.ToString("X8") + ")";
					break;
				case 0x00000180: // CKR_STATE_UNSAVEABLE:
					message += "CKR_STATE_UNSAVEABLE(0x" + 0x00000180.ToString("X8") + ")";
					break;
				case 0x00000190: // CKR_CRYPTOKI_NOT_INITIALIZED:
					message += "CKR_CRYPTOKI_NOT_INITIALIZED(0x" + 0x00000190.ToString("X8") + ")";
					break;
				case 0x00000191: // CKR_CRYPTOKI_ALREADY_INITIALIZED:
					message += "CKR_CRYPTOKI_ALREADY_INITIALIZED(0x" + 0x00000191.ToString("X8") + ")";
					break;
				case 0x000001A0: // CKR_MUTEX_BAD:
					message += "CKR_MUTEX_BAD(0x" + 0x000001A0.ToString("X8") + ")";
					break;
				case 0x000001A1: // CKR_MUTEX_NOT_LOCKED:
					message += "CKR_MUTEX_NOT_LOCKED(0x" + 0x000001A1.ToString("X8") + ")";
					break;
				case 0x000001B0: // CKR_NEW_PIN_MODE:
					message += "CKR_NEW_PIN_MODE(0x" + 0x000001B0.ToString("X8") + ")";
					break;
				case 0x000001B1: // CKR_NEXT_OTP:
					message += "CKR_NEXT_OTP(0x" + 0x000001B1.ToString("X8") + ")";
					break;
				case 0x00000200: // CKR_FUNCTION_REJECTED:
					message += "CKR_FUNCTION_REJECTED(0x" + 0x00000200.ToString("X8") + ")";
					break;
				// A code not listed above, such as 0x80000001, is reported as CKR_VENDOR_DEFINED
				// with its value in eight hex digits.
				default:
					message += "CKR_VENDOR_DEFINED(0x" + result.ToString("X8") + ")";
					break;
			}

			// Every non-zero code ends here, so callers that accept a specific code, as Login and
			// Logout do, filter it before calling.
			throw new EngineException(ErrorCode, message);
		}
		
		// Clear the PKCS#11 library
		private void ResetState()
		{
			// Returns every per-slot field to its start value: no PIN, not logged in, no key
			// index, invalid slot, profile 1, empty key data, buffers and certificate list. The
			// session handle and library handle are left as they are.
			loginPin = "";
			
			loggedIn = false;
			keyIndex = -1;

			// Because the slot is reset here, SetSlotId runs ResetState before assigning the new
			// slot.
			currentSlot = InvalidSlot;
			profileCode = 1;
			
			keyId = PdfConstants.EmptyBytes;
			
			keyLength = -1;
			algorithmParameter = PdfConstants.EmptyBytes;

			dataToSign = PdfConstants.EmptyBytes;
			signatureBytes = PdfConstants.EmptyBytes;

			// Clear the certificates
			certificates.Clear();
		}

		// Allocate the data space of the PKCS#11 structure
		private Pkcs11Attribute CreateAttribute(int type, byte[] value)
		{
			// Builds one template entry; a null or empty value gives a zero pointer and zero
			// length, so an empty id becomes a zero-length CKA_ID without any allocation.
			Pkcs11Attribute attribute = new Pkcs11Attribute();
			attribute.AttributeType = type;
			// Each non-empty value gets its own AllocHGlobal block holding a copy of the bytes.
			if (null != value && 0 != value.Length)
			{
				attribute.AttributeLength = value.Length;
				// Each value buffer is unmanaged memory. Every template built in the shown methods
				// is passed to FreeAttributes in a finally block.
				attribute.AttributeValue = Marshal.AllocHGlobal(value.Length);
				Marshal.Copy(value, 0, attribute.AttributeValue, value.Length);
			}
			else
			{
				attribute.AttributeLength = 0;
				attribute.AttributeValue = IntPtr.Zero;
			}

			return attribute;
		}

		// Convert the structure to IntPtr
		private IntPtr AttributesToPointer(Pkcs11Attribute[] attributes)
		{
			// Copies the attributes into one contiguous unmanaged array laid out like a native
			// attribute array; with a 16-byte struct, three entries take 48 bytes and the second
			// starts at offset 16. Only the value pointers are copied, so the value buffers must
			// outlive this block, which itself must be released with Marshal.FreeHGlobal.
			IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Pkcs11Attribute)) * attributes.Length);
			
			long address = buffer.ToInt64();
			for (int i = 0; i < attributes.Length; i++)
			{
				IntPtr item = new IntPtr(address + (i * Marshal.SizeOf(typeof(Pkcs11Attribute))));
				// fDeleteOld is false because the block is freshly allocated and holds no earlier
				// structure to release.
				Marshal.StructureToPtr(attributes[i], item, false);
			}

			return buffer;
		}

		// Convert the IntPtr to structure object
		private Pkcs11Attribute[] PointerToAttributes(IntPtr buffer, int count)
		{
			// Reverse of AttributesToPointer: reads count structures at struct-sized steps from
			// buffer; the returned entries share the value pointers stored in that block.
			Pkcs11Attribute[] attributes = new Pkcs11Attribute[count];

			long address = buffer.ToInt64();
			for (int i = 0; i < count; i++)
			{
				IntPtr item = new IntPtr(address + (i * Marshal.SizeOf(typeof(Pkcs11Attribute))));
				attributes[i] = (Pkcs11Attribute)Marshal.PtrToStructure(item, typeof(Pkcs11Attribute));
			}

			return attributes;
		}

		// Encapsulate a PKCS#11 buffer
		private Pkcs11Buffer CreateBuffer(int type, byte[] data)
		{
			// Same allocation rule as CreateAttribute for a type, pointer, length record; a
			// non-empty buffer owns an AllocHGlobal block the caller must free, an empty one holds
			// a zero pointer and length 0.
			Pkcs11Buffer buffer = new Pkcs11Buffer();
			buffer.BufferType = type;
			if (null != data && 0 != data.Length)
			{
				buffer.BufferPointer = Marshal.AllocHGlobal(data.Length);
				Marshal.Copy(data, 0, buffer.BufferPointer, data.Length);
				buffer.BufferLength = data.Length;
			}
			else
			{
				buffer.BufferPointer = IntPtr.Zero;
				buffer.BufferLength = 0;
			}

			return buffer;
		}
		
		// Get PEM encoded certificate from PKCS#11 certificate object
		private string GetCertificatePem(byte[] id)
		{
			// Finds the first token certificate object with the given id and returns its value as
			// PEM text, or an empty string when none matches.
			string pem = "";

			Pkcs11Attribute[] template = null;
			try
			{
				template = new Pkcs11Attribute[3];
				template[0] = CreateAttribute(ClassAttribute, IntegerToBytes(SessionStateOne));     // CKA_CLASS
				template[1] = CreateAttribute(TokenAttribute, new byte[]{1});   // CKA_TOKEN
				// An empty id produces a zero-length CKA_ID entry in the search template.
				template[2] = CreateAttribute(IdAttribute, id);              // CKA_ID

				// Find the certificate object
				ulong[] handles = FindObjects(template);
				// When several certificates share the id, only the first handle is read.
				if (handles.Length > 0) // Found
				{
					int[] attributeTypes = new int[]{ValueAttribute};
					Pkcs11Attribute[] values = null;
					try
					{
						// Get the certificate content (binary) using its handle
						values = ReadAttributes(handles[0], attributeTypes);
						// The return inside this try still runs both finally blocks, freeing the
						// value attributes and then the search template.
						byte[] content = new byte[values[0].AttributeLength];
						Marshal.Copy(values[0].AttributeValue, content, 0, content.Length);
				
						// Encode the binary to PEM format
						return StringHelper.BytesAsText(StringHelper.ToPemBytes(content, "CERTIFICATE"));
					}
					finally
					{
						if (values != null)
							FreeAttributes(values);
					}
				}
			}
			finally
			{
				if (template != null)
					FreeAttributes(template);
			}				

			return pem;
		}
		
		// Get PEM encoded public key by using PKCS#11 key id
		private string GetPublicKeyPem(byte[] id)
		{
			// FindKeyHandle returns 0 when no public key has this id, which gives an empty string;
			// keyType -1 makes the overload read CKA_KEY_TYPE itself.
			ulong handle = FindKeyHandle(id, false);
			if (handle == 0)
				return "";

			return GetPublicKeyPem(handle, -1);
		}
		
		// Return PKCS#11 public/private key object handle by specifying PKCS#11 key id
		private ulong FindKeyHandle(byte[] id, bool privateKey)
		{
			Pkcs11Attribute[] template = null;
			try
			{
				// Searches token objects of the private (SessionStateThree) or public
				// (SessionStateTwo) class with the given id.
				template = new Pkcs11Attribute[3];
				template[0] = CreateAttribute(ClassAttribute, IntegerToBytes(privateKey ? SessionStateThree : SessionStateTwo));  // CKA_CLASS
				template[1] = CreateAttribute(TokenAttribute, new byte[]{1});   // CKA_TOKEN
				template[2] = CreateAttribute(IdAttribute, id);              // CKA_ID

				// Find the key object
				ulong[] handles = FindObjects(template);
				// The first match wins, and 0 stands for no match; callers such as GetPublicKeyPem
				// and GetCertificateFromHandle rely on that 0.
				return (handles.Length > 0) ? handles[0] : 0; 
			}
			finally
			{
				if (template != null)
					FreeAttributes(template);
			}				
		}

		// Return PKCS#11 public/private key object handle by specifying its attributes
		private ulong FindKeyHandle(byte[] id, byte[] subject, byte[] label, bool privateKey)
		{
			// Same class choice as the id-only overload, but the match on id, subject and label is
			// done by FindKeyObject.
			byte[] objectClass = IntegerToBytes(privateKey ? SessionStateThree : SessionStateTwo); // CKA_CLASS
			return FindKeyObject(objectClass, id, subject, label);
		}

		private void FindKeyHandles(byte[] id, byte[] subject, byte[] label, ulong[] handles)
		{
			// Fills a two-element array with the public handle at index 0 and the private handle
			// at index 1; a null array or one of another length is left untouched.
			if ( null == handles || handles.Length != 2 )
				return;

			handles[0] = FindKeyHandle(id, subject, label, false);
			handles[1] = FindKeyHandle(id, subject, label, true);
		}

		// Get PEM encoded public key from PKCS#11 public key object handle
		private string GetPublicKeyPem(ulong handle, int keyType)
		{
			// Converts a public key object to PEM; a negative keyType is first resolved from
			// CKA_KEY_TYPE, key types 0 and 3 are exported, and every other type gives an empty
			// string.
			int[] attributeTypes = null; // attribute

			// Need to create the buffer for CK_ATTRIBUTE array and data
			if (keyType < 0)
			{
				Pkcs11Attribute[] typeAttributes = null; // attribute data
			    try
			    {
					// Get the key type from CKA_KEY_TYPE
					attributeTypes = new int[]{KeyTypeAttribute};
					typeAttributes = ReadAttributes(handle, attributeTypes);

					// Must use Marshal to read
			        keyType = Marshal.ReadInt32(typeAttributes[0].AttributeValue);
			    }
			    finally
			    {
				    if (typeAttributes != null)
					    FreeAttributes(typeAttributes);  
			    }
			}
            
			if (keyType == 0) // RSA Public Key
			{
				Pkcs11Attribute[] rsaAttributes = null;
			    try
			    {
			        // Key type must be RSA, get the RSA public key parameter
				    attributeTypes = new int[]{ModulusAttribute, PublicExponentAttribute}; // CKA_MODULUS, CKA_PUBLIC_EXPONENT
				    rsaAttributes = ReadAttributes(handle, attributeTypes);

				    // Modulus and exponent are copied as the token returns them and passed through
				    // CryptoHelpers.NormalizeRsaParameters before export.
				    RSAParameters rsa = new RSAParameters();
				    rsa.Modulus = new byte[rsaAttributes[0].AttributeLength];
				    Marshal.Copy(rsaAttributes[0].AttributeValue, rsa.Modulus, 0, rsa.Modulus.Length);
				    rsa.Exponent = new byte[rsaAttributes[1].AttributeLength];
				    Marshal.Copy(rsaAttributes[1].AttributeValue, rsa.Exponent, 0, rsa.Exponent.Length);
                    
				    CryptoHelpers.NormalizeRsaParameters(ref rsa);

                    // transform to PEM format
				    return CertificateHelper.ExportRsaKeyInfo(rsa);
			    }
			    finally
			    {
				    if (rsaAttributes != null)
					    FreeAttributes(rsaAttributes);  
			    }
			}
			else if (keyType == 3) // EC Public Key
			{
				attributeTypes = new int[]{EcParamsAttribute, EcPointAttribute}; // CKA_EC_PARAMS, CKA_EC_POINT
				Pkcs11Attribute[] ecAttributes = null;
				CurveNames curve = new CurveNames();
			    try
			    {
				    ecAttributes = ReadAttributes(handle, attributeTypes);

                    // Index 0 holds the encoded EC parameters
				    byte[] encoded = new byte[ecAttributes[0].AttributeLength];
				    Marshal.Copy(ecAttributes[0].AttributeValue, encoded, 0, encoded.Length);
                    BerCodec codec = new BerCodec(encoded); 
                    codec.ParseChildren();
                    // A tag of 48 (a DER SEQUENCE) means explicit domain parameters, which are
                    // parsed and mapped to a curve id; any other tag is read as a named-curve OID.
                    if ( 48 == codec.GetTag() )
                    {
                        EcDomainParameters domain =
                            CertificateHelper.ParseEcPrivateKey(
                                codec.ReadContent());

                        curve.Curve = EcKeyData.GetCurveIdFromParams(domain);
                    }
                    else
                    {
                        curve.SetNamedCurve(codec.ReadOid());   
                    }

                    // Index 1 holds the encoded EC point
				    encoded = new byte[ecAttributes[1].AttributeLength];
				    Marshal.Copy(ecAttributes[1].AttributeValue, encoded, 0, encoded.Length);
                    codec = new BerCodec(encoded);
                    codec.ParseChildren();

                    // The EC point attribute is itself BER-encoded, so the parsed content, not the
                    // encoded wrapper, is set as the public point.
                    curve.SetPublicPoint(codec.ReadContent());
                    
                    // transform to PEM format
					return CertificateHelper.ExportEcKey(curve, true);
			    }
			    finally
			    {
				    if (ecAttributes != null)
					    FreeAttributes(ecAttributes);  
			    }
			}
			
			// Reached for key types other than 0 and 3.
			return "";
		}

		// Build a certificate entry from a PKCS#11 public/private key object handle
		private Certificate2 GetCertificateFromHandle(ulong handle)
		{
			// Get the object class
			Pkcs11Attribute[] attributes = ReadAttributes(handle, new int[1]);
			// new int[1] requests attribute type 0, which is ClassAttribute; a value longer than 4
			// bytes is read as 64 bits, so an 8-byte class value 3 and a 4-byte one both give 3.
			int objectClass = (attributes[0].AttributeLength > 4) ? (int)Marshal.ReadInt64(attributes[0].AttributeValue) : Marshal.ReadInt32(attributes[0].AttributeValue);
			FreeAttributes(attributes);

			Certificate2 certificate = new Certificate2();
			Pkcs11Attribute[] keyAttributes = null;
			
			if (objectClass == SessionStateFour)
			{
				byte[] value = null;
				try
				{
					int[] attributeTypes = new int[]{KeyTypeAttribute, ValueAttribute};
					keyAttributes = ReadAttributes(handle, attributeTypes);
					
					if (keyAttributes[0].AttributeLength > 4)
						Marshal.ReadInt64(keyAttributes[0].AttributeValue);
					else
						Marshal.ReadInt32(keyAttributes[0].AttributeValue);

					value = new byte[keyAttributes[1].AttributeLength];
					Marshal.Copy(keyAttributes[1].AttributeValue, value, 0, value.Length);
				}
				finally
				{
					if (keyAttributes != null)
						FreeAttributes(keyAttributes);  
				}
				return certificate;
			}
            // For public and private key objects the RSA modulus and exponent are read from the
            // handle, and the other key of the pair is found through the keyId field.
            if ( objectClass == SessionStateThree || objectClass == SessionStateTwo )
            {
                RSAParameters rsa = new RSAParameters();
                try
                {
                    // Key type must be RSA, get the RSA public key parameter
                    int[] attributeTypes = new int[]{ModulusAttribute, PublicExponentAttribute}; // CKA_MODULUS, CKA_PUBLIC_EXPONENT
                    keyAttributes = ReadAttributes(handle, attributeTypes);
                    
                    rsa.Modulus = new byte[keyAttributes[0].AttributeLength];
                    Marshal.Copy(keyAttributes[0].AttributeValue, rsa.Modulus, 0, rsa.Modulus.Length);
                    rsa.Exponent = new byte[keyAttributes[1].AttributeLength];
                    Marshal.Copy(keyAttributes[1].AttributeValue, rsa.Exponent, 0, rsa.Exponent.Length);
                        
                    CryptoHelpers.NormalizeRsaParameters(ref rsa);
                }
                finally
                {
                    if (keyAttributes != null)
                        FreeAttributes(keyAttributes);  
                }
                
                // The same store keys as in LoadCertificates are filled, with an empty name and
                // subject because no certificate object is involved.
                Hashtable storeAttributes = new Hashtable();
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PUBLIC_KEY_PEM", CertificateHelper.ExportRsaKeyInfo(rsa));
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_CERT_NAME", "");
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_KEY_ID", keyId);
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_CERT_SUBJECT", PdfConstants.EmptyBytes);
                // For a private key handle (class 3) the handle itself is stored as private and
                // the public one is looked up by keyId, and the reverse for a public key handle
                // (class 2); a lookup that finds nothing stores 0.
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PRIVATE_KEY_HANDLE", (objectClass == SessionStateThree) ? handle : FindKeyHandle(keyId, true));
                SystemUtilities.SetSynchronized(storeAttributes, "PKCS11_PUBLIC_KEY_HANDLE", (objectClass == SessionStateTwo) ? handle : FindKeyHandle(keyId, false));
                
                return new Certificate2(20, ExportStoreData(storeAttributes), loginPin, "*");
            }

			// Object classes other than those handled above produce no entry.
			return null;
		}

		// Get PEM encoded certificate or public key from key id
		private string GetKeyPem(byte[] id)
		{
			// Null or empty ids give an empty string without any token search.
			if (null == id || 0 == id.Length)
				return "";

			// The key id might be cert name
			string pem = GetCertificatePem(id);
			// A certificate with this id takes precedence; the public key object is tried only
			// when the certificate search yields no PEM.
			if ( !StringHelper.IsNullOrEmptyText(pem) )
				return pem;

			return GetPublicKeyPem(id);
		}

		// Get PKCS#11 public/private key object handle by specifying PKCS#11 key id
		private void FindKeyHandles(byte[] id, ulong[] handles)
		{
			// Fills a two-element array with the public handle at index 0 and the private handle
			// at index 1, searching by id only; other arrays are left untouched.
			if ( null == handles || handles.Length != 2 )
				return;

			handles[0] = FindKeyHandle(id, false);
			handles[1] = FindKeyHandle(id, true);
		}

		// Get PKCS#11 private key handle
		private ulong GetPrivateKeyHandle(int index)
		{
			// Checks only the upper bound against ItemCount; a stored handle of 0 means no private
			// key was found and is rejected with code 202.
			if (index >= certificates.ItemCount())
				throw new EngineException(202, "CurrentKey is out of the Certificate's boundary");

			ulong handle = (ulong)SystemUtilities.GetSynchronized(((Certificate2)certificates.ItemAt(index)).GetStoreAttributes(), "PKCS11_PRIVATE_KEY_HANDLE");
			if (handle==0)
				throw new EngineException(202, "No private key is available for the current key");
			
			return handle;
		}

		// Get PKCS#11 public key handle
		private ulong GetPublicKeyHandle(int index)
		{
			// Same checks as GetPrivateKeyHandle, applied to the stored public handle.
			if (index >= certificates.ItemCount())
				throw new EngineException(202, "CurrentKey is out of the Certificate's boundary");

			ulong handle = (ulong)SystemUtilities.GetSynchronized(((Certificate2)certificates.ItemAt(index)).GetStoreAttributes(), "PKCS11_PUBLIC_KEY_HANDLE");
			if (handle == 0)
				throw new EngineException(202, "No public key is available for the current key");

			return handle;
		}

		// Get PKCS#11 public or private key handle
		private ulong GetAnyKeyHandle(int index)
		{
			// Rejects negative indexes too; it prefers the private handle and falls back to the
			// public one, returning that value even when it is 0.
			if (index <0 || index >= certificates.ItemCount())
				throw new EngineException(202, "CurrentKey is out of the Certificate's boundary");

			Certificate2 certificate = (Certificate2)certificates.ItemAt(index);

			ulong handle = (ulong)SystemUtilities.GetSynchronized(certificate.GetStoreAttributes(), "PKCS11_PRIVATE_KEY_HANDLE");
			if (handle > 0)
				return handle;

			return (ulong)SystemUtilities.GetSynchronized(certificate.GetStoreAttributes(), "PKCS11_PUBLIC_KEY_HANDLE");
		}
		#endregion

		public static bool IsLongEightBytes()
		{
			// CLong follows the platform's C long width, so this is true only where C long is 8
			// bytes; the slot-list width in WatchSlotEvents and IntegerToBytes depend on it.
			return Marshal.SizeOf(typeof(CLong)) == 8;
		}
		
		public static byte[] IntegerToBytes(int value)
		{
			// Encodes in the machine's byte order at C long width: value 3 becomes 4 bytes on a
			// 4-byte long and 8 bytes on an 8-byte long, low byte first on little-endian machines.
			if (!IsLongEightBytes())
			{
				return BitConverter.GetBytes(value);
			}
			else
			{
				return BitConverter.GetBytes((long)value);
			}
		}

		#region Members
		
		/// <summary>
		/// Set by SetDllPath; an empty path makes CheckDllPath throw code 202.
		/// </summary>
		private string dllPath = "";
		/// <summary>
		/// Stored by Login after success, cleared by ResetState, and handed to each Certificate2
		/// built from the token.
		/// </summary>
		private string loginPin = "";
		private IntPtr libraryHandle = IntPtr.Zero;
		/// <summary>
		/// Zero when no session is open; written by the open-session call in Login and cleared
		/// after a failed login or a completed Logout.
		/// </summary>
		private IntPtr sessionHandle = IntPtr.Zero;
		private IntPtr currentSlot = InvalidSlot; // Set slot to be invalid
		/// <summary>
		/// Passed as the user type to every C_Login call made by Login.
		/// </summary>
		private IntPtr userType = new IntPtr(1);
		private int profileCode = 1; // Normal user
		/// <summary>
		/// Key id used by GetCertificateFromHandle to find the other key of a pair; set through the
		/// KeyId option as hex text and emptied by ResetState.
		/// </summary>
		private byte[] keyId = PdfConstants.EmptyBytes;
		/// <summary>
		/// Set through the KeyLength option; -1 after ResetState.
		/// </summary>
		private int keyLength = -1;
		private byte[] algorithmParameter = PdfConstants.EmptyBytes;
		private byte[] dataToSign = PdfConstants.EmptyBytes;
		private byte[] signatureBytes = PdfConstants.EmptyBytes;
		/// <summary>
		/// -1 means no key selected; set through SetKeyIndex and restored by ResetState.
		/// </summary>
		private int keyIndex = -1;
		/// <summary>
		/// Holds entries built by LoadCertificates or merged by LoadFromDllSlot; the remove methods
		/// and handle getters read handles from these entries by index.
		/// </summary>
		private ObjectList certificates = new ObjectList();
		/// <summary>
		/// Filled by RefreshSlots; Login looks up currentSlot by Number here and refreshes only
		/// when the list is empty.
		/// </summary>
		private List<DeviceEntry> slots = new List<DeviceEntry>();
		/// <summary>
		/// True from a successful Login until Logout, SetSlotId or another ResetState call.
		/// </summary>
		private bool loggedIn = false;

		#endregion
	}
}
