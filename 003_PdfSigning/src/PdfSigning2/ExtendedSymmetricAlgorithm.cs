/*
 * Gives SymmetricAlgorithm virtual get and set methods for key size, block size, feedback size, IV
 * and key, so derived engines can override them. It also widens the Mode setter so that more mode
 * values can be stored.
 */
using System.Security.Cryptography;

#nullable disable
namespace PdfSigning2
{
  internal abstract class ExtendedSymmetricAlgorithm : SymmetricAlgorithm
  {
    public virtual int GetKeySize() => this.KeySize;

    public virtual void SetKeySize(int value) => this.KeySize = value;

    public virtual int GetBlockSize() => this.BlockSize;

    public virtual void SetBlockSize(int value) => this.BlockSize = value;

    public virtual int GetFeedbackSize() => this.FeedbackSize;

    public virtual void SetFeedbackSize(int value) => this.FeedbackSize = value;

    public virtual byte[] GetIV() => this.IV;

    public virtual void SetIV(byte[] value) => this.IV = (byte[]) value.Clone();

    public virtual byte[] GetKey() => this.Key;

    public virtual void SetKey(byte[] value) => this.Key = (byte[]) value.Clone();

    public override CipherMode Mode
    {
      get => base.Mode;
      set
      {
        // CBC through CFB, CTS and the values 6 and 7 skip base.Mode and are written only to
        // ModeValue; any other value also goes through base.Mode.
        if (value != CipherMode.CTS && value != (CipherMode) 6 && (value < CipherMode.CBC || value > CipherMode.CFB) && value != (CipherMode) 7)
          base.Mode = value;
        this.ModeValue = value;
      }
    }
  }
}
