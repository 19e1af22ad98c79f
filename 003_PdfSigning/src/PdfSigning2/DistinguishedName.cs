 /*
  * Encodes and decodes building blocks shared by the signing code: algorithm identifiers with
  * their parameters, distinguished names, extensions, certificates and a few small lists. Names
  * nest three levels deep: DistinguishedName holds RelativeName entries, and each entry is a SET
  * of AttributeTypeAndValue pairs. A name can also be built from text with Parse and printed with
  * Format. Each ReadFrom consumes one element from a shared AsnParser and each WriteTo emits one
  * to a shared AsnBuilder; overloads that take a tag let callers replace the default SEQUENCE tag
  * 48 with an implicit context tag.
  */
 #region Imports
using App.CertificateStorage;
using System;
using System.Collections;
using System.Collections.Generic;
#endregion
namespace PdfSigning2 {
#region AlgorithmIdentifier
  /// <summary>
  /// Parameters has three states: null means no parameters element, an empty array means an
  /// explicit NULL, and anything else is the raw encoded parameters element. For the OIDs listed in
  /// ReadFrom, the parameters are also decoded into ParsedParameters.
  /// </summary>
  class AlgorithmIdentifier {
    public string Algorithm = "";
    public byte[] Parameters;
    public object ParsedParameters;
    public void ReadFrom(AsnParser parser) {
      this.ReadFrom(parser, 48);
    }
    public void ReadFrom(AsnParser parser, int tag) {
      parser.BeginElement(tag);
      this.Algorithm = parser.ReadOid();
      // Tag 5 is NULL. Other parameters are kept raw and, for the listed OIDs, parsed again by a
      // separate parser over that copy, so the main parser's position depends only on the raw
      // read.
      if (parser.HasMoreChildren()) {
        if (parser.PeekTag() == 5) {
          parser.ReadNull();
          this.Parameters = PdfConstants.EmptyBytes;
        } else {
          this.Parameters = parser.ReadRawElement();
          if (this.Algorithm.Equals("1.2.840.113549.1.1.10")) {
            ContextTaggedOptions options = new ContextTaggedOptions();
            options.ReadContextTaggedOptions(new AsnParser(this.Parameters));
            this.ParsedParameters = options;
          } else if (this.Algorithm.Equals("1.2.840.113549.1.5.13")) {
            PbeParameters pbeParameters = new PbeParameters();
            pbeParameters.ReadFrom(new AsnParser(this.Parameters));
            this.ParsedParameters = pbeParameters;
          } else if (this.Algorithm.Equals("1.2.840.113549.1.12.1.1") || this.Algorithm.Equals("1.2.840.113549.1.12.1.2") || this.Algorithm.Equals("1.2.840.113549.1.12.1.3") || this.Algorithm.Equals("1.2.840.113549.1.12.1.4") || this.Algorithm.Equals("1.2.840.113549.1.12.1.5") || this.Algorithm.Equals("1.2.840.113549.1.12.1.6")) {
            SaltAndIterations saltAndIterations = new SaltAndIterations();
            saltAndIterations.ReadFrom(new AsnParser(this.Parameters));
            this.ParsedParameters = saltAndIterations;
          } else if (this.Algorithm.Equals("1.2.840.10046.2.1")) {
            KeyBundle keyBundle = new KeyBundle();
            keyBundle.MergeFrom(new AsnParser(this.Parameters));
            this.ParsedParameters = keyBundle;
          }
        }
      } else {
        this.Parameters = null;
      }
      parser.EndElement();
    }
    public void WriteTo(AsnBuilder builder) {
      this.WriteTo(builder, 48);
    }
    public void WriteTo(AsnBuilder builder, int tag) {
      builder.BeginElement(tag);
      builder.WriteOid(this.Algorithm);
      // For three of the OIDs, Parameters is rebuilt from ParsedParameters before writing, so
      // changes made to the parsed object replace the stored bytes. The OIDs decoded into
      // SaltAndIterations are not rebuilt here and are written from Parameters as read.
      if (this.ParsedParameters != null) {
        AsnBuilder parametersBuilder = new AsnBuilder();
        if (this.Algorithm.Equals("1.2.840.113549.1.1.10")) {
          if (this.ParsedParameters is ContextTaggedOptions) {
            ((ContextTaggedOptions)this.ParsedParameters).WriteContextTaggedOptions(parametersBuilder);
          }
          this.Parameters = parametersBuilder.ToBytes();
        } else if (this.Algorithm.Equals("1.2.840.10046.2.1")) {
          if (this.ParsedParameters is KeyBundle) {
            ((KeyBundle)this.ParsedParameters).WriteTo(parametersBuilder);
          }
          this.Parameters = parametersBuilder.ToBytes();
        } else if (this.Algorithm.Equals("1.2.840.113549.1.5.13")) {
          if (this.ParsedParameters is PbeParameters) {
            ((PbeParameters)this.ParsedParameters).WriteTo(parametersBuilder);
          }
          this.Parameters = parametersBuilder.ToBytes();
        }
      }
      // Null writes nothing, an empty array writes NULL, and any other bytes are written
      // unchanged.
      if (this.Parameters != null) {
        if (this.Parameters.Length == 0) {
          builder.WriteNull();
        } else {
          builder.WriteRaw(this.Parameters);
        }
      }
      builder.EndElement();
    }
  }
#endregion
#region DistinguishedName
  /// <summary>
  /// Ordered list of RDNs. ReadFrom and Parse both append to Entries without clearing it, so
  /// filling one object twice joins the two names together.
  /// </summary>
  class DistinguishedName {
    public List<RelativeName> Entries = new List<RelativeName>();
    public void ReadFrom(AsnParser parser) {
      this.ReadFrom(parser, 48);
    }
    public void ReadFrom(AsnParser parser, int tag) {
      parser.BeginElement(tag);
      while (parser.HasMoreChildren()) {
        RelativeName entry = new RelativeName();
        entry.ReadFrom(parser);
        this.Entries.Add(entry);
      }
      parser.EndElement();
    }
    public void WriteTo(AsnBuilder builder) { this.WriteTo(builder, 48); }
    public void WriteTo(AsnBuilder builder, int tag) {
      builder.BeginElement(tag);
      for (int i = 0; i < this.Entries.Count; i++) {
        this.Entries[i].WriteTo(builder);
      }
      builder.EndElement();
    }
    /// <summary>
    /// Two names are equal when they have the same number of entries and each entry here has an
    /// equal entry somewhere in the other. Order does not matter, so CN=a, O=b equals O=b, CN=a.
    /// </summary>
    public override bool Equals(object obj) {
      if (!(obj is DistinguishedName)) {
        return false;
      }
      DistinguishedName other = (DistinguishedName)obj;
      int c = this.Entries.Count;
      if (other.Entries.Count != c) {
        return false;
      }
      for (int i = 0; i < c; i++) {
        RelativeName rdn = Entries[i];
        bool b = false;
        for (int j = 0; j < c; j++) {
          RelativeName otherRDN = other.Entries[j];
          if (rdn.Equals(otherRDN)) {
            b = true;
            break;
          }
        }
        if (!b) {
          return false;
        }
      }
      return true;
    }

