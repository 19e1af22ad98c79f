/*
 * Relays a document engine's callbacks to an owner object and filters a few configuration names.
 * The constructor keeps the owner only when it implements IPasswordEvents. Error, password,
 * recipient-info and log callbacks then forward their arguments to it, and are dropped when it
 * does not. Configuration lines are checked here first: two names are answered locally, six are
 * rejected, and the rest go to the base class. The title is cleared on every reset and after each
 * run.
 */
namespace PdfSigning {
    using System;
    using System.Threading.Tasks;
    internal class CallbackRelay : PdfDocument4
    {
        /// <summary>
        /// Null when the owner does not implement IPasswordEvents, so every forwarding method
        /// checks it before calling out.
        /// </summary>
        private IPasswordEvents events;
        private PdfDocument2 document = new PdfDocument2();
        public CallbackRelay(object owner, object context) : base(context)
        {
            this.Attach(this.document);
            if (owner is IPasswordEvents)
            {
                this.events = (IPasswordEvents)owner;
            }

            // Runs the override below, so the title is already empty once construction finishes.
            this.ResetState();
        }

        protected internal override async Task<string> ProcessConfigAsync(ConfigLine line)
        {
            if (line.HasName("EncryptionAlgorithm"))
            {
                // Only a bare key is answered, with the current title; any other form of the line
                // returns an empty string and changes nothing here.
                if (!line.IsBareKey())
                {
                    return "";
                }

                return this.GetTitle();
            }

            if (line.HasName("Permissions"))
            {
                if (!line.IsBareKey())
                {
                    return "";
                }

                int permissions = this.GetPermissions();
                return permissions.ToString() ?? "";
            }

            if (line.HasName("AFRelationship"))
            {
                // These six names are refused with code 202 before the base class can see them.
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            if (line.HasName("FontPaths"))
            {
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            if (line.HasName("FallbackFont"))
            {
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            if (line.HasName("EnforcePDFA"))
            {
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            if (line.HasName("PDFALevel"))
            {
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            if (line.HasName("PDFAPolicy"))
            {
                throw new PdfException(202, "Unknown config property name \"" + line.GetName() + "\".");
            }

            // Every other name is handled by the base class.
            return await base.ProcessConfigAsync(line);
        }

        protected internal override void ResetState()
        {
            base.ResetState();
            this.SetTitle("");
        }

        protected internal override async Task RunAsync()
        {
            await base.RunAsync();
            // The title is cleared only after the base run completes; if the base run throws, the
            // title keeps its value.
            this.SetTitle("");
        }

        public override void OnError(int code, string description)
        {
            if (this.events != null)
            {
                this.events.FireError(code, description);
            }
        }

        public override void SetFlags(bool available, bool[] cancel)
        {
            if (this.events != null)
            {
                // The cancel array is passed by reference, so values the handler writes into it
                // are seen by the caller.
                this.events.FirePassword(available, cancel);
            }
        }

        public override void WriteCMap(string certIssuer, string certSerialNumber, string certSubject, bool match, bool[] cancel)
        {
            if (this.events != null)
            {
                this.events.FireRecipientInfo(certIssuer, certSerialNumber, certSubject, match, cancel);
            }
        }

        public override void WriteEntry(int level, string message, string logType)
        {
            if (this.events != null)
            {
                this.events.FireLog(level, message, logType);
            }
        }
    }
}
