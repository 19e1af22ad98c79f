/*
 * Wraps a DateTime plus an optional fixed-offset TimeZoneInfo and converts between that value and
 * text. Many textual formats are parsed into UTC DateTime values, and ASN.1 UTCTime and
 * GeneralizedTime strings are matched to a pattern by their length. Values are formatted back with
 * numeric ±HHmm offsets. Every parse and format uses one lazily cached DateTimeFormatInfo, so
 * results do not depend on the thread's culture. ParseWithFormat fills the instance fields that
 * GetDateTime, ToUtc and FormatWithOffset later read; while timeZone is null, the DateTime's own
 * Kind decides the zone.
 */
namespace PdfSigning2 {
using System;
using System.Globalization;
internal class DateTimeValue {
  //Format String constants:
  /**
     Format string: "MM/dd/yyyy HH:mm:ss"
    */
  public const string UsDateTimeFormat = "MM/dd/yyyy HH:mm:ss";

  /**
     Format string: "ddd, d MMM yy HH:mm:ss zzz"
    */
  public const string Rfc822ShortYearFormat = "ddd, d MMM yy HH:mm:ss zzz";

  /**
     Format string: "ddd, d MMM yyyy HH:mm:ss zzz"
    */
  public const string Rfc822Format = "ddd, d MMM yyyy HH:mm:ss zzz";

  /**
     Format string: "d MMM yy HH:mm:ss zzz"
    */
  public const string RfcNoDayShortYearFormat = "d MMM yy HH:mm:ss zzz";

  /**
     Format string: "d MMM yyyy HH:mm:ss zzz"
    */
  public const string RfcNoDayFormat = "d MMM yyyy HH:mm:ss zzz";

  /**
     Format string: "dd-MMM-yyyy HH:mm:ss"
    */
  public const string DashedDateFormat = "dd-MMM-yyyy HH:mm:ss";

  /**
     Format string: "yyyyMMddHHmmssffff"
    */
  public const string CompactTimestampFormat = "yyyyMMddHHmmssffff";

  /**
     Format string: "yyyy-MM-ddTHH:mm:ss.fffZ"
    */
  public const string IsoUtcFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";
  /// <summary>
  /// Shared by all instances; null until the first GetFormatInfo call fills it.
  /// </summary>
  private static DateTimeFormatInfo formatInfo = null;
  /// <summary>
  /// Tick value 0. IsEmpty treats a date equal to it as unset, and GetOffsetHours then uses the
  /// current time instead.
  /// </summary>
  private static DateTime EmptyDate = new DateTime(0);
  /// <summary>
  /// The stored instant. After ParseWithFormat or the string constructor it holds UTC-adjusted
  /// ticks; after the default and long constructors it holds local time.
  /// </summary>
  private DateTime dateTime;
  /// <summary>
  /// Optional fixed zone: Utc for Zulu input, or a custom zone for ±HHmm input. SetDateTime clears
  /// it. While it is null, GetTimeZone derives the zone from dateTime.Kind.
  /// </summary>
  private TimeZoneInfo timeZone;

  /**
     * Lazy initialized DateTimeFormatInfo. This can be a very expensive one-time hit if
     * the default instance is used.
     */
  private static DateTimeFormatInfo GetFormatInfo() {
    // The culture is chosen once per process. It is the invariant culture when the
    // System.Globalization.Invariant switch exists and is true, and en-US otherwise, which
    // supplies English names for the ddd and MMM patterns.
    if (formatInfo == null) {
      bool invariant = false;

      // Force invariant if using a .Net runtime that supports runtime settings.
      if (AppContext.TryGetSwitch("System.Globalization.Invariant", out invariant) && invariant) {
        formatInfo = CultureInfo.InvariantCulture.DateTimeFormat;
      } else {
        formatInfo = new CultureInfo("en-US").DateTimeFormat;
      }
    }
    return formatInfo;
  }