    public override string ToString() {
      return this.Format(false, false);
    }

    /// <summary>
    /// Builds a comma-separated string, joining the attributes inside one RDN with a space. OIDs
    /// that Asn1Element.LookupOidName knows are shown by name, and unknown ones as the dotted OID.
    /// With hexForUnknown set, an unknown OID's value becomes # followed by the hex of the value's
    /// full encoding. Example: if the lookup gives CN and O, entries CN=Test then O=Example print
    /// as "CN=Test, O=Example", or as "O=Example, CN=Test" with reverse set.
    /// </summary>
    public string Format(bool hexForUnknown, bool reverse) {
      string result = "";
      for (int i = 0; i < this.Entries.Count; i++) {
        RelativeName rdn = this.Entries[i];
        string rdnStr = "";
        for (int j = 0; j < rdn.Attributes.Count; j++) {
          AttributeTypeAndValue t = rdn.Attributes[j];
          string attrType = t.Type;
          string value = "";
          bool flag = false;
          if (Asn1Element.LookupOidName(attrType) != null) {
            attrType = Asn1Element.LookupOidName(attrType);
            flag = true;
          }
          if (!flag && hexForUnknown) {
            // EncodedValue is the raw value element captured by ReadFrom; attributes created by
            // Parse never set it.
            value = "#" + StringHelper.ToHex(t.EncodedValue);
          } else {
            value = t.Value;
          }
          rdnStr = rdnStr + (rdnStr.Length > 0 ? " " : "") + attrType + "=" + value;
        }
        if (reverse) {
          result = rdnStr + (result.Length > 0 ? ", " : "") + result;
        } else {
          result = result + (result.Length > 0 ? ", " : "") + rdnStr;
        }
      }
      return result;
    }

