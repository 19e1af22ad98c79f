/*
 * Encodes a versioned sequence with an optional [0] certificate block, a SET of signer choices, an
 * encapsulated content identifier and an optional [1] attribute set. ChoiceItem decodes one
 * element by its leading tag into one of five typed fields, and SignedData rejects any signer
 * whose tag matched none of them. CertificateSet2 opens an outer element with the tag it is given,
 * then reads optional [0] certificate and [1] revocation lists inside it. Write methods emit the
 * same order as the reads, with optional parts driven by null checks.
 */
using System;

using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    class ChoiceItem
    {
        public void ReadChoice(Asn1Reader a)
        {
            // With no child left, nothing is read and all fields stay null.
            if (!a.HasMoreChildren())
            {
                return;
            }

            int choice = a.PeekTagByte();

            if (choice == 0x30)
            {
                SequenceValue = new VersionedChoice();
                SequenceValue.Decode(a);
            }
            else if (choice == 0xA1)
            {
                Tagged161Value = new SecurityInfo();
                Tagged161Value.DecodeTagged(a, 0xA1);
            }
            else if (choice == 0xA2)
            {
                Tagged162Value = new ProtectedContent();
                Tagged162Value.DecodeTagged(a, 0xA2);
            }
            else if (choice == 0xA3)
            {
                Tagged163Value = new RecipientEntry();
                Tagged163Value.DecodeTagged(a, 0xA3);
            }
            else if (choice == 0xA4)
            {
                Tagged164Value = new KeyedValue();
                Tagged164Value.DecodeTagged(a, 0xA4);
            }
        }

        /// <summary>
        /// Only the first non-null field, in the order checked, is written. An item with all fields
        /// null writes nothing.
        /// </summary>
        public void WriteChoice(Asn1Writer a)
        {
            if (SequenceValue != null)
            {
                SequenceValue.Encode(a);
                return;
            }

            if (Tagged161Value != null)
            {
                Tagged161Value.EncodeTagged(a, 0xA1);
                return;
            }

            if (Tagged162Value != null)
            {
                Tagged162Value.EncodeTagged(a, 0xA2);
                return;
            }

            if (Tagged163Value != null)
            {
                Tagged163Value.EncodeTagged(a, 0xA3);
                return;
            }

            if (Tagged164Value != null)
            {
                Tagged164Value.EncodeTagged(a, 0xA4);
                return;
            }
        }

        public VersionedChoice SequenceValue;
        public SecurityInfo Tagged161Value;
        public ProtectedContent Tagged162Value;
        public RecipientEntry Tagged163Value;
        public KeyedValue Tagged164Value;
    }

    class CertificateSet2
    {
        /// <summary>
        /// The tag b is passed in so the caller can open the outer element with the tag it peeked.
        /// The [0] and [1] lists are each optional, but they must appear in that order because [1]
        /// is checked only after [0].
        /// </summary>
        public void ReadBody(Asn1Reader a, int b)
        {
            a.ExpectTag(b);

            if (a.HasMoreChildren())
            {
                if ((a.PeekTagByte() == 0xa0))
                {
                    a.ExpectTag(0xa0);
                    Certificates = new List<CertificateChoices>();
                    while (a.HasMoreChildren())
                    {
                        CertificateChoices attrMsg = new CertificateChoices();
                        attrMsg.ReadChoice(a);
                        Certificates.Add(attrMsg);
                    }

                    a.EndElement();
                }


                // HasMoreChildren is checked again because the [0] list may have consumed the last
                // child.
                if ((a.HasMoreChildren() && (a.PeekTagByte() == 0xa1)))
                {
                    a.ExpectTag(0xa1);
                    Revocations = new List<CertificateChoice2>();
                    while (a.HasMoreChildren())
                    {
                        CertificateChoice2 attrMsg = new CertificateChoice2();
                        attrMsg.Decode(a);
                        Revocations.Add(attrMsg);
                    }

                    a.EndElement();
                }
            }

            a.EndElement();
        }


        public void WriteBody(Asn1Writer a, int b)
        {
            a.BeginElement(b);
            if (Certificates != null)
            {
                a.BeginElement(0xa0);
                for (int i = 0; i < Certificates.Count; i++)
                {
                    (Certificates[i]).WriteChoice(a);
                }

                a.EndElement();
            }

            if (Revocations != null)
            {
                a.BeginElement(0xa1);
                for (int i = 0; i < Revocations.Count; i++)
                {
                    (Revocations[i]).Encode(a);
                }

                a.EndElement();
            }

            a.EndElement();
        }


        public System.Collections.Generic.List<CertificateChoices> Certificates;
        public System.Collections.Generic.List<CertificateChoice2> Revocations;
    }


    class SignedData
    {
        public void ReadSignedData(Asn1Reader a)
        {
            a.BeginSequence();
            Version = a.DecodeInt32();
            int tag = a.PeekTagByte();

            // The certificate block is read only when the next tag is 0xa0; otherwise the reader
            // goes straight to the signer SET.
            if (tag == 0xa0)
            {
                CertificateSet = new CertificateSet2();
                CertificateSet.ReadBody(a, tag);
            }

            a.BeginSet();

            while (a.HasMoreChildren())
            {
                ChoiceItem ridmsg = new ChoiceItem();
                ridmsg.ReadChoice(a);
                // ReadChoice leaves all fields null on an unrecognised tag without consuming it.
                // This check stops the loop from adding empty items and from looping forever on
                // the same element.
                if (ridmsg.SequenceValue == null && ridmsg.Tagged161Value == null && ridmsg.Tagged162Value == null
                    && ridmsg.Tagged163Value == null && ridmsg.Tagged164Value == null)
                {
                    throw new PdfException(446, "Unexpected tag in signer set.");
                }
                Signers.Add(ridmsg);
            }

            a.EndSet();
            EncapsulatedContent.Decode(a);

            // Only a trailing 0xA1 element is read as Crls; any other trailing child is left
            // unread before EndSequence.
            if (a.HasMoreChildren())
            {
                tag = a.PeekTagByte();
                if (tag == 0xA1)
                {
                    Crls = new AttributeSet();
                    Crls.Tag = tag;
                    Crls.Decode(a);
                }
            }

            a.EndSequence();
        }


        public void WriteSignedData(Asn1Writer a)
        {
            a.BeginSequence();
            a.WriteInteger(Version);

            if (CertificateSet != null)
            {
                // The certificate block is always written with tag 0xa0, the only tag the reader
                // accepts for it.
                CertificateSet.WriteBody(a, 0xa0);
            }

            a.BeginSet();
            for (int i = 0; i < Signers.Count; i++)
            {
                Signers[i].WriteChoice(a);
            }

            a.EndSet();
            EncapsulatedContent.Encode(a);


            if (Crls != null)
            {
                // The tag is reset to 0xa1 before encoding, so a set built in code whose Tag was
                // never assigned is written with the tag the reader expects.
                Crls.Tag = 0xa1;
                Crls.Encode(a);
            }


            a.EndSequence();
        }


        public int Version;
        public CertificateSet2 CertificateSet;
        public System.Collections.Generic.List<ChoiceItem> Signers = new List<ChoiceItem>();
        public ContentIdentifier EncapsulatedContent = new ContentIdentifier();
        public AttributeSet Crls;
    }

}
