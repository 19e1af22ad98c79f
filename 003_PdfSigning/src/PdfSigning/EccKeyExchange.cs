/*
 * Performs elliptic-curve key agreement for the handshake. The peer's curve and public value are
 * kept in one parameter set, the local key is either generated on that same curve or supplied
 * through SetPrivateKey, and the shared secret comes from CryptoEngine.EcdhAgree over both keys.
 * SetCurveIdentifier or SetKeyParameters must create the peer set before SetCurve, SetPeerValue or
 * GetEccCurveId run. The two static maps translate between internal curve numbers and TLS
 * named-group codes.
 */
namespace PdfSigning
{
internal class EccKeyExchange : ClientCertificateSet
{
	//parameters
	private EccCurveParams _localKey;
	private EccCurveParams _peerKey;

	public override byte[] GetPublicValue()
	{
		if (_localKey.IsRawKey())
		{
			return _localKey.RawKey;
		}
		return _localKey.EncodePublicKey(false);
	}

	public override byte[] GetEncodedPublicValue()
	{
		return GetPublicValue();
	}

	public override void ReceiveHandshake(BigNumber value)
	{
	} // do nothing

	public override void SendHandshake(BigNumber value)
	{
	} // do nothing

	public override void Reset()
	{
	} // do nothing

	public override void SetCurve(int curve)
	{
		// The argument is ignored; the new local key is generated on the curve already stored for
		// the peer.
		LoadCurveKey();
	}

	public override byte[] GetSharedSecret()
	{
		return CryptoEngine.EcdhAgree(_localKey, _peerKey);
	}

	public override byte[] GetSharedSecretBytes()
	{
		return GetSharedSecret();
	}

	public void LoadCurveKey()
	{
		_localKey = CryptoEngine.GenerateEccParams(_peerKey.CurveId);
	}

	public void SetPrivateKey(EccCurveParams key)
	{
		_localKey = key;
	}

	public override void SetPeerValue(byte[] value)
	{
		if (_peerKey.IsRawKey())
		{
			_peerKey.RawKey = value;
			// KeyBits is the raw value's length in bits, so a 32-byte value gives 256.
			KeyBits = value.Length * 8;
		}
		else
		{
			_peerKey.SetPublicKey(value);
			KeyBits = (_peerKey.PublicKeyData == null) ? 0 : _peerKey.PublicKeyData.Length * 8;
		}
	}

	public void SetKeyParameters(EccCurveParams parameters)
	{
		if (_peerKey == null)
		{
			_peerKey = new EccCurveParams();
		}
		_peerKey.CopyParameters(parameters, false);
		KeyBits = _peerKey.GetKeySize();
	}

	public void SetCurveIdentifier(int curve)
	{
		if (_peerKey == null)
		{
			_peerKey = new EccCurveParams();
		}
		_peerKey.CurveId = curve;
	}

	public void SetNamedCurve(int tlsCurveId, bool remember)
	{
		int curve = FromEccCurveId(tlsCurveId);
		SetCurveIdentifier(curve);
		if (remember)
		{
			TlsCurveId = tlsCurveId;
		}
	}

	public int GetEccCurveId()
	{
		return ToEccCurveId(_peerKey.CurveId);
	}

	/// <summary>
	/// Internal numbers 3 and 5 both map to 29, and 4 and 6 both map to 30, while FromEccCurveId
	/// returns only 5 and 6 for those codes, so a round trip starting from 3 or 4 comes back as 5
	/// or 6.
	/// </summary>
	public static int ToEccCurveId(int curve)
	{
		switch (curve)
		{
			case 0:
				return 23;
			case 1:
				return 24;
			case 2:
				return 25;
			case 3:
			case 5:
				return 29;
			case 4:
			case 6:
				return 30;
			default:
				throw new PdfException("Unknown ECC curve algorithm.");
		}
	}

	public static int FromEccCurveId(int tlsCurveId)
	{
		switch (tlsCurveId)
		{
			case 23:
				return 0;
			case 24:
				return 1;
			case 25:
				return 2;
			case 29:
				return 5;
			case 30:
				return 6;
			default:
				break;
		}
		throw new PdfException("Unknown TLS ECC curve id.");
	}
}

}