  /**
     * Attempts to parse a date string but returns null on failure.
     */
  internal static object ParseOrNull(string text) {
    try {
      // Uses the same ParseFormats list and styles as ParseDateCore, but without the
      // zone-abbreviation fallback or the daylight adjustment. On success the boxed DateTime has
      // Kind Utc; any exception, including one for null text, yields null.
      return DateTime.ParseExact(text, ParseFormats, GetFormatInfo(), System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal);
    } catch {
      return null;
    }
  }

  private static bool IsEmpty(DateTime date) {
    return date == EmptyDate;
  }

  /**
	  Parses ASN.1 GeneralizedTime or UTCTime (in DER form) and sets corresponding date. 
    */
  public static DateTimeValue FromAsn1Time(string text, bool utcTime) {
    // Kept for error messages, because text is changed below.
    string original = text;
    DateTimeValue result = new DateTimeValue();
    int length;
    if (utcTime) { //UTCTIME
      //YY/MM/dd/HH/mm/ss/zz
      //11 13 15 17 19
      if (Int32.Parse(StringHelper.SubstringRange(text, 0, 2)) > 50) {
        text = "19" + text;
      } else {
        text = "20" + text;
      }

      // The lengths below include the added century. A 13-character YYMMDDhhmmssZ becomes 15
      // characters and takes the seconds branch; the 11-character form without seconds becomes 13.
      length = text.Length;

      if (text.EndsWith("Z", StringComparison.Ordinal)) {
        if (length == 13) { //yyyyMMddHHmmZ
          return result.ParseWithFormat("yyyyMMddHHmmZ", text);
        } else if (length == 15) { //yyyyMMddHHmmssZ
          return result.ParseWithFormat("yyyyMMddHHmmssZ", text);
        } else
          throw new EngineException(202, "Invalid UTCTime '" + original + "'");
      } else if (text.Contains("-") || text.Contains("+")) {
        if (length == 17) { //yyyyMMddHHmm-XXxx
          return result.ParseWithFormat("yyyyMMddHHmm-XXxx", text);
        } else if (length == 19) { //yyyyMMddHHmmss-XXxx
          return result.ParseWithFormat("yyyyMMddHHmmss-XXxx", text);
        } else
          throw new EngineException(202, "Invalid UTCTime '" + original + "'");
      } else
        throw new EngineException(202, "Invalid UTCTime '" + original + "'");

    } else { //!bUTCTIME => GENERALIZEDTIME

      //YYYY/MM/dd/HH/zz/mm/ss/.ffZ
      int textLength = text.Length;

      // Without an offset, a trailing Z is cut from the text but kept in the pattern, so
      // textLength counts only digits and fraction; for example, 14 digits plus '.ff' gives 17.
      // ParseWithFormat then strips the Z from the pattern and reads the value as UTC. Input
      // without a Z is read as local time.
      if (!text.Contains("-") && !text.Contains("+")) {
        string zone = "";
        if (text.EndsWith("Z", StringComparison.Ordinal)) {
          zone = "Z";
          text = StringHelper.SubstringRange(text, 0, text.Length - 1);
          textLength--;
        }

        if (textLength == 10) { //yyyyMMddHH.Z 
          return result.ParseWithFormat("yyyyMMddHH" + zone, text);
        } else if (textLength == 12) { //yyyyMMddHHmm.Z
          return result.ParseWithFormat("yyyyMMddHHmm" + zone, text);
        } else if (textLength == 14) { //yyyyMMddHHmmss.Z
          return result.ParseWithFormat("yyyyMMddHHmmss" + zone, text);
        } else if (textLength == 16) { //yyyyMMddHHmmss.f.Z
          return result.ParseWithFormat("yyyyMMddHHmmss.f" + zone, text);
        } else if (textLength == 17) { //yyyyMMddHHmmss.ff.Z
          return result.ParseWithFormat("yyyyMMddHHmmss.ff" + zone, text);
        } else if (textLength == 18) { //yyyyMMddHHmmss.fff.Z
          return result.ParseWithFormat("yyyyMMddHHmmss.fff" + zone, text);
        } else
          throw new EngineException(202, "Invalid UTCTime '" + original + "'");
      } else { //yyyyMMddHHmmss.ff-XXxx
        // With an offset, textLength includes its five characters: 15 is yyyyMMddHH plus ±HHmm,
        // and the lengths rise to 23 for three fraction digits.
        if (textLength == 15) { //yyyyMMddHH-XXxx
          return result.ParseWithFormat("yyyyMMddHH-XXxx", text);
        } else if (textLength == 17) { //yyyyMMddHHmm-XXxx
          return result.ParseWithFormat("yyyyMMddHHmm-XXxx", text);
        } else if (textLength == 19) { //yyyyMMddHHmmss-XXxx
          return result.ParseWithFormat("yyyyMMddHHmmss-XXxx", text);
        } else if (textLength == 21) { //yyyyMMddHHmmss.f-XXxx
          return result.ParseWithFormat("yyyyMMddHHmmss.f-XXxx", text);
        } else if (textLength == 22) { //yyyyMMddHHmmss.ff-XXxx
          return result.ParseWithFormat("yyyyMMddHHmmss.ff-XXxx", text);
        } else if (textLength == 23) { //yyyyMMddHHmmss.fff-XXxx
          return result.ParseWithFormat("yyyyMMddHHmmss.fff-XXxx", text);
        } else
          throw new EngineException(202, "Invalid UTCTime '" + original + "'");
      }
    }
  }

