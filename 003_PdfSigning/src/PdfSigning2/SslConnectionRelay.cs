/*
 * Routes a connection's data, errors and close to an ISignatureWriter, when one was given, and
 * throttles transfer on connect and disconnect whenever either limit is non-zero. ProcessOption
 * handles three settings itself and passes every other key on to the base class.
 */
using nsoftware.Sys.Internal.Public;

namespace PdfSigning2
{
  internal class SslConnectionRelay : SslConnectionBase
  {
    private ISignatureWriter signatureWriter = null;

    /// <summary>
    /// A writer that is not an ISignatureWriter is ignored, and all forwarding below then does
    /// nothing.
    /// </summary>
    internal SslConnectionRelay(object writer, object owner)
      : base(owner)
    {
      if (writer is ISignatureWriter)
      {
        this.signatureWriter = (ISignatureWriter) writer;
      }
    }

    protected override string GetLabel()
    {
      return "";
    }

    protected override void OnDisconnect()
    {
      base.OnDisconnect();
      // Runs after the base disconnect, passing null as the first buffer; OnConnect throttles
      // before its base call, with null as the second buffer.
      if (this.uploadLimit != 0 || this.downloadLimit != 0)
      {
        NativeInterop2.ThrottleTransfer((byte[]) null, this.bandwidthState, ref this.uploadCounter, this.uploadLimit, ref this.downloadCounter, this.downloadLimit);
      }
    }

    protected override void OnConnect()
    {
      if (this.uploadLimit != 0 || this.downloadLimit != 0)
      {
        NativeInterop2.ThrottleTransfer(this.bandwidthState, (byte[]) null, ref this.uploadCounter, this.uploadLimit, ref this.downloadCounter, this.downloadLimit);
      }
      base.OnConnect();
    }

    /// <summary>
    /// For each key a query returns the current value as text and a set returns "". DataToSend is
    /// set-only, so a query for it goes to the base class.
    /// </summary>
    protected internal override string ProcessOption(SettingsReader request)
    {
      if (request.IsKey("UseConnection"))
      {
        if (!request.IsQuery())
        {
          this.SetUseConnection(request.GetBoolValue());
          return "";
        }
        return this.GetUseConnection().ToString() ?? "";
      }
      if (request.IsKey("AcceptData"))
      {
        if (!request.IsQuery())
        {
          this.SetAcceptData(request.GetBoolValue());
          return "";
        }
        return this.GetAcceptData().ToString() ?? "";
      }
      if (request.IsKey("DataToSend") && !request.IsQuery())
      {
        byte[] data = StringHelper.ToByteArray(request.GetStringValue());
        this.SendData(data);
        return "";
      }
      return base.ProcessOption(request);
    }

    public override void ForwardData(byte[] data, string text, int length)
    {
      // Data and the close are forwarded only while redirectTarget is null, whereas errors are
      // always passed on.
      if (this.signatureWriter != null && this.redirectTarget == null)
      {
        this.signatureWriter.WriteSignatureData(data, text, length);
      }
    }

    public override void OnError(int code, string description)
    {
      if (this.signatureWriter != null)
      {
        this.signatureWriter.WriteSignatureField(code, description);
      }
    }

    public override void OnClosed()
    {
      if (this.signatureWriter != null && this.redirectTarget == null)
      {
        this.signatureWriter.FinishSignature();
      }
    }
  }
}
