/*
 * Gathers thin static wrappers over native helper classes for ICMP echo, IP helper queries, SSPI
 * authentication, CryptoAPI and CNG keys, certificate chains, QoS and a millisecond counter, so
 * callers use local types instead of the native ones. Methods taking structs copy each field into
 * the native struct, make the call, then copy the fields back into the caller's ref arguments.
 * Security handles travel as boxed SecHandle objects that are unboxed, passed by ref and boxed
 * again into the caller's variables. Some native exceptions are rethrown as PdfException with
 * fixed codes.
 */
namespace PdfSigning {
	using System;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography;
	using System.Security.Cryptography.X509Certificates;
	using System.Collections;
	using Microsoft.Win32.SafeHandles;
	using nsoftware.Sys.Internal.Public;

	internal static class NetworkInterop
	{
		/// <summary>
		/// CreateIcmpHandle and CloseIcmpHandle go to one native library, and CreateIcmpV4Handle
		/// and CloseIcmpV4Handle go to another. SendEchoViaIcmp calls the first library and
		/// SendEchoViaIphlp the second, so a handle is used and closed through the library that
		/// made it.
		/// </summary>
		public static nint CreateIcmpHandle()
		{
			return CICMPDLL.IcmpCreateFile();
		}

		public static nint CreateIcmpV4Handle()
		{
			return CIPHLPDLL.IcmpCreateFile();
		}

		public static nint CreateIcmpV6Handle()
		{
			return CIPHLPDLL.Icmp6CreateFile();
		}

		public static void CloseIcmpHandle(nint handle)
		{
			CICMPDLL.IcmpCloseHandle(handle);
		}

		public static void CloseIcmpV4Handle(nint handle)
		{
			CIPHLPDLL.IcmpCloseHandle(handle);
		}

		public static nint AllocLocalMemory(int size)
		{
			return NSSystem.AllocHLocal(size);
		}

		/// <summary>
		/// The caller's pointer variable is passed by ref to the native free, so whatever that call
		/// writes back replaces it.
		/// </summary>
		public static void FreeLocalMemory(ref nint memory)
		{
			NSSystem.FreeHLocal(ref memory);
		}

		public static byte[] PtrToBytes(nint pointer, int length)
		{
			return NSSystem.PtrToByteArray(pointer, length);
		}

		public static string GetLastErrorText()
		{
			return NSSystem.FormatLastError();
		}

		public static void ClearLastError()
		{
			NSSystem.ClearLastError();
		}

		public static int GetLastErrorCode()
		{
			return NSSystem.GetLastError();
		}

		/// <summary>
		/// IpOptions and the native ip_option_information have the same five fields but are
		/// distinct types, so the options are copied in field by field before the call and copied
		/// back after it, letting the caller see any value the native send wrote. The int result
		/// and the reply buffer contents come straight from the native call.
		/// </summary>
		public static int SendEchoViaIphlp(nint handle, int destination, byte[] requestData, short requestSize, ref IpOptions options, nint replyBuffer, int replySize, int timeout)
		{
			ip_option_information nativeOptions = new ip_option_information();
			nativeOptions.Ttl = options.Ttl;
			nativeOptions.Tos = options.Tos;
			nativeOptions.Flags = options.Flags;
			nativeOptions.OptionsSize = options.OptionsSize;
			nativeOptions.OptionsData = options.OptionsData;
			int result = CIPHLPDLL.IcmpSendEcho(handle, destination, requestData, requestSize, ref nativeOptions, replyBuffer, replySize, timeout);
			options.Ttl = nativeOptions.Ttl;
			options.Tos = nativeOptions.Tos;
			options.Flags = nativeOptions.Flags;
			options.OptionsSize = nativeOptions.OptionsSize;
			options.OptionsData = nativeOptions.OptionsData;
			return result;
		}