  /// <summary>
  /// Both forms are built from the UTC value with seconds and a trailing Z. The UTCTime form takes
  /// the GeneralizedTime string from index 2, leaving a two-digit year.
  /// </summary>
  public string ToAsn1String(bool utcTime) {
    //returns the date-time in ASN.1 GeneralizedTime or UTCTime (in DER form) 
    if (utcTime)
      return StringHelper.SubstringFrom(ToUtc().Format("yyyyMMddHHmmssZ"), 2);
    else
      return ToUtc().Format("yyyyMMddHHmmssZ");
  }

  /**
     * Returns current date/time in the US date/time format.
     */
  public static string FormatNowUs() {
    return FormatNow(UsDateTimeFormat);
  }

  /**
    * Returns the specified format of current date/time.
    */
  public static string FormatNow(string format) {
    // A new instance holds DateTime.Now, so the text shows local time.
    return new DateTimeValue().Format(format);
  }

  internal static DateTime ParseDateTime(string text) {
    // Daylight adjustment is requested here, but it only applies when
    // PdfConstants.UseDaylightAdjustment() allows it.
    return ParseDateTimeChecked(text, true);
  }

  /**
	   Parses the given date presented in a variety of date strings into a DateTime value.
    */
  internal static DateTime ParseDateTimeChecked(string text, bool adjustDaylight) {
    String[] formats = ParseFormats;
    return ParseDateCore(text, formats, adjustDaylight);
  }

