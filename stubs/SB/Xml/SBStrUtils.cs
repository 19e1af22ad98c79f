// Stand-in for the SBStrUtils namespace that 001 imports: the string helper the XML signer calls.
using System.Text;

namespace SBStrUtils;

public static partial class __Global
{
    /// <summary>The UTF-8 bytes of the string; null gives an empty array.</summary>
    public static byte[] StrToUTF8(string s)
    {
        return s == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(s);
    }
}
