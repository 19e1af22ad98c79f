/*
 * Holds a version number and a byte block, serialized as the version, then the data length, then
 * the data. Encode writes this layout and the TlsBuffer constructor reads it back, so the two must
 * change together.
 */
using System;
using App.Core;

namespace PdfSigning
{
internal class VersionedBlock
{

  public const int Code0 = 0;
  public const int Code1 = 1;
  public const int Code2 = 2;
  public const int Code3 = 3;
  public const int Code4 = 4;
  public const int Code5 = 5;
  public const int Code6 = 6;
  public const int Code7 = 7;
  public const int Code8 = 8;
  public const int Code9 = 9;
  public const int Code10 = 10;  
  
  
  public int Version;
  public byte[] Data = ProtocolConstants.EmptyBytes;

  internal VersionedBlock( TlsBuffer asn1 )
  {
    Version = asn1.ReadInt();
    int len = asn1.ReadInt();
    Data = asn1.ReadBytes( len );
  }

  public VersionedBlock()
  {
    Version = 0;
  }
  
  /// <summary>
  /// Data is stored as given. A null Data encodes as length 0 with no bytes following.
  /// </summary>
  public VersionedBlock( int mask, byte[] data )
  {
    Version = mask;
    Data = data;
  }

  public byte[] Encode()
  {
    ByteWriter asn1 = new ByteWriter();
    
    asn1.WriteInt( Version );
    int len = (Data == null) ? 0 : Data.Length;
    asn1.WriteInt( len );
    if ( len > 0 )
      asn1.WriteBytes( Data );
    return asn1.ToArray();
  }
  
  
}

}