  /**
     * Given a string of a date/time in one of the formats given, returns a corresponding
     * DateTime value. Accepted formats are given in the 'Formats' array.
     */
  internal static DateTime ParseDateCore(string text, string[] formats, bool adjustDaylight) {
    // The outer handler catches every failure, including the rethrown first parse error, and
    // replaces it with EngineException 202, so callers never see the framework's parse exceptions.
    try {
      DateTime date;

      try {
        // AssumeLocal reads strings without a zone as local time, and AdjustToUniversal converts
        // each result to UTC, so date has Kind Utc.
        date = DateTime.ParseExact(text, formats, GetFormatInfo(), System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal);
      } catch (Exception parseError) {
        // Fallback when no format matched: a trailing zone abbreviation is replaced by its numeric
        // offset from this list of name/offset pairs (names at even indexes, offsets after them),
        // and the text is parsed again.
        string[] zones = new string[] {
          "ACDT", "+10:30",
          "ACST", "+09:30",
          "ADT", "-03:00",
          "AEDT", "+11:00",
          "AEST", "+10:00",
          "AHDT", "-09:00",
          "AHST", "-10:00",
          "AST", "-04:00",
          "AT", "-02:00",
          "AWDT", "+09:00",
          "AWST", "+08:00",
          "BAT", "+03:00",
          "BDST", "+02:00",
          "BET", "-11:00",
          "BST", "-03:00",
          "BT", "+03:00",
          "BZT2", "-03:00",
          "CADT", "+10:30",
          "CAST", "+09:30",
          "CAT", "-10:00",
          "CCT", "+08:00",
          "CDT", "-05:00",
          "CED", "+02:00",
          "CET", "+01:00",
          "CEST", "+02:00",
          "CST", "-06:00",
          "EAST", "+10:00",
          "EDT", "-04:00",
          "EED", "+03:00",
          "EET", "+02:00",
          "EEST", "+03:00",
          "EST", "-05:00",
          "FST", "+02:00",
          "FWT", "+01:00",
          "GMT", "+00:00",
          "GST", "+10:00",
          "HDT", "-09:00",
          "HST", "-10:00",
          "IDLE", "+12:00",
          "IDLW", "-12:00",
          "IST", "+05:30",
          "IT", "+03:30",
          "JST", "+09:00",
          "JT", "+07:00",
          "MDT", "-06:00",
          "MED", "+02:00",
          "MET", "+01:00",
          "MEST", "+02:00",
          "MEWT", "+01:00",
          "MST", "-07:00",
          "MT", "+08:00",
          "NDT", "-02:30",
          "NFT", "-03:30",
          "NT", "-11:00",
          "NST", "+06:30",
          "NZ", "+11:00",
          "NZST", "+12:00",
          "NZDT", "+13:00",
          "NZT", "+12:00",
          "PDT", "-07:00",
          "PST", "-08:00",
          "ROK", "+09:00",
          "SAD", "+10:00",
          "SAST", "+09:00",
          "SAT", "+09:00",
          "SDT", "+10:00",
          "SST", "+02:00",
          "SWT", "+01:00",
          "USZ3", "+04:00",
          "USZ4", "+05:00",
          "USZ5", "+06:00",
          "USZ6", "+07:00",
          "UT", "-00:00",
          "UTC", "-00:00",
          "UZ10", "+11:00",
          "WAT", "-01:00",
          "WET", "-00:00",
          "WST", "+08:00",
          "YDT", "-08:00",
          "YST", "-09:00",
          "ZP4", "+04:00",
          "ZP5", "+05:00",
          "ZP6", "+06:00",
          "Z", "+00:00"
        };

        bool found = false;
        int index;
        // Entries are tried in list order and the first match wins. A match must be the whole
        // string or follow a non-letter, so an abbreviation is never taken from the tail of a
        // longer word. The comparison runs on the upper-cased text, so 'est' matches 'EST'.
        for (index = 0; index < zones.Length; index += 2) {
          string upper = text.ToUpper();
          if (upper.EndsWith(zones[index], StringComparison.Ordinal) && (upper.Length == zones[index].Length || !Char.IsLetter(upper[upper.Length - zones[index].Length - 1]))) {
            found = true;
            break;
          }
        }

        if (found) {
          // Example: a string ending ' EST' is parsed again ending ' -05:00', which the zzz
          // patterns accept. A failure here goes to the outer handler.
          text = text.Substring(0, text.Length - zones[index].Length) + zones[index + 1];
          date = DateTime.ParseExact(text, formats, GetFormatInfo(), System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal);
        } else {
          throw parseError;
        }
      }

      // Shifts the date by one hour when it and the current moment differ in the local zone's
      // daylight-saving state. A date inside daylight time, parsed while daylight time is not in
      // effect, loses an hour; the reverse case gains one. Any error in this step is ignored and
      // the unshifted date is kept.
      if (adjustDaylight && (PdfConstants.UseDaylightAdjustment())) {
        try {
          if (!RegistryHelper.IsDaylightTimeDisabled()) {
            TimeZoneInfo localZone = TimeZoneInfo.Local;

            if (localZone.IsDaylightSavingTime(date) && !localZone.IsDaylightSavingTime(DateTime.Now))
              date = date.AddHours(-1);
            else if (!localZone.IsDaylightSavingTime(date) && localZone.IsDaylightSavingTime(DateTime.Now))
              date = date.AddHours(1);
          }
        } catch {
        }
      }

      return date;

    } catch (Exception) {
    }

    throw new EngineException(202, "Date string is in an unknown format.");
  }