		/// <summary>
		/// Works like SendEchoViaIphlp for IPv6: besides the options, source and destination become
		/// native sockaddr_in6 values. After the call every field, Family included, is copied back,
		/// so both holders match what the native structs hold. The event, APC routine and context
		/// pointers pass through unchanged.
		/// </summary>
		public static int SendEcho6ViaIphlp(nint handle, nint eventHandle, nint apcRoutine, nint apcContext, ref SockAddrIn6Holder source, ref SockAddrIn6Holder destination, byte[] requestData, short requestSize, ref IpOptions options, nint replyBuffer, int replySize, int timeout)
		{
			ip_option_information nativeOptions = new ip_option_information();
			nativeOptions.Ttl = options.Ttl;
			nativeOptions.Tos = options.Tos;
			nativeOptions.Flags = options.Flags;
			nativeOptions.OptionsSize = options.OptionsSize;
			nativeOptions.OptionsData = options.OptionsData;
			sockaddr_in6 nativeSource = new sockaddr_in6(source.Port, source.FlowInfo, source.Address.Bytes, source.ScopeId);
			sockaddr_in6 nativeDestination = new sockaddr_in6(destination.Port, destination.FlowInfo, destination.Address.Bytes, destination.ScopeId);
			int result = CIPHLPDLL.Icmp6SendEcho2(handle, eventHandle, apcRoutine, apcContext, ref nativeSource, ref nativeDestination, requestData, requestSize, ref nativeOptions, replyBuffer, replySize, timeout);
			options.Ttl = nativeOptions.Ttl;
			options.Tos = nativeOptions.Tos;
			options.Flags = nativeOptions.Flags;
			options.OptionsSize = nativeOptions.OptionsSize;
			options.OptionsData = nativeOptions.OptionsData;
			source.Family = nativeSource.Family;
			source.Port = nativeSource.Port;
			source.FlowInfo = nativeSource.FlowInfo;
			source.Address.Bytes = nativeSource.In6Address.Bytes;
			source.ScopeId = nativeSource.ScopeID;
			destination.Family = nativeDestination.Family;
			destination.Port = nativeDestination.Port;
			destination.FlowInfo = nativeDestination.FlowInfo;
			destination.Address.Bytes = nativeDestination.In6Address.Bytes;
			destination.ScopeId = nativeDestination.ScopeID;
			return result;
		}

		/// <summary>
		/// Same copy-in, call, copy-back steps as SendEchoViaIphlp, but the echo goes through the
		/// other ICMP library, so it pairs with a handle from CreateIcmpHandle.
		/// </summary>
		public static int SendEchoViaIcmp(nint handle, int destination, byte[] requestData, short requestSize, ref IpOptions options, nint replyBuffer, int replySize, int timeout)
		{
			ip_option_information nativeOptions = new ip_option_information();
			nativeOptions.Ttl = options.Ttl;
			nativeOptions.Tos = options.Tos;
			nativeOptions.Flags = options.Flags;
			nativeOptions.OptionsSize = options.OptionsSize;
			nativeOptions.OptionsData = options.OptionsData;
			int result = CICMPDLL.IcmpSendEcho(handle, destination, requestData, requestSize, ref nativeOptions, replyBuffer, replySize, timeout);
			options.Ttl = nativeOptions.Ttl;
			options.Tos = nativeOptions.Tos;
			options.Flags = nativeOptions.Flags;
			options.OptionsSize = nativeOptions.OptionsSize;
			options.OptionsData = nativeOptions.OptionsData;
			return result;
		}

		public static long IcmpEchoReplySize()
		{
			return System.Runtime.InteropServices.Marshal.SizeOf(typeof(icmp_echo_reply));
		}

