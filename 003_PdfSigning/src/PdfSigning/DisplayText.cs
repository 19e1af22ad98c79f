/*
 * Reads and writes text choices and the notice structures built on them. DisplayText records the
 * tag byte it saw in Choice and uses it to pick the string reader. On write it uses the same value
 * to pick the encoder, so a value that was read is written back with its tag. ExplicitText holds
 * one DisplayText followed by a sequence of byte arrays. UserNotice holds an optional ExplicitText
 * and an optional DisplayText.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace PdfSigning
{
    class DisplayText
    {
        public void ReadText(Asn1Reader a)
        {
            Choice = a.PeekTagByte();

            if (Choice == 0x1e)
            {
                Text = a.ReadBmpString();
                return;
            }

            if (Choice == 0xC)
            {
                Text = a.ReadUtf8String();
                return;
            }

            if (Choice == 0x1A)
            {
                Text = a.ReadNumericString();
                return;
            }

            // Any other tag raises error 446 and leaves Choice set to that tag.
            throw new PdfException(446, "Unsupported DisplayText choice " + Choice.ToString());
        }

        public void WriteText(Asn1Writer a)
        {
            if (Choice == 0x1e)
            {
                a.WriteBmpString(Text);
                return;
            }

            if (Choice == 0xC)
            {
                a.WriteUtf8String(Text);
                return;
            }

            if (Choice == 0x1A)
            {
                a.WriteElement(Choice, StringUtil.GetBytes(Text));
                return;
            }

            // A Choice not matched above falls through to WriteElement with Choice as the tag. A
            // DisplayText that was never read still has Choice -1 here.
            a.WriteElement(Choice, StringUtil.GetBytes(Text));
        }


        public string Text = "";
        public int Choice = -1;
    }

    class ExplicitText
    {
        public void ReadExplicitText(Asn1Reader a)
        {
            a.BeginSequence();

            DisplayTextValue.ReadText(a);

            a.BeginSequence();

            while (a.HasMoreChildren())
            {
                // Each child of the inner sequence is kept as its content bytes, and
                // WriteExplicitText writes them back through WriteIntegerBytes.
                Payloads.Add(a.ReadContent());
            }

            a.EndSequence();

            a.EndSequence();
        }

        public void WriteExplicitText(Asn1Writer a)
        {
            a.BeginSequence();

            DisplayTextValue.WriteText(a);

            a.BeginSequence();

            for (int i = 0; i < Payloads.Count; i++)
            {
                a.WriteIntegerBytes(Payloads[i]);
            }

            a.EndSequence();

            a.EndSequence();
        }


        public DisplayText DisplayTextValue = new DisplayText();
        public List<byte[]> Payloads = new List<byte[]>();
    }

    class UserNotice
    {
        public void ReadUserNotice(Asn1Reader a)
        {
            a.BeginSequence();

            if (a.HasMoreChildren())
            {
                // A 0x30 tag marks the optional ExplicitText. If it is absent, a remaining child
                // is read as the DisplayText alone.
                if (a.PeekTagByte() == 48)
                {
                    NoticeText = new ExplicitText();
                    NoticeText.ReadExplicitText(a);
                }

                if (a.HasMoreChildren())
                {
                    NoticeDisplayText = new DisplayText();
                    NoticeDisplayText.ReadText(a);
                }
            }

            a.EndSequence();
        }


        public void WriteUserNotice(Asn1Writer a)
        {
            a.BeginSequence();

            if (NoticeText != null)
            {
                NoticeText.WriteExplicitText(a);
            }
            if (NoticeDisplayText != null)
            {
                NoticeDisplayText.WriteText(a);
            }

            a.EndSequence();
        }


        public ExplicitText NoticeText;
        public DisplayText NoticeDisplayText;
    }
}