  /**
    * Given a Date and format, returns the specified format of the Date.
    */
  internal static string FormatDateTime(DateTime date, string format) {
    try {
      // The regex drops the colon from numeric offsets, so zzz output '+05:30' becomes '+0530'.
      // Invalid patterns become EngineException 202 carrying the framework's message.
      return RegexPattern.ReplacePattern(date.ToString(format, GetFormatInfo()), "([+-]\\d\\d):(\\d\\d)", "$1$2");
    } catch (Exception error) {
      throw new EngineException(202, "Could not parse date format string. (" + error.Message + ")");
    }
  }

  /**
     * Given a date string in an accepted format, returns a string of another accepted format
     * format.
     */
  internal static string ConvertToLocalString(string text) {
    // Removes the span from the first '(' to the first ')', such as a zone comment after an RFC
    // date, so the rest can match ParseFormats. Nothing is removed unless that ')' comes after the
    // '('.
    int openIndex = text.IndexOf('(');
    int closeIndex = text.IndexOf(')');
    if ((openIndex > -1) && (closeIndex > openIndex)) {
      text = StringHelper.SubstringRange(text, 0, openIndex) + StringHelper.SubstringFrom(text, closeIndex + 1);
    }
    DateTime date;
    date = ParseDateTime(text);
    // ParseDateTime yields UTC; ToLocalTime moves the value back to the machine's zone before US
    // formatting.
    date = date.ToLocalTime();

    return FormatDateTime(date, UsDateTimeFormat);
  }

  public static string FormatNowRfc() {
    return FormatNow(Rfc822Format);
  }

  public static string FormatNowWith(string format) {
    return FormatNow(format);
  }

  /**
     * Helper to return the number of hours of timezone offset for the specified date.
     */
  public static int GetOffsetHours(DateTime date) {
    // Only the whole-hour part of the offset is returned, so +05:30 gives 5 and -03:30 gives -3.
    // An unset date is replaced by the current time.
    return TimeZoneInfo.Local.GetUtcOffset(IsEmpty(date) ? DateTime.Now : date).Hours;
  }

  public static DateTimeValue CreateNow() {
    return new DateTimeValue();
  }

  public static DateTimeValue CreateNowUtc() {
    return CreateNow().ToUtc();
  }

  /// <summary>
  /// Falls back from the explicit zone to the DateTime's Kind: Utc gives the UTC zone, while Local
  /// and Unspecified give the machine's local zone.
  /// </summary>
  private TimeZoneInfo GetTimeZone() {
    if (timeZone == null) {
      if (dateTime.Kind == DateTimeKind.Utc) {
        return TimeZoneInfo.Utc;
      }
      return TimeZoneInfo.Local;
    }

    return timeZone;
  }

  public DateTimeValue() : this(DateTime.Now) {
  }

  public DateTimeValue(DateTime value) {
    SetDateTime(value);
  }

  /// <summary>
  /// Every assignment through here drops any parsed zone, so ParseWithFormat must set timeZone
  /// after calling it.
  /// </summary>
  private void SetDateTime(DateTime value) {
    dateTime = value;
    timeZone = null;
  }

