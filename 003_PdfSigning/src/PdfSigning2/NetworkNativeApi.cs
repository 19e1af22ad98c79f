/*
 * Forwards calls to the bundled system library for ICMP echo over IPv4 and IPv6, security-context
 * token exchange, IP helper queries, CNG key storage, certificate chains, QoS and a millisecond
 * tick counter. Structs passed by ref are copied into the library's native form, handed over, and
 * copied back, so the caller sees whatever the library changed. Security handles travel as boxed
 * objects: they are unboxed on entry and reboxed into the ref parameters on return. The static
 * constructor sets perfFrequency to -1 and binds the four crypto delegate fields before any member
 * runs.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;


namespace PdfSigning2 {
  internal static class NetworkNativeApi
  {
    /// <summary>
    /// CreateIcmpHandle, CloseIcmpHandle and SendIcmpEchoLegacy all go through one library
    /// (CICMPDLL). CreateIphlpIcmpHandle, CreateIcmp6Handle, CloseIphlpIcmpHandle, SendIcmpEcho and
    /// SendIcmp6Echo all go through the other (CIPHLPDLL).
    /// </summary>
    public static nint CreateIcmpHandle() {return nsoftware.Sys.Internal.Public.CICMPDLL.IcmpCreateFile();}
    public static nint CreateIphlpIcmpHandle() {return nsoftware.Sys.Internal.Public.CIPHLPDLL.IcmpCreateFile();}
    public static nint CreateIcmp6Handle() {return nsoftware.Sys.Internal.Public.CIPHLPDLL.Icmp6CreateFile();}
    public static void CloseIcmpHandle(nint handle) {nsoftware.Sys.Internal.Public.CICMPDLL.IcmpCloseHandle(handle);}
    public static void CloseIphlpIcmpHandle(nint handle) {nsoftware.Sys.Internal.Public.CIPHLPDLL.IcmpCloseHandle(handle);}
    public static nint AllocLocalMemory(int size) {return nsoftware.Sys.Internal.Public.NSSystem.AllocHLocal(size);}
    /// <summary>
    /// The pointer is taken by ref, so whatever the library writes to it after freeing lands in the
    /// caller's variable.
    /// </summary>
    public static void FreeLocalMemory(ref nint memory) {nsoftware.Sys.Internal.Public.NSSystem.FreeHLocal(ref memory);}
    public static byte[] PtrToByteArray(nint pointer,int length) {return nsoftware.Sys.Internal.Public.NSSystem.PtrToByteArray(pointer,length);}
    public static string FormatLastError() {return nsoftware.Sys.Internal.Public.NSSystem.FormatLastError();}
    public static void ClearLastError() {nsoftware.Sys.Internal.Public.NSSystem.ClearLastError();}
    public static int GetLastError() {return nsoftware.Sys.Internal.Public.NSSystem.GetLastError();}
    /// <summary>
    /// Managed mirror of sockaddr_in6, consumed and rewritten by SendIcmp6Echo. Address wraps a
    /// byte array reference, so copies of this struct share one array unless Bytes is reassigned.
    /// </summary>
    public struct SockAddrIn6
    {
      public short Family;
      public ushort Port;
      public uint FlowInfo;
      public NetworkNativeApi.In6AddressHolder Address;
      public uint ScopeId;
      public SockAddrIn6(ushort port,uint flowInfo,byte[] address,uint scopeId)
      {
        // Family is fixed to 23, the Windows AF_INET6 value, so callers only supply the port, flow
        // info, address bytes and scope.
        Family=23;
        Port=port;
        FlowInfo=flowInfo;
        Address=new NetworkNativeApi.In6AddressHolder();
        Address.Bytes=address;
        ScopeId=scopeId;
      }
    };
    /// <summary>
    /// Filled by ReadIcmp6EchoReply from the reply's address. Address holds the reply's own byte
    /// array reference, not a copy of it.
    /// </summary>
    public struct Icmp6Address
    {
      public short Port;
      public int FlowInfo;
      public byte[] Address;
      public long ScopeId;
    };
    /// <summary>
    /// Sends an IPv4 echo through CIPHLPDLL. destination is the address as an int, and the return
    /// value is the library's result passed through unchanged. Replies are written into
    /// replyBuffer, which must stay allocated for at least replySize bytes; ReadIcmpEchoReply
    /// decodes it.
    /// </summary>
    public static int SendIcmpEcho(nint handle,int destination,byte[] requestData,short requestSize,ref NetworkNativeApi.IcmpOptions options,nint replyBuffer,int replySize,int timeout)
    {
      nsoftware.Sys.Internal.Public.ip_option_information ipOptions;
      ipOptions=new nsoftware.Sys.Internal.Public.ip_option_information();
      ipOptions.Ttl=options.Ttl;
      ipOptions.Tos=options.Tos;
      ipOptions.Flags=options.Flags;
      ipOptions.OptionsSize=options.OptionsSize;
      ipOptions.OptionsData=options.OptionsData;
      // ipOptions is passed by ref, so the five option fields are copied back afterwards. Without
      // that copy, the caller's options would not reflect any change the library made.
      int result=nsoftware.Sys.Internal.Public.CIPHLPDLL.IcmpSendEcho(handle,destination,requestData,requestSize,ref ipOptions,replyBuffer,replySize,timeout);
      options.Ttl=ipOptions.Ttl;
      options.Tos=ipOptions.Tos;
      options.Flags=ipOptions.Flags;
      options.OptionsSize=ipOptions.OptionsSize;
      options.OptionsData=ipOptions.OptionsData;
      return result;
    }
    /// <summary>
    /// IPv6 variant using Icmp6SendEcho2. It also accepts an event handle, an APC routine and an
    /// APC context, which are handed to the library untouched. Both addresses are ref: their values
    /// go in, and the library's versions come back out.
    /// </summary>
    public static int SendIcmp6Echo(nint handle,nint eventHandle,nint apcRoutine,nint apcContext,ref NetworkNativeApi.SockAddrIn6 source,ref NetworkNativeApi.SockAddrIn6 destination,byte[] requestData,short requestSize,ref NetworkNativeApi.IcmpOptions options,nint replyBuffer,int replySize,int timeout)
    {
      nsoftware.Sys.Internal.Public.ip_option_information ipOptions;
      ipOptions=new nsoftware.Sys.Internal.Public.ip_option_information();
      ipOptions.Ttl=options.Ttl;
      ipOptions.Tos=options.Tos;
      ipOptions.Flags=options.Flags;
      ipOptions.OptionsSize=options.OptionsSize;
      ipOptions.OptionsData=options.OptionsData;
      // The managed SockAddrIn6 values are rebuilt as native sockaddr_in6 structs. Each
      // Address.Bytes array must therefore be set before the call.
      nsoftware.Sys.Internal.Public.sockaddr_in6 sourceAddress=new nsoftware.Sys.Internal.Public.sockaddr_in6(source.Port,source.FlowInfo,source.Address.Bytes,source.ScopeId);
      nsoftware.Sys.Internal.Public.sockaddr_in6 destinationAddress=new nsoftware.Sys.Internal.Public.sockaddr_in6(destination.Port,destination.FlowInfo,destination.Address.Bytes,destination.ScopeId);
      int result=nsoftware.Sys.Internal.Public.CIPHLPDLL.Icmp6SendEcho2(handle,eventHandle,apcRoutine,apcContext,ref sourceAddress,ref destinationAddress,requestData,requestSize,ref ipOptions,replyBuffer,replySize,timeout);
      options.Ttl=ipOptions.Ttl;
      options.Tos=ipOptions.Tos;
      options.Flags=ipOptions.Flags;
      options.OptionsSize=ipOptions.OptionsSize;
      options.OptionsData=ipOptions.OptionsData;
      // Every field is copied back, including Family. A value of 23 set by the constructor can
      // therefore be replaced by whatever the native struct holds, and Address.Bytes now points at
      // the native struct's array.
      source.Family=sourceAddress.Family;
      source.Port=sourceAddress.Port;
      source.FlowInfo=sourceAddress.FlowInfo;
      source.Address.Bytes=sourceAddress.In6Address.Bytes;
      source.ScopeId=sourceAddress.ScopeID;
      destination.Family=destinationAddress.Family;
      destination.Port=destinationAddress.Port;
      destination.FlowInfo=destinationAddress.FlowInfo;
      destination.Address.Bytes=destinationAddress.In6Address.Bytes;
      destination.ScopeId=destinationAddress.ScopeID;
      return result;
    }
    /// <summary>
    /// Same copy-in/copy-out as SendIcmpEcho, but the echo goes through CICMPDLL, which is the
    /// library behind CreateIcmpHandle.
    /// </summary>
    public static int SendIcmpEchoLegacy(nint handle,int destination,byte[] requestData,short requestSize,ref NetworkNativeApi.IcmpOptions options,nint replyBuffer,int replySize,int timeout)
    {
      nsoftware.Sys.Internal.Public.ip_option_information ipOptions;
      ipOptions=new nsoftware.Sys.Internal.Public.ip_option_information();
      ipOptions.Ttl=options.Ttl;
      ipOptions.Tos=options.Tos;
      ipOptions.Flags=options.Flags;
      ipOptions.OptionsSize=options.OptionsSize;
      ipOptions.OptionsData=options.OptionsData;
      int result=nsoftware.Sys.Internal.Public.CICMPDLL.IcmpSendEcho(handle,destination,requestData,requestSize,ref ipOptions,replyBuffer,replySize,timeout);
      options.Ttl=ipOptions.Ttl;
      options.Tos=ipOptions.Tos;
      options.Flags=ipOptions.Flags;
      options.OptionsSize=ipOptions.OptionsSize;
      options.OptionsData=ipOptions.OptionsData;
      return result;
    }
    /// <summary>
    /// Managed view of one IPv6 echo reply. It has no data size or options, because
    /// ReadIcmp6EchoReply copies neither.
    /// </summary>
    public struct Icmp6EchoResult
    {
      public NetworkNativeApi.Icmp6Address Address;
      public uint Status;
      public uint RoundTripTime;
      public nint Data;
    };
    /// <summary>
    /// Managed view of one IPv4 echo reply, copied field for field from the native icmp_echo_reply.
    /// </summary>
    public struct IcmpEchoResult
    {
      public int Address;
      public int Status;
      public int RoundTripTime;
      public short DataSize;
      public short Reserved;
      public nint Data;
      public NetworkNativeApi.IcmpOptions Options;
    };
    /// <summary>
    /// This is the marshalled size of the native reply struct. ReadIcmpEchoReply reads that many
    /// bytes from its buffer, so a reply buffer smaller than this cannot be decoded.
    /// </summary>
    public static long GetIcmpEchoReplySize() {return Marshal.SizeOf(typeof(nsoftware.Sys.Internal.Public.icmp_echo_reply));}
    /// <summary>
    /// Marshals the struct at buffer into a managed copy, then moves each field, including the
    /// nested options, into an IcmpEchoResult. buffer must point at a filled reply.
    /// </summary>
    public static NetworkNativeApi.IcmpEchoResult ReadIcmpEchoReply(nint buffer)
    {
      nsoftware.Sys.Internal.Public.icmp_echo_reply reply;
      reply=((nsoftware.Sys.Internal.Public.icmp_echo_reply)Marshal.PtrToStructure(buffer,typeof(nsoftware.Sys.Internal.Public.icmp_echo_reply)));
      NetworkNativeApi.IcmpEchoResult result;
      result=new NetworkNativeApi.IcmpEchoResult();
      result.Address=reply.Address;
      result.Status=reply.Status;
      result.RoundTripTime=reply.RoundTripTime;
      result.DataSize=reply.DataSize;
      result.Reserved=reply.Reserved;
      // Data is copied as a raw pointer only. The bytes it refers to are not read here.
      result.Data=reply.Data;
      result.Options.Ttl=reply.Options.Ttl;
      result.Options.Tos=reply.Options.Tos;
      result.Options.Flags=reply.Options.Flags;
      result.Options.OptionsSize=reply.Options.OptionsSize;
      result.Options.OptionsData=reply.Options.OptionsData;
      return result;
    }
    /// <summary>
    /// Marshals the native IPv6 reply at buffer, then copies its address parts, status, round-trip
    /// time and Data pointer. As with the IPv4 reader, the data bytes stay unread.
    /// </summary>
    public static NetworkNativeApi.Icmp6EchoResult ReadIcmp6EchoReply(nint buffer)
    {
      nsoftware.Sys.Internal.Public.icmp6_echo_reply reply;
      reply=((nsoftware.Sys.Internal.Public.icmp6_echo_reply)Marshal.PtrToStructure(buffer,typeof(nsoftware.Sys.Internal.Public.icmp6_echo_reply)));
      NetworkNativeApi.Icmp6EchoResult result;
      result=new NetworkNativeApi.Icmp6EchoResult();
      result.Address.Address=reply.Address.Address;
      result.Address.ScopeId=reply.Address.ScopeID;
      result.Address.Port=reply.Address.Port;
      result.Address.FlowInfo=reply.Address.FlowInfo;
      result.Status=reply.Status;
      result.RoundTripTime=reply.RoundTripTime;
      result.Data=reply.Data;
      return result;
    }
    /// <summary>
    /// Wraps the 16-byte-style address array as a reference field, so assigning Bytes replaces the
    /// whole array rather than filling it.
    /// </summary>
    public struct In6AddressHolder {
      public byte[] Bytes;
    }
    /// <summary>
    /// Three states: -1 means not yet queried (set in the static constructor), 0 means the counter
    /// is unavailable, and a positive value is counter ticks per millisecond.
    /// </summary>
    private static long perfFrequency;
    /// <summary>
    /// Error code carried by the EngineException that LoadAdapterInfos throws when adapter
    /// enumeration fails.
    /// </summary>
    private const int AdapterInfoErrorCode=310;
    /// <summary>
    /// Returns milliseconds from the performance counter, or 0 when it is unavailable. Example: a
    /// frequency of 10,000,000 becomes 10,000 per ms, and a counter of 25,000,000 then gives 2,500.
    /// After a failed frequency query, perfFrequency is 0, so every later call returns 0 without
    /// querying again.
    /// </summary>
    public static long GetTickCountMs()
    {
      long counter=0;
      if((perfFrequency<0))
      {
        if((!nsoftware.Sys.Internal.Public.NSSystem.QueryPerformanceFrequency(ref perfFrequency)))
        {
          perfFrequency=0;
          return 0;
        }
        // Scales the frequency to counts per millisecond. A frequency below 1000 truncates to 0,
        // and the check below then makes the method return 0 on every call.
        perfFrequency/=1000;
      }
      if(((perfFrequency>0)&&nsoftware.Sys.Internal.Public.NSSystem.QueryPerformanceCounter(ref counter)))
      {
        return (counter/perfFrequency);
      }
      return 0;
    }
    /// <summary>
    /// These delegate types match the signatures of the library's crypto functions. The static
    /// constructor binds the four matching static fields to the library delegates' Invoke methods.
    /// </summary>
    public delegate bool CryptGetProvParamDelegate(nint hProv,uint dwParam,byte[] pbData,ref int dwDataLen,uint dwFlags);
    public delegate bool CertEnumStoreCallback(nint pvSystemStore,uint dwFlags,nint pStoreInfo,nint pvReserved,nint pArg);
    public delegate bool CryptReleaseContextDelegate(nint phProv,uint dwFlags);
    public delegate bool CryptAcquireContextDelegate(ref nint phProv,string pszContainer,string pszProvider,uint dwProvType,uint dwFlags);
    public const uint FlagThirtyTwo=32;
    public const uint FlagOneKilo=1024;
    public const uint FlagHighBit=2147483648;
    public const uint FlagOneTwentyEight=128;
    public const int ValueOne=1;
    public const int ValueTwo=2;
    public const uint FlagFortyFive=45;
    public const uint MaskHighNibble=4026531840;
    public const uint FlagEight=8;
    public const uint FlagSixteen=16;
    public const uint FlagThirtyTwoAlt=32;
    public const uint FlagSixtyFour=64;
    public const int ValueOneAlt=1;
    public const int ValueSixtyFiveK=65536;
    public const int ValueSixtyFiveKPlusOne=65537;
    public delegate bool CryptGetKeyParamDelegate(nint hProv,uint dwParam,byte[] pbData,ref int dwDataLen,uint dwFlags);
    /// <summary>
    /// Managed copy of ip_option_information. It is passed by ref into the send methods and
    /// returned inside IcmpEchoResult.
    /// </summary>
    public struct IcmpOptions
    {
      public byte Ttl;
      public byte Tos;
      public byte Flags;
      public byte OptionsSize;
      public nint OptionsData;
    };
    /// <summary>
    /// Holds only the two status words read from a chain's trust status by GetTrustStatus.
    /// </summary>
    public struct CertTrustStatus
    {
      public int ErrorStatus;
      public int InfoStatus;
    };
    /// <summary>
    /// Bound once in the static constructor and never reassigned in this class. Calls through them
    /// go straight to the library's delegates.
    /// </summary>
    public static NetworkNativeApi.CryptAcquireContextDelegate cryptAcquireContext;
    public static NetworkNativeApi.CryptGetKeyParamDelegate cryptGetKeyParam;
    public static NetworkNativeApi.CryptGetProvParamDelegate cryptGetProvParam;
    public static NetworkNativeApi.CryptReleaseContextDelegate cryptReleaseContext;
    /// <summary>
    /// Values are single bits. NetworkParamsInfo.NodeKind is a plain int, so comparing it to these
    /// values needs a cast.
    /// </summary>
    public enum NodeType
    {
      BROADCAST_NODETYPE=1,
      PEER_TO_PEER_NODETYPE=2,
      MIXED_NODETYPE=4,
      HYBRID_NODETYPE=8
    };
    public const int ErrorCodeA=32769;
    public const int ErrorCodeB=32770;
    public const int ErrorCodeC=32771;
    public const int ErrorCodeD=32772;
    public const int ErrorCodeDAlias=32772;
    public const int ErrorCodeE=32773;
    /// <summary>
    /// context and credentials must hold boxed SecHandle values. Unboxing null throws
    /// NullReferenceException, and any other type throws InvalidCastException. The freed handles
    /// are boxed back into both refs, so the caller holds the library's updated values.
    /// </summary>
    public static void FreeSecHandles(ref object context,ref object credentials)
    {
      nsoftware.Sys.Internal.Public.SecHandle contextHandle=(nsoftware.Sys.Internal.Public.SecHandle)context;
      nsoftware.Sys.Internal.Public.SecHandle credentialsHandle=(nsoftware.Sys.Internal.Public.SecHandle)credentials;
      nsoftware.Sys.Internal.Public.SystemNTLM.FreeHandles(ref contextHandle,ref credentialsHandle);
      context=contextHandle;
      credentials=credentialsHandle;
    }
    /// <summary>
    /// Asks the context first, and falls back to the credentials handle only when the context gives
    /// null or an empty string.
    /// </summary>
    public static string GetAttrNamesForHandle(object context,object credentials)
    {
      string names=QueryContextAttrNames(context);
      if(StringHelper.IsNullOrEmpty(names))
      {
        names=QueryCredentialsAttrNames(credentials);
      }
      return names;
    }
    public static string QueryKerberosSpn(object context,object credentials)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.QueryKerberosSPN((nsoftware.Sys.Internal.Public.SecHandle)context);
    }
    public static byte[] QuerySessionKey(object context)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.QuerySessionKey((nsoftware.Sys.Internal.Public.SecHandle)context);
    }
    /// <summary>
    /// Same as GetAuthTokenInternal, except the library's status code is discarded.
    /// </summary>
    public static byte[] GetAuthToken(string package,string user,string password,string domain,string target,byte[] inputToken,bool isServer,ref object context,ref object credentials,object previousContext,bool delegation,int contextFlags,App.CertificateStorage.TextBuilder builder)
    {
      int status=0;
      return GetAuthTokenInternal(package,user,password,domain,target,inputToken,isServer,ref context,ref credentials,previousContext,delegation,contextFlags,builder,ref status);
    }
    /// <summary>
    /// Unboxes the three handles and asks the library for the next token, given inputToken. status
    /// receives the library's status code.
    /// </summary>
    public static byte[] GetAuthTokenInternal(string package,string user,string password,string domain,string target,byte[] inputToken,bool isServer,ref object context,ref object credentials,object previousContext,bool delegation,int contextFlags,App.CertificateStorage.TextBuilder builder,ref int status)
    {
      nsoftware.Sys.Internal.Public.SecHandle contextHandle=(nsoftware.Sys.Internal.Public.SecHandle)context;
      nsoftware.Sys.Internal.Public.SecHandle credentialsHandle=(nsoftware.Sys.Internal.Public.SecHandle)credentials;
      nsoftware.Sys.Internal.Public.SecHandle previousHandle=(nsoftware.Sys.Internal.Public.SecHandle)previousContext;
      byte[] token=nsoftware.Sys.Internal.Public.SystemNTLM.GetAuthenticationToken(package,user,password,domain,target,inputToken,isServer,ref contextHandle,ref credentialsHandle,ref previousHandle,delegation,contextFlags,ref status);
      // Reboxes the updated context and credentials into the refs. The caller must pass these
      // returned objects back on the next round for the exchange to continue on the same handles.
      context=contextHandle;
      credentials=credentialsHandle;
      return token;
    }
    /// <summary>
    /// done is passed by ref, so the library's completion flag reaches the caller.
    /// </summary>
    public static byte[] DecryptMessage(object context,byte[] data,int length,ref bool done)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.DecryptMessage((nsoftware.Sys.Internal.Public.SecHandle)context,data,length,ref done);
    }
    public static byte[] EncryptMessage(object context,bool encrypt,byte[] data,int length)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.EncryptMessage((nsoftware.Sys.Internal.Public.SecHandle)context,encrypt,data,length);
    }
    public static string QueryContextAttrNames(object context)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.QueryContextAttrNames((nsoftware.Sys.Internal.Public.SecHandle)context);
    }
    public static string QueryCredentialsAttrNames(object credentials)
    {
      return nsoftware.Sys.Internal.Public.SystemNTLM.QueryCredentialsAttrNames((nsoftware.Sys.Internal.Public.SecHandle)credentials);
    }
    public static string GetDefaultDomainController(string[] realms) {
      return nsoftware.Sys.Internal.Public.Kerberos.GetDefaultDC(realms);
    }
    /// <summary>
    /// Wraps the library's result in a NetworkParamsInfo snapshot. Later changes to the system are
    /// not reflected in it.
    /// </summary>
    public static NetworkParamsInfo GetNetworkParams()
    {
      return new NetworkParamsInfo(nsoftware.Sys.Internal.Public.SystemIPHlpAPI.GetNetworkParams());
    }
    /// <summary>
    /// The flag is inverted before it reaches the library: renew=true passes false, and renew=false
    /// passes true.
    /// </summary>
    public static void DhcpReleaseRenew(string adapterName,bool renew)
    {
      nsoftware.Sys.Internal.Public.SystemIPHlpAPI.DHCPReleaseRenew(adapterName,!renew);
    }
    public static void GetAdapterInfo(IList adapters,bool includeAll)
    {
      nsoftware.Sys.Internal.Public.SystemIPHlpAPI.GetAdapterInfo(adapters,includeAll);
    }
    /// <summary>
    /// Only the library's CSystemException is translated, into EngineException code 700 with the
    /// same message. Any other exception passes through unchanged.
    /// </summary>
    public static string GetMacAddress(string host,string source)
    {
      try {
        return nsoftware.Sys.Internal.Public.SystemIPHlpAPI.GetMacAddress(host,source);
      }catch(nsoftware.Sys.Internal.Public.CSystemException ex) {
        throw new EngineException(700, ex.Message);
      }
    }
    /// <summary>
    /// protocol is both input and output: it filters the lookup, then is replaced by the returned
    /// protocol. A null name or protocol from the library becomes an empty string.
    /// </summary>
    public static void GetServiceByPort(int port,ref string protocol,ref string aliases,ref string name)
    {
      nsoftware.Sys.Internal.Public.servent service=nsoftware.Sys.Internal.Public.Ws2_32.GetServiceByPort(port,protocol);
      aliases=nsoftware.Sys.Internal.Public.Ws2_32.GetAliases(service);
      name=(service.name==null) ? "" : service.name;
      protocol=(service.protocol==null) ? "" : service.protocol;
    }
    /// <summary>
    /// Same pattern as GetServiceByPort: protocol filters the lookup and then receives the result's
    /// protocol, or "" when null. port receives service.port as stored.
    /// </summary>
    public static void GetServiceByName(string name,ref string protocol,ref string aliases,ref int port)
    {
      nsoftware.Sys.Internal.Public.servent service=nsoftware.Sys.Internal.Public.Ws2_32.GetServiceByName(name,protocol);
      aliases=nsoftware.Sys.Internal.Public.Ws2_32.GetAliases(service);
      port=service.port;
      protocol=(service.protocol==null) ? "" : service.protocol;
    }
    public static int[] GetWin32NtVersion() {
      return nsoftware.Sys.Internal.Public.RtlLib.GetWin32NTVersionEx();
    }
    public static bool IsServerOs() {
      return nsoftware.Sys.Internal.Public.RtlLib.IsServerOS();
    }
    /// <summary>
    /// Collects adapters into a temporary list first. Any exception from enumeration becomes
    /// EngineException 310, with the original message appended, and in that case nothing is added
    /// to adapters.
    /// </summary>
    public static void LoadAdapterInfos(ref App.CertificateStorage.ObjectList adapters,bool includeAll)
    {
      IList list=new ArrayList();
      try {
        GetAdapterInfo(list,includeAll);
      }catch(Exception ex) {
        throw new EngineException(AdapterInfoErrorCode,"Adapter information is unavailable. Error: " + ex.Message);
      }
      // Results are appended without clearing adapters first, so calling twice on one list
      // duplicates entries. The foreach cast throws if the list holds anything other than
      // AdapterInfo.
      foreach (nsoftware.Sys.Internal.Public.AdapterInfo info in list) {
        adapters.Add(new AdapterDetails(info));
      }
    }
    /// <summary>
    /// perfFrequency starts at -1 so that the first GetTickCountMs call queries the frequency.
    /// </summary>
    static NetworkNativeApi() {
      perfFrequency=-1;
      cryptAcquireContext=null;
      cryptGetKeyParam=null;
      cryptGetProvParam=null;
      cryptReleaseContext=null;
      cryptAcquireContext=new CryptAcquireContextDelegate(nsoftware.Sys.Internal.Public.WinSSL.CryptAcquireContext.Invoke);
      cryptGetKeyParam=new CryptGetKeyParamDelegate(nsoftware.Sys.Internal.Public.WinSSL.CryptGetKeyParam.Invoke);
      cryptGetProvParam=new CryptGetProvParamDelegate(nsoftware.Sys.Internal.Public.WinSSL.CryptGetProvParam.Invoke);
      cryptReleaseContext=new CryptReleaseContextDelegate(nsoftware.Sys.Internal.Public.WinSSL.CryptReleaseContext.Invoke);
    }
    /// <summary>
    /// Wraps the caller's callback in the library's delegate type and enumerates through it. The
    /// result is the library's return value.
    /// </summary>
    public static bool EnumSystemStores(int flags,nint location,nint arg, CertEnumStoreCallback callback) {
      nsoftware.Sys.Internal.Public.WinSSL.StoreEnumCallbackDelegate nativeCallback = new nsoftware.Sys.Internal.Public.WinSSL.StoreEnumCallbackDelegate(callback.Invoke);
      return nsoftware.Sys.Internal.Public.WinSSL.CertEnumSystemStore(flags, location, arg, nativeCallback);
    }
    public static void FreeCertificateChain(nint chainContext) {
      nsoftware.Sys.Internal.Public.WinSSL.CertFreeCertificateChain(chainContext);
    }
    public static string FindOidInfoString(uint keyType, byte[] key, int groupId) {
      return nsoftware.Sys.Internal.Public.WinSSL.CryptFindOIDInfoReturnString(keyType, key, groupId);
    }
    public static bool EnumCngKeys(nint provider,ref nint enumState,uint flags,ref string keyName,ref string algorithm,ref int keySpec,ref int keyFlags) {
      return nsoftware.Sys.Internal.Public.CertLib.CngEnumKeys(provider,ref enumState,flags,ref keyName,ref algorithm,ref keySpec,ref keyFlags);
    }
    public static bool CngKeyExists(string keyName,string provider) {
      return nsoftware.Sys.Internal.Public.CertLib.CngKeyExists(keyName,provider);
    }
    public static void ImportCngKey (string keyName,byte[] keyData,uint flags,int keyUsage,string provider,string blobType,string password) {
      nsoftware.Sys.Internal.Public.CertLib.CngImportKey(keyName,keyData,flags,keyUsage,provider,blobType,password);
    }
    /// <summary>
    /// Fixes the provider to the Microsoft Software Key Storage Provider, the blob type to
    /// PKCS8_PRIVATEKEY and the password to empty.
    /// </summary>
    public static byte[] ExportCngPkcs8Key(string keyName) {
      return ExportCngKey(keyName,"Microsoft Software Key Storage Provider","PKCS8_PRIVATEKEY","");
    }
    public static byte[] ExportCngKey(string keyName,string provider,string blobType,string password) {
      return nsoftware.Sys.Internal.Public.CertLib.CngExportKey(keyName,provider,blobType,password);
    }
    public static void DeleteCngKey (string keyName,uint flags,string provider) {
      nsoftware.Sys.Internal.Public.CertLib.CngDeleteKey(keyName,flags,provider);
    }
    public static nint OpenCngStorageProvider(string provider) {
      return nsoftware.Sys.Internal.Public.CertLib.CngOpenStorageProvider(provider);
    }
    public static void CloseCngStorageProvider(nint provider) {
      nsoftware.Sys.Internal.Public.CertLib.CngCloseStorageProvider(provider);
    }
    public static string TransAlgorithm(string algorithm) {
      return nsoftware.Sys.Internal.Public.CertLib.TransAlg(algorithm);
    }
    /// <summary>
    /// NSSystemException is rethrown as EngineException, with the original kept as its inner cause
    /// and its message reused.
    /// </summary>
    public static nint GetChainContext(nint certContext) {
      try {
        return nsoftware.Sys.Internal.Public.CertMgrLib.GetChainContext(certContext);
      } catch (nsoftware.Sys.Internal.Public.NSSystemException ex) {
        throw new EngineException(ex, ex.Message);
      }
    }
    /// <summary>
    /// Copies only dwErrorStatus and dwInfoStatus out of the native trust status.
    /// </summary>
    public static CertTrustStatus GetTrustStatus(nint chainContext) {
      CertTrustStatus status;
      status = new CertTrustStatus();
      nsoftware.Sys.Internal.Public.CERT_TRUST_STATUS nativeStatus=nsoftware.Sys.Internal.Public.CertMgrLib.GetTrustStatus(chainContext);
      status.ErrorStatus=nativeStatus.dwErrorStatus;
      status.InfoStatus=nativeStatus.dwInfoStatus;
      return status;
    }
    public static bool TransCipherName(string cipherName,ref uint algorithmId) {
      return nsoftware.Sys.Internal.Public.CertLib.TransCipherName(cipherName,ref algorithmId);
    }
    /// <summary>
    /// The three QoS overloads add an endpoint and then flags. qosHandle and flowId are by ref, so
    /// values the library writes reach the caller; CloseQosHandle takes that handle.
    /// </summary>
    public static void UpdateQos(Socket socket,Socket otherSocket,ref nint qosHandle,short priority,ref int flowId) { nsoftware.Sys.Internal.Public.NSSystem.UpdateQOS(socket, otherSocket, ref qosHandle, priority, ref flowId); }
    public static void UpdateQosToEndpoint(Socket socket,Socket otherSocket,EndPoint endPoint,ref nint qosHandle,short priority,ref int flowId) { nsoftware.Sys.Internal.Public.NSSystem.UpdateQOS(socket, otherSocket, endPoint, ref qosHandle, priority, ref flowId); }
    public static void UpdateQosWithFlags(Socket socket,Socket otherSocket,EndPoint endPoint,ref nint qosHandle,short priority,ref int flowId,int flags) { nsoftware.Sys.Internal.Public.NSSystem.UpdateQOS(socket, otherSocket, endPoint, ref qosHandle, priority, ref flowId, flags); }
    public static bool CloseQosHandle(nint qosHandle) { return nsoftware.Sys.Internal.Public.NSSystem.QOSCloseHandle(qosHandle); }
    public static byte[] SignHash(byte[] hash, nint key, int algorithm) {return nsoftware.Sys.Internal.Public.SystemCrypto.SignHash(hash, key, algorithm);}
  }
}
