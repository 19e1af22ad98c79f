/*
 * Sends a session's outgoing data, status notices and close events to an IBufferOps sink when one
 * is supplied, and handles three configuration keys itself before passing others to the base
 * session. Bandwidth throttling state is handed to SessionHelper on shutdown and on release, but
 * only when an upload or download limit is set. A second class owns a security credential handle.
 * Dispose or the finalizer frees that handle at most once, equality compares its two words, and a
 * stored option set lets a caller test whether the handle matches a new request.
 */
using nsoftware.Sys.Internal.Public;
using System;
using System.Threading.Tasks;

namespace PdfSigning
{
internal class SecureConnection : SessionBase
{
	private IBufferOps _bufferOps;

	/// <summary>
	/// A first argument that is not an IBufferOps leaves _bufferOps null, and the send, status and
	/// close overrides then do nothing.
	/// </summary>
	internal SecureConnection(object a, object b) : base (b)
	{
		if (a is IBufferOps) 
		{ 
			_bufferOps = (IBufferOps)a;
		}
	}

	protected override string GetLabel()
	{
		return "internal-socket";
	}

	protected override async Task ShutdownAsync()
	{
		await base.ShutdownAsync();
		// The helper runs only when at least one of uploadLimit or downloadLimit is nonzero; otherwise there is
		// nothing to release.
		if ((uploadLimit != 0) || (downloadLimit != 0))
		{
			SessionHelper.ThrottleTransfer(null, bandwidthState, ref uploadCounter, uploadLimit, ref downloadCounter, downloadLimit);
		}
	}

	protected override void ReleaseSession()
	{
		if ((uploadLimit != 0) || (downloadLimit != 0))
		{
			// bandwidthState goes in the first slot here, the reverse of the call in
			// ShutdownAsync, and this runs before the base release.
			SessionHelper.ThrottleTransfer(bandwidthState, null, ref uploadCounter, uploadLimit, ref downloadCounter, downloadLimit);
		}
		base.ReleaseSession();
	}

	/// <summary>
	/// A bare key returns the current value as "True" or "False", while a key with a value is
	/// parsed as a bool and set. DataToSend has no getter, so a bare DataToSend key falls through
	/// to the base class. For example, "0A0B" hex-decodes to two bytes, which are passed to _Vee.
	/// </summary>
	protected internal override async Task<string> ProcessRequestAsync(ConfigLine request)
	{
		if (request.HasName("UseConnection"))
		{
			if (request.IsBareKey())
			{
				bool flag = GetUseConnection();
				return flag.ToString();
			}
			SetUseConnection(request.GetBoolValue());
		}
		else
		{
			if (request.HasName("AcceptData"))
			{
				if (request.IsBareKey())
				{
					bool accepting = GetAcceptData();
					return accepting.ToString();
				}
				await SetAcceptDataAsync(request.GetBoolValue());
			}
			else
			{
				if (request.HasName("DataToSend") && !request.IsBareKey())
				{
					byte[] data = StringUtil.HexDecode(request.GetValue());
					await _Vee(data);
					return string.Empty;
				}
				return await base.ProcessRequestAsync(request);
			}
		}
		// This is reached after setting UseConnection or AcceptData.
		return string.Empty;
	}

	public override async Task SendDataAsync(byte[] data, string context, int mode)
	{
		// Data is forwarded only while redirectTarget is null; NotifyClosed uses the same condition.
		if ((_bufferOps is IBufferOps) && (redirectTarget == null))
		{
			_bufferOps.AppendBuffer(data, context, mode);
		}
	}

	public override void NotifyStatus(int code, string text)
	{
		// Status notices are forwarded whatever redirectTarget holds, unlike sends and close.
		if (_bufferOps is IBufferOps)
		{
			_bufferOps.AppendSegment(code, text);
		}
	}

	public override void NotifyClosed()
	{
		if ((_bufferOps is IBufferOps) && (redirectTarget == null))
		{
			_bufferOps.ClearBuffer();
		}
	}
}

internal class CredentialHandle : IDisposable
{
	private nsoftware.Sys.Internal.Public.SecHandle _handle;

	private bool _disposed;

	/// <summary>
	/// The option fields are written by SetOptions and read only by MatchesOptions.
	/// </summary>
	private int _optionMode;

	private bool _optionFlag1;

	private bool _optionFlag2;

	private bool _optionFlag3;

	private int _optionValue;

	private string _optionText1;

	private string _optionText2;

	private IntPtr _optionPointer;

	public CredentialHandle(SecHandle a)
	{
		_handle = a;
	}

	~CredentialHandle()
	{
		Dispose(false);
	}

	public SecHandle GetHandle()
	{
		return _handle;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	/// <summary>
	/// Errors from freeing are swallowed and the handle is nulled either way, so repeat calls do
	/// nothing.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!_disposed && _handle != null)
		{
			try
			{
				nsoftware.Sys.Internal.Public.SecurityBase.FreeCredentialsHandle(_handle);
			}
			catch
			{
			}
			finally
			{
				_handle = null;
			}
		}
		_disposed = true;
	}

	/// <summary>
	/// Both sides need a live handle, so a disposed instance equals nothing, not even itself.
	/// </summary>
	public override bool Equals(object a)
	{
		if ((a == null) || !(a is CredentialHandle))
		{
			return false;
		}
		CredentialHandle other = a as CredentialHandle;
		if ((_handle == null) || (other.GetHandle() == null))
		{
			return false;
		}
		if (_handle.dwLower == other.GetHandle().dwLower)
		{
			return _handle.dwUpper == other.GetHandle().dwUpper;
		}
		return false;
	}

	public override int GetHashCode()
	{
		return base.GetHashCode();
	}

	public void SetOptions(int a, bool b, bool c, bool d, int e, string o, string p, IntPtr f)
	{
		_optionMode = a;
		_optionFlag1 = b;
		_optionFlag2 = c;
		_optionFlag3 = d;
		_optionValue = e;
		_optionText1 = o;
		_optionText2 = p;
		_optionPointer = f;
	}

	public bool MatchesOptions(int a, bool b, bool c, bool d, int e, string o, string p, IntPtr f)
	{
		// Strings compare by value with null matching only null, and the pointer compares by
		// address.
		if ((_optionMode == a) && (_optionFlag1 == b) && (_optionFlag2 == c) && (_optionFlag3 == d) && (_optionValue == e) && (((_optionText1 == null) && (o == null)) || ((_optionText1 != null) && _optionText1.Equals(o))) && (((_optionText2 == null) && (p == null)) || ((_optionText2 != null) && _optionText2.Equals(p))) && (_optionPointer == f))
		{
			return true;
		}
		return false;
	}
}
}
