/*
 * Holds a secure connection's negotiated protocol, plus the cipher, hash and key-exchange
 * algorithm identifiers, each paired with its strength.
 */
namespace nsoftware.Sys.Internal.Public {
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

[EditorBrowsable(EditorBrowsableState.Never)]
internal struct SecPkgContext_ConnectionInfo {
  public UInt32 dwProtocol;
  public UInt16 aiCipher;
  public UInt32 dwCipherStrength;
  public UInt16 aiHash;
  public UInt32 dwHashStrength;
  public UInt16 aiExch;
  public UInt32 dwExchStrength;
}

} // end of namespace
