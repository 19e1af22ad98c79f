/*
 * Holds a SEQUENCE whose fields are three optional context-tagged parts, [0], [1] and [2], each
 * carrying an algorithm structure. Decoding checks the next byte for tags 160, 161 and 162 in that
 * order, unwraps each tag that is present, and decodes its content into a fresh object. Encoding
 * omits [0] and [1] while their algorithm OID equals the SHA-1 OID that the constructor presets,
 * and always writes [2].
 */
using System;
namespace PdfSigning
{
    class ContextTaggedSequence : Asn1ObjectIdentifier
    {
        internal SignerAlgorithm Tag0 = new SignerAlgorithm();
        internal MgfSignerAlgorithm Tag1 = new MgfSignerAlgorithm();
        internal SignerAlgorithm Tag2 = new SignerAlgorithm();

        public ContextTaggedSequence()
            : base()
        {
            ExpectedTag = 48;
            // Presets [0] to the Sha1Oid value. An absent [0] on decode and an untouched field on
            // encode therefore both match the check that Encode uses to skip [0].
            Tag0.algorithmId.ObjectId = "1.3.14.3.2.26";
        }

        /// <summary>
        /// Overridden with an empty body, so nothing runs here once decoding finishes.
        /// </summary>
        protected internal override void OnDecoded()
        {
        }

        protected internal override int DecodeContent(byte[] data, int offset)
        {
            // Tags must appear in ascending order; once [1] or [2] has been consumed, a later [0]
            // is no longer looked for.
            if (ReadByteAt(data, offset) == 160)
            {
                Asn1Element2 tagged0 = new Asn1Element2();
                tagged0.SetTag(160);
                offset = tagged0.DecodeFrom(data, offset);
                Tag0 = new SignerAlgorithm();
                Tag0.DecodeComplete(tagged0.Content);
            }
            if (ReadByteAt(data, offset) == 161)
            {
                Asn1Element2 tagged1 = new Asn1Element2();
                tagged1.SetTag(161);
                offset = tagged1.DecodeFrom(data, offset);
                Tag1 = new MgfSignerAlgorithm();
                Tag1.DecodeComplete(tagged1.Content);
            }
            if (ReadByteAt(data, offset) == 162)
            {
                Asn1Element2 tagged2 = new Asn1Element2();
                tagged2.SetTag(162);
                offset = tagged2.DecodeFrom(data, offset);
                Tag2 = new SignerAlgorithm();
                Tag2.DecodeComplete(tagged2.Content);
            }
            // Completion is set directly here, even when none of the three tags matched, and
            // DecodeEndOfContents is not called.
            IsComplete = true;
            return offset;
        }

        public override void Encode(DerStream output)
        {
            DerStream body = new DerStream();
            if (!Tag0.algorithmId.ObjectId.Equals("1.3.14.3.2.26"))
            {
                DerStream part0 = new DerStream();
                Tag0.Encode(part0);
                part0.SetExplicitTag(160);
                body.WriteEncoded(part0.FinishEncoding());
            }
            // The test for [1] reads the OID of its nested MGF algorithm rather than an OID of its
            // own.
            if (!Tag1.mgfAlgorithm.algorithmId.ObjectId.Equals("1.3.14.3.2.26"))
            {
                DerStream part1 = new DerStream();
                Tag1.Encode(part1);
                part1.SetExplicitTag(161);
                body.WriteEncoded(part1.FinishEncoding());
            }
            // [2] has no default check and is written on every call, even if Tag2 was never
            // decoded or set.
            DerStream part2 = new DerStream();
            Tag2.Encode(part2);
            part2.SetExplicitTag(162);
            body.WriteEncoded(part2.FinishEncoding());
            body.SetExplicitTag(ExpectedTag);
            output.WriteEncoded(body.FinishEncoding());
        }
    }
}
