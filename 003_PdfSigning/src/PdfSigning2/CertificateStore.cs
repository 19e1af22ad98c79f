/*
 * Keeps a list of loaded key and certificate entries and answers queries about one of them: the
 * entry at selectedIndex when that index is in range, otherwise the first entry. Loading goes
 * through LoadBytes, which passes the store itself to CertificateHelper.LoadKeyMaterial and
 * records the result code, text form and stored bytes; SelectBySubject then narrows the choice,
 * and the Has, Export and ActiveKey methods all read the chosen entry. Each StoreEntry fills one
 * or more members for a kind of material. Pkcs12Container decodes a PKCS #12 PFX, decrypting
 * encrypted content and key bags with a password held in a field, and keeps certificates and PEM
 * private keys in parallel lists.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace PdfSigning2 {
internal class CertificateStore
{
	/// <summary>
	/// Each element is a StoreEntry; selectedIndex points into this list, and -1 means no explicit
	/// choice.
	/// </summary>
	private App.CertificateStorage.ObjectList entries = new App.CertificateStorage.ObjectList();
	private string subject = "";
	private byte[] storedBytes = PdfConstants.EmptyBytes;
	private string pemText = "";
	private TextBuilder trace = new TextBuilder();
	private int selectedIndex = -1;
	/// <summary>
	/// Stays -1 until LoadBytes runs; Reset does not touch it.
	/// </summary>
	private int lastResultCode = -1;
	
	/// <summary>
	/// An out-of-range or -1 selectedIndex falls back to the first entry, and only an empty store
	/// gives null.
	/// </summary>
	private StoreEntry CurrentEntry()
	{
		if( selectedIndex >= 0 && selectedIndex < entries.Count ) return (StoreEntry)entries[selectedIndex];
		return entries.Count > 0 ? (StoreEntry)entries[0] : null;
	}
	private StoreEntry EntryAt( int index ) {
		return (StoreEntry)entries[index];
	}

	/// <summary>
	/// When an entry fills several members, the first filled one wins in this order: Pkcs12Bag,
	/// KeyPairRef, CertPackEntry, KeyPackEntry, ChainEntry, then CertEntry; an entry holding only a
	/// KeyEntry yields its null CertEntry.
	/// </summary>
	public TrustedCertificateEntry SelectedCertificate()
	{
		StoreEntry entry = CurrentEntry();
		if( entry == null ) return null;
		if( entry.Pkcs12Bag != null ) return entry.Pkcs12Bag.PrimaryCert;
		if( entry.KeyPairRef != null ) return entry.KeyPairRef.CertPart;
		if( entry.CertPackEntry != null ) return entry.CertPackEntry.LastCertificateEntry;
		if( entry.KeyPackEntry != null ) return entry.KeyPackEntry.TrustedCertificate;
		if( entry.ChainEntry != null ) return entry.ChainEntry.CertificateEntry;
		return entry.CertEntry;
	}
	
	public void SelectBySubject( string subjectName )
	{
		// The selection is cleared first, so a null, empty or "*" subject, or an empty store,
		// leaves the first entry in effect.
		selectedIndex = -1;
		subject = subjectName;
		if( subjectName == null || subjectName.Length == 0 || subjectName.Equals( "*" ) || entries.Count == 0 ) return;
		// With one entry the choice is made inside that entry's container and selectedIndex stays
		// -1, which still resolves to entry 0; a single entry of any other kind accepts any
		// subject without error.
		if( entries.Count == 1 ) {
			if( ((StoreEntry)entries[0]).Pkcs12Bag != null ) {
				Pkcs12Container container = ((StoreEntry)entries[0]).Pkcs12Bag;
				int index = CertificateHelper.FindIndexBySubject( container.Certificates, subjectName );
				if( index >= 0 ) {
					container.PrimaryCert = new TrustedCertificateEntry( (CertificateChoice)container.Certificates[index] );
					// The matched certificate's FriendlyNames value is the hex of its localKeyId;
					// when present, the key bag with the same ID is parsed into PrimaryKey.
					if( !StringHelper.IsNullOrEmpty( (string)container.FriendlyNames[index] ) ) {
						CertificateHelper.ParsePemKey( container.PrimaryKey, container.FriendlyNameFor( (string)container.FriendlyNames[index] ) );
					}
				} else throw new EngineException( 271, "No certificate in the store matches the given subject." );
			}
			if( ((StoreEntry)entries[0]).CertPackEntry != null ) {
				Pkcs7CertificateLoader loader = ((StoreEntry)entries[0]).CertPackEntry;
				int index = CertificateHelper.FindIndexBySubject( loader.Certificates, subjectName );
				if( index >= 0 ) {
					loader.LastCertificateEntry = new TrustedCertificateEntry( (CertificateChoice)loader.Certificates[index] );
				} else throw new EngineException( 271, "No certificate in the store matches the given subject." );
			}
			if( ((StoreEntry)entries[0]).ChainEntry != null ) {
				BcfksKeyStore keyStore = ((StoreEntry)entries[0]).ChainEntry;
				int index = CertificateHelper.FindIndexBySubject( keyStore.CertificateEntries, subjectName );
				if( index >= 0 ) {
					keyStore.CertificateEntry = new TrustedCertificateEntry( (CertificateChoice)keyStore.CertificateEntries[index] );
					// The private key for the matched certificate is taken from PrivateKeyEntries
					// at the same index.
					CertificateHelper.ParsePemKey( keyStore.LoadedCertificate, (string)keyStore.PrivateKeyEntries[index] );
				} else throw new EngineException( 271, "No certificate in the store matches the given subject." );
			}
		} else {
			// One candidate is added per filled member, with null for a bare key so it still takes
			// a slot; the found index equals an entry index when each entry fills exactly one
			// member.
			App.CertificateStorage.ObjectList candidates = new App.CertificateStorage.ObjectList();
			for( int i = 0; i < entries.Count; i++ ) {
				StoreEntry entry = (StoreEntry)entries[i];
				if( entry.Pkcs12Bag != null ) candidates.Add( entry.Pkcs12Bag.PrimaryCert.Certificate );
				if( entry.KeyPairRef != null ) candidates.Add( entry.KeyPairRef.CertPart.Certificate );
				if( entry.CertPackEntry != null ) candidates.Add( entry.CertPackEntry.LastCertificateEntry.Certificate );
				if( entry.CertEntry != null ) candidates.Add( entry.CertEntry.Certificate );
				if( entry.KeyEntry != null ) candidates.Add( null );
				if( entry.KeyPackEntry != null ) candidates.Add( entry.KeyPackEntry.TrustedCertificate );
				if( entry.ChainEntry != null ) candidates.Add( entry.ChainEntry.CertificateEntry );
			}
			selectedIndex = CertificateHelper.FindIndexBySubject( candidates, subjectName );
			if( selectedIndex < 0 )
				throw new EngineException( 271, "No certificate in the store matches the given subject." );
		}
	}
	
	public byte[] GetSelectedRawBytes()
	{
		// An empty store, where CurrentEntry returns null, gives empty bytes.
		if( CurrentEntry() != null && CurrentEntry().Pkcs12Bag != null ) return CurrentEntry().Pkcs12Bag.RawContainer;
		return PdfConstants.EmptyBytes;
	}
	
	public byte[] GetCertificateHash()
	{
		if( SelectedCertificate() != null ) return SelectedCertificate().GetEncoded();
		return PdfConstants.EmptyBytes;
	}
	
	public byte[] StoredBytes()
	{
		return storedBytes;
	}
	
	public string PemText()
	{
		return pemText;
	}
	
	public int LastResultCode()
	{
		return lastResultCode;
	}
	
	public bool IsEmpty()
	{
		return entries.Count == 0;
	}
	
	public bool HasPkcs12Entry()
	{
		return CurrentEntry() != null && CurrentEntry().Pkcs12Bag != null;
	}
	
	public bool HasKeyPairEntry()
	{
		return CurrentEntry() != null && CurrentEntry().KeyPairRef != null;
	}
	
	public bool HasCertPackEntry()
	{
		return CurrentEntry() != null && CurrentEntry().CertPackEntry != null;
	}
	
	public bool HasCertEntry()
	{
		return CurrentEntry() != null && CurrentEntry().CertEntry != null;
	}
	
	public bool HasKeyEntry()
	{
		return CurrentEntry() != null && CurrentEntry().KeyEntry != null;
	}
	
	public bool HasKeyPackEntry()
	{
		return CurrentEntry() != null && CurrentEntry().KeyPackEntry != null;
	}
	
	public bool HasChainEntry()
	{
		return CurrentEntry() != null && CurrentEntry().ChainEntry != null;
	}
	
	public bool HasRsaKey()
	{
		// Each key-type test goes through ActiveKey, so an entry holding only a certificate
		// answers from that certificate's KeyStore.
		return ActiveKey() != null && ActiveKey().IsRsa();
	}
	
	public bool HasDsaKey()
	{
		return ActiveKey() != null && ActiveKey().IsDsa();
	}

	public bool HasEcdsaKey()
	{
		return ActiveKey() != null && ActiveKey().IsEcdsa();
	}

	public bool HasEdDsaKey()
	{
		return ActiveKey() != null && ActiveKey().IsEdDsa();
	}

	public bool HasAnyKey()
	{
		return ActiveKey() != null && ActiveKey().HasPrivateKeyMaterial();
	}
	
	/// <summary>
	/// Each export method throws code 288 when the active key is not of the named type.
	/// </summary>
	public RSAParameters ExportRsaParameters()
	{
		if( !HasRsaKey() ) throw new EngineException( 288, "Cannot export RSA key." );
		return ActiveKey().ExportRsaPublicParameters();
	}
	
	public RSAParameters ExportRsaKey()
	{
		if( !HasRsaKey() ) throw new EngineException( 288, "Cannot export RSA key." );
		return ActiveKey().ExportRsaPrivateParameters();
	}
	
	public DSAParameters ExportDsaParameters()
	{
		if( !HasDsaKey() ) throw new EngineException( 288, "Cannot export DSA key." );
		return ActiveKey().ExportDsaPublicParameters();
	}
	
	public DSAParameters ExportDsaKey()
	{
		if( !HasDsaKey() ) throw new EngineException( 288, "Cannot export DSA key." );
		return ActiveKey().ExportDsaPrivateParameters();
	}

	public CurveNames ExportEcdsaKey()
	{
		if( !HasEcdsaKey() ) throw new EngineException( 288, "Cannot export ECDSA key." );
		return ActiveKey().ExportEcdsaPublicParameters();
	}

	public CurveNames ExportEcdsaParameters()
	{
		if( !HasEcdsaKey() ) throw new EngineException( 288, "Cannot export ECDSA key." );
		return ActiveKey().ExportEcdsaPrivateParameters();
	}

	public CurveNames ExportEdDsaKey()
	{
		if( !HasEdDsaKey() ) throw new EngineException( 288, "Cannot export EdDSA key." );
		return ActiveKey().ExportEdDsaPublicParameters();
	}

	public CurveNames ExportEdDsaParameters()
	{
		if( !HasEdDsaKey() ) throw new EngineException( 288, "Cannot export EdDSA key." );
		return ActiveKey().ExportEdDsaPrivateParameters();
	}

	/// <summary>
	/// The order differs from SelectedCertificate: a KeyEntry is checked first, and the
	/// CertPackEntry, CertEntry, KeyPackEntry and ChainEntry cases return a certificate's KeyStore
	/// rather than a separate key.
	/// </summary>
	public KeyStore ActiveKey()
	{
		if( HasKeyEntry() ) return CurrentEntry().KeyEntry;
		if( HasPkcs12Entry() ) return CurrentEntry().Pkcs12Bag.GetPrimaryKey();
		if( HasKeyPairEntry() ) return CurrentEntry().KeyPairRef.KeyPart;
		if( HasCertPackEntry() ) return CurrentEntry().CertPackEntry.LastCertificateEntry.X509Certificate;
		if( HasCertEntry() ) return CurrentEntry().CertEntry.X509Certificate;
		if( HasKeyPackEntry() ) return CurrentEntry().KeyPackEntry.LoadedCertificate;
		if( HasChainEntry() ) return CurrentEntry().ChainEntry.LoadedCertificate;
		return null;
	}
	
	public void Reset()
	{
		// lastResultCode is not reset, so LastResultCode still reports the last load.
		entries.Clear();
		subject = "";
		storedBytes = PdfConstants.EmptyBytes;
		pemText = "";
		trace.Clear();
		selectedIndex = -1;
	}
	
	public void LoadFromBase64( string text )
	{
		// Decoded bytes go through LoadBytes with text allowed and an empty password.
		LoadBytes( StringHelper.FromBase64( text ), true, "" );
	}
	
	public void LoadBytes( byte[] data, bool allowText, string password )
	{
		// Single-element arrays carry the text flag and the result code back out of
		// LoadKeyMaterial.
		int[] resultCode = new int[1];
		bool[] isText = new bool[1];
		CertificateHelper.LoadKeyMaterial( this, data, allowText, password, trace, isText, resultCode );
		lastResultCode = resultCode[0];
		// For text input pemText keeps the decoded text and storedBytes is what ReadFileBytes
		// returns for it; binary input is stored as given.
		if( isText[0] ) {
			pemText = StringHelper.BytesToText( data );
			storedBytes = CertificateHelper.ReadFileBytes( pemText );
		} else {
			storedBytes = data;
		}
	}
	
	public void AddEntry( StoreEntry entry )
	{
		entries.Add( entry );
	}
	
	public void AddKey( KeyStore key )
	{
		StoreEntry entry = new StoreEntry();
		entry.KeyEntry = key;
		entries.Add( entry );
	}
	
	public void RemoveKey( string name )
	{
		// Only the first key entry with this name is removed; string Equals compares ordinally, so
		// case matters.
		for( int i = 0; i < entries.Count; i++ ) {
			StoreEntry entry = (StoreEntry)entries[i];
			if( entry.KeyEntry != null && entry.KeyEntry.GetKeyName().Equals( name ) ) {
				entries.RemoveAt( i );
				return;
			}
		}
	}
	
	public KeyStore FindKey( string name )
	{
		for( int i = 0; i < entries.Count; i++ ) {
			StoreEntry entry = (StoreEntry)entries[i];
			if( entry.KeyEntry != null && entry.KeyEntry.GetKeyName().Equals( name ) ) {
				return entry.KeyEntry;
			}
		}
		return null;
	}
	
	public App.CertificateStorage.ObjectList GetAllCertificates()
	{
		App.CertificateStorage.ObjectList result = new App.CertificateStorage.ObjectList();
		for( int i = 0; i < entries.Count; i++ ) {
			StoreEntry entry = (StoreEntry)entries[i];
			// Only the first filled member of each entry is used, in this order; an entry with
			// only a KeyEntry contributes certificates solely through its JWK-CertChain attribute,
			// one per PEM string.
			if( entry.Pkcs12Bag != null ) {
				for( int j = 0; j < entry.Pkcs12Bag.Certificates.Count; j++ )
					result.Add( new TrustedCertificateEntry( (CertificateChoice)entry.Pkcs12Bag.Certificates[j] ) );
			} else if( entry.CertPackEntry != null ) {
				for( int j = 0; j < entry.CertPackEntry.Certificates.Count; j++ )
					result.Add( new TrustedCertificateEntry( (CertificateChoice)entry.CertPackEntry.Certificates[j] ) );
			} else if( entry.CertEntry != null ) {
				result.Add( entry.CertEntry );
			} else if( entry.KeyPairRef != null ) {
				result.Add( entry.KeyPairRef.CertPart );
			} else if( entry.KeyPackEntry != null && entry.KeyPackEntry.TrustedCertificate != null ) {
				result.Add( entry.KeyPackEntry.TrustedCertificate );
			} else if( entry.ChainEntry != null ) {
				for( int j = 0; j < entry.ChainEntry.CertificateEntries.Count; j++ )
					result.Add( new TrustedCertificateEntry( (CertificateChoice)entry.ChainEntry.CertificateEntries[j] ) );
			} else if( entry.KeyEntry != null && SystemUtilities.ContainsSynchronized( entry.KeyEntry.Attributes, "JWK-CertChain" ) ) {
				string[] chain = (string[])SystemUtilities.GetSynchronized( entry.KeyEntry.Attributes, "JWK-CertChain" );
				for( int k = 0; k < chain.Length; k++ ) {
					result.Add( new TrustedCertificateEntry( CertificateHelper.GetPemContent( chain[k], "CERTIFICATE" ) ) );
				}
			}
		}
		return result;
	}
	
	public string GetTraceText()
	{
		return trace.GetText();
	}
	
	public void EnsureKeyContainer()
	{
		// Applies only when the current entry holds a PKCS #12 bag; AssignKeyName then takes the
		// first parsed key if no key was matched during parsing.
		if( HasPkcs12Entry() ) {
			CurrentEntry().Pkcs12Bag.AssignKeyName();
		}
	}

	public bool LinkKeysToCertificates()
	{
		ArgumentList linked = new ArgumentList();
		for( int i = 0; i < entries.Count; i++ ) {
			// Every key entry with private material is compared against every certificate entry by
			// key data; the key entry itself stays in the list.
			if( EntryAt( i ).KeyEntry != null && EntryAt( i ).KeyEntry.HasPrivateKeyMaterial() ) {
				KeyStore key = EntryAt( i ).KeyEntry.Clone();
				for( int j = 0; j < entries.Count; j++ ) {
					if( EntryAt( j ).CertEntry != null && EntryAt( j ).CertEntry.X509Certificate.HasSameKeyData( key ) ) {
						KeyPairRef pair = new KeyPairRef();
						pair.KeyPart = EntryAt( i ).KeyEntry;
						pair.CertPart = EntryAt( j ).CertEntry;
						EntryAt( j ).KeyPairRef = pair;
						// Clearing CertEntry turns the certificate entry into a key pair, so it
						// cannot match again and its index is recorded once; for entries [K, C1,
						// C2] where K matches C2, index 2 is recorded and the move below gives
						// [C2, K, C1].
						EntryAt( j ).CertEntry = null;
						linked.AddNumber( j );
					}
				}
			}
		}
		// The paired entries are taken before any move, since each move shifts the indexes.
		// Walking backwards while inserting each one at the front leaves them in their original
		// relative order.
		App.CertificateStorage.ObjectList moved = new App.CertificateStorage.ObjectList();
		for( int i = 0; i < linked.GetCount(); i++ ) moved.Add( EntryAt( linked.GetInt( i ) ) );
		for( int i = moved.Count - 1; i >= 0; i-- ) {
			StoreEntry entry = (StoreEntry)moved[i];
			entries.Remove( entry );
			entries.InsertAt( entry, 0 );
		}
		// True when at least one certificate gained a key.
		return linked.GetCount() > 0;
	}
}

/// <summary>
/// Holds loaded material in whichever members the loader fills; the store's readers test them in
/// fixed orders and use the first non-null one.
/// </summary>
internal class StoreEntry
{
	public KeyStore KeyEntry = null;
	public TrustedCertificateEntry CertEntry = null;
	public Pkcs12Container Pkcs12Bag = null;
	public KeyPairRef KeyPairRef = null;
	public Pkcs7CertificateLoader CertPackEntry = null;
	public Pkcs11Store KeyPackEntry = null;
	public BcfksKeyStore ChainEntry = null;
	public byte[] RawBytes = PdfConstants.EmptyBytes;
}

internal class KeyPairRef
{
	public TrustedCertificateEntry CertPart = null;
	public KeyStore KeyPart = null;
}

/// <summary>
/// Certificates, FriendlyNames and LocalKeyIds grow together, one element per certificate bag, and
/// KeyNames, KeyFriendlyNames and KeyLocalIds one element per shrouded key bag, so equal indexes
/// describe the same bag.
/// </summary>
internal class Pkcs12Container
{
	public TrustedCertificateEntry PrimaryCert = null;
	public KeyStore PrimaryKey = null;
	
	public App.CertificateStorage.ObjectList Certificates = new App.CertificateStorage.ObjectList();
	public App.CertificateStorage.ObjectList FriendlyNames = new App.CertificateStorage.ObjectList();
	public App.CertificateStorage.ObjectList LocalKeyIds = new App.CertificateStorage.ObjectList();
	public App.CertificateStorage.ObjectList KeyNames = new App.CertificateStorage.ObjectList();
	public App.CertificateStorage.ObjectList KeyFriendlyNames = new App.CertificateStorage.ObjectList();
	public App.CertificateStorage.ObjectList KeyLocalIds = new App.CertificateStorage.ObjectList();
	public byte[] RawContainer = PdfConstants.EmptyBytes;
	/// <summary>
	/// Set by ParseContainer and read by DecryptContent; DecryptWithFallback swaps it only for the
	/// duration of a retry.
	/// </summary>
	private string password = "";
	private string keyAlgorithmOid = "";

	public void ParseContainer( byte[] data, string containerPassword )
	{
		// Null or empty data leaves the container unchanged.
		if( data == null || data.Length == 0 ) return;

		// Non-binary input is decoded first, and that decoded form is what RawContainer keeps.
		if( !StringHelper.IsBinary( data ) ) {
			data = StringHelper.Decode( 1, data );
		}

		password = containerPassword;

		Pkcs12Pfx pfx = new Pkcs12Pfx();
		pfx.DecodeExact( data );

		ContentInfoSequence2 sequence = new ContentInfoSequence2();
		// Only outer content of plain data is read; any other type leaves the sequence empty, and
		// the lack of certificates then raises the error below.
		if( pfx.contentInfo.ExplicitContent.Inner is DataContentParser ) {
			AsnParser parser = new AsnParser( ((DataContentParser)pfx.contentInfo.ExplicitContent.Inner).content );
			sequence.ReadContentInfoSequence( parser );
		}

		for( int i = 0; i < sequence.Items.Count; i++ ) {
			ContentInfo info = sequence.Items[i];
			// Plain content infos are parsed directly; encrypted ones are decrypted with the
			// container password first.
			if( info.RawData != null ) {
				ParseSafeContents( info.RawData );
			} else if( info.EncryptedDataValue != null ) {
				VersionedData encrypted = info.EncryptedDataValue;
				byte[] decrypted = DecryptWithFallback( encrypted.Payload.PathValues.GetOctets(), encrypted.Payload.PathAlgorithm );
				ParseSafeContents( decrypted );
			}
		}

		RawContainer = data;
		PrimaryCert = Certificates.Count == 0 ? null : new TrustedCertificateEntry( (CertificateChoice)Certificates[0] );
		if( PrimaryCert == null ) throw new EngineException( "error" );
		// The first certificate whose localKeyId matches a key bag supplies PrimaryKey and the
		// loop stops there; if none matches, PrimaryKey stays null.
		for( int i = 0; i < FriendlyNames.Count; i++ ) {
			if( !StringHelper.IsNullOrEmpty( FriendlyNameFor( (string)FriendlyNames[i] ) ) ) {
				PrimaryKey = new KeyStore();
				CertificateHelper.ParsePemKey( PrimaryKey, FriendlyNameFor( (string)FriendlyNames[i] ) );
				return;
			}
		}
	}

	public void AssignKeyName()
	{
		if( PrimaryKey == null && KeyNames.Count > 0 ) {
			PrimaryKey = new KeyStore();
			CertificateHelper.ParsePemKey( PrimaryKey, (string)KeyNames[0] );
		}
	}
	
	public KeyStore GetPrimaryKey()
	{
		if( PrimaryKey != null ) return PrimaryKey;
		// Without a private key, the primary certificate's KeyStore is returned instead.
		if( PrimaryCert != null ) return PrimaryCert.X509Certificate;
		return null;
	}

	private void ParseSafeContents( byte[] data )
	{
		SafeContentsSequence bags = new SafeContentsSequence();
		bags.DecodeExact( data );
		for( int i = 0; i < bags.ChildCount(); i++ ) {
			SafeContents bag = (SafeContents)(object)bags.GetChild( i );
			if( bag.bagValue.Inner is CertBag ) {
				CertBag certBag = (CertBag)(object)bag.bagValue.Inner;
				// 1.2.840.113549.1.9.22.1 is the PKCS #9 x509Certificate type; certificate bags of
				// other types are skipped.
				if( certBag.certBagId.oidString.Equals( "1.2.840.113549.1.9.22.1" ) ) { // certificate
					CertificateChoice certificate = new CertificateChoice();
					certificate.DecodeExact( ((X509CertificateBag)(object)certBag.certValue.Inner).content );
					// FriendlyNames receives the PKCS #9 localKeyId (1.2.840.113549.1.9.21) and
					// LocalKeyIds the friendlyName (1.2.840.113549.1.9.20); a missing attribute
					// adds an empty string, which keeps the lists aligned.
					FriendlyNames.Add( GetBagAttribute( bag.bagAttributes.children, "1.2.840.113549.1.9.21" ) );
					LocalKeyIds.Add( GetBagAttribute( bag.bagAttributes.children, "1.2.840.113549.1.9.20" ) );
					Certificates.Add( certificate );
				}
			} else if( bag.bagValue.Inner is ShroudedKeyBag ) {
				KeyFriendlyNames.Add( GetBagAttribute( bag.bagAttributes.children, "1.2.840.113549.1.9.21" ) );
				KeyLocalIds.Add( GetBagAttribute( bag.bagAttributes.children, "1.2.840.113549.1.9.20" ) );
				byte[] encoded = bag.bagValue.Inner.GetEncoded();
				// The shrouded key is decrypted and rewritten as an unencrypted PKCS #8 structure,
				// then kept as PEM text under the PRIVATE KEY label.
				byte[] pem = StringHelper.ToPem( NormalizePrivateKey( encoded ), "PRIVATE KEY" );
				KeyNames.Add( StringHelper.GetString( pem ) );
			}
		}
	}
	
	private string GetBagAttribute( App.CertificateStorage.ObjectList attributes, string oid )
	{
		for( int i = 0; i < attributes.Count; i++ ) {
			PkcsAttribute attribute = (PkcsAttribute)attributes[i];
			if( attribute.Oid.oidString.Equals( oid ) ) {
				Asn1Element element = attribute.Values.GetChild( 0 );
				byte[] value = element.content;
				// A localKeyId as an OCTET STRING (tag 4) comes back as hex, and a friendlyName as
				// a BMPString (tag 30) is decoded from UTF-16BE with trailing NUL characters
				// removed; any other tag or a missing attribute gives an empty string.
				if( oid.Equals( "1.2.840.113549.1.9.21" ) && element.expectedTag == 4 ) {
					return StringHelper.ToHex( value, 0, value.Length ) + "";
				} else if( oid.Equals( "1.2.840.113549.1.9.20" ) && element.expectedTag == 30 ) {
					string name = StringHelper.DecodeString( value, "UTF-16BE" );
					for( ; name.Length > 0 && name[name.Length - 1] == 0; name = StringHelper.Substring( name, 0, name.Length - 1 ) );
					return name;
				}
			}
		}
		return "";
	}
	
	private byte[] DecryptWithFallback( byte[] data, AlgorithmIdentifier algorithm )
	{
		byte[] result = null;
		try {
			result = DecryptContent( data, algorithm );
		} catch( Exception e ) {
			// With a real password any decryption error is passed on; with an empty one an error
			// only leaves result null.
			if( !password.Equals( "" ) && !password.Equals( "\0" ) ) throw e;
		}
		// An empty password can be encoded as an empty string or as a single NUL, so when the
		// first try gives nothing or incomplete BER, the other form is tried and its output kept
		// only if complete; finally restores the password.
		if( password.Equals( "" ) || password.Equals( "\0" ) ) {
			if( result == null || !BerCodec.IsComplete( result ) ) {
				string savedPassword = password;
				try {
					password = password.Equals( "" ) ? "\0" : "";
					byte[] retry = DecryptContent( data, algorithm );
					if( BerCodec.IsComplete( retry ) ) result = retry;
				} catch( Exception ) {
					// ignored
				} finally {
					password = savedPassword;
				}
			}
		}
		return result;
	}
	
	private byte[] DecryptContent( byte[] data, AlgorithmIdentifier algorithm )
	{
		string algorithmOid = algorithm.Algorithm;
		// 1.2.840.113549.1.5.13 is PBES2; only HMAC-SHA256 (1.2.840.113549.2.9) as PRF and
		// AES-256-CBC, AES-128-CBC or DES-EDE3-CBC as cipher are accepted, and anything else
		// throws code 271.
		if( algorithmOid.Equals( "1.2.840.113549.1.5.13" ) ) {
			PbeParameters pbes2 = (PbeParameters)algorithm.ParsedParameters;
			byte[] salt = pbes2.KdfParameters.Salt;
			int iterations = pbes2.KdfParameters.IterationCount;
			string prf = pbes2.KdfParameters.Prf.Algorithm;
			string scheme = pbes2.EncryptionScheme.Algorithm;
			BerCodec codec = new BerCodec( pbes2.EncryptionScheme.Parameters );
			// The IV is the content of the encryption scheme's parameters.
			byte[] iv = codec.ReadContent();
			if( prf.Equals( "1.2.840.113549.2.9" ) ) {
				prf = "hmacsha256";
			} else {
				throw new EngineException( 271, "Cannot open certificate store: The specified hash algorithm is not supported for PBES2, oid=" + prf );
			}
			if( scheme.Equals( "2.16.840.1.101.3.4.1.42" ) ) {
				scheme = "AES-256-CBC";
			} else if( scheme.Equals( "2.16.840.1.101.3.4.1.2" ) ) {
				scheme = "AES-128-CBC";
			} else if( scheme.Equals( "1.2.840.113549.3.7" ) ) {
				scheme = "DES-EDE3-CBC";
			} else {
				throw new EngineException( 271, "Cannot open certificate store: The specified encryption algorithm is not supported for PBES2, oid=" + scheme );
			}
			return CertificateHelper.EncryptPkcs8Key( data, password, scheme, salt, false, prf, iterations, iv );
		}
		else {
			// Every other OID is handled as a PKCS #12 PBE scheme, which is refused in FIPS mode.
			if( PdfConstants.FipsMode ) throw new EngineException( PdfConstants.FipsNotSupportedError, "PBES1 algorithm " + algorithmOid + " is not supported in FIPS mode." );

			int keyBits = 0;
			// Key sizes follow the PKCS #12 PBE OIDs: .1 128-bit RC4, .2 40-bit RC4, .3 three-key
			// Triple DES (192), .4 two-key Triple DES (128), .5 128-bit RC2, .6 40-bit RC2; an
			// unknown OID leaves 0.
			if( algorithmOid.Equals( "1.2.840.113549.1.12.1.1" ) ) {
				keyBits = 128;
			} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.2" ) ) {
				keyBits = 40;
			} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.3" ) ) {
				keyBits = 192;
			} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.4" ) ) {
				keyBits = 128;
			} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.5" ) ) {
				keyBits = 128;
			} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.6" ) ) {
				keyBits = 40;
			}
			SaltAndIterations pbeParams = (SaltAndIterations)algorithm.ParsedParameters;
			Pkcs12KeyGenerator generator = new Pkcs12KeyGenerator();
			generator.SetSalt( pbeParams.Salt );
			generator.SetHashName( "SHA1" );
			generator.SetPassword( password );
			try {
				// The key is keyBits / 8 bytes, so 40 bits give 5 bytes and 192 give 24, while the
				// IV is always 8 bytes; both come from the SHA-1 PKCS #12 generator with the salt
				// and iteration count.
				byte[] keyBytes = generator.DeriveKeyMaterial( pbeParams.Iterations, keyBits /8 );
				byte[] ivBytes = generator.DeriveIVMaterial( pbeParams.Iterations, 8 );
				CryptoProvider cipher = new CryptoProvider();
				string scheme = "";
				if( algorithmOid.Equals( "1.2.840.113549.1.12.1.1" ) || algorithmOid.Equals( "1.2.840.113549.1.12.1.2" ) ) {
					scheme = "rc4";
				} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.3" ) || algorithmOid.Equals( "1.2.840.113549.1.12.1.4" ) ) {
					scheme = "tripledes";
				} else if( algorithmOid.Equals( "1.2.840.113549.1.12.1.5" ) || algorithmOid.Equals( "1.2.840.113549.1.12.1.6" ) ) {
					scheme = "rc2";
				} else return PdfConstants.EmptyBytes;
				cipher.InitializeSymmetric( scheme, keyBytes, ivBytes, true, CipherMode.CBC, PaddingMode.PKCS7 );
				return cipher.DecryptBlocks( data, 0, data.Length, true );
			} catch( Exception ex2 ) {
				// FIPS errors pass through unchanged, a CryptographicException with this message
				// becomes "Private key could not be parsed.", a platform FIPS refusal in the inner
				// exception becomes the FIPS error code, and any other failure is reported as a
				// wrong password with code 271.
				if( ex2 is EngineException && ((EngineException)ex2).GetCode() == PdfConstants.FipsNotSupportedError ) throw (EngineException)ex2;
				if( ex2 is CryptographicException && ex2.Message.Equals( "Bad Data.\r\n" ) ) {
					throw new EngineException( 500, "Private key could not be parsed." );
				}
				if( ex2.InnerException != null && ex2.InnerException.Message.Contains( "This implementation is not part of the Windows Platform FIPS validated cryptographic algorithms." ) ) {
					throw new EngineException( PdfConstants.FipsNotSupportedError, "Platform error: " + ex2.InnerException.Message );
				}
				throw new EngineException( ex2, 271, "Cannot open certificate store: The specified password is not correct." );
			}
		}
	}
	
	/// <summary>
	/// Matches against KeyFriendlyNames, which hold each key bag's localKeyId hex, and returns that
	/// key's PEM text, or an empty string when no bag matches.
	/// </summary>
	public string FriendlyNameFor( string name )
	{
		for( int i = 0; i < KeyFriendlyNames.Count; i++ ) {
			if( ((string)KeyFriendlyNames[i]).Equals( name ) ) {
				return (string)KeyNames[i];
			}
		}
		return "";
	}
	
	private byte[] NormalizePrivateKey( byte[] encoded )
	{
		byte[] buf = null;
		if( encoded != null ) {
			EncryptedPayload payload = new EncryptedPayload();
			payload.MergeFrom( new AsnParser( encoded ) );
			// The key bag holds its own encryption algorithm and encrypted key, decrypted with the
			// same empty-password fallback as encrypted content.
			buf = DecryptWithFallback( payload.Payload, payload.Fields );
		}
		CertificateRequestInfo keyInfo = new CertificateRequestInfo();
		try {
			keyInfo.DecodeExact( buf );
		} catch( Exception ) {
			throw new EngineException( 500, "Private key could not be parsed." );
		}
		// The algorithm OID is also kept in keyAlgorithmOid, which the RSA branch reuses.
		string oid = keyAlgorithmOid = keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString;
		// RSA (1.2.840.113549.1.1.1) is rebuilt with version 0 and only the algorithm OID set, so
		// other fields of the input are not carried over.
		if( oid.Equals( "1.2.840.113549.1.1.1" ) ) {
			byte[] keyData = StringHelper.CopyBytes( keyInfo.PrivateKeyData.content );
			keyInfo = new CertificateRequestInfo();
			keyInfo.Version.intValue = 0;
			keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString = keyAlgorithmOid;
			keyInfo.PrivateKeyData.content = keyData;
			return StringHelper.CopyBytes( keyInfo.GetEncoded() );
		} else if( oid.Equals( "1.2.840.10040.4.1" ) ) {
			byte[] keyData = StringHelper.CopyBytes( keyInfo.PrivateKeyData.content );
			return StringHelper.CopyBytes( new CertificateRequestInfo() { Version = { intValue = 0 }, PrivateKeyAlgorithm = keyInfo.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } }.GetEncoded() );
		} else if( oid.Equals( "1.2.840.10045.2.1" ) ) {
			byte[] keyData = StringHelper.CopyBytes( keyInfo.PrivateKeyData.content );
			return StringHelper.CopyBytes( new CertificateRequestInfo() { Version = { intValue = 0 }, PrivateKeyAlgorithm = keyInfo.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } }.GetEncoded() );
		} else if( oid.Equals( "1.3.101.112" ) || oid.Equals( "1.3.101.113" ) ) {
			byte[] keyData = StringHelper.CopyBytes( keyInfo.PrivateKeyData.content );
			CertificateRequestInfo normalized = new CertificateRequestInfo() { Version = { intValue = 1 }, PrivateKeyAlgorithm = keyInfo.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } };
			if( keyInfo.rawAttributes == null || keyInfo.rawAttributes.Length == 0 ) {
				CurveNames curve = new CurveNames();
				curve.SetAlgorithmOid( keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString );
				BerCodec reader = new BerCodec( keyData );
				curve.PrivateKey = reader.ReadContent();
				curve.ComputePublicKey();
				BerCodec writer = new BerCodec();
				writer.WriteBytesWithTag( curve.PublicKey, 129 );
				keyInfo.rawAttributes = writer.EncodeToBytes();
			}
			normalized.rawAttributes = keyInfo.rawAttributes;
			return StringHelper.CopyBytes( normalized.GetEncoded() );
		} else if( oid.Equals( "1.3.101.110" ) || oid.Equals( "1.3.101.111" ) ) {
			byte[] keyData = StringHelper.CopyBytes( keyInfo.PrivateKeyData.content );
			CertificateRequestInfo normalized = new CertificateRequestInfo() { Version = { intValue = 1 }, PrivateKeyAlgorithm = keyInfo.PrivateKeyAlgorithm, PrivateKeyData = { content = keyData } };
			if( keyInfo.rawAttributes == null || keyInfo.rawAttributes.Length == 0 ) {
				CurveNames curve = new CurveNames();
				curve.SetAlgorithmOid( keyInfo.PrivateKeyAlgorithm.AlgorithmOid.oidString );
				BerCodec reader = new BerCodec( keyData );
				curve.PrivateKey = reader.ReadContent();
				curve.ComputePublicKey();
				BerCodec writer = new BerCodec();
				writer.WriteBytesWithTag( curve.PublicKey, 129 );
				keyInfo.rawAttributes = writer.EncodeToBytes();
			}
			normalized.rawAttributes = keyInfo.rawAttributes;
			return StringHelper.CopyBytes( normalized.GetEncoded() );
		}
		return null;
	}
}
}
