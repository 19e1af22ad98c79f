using System.Security.Cryptography;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif

namespace PdfSigning2 {
  internal class HmacSha256Cng : CngKeyedHashBase {
    public HmacSha256Cng() : this(null) {}
    public HmacSha256Cng(byte[] key) : base("SHA256", key) {}
  }
}