  private DateTimeValue ParseWithFormat(string format, string text) {
    string original = text;
    // A zzz suffix is treated like the -XXxx marker: either one means the last five text
    // characters are a ±HHmm offset.
    if (format.EndsWith("zzz", StringComparison.Ordinal)) {
      format = StringHelper.SubstringRange(format, 0, format.Length - 3) + "-XXxx";
    }

    string offset = "";
    bool zulu = false;
    // The offset is cut from the text before parsing and read separately below. For example, text
    // ending '+0530' leaves offset '+0530' and the shorter text.
    if (format.EndsWith("-XXxx", StringComparison.Ordinal)) {
      format = format.Substring(0, format.Length - 5);
      offset = text.Substring(text.Length - 5);
      text = text.Substring(0, text.Length - 5);
    } else if (format.EndsWith("Z", StringComparison.Ordinal)) {
      if (text.EndsWith("Z", StringComparison.Ordinal))
        text = text.Substring(0, text.Length - 1);
      format = format.Substring(0, format.Length - 1);
      zulu = true;
    }

    try {
      // Text that carried a Z or an offset is read as UTC clock time, and other text as local
      // time. AdjustToUniversal then converts, so dateTime ends up with UTC ticks; any offset is
      // only recorded in timeZone below.
      SetDateTime(DateTime.ParseExact(text, format, GetFormatInfo(), ((zulu || offset.Length > 0) ? System.Globalization.DateTimeStyles.AssumeUniversal : System.Globalization.DateTimeStyles.AssumeLocal) | System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal));
    } catch (Exception) {
      throw new EngineException(202, "Failed to parse date string '" + original + "'");
    }

    //if it ends with "Z", in GeneralizedTime Zulu TimeZone is set
    if (zulu) {
      timeZone = TimeZoneInfo.Utc;
    }
    //else if an offset -XXxx was given
    else if (offset.Length > 0) {
      try {
        // Example: '+0530' gives 5*60+30 = 330 minutes, and '-0800' gives -480. The custom zone
        // uses the offset text as its id and names. Any parse error leaves timeZone null.
        int hours = Int32.Parse(offset.Substring(1, 2));
        int minutes = Int32.Parse(offset.Substring(3, 2));
        bool negative = (offset[0] == '-');
        minutes = hours * 60 + minutes;

        if (negative)
          minutes = -minutes;

        timeZone = TimeZoneInfo.CreateCustomTimeZone(offset, TimeSpan.FromMinutes(minutes), offset, offset);
      } catch (Exception) {
      }
    }

    // Returns this so FromAsn1Time can return the filled instance directly.
    return this;
  }

  private string FormatWithOffset(string format) {
    // handle timezones
    if (format.EndsWith("zzz", StringComparison.Ordinal)) {
      format = StringHelper.SubstringRange(format, 0, format.Length - 3) + "-XXxx";
    }

    try {
      DateTime date = GetDateTime();
      string suffix = "";

      //if it ends with -XXxx add offset
      if (format.EndsWith("-XXxx", StringComparison.Ordinal)) {
        // For an offset pattern, the raw dateTime is formatted and the suffix comes from
        // GetTimeZone's base offset, which ignores daylight saving. Example: -330 minutes is
        // -19,800,000 ms. Negated, 19,800,000/3,600,000 gives 5 hours, and the remainder
        // 1,800,000/60,000 gives 30 minutes, so the suffix is '-0530'.
        format = StringHelper.SubstringRange(format, 0, format.Length - 5);
        date = dateTime;

        int offsetMillis = (int)GetTimeZone().BaseUtcOffset.TotalMilliseconds;

        if (offsetMillis >= 0) {
          int hours = offsetMillis / 3600000;
          int minutes = (offsetMillis % 3600000) / 60000;
          suffix = "+" + ((hours >= 10) ? (object)hours + "" : "0" + hours) +
                      ((minutes >= 10) ? (object)minutes + "" : "0" + minutes);
        } else {
          offsetMillis *= (-1);
          int hours = offsetMillis / 3600000;
          int minutes = (offsetMillis % 3600000) / 60000;
          suffix = "-" + ((hours >= 10) ? (object)hours + "" : "0" + hours) +
                      ((minutes >= 10) ? (object)minutes + "" : "0" + minutes);
        }
      } else if (format.EndsWith("Z", StringComparison.Ordinal)) {
        // A pattern ending in Z is formatted from the UTC value.
        date = ToUtc().GetDateTime();
      }

      return date.ToString(format, GetFormatInfo()) + suffix;
    } catch (Exception) {
      throw new EngineException(202, "Could not parse date format string.");
    }
  }

  /**
     * Returns a DateTime representing the specified string.
     */
  public DateTimeValue(string text) : this(ParseDateTime(text)) {
  }

  /**
     * Creates an instance from the number of milliseconds from 01/01/1970 (GMT);
     */
  public DateTimeValue(long value) {
    // Counts milliseconds from the Unix epoch in UTC and keeps the result as local time. timeZone
    // stays null, so GetTimeZone reports the local zone.
    DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    date = date.AddMilliseconds(value);
    dateTime = date.ToLocalTime();
  }

