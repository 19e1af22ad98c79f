using System.Security.Cryptography;
#if NEEDS_SYSTEM_WEB
using System.Web;
#endif

namespace PdfSigning2 {
  internal class HmacSha384Cng : CngKeyedHashBase {
    public HmacSha384Cng() : this(null) {}
    public HmacSha384Cng(byte[] key) : base("SHA384", key) {}
  }
}
