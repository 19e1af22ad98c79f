/*
 * Holds the cipher suite object for one connection direction, together with a key version, an
 * activation flag and a record sequence counter that restarts at zero on Activate. The key, MAC
 * and IV setters only forward to Transform, so SetCipherSuite or SetAlgorithmFrom must run before
 * any of them.
 */
namespace PdfSigning
{
internal class CipherState
{
	public CipherSuite Transform;
	private int _keyVersion;
	private bool _activated;
	private long _sequenceNumber;

	public void SetCipherSuite(int suiteId)
	{
		Transform = CipherSuite.GetSuiteById(suiteId);
	}

	public void SetAlgorithmFrom(CipherSuite suite)
	{
		Transform = suite.Clone();
	}

	public int GetKeyVersion()
	{
		return _keyVersion;
	}

	public void SetKeyVersion(int version)
	{
		_keyVersion = version;
	}

	public void Activate()
	{
		_activated = true;
		_sequenceNumber = 0L;
	}

	public bool IsActivated()
	{
		return _activated;
	}

	public long NextSequenceNumber()
	{
		return _sequenceNumber++;
	}

	public void UpdateMac(byte[] key)
	{
		Transform.SetMacKey(key);
	}

	public void InitializeKeys(byte[] clientKey, byte[] serverKey)
	{
		Transform.SetClientServerKeys(clientKey, serverKey);
	}

	public void UpdateData(byte[] iv)
	{
		Transform.SetSessionIv(iv);
	}

	public byte[] ComputeMac()
	{
		return Transform.GetSessionIv();
	}
}

}