  public DateTimeValue(string text, string format) {
    // Uses ParseWithFormat's rules: a trailing zzz or -XXxx means a ±HHmm offset, and Z means UTC.
    // Failure throws EngineException 202.
    ParseWithFormat(format, text);
  }

  public string ToString42() {
    return Format(UsDateTimeFormat);
  }

  /**
     * Returns string of current date/time in this instance.
     */
  public string Format(string format) {
    // Uses GetDateTime, so an explicit zone is applied before formatting, and FormatDateTime
    // removes the colon from numeric offsets.
    return FormatDateTime(GetDateTime(), format);
  }

  public string FormatWithZone(string format) {
    return FormatWithOffset(format);
  }

  /**
     * Gets the DateTime instance representing this DateTime object's value.
     */
  public DateTime GetDateTime() {
    // With an explicit zone, the stored ticks are only relabelled when the zone's base offset
    // equals the local or the UTC offset. Any other offset shifts the ticks by minus that offset
    // and labels them Utc; for example, +0330 moves them back 210 minutes. Local is tested first,
    // so on a machine with a zero base offset the local branch wins.
    if (timeZone != null) {
      if (timeZone.BaseUtcOffset.TotalMinutes == TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes) {
        if (dateTime.Kind == DateTimeKind.Local) {
          return dateTime;
        } else {
          return new DateTime(dateTime.Ticks, DateTimeKind.Local);
        }
      } else if (timeZone.BaseUtcOffset.TotalMinutes == TimeZoneInfo.Utc.BaseUtcOffset.TotalMinutes) {
        if (dateTime.Kind == DateTimeKind.Utc) {
          return dateTime;
        } else {
          return new DateTime(dateTime.Ticks, DateTimeKind.Utc);
        }
      }
      return new DateTime(dateTime.AddMinutes(-timeZone.BaseUtcOffset.TotalMinutes).Ticks, DateTimeKind.Utc);
    } else {
      return dateTime;
    }
  }

  /**
    * Gets the number of milliseconds from 01/01/1970 (GMT) to the specified date.
    */
  public long GetUtcUnixMilliseconds() {
    // Converts first, so the raw-tick subtraction in GetUnixMilliseconds sees UTC ticks.
    return ToUtc().GetUnixMilliseconds();
  }

  /**
    * Gets the number of milliseconds from 01/01/1970 (GMT) to the specified date.
    */
  public long GetUnixMilliseconds() {
    // The epoch has Kind Unspecified, and DateTime subtraction ignores Kind, so the stored clock
    // time is counted as it is. For a local value the result differs from the UTC count by the
    // local offset.
    DateTime epoch = new DateTime(1970, 1, 1);
    return (long)(dateTime - epoch).TotalMilliseconds;
  }

  /**
     * Returns string of current date/time in the specified format in Zulu TimeZone.
     */
  public string FormatUtc(string format) {
    // Formats the raw dateTime of the ToUtc result, bypassing GetDateTime.
    return FormatDateTime(ToUtc().dateTime, format);
  }

  /**
    * Converts this date to UTC standard.
    */
  public DateTimeValue ToUtc() {
    // Builds a separate instance and leaves this one unchanged. Without a zone, ToUniversalTime
    // converts by Kind: Utc stays, and Local or Unspecified is treated as local. With a zone, its
    // base offset is subtracted and the result is tagged with the UTC zone.
    DateTimeValue result = new DateTimeValue();

    if (timeZone == null) {
      result.dateTime = dateTime.ToUniversalTime();
    } else {
      result.dateTime = dateTime.AddMinutes(-timeZone.BaseUtcOffset.TotalMinutes);
      result.timeZone = TimeZoneInfo.Utc;
    }

    return result;
  }

  public int GetUtcOffsetHours() {
    // GetOffsetHours reports the machine's local offset at that moment, not the offset held in
    // timeZone.
    return GetOffsetHours(GetDateTime());
  }

