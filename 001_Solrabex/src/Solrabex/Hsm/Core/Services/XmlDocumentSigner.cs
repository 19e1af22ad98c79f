/*
 * Adds an enveloped XAdES signature to an XML document while the signing key stays in an HSM.
 * SignAsync loads the certificate from the HSM, builds one reference over the whole document with
 * the enveloped-signature transform and SHA-512, and sets the XAdES properties. It generates
 * XAdES-T with a timestamp client when SetTimestampServer has run, and XAdES-BES otherwise. When
 * the signer needs the signature value it raises OnRemoteSignAsync; the handler reads partition
 * and label back from signer.Tag, wraps the hash as DigestInfo and asks the HSM to sign it, and
 * the signed document is returned as bytes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Solrabex.Hsm.Core.Interfaces;
using Solrabex.Hsm.Core.Xml;

namespace Solrabex.Hsm.Core.Services
{
    internal class XmlDocumentSigner : BaseDocumentSigner, IXmlDocumentSigner
    {
        /// <summary>
        /// Raw numeric codes handed to the signer and the XAdES properties below.
        /// </summary>
        private const short SignatureMethodRsaSha512 = 5;
        private const short DigestMethodSha512 = 5;
        private const short X509IncludeDataParams = 8;
        private const short TimestampCanonicalization = 1;
        private const short XAdESVersionId = 4;
        private const int XAdESIncludedFlags = 1;
        private const short XAdESFormT = 4;
        private const short XAdESFormBes = 2;
        private const int TimestampHashAlgorithmSha512 = 28934;

        private string TimestampServiceUrl { get; set; }
        
        private bool TimestampServiceEnable { get; set; }

        public XmlDocumentSigner(IHsmService hsmService) : base(hsmService)
        {
        }

        /// <summary>
        /// The temporary stream is disposed only after the inner SignAsync has finished reading it,
        /// because the await sits inside the try.
        /// </summary>
        public async Task<byte[]> SignAsync(byte[] document, int partitionNo, string certLabel)
        {
            MemoryStream xmlStream = new MemoryStream(document);
            try
            {
                return await SignAsync(xmlStream, partitionNo, certLabel);
            }
            finally
            {
                if (xmlStream != null)
                    xmlStream.Dispose();
            }
        }

        /// <summary>
        /// Reads the document from the current position of the stream; the certificate comes from
        /// the HSM as public data only, so the private-key operation goes through the remote-sign
        /// events.
        /// </summary>
        public async Task<byte[]> SignAsync(Stream document, int partitionNo, string certLabel)
        {
            var cert = await hsmService.GetCertificateDataAsync(partitionNo, certLabel);
            SBX509.TElX509Certificate signingCertificate = new SBX509.TElX509Certificate();
            signingCertificate.LoadFromBuffer(cert);

            AsyncTElXmlSigner signer = new AsyncTElXmlSigner();
            try
            {
                signer.SignatureMethod = SignatureMethodRsaSha512;
                // The synchronous handler only throws NotSupportedException, so the HSM is reached
                // only if the library raises the async event.
                signer.OnRemoteSign += Signer_OnRemoteSign;
                signer.OnRemoteSignAsync += Signer_OnRemoteSignAsync;

                // Create XAdES processor
                SBXMLAdESIntf.TElXAdESSigner xadesSigner = new SBXMLAdESIntf.TElXAdESSigner();
                // Declared outside the try so the finally can dispose them; both stay null when
                // timestamping is off.
                SBHTTPSClient.TElHTTPSClient httpClient = null;
                SBHTTPTSPClient.TElHTTPTSPClient tspClient = null;
                try
                {
                    // Create an instance of XML Processor
                    SBXMLCore.TElXMLDOMDocument xml = new SBXMLCore.TElXMLDOMDocument();

                    // Load an existing document from a stream
                    xml.LoadFromStream(document);

                    //select XAdES signer as extension processor
                    signer.XAdESProcessor = xadesSigner;

                    // Create XML-DSIG Reference.
                    SBXMLSec.TElXMLReference Ref = new SBXMLSec.TElXMLReference();

                    // Create and setup Transform chain 
                    // to apply to the referencing document:
                    SBXMLTransform.TElXMLEnvelopedSignatureTransform tran = new SBXMLTransform.TElXMLEnvelopedSignatureTransform();
                    
                    // Add Transforms to Reference object
                    Ref.TransformChain.Add(tran);
                    
                    // The referencing document is current document
                    Ref.URI = "";
                    Ref.DigestMethod = DigestMethodSha512;
                    // With the enveloped-signature transform, the signature later inserted into
                    // this element is left out of the digest.
                    Ref.URINode = xml.DocumentElement;
                    
                    // Add Reference to XML signer
                    signer.References.Add(Ref);
                    
                    // Use X509 certificate information as Key Source
                    SBXMLSec.TElXMLKeyInfoX509Data x509cert = new SBXMLSec.TElXMLKeyInfoX509Data(true);
                    x509cert.Certificate = signingCertificate;
                    x509cert.IncludeKeyValue = false;
                    x509cert.IncludeDataParams = X509IncludeDataParams;
                    // The KeyInfo carries certificate data but no raw key value.
                    signer.KeyData = x509cert;
                    
                    // Set object tag to contain required data
                    signer.Tag = new object[] { partitionNo, certLabel };

                    // Update digests 
                    signer.UpdateReferencesDigest();
                    
                    // Before signing the document, set XAdES-specific properties 
                    // Set canonicalization method for timestamps
                    xadesSigner.TimestampCanonicalizationMethod = TimestampCanonicalization;
                    // Set XAdES version
                    xadesSigner.XAdESVersion = XAdESVersionId;
                    // Set DigestMethod for signing certificate
                    xadesSigner.SigningCertificatesDigestMethod = DigestMethodSha512;
                    // Set included XAdES elements
                    xadesSigner.Included |= XAdESIncludedFlags;
                    
                    //Prepare xades certs to be signed
                    SBCustomCertStorage.TElMemoryCertStorage certStorage = new SBCustomCertStorage.TElMemoryCertStorage();
                    certStorage.Add(signingCertificate, false);
                    
                    // Assign signing certificates
                    xadesSigner.SigningCertificates = certStorage;
                    // Set signing time. Signing time is UTC Time
                    xadesSigner.SigningTime = DateTime.UtcNow;
                    // Set DigestMethod used calculate DigestValue 
                    // for SignedProperties element
                    xadesSigner.SignedPropertiesReferenceDigestMethod = DigestMethodSha512;

                    // Only the flag is tested; SetTimestampServer, the only place that sets it,
                    // also sets a non-empty URL, so the TSP client never gets an empty address.
                    if (TimestampServiceEnable)
                    {
                        httpClient = new SBHTTPSClient.TElHTTPSClient();
                        // The timestamp request hash and the CMS signing hash use the same numeric
                        // algorithm code.
                        tspClient = new SBHTTPTSPClient.TElHTTPTSPClient
                        {
                            HTTPClient = httpClient,
                            URL = TimestampServiceUrl,
                            HashAlgorithm = TimestampHashAlgorithmSha512,
                            CMSSignHashAlgorithm = TimestampHashAlgorithmSha512
                        };
                        // Add signature timestamp with specified time stamping authority from TSA client 
                        xadesSigner.AddSignatureTimestamp(tspClient);
                    
                        // Generate a XAdES-T enveloped signature 
                        // [XAdES Baseline Profile, Level T(imestamp)]
                        xadesSigner.Generate(XAdESFormT);
                    }
                    else
                    {
                        xadesSigner.Generate(XAdESFormBes);
                    }

                    // Hash calculated on the encoded Signature element
                    signer.GenerateSignature();

                    // Copy enveloped signature in the document and save it
                    await signer.SaveEnvelopedAsync(xml.DocumentElement);

                    // The document is saved only after the signature has been inserted into its
                    // root element, so the returned bytes contain that signature.
                    using (var outputStream = new MemoryStream())
                    {
                        xml.SaveToStream(outputStream);
                        return outputStream.ToArray();
                    }
                }
                finally
                {
                    // xadesSigner is always created before this try, so its null test always
                    // passes; the TSP client is disposed before the HTTP client it uses.
                    if (xadesSigner != null)
                        xadesSigner.Dispose();
                    if (tspClient != null)
                        tspClient.Dispose();
                    if (httpClient != null)
                        httpClient.Dispose();
                }
            }
            finally
            {
                if (signer != null)
                    signer.Dispose();
            }
        }

        /// <summary>
        /// Matches the library's synchronous event and fails at once, so a blocking HSM call is
        /// never made.
        /// </summary>
        private static void Signer_OnRemoteSign(object Sender, byte[] Hash, ref byte[] SignedHash)
        {
            throw new NotSupportedException("Synchronous remote signing is not supported.");
        }

        /// <summary>
        /// Depends on SignAsync having stored object[] { partitionNo, certLabel } in signer.Tag.
        /// The hash is wrapped by CreateDigestInfo from the base class, and the trailing 1 is
        /// passed to SignHash as in the PDF signer.
        /// </summary>
        private async Task<byte[]> Signer_OnRemoteSignAsync(object sender, byte[] hash)
        {
            SBXMLSig.TElXMLSigner signer = sender as SBXMLSig.TElXMLSigner;
            var tags = signer.Tag as object[];
            var digest = CreateDigestInfo(hash);
            
            var signedHash = await hsmService
                .SignHash(digest, (int)tags[0], tags[1].ToString(), 1);
            
            return signedHash;
        }

        /// <summary>
        /// Rejects null or empty URLs; once called, every later SignAsync on this instance produces
        /// XAdES-T.
        /// </summary>
        public void SetTimestampServer(string url)
        {
            if(string.IsNullOrEmpty(url))
                throw new ArgumentNullException(nameof(url));
            
            TimestampServiceUrl = url;
            TimestampServiceEnable = true;
        }
    }
}