		/// <summary>
		/// Marshals one native reply from pointer, which must address at least IcmpEchoReplySize
		/// bytes, then copies it into IcmpReplyV4. Data and Options.OptionsData stay raw pointers
		/// into native memory, valid only while the buffer they point into is still allocated.
		/// </summary>
		public static IcmpReplyV4 ReadIcmpEchoReply(nint pointer)
		{
			icmp_echo_reply nativeReply = (icmp_echo_reply)System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(icmp_echo_reply));
			IcmpReplyV4 reply = new IcmpReplyV4();
			reply.Address = nativeReply.Address;
			reply.Status = nativeReply.Status;
			reply.RoundTripTime = nativeReply.RoundTripTime;
			reply.DataSize = nativeReply.DataSize;
			reply.Reserved = nativeReply.Reserved;
			reply.Data = nativeReply.Data;
			reply.Options.Ttl = nativeReply.Options.Ttl;
			reply.Options.Tos = nativeReply.Options.Tos;
			reply.Options.Flags = nativeReply.Options.Flags;
			reply.Options.OptionsSize = nativeReply.Options.OptionsSize;
			reply.Options.OptionsData = nativeReply.Options.OptionsData;
			return reply;
		}

		/// <summary>
		/// Marshals a native IPv6 echo reply and copies the address, status, round-trip time and
		/// data pointer into Icmp6Reply.
		/// </summary>
		public static Icmp6Reply ReadIcmp6EchoReply(nint pointer)
		{
			icmp6_echo_reply nativeReply = (icmp6_echo_reply)System.Runtime.InteropServices.Marshal.PtrToStructure(pointer, typeof(icmp6_echo_reply));
			Icmp6Reply reply = new Icmp6Reply();
			reply.Address.Address = nativeReply.Address.Address;
			reply.Address.ScopeId = nativeReply.Address.ScopeID;
			reply.Address.Port = nativeReply.Address.Port;
			reply.Address.FlowInfo = nativeReply.Address.FlowInfo;
			reply.Status = nativeReply.Status;
			reply.RoundTripTime = nativeReply.RoundTripTime;
			reply.Data = nativeReply.Data;
			return reply;
		}

		/// <summary>
		/// Caches the performance-counter frequency divided by 1000: -1 means not yet queried, 0
		/// means unusable, and a positive value is counts per millisecond.
		/// </summary>
		private static long ticksPerMillisecond = -1L;
		public static long GetTickCountMs()
		{
			long count = 0L;
			if (ticksPerMillisecond < 0L)
			{
				// A failed frequency query stores 0, so this and every later call return 0 without
				// querying again.
				if (!NSSystem.QueryPerformanceFrequency(ref ticksPerMillisecond))
				{
					ticksPerMillisecond = 0L;
					return 0L;
				}
				// Integer division: a frequency of 10,000,000 counts per second gives 10,000 per
				// millisecond, and a counter reading of 50,000,000 then yields 5,000 ms. A
				// frequency below 1000 divides to 0 and makes every call return 0.
				ticksPerMillisecond = ticksPerMillisecond / 1000L;
			}
			if ((ticksPerMillisecond > 0L) && NSSystem.QueryPerformanceCounter(ref count))
			{
				return count / ticksPerMillisecond;
			}

			return 0L;
		}

		/// <summary>
		/// Unboxes both handles, lets the native call free them by ref and boxes the updated values
		/// back into the caller's variables. A null or non-SecHandle object makes the unboxing cast
		/// throw before anything is freed.
		/// </summary>
		public static void FreeSecHandles(ref object credentialHandle, ref object contextHandle)
		{
			SecHandle credential = (SecHandle)credentialHandle;
			SecHandle context = (SecHandle)contextHandle;
			SystemNTLM.FreeHandles(ref credential, ref context);
			credentialHandle = credential;
			contextHandle = context;
		}

		/// <summary>
		/// Asks the security context for its package name first and falls back to the credentials
		/// handle when that gives null or an empty string.
		/// </summary>
		public static string GetSecurityPackageName(object contextHandle, object credentialHandle)
		{
			string name = QueryContextAttrNames(contextHandle);
			if (StringUtil.IsNullOrEmpty(name))
			{
				name = QueryCredentialsAttrNames(credentialHandle);
			}
			return name;
		}

		public static string QueryKerberosSpn(object contextHandle, object credentialHandle)
		{
			return SystemNTLM.QueryKerberosSPN((SecHandle)contextHandle);
		}

