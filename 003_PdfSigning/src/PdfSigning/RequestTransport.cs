/*
 * Sends timestamp requests through a shared HTTP requester. SendAsync loads the bytes either as a
 * precomputed hash or as data and then stamps them. Each outgoing request first applies whatever
 * certificate is currently set.
 */
namespace PdfSigning {
using System;

internal class RequestTransport : TimeStampClient
{
  private Certificate2 _connection = null;
  private HttpRequester _requester;

  public RequestTransport(HttpRequester parent) : base()
  {
    _requester = parent;
  }

  public override void Reset()
  {
    base.Reset();
    _connection = null;
  }

  public void ClearConnection()
  {
    _connection = null;
  }

  public void SetConnection(Certificate2 sess)
  {
    _connection = sess;
  }

  public async System.Threading.Tasks.Task SendAsync(byte[] Data, bool isHash)
  {
    if (isHash)
      SetPrecomputedHash(Data);
    else
      SetData(Data);

    // send
    await StampAsync();
  }


  public async override System.Threading.Tasks.Task<byte[]> SendRequestAsync(string url, string addHeader, byte[] DataToPost)
  {
    var heads = new System.Collections.Generic.List<String>();
    heads.Add("Content-Type");
    heads.Add(addHeader);

    // This runs on every request, so a certificate set or cleared since the last call takes
    // effect, and after Reset or ClearConnection this passes null.
    _requester.SetSecurity(_connection);
    return await _requester.SendRequestAsync(url, heads, DataToPost);
  }
}
}
