/*
 * Splits PEM text into certificates, builds and checks a certificate chain through ChainValidator,
 * loads platform root certificates, turns two chain status codes into text, and orders certificate
 * lists from issuer down to subject. BuildChain and BuildChainWithPolicy fill fixed defaults and
 * hand off to BuildChainCore, which maps revocation flags and sets up a fresh validator on each
 * call. OrderCertificateChain links certificates by comparing issuer and subject names through
 * FindChainNeighbor, and SortChainOrder applies that ordering to a list of certificate entries.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigning2 {
internal partial class CertificateHelper {
	public static int[] KeyUsageBits = {128, 64, 32, 16, 8, 4, 2, 1};
	public static string[] KeyUsageNames = {"Digital Signature", "Non-Repudiation", "Key Encipherment", "Data Encipherment", "Key Agreement", "Certificate Signing", "CRL Signing", "Encipher Only", "Decipher Only"};

	/// <summary>
	/// Splits text at each BEGIN CERTIFICATE marker; any text before the first marker is skipped,
	/// and null or empty text yields an empty list.
	/// </summary>
	public static List<Certificate2> SplitPemCertificates( string text )
	{
		if( StringHelper.IsNullOrEmpty( text ) ) return new List<Certificate2>();

		List<string> parts = new List<string>();
		int start = 0;
		int pos = 0;
		while( true )
		{
			// A marker found exactly at the current start, for example at index 0, is neither a
			// cut nor the end, so the loop only steps past it and searches on.
			pos = text.IndexOf( "-----BEGIN CERTIFICATE-----", pos, StringComparison.Ordinal );
			if( pos > start ) {
				parts.Add( StringHelper.Substring( text, start, pos ) );
				start = pos;
			} else if( pos < 0 ) {
				parts.Add( StringHelper.SubstringFrom( text, start ) );
				break;
			}
			// Moving one past the found marker keeps the next search from finding the same marker
			// again.
			pos++;
		}

		List<Certificate2> result = new List<Certificate2>();
		for( int i = 0; i < parts.Count; i++ ) {
			// A leading fragment without a marker is skipped when certificates follow it; every
			// other part is turned into a certificate.
			if( parts.Count > 1 && parts[i].IndexOf( "-----BEGIN CERTIFICATE-----", StringComparison.Ordinal ) < 0 ) continue;
			// Text with no marker at all reaches here as the single part and is handed to
			// Certificate2 whole.
			result.Add( new Certificate2( 7, parts[i], "", "*" ) );
		}
		return result;
	}

	public static string DecryptionFailureMessage = "Error decoding key: The specified password is not correct.";
	public static string Argon2UnavailableMessage = "Cannot open certificate store: PPK version 3 is not supported in FIPS compliance mode.";
	public static string CipherUnavailableMessage = "Cannot open certificate store: PPK version 3 is not supported with platform crypto API.";

	public static uint BuildChain( Certificate2 certificate, string rootStore, string disallowedStore, string intermediateStorePath, int policyFlags, string[] intermediates, string[] trustedRoots )
	{
		// Revocation flags 0 leave the revocation mode at 0 in BuildChainCore.
		return BuildChainWithPolicy( certificate, rootStore, disallowedStore, intermediateStorePath, policyFlags, intermediates, trustedRoots, 0 );
	}

	public static uint BuildChainWithPolicy( Certificate2 certificate, string rootStore, string disallowedStore, string intermediateStorePath, int policyFlags, string[] intermediates, string[] trustedRoots, int revocationFlags )
	{
		// No excluded subjects, no target usage, and automatic loading of intermediates turned on.
		return BuildChainCore( certificate, rootStore, disallowedStore, "", intermediateStorePath, policyFlags, intermediates, trustedRoots, revocationFlags, true, "" );
	}

	public static uint BuildChainCore( Certificate2 certificate, string rootStore, string disallowedStore, string excludedSubjects, string intermediateStorePath, int policyFlags, string[] intermediates, string[] trustedRoots, int revocationFlags, bool autoLoadIntermediates, string targetUsage )
	{
		// Bits 1 and 2 choose 256 or 512, and bits 4 and 8 choose 1024 or 2048, the lower bit
		// winning in each pair; flags 3 give 256, flags 12 give 1024, and flags 5 give 256 | 1024
		// = 1280.
		int revocationMode = 0;
		if( ( revocationFlags & 1 ) != 0 ) {
			revocationMode |= 256;
		} else if( ( revocationFlags & 2 ) != 0 ) {
			revocationMode |= 512;
		}
		if( ( revocationFlags & 4 ) != 0 ) {
			revocationMode |= 1024;
		} else if( ( revocationFlags & 8 ) != 0 ) {
			revocationMode |= 2048;
		}

		ChainValidator validator = new ChainValidator();
		validator.SetRootStoreName( rootStore );
		validator.SetDisallowedStoreName( disallowedStore );
		validator.SetExcludedSubjects( excludedSubjects );
		validator.SetIntermediateStorePath( intermediateStorePath );
		validator.SetPolicyFlags( policyFlags );
		validator.SetRevocationMode( revocationMode );
		validator.SetAutoLoadIntermediates( autoLoadIntermediates );
		validator.SetTargetUsage( targetUsage );
		// The native verifier is used only when PdfConstants.ServerMode is set.
		validator.SetUseNativeVerifier( PdfConstants.ServerMode );

		return validator.VerifyChain( certificate, intermediates, trustedRoots );
	}

	public static List<Certificate2> LoadSystemCertificates( string certificatePath, bool userStore )
	{
		List<Certificate2> certificates = new List<Certificate2>();
		// Windows reads trusted root CAs for the store chosen by userStore; files are read only on
		// Unix when IsCfAvailable is false and a path is given, and every other case returns the
		// empty list.
		if( PdfConstants.IsWindows() ) {
			certificates = GetTrustedRootCas( userStore );
		} else if( !IsCfAvailable() && System.Environment.OSVersion.Platform == PlatformID.Unix && !StringHelper.IsNullOrEmpty( certificatePath ) ) {
			certificates = LoadCertsFromFiles( certificatePath );
		}
		return certificates;
	}
	
	public static string DescribeChainStatus( uint status )
	{
		string s = "";
		// Status is compared for equality rather than tested as bit flags, so any value other than
		// these two codes yields an empty string.
		if( status == TlsConstants.CertExpired ) {
			s += "The certificate or one of the certificates in the certificate chain has expired.";
		}
		if( status == TlsConstants.CertUntrusted ) {
			if( s.Length > 0 ) s += "\r\n";
			s += "The certificate or certificate chain is based on an untrusted root.";
		}
		return s;
	}
	
	public static void SortChainOrder( App.CertificateStorage.ObjectList entries )
	{
		App.CertificateStorage.ObjectList originals = new App.CertificateStorage.ObjectList();
		App.CertificateStorage.ObjectList certificates = new App.CertificateStorage.ObjectList();
		for( int i = 0; i < entries.Count; i++ )
		{
			certificates.Add( ((CertificateEntry)entries[i]).Certificate );
			originals.Add( entries[i] );
		}
		OrderCertificateChain( certificates );
		for( int i = 0; i < entries.Count; i++ )
		{
			// originals and certificates were filled in the same order, so each entry is placed at
			// the index its certificate reached after ordering.
			int position = certificates.IndexOf( ((CertificateEntry)originals[i]).Certificate );
			entries.SetAt( originals[i], position );
		}
	}
	
	public static void OrderCertificateChain( App.CertificateStorage.ObjectList certificates )
	{
		if( certificates.Count <= 1 ) return;

		App.CertificateStorage.ObjectList chain = new App.CertificateStorage.ObjectList();

		// take the first cert, add it to chain list
		CertificateChoice current = (CertificateChoice)certificates[0];
		certificates.RemoveAt(0);
		chain.Add( current );
		
		// get parent certs and insert (at pos 0) to chain list
		while( true )
		{
			// Each parent goes to the front, so the top issuer ends first; for input [B, A, C]
			// where A issued B and B issued C, this loop gives [A, B] and the child loop appends
			// C.
			CertificateChoice parent = FindChainNeighbor( current, certificates, true );
			if( parent == null ) break;
			
			current = parent;
			chain.InsertAt( current, 0 );
			certificates.Remove( parent );
		}
		
		// get child certs and add (at end) to chain list
		current = (CertificateChoice)chain[chain.Count-1];
		// Matched certificates leave the candidate list each time, so both walks end once no name
		// matches or the list runs out.
		while( true )
		{
			CertificateChoice child = FindChainNeighbor( current, certificates, false );
			if( child == null ) break;
			
			current = child;
			chain.Add( current );
			certificates.Remove( child );
		}
		
		// add remaining certs to chain list
		for( int i = 0; i < certificates.Count; i++ ) {
			chain.Add( certificates[i] );
		}
		
		// copy chain list to the input list
		certificates.Clear();
		for( int i = 0; i < chain.Count; i++ ) {
			certificates.Add( chain[i] );
		}
	}
	
	private static CertificateChoice FindChainNeighbor( CertificateChoice certificate, App.CertificateStorage.ObjectList candidates, bool findParent )
	{
		// Names are compared as ToBase64 strings of their entries, so only identical entries
		// match; the first match wins and is removed from candidates before being returned.
		string subject = ToBase64( certificate.Certificate.Tbs.Subject.Entries );
		string issuer = ToBase64( certificate.Certificate.Tbs.Issuer.Entries );

		if( findParent ) {
			for( int i = 0; i < candidates.Count; i++ ) {
				CertificateChoice candidate = (CertificateChoice)candidates[i];
				string candidateSubject = ToBase64( candidate.Certificate.Tbs.Subject.Entries );
				if( issuer.Equals( candidateSubject ) ) {
					candidates.RemoveAt( i );
					return candidate;
				}
			}
		} else {
			for( int i = 0; i < candidates.Count; i++ ) {
				CertificateChoice candidate = (CertificateChoice)candidates[i];
				string candidateIssuer = ToBase64( candidate.Certificate.Tbs.Issuer.Entries );
				if( subject.Equals( candidateIssuer ) ) {
					candidates.RemoveAt( i );
					return candidate;
				}
			}
		}

		return null;
	}

	private static object cipherLock = new object();
	public static int DefaultFlags = 0;
	private static ResultCache StoreLock = new ResultCache();
}
}
