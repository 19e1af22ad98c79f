/*
 * Wraps a PKCS#11 library that is loaded at run time. SetDllPath binds the C_ entry points to
 * delegate fields; LoginToken then opens a read-write session on the chosen slot and logs in;
 * ReadCertificateObjects or LoadCertificatesWithPin gather certificates and key handles into the
 * certificates list; LogoutToken closes the session and resets the per-slot state. Native records
 * are built by hand: CreateAttribute and CreateMechanism copy bytes into unmanaged memory, and
 * CK_ULONG fields use CLong so their width follows the platform. Most native return codes go
 * through CheckResult, which throws PdfException on anything but CKR_OK unless a caller accepts a
 * known code first. A background thread started by SetPolling reports slot events through
 * OnSlotEvent, and results are forwarded to an optional IImageOps owner.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using App.Core;

namespace PdfSigning
{
    /// <summary>
    ///  The PKCS11 component.
    /// </summary>
    internal partial class TokenManager : ExpectSession
    {
        #region Constants

        // Return values
        private const int CkrOk = 0x00000000;
        /// <summary>
        /// C_WaitForSlotEvent returns this when nothing has happened yet. PollSlotEvents sleeps and
        /// asks again instead of treating it as an error, and it never passes this code to
        /// CheckResult.
        /// </summary>
        private const int CkrNoEvent = 0x00000008;
        private const int CkrSignatureInvalid = 0x000000C0;
        private const int CkrSignatureLenRange = 0x000000C1;
        /// <summary>
        /// LoginToken's switch treats this code like SuccessCode, but only on the login-required
        /// path; on the optional path CheckResult throws on it.
        /// </summary>
        private const int CkrUserAlreadyLoggedIn = 0x00000100;
        private const int CkrCryptokiAlreadyInitialized = 0x00000191;

        // Slot flags
        private const int CkfTokenPresent = (1 << 0);
        private const int CkfRemovableDevice = (1 << 1);
        private const int CkfHwSlot = (1 << 2);
        // Session flags
        private const int CkfExclusiveSession = (1 << 0);
        /// <summary>
        /// Flags are single bits, so they combine with | and are tested with &amp;. For example,
        /// CkfRwSession | CkfSerialSession is 2 | 4 = 6, the value LoginToken passes to
        /// C_OpenSession.
        /// </summary>
        private const int CkfRwSession = (1 << 1);
        private const int CkfSerialSession = (1 << 2);
        // Token flags
        private const int CkfRng = (1 << 0);
        private const int CkfWriteProtected = (1 << 1);
        /// <summary>
        /// LoginToken tests this bit (value 4) against the Capacity of the matching DiskInfo entry
        /// to decide whether C_Login is mandatory.
        /// </summary>
        private const int CkfLoginRequired = (1 << 2);
        private const int CkfUserPinInitialized = (1 << 3);
        private const int CkfRestoreKeyNotNeeded = (1 << 5);
        private const int CkfClockOnToken = (1 << 6);
        private const int CkfProtectedAuthenticationPath = (1 << 8);
        private const int CkfDualCryptoOperations = (1 << 9);
        private const int CkfTokenInitialized = (1 << 10);
        private const int CkfSecondaryAuthentication = (1 << 11);
        private const int CkfUserPinCountLow = (1 << 16);
        private const int CkfUserPinFinalTry = (1 << 17);
        private const int CkfUserPinLocked = (1 << 18);
        private const int CkfUserPinToBeChanged = (1 << 19);
        private const int CkfSoPinCountLow = (1 << 20);
        private const int CkfSoPinFinalTry = (1 << 21);
        private const int CkfSoPinLocked = (1 << 22);
        private const int CkfSoPinToBeChanged = (1 << 23);

        // Common object attributes
        private const int AttrClass = 0X00000000;
        /// <summary>
        /// Boolean attributes are one byte long. The search templates pass new byte[1] { 0x01 } to
        /// match only objects stored on the token.
        /// </summary>
        private const int AttrToken = 0X00000001;
        private const int AttrPrivate = 0X00000002;
        /// <summary>
        /// Label, id and subject come back as raw bytes; ReadCertificateObjects turns the label
        /// into text with StringUtil.BytesAsText.
        /// </summary>
        private const int AttrLabel = 0X00000003;

        // Object classes
        private const int ObjectCertificate = 0X00000001;
        /// <summary>
        /// Object class values are CK_ULONG, so templates encode them with ToNativeLongBytes to
        /// match the native width instead of writing a fixed four-byte int.
        /// </summary>
        private const int ObjectPublicKey = 0X00000002;
        private const int ObjectPrivateKey = 0X00000003;
        private const int ObjectSecretKey = 0X00000004;

        // User types
        private const int UserSecurityOfficer = 0;
        /// <summary>
        /// The userType field starts at 1, the same value as UserNormal, and LoginToken passes it
        /// unchanged to C_Login.
        /// </summary>
        private const int UserNormal = 1;
        private const int UserOther = 3;

        // Attributes
        private const int AttrValue = 0x00000011;
        private const int AttrCertificateType = 0x00000080;
        private const int AttrKeyType = 0x00000100;
        private const int AttrSubject = 0x00000101;
        private const int AttrId = 0x00000102;
        private const int AttrEncrypt = 0x00000104;
        private const int AttrDecrypt = 0x00000105;
        private const int AttrWrap = 0x00000106;
        private const int AttrUnwrap = 0x00000107;
        private const int AttrSign = 0x00000108;
        private const int AttrVerify = 0x0000010A;
        private const int AttrModulus = 0x00000120;
        private const int AttrModulusBits = 0x00000121;
        private const int AttrPublicExponent = 0x00000122;
        private const int AttrValueLen = 0x00000161;
        private const int AttrExtractable = 0x00000162;
        private const int AttrEcParams = 0x00000180;
        private const int AttrEcPoint = 0x00000181;
        private const int AttrAlwaysAuthenticate = 0x00000202;

        // Key Types
        private const int KeyTypeRsa = 0x00000000;
        /// <summary>
        /// GetPublicKeyPem handles only KeyTypeRsa and KeyTypeEc; any other key type makes it
        /// return an empty string.
        /// </summary>
        private const int KeyTypeEc = 0x00000003;

        // Key generation constants
        private const int KeyGenDefault = 0x00000000;
        #endregion

        #region Events
        /// <summary>
        /// Raised by OnSlotEvent, which PollSlotEvents calls on the background polling thread.
        /// Handlers therefore run on that thread and have to move work to another thread themselves
        /// if they need one.
        /// </summary>
        public event EventHandler<ResultEventArgs> SlotEvent = null;

        #endregion Events

        #region Public Constants
        public const int OptionOne3 = 1;

        public const int OptionTwo3 = 2;

        public const int OptionThree2 = 3;

        public const int OptionFour = 4;

        public const int OptionFive = 5;

        public const int OptionSix = 6;

        public const int OptionSeven = 7;

        public const int OptionEight = 8;

        public const int OptionThirteen = 13;

        public const int OptionFourteen = 14;

        public const int Code64 = 64;
        #endregion

        #region mechanisms

        public const int Code65 = 65;

        public const int Code66 = 66;

        public const int Code67 = 67;

        public const int Code68 = 68;

        public const int Code69 = 69;

        public const int Code70 = 70;

        public const int Code71 = 71;
        #endregion

        #region Private Constants
        public const int Code257 = 0x00000101;
        public const int Code258 = 0x00000102;
        public const int Code273 = 0x00000111;
        public const int Code289 = 0x00000121;
        public const int Code290 = 0x00000122;
        public const int Code306 = 0x00000132;
        public const int Code307 = 0x00000133;
        public const int Code4161 = 0x00001041;
        public const int Code544 = 0x00000220;
        public const int Code592 = 0x00000250;
        public const int Code597 = 0x00000255;
        public const int Code608 = 0x00000260;
        public const int Code624 = 0x00000270;
        public const int CodeOne = 1;
        public const int CodeTwo = 2;
        public const int CodeThree = 3;
        public const int CodeFour = 4;
        public const int CodeFive = 5;
        /// <summary>
        /// Zero, the same value as CkrOk; LoginToken's switch uses it as the success case.
        /// </summary>
        private const int SuccessCode = 0;
        /// <summary>
        /// Error code given to every PdfException thrown by CheckResult; the PKCS#11 return value
        /// itself appears only in the message text.
        /// </summary>
        private const int NativeErrorCode = 900;
        /// <summary>
        /// PollSlotEvents uses ZeroE both to recognise a CKR_OK return and as the event type for a
        /// slot found among the token-present slots; OneE marks a slot that was not found.
        /// </summary>
        public const int ZeroE = 0;
        public const int OneE = 1;
        /// <summary>
        /// Key type labels passed to OnKeyData: SecretKeyType for secret keys and PublicKeyType for
        /// certificate entries read by ReadCertificateObjects.
        /// </summary>
        private const string UnknownType = "Unknown";
        private const string PublicKeyType = "PublicKey";
        private const string PrivateKeyType = "PrivateKey";
        private const string SecretKeyType = "SecretKey";
        /// <summary>
        /// Sentinel meaning no slot is chosen. SetSlotId maps any negative value to it, ResetState
        /// restores it, LoginToken refuses to run while it is set, and GetSlotId then returns -1.
        /// </summary>
        private static readonly IntPtr InvalidSlot = new IntPtr(-1);
        #endregion Private Constants

        #region delegate


        /// <summary>
        /// Each delegate mirrors one C_ entry point of the library, called with cdecl. CK_ULONG and
        /// handle arguments are passed as IntPtr, which the callers build with new IntPtr(value).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitializeFunction(IntPtr initArgs);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FinalizeFunction(IntPtr reserved);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetTokenInfoFunction(IntPtr slotId, IntPtr slotInfo);

        /// <summary>
        /// The slot list is a uint array, so when CK_ULONG is eight bytes each slot id fills two
        /// elements, which PollSlotEvents allows for. count holds the capacity on entry and the
        /// number of ids written on return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetSlotListFunction(bool tokenPresent, uint[] slotList, ref IntPtr count);

        /// <summary>
        /// LoginToken passes IntPtr.Zero for the application pointer and null for notify, so no
        /// library callback is registered; the new handle is written through hSession.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int OpenSessionFunction(IntPtr slotId, IntPtr flags, IntPtr pApplication, NotifyCallback notify, ref IntPtr hSession);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CloseSessionFunction(IntPtr hSession);

        /// <summary>
        /// LoginToken takes pinLen from pin.Length, which is a character count, and passes zero
        /// when pin is null.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LoginFunction(IntPtr hSession, IntPtr userType, string pin, IntPtr pinLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int LogoutFunction(IntPtr hSession);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int NotifyCallback(uint hSession, uint evt, IntPtr pApplication);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsInitFunction(IntPtr hSession, IntPtr template, IntPtr count);

        /// <summary>
        /// hObjects receives up to maxObjectCount handles, and objectCount reports how many were
        /// written.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsFunction(IntPtr hSession, IntPtr[] hObjects, IntPtr maxObjectCount, ref IntPtr objectCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindObjectsFinalFunction(IntPtr hSession);

        /// <summary>
        /// template points at NativeAttribute entries laid out by MarshalAttributes; count is the
        /// number of entries.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetAttributeValueFunction(IntPtr hSession, IntPtr hObject, IntPtr template, IntPtr count);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetSlotInfoFunction(IntPtr slotId, IntPtr info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncryptInitFunction(IntPtr hSession, IntPtr mechanism, IntPtr key);

        /// <summary>
        /// signature is a raw pointer and signatureLen is in/out. A caller can first pass
        /// IntPtr.Zero to learn the required length, then call again with a buffer of that size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignFunction(IntPtr hSession, byte[] data, IntPtr dataLen, IntPtr signature, ref IntPtr signatureLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptInitFunction(IntPtr hSession, IntPtr mechanism, IntPtr key);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyFunction(IntPtr hSession, byte[] data, IntPtr dataLen, byte[] signature, IntPtr signatureLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SignInitFunction(IntPtr hSession, IntPtr mechanism, IntPtr key);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncryptFunction(IntPtr hSession, byte[] data, IntPtr dataLen, IntPtr encryptedData, ref IntPtr encryptedDataLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptFunction(IntPtr hSession, byte[] encryptedData, IntPtr encryptedDataLen, IntPtr data, ref IntPtr dataLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyInitFunction(IntPtr hSession, IntPtr mechanism, IntPtr key);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncryptUpdateFunction(IntPtr hSession, byte[] part, IntPtr partLen, IntPtr encryptedPart, ref IntPtr encryptedPartLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DecryptUpdateFunction(IntPtr hSession, byte[] encryptedPart, IntPtr encryptedPartLen, IntPtr part, ref IntPtr partLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GenerateKeyFunction(IntPtr hSession, IntPtr mechanism, IntPtr template, IntPtr count, ref IntPtr hKey);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WrapKeyFunction(IntPtr hSession, IntPtr mechanism, IntPtr hWrappingKey, IntPtr hkey, IntPtr wrappedKey, ref IntPtr wrappedKeyLen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int UnwrapKeyFunction(IntPtr hSession, IntPtr mechanism, IntPtr hwrappingKey, IntPtr wrappedKey, IntPtr wrappedKeyLen, IntPtr template, IntPtr count, ref IntPtr hKey);

        /// <summary>
        /// Both templates are NativeAttribute arrays passed with their counts; the new public and
        /// private key handles come back through the two ref parameters.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GenerateKeyPairFunction(IntPtr hSession, IntPtr mechanism, IntPtr pubKeyTemp, IntPtr pubKeyAttrCount, IntPtr privKeyTemp, IntPtr privKeyAttrCount, ref IntPtr pubKeyHandle, ref IntPtr privKeyHandle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int DestroyObjectFunction(IntPtr hSession, IntPtr hObject);

        /// <summary>
        /// slotId is a CLong so its width matches the native slot id; PollSlotEvents reuses one
        /// CLong across calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int WaitForSlotEventFunction(IntPtr flags, ref CLong slotId, IntPtr pReserved);
        #endregion

        #region Types
        /// <summary>
        /// With Pack = 1 and two one-byte arrays the struct takes two bytes: a major and a minor
        /// version byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct VersionInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] Major;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] Minor;
        }


        /// <summary>
        /// Sequential byte-for-byte layout of the native slot information record: a 64-byte
        /// Description, a 32-byte Identifier, a CLong flags word and two VersionInfo pairs. The
        /// byte arrays keep their fixed length and are not trimmed or decoded here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SlotInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] Description;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Identifier;
            private CLong flags;
            public VersionInfo HardwareVersion;
            public VersionInfo FirmwareVersion;
            /// <summary>
            /// Exposes the CLong flags as int. The cast keeps only the low 32 bits, which hold
            /// every slot flag defined above.
            /// </summary>
            public int Flags
            {
                get { return (int)flags.Value; }
                set { flags = new CLong(value); }
            }
        }


        /// <summary>
        /// Sequential layout of the native token information record: fixed-length byte fields,
        /// CLong counters whose width follows CK_ULONG, IntPtr memory sizes, two VersionInfo pairs
        /// and a 16-byte TimeBytes field. The marshaller copies the fields in declaration order, so
        /// that order must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokenInfo
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ManufacturerBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ModelBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] SerialBytes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] FlagBytes;
            private CLong version;
            public CLong MaxSessionCount;
            public CLong SessionCount;
            public CLong MaxRwSessionCount;
            public CLong RwSessionCount;
            public CLong MaxPinLength;
            public CLong MinPinLength;
            public IntPtr TotalPublicMemory;
            public IntPtr FreePublicMemory;
            public IntPtr TotalPrivateMemory;
            public IntPtr FreePrivateMemory;
            public VersionInfo HardwareVersionInfo;
            public VersionInfo FirmwareVersionInfo;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] TimeBytes;
            /// <summary>
            /// Reads and writes the private version CLong as int; the cast drops the upper half
            /// when CLong is eight bytes.
            /// </summary>
            public int Version
            {
                get { return (int)version.Value; }
                set { version = new CLong(value); }
            }
        }


        /// <summary>
        /// One template entry: attribute type, pointer to the value and its byte length. The
        /// templates built here get their Buffer from CreateAttribute, and each NativeAttribute
        /// array is handed to FreeAttributes after use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct NativeAttribute
        {
            private CLong type;
            public IntPtr Buffer;
            private CLong length;
            /// <summary>
            /// Type and Length hide the CLong width by building a new CLong on every set, so
            /// callers work with int on every platform.
            /// </summary>
            public int Type
            {
                get { return (int)type.Value; }
                set { type = new CLong(value); }
            }
            public int Length
            {
                get { return (int)length.Value; }
                set { length = new CLong(value); }
            }
        }


        /// <summary>
        /// Native mechanism record passed by pointer to the Init functions. CreateMechanism fills
        /// it, and the parameter bytes live in unmanaged memory owned by whoever called
        /// CreateMechanism.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct MechanismParameter
        {
            private CLong mechanismType;   // CK_ULONG
            public IntPtr parameterPointer;    // CK_VOID_PTR
            private CLong parameterLength;  // CK_ULONG

            public int MechanismType
            {
                get { return (int)mechanismType.Value; }
                set { mechanismType = new CLong(value); }
            }
            public int ParameterLength
            {
                get { return (int)parameterLength.Value; }
                set { parameterLength = new CLong(value); }
            }
        }
        #endregion

        // private members...
        private string dllPath = "";
        /// <summary>
        /// Set by LoginToken after a successful login and passed to each Certificate2 that
        /// ReadCertificateObjects or CreateCertificateFromKey builds; ResetState clears it.
        /// </summary>
        private string currentPin = "";
        private IntPtr libraryHandle = IntPtr.Zero;
        /// <summary>
        /// Handle of the open session, or IntPtr.Zero when there is none. LoginToken writes it
        /// through C_OpenSession; LogoutToken or a failed login sets it back to zero.
        /// </summary>
        private IntPtr sessionHandle = IntPtr.Zero;
        private IntPtr slotId = TokenManager.InvalidSlot;
        /// <summary>
        /// Passed as the user type to C_Login. It starts at 1 (UserNormal) and ResetState does not
        /// change it.
        /// </summary>
        private IntPtr userType = new IntPtr(1);
        private int mode = 1;
        /// <summary>
        /// Key id set through the KeyId config name. CreateCertificateFromKey stores it in the
        /// properties and uses it to find the counterpart key handle.
        /// </summary>
        private byte[] keyId = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// KeyLength config value; -1 means unset, and ResetState restores -1.
        /// </summary>
        private int keyLength = -1;
        private byte[] algorithmParameter = SecurityProviderBase.EmptyBytes;
        private byte[] inputData = SecurityProviderBase.EmptyBytes;
        private byte[] outputData = SecurityProviderBase.EmptyBytes;
        /// <summary>
        /// Index into certificates for the current key; -1 means none, and ResetState restores -1.
        /// </summary>
        private int keyIndex = -1;
        /// <summary>
        /// Filled by ReadCertificateObjects, replaced as a whole by LoadCertificatesWithPin and
        /// cleared by ResetState. It holds only the last slot's entries unless
        /// LoadCertificatesWithPin has merged several.
        /// </summary>
        private ObjectList certificates = new ObjectList();
        /// <summary>
        /// Slot entries read by RefreshSlots. LoginToken reads them again only while the list is
        /// empty, and it matches slotId against DiskInfo.Index.
        /// </summary>
        private List<DiskInfo> slots = new System.Collections.Generic.List<DiskInfo>();
        /// <summary>
        /// Null unless the owner passed to the constructor implements IImageOps; every On* method
        /// checks it before forwarding.
        /// </summary>
        private IImageOps callbacks;

        /// <summary>
        /// Initializes a new instance of the <see cref="TokenManager"/> class.
        /// </summary>
        public TokenManager(object owner, object parent) : base(parent)
        {
            // Any other owner, including null, leaves callbacks null, so the forwarding methods do
            // nothing.
            if (owner is IImageOps)
            {
                callbacks = (IImageOps)owner;
            }
        }

        /// <summary>
        /// Entry points bound by LoadLibraryFunctions. They stay null until then, and CheckDllPath
        /// only confirms that a path string is set, not that binding took place.
        /// </summary>
        private InitializeFunction initialize;
        private FinalizeFunction finalize;
        private GetSlotListFunction getSlotList;
        private GetTokenInfoFunction getTokenInfo;
        private OpenSessionFunction openSession;
        private CloseSessionFunction closeSession;
        private LoginFunction login;
        private LogoutFunction logout;
        private FindObjectsInitFunction findObjectsInit;
        private FindObjectsFunction findObjects;
        private FindObjectsFinalFunction findObjectsFinal;
        private GetAttributeValueFunction getAttributeValue;
        private GetSlotInfoFunction getSlotInfo;
        private EncryptInitFunction encryptInit;
        private SignFunction sign;
        private DecryptInitFunction decryptInit;
        private VerifyFunction verify;
        private SignInitFunction signInit;
        private EncryptFunction encrypt;
        private DecryptFunction decrypt;
        private VerifyInitFunction verifyInit;
        private EncryptUpdateFunction encryptUpdate;
        private DecryptUpdateFunction decryptUpdate;
        private GenerateKeyFunction generateKey;
        private WrapKeyFunction wrapKey;
        private UnwrapKeyFunction unwrapKey;
        private GenerateKeyPairFunction generateKeyPair;
        private DestroyObjectFunction destroyObject;
        private WaitForSlotEventFunction waitForSlotEvent;

        /// <summary>
        /// Specifies the path of the PKCS#11 library.
        /// </summary>
        public void SetDllPath(string value) {
            // Setting the path calls LoadLibraryFunctions right away, so the entry points are
            // bound again on every call rather than at first use.
            dllPath = value;
            LoadLibraryFunctions();
        }

        /// <summary>
        /// Returns the path of the PKCS#11 library.
        /// </summary>
        public string GetDllPath() {
            return dllPath;
        }

        /// <summary>
        ///  Specifies the slot id to use for performing cryptographic operations.
        /// </summary>
        public void SetSlotId(int value) {
            // ResetState runs first because it also sets slotId to InvalidSlot; assigning slotId
            // afterwards keeps the new value. Changing slots therefore drops the login flag, the
            // PIN and the certificate list.
            ResetState();
            // For example, SetSlotId(-5) stores InvalidSlot, so GetSlotId returns -1 and
            // LoginToken throws until a non-negative id is set.
            slotId = value < 0 ? TokenManager.InvalidSlot : new IntPtr(value);
        }

        /// <summary>
        /// Returns the Slot ID of the smartcard reader.
        /// </summary>
        public int GetSlotId() {
            return slotId.ToInt32();
        }

        /// <summary>
        /// Stores the caller's array reference as is; ResetState later replaces it with
        /// SecurityProviderBase.EmptyBytes.
        /// </summary>
        public void SetInputData(byte[] value) {
            inputData = value;
        }

        public byte[] GetInputData() {
            return inputData;
        }

        public byte[] GetOutputData() {
            return outputData;
        }

        /// <summary>
        /// Returns the index of the current key for operations.
        /// </summary>
        public int GetKeyIndex() {
            return keyIndex;
        }

        /// <summary>
        /// Sets the index of the current key for operations.
        /// </summary>
        public void SetKeyIndex(int value) {
            keyIndex = value;
        }

        public int GetMode() {
            return mode;
        }

        public void SetMode(int value) {
            mode = value;
        }

        /// <summary>
        /// Returns whether the component is logged into the device.
        /// </summary>
        public bool IsLoggedIn() {
            return loggedIn;
        }

        /// <summary>
        /// Lets other members of this partial class set the login flag without opening a session
        /// here.
        /// </summary>
        internal void SetLoggedIn(bool value) {
            loggedIn = value;
        }

        private bool loggedIn = false;

        /// <summary>
        /// Specifies whether the object is currently listening for asynchronous<br/> token events.
        /// </summary>
        public void SetPolling(bool value) {
            // Calling with the current state does nothing, so repeated enables never start a
            // second thread.
            if (value == IsPolling())
            {
                return;
            }

            if (value)
            {
                // A background thread, so an active poll does not keep the process alive on exit.
                pollThread = new System.Threading.Thread(PollSlotEvents);
                pollThread.IsBackground = true;
                pollThread.Start();
            }
            else
            {
                // Join waits until PollSlotEvents sees the flag, which can take one 200 ms sleep
                // or one pending native call. The flag is then cleared so a later enable starts a
                // fresh loop.
                stopPolling = true;
                pollThread.Join();
                stopPolling = false;
                pollThread = null;
            }
        }

        /// <summary>
        /// Returns whether the object is listening for asynchronous<br/> token events.
        /// </summary>
        public bool IsPolling() {
            return pollThread != null;
        }

        System.Threading.Thread pollThread = null;
        bool stopPolling = false;

        /// <summary>
        /// Returns the current list of available Slots.
        /// </summary>
        public System.Collections.Generic.List<DiskInfo> GetSlots() {
            return slots;
        }

        /// <summary>
        ///  Returns a list representing the certificates currently stored on the Key.
        /// </summary>
        public ObjectList GetCertificates() {
            return certificates;
        }

        /// <summary>
        /// Specifies the Algorithm Parameter to be set when generating a public and private key pair.
        /// </summary>
        public void SetAlgorithmParameter(byte[] value) {
            algorithmParameter = value;
        }

        /// <summary>
        /// Returns the Algorithm Parameter.
        /// </summary>
        public byte[] GetAlgorithmParameter()
        {
            return algorithmParameter;
        }

        /// <summary>
        /// Gets or sets the AlgorithmParameter, KeyId and KeyLength settings.
        /// </summary>
        protected internal override async Task<string> ProcessConfigAsync(ConfigLine config) {
            // Each supported name has two forms: a bare key returns the current value as text, and
            // a key with a value stores it and returns an empty string. Names not handled here go
            // to the base class.
            if (config.HasName("AlgorithmParameter"))
            {
                if (config.IsBareKey())
                {
                    return StringUtil.BytesToHex(algorithmParameter);
                }
                else
                {
                    // The raw value goes through StringUtil.HexDecode, and the bare form reads it
                    // back through StringUtil.BytesToHex, so both directions use the same text
                    // form.
                    algorithmParameter = StringUtil.HexDecode(config.GetRawValue());
                    return "";
                }
            }

            if (config.HasName("KeyId"))
            {
                if (config.IsBareKey())
                {
                    return StringUtil.BytesToHex(keyId);
                }
                else
                {
                    keyId = StringUtil.HexDecode(config.GetRawValue());
                    return "";
                }
            }
            if (config.HasName("KeyLength"))
            {
                if (config.IsBareKey())
                {
                    return keyLength.ToString() ?? "";
                }
                else
                {
                    // Parsed with config.GetIntValue and stored without a range check, so any int,
                    // including -1, is accepted.
                    keyLength = config.GetIntValue();
                    return "";
                }
            }

            return await base.ProcessConfigAsync(config);
        }

        /// <summary>
        /// Opens a session on the current slot and logs in.
        /// </summary>
        public void LoginToken(string pin) {

            // The path check runs before the early return, so a logged-in instance whose path was
            // cleared still throws.
            CheckDllPath();

            // A second call while logged in keeps the existing session and ignores the new pin.
            if (loggedIn)
            {
                return;
            }

            if (slotId == TokenManager.InvalidSlot)
            {
                throw new PdfException(202, "Please set the slot id first");
            }

            // Slots are read once and cached. A slot that appears later is found only after
            // RefreshSlots runs again or the list becomes empty.
            if (slots.Count == 0)
            {
                RefreshSlots();
            }

            DiskInfo slot = null;
            // Linear search on DiskInfo.Index; the first entry with the same index wins.
            for (int i = 0; i < slots.Count; i++)
            {
                if (slots[i].Index == slotId.ToInt32())
                {
                    slot = slots[i];
                    break;
                }
            }

            if (slot == null)
            {
                throw new PdfException(202, "The specified slot id is not found.");
            }


            // Flags 6 (CkfRwSession | CkfSerialSession) ask for a read-write serial session. A
            // failure here throws before any login is tried, so no session is left open.
            int result = openSession(slotId, new IntPtr(CkfRwSession | CkfSerialSession), IntPtr.Zero, null, ref sessionHandle);
            CheckResult(result, "C_OpenSession");

            // The Capacity of the matching slot entry is tested as a flags word; when bit value 4
            // is set, login is mandatory even if pin is empty.
            bool loginRequired = (slot.Capacity & CkfLoginRequired) > 0;

            try
            {
                // Login happens when it is mandatory or when a non-empty pin is given. With
                // neither, the session stays open without a login, and loggedIn is still set
                // below.
                if (loginRequired || !string.IsNullOrEmpty(pin))
                {
                    result = login(sessionHandle, userType, pin, new IntPtr(pin == null ? 0 : pin.Length));
                    // Only the mandatory path tolerates CkrUserAlreadyLoggedIn; an optional login
                    // with a pin throws on that code through CheckResult.
                    if (loginRequired)
                    {
                        switch (result)
                        {
                            // All sessions with a token share the same login state, so C_Login
                            // may report CKR_USER_ALREADY_LOGGED_IN when another session of this
                            // application is already logged in. This is accepted as success.

                            case CkrUserAlreadyLoggedIn:
                            case SuccessCode:
                                break;

                            default:
                                CheckResult(result, "C_Login");
                                break;
                        }
                    }
                    else
                    {
                        CheckResult(result, "C_Login");
                    }
                }
            }
            catch
            {
                // Any failure in the login step closes the new session and clears the handle
                // before rethrowing, so loggedIn stays false and currentPin keeps its old value.
                closeSession(sessionHandle);
                sessionHandle = IntPtr.Zero;
                throw;
            }

            // loggedIn and currentPin are set only after every check has passed; ResetState and
            // SetLoggedIn are the other places that change the flag.
            loggedIn = true;

            currentPin = pin;
        }

        void PollSlotEvents()
        {
            // eventSlot is reused across iterations and receives the slot id of each reported
            // event.
            CLong eventSlot = new CLong(0);
            while (!stopPolling)
            {
                // Called with flag value 1 and checked for CkrNoEvent, so each pass is a poll
                // rather than a blocking wait. Results other than CkrNoEvent and zero raise no
                // event, and the loop asks again at once.
                int result = waitForSlotEvent(new IntPtr(1), ref eventSlot, IntPtr.Zero);
                if (result == CkrNoEvent)
                {
                    // A 200 ms pause between polls when nothing is pending keeps the thread from
                    // spinning.
                    System.Threading.Thread.Sleep(200);
                }
                else if (result == ZeroE)
                {
                    IntPtr count = IntPtr.Zero;
                    // This first call, with tokenPresent false and no buffer, only asks for the
                    // number of slots, which gives an upper bound for the second call's list.
                    getSlotList(false, null, ref count);
                    if (count == IntPtr.Zero)
                    {
                        // With no slots at all, the loop goes straight back to polling without
                        // raising an event.
                        continue;
                    }
                    // Each native slot id takes two entries where CK_ULONG is 8 bytes. The low
                    // half comes first on little-endian platforms.
                    int width = TokenManager.IsLongEightBytes() ? 2 : 1;
                    // Example: three slots on a platform with an eight-byte CK_ULONG give width 2
                    // and a six-element array, with the ids at indices 0, 2 and 4.
                    UInt32[] slotList = new UInt32[(int)count * width];
                    // The second call lists only slots with a token present and rewrites count to
                    // the number returned.
                    getSlotList(true, slotList, ref count);

                    bool found = false;
                    for (int i = 0; i < (int)count; i++)
                    {
                        // Only the element at i * width is compared, which is the first half of
                        // each id when width is 2.
                        if ((long)slotList[i * width] == (long)eventSlot.Value)
                        {
                            found = true;
                            break;
                        }
                    }
                    // Event type 0 means the event slot is in the token-present list and 1 means
                    // it is not, for example after a removal. OnSlotEvent maps 0 to IsComplete
                    // true.
                    OnSlotEvent((int)eventSlot.Value, found ? ZeroE : OneE);
                }
            }
        }

        /// <summary>
        /// Logs out and closes the session.
        /// </summary>
        public void LogoutToken() {

            // A path and a logged-in state are both required; otherwise PdfException 202 is thrown
            // before any native call.
            CheckDllPath();

            if (!loggedIn)
            {
                throw new PdfException(202, "Please login first");
            }

            int result = logout(sessionHandle);
            // CKR_USER_NOT_LOGGED_IN is expected when no C_Login call was made.
            if (result != 0x00000101)
            {
                CheckResult(result, "C_Logout");
            }

            // The session is closed even when logout reported not-logged-in. A close failure
            // throws and leaves sessionHandle and the login state as they were.
            result = closeSession(sessionHandle);
            CheckResult(result, "C_CloseSession");

            sessionHandle = IntPtr.Zero;

            // ResetState also clears slotId, certificates and keyIndex, so SetSlotId has to be
            // called again before the next LoginToken.
            ResetState();
        }


        /// <summary>
        /// Reads the secret keys and certificates stored on the device.
        /// </summary>
        public void ReadCertificateObjects() {

            CheckDllPath();

            if (!loggedIn)
            {
                throw new PdfException(202, "Please login first.");
            }

            // Earlier results are dropped before searching. If a native call throws part-way, the
            // list holds only the entries added up to that point.
            certificates.Clear();

            // 1. Find secret keys
            NativeAttribute[] keyTemplate = null;
            try
            {
                // The template combines the secret key class with the token flag set to true, so
                // only secret keys stored on the device match.
                NativeAttribute classAttribute = CreateAttribute(AttrClass, TokenManager.ToNativeLongBytes(ObjectSecretKey));
                NativeAttribute tokenAttribute = CreateAttribute(AttrToken, new byte[1] { 0x01 });
                keyTemplate = new NativeAttribute[2] { classAttribute, tokenAttribute };
                ulong[] keyHandles = FindObjectHandles(keyTemplate);
                // The attribute order fixes the indices used below: values[1] is the key type,
                // values[2] the id, values[3] the label and values[4] the value; values[0] holds
                // the class.
                int[] keyAttributeTypes = new int[5] { AttrClass, AttrKeyType, AttrId, AttrLabel, AttrValue };
                for (int i = 0; i < keyHandles.Length; i++)
                {
                    NativeAttribute[] values = null;
                    try
                    {
                        values = GetAttributeValues(keyHandles[i], keyAttributeTypes);
                        // Reads four bytes of the key type attribute. That is the whole value when
                        // CK_ULONG is four bytes, and only its first half otherwise.
                        int keyType = Marshal.ReadInt32(values[1].Buffer);
                        byte[] id = new byte[values[2].Length];
                        Marshal.Copy(values[2].Buffer, id, 0, values[2].Length);
                        byte[] label = new byte[values[3].Length];
                        Marshal.Copy(values[3].Buffer, label, 0, values[3].Length);
                        byte[] value = new byte[values[4].Length];
                        Marshal.Copy(values[4].Buffer, value, 0, value.Length);
                        // Secret keys are only reported through OnKeyData, with index -1; they are
                        // not added to certificates.
                        OnKeyData(id, StringUtil.BytesAsText(label), value, SecretKeyType, keyType, -1);
                    }
                    finally
                    {
                        // The finally block frees each object's attribute buffers even when
                        // reading one of them throws.
                        if (values != null)
                        {
                            FreeAttributes(values);
                        }
                    }
                }
            }
            finally
            {
                if (keyTemplate != null)
                {
                    // Release the allocated memory
                    FreeAttributes(keyTemplate);
                }
            }

            // 2. Find certificates
            NativeAttribute[] certificateTemplate = null;
            try
            {
                // Same template shape as for secret keys, but with the certificate class.
                NativeAttribute classAttribute = CreateAttribute(AttrClass, TokenManager.ToNativeLongBytes(ObjectCertificate));
                NativeAttribute tokenAttribute = CreateAttribute(AttrToken, new byte[1]{0x01});
                certificateTemplate = new NativeAttribute[2] { classAttribute, tokenAttribute };
                ulong[] certificateHandles = FindObjectHandles(certificateTemplate);
                // Indices used below: values[1] is the certificate type, values[2] the id,
                // values[3] the label, values[4] the subject and values[5] the DER value.
                int[] certificateAttributeTypes = new int[6] { AttrClass, AttrCertificateType, AttrId, AttrLabel, AttrSubject, AttrValue };
                for (int i = 0; i < certificateHandles.Length; i++)
                {
                    NativeAttribute[] values = null;
                    try
                    {
                        values = GetAttributeValues(certificateHandles[i], certificateAttributeTypes);
                        // Entries with an empty id, label and subject are skipped; the continue
                        // still runs the finally block that frees values.
                        if (values[2].Length <= 0 && values[3].Length <= 0 && values[4].Length <= 0)
                        {
                            continue;
                        }
                        // The certificate type is read like the key type above, four bytes from
                        // the attribute buffer.
                        int certificateType = Marshal.ReadInt32(values[1].Buffer);
                        byte[] id = new byte[values[2].Length];
                        Marshal.Copy(values[2].Buffer, id, 0, values[2].Length);
                        byte[] label = new byte[values[3].Length];
                        Marshal.Copy(values[3].Buffer, label, 0, values[3].Length);
                        string name = StringUtil.BytesAsText(label);
                        byte[] subject = new byte[values[4].Length];
                        Marshal.Copy(values[4].Buffer, subject, 0, subject.Length);
                        byte[] value = new byte[values[5].Length];
                        Marshal.Copy(values[5].Buffer, value, 0, value.Length);
                        // The DER bytes are wrapped in PEM with the CERTIFICATE label and stored
                        // as text under PKCS11_PUBLIC_KEY_PEM.
                        string pem = StringUtil.BytesAsText(StringUtil.ToPem(value, "CERTIFICATE"));
                        // The matching private key is looked up by id, subject and label together.
                        // GetPrivateKeyHandle and GetAnyKeyHandle later read it from the store
                        // properties and treat 0 as no private key.
                        ulong privateKeyHandle = FindMatchingKeyHandle(id, subject, label, true);
                        Hashtable properties = new Hashtable();
                        CoreUtilities.SyncSet(properties, "PKCS11_PUBLIC_KEY_PEM", pem);
                        CoreUtilities.SyncSet(properties, "PKCS11_CERT_NAME", name);
                        CoreUtilities.SyncSet(properties, "PKCS11_KEY_ID", id);
                        CoreUtilities.SyncSet(properties, "PKCS11_CERT_SUBJECT", subject);
                        // Handles are stored as ulong, and DeleteKeys and the Get*KeyHandle
                        // helpers unbox them with a (ulong) cast, so they have to be read back as
                        // ulong.
                        CoreUtilities.SyncSet(properties, "PKCS11_PRIVATE_KEY_HANDLE", privateKeyHandle);
                        // The public key handle entry receives the certificate object's own
                        // handle.
                        CoreUtilities.SyncSet(properties, "PKCS11_PUBLIC_KEY_HANDLE", certificateHandles[i]);

                        // currentPin is passed to each Certificate2, so the entry carries the PIN
                        // used for this session.
                        Certificate2 certificate = new Certificate2(20, ToStoreProperties(properties), currentPin, "*");
                        certificates.Add(certificate);
                        // The index passed is the position just added, so callers can use it with
                        // SetKeyIndex or DeleteKeys.
                        OnKeyData(id, name, StringUtil.ToBytes(pem), PublicKeyType, certificateType, certificates.Count - 1);
                    }
                    finally
                    {
                        if (values != null)
                        {
                            FreeAttributes(values);
                        }
                    }
                }
            }
            finally
            {
                if (certificateTemplate != null)
                {
                    // Release the allocated memory
                    FreeAttributes(certificateTemplate);
                }
            }
        }

        /// <summary>
        /// Loads the certificates of all slots, or of the given slot, of the given library.
        /// </summary>
        public void LoadCertificates(string libraryPath, string pin) {
            // An empty slot string makes LoadCertificatesWithPin try every slot.
            LoadCertificatesWithPin(libraryPath, "", pin);
        }

        /// <summary>
        /// Loads the certificates of all slots, or of the given slot, of the given library.
        /// </summary>
        public void LoadCertificatesWithPin(string libraryPath, string slot, string pin) {
            // Any library loaded earlier is released first; then SetDllPath loads the new one and
            // RefreshSlots fills slots.
            UnloadLibrary();
            Exception firstError = null;
            bool anyLogin = false;
            ObjectList allCertificates = new ObjectList();
            SetDllPath(libraryPath);
            RefreshSlots();
            // int.Parse throws FormatException for a non-numeric slot before any slot is tried; -1
            // means there is no filter.
            int requestedSlot = slot.Length > 0 ? int.Parse(slot) : -1;
            for (int i = 0; i < slots.Count; i++)
            {
                // With a slot filter, only entries whose Index equals it are processed; the others
                // are skipped without touching state.
                if (slot.Length > 0 && requestedSlot != slots[i].Index)
                {
                    continue;
                }
                try
                {
                    // SetSlotId resets state, so each slot logs in afresh even though LoginToken
                    // returns early when already logged in.
                    SetSlotId(slots[i].Index);
                    LoginToken(pin);
                    anyLogin = true;
                    ReadCertificateObjects();
                    // AddAll runs here, before the finally block, because LogoutToken's ResetState
                    // clears certificates.
                    allCertificates.AddAll(certificates);
                }
                catch (Exception ex)
                {
                    // Only the first failure is kept; later ones are dropped.
                    if (firstError == null)
                    {
                        firstError = ex;
                    }
                }
                finally
                {
                    // Logout errors are swallowed so that one bad slot neither stops the loop nor
                    // hides the stored first error.
                    if (IsLoggedIn())
                    {
                        try
                        {
                            LogoutToken();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            // The first error is rethrown only when no slot reached a logged-in state; once any
            // login succeeded, the other slots fail silently. Example: slot 0 fails with
            // CKR_PIN_INCORRECT and slot 1 succeeds, so there is no exception and only slot 1's
            // certificates remain.
            if (!anyLogin && firstError != null)
            {
                throw firstError;
            }
            // The merged list replaces certificates only at the end, after every per-slot
            // ResetState has run.
            certificates = allCertificates;
        }

        /// <summary>
        /// Loads the certificate and key data using the given PKCS11 
        /// Certificate.
        /// </summary>
        /// <param name="certificate">A PKCS11 certificate.</param>
        public void LoadCertificate(Certificate2 certificate) {

            // Only certificates for which IsEdDsaStore returns true are accepted; any other throws
            // PdfException 202 before anything is loaded.
            if (!certificate.IsEdDsaStore())
            {
                throw new PdfException(202, "Cannot load a non-PKCS#11 certificate");
            }

            // The certificate's store properties and store password are handed to
            // LoadCertificateFromStore.
            LoadCertificateFromStore(certificate.GetStoreProperties(), certificate.GetStorePassword());
        }

        /// <summary>
        /// Deletes the public and private key of the given certificate from the token.
        /// </summary>
        public void DeleteKeys(int index) {
            // The index has to lie within certificates as filled by ReadCertificateObjects or
            // LoadCertificatesWithPin.
            if (index < 0 || index >= certificates.Count)
            {
                throw new PdfException(202, "Invalid key index");
            }
            Certificate2 certificate = (Certificate2)certificates.ItemAt(index);
            ulong publicKeyHandle = (ulong)CoreUtilities.SyncGet(certificate.GetStoreProperties(), "PKCS11_PUBLIC_KEY_HANDLE");
            // A zero handle means no object was found, so nothing is destroyed for it. The private
            // key is handled the same way below, and is reached only if the first destroy did not
            // throw.
            if (publicKeyHandle > 0)
            {
                // DestroyObject throws unless a session is logged in.
                DestroyObject((long)publicKeyHandle);
            }
            ulong privateKeyHandle = (ulong)CoreUtilities.SyncGet(certificate.GetStoreProperties(), "PKCS11_PRIVATE_KEY_HANDLE");
            if (privateKeyHandle > 0)
            {
                DestroyObject((long)privateKeyHandle);
            }
        }

        /// <summary>
        /// Deletes the public key of the given certificate from the token.
        /// </summary>
        public void DeletePublicKey(int index) {
            if (index < 0 || index >= certificates.Count)
            {
                throw new PdfException(202, "Invalid certificate index");
            }
            // Only the PKCS11_PUBLIC_KEY_HANDLE entry is used; for entries built by
            // ReadCertificateObjects that entry holds the certificate object's handle.
            ulong publicKeyHandle = (ulong)CoreUtilities.SyncGet(((Certificate2)certificates.ItemAt(index)).GetStoreProperties(), "PKCS11_PUBLIC_KEY_HANDLE");
            if (publicKeyHandle > 0)
            {
                DestroyObject((long)publicKeyHandle);
            }
        }

        /// <summary>
        /// Handles arrive as long and are passed as IntPtr, so they have to fit the platform
        /// pointer size.
        /// </summary>
        private void DestroyObject(long handle) {
            CheckDllPath();
            if (!loggedIn)
            {
                throw new PdfException(202, "Please login first.");
            }
            int result = destroyObject(sessionHandle, new IntPtr(handle));
            CheckResult(result, "C_DestroyObject");
        }

        /// <summary>
        /// Forwards the seven values unchanged to callbacks.SetGlyph; without a callbacks object
        /// the call does nothing.
        /// </summary>
        public virtual void OnNotification(int code, string first, string second, bool flag, string third, string fourth, string fifth) {
            if (callbacks != null)
            {
                callbacks.SetGlyph(code, first, second, flag, third, fourth, fifth);
            }
        }

        /// <summary>
        /// callbacks receives the raw slot and event type. Event subscribers get a ResultEventArgs
        /// with Progress set to the slot id and IsComplete true only for event type 0.
        /// </summary>
        public virtual void OnSlotEvent(int slot, int eventType) {
            if (callbacks != null)
            {
                callbacks.SetRotation(slot, eventType);
            }
            if (SlotEvent != null)
            {
                ResultEventArgs args = new ResultEventArgs();
                args.Progress = slot;
                args.IsComplete = eventType == 0;
                SlotEvent(this, args);
            }
        }

        /// <summary>
        /// Overrides the base error hook and forwards code and message to callbacks.SetMetadata;
        /// without callbacks the error is not reported here.
        /// </summary>
        public override void OnError(int code, string message) {
            if (callbacks != null)
            {
                callbacks.SetMetadata(code, message);
            }
        }

        /// <summary>
        /// Forwards key data to callbacks.SetImage; index is -1 for secret keys and the list
        /// position for certificates.
        /// </summary>
        public virtual void OnKeyData(byte[] id, string label, byte[] value, string keyType, int type, int index) {
            if (callbacks != null)
            {
                callbacks.SetImage(id, label, value, keyType, type, index);
            }
        }

        /// <summary>
        /// UnloadLibrary runs only when disposing is true; nothing happens on the finalizer path.
        /// </summary>
        public override void DisposeCore(bool disposing) {
            if (disposing)
            {
                UnloadLibrary();
            }
        }

        /// <summary>
        /// Returns whether a native CK_ULONG is eight bytes long.
        /// </summary>
        public static bool IsLongEightBytes() {
            // The size of CLong gives the native CK_ULONG width; ToNativeLongBytes and
            // PollSlotEvents choose their layouts from it.
            return Marshal.SizeOf(typeof(CLong)) == 8;
        }

        /// <summary>
        /// Returns the bytes of the given value as a native CK_ULONG.
        /// </summary>
        public static byte[] ToNativeLongBytes(int value) {
            // Example: value 3 gives four bytes 03 00 00 00 on a little-endian four-byte platform,
            // and eight bytes 03 00 00 00 00 00 00 00 when CK_ULONG is eight bytes; BitConverter
            // uses the machine byte order.
            if (!IsLongEightBytes())
            {
                return BitConverter.GetBytes(value);
            }
            return BitConverter.GetBytes((long)value);
        }

        #region dll methods
        private IntPtr LoadNativeLibrary(string path)
        {
            // NativeLibrary.Load throws if the file cannot be loaded rather than returning
            // IntPtr.Zero.
            return NativeLibrary.Load(path);
        }

        private IntPtr GetNativeExport(IntPtr library, string name) {
            // NativeLibrary.GetExport throws EntryPointNotFoundException when the name is not
            // exported.
            return NativeLibrary.GetExport(library, name);
        }

        private void FreeNativeLibrary(IntPtr library)
        {
            // Releases a handle from LoadNativeLibrary; entry points bound from that library must
            // not be called afterwards.
            NativeLibrary.Free(library);
        }
        #endregion

        #region Data Helper Functions and members

        /// <summary>
        /// Checks that the library path has been set.
        /// </summary>
        private void CheckDllPath() {
            // Guard called by LoginToken, LogoutToken, ReadCertificateObjects and DestroyObject;
            // it only examines the stored dllPath string.
            if (StringUtil.IsNullOrEmptyText(dllPath))
            {
                throw new PdfException(202, "Please set DllPath first.");
            }
        }

        private void CheckResult(int code, string function) {
            // Example: CheckResult(0xA0, "C_Login") throws PdfException 900 with the message
            // "Failed to call function C_Login: CKR_PIN_INCORRECT(0x000000A0)".
            string message = $"Failed to call function {function}: ";

            switch (code)
            {
                // CKR_OK is the only code that returns. Every other value, including CKR_NO_EVENT
                // and CKR_USER_ALREADY_LOGGED_IN, ends in a throw, so callers that accept such
                // codes have to test for them before calling here.
                case CkrOk:
                    return;
                case 0x00000001: // CKR_CANCEL
                    message += "CKR_CANCEL(0x00000001)";
                    break;

                case 0x00000002: // CKR_HOST_MEMORY
                    message += "CKR_HOST_MEMORY(0x00000002)";
                    break;

                case 0x00000003: // CKR_SLOT_ID_INVALID
                    message += "CKR_SLOT_ID_INVALID(0x00000003)";
                    break;

                case 0x00000005: // CKR_GENERAL_ERROR
                    message += "CKR_GENERAL_ERROR(0x00000005)";
                    break;

                case 0x00000006: // CKR_FUNCTION_FAILED
                    message += "CKR_FUNCTION_FAILED(0x00000006)";
                    break;

                case 0x00000007: // CKR_ARGUMENTS_BAD
                    message += "CKR_ARGUMENTS_BAD(0x00000007)";
                    break;

                case 0x00000008: // CKR_NO_EVENT
                    message += "CKR_NO_EVENT(0x00000008)";
                    break;

                case 0x00000009: // CKR_NEED_TO_CREATE_THREADS
                    message += "CKR_NEED_TO_CREATE_THREADS(0x00000009)";
                    break;

                case 0x0000000A: // CKR_CANT_LOCK
                    message += "CKR_CANT_LOCK(0x0000000A)";
                    break;

                case 0x00000010: // CKR_ATTRIBUTE_READ_ONLY
                    message += "CKR_ATTRIBUTE_READ_ONLY(0x00000010)";
                    break;

                case 0x00000011: // CKR_ATTRIBUTE_SENSITIVE
                    message += "CKR_ATTRIBUTE_SENSITIVE(0x00000011)";
                    break;

                case 0x00000012: // CKR_ATTRIBUTE_TYPE_INVALID
                    message += "CKR_ATTRIBUTE_TYPE_INVALID(0x00000012)";
                    break;

                case 0x00000013: // CKR_ATTRIBUTE_VALUE_INVALID
                    message += "CKR_ATTRIBUTE_VALUE_INVALID(0x00000013)";
                    break;

                case 0x00000020: // CKR_DATA_INVALID
                    message += "CKR_DATA_INVALID(0x00000020)";
                    break;

                case 0x00000021: // CKR_DATA_LEN_RANGE
                    message += "CKR_DATA_LEN_RANGE(0x00000021)";
                    break;

                case 0x00000030: // CKR_DEVICE_ERROR
                    message += "CKR_DEVICE_ERROR(0x00000030)";
                    break;

                case 0x00000031: // CKR_DEVICE_MEMORY
                    message += "CKR_DEVICE_MEMORY(0x00000031)";
                    break;

                case 0x00000032: // CKR_DEVICE_REMOVED
                    message += "CKR_DEVICE_REMOVED(0x00000032)";
                    break;

                case 0x00000040: // CKR_ENCRYPTED_DATA_INVALID
                    message += "CKR_ENCRYPTED_DATA_INVALID(0x00000040)";
                    break;

                case 0x00000041: // CKR_ENCRYPTED_DATA_LEN_RANGE
                    message += "CKR_ENCRYPTED_DATA_LEN_RANGE(0x00000041)";
                    break;

                case 0x00000050: // CKR_FUNCTION_CANCELED
                    message += "CKR_FUNCTION_CANCELED(0x00000050)";
                    break;

                case 0x00000051: // CKR_FUNCTION_NOT_PARALLEL
                    message += "CKR_FUNCTION_NOT_PARALLEL(0x00000051)";
                    break;

                case 0x00000054: // CKR_FUNCTION_NOT_SUPPORTED
                    message += "CKR_FUNCTION_NOT_SUPPORTED(0x00000054)";
                    break;

                case 0x00000060: // CKR_KEY_HANDLE_INVALID
                    message += "CKR_KEY_HANDLE_INVALID(0x00000060)";
                    break;

                case 0x00000062: // CKR_KEY_SIZE_RANGE
                    message += "CKR_KEY_SIZE_RANGE(0x00000062)";
                    break;

                case 0x00000063: // CKR_KEY_TYPE_INCONSISTENT
                    message += "CKR_KEY_TYPE_INCONSISTENT(0x00000063)";
                    break;

                case 0x00000064: // CKR_KEY_NOT_NEEDED
                    message += "CKR_KEY_NOT_NEEDED(0x00000064)";
                    break;

                case 0x00000065: // CKR_KEY_CHANGED
                    message += "CKR_KEY_CHANGED(0x00000065)";
                    break;

                case 0x00000066: // CKR_KEY_NEEDED
                    message += "CKR_KEY_NEEDED(0x00000066)";
                    break;

                case 0x00000067: // CKR_KEY_INDIGESTIBLE
                    message += "CKR_KEY_INDIGESTIBLE(0x00000067)";
                    break;

                case 0x00000068: // CKR_KEY_FUNCTION_NOT_PERMITTED
                    message += "CKR_KEY_FUNCTION_NOT_PERMITTED(0x00000068)";
                    break;

                case 0x00000069: // CKR_KEY_NOT_WRAPPABLE
                    message += "CKR_KEY_NOT_WRAPPABLE(0x00000069)";
                    break;

                case 0x0000006A: // CKR_KEY_UNEXTRACTABLE
                    message += "CKR_KEY_UNEXTRACTABLE(0x0000006A)";
                    break;

                case 0x00000070: // CKR_MECHANISM_INVALID
                    message += "CKR_MECHANISM_INVALID(0x00000070)";
                    break;

                case 0x00000071: // CKR_MECHANISM_PARAM_INVALID
                    message += "CKR_MECHANISM_PARAM_INVALID(0x00000071)";
                    break;

                case 0x00000082: // CKR_OBJECT_HANDLE_INVALID
                    message += "CKR_OBJECT_HANDLE_INVALID(0x00000082)";
                    break;

                case 0x00000090: // CKR_OPERATION_ACTIVE
                    message += "CKR_OPERATION_ACTIVE(0x00000090)";
                    break;

                case 0x00000091: // CKR_OPERATION_NOT_INITIALIZED
                    message += "CKR_OPERATION_NOT_INITIALIZED(0x00000091)";
                    break;

                case 0x000000A0: // CKR_PIN_INCORRECT
                    message += "CKR_PIN_INCORRECT(0x000000A0)";
                    break;

                case 0x000000A1: // CKR_PIN_INVALID
                    message += "CKR_PIN_INVALID(0x000000A1)";
                    break;

                case 0x000000A2: // CKR_PIN_LEN_RANGE
                    message += "CKR_PIN_LEN_RANGE(0x000000A2)";
                    break;

                case 0x000000A3: // CKR_PIN_EXPIRED
                    message += "CKR_PIN_EXPIRED(0x000000A3)";
                    break;

                case 0x000000A4: // CKR_PIN_LOCKED
                    message += "CKR_PIN_LOCKED(0x000000A4)";
                    break;

                case 0x000000B0: // CKR_SESSION_CLOSED
                    message += "CKR_SESSION_CLOSED(0x000000B0)";
                    break;

                case 0x000000B1: // CKR_SESSION_COUNT
                    message += "CKR_SESSION_COUNT(0x000000B1)";
                    break;

                case 0x000000B3: // CKR_SESSION_HANDLE_INVALID
                    message += "CKR_SESSION_HANDLE_INVALID(0x000000B3)";
                    break;

                case 0x000000B4: // CKR_SESSION_PARALLEL_NOT_SUPPORTED
                    message += "CKR_SESSION_PARALLEL_NOT_SUPPORTED(0x000000B4)";
                    break;

                case 0x000000B5: // CKR_SESSION_READ_ONLY
                    message += "CKR_SESSION_READ_ONLY(0x000000B5)";
                    break;

                case 0x000000B6: // CKR_SESSION_EXISTS
                    message += "CKR_SESSION_EXISTS(0x000000B6)";
                    break;

                case 0x000000B7: // CKR_SESSION_READ_ONLY_EXISTS
                    message += "CKR_SESSION_READ_ONLY_EXISTS(0x000000B7)";
                    break;

                case 0x000000B8: // CKR_SESSION_READ_WRITE_SO_EXISTS
                    message += "CKR_SESSION_READ_WRITE_SO_EXISTS(0x000000B8)";
                    break;

                case 0x000000C0: // CKR_SIGNATURE_INVALID
                    message += "CKR_SIGNATURE_INVALID(0x000000C0)";
                    break;

                case 0x000000C1: // CKR_SIGNATURE_LEN_RANGE
                    message += "CKR_SIGNATURE_LEN_RANGE(0x000000C1)";
                    break;

                case 0x000000D0: // CKR_TEMPLATE_INCOMPLETE
                    message += "CKR_TEMPLATE_INCOMPLETE(0x000000D0)";
                    break;

                case 0x000000D1: // CKR_TEMPLATE_INCONSISTENT
                    message += "CKR_TEMPLATE_INCONSISTENT(0x000000D1)";
                    break;

                case 0x000000E0: // CKR_TOKEN_NOT_PRESENT
                    message += "CKR_TOKEN_NOT_PRESENT(0x000000E0)";
                    break;

                case 0x000000E1: // CKR_TOKEN_NOT_RECOGNIZED
                    message += "CKR_TOKEN_NOT_RECOGNIZED(0x000000E1)";
                    break;

                case 0x000000E2: // CKR_TOKEN_WRITE_PROTECTED
                    message += "CKR_TOKEN_WRITE_PROTECTED(0x000000E2)";
                    break;

                case 0x000000F0: // CKR_UNWRAPPING_KEY_HANDLE_INVALID
                    message += "CKR_UNWRAPPING_KEY_HANDLE_INVALID(0x000000F0)";
                    break;

                case 0x000000F1: // CKR_UNWRAPPING_KEY_SIZE_RANGE
                    message += "CKR_UNWRAPPING_KEY_SIZE_RANGE(0x000000F1)";
                    break;

                case 0x000000F2: // CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT
                    message += "CKR_UNWRAPPING_KEY_TYPE_INCONSISTENT(0x000000F2)";
                    break;

                case 0x00000100: // CKR_USER_ALREADY_LOGGED_IN
                    message += "CKR_USER_ALREADY_LOGGED_IN(0x00000100)";
                    break;

                case 0x00000101: // CKR_USER_NOT_LOGGED_IN
                    message += "CKR_USER_NOT_LOGGED_IN(0x00000101)";
                    break;

                case 0x00000102: // CKR_USER_PIN_NOT_INITIALIZED
                    message += "CKR_USER_PIN_NOT_INITIALIZED(0x00000102)";
                    break;

                case 0x00000103: // CKR_USER_TYPE_INVALID
                    message += "CKR_USER_TYPE_INVALID(0x00000103)";
                    break;

                case 0x00000104: // CKR_USER_ANOTHER_ALREADY_LOGGED_IN
                    message += "CKR_USER_ANOTHER_ALREADY_LOGGED_IN(0x00000104)";
                    break;

                case 0x00000105: // CKR_USER_TOO_MANY_TYPES
                    message += "CKR_USER_TOO_MANY_TYPES(0x00000105)";
                    break;

                case 0x00000110: // CKR_WRAPPED_KEY_INVALID
                    message += "CKR_WRAPPED_KEY_INVALID(0x00000110)";
                    break;

                case 0x00000112: // CKR_WRAPPED_KEY_LEN_RANGE
                    message += "CKR_WRAPPED_KEY_LEN_RANGE(0x00000112)";
                    break;

                case 0x00000113: // CKR_WRAPPING_KEY_HANDLE_INVALID
                    message += "CKR_WRAPPING_KEY_HANDLE_INVALID(0x00000113)";
                    break;

                case 0x00000114: // CKR_WRAPPING_KEY_SIZE_RANGE
                    message += "CKR_WRAPPING_KEY_SIZE_RANGE(0x00000114)";
                    break;

                case 0x00000115: // CKR_WRAPPING_KEY_TYPE_INCONSISTENT
                    message += "CKR_WRAPPING_KEY_TYPE_INCONSISTENT(0x00000115)";
                    break;

                case 0x00000120: // CKR_RANDOM_SEED_NOT_SUPPORTED
                    message += "CKR_RANDOM_SEED_NOT_SUPPORTED(0x00000120)";
                    break;

                case 0x00000121: // CKR_RANDOM_NO_RNG
                    message += "CKR_RANDOM_NO_RNG(0x00000121)";
                    break;

                case 0x00000130: // CKR_DOMAIN_PARAMS_INVALID
                    message += "CKR_DOMAIN_PARAMS_INVALID(0x00000130)";
                    break;

                case 0x00000150: // CKR_BUFFER_TOO_SMALL
                    message += "CKR_BUFFER_TOO_SMALL(0x00000150)";
                    break;

                case 0x00000160: // CKR_SAVED_STATE_INVALID
                    message += "CKR_SAVED_STATE_INVALID(0x00000160)";
                    break;

                case 0x00000170: // CKR_INFORMATION_SENSITIVE
                    message += "CKR_INFORMATION_SENSITIVE(0x00000170)";
                    break;

                case 0x00000180: // CKR_STATE_UNSAVEABLE
                    message += "CKR_STATE_UNSAVEABLE(0x00000180)";
                    break;

                case 0x00000190: // CKR_CRYPTOKI_NOT_INITIALIZED
                    message += "CKR_CRYPTOKI_NOT_INITIALIZED(0x00000190)";
                    break;

                case 0x00000191: // CKR_CRYPTOKI_ALREADY_INITIALIZED
                    message += "CKR_CRYPTOKI_ALREADY_INITIALIZED(0x00000191)";
                    break;

                case 0x000001A0: // CKR_MUTEX_BAD
                    message += "CKR_MUTEX_BAD(0x000001A0)";
                    break;

                case 0x000001A1: // CKR_MUTEX_NOT_LOCKED
                    message += "CKR_MUTEX_NOT_LOCKED(0x000001A1)";
                    break;

                case 0x000001B0: // CKR_NEW_PIN_MODE
                    message += "CKR_NEW_PIN_MODE(0x000001B0)";
                    break;

                case 0x000001B1: // CKR_NEXT_OTP
                    message += "CKR_NEXT_OTP(0x000001B1)";
                    break;

                case 0x00000200: // CKR_FUNCTION_REJECTED
                    message += "CKR_FUNCTION_REJECTED(0x00000200)";
                    break;

                default:
                    // Codes not listed are shown with eight hex digits; for example, 0x80000001
                    // reads CKR_VENDOR_DEFINED(0x80000001).
                    message += $"CKR_VENDOR_DEFINED(0x{code:X8})";
                    break;
            }
            throw new PdfException(NativeErrorCode, message);
        }


        /// <summary>
        /// Clears every per-slot value, including slotId and certificates. It keeps dllPath, the
        /// bound entry points, userType, slots and sessionHandle; LogoutToken clears sessionHandle
        /// itself before calling this.
        /// </summary>
        private void ResetState() {
            currentPin = "";
            loggedIn = false;
            keyIndex = -1;
            slotId = TokenManager.InvalidSlot;
            mode = 1;
            keyId = SecurityProviderBase.EmptyBytes;
            keyLength = -1;
            algorithmParameter = SecurityProviderBase.EmptyBytes;
            inputData = SecurityProviderBase.EmptyBytes;
            outputData = SecurityProviderBase.EmptyBytes;
            certificates.Clear();
        }


        /// <summary>
        /// Non-empty values are copied into new unmanaged memory that the caller must release,
        /// which the callers here do with FreeAttributes. A null or empty value gives a zero
        /// pointer and length 0, so an empty id still adds an attribute with no bytes.
        /// </summary>
        private NativeAttribute CreateAttribute(int type, byte[] value) {
            NativeAttribute attribute = new NativeAttribute();
            attribute.Type = type;
            if (value != null && value.Length != 0)
            {
                attribute.Length = value.Length;
                attribute.Buffer = Marshal.AllocHGlobal(value.Length);
                Marshal.Copy(value, 0, attribute.Buffer, value.Length);
            }
            else
            {
                attribute.Length = 0;
                attribute.Buffer = IntPtr.Zero;
            }
            return attribute;
        }


        /// <summary>
        /// Lays the entries out back to back in one unmanaged block, since the C functions take a
        /// contiguous array. The block and the value buffers the entries point to remain the
        /// caller's to free.
        /// </summary>
        private IntPtr MarshalAttributes(NativeAttribute[] attributes) {
            // Example: with eight-byte CLong and IntPtr each entry takes 24 bytes, so three
            // attributes need 72 bytes.
            IntPtr buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeAttribute)) * attributes.Length);
            long address = buffer.ToInt64();
            for (int i = 0; i < attributes.Length; i++)
            {
                // Entry i sits at the block address plus i times the entry size; the arithmetic
                // uses long so it holds for 64-bit addresses.
                IntPtr item = new IntPtr(address + i * Marshal.SizeOf(typeof(NativeAttribute)));
                // fDeleteOld is false because the target is fresh memory with nothing in it to
                // release.
                Marshal.StructureToPtr(attributes[i], item, false);
            }
            return buffer;
        }


        /// <summary>
        /// Reverse of MarshalAttributes: reads count consecutive entries from buffer. The Buffer
        /// pointers in the copies still point at the native value memory, which is not freed here.
        /// </summary>
        private NativeAttribute[] UnmarshalAttributes(IntPtr buffer, int count) {
            NativeAttribute[] result = new NativeAttribute[count];
            long address = buffer.ToInt64();
            for (int i = 0; i < count; i++)
            {
                IntPtr item = new IntPtr(address + i * Marshal.SizeOf(typeof(NativeAttribute)));
                result[i] = (NativeAttribute)Marshal.PtrToStructure(item, typeof(NativeAttribute));
            }
            return result;
        }

        /// <summary>
        /// Builds the mechanism record for the Init functions. Non-empty parameter bytes go to new
        /// unmanaged memory that the caller must free; an empty or null parameter gives a zero
        /// pointer and length 0.
        /// </summary>
        private MechanismParameter CreateMechanism(int type, byte[] parameter) {
            MechanismParameter mechanism = new MechanismParameter();
            mechanism.MechanismType = type;
            if (parameter != null && parameter.Length != 0)
            {
                mechanism.parameterPointer = Marshal.AllocHGlobal(parameter.Length);
                Marshal.Copy(parameter, 0, mechanism.parameterPointer, parameter.Length);
                mechanism.ParameterLength = parameter.Length;
            }
            else
            {
                mechanism.parameterPointer = IntPtr.Zero;
                mechanism.ParameterLength = 0;
            }
            return mechanism;
        }

        /// <summary>
        /// Searches token certificates by CKA_ID and converts the first match's value to PEM;
        /// returns an empty string when nothing matches.
        /// </summary>
        private string FindCertificatePem(byte[] id) {
            string result = "";
            NativeAttribute[] template = null;
            try
            {
                NativeAttribute classAttribute = CreateAttribute(AttrClass, TokenManager.ToNativeLongBytes(ObjectCertificate));
                NativeAttribute tokenAttribute = CreateAttribute(AttrToken, new byte[1] { 0x01 });
                NativeAttribute idAttribute = CreateAttribute(AttrId, id);
                template = new NativeAttribute[3] { classAttribute, tokenAttribute, idAttribute };
                // Only handles[0] is used, so if several certificates share the id, the first one
                // the library returns wins.
                ulong[] handles = FindObjectHandles(template);
                if (handles.Length != 0)
                {
                    int[] attributeTypes = new int[1] { AttrValue };
                    NativeAttribute[] values = null;
                    try
                    {
                        values = GetAttributeValues(handles[0], attributeTypes);
                        byte[] value = new byte[values[0].Length];
                        Marshal.Copy(values[0].Buffer, value, 0, value.Length);
                        // Returning inside the nested try still runs both finally blocks, so
                        // values and template are freed before the result leaves.
                        return StringUtil.BytesAsText(StringUtil.ToPem(value, "CERTIFICATE"));
                    }
                    finally
                    {
                        if (values != null)
                        {
                            FreeAttributes(values);
                        }
                    }
                }
            }
            finally
            {
                if (template != null)
                {
                    // Release the allocated memory
                    FreeAttributes(template);
                }
            }
            return result;
        }

        /// <summary>
        /// Passing -1 as the key type makes GetPublicKeyPem read CKA_KEY_TYPE from the object
        /// first. A zero handle means there is no public key with this id, and the result is an
        /// empty string.
        /// </summary>
        private string FindPublicKeyPem(byte[] id) {
            ulong handle = FindKeyHandle(id, false);
            if (handle == 0)
            {
                return "";
            }
            return GetPublicKeyPem(handle, -1);
        }


        /// <summary>
        /// Finds the first token object of the public or private key class whose CKA_ID equals id,
        /// and returns 0 when none matches, which callers treat as no key.
        /// </summary>
        private ulong FindKeyHandle(byte[] id, bool privateKey) {
            NativeAttribute[] template = null;
            try
            {
                // template 1
                NativeAttribute classAttribute = CreateAttribute(AttrClass, TokenManager.ToNativeLongBytes(privateKey ? ObjectPrivateKey : ObjectPublicKey));
                NativeAttribute tokenAttribute = CreateAttribute(AttrToken, new byte[1] { 0x01 });
                NativeAttribute idAttribute = CreateAttribute(AttrId, id);

                template = new NativeAttribute[3]
                {
                classAttribute,
                tokenAttribute,
                idAttribute
                };

                ulong[] handles = FindObjectHandles(template);
                // The long cast gives both branches one type before the conversion back to ulong;
                // the value is unchanged.
                return (ulong)(handles.Length != 0 ? (long)handles[0] : 0);
            }
            finally
            {
                if (template != null)
                {
                    // Release the allocated memory
                    FreeAttributes(template);
                }
            }
        }

        /// <summary>
        /// Builds the class value for public or private keys and leaves the match on id, subject
        /// and label to FindKeyHandleByAttributes.
        /// </summary>
        private ulong FindMatchingKeyHandle(byte[] id, byte[] subject, byte[] label, bool privateKey) {
            byte[] objectClass = TokenManager.ToNativeLongBytes(privateKey ? ObjectPrivateKey : ObjectPublicKey);
            return FindKeyHandleByAttributes(objectClass, id, subject, label);
        }

        private void FindMatchingKeyHandles(byte[] id, byte[] subject, byte[] label, ulong[] handles) {
            // The output array must have exactly two slots: index 0 receives the public key handle
            // and index 1 the private one. Any other array is left untouched and no error is
            // raised.
            if (handles == null || handles.Length != 2)
            {
                return;
            }
            handles[0] = FindMatchingKeyHandle(id, subject, label, false);
            handles[1] = FindMatchingKeyHandle(id, subject, label, true);
        }

        /// <summary>
        /// A keyType below zero means unknown, so it is read from the object. RSA keys become a
        /// public key PEM built from modulus and exponent, EC keys a PEM built from curve and
        /// point, and any other type an empty string.
        /// </summary>
        private string GetPublicKeyPem(ulong handle, int keyType) {
            int[] attributeTypes = null;
            if (keyType < 0)
            {
                NativeAttribute[] typeValues = null;
                try
                {
                    attributeTypes = new int[1] { AttrKeyType };
                    typeValues = GetAttributeValues(handle, attributeTypes);
                    // Reads the first four bytes. On four-byte platforms they hold the whole
                    // value, and on little-endian eight-byte ones the low half.
                    keyType = Marshal.ReadInt32(typeValues[0].Buffer);
                }
                finally
                {
                    if (typeValues != null)
                    {
                        FreeAttributes(typeValues);
                    }
                }
            }

            // RSA
            if (keyType == KeyTypeRsa)
            {
                // The attribute order fixes the indices: rsaValues[0] is the modulus and
                // rsaValues[1] the public exponent.
                attributeTypes = new int[2] { AttrModulus, AttrPublicExponent };

                NativeAttribute[] rsaValues = null;
                try
                {
                    rsaValues = GetAttributeValues(handle, attributeTypes);
                    RSAParameters parameters = new RSAParameters();
                    parameters.Modulus = new byte[rsaValues[0].Length];
                    Marshal.Copy(rsaValues[0].Buffer, parameters.Modulus, 0, parameters.Modulus.Length);
                    parameters.Exponent = new byte[rsaValues[1].Length];
                    Marshal.Copy(rsaValues[1].Buffer, parameters.Exponent, 0, parameters.Exponent.Length);

                    // The raw modulus and exponent pass through
                    // CryptoHelper2.NormalizeRsaParameters before encoding, the same step
                    // CreateCertificateFromKey applies.
                    CryptoHelper2.NormalizeRsaParameters(ref parameters);

                    return CertificateBuilder.RsaToSubjectPublicKeyPem(parameters);

                }
                finally
                {
                    if (rsaValues != null)
                    {
                        // Release the allocated memory
                        FreeAttributes(rsaValues);
                    }
                }
            }
            // EC
            else if (keyType == KeyTypeEc)
            {
                // ecValues[0] holds CKA_EC_PARAMS and ecValues[1] holds CKA_EC_POINT.
                attributeTypes = new int[2] { AttrEcParams, AttrEcPoint };
                NativeAttribute[] ecValues = null;
                // curve starts empty and is filled in two steps: first the curve from the EC
                // parameters, then the point.
                EccCurveParams curve = new EccCurveParams();
                try
                {
                    ecValues = GetAttributeValues(handle, attributeTypes);
                    byte[] data = new byte[ecValues[0].Length];
                    Marshal.Copy(ecValues[0].Buffer, data, 0, data.Length);
                    // CKA_EC_PARAMS holds DER. ParseStructure reads the outer element, and its tag
                    // decides which form follows.
                    DerStream stream = new DerStream(data);
                    stream.ParseStructure();

                    // 48 is the DER SEQUENCE tag, meaning explicit domain parameters, which are
                    // parsed and mapped to a curve id; any other tag is read as a named-curve OID.
                    if (stream.GetTag() == 48)
                    {
                        EcDomainParameters domainParameters = CertificateBuilder.ParseEcPrivateKey(stream.ReadBytes());
                        curve.Curve = EcKeyData.GetCurveIdFromParameters(domainParameters);
                    }
                    else
                    {
                        curve.SetCurveOid(stream.ReadOidString());
                    }

                    // CKA_EC_POINT is itself DER-wrapped, so the outer element is parsed and its
                    // content bytes are handed to curve._lid.
                    data = new byte[ecValues[1].Length];
                    Marshal.Copy(ecValues[1].Buffer, data, 0, data.Length);
                    stream = new DerStream(data);
                    stream.ParseStructure();
                    curve._lid(stream.ReadBytes());

                    return CertificateBuilder.EcKeyToPem(curve, true);
                }
                finally
                {
                    if (ecValues != null)
                    {
                        FreeAttributes(ecValues);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a Certificate2 from a bare key object, with the class choosing the branch. Secret
        /// keys yield a Certificate2 from its parameterless constructor, public and private keys
        /// are read as RSA, and any other class returns null.
        /// </summary>
        private Certificate2 CreateCertificateFromKey(ulong handle) {
            // classValues is freed right after the read, since only the class number is kept.
            NativeAttribute[] classValues = GetAttributeValues(handle, new int[1] { AttrClass });
            // The class attribute is read as eight bytes when its length exceeds four, and as four
            // otherwise, so both CK_ULONG widths work. Example: length 8 with value 3 gives
            // ObjectPrivateKey.
            int objectClass = classValues[0].Length > 4 ? (int)Marshal.ReadInt64(classValues[0].Buffer) : Marshal.ReadInt32(classValues[0].Buffer);
            FreeAttributes(classValues);

            Certificate2 emptyCertificate = new Certificate2();
            NativeAttribute[] values = null;

            if (objectClass == ObjectSecretKey)
            {
                byte[] value = null;
                try
                {
                    values = GetAttributeValues(handle, new int[2] { AttrKeyType, AttrValue });
                    if (values[0].Length <= 4)
                    {
                        Marshal.ReadInt32(values[0].Buffer);
                    }
                    else
                    {
                        Marshal.ReadInt64(values[0].Buffer);
                    }
                    value = new byte[values[1].Length];
                    Marshal.Copy(values[1].Buffer, value, 0, value.Length);
                }
                finally
                {
                    if (values != null)
                    {
                        FreeAttributes(values);
                    }
                }
                return emptyCertificate;
            }
            else if (objectClass == ObjectPrivateKey || objectClass == ObjectPublicKey)
            {
                // Both key classes are read as RSA through CKA_MODULUS and CKA_PUBLIC_EXPONENT.
                RSAParameters parameters = new RSAParameters();
                try
                {
                    values = GetAttributeValues(handle, new int[2] { AttrModulus, AttrPublicExponent });
                    parameters.Modulus = new byte[values[0].Length];
                    Marshal.Copy(values[0].Buffer, parameters.Modulus, 0, parameters.Modulus.Length);
                    parameters.Exponent = new byte[values[1].Length];
                    Marshal.Copy(values[1].Buffer, parameters.Exponent, 0, parameters.Exponent.Length);

                    CryptoHelper2.NormalizeRsaParameters(ref parameters);
                }
                finally
                {
                    if (values != null)
                    {
                        FreeAttributes(values);
                    }
                }

                Hashtable properties = new Hashtable();
                CoreUtilities.SyncSet(properties, "PKCS11_PUBLIC_KEY_PEM", CertificateBuilder.RsaToSubjectPublicKeyPem(parameters));
                CoreUtilities.SyncSet(properties, "PKCS11_CERT_NAME", "");
                // The id stored is the keyId field set through config, not an attribute read from
                // the handle, and the counterpart key below is looked up by that same keyId.
                CoreUtilities.SyncSet(properties, "PKCS11_KEY_ID", keyId);
                CoreUtilities.SyncSet(properties, "PKCS11_CERT_SUBJECT", SecurityProviderBase.EmptyBytes);
                // The given handle fills the entry for its own class; the other class is found by
                // keyId with FindKeyHandle, which yields 0 when nothing matches.
                CoreUtilities.SyncSet(properties, "PKCS11_PRIVATE_KEY_HANDLE", objectClass == ObjectPrivateKey ? handle : FindKeyHandle(keyId, true));
                CoreUtilities.SyncSet(properties, "PKCS11_PUBLIC_KEY_HANDLE", objectClass == ObjectPublicKey ? handle : FindKeyHandle(keyId, false));
                return new Certificate2(20, ToStoreProperties(properties), currentPin, "*");
            }

            return null;
        }

        /// <summary>
        /// Prefers a certificate with this id and falls back to a public key object with the same
        /// id; a null or empty id returns an empty string without any search.
        /// </summary>
        private string GetPublicKeyPemById(byte[] id) {
            if (id == null || id.Length == 0)
            {
                return "";
            }
            string result = FindCertificatePem(id);
            if (!StringUtil.IsNullOrEmptyText(result))
            {
                return result;
            }
            return FindPublicKeyPem(id);
        }


        /// <summary>
        /// Like FindMatchingKeyHandles but matching on id alone: index 0 gets the public key handle
        /// and index 1 the private one, and arrays whose length is not two are ignored.
        /// </summary>
        private void FindKeyHandles(byte[] id, ulong[] handles) {
            if (handles == null || handles.Length != 2)
            {
                return;
            }
            handles[0] = FindKeyHandle(id, false);
            handles[1] = FindKeyHandle(id, true);
        }


        /// <summary>
        /// Looks up the private key handle stored with certificates[index]; an index at or past the
        /// end, or a stored handle of 0, throws PdfException 202.
        /// </summary>
        private ulong GetPrivateKeyHandle(int index) {
            if (index >= certificates.ItemCount())
            {
                throw new PdfException(202, "CurrentKey is out of the Certificate's boundary");
            }

            ulong handle = (ulong)CoreUtilities.SyncGet(((Certificate2)certificates.ItemAt(index)).GetStoreProperties(), "PKCS11_PRIVATE_KEY_HANDLE");
            if (handle == 0)
            {
                throw new PdfException(202, "No private key is available for the current key");
            }

            return handle;
        }


        /// <summary>
        /// Same lookup for the PKCS11_PUBLIC_KEY_HANDLE entry, with the same checks.
        /// </summary>
        private ulong GetPublicKeyHandle(int index) {
            if (index >= certificates.ItemCount())
            {
                throw new PdfException(202, "CurrentKey is out of the Certificate's boundary");
            }

            ulong handle = (ulong)CoreUtilities.SyncGet(((Certificate2)certificates.ItemAt(index)).GetStoreProperties(), "PKCS11_PUBLIC_KEY_HANDLE");
            if (handle == 0)
            {
                throw new PdfException(202, "No public key is available for the current key");
            }

            return handle;
        }

        /// <summary>
        /// Prefers the private key handle and falls back to the public one. Unlike the two helpers
        /// above, it also rejects negative indices, and it returns 0 when both handles are 0.
        /// </summary>
        private ulong GetAnyKeyHandle(int index) {
            if (index < 0 || index >= certificates.ItemCount())
            {
                throw new PdfException(202, "CurrentKey is out of the Certificate's boundary");
            }
            ulong handle = (ulong)CoreUtilities.SyncGet(((Certificate2)certificates.ItemAt(index)).GetStoreProperties(), "PKCS11_PRIVATE_KEY_HANDLE");
            if (handle > 0)
            {
                return handle;
            }
            return (ulong)CoreUtilities.SyncGet(((Certificate2)certificates.ItemAt(index)).GetStoreProperties(), "PKCS11_PUBLIC_KEY_HANDLE");
        }
        #endregion
    }
}