    /// <summary>
    /// Splits text into RDNs that each hold one attribute. Spaces inside a type are dropped, '='
    /// ends the type, and a ',' outside quotes or the last character ends the value. Quotes stay in
    /// the value, so it keeps the EscapeValue form. Trace for CN=Test, O=Example: type CN, value
    /// Test; the comma emits the first RDN; the space is skipped; type O, value Example; the end of
    /// the text emits the second. A trailing type with no value adds nothing.
    /// </summary>
    public void Parse(string name) {
      TextBuilder typeText = new TextBuilder();
      TextBuilder valueText = new TextBuilder();
      bool readingType = true;
      bool inQuotes = false;
      bool complete = false;
      for (int i = 0; i < name.Length; i++) {
        char c = name[i];
        if (readingType) {
          if (c == '=') {
            readingType = false;
            continue;
          }
          if (c != ' ') {
            typeText.Append(c);
            continue;
          }
        } else {
          if (inQuotes) {
            if (c == '"') {
              inQuotes = false;
              valueText.Append(c);
            } else {
              valueText.Append(c);
            }
          } else if (c == '"') {
            inQuotes = true;
            valueText.Append(c);
          } else if (c == ',') {
            readingType = true;
            complete = true;
          } else {
            valueText.Append(c);
          }

          if (i == (name.Length - 1)) {
            complete = true;
          }

          if (complete) {
            RelativeName rdn = new RelativeName();
            AttributeTypeAndValue att = new AttributeTypeAndValue();
            att.Type = typeText.GetText();
            att.Value = valueText.GetText();
            rdn.Attributes.Add(att);
            this.Entries.Add(rdn);
            complete = false;
            typeText = new TextBuilder();
            valueText = new TextBuilder();
          }
        }
      }
    }
    /// <summary>
    /// Attributes built by Parse have no value tag, so WriteTo picks one with ChooseTag and maps
    /// type names back to OIDs with GetKeyword.
    /// </summary>
    public static byte[] Encode(string name) {
      DistinguishedName distinguishedName = new DistinguishedName();
      distinguishedName.Parse(name);
      AsnBuilder builder = new AsnBuilder();
      distinguishedName.WriteTo(builder, 48);
      return builder.ToBytes();
    }
    /// <summary>
    /// Reads one complete name element from the bytes and formats it with the given options.
    /// </summary>
    public static string Decode(byte[] data, bool hexForUnknown, bool reverse) {
      DistinguishedName distinguishedName = new DistinguishedName();
      distinguishedName.ReadFrom(new AsnParser(data));
      return distinguishedName.Format(hexForUnknown, reverse);
    }
  }
  /// <summary>
  /// Behaves exactly like DistinguishedName; it is the field type used for names in certificates
  /// and responses.
  /// </summary>
  class NameValue : DistinguishedName {
  }
#endregion
#region RelativeName
  /// <summary>
  /// One SET of attribute pairs. Equals matches the pairs regardless of order, in the same way
  /// DistinguishedName matches its entries.
  /// </summary>
  class RelativeName {
    public List<AttributeTypeAndValue> Attributes = new List<AttributeTypeAndValue>();
    public void ReadFrom(AsnParser parser) {
      parser.BeginSet();
      while (parser.HasMoreChildren()) {
        AttributeTypeAndValue attribute = new AttributeTypeAndValue();
        attribute.ReadFrom(parser);
        this.Attributes.Add(attribute);
      }
      parser.EndSet();
    }
    public void WriteTo(AsnBuilder builder) {
      builder.BeginSet();
      for (int i = 0; i < this.Attributes.Count; i++) {
        this.Attributes[i].WriteTo(builder);
      }
      builder.EndSet();
    }
    public override bool Equals(object obj) {
      RelativeName other;
      if (!(obj is RelativeName)) {
        return false;
      }
      if (System.Object.ReferenceEquals(this, obj)) {
        return true;
      }
      other = (RelativeName)obj;
      int count = this.Attributes.Count;
      if (count != other.Attributes.Count) {
        return false;
      }
      for (int i = 0; i < count; i++) {
        AttributeTypeAndValue att = this.Attributes[i];
        bool flag = false;
        for (int j = 0; j < count; j++) {
          if (att.Equals(other.Attributes[j])) {
            flag = true;
            break;
          }
        }
        if (!flag) {
          return false;
        }
      }
      return true;
    }
  }
#endregion
#region AttributeTypeAndValue
  class AttributeTypeAndValue {
    /// <summary>
    /// Tag of the string type the value was read with. 0 means not yet known, as after Parse;
    /// WriteTo then fills it in from ChooseTag, which also changes what Equals compares.
    /// </summary>
    private int valueTag;
    public string Type = "";
    public string Value = "";
    public void ReadFrom(AsnParser parser) {
      parser.BeginSequence();
      this.Type = parser.ReadOid();
      // The raw capture covers only the value element, tag included, and feeds EncodedValue for
      // hex output in Format.
      parser.BeginRawData();
      this.valueTag = parser.PeekTag();
      // 19 is PrintableString, 4 OCTET STRING, 12 UTF8String and 22 IA5String; 20 and 30 use the
      // readers below, and any other tag goes through the generic string reader. The tag is
      // remembered for WriteTo, which can write only these six, so a value read under any other
      // tag makes WriteTo throw error 445.
      switch (this.valueTag) {
      case 19:
        this.Value = parser.ReadStringValue();
        break;
      case 4:
        this.Value = parser.ReadStringValue();
        break;
      case 12:
        this.Value = parser.ReadUtf8String();
        break;
      case 22:
        this.Value = parser.ReadIA5String();
        break;
      case 20:
        this.Value = parser.ReadVisibleString();
        break;
      case 30:
        this.Value = parser.ReadBmpString();
        break;
      default:
        this.Value = parser.ReadStringValue();
        break;
      }
      this.EncodedValue = parser.EndRawData();
      // Value is kept in escaped text form, matching what Parse produces; WriteTo unescapes it
      // before encoding.
      this.Value = EscapeValue(this.Value);
      parser.EndSequence();
    }
    public void WriteTo(AsnBuilder builder) {
      if (this.valueTag == 0) {
        this.valueTag = ChooseTag(this.Type, this.Value);
      }
      string text = UnescapeValue(this.Value);
      builder.BeginSequence();
      // Type may be a dotted OID or a name such as Parse produces; GetKeyword turns a known name
      // back into its OID.
      builder.WriteOid(GetKeyword(this.Type));
      if (this.valueTag == 12) {
        builder.WriteUtf8String(text);
      } else if (this.valueTag == 19) {
        builder.WritePrintableString(text);
      } else if (this.valueTag == 4) {
        builder.WriteOctetStringValue(text);
      } else if (this.valueTag == 22) {
        builder.WriteIA5String(text);
      } else if (this.valueTag == 20) {
        builder.WriteTeletexString(text);
      } else if (this.valueTag == 30) {
        builder.WriteBmpString(text);
      } else {
        throw new EngineException(445, "CAsnAttributeTypeAndValue: unsupported tag value '" + this.valueTag.ToString() + "'");
      }
      builder.EndSequence();
    }
    public byte[] EncodedValue;
    /// <summary>
    /// Compares the value tag, the type string and the escaped Value. An attribute from Parse has
    /// tag 0 and may hold a name rather than an OID, so it does not equal the same attribute read
    /// from bytes.
    /// </summary>
    public override bool Equals(object obj) {
      AttributeTypeAndValue other;
      int num;
      if (!(obj is AttributeTypeAndValue)) {
        return false;
      }
      if (System.Object.ReferenceEquals(this, obj)) {
        return true;
      }
      other = (AttributeTypeAndValue)obj;
      num = other.valueTag;
      if (this.valueTag != num || !this.Type.Equals(other.Type)) {
        return false;
      }
      if (this.Value.Equals(other.Value)) {
        return true;
      }
      return false;
    }
    /// <summary>
    /// The four listed attribute OIDs always get IA5String (22). Otherwise the value gets
    /// PrintableString (19) when AsnBuilder.IsPrintableString accepts it, and UTF8String (12) when
    /// it does not.
    /// </summary>
    public static int ChooseTag(string type, string value) {
      if (type.Equals("1.2.840.113549.1.9.1") || type.Equals("0.9.2342.19200300.100.1.25") || type.Equals("0.9.2342.19200300.100.1.3") || type.Equals("1.2.840.113549.1.9.2")) {
        return 22;
      }
      if (AsnBuilder.IsPrintableString(value)) {
        return 19;
      }

      return 12;
    }
    /// <summary>
    /// Wraps the value in quotes when it contains any of , + = # &lt; &gt; or a quote, or when it
    /// starts or ends with a space; each inner quote becomes backslash-quote. Example: a,b becomes
    /// "a,b" and say "hi" becomes "say \"hi\"". Any other value passes through unchanged.
    /// </summary>
    public static string EscapeValue(string value) {
      string s = value;
      if (s.Contains(",") || s.Contains("+") || s.Contains("=") || s.Contains("#") || s.Contains("<") || s.Contains(">") || s.Contains("\"") || s.StartsWith(" ", StringComparison.Ordinal) || s.EndsWith(" ", StringComparison.Ordinal)) {
        if (s.Contains("\"")) {
          s = s.Replace("\"", "\\\"");
        }
        return "\"" + s + "\"";
      }
      return s;
    }
    /// <summary>
    /// Reverses EscapeValue. Only a value that both starts and ends with a quote is changed: the
    /// text between the quotes is taken, and each backslash-quote in it becomes a plain quote.
    /// </summary>
    public static string UnescapeValue(string value) {
      string s = value;
      if (s.StartsWith("\"", StringComparison.Ordinal) && s.EndsWith("\"", StringComparison.Ordinal)) {
        s = StringHelper.Substring(s, 1, s.Length - 1);
        if (s.Contains("\\\"")) {
          s = s.Replace("\\\"", "\"");
        }
      }
      return s;
    }
    /// <summary>
    /// Reverse lookup in Asn1Element.OidNames. Returns the key whose value matches type, ignoring
    /// case, and scans the whole table on every call. A type that matches no value, such as a
    /// dotted OID, is returned unchanged.
    /// </summary>
    public static string GetKeyword(string type) {
      IEnumerator keys = SystemUtilities.GetDictionaryKeyEnumerator(Asn1Element.OidNames);
      while (keys.MoveNext()) {
        string str = (string)keys.Current;
        string str2 = (string)SystemUtilities.GetSynchronized(Asn1Element.OidNames, str);
        if (StringHelper.EqualsIgnoreCase(type, str2)) {
          return str;
        }
      }
      return type;
    }
  }
#endregion
#region Request
  /// <summary>
  /// Reads a content-bytes element, a time string and an optional untagged extension list, in that
  /// order. WriteTo writes the first field as an INTEGER and the second through the time writer.
  /// Extensions stays null when absent, and WriteTo then omits it.
  /// </summary>
  class Request {
    public byte[] HashedValue = PdfConstants.EmptyBytes;
    public string SerialNumberText = "";
    public List<PdfSigning2.Extension3> Extensions;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      this.HashedValue = parser.ReadContentBytes();
      this.SerialNumberText = parser.ReadTimeString();
      if (parser.HasMoreChildren()) {
        this.Extensions = new List<Extension3>();
        Extension3.ReadList(parser, this.Extensions);
      }
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      builder.WriteInteger(this.HashedValue);
      builder.WriteTime(this.SerialNumberText);
      if (this.Extensions != null) {
        Extension3.WriteList(this.Extensions, builder);
      }
      builder.EndSequence();
    }
  }
