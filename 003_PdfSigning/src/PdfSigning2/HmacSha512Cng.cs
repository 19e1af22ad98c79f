using System.Security.Cryptography;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif

namespace PdfSigning2 {
  internal class HmacSha512Cng : CngKeyedHashBase {
    public HmacSha512Cng() : this(null) {}
    public HmacSha512Cng(byte[] key) : base("SHA512", key) {}
  }
}