		public static byte[] QuerySessionKey(object contextHandle)
		{
			return SystemNTLM.QuerySessionKey((SecHandle)contextHandle);
		}

		public static byte[] GetAuthToken(string packageName, string userName, string password, string domain, string targetName, byte[] inputToken, bool firstCall, ref object credentialHandle, ref object contextHandle, object channelHandle, bool useDefaultCredentials, int contextFlags, Utilities.StringBuilderLite log)
		{
			int status = 0;
			return GetAuthTokenWithState(packageName, userName, password, domain, targetName, inputToken, firstCall, ref credentialHandle, ref contextHandle, channelHandle, useDefaultCredentials, contextFlags, log, ref status);
		}

		/// <summary>
		/// Unboxes the three handles and calls the native token routine. It then boxes the
		/// credential and context back into the caller's variables, so a following call sees the
		/// handles this one produced. channelHandle is not a ref parameter, so any change the
		/// native call makes to the channel stays in the local copy. status is written through by
		/// ref.
		/// </summary>
		public static byte[] GetAuthTokenWithState(string packageName, string userName, string password, string domain, string targetName, byte[] inputToken, bool firstCall, ref object credentialHandle, ref object contextHandle, object channelHandle, bool useDefaultCredentials, int contextFlags, Utilities.StringBuilderLite log, ref int status)
		{
			SecHandle credential = (SecHandle)credentialHandle;
			SecHandle context = (SecHandle)contextHandle;
			SecHandle channel = (SecHandle)channelHandle;
			byte[] token = SystemNTLM.GetAuthenticationToken(packageName, userName, password, domain, targetName, inputToken, firstCall, ref credential, ref context, ref channel, useDefaultCredentials, contextFlags, ref status);
			credentialHandle = credential;
			contextHandle = context;
			return token;
		}

		/// <summary>
		/// Both message helpers unbox the context handle and pass the caller's sequence number
		/// through; DecryptNtlmMessage reports its check result through verified.
		/// </summary>
		public static byte[] DecryptNtlmMessage(object contextHandle, byte[] data, int sequenceNumber, ref bool verified)
		{
			return SystemNTLM.DecryptMessage((SecHandle)contextHandle, data, sequenceNumber, ref verified);
		}

		public static byte[] EncryptNtlmMessage(object contextHandle, bool signOnly, byte[] data, int sequenceNumber)
		{
			return SystemNTLM.EncryptMessage((SecHandle)contextHandle, signOnly, data, sequenceNumber);
		}

		public static string QueryContextAttrNames(object contextHandle)
		{
			return SystemNTLM.QueryContextAttrNames((SecHandle)contextHandle);
		}

		public static string QueryCredentialsAttrNames(object credentialHandle)
		{
			return SystemNTLM.QueryCredentialsAttrNames((SecHandle)credentialHandle);
		}

		public static string GetDefaultKerberosDc(string[] realms)
		{
			return Kerberos.GetDefaultDC(realms);
		}

		/// <summary>
		/// Wraps the native network parameters in a NetworkParamsInfo that copies them into plain
		/// fields.
		/// </summary>
		public static NetworkParamsInfo GetNetworkParameters()
		{
			return new NetworkParamsInfo(SystemIPHlpAPI.GetNetworkParams());
		}

		public static void DhcpReleaseRenew(string adapterName, bool release)
		{
			SystemIPHlpAPI.DHCPReleaseRenew(adapterName, release);
		}

		public static void GetAdapterInfoList(IList adapters, bool includeAll)
		{
			SystemIPHlpAPI.GetAdapterInfo(adapters, includeAll);
		}

		/// <summary>
		/// Native failures of type CSystemException become PdfException code 700 with the same
		/// message; any other exception type passes through unchanged.
		/// </summary>
		public static string GetMacAddressText(string address, string localAddress)
		{
			try
			{
				return SystemIPHlpAPI.GetMacAddress(address, localAddress);
			}
			catch (CSystemException ex)
			{
				throw new PdfException(700, ex.Message);
			}
		}

