/*
 * Owns one credentials handle together with the settings it was acquired with. SecureChannel
 * stores those settings through SetParameters and later asks Matches whether the handle can be
 * reused. Dispose frees the handle at most once, and the finalizer frees it if Dispose was never
 * called; Equals compares the two handle words.
 */
using nsoftware.Sys.Internal.Public;

namespace PdfSigning2
{
  internal class SecurityCredentials : System.IDisposable
  {
    private SecHandle credentialsHandle;
    private bool disposed = false;
    private int protocols;
    private bool isClient;
    private bool compressed;
    private bool credentialFlag;
    private int credentialFlags;
    private string streamName;
    private string targetName;
    private nint certificateHandle;

    public SecurityCredentials(SecHandle handle)
    {
      this.credentialsHandle = handle;
    }

    ~SecurityCredentials()
    {
      this.Dispose(false);
    }

    public SecHandle GetHandle()
    {
      return this.credentialsHandle;
    }

    public void Dispose()
    {
      this.Dispose(true);
      System.GC.SuppressFinalize((object) this);
    }

    /// <summary>
    /// Frees the handle once and swallows any failure, nulling it in the finally block; the object
    /// counts as disposed even when it held no handle.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!this.disposed && this.credentialsHandle != null)
      {
        try
        {
          SecurityBase.FreeCredentialsHandle(this.credentialsHandle);
        }
        catch
        {
        }
        finally
        {
          this.credentialsHandle = null;
        }
      }
      this.disposed = true;
    }

    /// <summary>
    /// Two objects are equal only when both hold handles with the same dwLower and dwUpper; an
    /// object without a handle is not even equal to itself.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (obj == null || !(obj is SecurityCredentials))
      {
        return false;
      }
      SecurityCredentials other = (obj as SecurityCredentials);
      if (this.credentialsHandle == null || other.GetHandle() == null)
      {
        return false;
      }
      return this.credentialsHandle.dwLower == other.GetHandle().dwLower && this.credentialsHandle.dwUpper == other.GetHandle().dwUpper;
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public void SetParameters(int protocols, bool isClient, bool compressed, bool flag, int flags, string name, string target, nint certificate)
    {
      this.protocols = protocols;
      this.isClient = isClient;
      this.compressed = compressed;
      this.credentialFlag = flag;
      this.credentialFlags = flags;
      this.streamName = name;
      this.targetName = target;
      this.certificateHandle = certificate;
    }

    /// <summary>
    /// Every scalar must be equal; the strings must match by Equals, with null matching only null,
    /// and the certificate handle must be the same value. Example: identical settings but targets
    /// "a" and null return false, so SecureChannel acquires new credentials.
    /// </summary>
    public bool Matches(int protocols, bool isClient, bool compressed, bool flag, int flags, string name, string target, nint certificate)
    {
      if (this.protocols == protocols && this.isClient == isClient && this.compressed == compressed && this.credentialFlag == flag && this.credentialFlags == flags)
      {
        if (this.streamName == null && name == null || this.streamName != null && this.streamName.Equals(name))
        {
          if (this.targetName == null && target == null || this.targetName != null && this.targetName.Equals(target))
          {
            return this.certificateHandle == certificate;
          }
        }
      }
      return false;
    }
  }
}
