/*
 * Links a PDF encryption component to an optional event sink and to named config settings. The
 * constructor attaches its own PdfDocument2, keeps the sink only if it is an EventSink, then calls
 * ResetState. Each of the four event overrides forwards to the matching Fire method on that sink,
 * or does nothing when no sink was kept. ProcessConfigAsync reads or writes a fixed set of named
 * settings, rejects six others, and passes every remaining name to the base class.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PdfSigning
{
    internal class EncryptionConfig : PdfDocument4
    {
        /// <summary>
        /// This stays null unless the constructor receives an EventSink, and while it is null the
        /// event overrides below drop their events.
        /// </summary>
        private EventSink eventSink = null;
        private PdfDocument2 document = new PdfDocument2();

        /// <summary>
        /// The description is cleared after the base run, so any description set by base.RunAsync
        /// is replaced with an empty string.
        /// </summary>
        protected internal override async Task RunAsync()
        {
            await base.RunAsync();
            SetDescription("");
        }

        /// <summary>
        /// config goes straight to the base constructor; a sink that is not an EventSink, including
        /// null, is ignored without error.
        /// </summary>
        public EncryptionConfig(object sink, object config) : base(config)
        {
            Attach(document);
            if (sink is EventSink)
            {
                eventSink = (EventSink)sink;
            }
            // This virtual call reaches the override below, so the description starts out empty.
            ResetState();
        }

        protected internal override void ResetState()
        {
            base.ResetState();
            SetDescription("");
        }
        public override void OnError(int code, string msg) //General error event handler
        {
            if (eventSink != null)
            {
                eventSink.FireError(code, msg);
            }
        }

        public override void WriteEntry(int logLevel, string message, string logType) // In-process log event handler
        {
            if (eventSink != null)
            {
                eventSink.FireLog(logLevel, message, logType);
            }
        }

        /// <summary>
        /// Arrays are reference types, so the sink receives the caller's own array and can write
        /// results into it; without a sink the array is left as given.
        /// </summary>
        public override void SetFlags(bool retry, bool[] success)
        {
            if (eventSink != null)
            {
                eventSink.FirePassword(retry, success);
            }
        }

        public override void WriteCMap(string role, string uniqueID, string certSerialNumber, bool supportsKeyEncipherment, bool[] matchFound)
        {
            if (eventSink != null)
            {
                eventSink.FireRecipientInfo(role, uniqueID, certSerialNumber, supportsKeyEncipherment, matchFound);
            }
        }


        /// <summary>
        /// Every name handled here follows one pattern: a bare key returns the current value as
        /// text, while a key with a value stores it and returns an empty string. Bools come back as
        /// "True" or "False" through bool.ToString and ints through int.ToString. For example, a
        /// bare UseOAEP line returns GetHidden() as "True" or "False", and RC4KeyBits with the
        /// integer value 128 calls SetBatchSize(128) and returns "".
        /// </summary>
        protected internal override async Task<string> ProcessConfigAsync(ConfigLine configLine) //get value of config properties based on name, pass to parent class if not found
        {
            int num;
            bool flag;
            if (configLine.HasName("RC4KeyBits"))
            {
                if (configLine.IsBareKey())
                {
                    num = GetBatchSize();
                    return num.ToString() ?? "";
                }
                SetBatchSize(configLine.GetIntValue());
                return "";
            }
            if (configLine.HasName("CompressStreams"))
            {
                if (configLine.IsBareKey())
                {
                    flag = GetContextFlag();
                    return flag.ToString() ?? "";
                }
                SetContextFlag(configLine.GetBoolValue());
                return "";
            }
            if (configLine.HasName("UseOAEP"))
            {
                if (configLine.IsBareKey())
                {
                    flag = GetHidden();
                    return flag.ToString() ?? "";
                }
                SetHidden(configLine.GetBoolValue());
                return "";
            }
            // The three OAEP string settings are stored and returned exactly as given, with no
            // parsing or conversion.
            if (configLine.HasName("OAEPMGF1HashAlgorithm"))
            {
                if (configLine.IsBareKey())
                {
                    return GetOwner();
                }
                SetOwner(configLine.GetValue());
                return "";
            }
            if (configLine.HasName("OAEPRSAHashAlgorithm"))
            {
                if (configLine.IsBareKey())
                {
                    return GetGroupName();
                }
                SetGroupName(configLine.GetValue());
                return "";
            }
            if (configLine.HasName("OAEPParams"))
            {
                if (configLine.IsBareKey())
                {
                    return GetHash();
                }
                SetHash(configLine.GetValue());
                return "";
            }
            if (configLine.HasName("EncryptMetadata"))
            {
                if (configLine.IsBareKey())
                {
                    flag = GetSealed();
                    return flag.ToString() ?? "";
                }
                SetSealed(configLine.GetBoolValue());
                return "";
            }
            if (configLine.HasName("HardenedKeyGeneration"))
            {
                if (configLine.IsBareKey())
                {
                    flag = GetTrusted();
                    return flag.ToString() ?? "";
                }
                SetTrusted(configLine.GetBoolValue());
                return "";
            }
            // These six names throw error 202 as unknown names, so the base class never sees them.
            if (configLine.HasName("AFRelationship"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            if (configLine.HasName("FontPaths"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            if (configLine.HasName("FallbackFont"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            if (configLine.HasName("EnforcePDFA"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            if (configLine.HasName("PDFALevel"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            if (configLine.HasName("PDFAPolicy"))
            {
                throw new PdfException(202, "Unknown config property name \"" + configLine.GetName() + "\".");
            }
            // Any name not matched above falls through to the base class, and its result is
            // returned unchanged.
            return await base.ProcessConfigAsync(configLine);
        }
    }
}