		/// <summary>
		/// protocol is both input and output: it filters the lookup by port, then is replaced by
		/// the protocol the entry reports. A null name or protocol in the entry becomes an empty
		/// string, while aliases come straight from GetAliases.
		/// </summary>
		public static void GetServiceByPortInfo(int port, ref string protocol, ref string aliases, ref string serviceName)
		{
			servent entry = Ws2_32.GetServiceByPort(port, protocol);
			aliases = Ws2_32.GetAliases(entry);
			serviceName = (entry.name == null) ? "" : entry.name;
			protocol = (entry.protocol == null) ? "" : entry.protocol;
		}

		/// <summary>
		/// Uses protocol in and out the same way as GetServiceByPortInfo, but looks up by service
		/// name; the port is taken from the entry as it stands.
		/// </summary>
		public static void GetServiceByNameInfo(string serviceName, ref string protocol, ref string aliases, ref int port)
		{
			servent entry = Ws2_32.GetServiceByName(serviceName, protocol);
			aliases = Ws2_32.GetAliases(entry);
			port = entry.port;
			protocol = (entry.protocol == null) ? "" : entry.protocol;
		}

		/// <summary>
		/// Any exception from the native listing becomes PdfException 310 carrying the original
		/// message. On success each AdapterInfo is wrapped in an AdapterEntry and appended to list
		/// in the order returned, after whatever list already holds.
		/// </summary>
		public static void FillAdapterList(ref Utilities.ByteArrayList list, bool includeAll)
		{
			IList adapters = (IList)new ArrayList();
			try
			{
				GetAdapterInfoList(adapters, includeAll);
			}
			catch (Exception ex)
			{
				throw new PdfException(310, "Adapter information is unavailable. Error: " + ex.Message);
			}
			foreach (AdapterInfo info in (IEnumerable)adapters)
			{
				list.Add(new AdapterEntry(info));
			}
		}

		/// <summary>
		/// Delegates bound once when the class initializes; as plain static fields they can be
		/// reassigned, and every caller reading them then uses the replacement.
		/// </summary>
		public static AcquireContextCallback AcquireContextFn = new AcquireContextCallback(WinSSL.CryptAcquireContext.Invoke);
		public static GetKeyParamCallback GetKeyParamFn = new GetKeyParamCallback(WinSSL.CryptGetKeyParam.Invoke);
		public static GetProvParamCallback GetProvParamFn = new GetProvParamCallback(WinSSL.CryptGetProvParam.Invoke);
		public static ReleaseContextCallback ReleaseContextFn = new ReleaseContextCallback(WinSSL.CryptReleaseContext.Invoke);

		public static bool EnumSystemStores(int flags, nint location, nint argument, StoreEnumCallback callback)
		{
			WinSSL.StoreEnumCallbackDelegate nativeCallback = new WinSSL.StoreEnumCallbackDelegate(callback);
			return WinSSL.CertEnumSystemStore(flags, location, argument, nativeCallback);
		}

		public static void FreeCertificateChain(nint chainContext)
		{
			WinSSL.CertFreeCertificateChain(chainContext);
		}

		public static string FindOidInfoString(uint keyType, byte[] key, int groupId)
		{
			return WinSSL.CryptFindOIDInfoReturnString(keyType, key, groupId);
		}

		public static bool EnumCngKeys(nint provider, ref nint enumState, uint flags, ref string keyName, ref string algorithm, ref int keySpec, ref int keyFlags)
		{
			return CertLib.CngEnumKeys(provider, ref enumState, flags, ref keyName, ref algorithm, ref keySpec, ref keyFlags);
		}

		public static bool CngKeyExists(string keyName, string providerName)
		{
			return CertLib.CngKeyExists(keyName, providerName);
		}

		public static void ImportCngKey(string keyName, byte[] keyData, uint flags, int keySpec, string providerName, string blobType, string password)
		{
			CertLib.CngImportKey(keyName, keyData, flags, keySpec, providerName, blobType, password);
		}

