/*
 * Declares two small contracts: one with an async prompt that may complete with a null string plus
 * two code-and-text notifications, and one exposing an integer count.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Security.Cryptography;
using nsoftware.Sys.Internal.Public;
using nsoftware.Sys;

#nullable enable

namespace PdfSigning {
  internal interface IAsyncStringOps {
    Task<string?> ReadStringAsync(string prompt); // AsyncRW
    void NotifyString(int code, string text);
    void NotifyFault(int code, string description);
  } // end IAsyncStringOps

  interface ICounted {
    int GetCount(); 
  } // end ICounted
}
