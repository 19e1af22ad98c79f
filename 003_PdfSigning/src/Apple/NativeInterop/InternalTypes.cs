/*
 * Declares field-only structs and explicitly numbered enums for exchange with native code, then
 * the PdfSigning2 enums, a delegate and two interfaces. No struct has methods. C# structs default
 * to sequential layout, so declared field order is memory order. The pointer fields carry
 * addresses that the structs themselves never allocate or free. Copying a struct copies those
 * addresses but not the memory behind them.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using PdfSigning2;
using nsoftware.Sys.Internal.Public;
using App.CertificateStorage;
using System.Security;
using System.Net.Sockets;
using System.Net.Security;

#pragma warning disable CS1591

namespace Apple.NativeInterop {
    /// <summary>
    /// Reordering or retyping any field shifts every later offset. Parameters is an untyped
    /// pointer, so this struct can only be used in unsafe code.
    /// </summary>
    internal struct KeyInfoRecord
    {
        internal int Version;

        internal int Flags;

        internal IntPtr Handle;

        internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;

        internal unsafe void* Parameters;

        internal Int32 Length;

        internal Int32 Usage;
    }

    internal struct NativeStringRecord
    {
        public int Type;
        public uint Size;
        public uint Capacity;
        public unsafe char* Text;
    }

    /// <summary>
    /// nint and IntPtr are the same native-sized integer at run time, so this and HandleWrapper
    /// share one layout: 4 bytes in a 32-bit process and 8 in a 64-bit one.
    /// </summary>
    internal struct HandleHolder
    {
        public nint Handle;
    }

    /// <summary>
    /// Next and Address are pointer-sized and the rest are 32-bit. In a 64-bit process, padding
    /// therefore goes before each pointer that follows a UInt32: Next lands at offset 8 and Address
    /// at 24. The total is 40 bytes there against 24 in a 32-bit process.
    /// </summary>
    internal struct NetworkPrefixInfo
    {
        public UInt32 Flags;
        public unsafe NativeUnicodeString* Next;
        public UInt32 PrefixLength;
        public UInt32 Lifetime;
        public IntPtr Address;
        public UInt32 Origin;
    }

    /// <summary>
    /// Size = 512 pads the struct to 512 bytes, both marshaled and in memory. On 64-bit the fields
    /// end at byte 48, so everything after that is padding. Size can enlarge a struct but never
    /// cuts into its fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 512)]
    internal struct NativeBuffer
    {
        public unsafe char* Name;
        public unsafe char* Path;
        public uint Attributes;
        public uint Reserved0;
        public uint Reserved1;
        public unsafe void* Handle;
        public uint Flags;
    }

    /// <summary>
    /// EditorBrowsable(Never) hides this from IntelliSense but not from code. The values are IANA
    /// ifType numbers, so gaps such as 10 to 22 are unlisted types, and casting one gives an
    /// unnamed value.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum InterfaceType2
    {
        IF_TYPE_OTHER = 1,
        IF_TYPE_ETHERNET_CSMACD = 6,
        IF_TYPE_ISO88025_TOKENRING = 9,
        IF_TYPE_PPP = 23,
        IF_TYPE_SOFTWARE_LOOPBACK = 24,
        IF_TYPE_ATM = 37,
        IF_TYPE_IEEE80211 = 71,
        IF_TYPE_TUNNEL = 131,
        IF_TYPE_IEEE1394 = 144,
    }
    internal struct HandleWrapper
    {
        public IntPtr Handle;
    }
    /// <summary>
    /// LPWStr marshals each string as a pointer to a null-terminated UTF-16 string. That makes this
    /// struct non-blittable: it cannot be reached through a pointer and must pass through the
    /// marshaler.
    /// </summary>
    internal struct AdapterInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AdapterName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string AdapterDescription;

        public uint Index;

        public Guid InterfaceGuid;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DnsSuffix;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string FriendlyName;

        public uint Mtu;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string PhysicalAddressText;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Label;
    }
    /// <summary>
    /// Numbering starts at 1, so default(IfOperStatus) is 0, which has no name. An unassigned field
    /// reads as that unnamed 0, not as IfOperStatusUp.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum IfOperStatus
    {
        IfOperStatusUp = 1,
        IfOperStatusDown = 2,
        IfOperStatusTesting = 3,
        IfOperStatusUnknown = 4,
        IfOperStatusDormant = 5,
        IfOperStatusNotPresent = 6,
        IfOperStatusLowerLayerDown = 7
    }

    /// <summary>
    /// Data points to one-byte sbytes and Password to two-byte UTF-16 chars. Blob is embedded by
    /// value, so the layout of CRYPT_BLOB becomes part of this struct after Count.
    /// </summary>
    internal struct SignMessageParams
    {
        public Int32 Flags;
        internal unsafe sbyte* Data;
        internal unsafe char* Password;
        public Int32 Reserved;
        public Int32 Count;
        public CRYPT_BLOB Blob;
    }
    /// <summary>
    /// Four members share 128 and two share 256. For those values, Enum.ToString may return any of
    /// the sharing names.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum AdapterLimits
    {
        MAX_ADAPTER_DESCRIPTION_LENGTH = 128,
        MAX_ADAPTER_NAME_LENGTH = 256,
        MAX_ADAPTER_ADDRESS_LENGTH = 8,
        DEFAULT_MINIMUM_ENTITIES = 32,
        MAX_HOSTNAME_LEN = 128,
        MAX_DOMAIN_NAME_LEN = 128,
        MAX_SCOPE_ID_LEN = 256,
        MAX_ADAPTER_NAME = 128,
    }
    
    /// <summary>
    /// Certificates and Handles are double pointers, each the address of a native array of
    /// pointers.
    /// </summary>
    internal struct CertStoreInfo2
    {
        public UInt32 Count;

        public UInt32 Flags;

        public UInt32 Size;

        public unsafe CERT_CONTEXT** Certificates;

        public unsafe void* Store;

        public UInt32 Reserved;

        public unsafe void** Handles;

        public UInt32 Flags2;

        public UInt32 Count2;

        public UInt32 Version;

        public unsafe NetworkPrefixInfo* Prefixes;
    }

    internal struct CertChainTrustInfo
    {  
        public int Size;

        public CERT_TRUST_STATUS Status;

        public int Count;
        public unsafe CertChainInfo** Chains;
    }

    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum IpDadState
    {
        IpDadStateInvalid = 0,
        IpDadStateTentative = 1,
        IpDadStateDuplicate = 2,
        IpDadStateDeprecated = 3,
        IpDadStatePreferred = 4
    }
    /// <summary>
    /// Unchanged is 1 &lt;&lt; 4, which is 16, set apart from the contiguous 0 to 4. IpSuffixOrigin
    /// below does the same past its 0 to 5.
    /// </summary>
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum IpPrefixOrigin
    {
        IpPrefixOriginOther = 0,
        IpPrefixOriginManual = 1,
        IpPrefixOriginWellKnown = 2,
        IpPrefixOriginDhcp = 3,
        IpPrefixOriginRouterAdvertisement = 4,
        IpPrefixOriginUnchanged = 1 << 4,
    }
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    internal enum IpSuffixOrigin
    {
        IpSuffixOriginOther = 0,
        IpSuffixOriginManual = 1,
        IpSuffixOriginWellKnown = 2,
        IpSuffixOriginDhcp = 3,
        IpSuffixOriginLinkLayerAddress = 4,
        IpSuffixOriginRandom = 5,
        IpSuffixOriginUnchanged = 1 << 4,
    }
    internal struct BlobPointerPair
    {
        internal unsafe byte* Buffer;
        internal int Length;
        internal unsafe CRYPT_BLOB* Blob;
    }

    internal enum TrustDecision
    {
        Invalid = 0,
        Proceed = 1,
        Confirm = 2,
        Deny = 3,
        Unspecified = 4,
        RecoverableTrustFailure = 5,
        FatalTrustFailure = 6,
        ResultOtherError = 7,
    }

}
namespace PdfSigning2 {

    /// <summary>
    /// Takes and returns object, so value types are boxed both ways. Any cast back to a concrete
    /// type is checked only at run time.
    /// </summary>
    internal delegate object ObjectConverter(object o);

    /// <summary>
    /// NamesAndValues is 3, numerically NamesOnly | ValuesOnly, though there is no Flags attribute.
    /// </summary>
    internal enum ExportMode
    {
        Default    = 0,
        NamesOnly = 1,
        ValuesOnly = 2,
        NamesAndValues = 3
    }

    internal enum SignatureReplaceOptions
    {
        sroFull = 0,
        sroKeepField = 1,
        sroKeepAppearance = 2
    }

    internal enum TimestampArchiveType
    {
        pastBasic = 0,
        pastEnhanced = 1,
        pastDocumentTimestamp = 2
    }

    internal enum TransformMethod
    {
        tmDocMDP = 0,
        tmUR = 1,
        tmUR3 = 2,
        tmFieldMDP = 3,
        tmIdentity = 4,
        tmObject = 5,
        tmUnknown = 6
    } // TransformMethod

    internal enum PopupPlacement
    {
        ppaDefault = 0,
        ppaBottomLeft = 1,
        ppaBottomRight = 2,
        ppaTopLeft = 3,
        ppaTopRight = 4,
        ppaCenter = 5
    }  // PopupPlacement

    internal enum BackgroundPosition
    {
        pbpCenter = 0,
        pbpCustom = 1
    } // BackgroundPosition

    internal enum PageBackgroundStyle
    {
        pbsDefault = 0,
        pbsNoBackground = 1,
        pbsCustom = 2
    } // PageBackgroundStyle

    /// <summary>
    /// Each value is a zero-based bit position in a PDF annotation's flags, not a mask. Print is 2,
    /// so its mask is 1 &lt;&lt; 2 = 4. OR-ing members directly gives another member: Hidden |
    /// Print is 3, which is NoZoom.
    /// </summary>
    internal enum AnnotationFlags
    {
        Invisible = 0,
        Hidden = 1,
        Print = 2,
        NoZoom = 3,
        NoRotate = 4,
        NoView = 5,
        ReadOnly = 6,
        Locked = 7,
        ToggleNoView = 8,
        LockedContents = 9
    } // AnnotationFlags

    internal enum FormFieldKind
    {
        Undefined = 0,
        PushButton = 1,
        CheckBox = 2,
        RadioGroup = 3,
        RadioButton = 4,
        Text = 5,
        ListBox = 6,
        ComboBox = 7,
        Signature = 8
    }  // FormFieldKind

    /// <summary>
    /// Plain ordinals 0 to 9, unlike FieldFlagBits: Password is 3 here but 13 there, so a cast
    /// between the two enums changes meaning.
    /// </summary>
    internal enum FormFieldFlags
    {

        ReadOnly = 0,
        Required = 1,
        NoExport = 2,
        Password = 3,
        MultiLine = 4,
        MultiSelect = 5,
        UnisonSelect = 6,
        IncludeEdit = 7,
        Sort = 8,
        NoToggleToOff = 9
    }

    /// <summary>
    /// casvValid is 0, so an unassigned status reads as valid.
    /// </summary>
    internal enum SignatureValidationStatus
    {
        casvValid = 0,
        casvSignatureCorrupted = 1,
        casvSignerNotFound = 2,
        casvIncompleteChain = 3,
        casvBadCountersignature = 4,
        casvBadTimestamp = 5,
        casvCertificateExpired = 6,
        casvCertificateRevoked = 7,
        casvCertificateCorrupted = 8,
        casvUntrustedCA = 9,
        casvRevInfoNotFound = 10,
        casvTimestampInfoNotFound = 11,
        casvFailure = 12,
        casvCertificateMalformed = 13,
        casvUnknown = 14,
        casvChainValidationFailed = 15
    }   // SignatureValidationStatus

    /// <summary>
    /// Members 1 to 14 are the fourteen standard PDF fonts; psfUnknown at 0 is the default.
    /// </summary>
    internal enum StandardFontKind
    {
        psfUnknown = 0,
        psfHelvetica = 1,
        psfTimesRoman = 2,
        psfCourier = 3,
        psfHelveticaBold = 4,
        psfTimesBold = 5,
        psfCourierBold = 6,
        psfHelveticaOblique = 7,
        psfTimesItalic = 8,
        psfCourierOblique = 9,
        psfHelveticaBoldOblique = 10,
        psfTimesBoldItalic = 11,
        psfCourierBoldOblique = 12,
        psfSymbol = 13,
        psfZapfDingbats = 14
    }  // StandardFontKind

    internal enum FieldMatchMode
    {
        fmaAll = 0,
        fmaInclude = 1,
        fmaExclude = 2,
        fmaUnknown = 3
    }  // FieldMatchMode

    internal enum ColorSpaceType
    {
        pcstNone = 0,
        pcstGray = 1,
        pcstRGB = 2,
        pcstCMYK = 3
    }

    /// <summary>
    /// Each value is the zero-based bit position of the matching flag in a PDF field's Ff entry, so
    /// the mask is 1 &lt;&lt; value. For example, FIELD_MULTILINE is 12, giving 4096. Positions 3
    /// to 11 carry placeholder names so the later values stay aligned.
    /// </summary>
    internal enum FieldFlagBits
    {
        FIELD_READONLY = 0,
        FIELD_REQUIRED = 1,
        FIELD_NO_EXPORT = 2,
        FIELD_NOT_USE1 = 3,
        FIELD_NOT_USE2 = 4,
        FIELD_NOT_USE3 = 5,
        FIELD_NOT_USE4 = 6,
        FIELD_NOT_USE5 = 7,
        FIELD_NOT_USE6 = 8,
        FIELD_NOT_USE7 = 9,
        FIELD_NOT_USE8 = 10,
        FIELD_NOT_USE9 = 11,
        FIELD_MULTILINE = 12,
        FIELD_PASSWORD = 13,
        FIELD_NO_TOGGLE_TO_OFF = 14,
        FIELD_RADIO = 15,
        FIELD_PUSHBUTTON = 16,
        FIELD_COMBO = 17,
        FIELD_EDIT = 18,
        FIELD_SORT = 19,
        FIELD_FILE_SELECT = 20,
        FIELD_MULTISELECT = 21,
        FIELD_DO_NOT_SPELL_CHECK = 22,
        FIELD_DO_NOT_SCROLL = 23,
        FIELD_COMB = 24,
        FIELD_RADIOS_IN_UNISON_RICH_TEXT = 25,
        FIELD_COMMIT_ON_SEL_CHANGE = 26
    }


    internal enum ContainerKind
    {
        Bag = 0,
        Seq = 1,
        Alt = 2
    }

    internal enum ValueDisplayMode
    {
        Default = 0,
        Full = 1,
        OnlyValue = 2
    }

    internal enum ValueKind
    {
        Unknown = 0,

        Simple = 1,

        Struct = 2,

        Array = 3
    }

    internal interface IColorSpaceProvider
    {
        IColorProfileSource GetColorSpace();

    }

    /// <summary>
    /// FireSSLServerAuthentication receives accept as an array, so a handler can write into the
    /// caller's array and the caller sees the change after the call.
    /// </summary>
    public interface ISslEvents
    {
        void FireSSLStatus(string message);
        void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[] accept);
    }

    public interface IDescribable
    {
        string[] GetDescriptiveProps();

        bool GetShouldSerialize();
    }
}