		/// <summary>
		/// Fixes the provider and the PKCS8 blob type and passes an empty password, so only keys
		/// held by that software provider are exported this way.
		/// </summary>
		public static byte[] ExportPkcs8Key(string keyName)
		{
			return ExportCngKey(keyName, "Microsoft Software Key Storage Provider", "PKCS8_PRIVATEKEY", "");
		}

		public static byte[] ExportCngKey(string keyName, string providerName, string blobType, string password)
		{
			return CertLib.CngExportKey(keyName, providerName, blobType, password);
		}

		public static void DeleteCngKey(string keyName, uint flags, string providerName)
		{
			CertLib.CngDeleteKey(keyName, flags, providerName);
		}

		public static nint OpenCngStorageProvider(string providerName)
		{
			return CertLib.CngOpenStorageProvider(providerName);
		}

		public static void CloseCngStorageProvider(nint provider)
		{
			CertLib.CngCloseStorageProvider(provider);
		}

		public static string TranslateAlgorithm(string algorithm)
		{
			return CertLib.TransAlg(algorithm);
		}

		/// <summary>
		/// An NSSystemException from the chain lookup becomes a PdfException wrapping the original;
		/// other exceptions pass through.
		/// </summary>
		public static nint GetChainContext(nint certContext)
		{
			try
			{
				return CertMgrLib.GetChainContext(certContext);
			}
			catch (NSSystemException ex)
			{
				throw new PdfException(ex, ex.Message);
			}
		}

		/// <summary>
		/// Copies only the error and info status words of the chain's trust status into the local
		/// TrustStatus.
		/// </summary>
		public static TrustStatus GetTrustStatusInfo(nint chainContext)
		{
			TrustStatus status = new TrustStatus();
			CERT_TRUST_STATUS nativeStatus = CertMgrLib.GetTrustStatus(chainContext);
			status.ErrorStatus = nativeStatus.dwErrorStatus;
			status.InfoStatus = nativeStatus.dwInfoStatus;
			return status;
		}

		public static bool TryGetCipherName(string cipherName, ref uint algorithmId)
		{
			return CertLib.TransCipherName(cipherName, ref algorithmId);
		}

		public static int[] GetWin32NtVersion()
		{
			return RtlLib.GetWin32NTVersionEx();
		}

		public static bool IsServerOs()
		{
			return RtlLib.IsServerOS();
		}

			/// <summary>
			/// The QoS wrappers differ only in whether an endpoint and flags are passed. qosHandle
			/// and flowId go by ref so the native update can set them for later calls, and
			/// CloseQosHandle releases the handle.
			/// </summary>
			public static void UpdateQos(System.Net.Sockets.Socket socket, System.Net.Sockets.Socket otherSocket, ref nint qosHandle, short priority, ref int flowId)
			{
				NSSystem.UpdateQOS(socket, otherSocket, ref qosHandle, priority, ref flowId);
			}

			public static void UpdateQosWithEndpoint(System.Net.Sockets.Socket socket, System.Net.Sockets.Socket otherSocket, System.Net.EndPoint endPoint, ref nint qosHandle, short priority, ref int flowId)
			{
				NSSystem.UpdateQOS(socket, otherSocket, endPoint, ref qosHandle, priority, ref flowId);
			}

			public static void UpdateQosWithEndpointFlags(System.Net.Sockets.Socket socket, System.Net.Sockets.Socket otherSocket, System.Net.EndPoint endPoint, ref nint qosHandle, short priority, ref int flowId, int flags)
			{
				NSSystem.UpdateQOS(socket, otherSocket, endPoint, ref qosHandle, priority, ref flowId, flags);
			}

			public static bool CloseQosHandle(nint qosHandle)
			{
				return NSSystem.QOSCloseHandle(qosHandle);
			}

		public static byte[] SignHash(byte[] hash, nint keyHandle, int algorithm)
		{
			return SystemCrypto.SignHash(hash, keyHandle, algorithm);
		}

