/*
 * Runs an elliptic-curve key exchange in which a peer key object holds the curve id and the peer's
 * public value, and a local key is generated on that same curve. The curve must be set first,
 * through SetCurve, SetCurveId or ImportKeyMaterial. Next a local key is created or set, and then
 * the peer's public value is supplied before CryptoProvider derives the shared secret. Static
 * helpers translate between internal curve ids and external named-curve numbers.
 */
namespace PdfSigning2
{
	internal class EccKeyState : KeyExchangeBase
	{
		private CurveNames _localKey = null;

		private CurveNames _peerKey = null;

		public override byte[] GetEncodedPoint()
		{
			if (this._localKey.IsRawKey())
			{
				return this._localKey.RawPublicKey;
			}
			return this._localKey.EncodePublicPoint(false);
		}

		public override byte[] GetClientPublicValue()
		{
			return this.GetEncodedPoint();
		}

		public override void ProcessClientCertificate(BigNumber certificate)
		{

		}

		public override void ProcessServerCertificate(BigNumber certificate)
		{

		}

		public override void SkipKeyExchange()
		{

		}

		public override void OnCurveSelected(int curveId)
		{
			this.CreateActiveKey();
		}

		public override byte[] GenerateSharedSecret()
		{
			return CryptoProvider.ExchangeEcKeys(this._localKey, this._peerKey);
		}

		public override byte[] ComputePremasterSecret()
		{
			return this.GenerateSharedSecret();
		}

		public void CreateActiveKey()
		{
			// The local key takes its curve from the peer key, so _peerKey must already exist.
			this._localKey = CryptoProvider.GenerateEcParameters(this._peerKey.CurveId);
		}

		public void SetActiveKey(CurveNames key)
		{
			this._localKey = key;
		}

		public override void SetPeerPublicValue(byte[] value)
		{
			if (this._peerKey.IsRawKey())
			{
				this._peerKey.RawPublicKey = value;
				// A 32-byte raw value gives 256 bits.
				this.KeyBits = value.Length * 8;
				return;
			}
			this._peerKey.DecodePublicPoint(value);
			// Decoded points take their bit size from the X coordinate length, or 0 when decoding
			// left no X.
			this.KeyBits = ((this._peerKey.PointX == null) ? 0 : (this._peerKey.PointX.Length * 8));
		}

		public void ImportKeyMaterial(CurveNames key)
		{
			if (this._peerKey == null)
			{
				this._peerKey = new CurveNames();
			}
			this._peerKey.CopyFrom(key, false);
			this.KeyBits = this._peerKey.GetKeySize();
		}

		public void SetCurveId(int curveId)
		{
			if (this._peerKey == null)
			{
				this._peerKey = new CurveNames();
			}
			this._peerKey.CurveId = curveId;
		}

		public void SetCurve(int namedCurve, bool remember)
		{
			// Unknown numbers throw here before the peer key is touched, and NamedGroup changes
			// only when remember is true.
			int curveId = PdfSigning2.EccKeyState.MapAlgorithmToCurveId(namedCurve);
			this.SetCurveId(curveId);
			if (remember)
			{
				this.NamedGroup = namedCurve;
			}
		}

		public int GetCurveAlgorithmId()
		{
			return PdfSigning2.EccKeyState.MapNamedCurveToAlgorithm(this._peerKey.CurveId);
		}

		public static int MapNamedCurveToAlgorithm(int curveId)
		{
			if (curveId == 0)
			{
				return 23;
			}
			if (curveId == 1)
			{
				return 24;
			}
			if (curveId == 2)
			{
				return 25;
			}
			// Two internal ids map to 29 and two to 30, but the reverse map returns only 5 and 6,
			// so id 3 comes back as 5.
			if (curveId != 3 && curveId != 5)
			{
				if (curveId != 4 && curveId != 6)
				{
					throw new EngineException("Unknown ECC curve algorithm.");
				}
				return 30;
			}
			else
			{
				return 29;
			}
		}

		public static int MapAlgorithmToCurveId(int namedCurve)
		{
			if (namedCurve == 23)
			{
				return 0;
			}
			if (namedCurve == 24)
			{
				return 1;
			}
			if (namedCurve == 25)
			{
				return 2;
			}
			if (namedCurve != 29)
			{
				if (namedCurve != 30)
				{
					throw new EngineException("Unknown TLS ECC curve id.");
				}
				return 6;
			}
			else
			{
				return 5;
			}
		}
	}
}