#endregion
#region DefaultedFlags
  /// <summary>
  /// An optional boolean and integer inside a SEQUENCE, where false and -1 mean absent. WriteTo
  /// writes both or neither: Flag true with Number -1 writes the -1 explicitly, and an empty
  /// SEQUENCE reads back as the default.
  /// </summary>
  class DefaultedFlags {
    public bool Flag;
    public int Number = -1;
    public bool IsDefault() {
      return (!this.Flag) && (this.Number == -1);
    }
    public void ReadFrom(AsnParser parser) {
      parser.BeginSequence();
      if (parser.HasMoreChildren()) {
        this.Flag = parser.ReadBoolean();
      }
      if (parser.HasMoreChildren()) {
        this.Number = parser.ReadInt32();
      }
      parser.EndSequence();
    }

    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      if (this.Flag || this.Number != -1) {
        builder.WriteBoolean(this.Flag);
        builder.WriteInt32(this.Number);
      }
      builder.EndSequence();
    }
  }
#endregion
#region ObjectIdentifierList
/// <summary>
/// SEQUENCE of OIDs kept as dotted strings; ReadFrom appends to Identifiers without clearing it.
/// </summary>
class ObjectIdentifierList {
  public List<string> Identifiers = new List<string>();
  public void ReadFrom(PdfSigning2.AsnParser parser) {
    parser.BeginSequence();
    while (parser.HasMoreChildren()) {
      this.Identifiers.Add(parser.ReadOid());
    }
    parser.EndSequence();
  }
  public void WriteTo(PdfSigning2.AsnBuilder builder) {
    builder.BeginSequence();
    for (int i = 0; i < this.Identifiers.Count; i++) {
      builder.WriteOid(this.Identifiers[i]);
    }
    builder.EndSequence();
  }
}
#endregion
#region Extension3
  /// <summary>
  /// One extension: OID, criticality and value. ExtnValue holds the contents of the OCTET STRING,
  /// which is the extension's own encoding; callers such as GetExtendedKeyUsage parse it again.
  /// </summary>
  class Extension3 {
    public string ExtnId = "";
    public bool Critical;
    public byte[] ExtnValue = PdfConstants.EmptyBytes;
    public void ReadFrom(AsnParser parser) {
      parser.BeginSequence();
      this.ExtnId = parser.ReadOid();
      // Tag 1 is BOOLEAN. The critical flag is optional and defaults to false, and WriteTo writes
      // it only when true, so an explicit false that was read is dropped on write.
      if (parser.PeekTag() == 1) {
        this.Critical = parser.ReadBoolean();
      } else {
        this.Critical = false;
      }
      this.ExtnValue = parser.ReadContentBytes();
      parser.EndSequence();
    }
    public void WriteTo(AsnBuilder builder) {
      builder.BeginSequence();
      builder.WriteOid(this.ExtnId);
      if (this.Critical) {
        builder.WriteBoolean(true);
      }
      builder.WriteOctetString(this.ExtnValue);
      builder.EndSequence();
    }
    public static void ReadList(AsnParser parser, List<Extension3> extensions) {
      ReadList(parser, 48, extensions);
    }
    /// <summary>
    /// Reads a list wrapped in the given tag, SEQUENCE 48 by default, and appends it to the
    /// caller's list. Callers that keep extensions under a context tag open that tag first, and
    /// this method then reads the inner SEQUENCE.
    /// </summary>
    public static void ReadList(AsnParser parser, int tag, List<Extension3> extensions) {
      parser.BeginElement(tag);
      while (parser.HasMoreChildren()) {
        Extension3 extension = new Extension3();
        extension.ReadFrom(parser);
        extensions.Add(extension);
      }
      parser.EndElement();
    }
    public static void WriteList(List<Extension3> extensions, PdfSigning2.AsnBuilder builder) { WriteList(extensions, 48, builder); }
    public static void WriteList(List<Extension3> extensions, int tag, PdfSigning2.AsnBuilder builder) { 
      builder.BeginElement(tag);
      for (int i = 0; i < extensions.Count; i++) {
        extensions[i].WriteTo(builder);
      }
      builder.EndElement();
    }
  }
#endregion
#region Certificate4
  /// <summary>
  /// Signed certificate: body, signature algorithm and signature bits in one SEQUENCE. It keeps no
  /// original bytes, so writing always re-encodes from the fields.
  /// </summary>
  class Certificate4 {
    public PdfSigning2.TbsCertificate2 TbsCertificate = new PdfSigning2.TbsCertificate2();
    public PdfSigning2.AlgorithmIdentifier SignatureAlgorithm = new PdfSigning2.AlgorithmIdentifier();
    public byte[] Signature = PdfConstants.EmptyBytes;
    public void ReadFrom(PdfSigning2.AsnParser parser) {
      parser.BeginSequence();
      this.TbsCertificate.ReadFrom(parser);
      this.SignatureAlgorithm.ReadFrom(parser);
      this.Signature = parser.ReadBitString();
      parser.EndSequence();
    }
    public void WriteTo(PdfSigning2.AsnBuilder builder) {
      builder.BeginSequence();
      this.TbsCertificate.WriteTo(builder);
      this.SignatureAlgorithm.WriteTo(builder);
      builder.WriteBitString(this.Signature);
      builder.EndSequence();
    }
  }
#endregion
}