		private const int AdapterInfoErrorCode = 310;
		public struct TrustStatus
			{
				public int ErrorStatus;
				public int InfoStatus;
			}
		public delegate bool StoreEnumCallback(nint pvSystemStore, uint dwFlags, nint pStoreInfo, nint pvReserved, nint pArg);

		public const int FlagOne = 1;
		public const int FlagTwo = 2;
		public const uint DefaultPayloadSize = 32;
		public const uint KibibyteSize = 1024;
		public const uint HighBitMask = 2147483648;

		public delegate bool AcquireContextCallback(ref nint phProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

		/// <summary>
		/// Local copy of the native IPv4 echo reply filled by ReadIcmpEchoReply; Data is a pointer,
		/// not a byte array.
		/// </summary>
		public struct IcmpReplyV4
			{
				public int Address;
				public int Status;
				public int RoundTripTime;
				public short DataSize;
				public short Reserved;
				public nint Data;
				public IpOptions Options;
			}
		/// <summary>
		/// Mirrors the native option block field for field so the send wrappers can copy it in and
		/// out; OptionsData is a raw pointer.
		/// </summary>
		public struct IpOptions
			{
				public byte Ttl;
				public byte Tos;
				public byte Flags;
				public byte OptionsSize;
				public nint OptionsData;
			}
		public struct Icmp6Reply
			{
				public Ip6Endpoint Address;
				public uint Status;
				public uint RoundTripTime;
				public nint Data;
			}
		public struct Ipv6AddressBytes
			{
				public byte[] Bytes;
			}

		public const uint Flag128 = 128;
		/// <summary>
		/// Each member is a distinct single bit, so values can be combined or tested with bitwise
		/// operations.
		/// </summary>
		public enum NodeType
		{
			BROADCAST_NODETYPE = 1,
			PEER_TO_PEER_NODETYPE = 2,
			MIXED_NODETYPE = 4,
			HYBRID_NODETYPE = 8
		}
		/// <summary>
		/// The constructor fixes Family at 23 and wraps the address bytes; SendEcho6ViaIphlp later
		/// overwrites Family and the other fields with what the native struct holds.
		/// </summary>
		public struct SockAddrIn6Holder
			{
				public short Family;
				public ushort Port;
				public uint FlowInfo;
				public Ipv6AddressBytes Address;
				public uint ScopeId;

				public SockAddrIn6Holder(ushort port, uint flowInfo, byte[] address, uint scopeId)
				{
					Family = 23;
					Port = port;
					FlowInfo = flowInfo;
					Address = new Ipv6AddressBytes();
					Address.Bytes = address;
					ScopeId = scopeId;
				}
			}

		public const uint SmallMagic = 45;
		public const uint TopNibbleMask = 4026531840;
		public const uint Flag8 = 8;
		public const uint Flag16 = 16;
		public const uint Flag32 = 32;
		public const uint Flag64 = 64;
		public const int SingleFlag = 1;
		public const int Value65536 = 65536;
		public const int Value65537 = 65537;
		/// <summary>
		/// Filled by ReadIcmp6EchoReply from the native reply's address. Its field types differ
		/// from SockAddrIn6Holder's: for example, Port is a signed short here and unsigned there.
		/// </summary>
		public struct Ip6Endpoint
			{
				public short Port;
				public int FlowInfo;
				public byte[] Address;
				public long ScopeId;
			}

		public delegate bool ReleaseContextCallback(nint phProv, uint dwFlags);
		public delegate bool GetKeyParamCallback(nint hProv, uint dwParam, byte[] pbData, ref int dwDataLen, uint dwFlags);

		public delegate bool GetProvParamCallback(nint hProv, uint dwParam, byte[] pbData, ref int dwDataLen, uint dwFlags);

		public const int ErrorCodeA = 32769;
		public const int ErrorCodeB = 32770;
		public const int ErrorCodeC = 32771;
		public const int ErrorCodeD = 32772;
		public const int ErrorCodeE = 32772;
		public const int ErrorCodeF = 32773;
	}
}