  //on -z HH:MM on +z HH:MM 
  public string GetOffsetString() {
    int hours = GetUtcOffsetHours();

    // Example: -5 gives hoursText '5' and '-05:00'; 0 gives '+00:00'; 11 gives '+11:00'. Minutes
    // are always written as 00.
    string hoursText = (hours > 0) ? hours + "" : -hours + "";

    if (hours <= -10)
      return "-" + hoursText + ":00";
    else if (hours < 0)
      return "-0" + hoursText + ":00";
    else if (hours < 10)
      return "+0" + hoursText + ":00";
    else
      return "+" + hoursText + ":00";
  }

  /**
     * Returns the day of the above set DateTime
     */
  public int GetDay() {
    // These getters read the raw dateTime, so any explicit timeZone is not applied.
    return dateTime.Day;
  }

  public int GetDayOfWeek() {
    return (int)dateTime.DayOfWeek;
  }

  public int GetDayOfYear() {
    return dateTime.DayOfYear;
  }

  public int GetHour() {
    return dateTime.Hour;
  }

  public int GetHourOfDay() {
    return dateTime.Hour;
  }

  public int GetMillisecond() {
    return dateTime.Millisecond;
  }

  public int GetMinute() {
    return dateTime.Minute;
  }

  public int GetMonth() {
    return dateTime.Month;
  }

  public int GetSecond() {
    return dateTime.Second;
  }

  public int GetYear() {
    return dateTime.Year;
  }

  public DateTimeValue AddDays(int days) {
    // The Add methods change this instance in place and return it for chaining; timeZone is kept.
    dateTime = dateTime.AddDays(days);
    return this;
  }

  public DateTimeValue AddHours(int hours) {
    dateTime = dateTime.AddHours(hours);
    return this;
  }

  public DateTimeValue AddMilliseconds(long milliseconds) {
    dateTime = dateTime.AddMilliseconds(milliseconds);
    return this;
  }

  public DateTimeValue AddMinutes(int minutes) {
    dateTime = dateTime.AddMinutes(minutes);
    return this;
  }

  public DateTimeValue AddMonths(int months) {
    dateTime = dateTime.AddMonths(months);
    return this;
  }

  public DateTimeValue AddSeconds(int seconds) {
    dateTime = dateTime.AddSeconds(seconds);
    return this;
  }

  public DateTimeValue AddYears(int years) {
    dateTime = dateTime.AddYears(years);
    return this;
  }

  public int CompareTo2(DateTimeValue other) {
    // Both sides are converted to UTC first, since DateTime.CompareTo ignores Kind: a local
    // value and a UTC one are then compared on the same clock.
    return ToUtc().GetDateTime().CompareTo(other.ToUtc().GetDateTime());
  }

  /**
	   * The supported date string formats. The first format will apply to
	   * common strings, the others will apply to old or odd formats.
	   **/
  public static string[] ParseFormats
    = { Rfc822ShortYearFormat,
          Rfc822Format,
          RfcNoDayShortYearFormat,
          RfcNoDayFormat,
          UsDateTimeFormat,

      //rfc 887, rfc 850 & rfc 822
          "ddd, d MMM yy HH:mm:ss zz",
          "ddd, d MMM yyyy HH:mm:ss zz",
          "ddd, d MMM yy HH:mm:ss zzz",
          "ddd, d MMM yyyy HH:mm:ss zzz",
          "ddd, d MMM yy HH:mm:ss z",
          "ddd, d MMM yyyy HH:mm:ss z",
          "ddd, dd MMM yyyy HH:mm:ss 'GMT'",

          "dddd, MMMM dd, yyyy h:mm:ss tt",

          "dddd, MMMM dd yyyy h:mm tt",

      //sortable
          "R",
          "s",
          "U",
          "u",

      // general
          "G",
          "g",
          "F",
          "f",

      //ASN.1 UTCTime & GeneralizedTime
          "yyMMddHHmmssZ",
          "yyyyMMddHHmmssZ",
          "yyMMddHHmmsszzzz",
          "yyyyMMddHHmmsszzzz",
          CompactTimestampFormat,

      // Other
          "dd-MMM-yyyy HH:mm:ss",

          "yyyy'-'MM'-'dd HH':'mm':'ss",

          "MMM dd yyyy HH:mm:ss" };
}
}
