// Stand-in for the SBUtils namespace that 001 imports: the buffer and string helpers its callers use.
using System.Text;

namespace SBUtils;

public static partial class __Global
{
    /// <summary>Resizes the array, keeping its first bytes; a null array counts as empty.</summary>
    public static void SetLength(ref byte[] arr, int newLength)
    {
        Array.Resize(ref arr, newLength);
    }

    /// <summary>Disposes the object when it can be disposed and clears the reference.</summary>
    public static void FreeAndNil(ref object obj)
    {
        (obj as IDisposable)?.Dispose();
        obj = null;
    }

    /// <summary>Zeroes the buffer before letting it go, since it may have held key or hash data.</summary>
    public static void ReleaseArray(ref byte[] arr)
    {
        if (arr != null)
            Array.Clear(arr);
        arr = null;
    }

    public static void ReleaseString(ref string s)
    {
        s = null;
    }

    /// <summary>One byte per character (Latin-1), as PDF data such as a CMap program is written.</summary>
    public static byte[] BytesOfString(this string s)
    {
        return s == null ? Array.Empty<byte>() : Encoding.Latin1.GetBytes(s);
    }
}
