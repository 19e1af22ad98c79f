/*
 * Sends HTTP GET or POST requests through an HttpConnection and returns the response body as
 * bytes. Initialize must run first: it stores the listener that receives errors, log lines and SSL
 * notices, and it creates the connection the other methods use. ConfigureRequest or ResetAsync set
 * the timeout, retry count, retry delay and proxy objects that SendRequestAsync applies before
 * each request. InterruptAsync disposes the connection and raises a stop flag that the retry loop
 * checks before each attempt; ClearInterrupt or ResetAsync lower that flag again. Connection
 * events come back through the handler methods at the end, which either ignore them or forward
 * them to the listener.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.IO.Compression;
using System.Threading.Tasks;


namespace PdfSigning
{
    /// <summary>
    /// HTTP
    /// </summary>
    internal class HttpRequester : DocumentBase,IFormFillEvents,ISslEvents
    {
        /// <summary>
        /// Receives error reports, log lines and SSL callbacks; every use checks it for null, so a
        /// null listener silences all of them.
        /// </summary>
        private IFormFieldOps listener;
        private HttpConnection client;
        /// <summary>
        /// When true, SendRequestAsync reports and throws before it starts the connection.
        /// </summary>
        private bool offline = false;

        /// <summary>
        /// Set by InterruptAsync and checked before each attempt in SendRequestAsync.
        /// </summary>
        private bool stopFlag = false;

        private FirewallSettings firewall;
        private ProxyCredential credential;
        /// <summary>
        /// Passed to the connection's SetFlowLimit on every request; ResetAsync sets it to 60.
        /// </summary>
        private int timeout;
        /// <summary>
        /// Counts extra attempts after the first, so a value of 2 allows three attempts in total.
        /// </summary>
        private int retries;
        /// <summary>
        /// Seconds to wait between attempts; DelayAsync receives this value multiplied by 1000.
        /// </summary>
        private int retryDelay;

        public void Initialize(IFormFieldOps a)
        {
          listener = a;
          // The same instance is given for both arguments, since this class implements both event
          // interfaces whose handlers appear below.
          client = new HttpConnection(this, this);
        }

        public bool IsOffline()
        {
          return offline;
        }

        public void SetOffline(bool a)
        {
          offline = a;
        }

        /// <summary>
        /// The arguments go, in order, to timeout, retries, retryDelay, firewall and credential.
        /// </summary>
        public void ConfigureRequest(int a, int b, int c, FirewallSettings d, ProxyCredential e)
        {
          timeout = a;
          retries = b;
          retryDelay = c;
          firewall = d;
          credential = e;
        }

        public void SetSecurity(Certificate2 a)
        {
          client.SetSslCertificate(a);
        }

        public async Task ResetAsync()
        {
          // Restarts the connection first, then restores the defaults: online, no proxy objects,
          // timeout 60, one retry, no delay and the stop flag cleared.
          await client.StartAsync();
          offline = false;
          firewall = null;
          credential = null;
          timeout = 60;
          retries = 1;
          retryDelay = 0;
          stopFlag = false;
        }

        public void ClearInterrupt()
        {
          stopFlag = false;
          // Also clears the connection's stored error by passing null.
          client.SetError(null);
        }

        public async Task InterruptAsync()
        {
          // Once the flag is raised, the retry loop in SendRequestAsync throws code 301 at its
          // next check.
          await client.DisposeAsync();
          stopFlag = true;
        }

        /// <summary>
        /// Null data means GET, and a non-null array means POST with that body. On success it
        /// returns the connection's body bytes. On failure it reports the last error to the
        /// listener and throws code 802, while an interrupt with code 301 is rethrown unchanged.
        /// </summary>
        public async Task<byte[]> SendRequestAsync(string url, List<string> headers, byte[] data)
        {
            if (offline)
            {
                // Offline mode reports code 830 to the listener but throws code 802.
                var st1 = "Cannot send HTTP request to " + url + " in offline mode.";
                ReportError(830, st1);
                throw new PdfException(802, st1);
            }
            await client.StartAsync();
            bool isPost = (data != null);
            if (headers != null)
            {
                TextBuilder sb = new TextBuilder();
        for (var s = 0; s < headers.Count; s += 2)
        {
                    sb.Append(headers[s]);
                    sb.Append(": ");
                    sb.Append(headers[s+1]);
                    sb.Append("\r\n");
        }
                client.SetPath2(sb.GetText());
          Log(2, (isPost ? "Posting to " : "Downloading from ")
                + url + " with HTTP headers: \n"
                + (sb));
            }
            else
          Log(2, (isPost ? "Posting to " : "Downloading from ") + url);

            // The credential is applied before ApplyFirewall, so when both are set the firewall
            // settings reach SetProxySettings last.
            if (credential != null)
          client.SetProxySettings(credential);

            ApplyFirewall();
          client.SetFlowLimit(timeout);
          client.SetRetryCount2(1);
            if (isPost)
          client.SetRequestBody(data);
            int err = 0;
            string errm = "";
            // Runs at most retries + 1 times, which is two attempts with the reset default of 1.
            // Each failure overwrites err and errm, so only the last failure is reported.
            for (int nTries = 0; nTries < retries + 1; nTries++)
            {
                if (0 < nTries)
                {
          Log(2, "Retrying");
                    if (0 < retryDelay)
                        await DelayAsync(retryDelay * 1000);
                }

                // Checked before every attempt, including the first, so an interrupt raised during
                // a retry delay stops the next attempt.
                if (stopFlag)
                    throw new PdfException(301, "Interrupted.");

                try
                {
                    if (isPost)
                        await client.PostAsync(url);
                    else
                        await client.GetAsync(url);
                    // A success clears any earlier failure, so the check after the loop passes.
                    err = 0;
                    errm = "";
                    break;
                }
                catch (PdfException e)
                {
                    // Code 301 is rethrown at once, so an interrupt is never retried.
                    if (PdfException.GetCode(e) == 301)
                        throw e;
                    err = PdfException.GetCode(e);
                    errm = PdfException.GetMessage(e);
                }
            }
            // A failure counts when either the code is nonzero or the message is non-empty.
            if (err != 0 || errm.Length > 0)
            {
                var trouble = "Failed to download from \"" + url + "\". Error code: " + (err) + ". Error message: " + (errm);
                // The listener gets the raw code and message, while the thrown exception carries
                // code 802 and a message naming the URL.
                ReportError(err, errm);
                throw new PdfException(802, trouble);
            }
            return client.GetBodyBytes();
        }

        /// <summary>
        /// Waits until a fresh Asn1Time reaches the start time plus a milliseconds, for example
        /// 3000 ms when retryDelay is 3. Each pass calls the connection's DisconnectAsync2,
        /// discards any exception it throws, and then reads the time again.
        /// </summary>
        private async Task DelayAsync(long a)
        {
            var b = Asn1Time.Create();
            var c = Asn1Time.Create();
            c.AddMilliseconds(a);
            while (b.CompareWith(c) < 0)
            {
                try
                {
                    await client.DisconnectAsync2();
                }
                catch (Exception exc)
                {
                }
                b = Asn1Time.Create();
            }
        }

        private void ApplyFirewall()
        {
            if (firewall != null)
            {
          client.SetProxySettings(firewall);
            }
        }

        private void ReportError(int a, string b)
        {
          if (listener != null)
                listener.SetNumber(a, b);
        }

        /// <summary>
        /// Passes the message to the listener with level a and the category string HTTP.
        /// </summary>
        private void Log(int a, string b)
        {
          if (listener != null)
          {
                listener.SetNumeric(a, b, "HTTP");
          }
        }

        /// <summary>
        /// Empty handler; of the event methods down to SetRawField, only SetChoice and SetFlags
        /// act.
        /// </summary>
        public void SetTextField(int a, string b)
        {
        }

        public void SetNamedField(string a, int b, string c)
        {
        }

        public void SetCheckValue(int a, string b)
        {
        }

        public void SetIndex(int a)
        {
        }

        /// <summary>
        /// Forwards the code and puts "HTTP error: " in front of the message.
        /// </summary>
        public void SetChoice(int a, string b)
        {
            if (listener != null)
                listener.SetNumber(a, "HTTP error: " + b);
        }

        public void SetSignatureText(string a, string b)
        {
        }

        public void SetOptionText(int a, string b, string c)
        {
        }

        /// <summary>
        /// Only the first argument is used, and it is logged as the redirect target.
        /// </summary>
        public void SetFlags(string a, bool[] b)
        {
          Log(2, "Redirecting to " + a);
        }

        public void SetFieldValues(string a, string b, string c, string d, string e, bool o)
        {
        }

        public void SetFieldIndex(string a, int b, string c)
        {
        }

        public void SetTabOrder(int a)
        {
        }

        public void SetRawField(int a, long b, int c, byte[]
                arg3)
        {
        }

        public void FireSSLStatus(string message)
        {
          if (listener != null)
                listener.SetFieldName(message);
        }

        /// <summary>
        /// The accept array is passed by reference, so any element the listener sets is visible to
        /// the caller of this handler.
        /// </summary>
        public void FireSSLServerAuthentication(byte[] certEncoded, string certSubject, string certIssuer, string status, bool[]
                accept)
        {
          if (listener != null)
                listener.SetBytesField(certEncoded, certSubject, certIssuer, status, accept);
        }
    }
}
