/*
 * Represents a moment as a DateTime plus an optional explicit zone, and parses and formats ASN.1
 * UTCTime and GeneralizedTime strings as well as RFC-style, US and other textual dates. ParseAsn1
 * and the (string, string) constructor go through ParseWithFormat, which strips a trailing Z or
 * numeric offset before DateTime.ParseExact and then records the zone. ParseDate and its variants
 * instead try the shared ParseFormats list and retry with zone abbreviations rewritten as offsets.
 * GetDateTime, ToUtc and the formatting methods read the zone to shift or relabel the stored
 * value, while the field accessors and Add methods work on the stored value directly. All parsing
 * and formatting share one cached DateTimeFormatInfo.
 */
using System;
using System.Globalization;

namespace PdfSigning
{
    class Asn1Time
    {

        /// <summary>
        /// Used by ToString, NowString and ParseLocalDate; RfcDayFormat below is used by
        /// RfcNowString.
        /// </summary>
        public const string UsDateTimeFormat = "MM/dd/yyyy HH:mm:ss";
        public const string RfcShortDayFormat = "ddd, d MMM yy HH:mm:ss zzz";
        public const string RfcDayFormat = "ddd, d MMM yyyy HH:mm:ss zzz";
        public const string RfcShortNoDayFormat = "d MMM yy HH:mm:ss zzz";
        public const string RfcNoDayFormat = "d MMM yyyy HH:mm:ss zzz";
        public const string DashDateFormat = "dd-MMM-yyyy HH:mm:ss";
        public const string CompactTimestampFormat = "yyyyMMddHHmmssffff";
        public const string IsoMillisFormat = "yyyy-MM-ddTHH:mm:ss.fffZ";

        /// <summary>
        /// Wall-clock value as stored; its Kind decides the zone when _timeZone is null.
        /// </summary>
        System.DateTime _dateTime;
        /// <summary>
        /// Explicit zone, set by ParseWithFormat or ToUtc; SetDateTime resets it to null, so the
        /// constructors that pass through SetDateTime start without one.
        /// </summary>
        System.TimeZoneInfo _timeZone;


        /// <summary>
        /// Builds the culture data once and caches it in _formatInfo: the invariant culture when
        /// the app runs in globalization-invariant mode, otherwise en-US, so month and day names
        /// parse and format the same way whatever the machine's culture is.
        /// </summary>
        private static System.Globalization.DateTimeFormatInfo GetFormatInfo()
        {
            if (_formatInfo == null)
            {
                bool isInvariant = false;
                if ((AppContext.TryGetSwitch("System.Globalization.Invariant", out isInvariant)) && (isInvariant))
                {
                    _formatInfo = System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat;
                }
                else
                {
                    _formatInfo = new System.Globalization.CultureInfo("en-US").DateTimeFormat;
                }
            }
            return _formatInfo;
        }


        /// <summary>
        /// Tries the entries of ParseFormats and returns the boxed DateTime, or null on any failure
        /// instead of throwing; unlike ParseDateStrict it does no zone-abbreviation retry and no
        /// daylight-saving shift.
        /// </summary>
        internal static object ParseOrNull(string s)
        {
            try
            {
                return System.DateTime.ParseExact(s, ParseFormats, GetFormatInfo(), System.Globalization.DateTimeStyles.AllowWhiteSpaces);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only for the DateTime with zero ticks, the value GetTimeZoneHours treats as absent.
        /// </summary>
        private static bool IsZero(System.DateTime d)
        {
            return d == _zeroDate;
        }


        /// <summary>
        /// Parses a UTCTime when b is true and a GeneralizedTime otherwise, choosing a
        /// ParseWithFormat pattern from the string's length and ending; any other length or ending
        /// throws PdfException 202 quoting the original text kept in s.
        /// </summary>
        public static Asn1Time ParseAsn1(string a, bool b)
        {
            string s = a;
            Asn1Time dt = new Asn1Time();
            int len;

            if (b)
            {
                // Two-digit years above 50 get "19" and the rest "20", so "99..." becomes
                // "1999..." and "49..." becomes "2049..."; a 13-character UTCTime with seconds and
                // Z thus grows to 15 and matches yyyyMMddHHmmssZ.
                if (int.Parse(StringUtil.SubstringRange(a, 0, 2)) > 50)
                    a = "19" + a;
                else
                    a = "20" + a;
                len = a.Length;

                if (a.EndsWith("Z", StringComparison.Ordinal))
                {
                    if (len == 13)
                        return dt.ParseWithFormat("yyyyMMddHHmmZ", a);
                    else if (len == 15)
                        return dt.ParseWithFormat("yyyyMMddHHmmssZ", a);
                    else
                        throw new PdfException(202, "Invalid UTCTime '" + s + "'");
                }
                else if ((a.Contains("-")) || (a.Contains("+")))
                {
                    // A numeric offset adds five characters (sign, two hour and two minute
                    // digits), so 12+5 and 14+5 give the accepted lengths 17 and 19.
                    if (len == 17)
                        return dt.ParseWithFormat("yyyyMMddHHmm-XXxx", a);
                    else if (len == 19)
                        return dt.ParseWithFormat("yyyyMMddHHmmss-XXxx", a);
                    else
                        throw new PdfException(202, "Invalid UTCTime '" + s + "'");
                }
                else
                    throw new PdfException(202, "Invalid UTCTime '" + s + "'");
            }
            else
            {
                len = a.Length;

                // Without a numeric offset the trailing Z is removed first so the remaining length
                // picks the precision; the Z is then put back on the pattern only, which makes
                // ParseWithFormat mark the result as UTC.
                if ((!a.Contains("-")) && (!a.Contains("+")))
                {
                    string utc = "";
                    if (a.EndsWith("Z", StringComparison.Ordinal))
                    {
                        utc = "Z";
                        a = StringUtil.SubstringRange(a, 0, a.Length - 1);
                        len -= 1;
                    }

                    if (len == 10)
                        return dt.ParseWithFormat("yyyyMMddHH" + utc, a);
                    else if (len == 12)
                        return dt.ParseWithFormat("yyyyMMddHHmm" + utc, a);
                    else if (len == 14)
                        return dt.ParseWithFormat("yyyyMMddHHmmss" + utc, a);
                    // Fractional forms count the dot: 14 digits plus ".f" is 16, ".ff" 17 and
                    // ".fff" 18.
                    if (len == 16)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.f" + utc, a);
                    if (len == 17)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.ff" + utc, a);
                    if (len == 18)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.fff" + utc, a);
                    else
                        throw new PdfException(202, "Invalid UTCTime '" + s + "'");
                }
                else
                {
                    // Each accepted length is the base pattern length plus five, e.g. 14 digits
                    // plus "+0100" is 19.
                    if (len == 15)
                        return dt.ParseWithFormat("yyyyMMddHH-XXxx", a);
                    else if (len == 17)
                        return dt.ParseWithFormat("yyyyMMddHHmm-XXxx", a);
                    else if (len == 19)
                        return dt.ParseWithFormat("yyyyMMddHHmmss-XXxx", a);
                    else if (len == 21)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.f-XXxx", a);
                    else if (len == 22)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.ff-XXxx", a);
                    else if (len == 23)
                        return dt.ParseWithFormat("yyyyMMddHHmmss.fff-XXxx", a);
                    else
                        throw new PdfException(202, "Invalid UTCTime '" + s + "'");
                }
            }
        }


        /// <summary>
        /// Formats the UTC value as four-digit-year GeneralizedTime; when b is true the first two
        /// characters, the century, are dropped to give the two-digit-year form.
        /// </summary>
        public string ToGeneralizedString(bool b)
        {
            if (b)
                return StringUtil.SubstringFrom(ToUtc().Format("yyyyMMddHHmmssZ"), 2);
            else
                return ToUtc().Format("yyyyMMddHHmmssZ");
        }


        public static string NowString()
        {
            return FormatWith(UsDateTimeFormat);
        }

        /// <summary>
        /// Formats the current local time, because the parameterless constructor captures
        /// DateTime.Now.
        /// </summary>
        public static string FormatWith(string a)
        {
            return (new Asn1Time()).Format(a);
        }


        /// <summary>
        /// Parses with ParseFormats and applies the daylight-saving adjustment in ParseDateStrict.
        /// </summary>
        internal static System.DateTime ParseDate(string a)
        {
            return ParseDateWithZone(a, true);
        }

        internal static System.DateTime ParseDateWithZone(string a, bool b)
        {
            return ParseDateStrict(a, ParseFormats, b);
        }

        /// <summary>
        /// Tries the formats in b; on failure it rewrites a trailing zone abbreviation as its
        /// numeric offset and tries once more. Every failure, including a rethrown parse error,
        /// ends as PdfException 202.
        /// </summary>
        internal static System.DateTime ParseDateStrict(string a, string[] b, bool c)
        {
            try
            {
                System.DateTime d;
                try
                {
                    d = System.DateTime.ParseExact(a, b, GetFormatInfo(), System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                }
                catch (Exception e)
                {
                    // Pairs of abbreviation and offset. A suffix matches only where no letter
                    // precedes it, so a shorter name is not found inside a longer one (for example
                    // "AT" inside "BAT" or "EST" inside "MEST").
                    string[] zone = { "ACDT", "+10:30", "ACST", "+09:30", "ADT", "-03:00", "AEDT", "+11:00", "AEST", "+10:00", "AHDT", "-09:00", "AHST", "-10:00", "AST", "-04:00", "AT", "-02:00", "AWDT", "+09:00", "AWST", "+08:00", "BAT", "+03:00", "BDST", "+02:00", "BET", "-11:00", "BST", "-03:00", "BT", "+03:00", "BZT2", "-03:00", "CADT", "+10:30", "CAST", "+09:30", "CAT", "-10:00", "CCT", "+08:00", "CDT", "-05:00", "CED", "+02:00", "CET", "+01:00", "CEST", "+02:00", "CST", "-06:00", "EAST", "+10:00", "EDT", "-04:00", "EED", "+03:00", "EET", "+02:00", "EEST", "+03:00", "EST", "-05:00", "FST", "+02:00", "FWT", "+01:00", "GMT", "+00:00", "GST", "+10:00", "HDT", "-09:00", "HST", "-10:00", "IDLE", "+12:00", "IDLW", "-12:00", "IST", "+05:30", "IT", "+03:30", "JST", "+09:00", "JT", "+07:00", "MDT", "-06:00", "MED", "+02:00", "MET", "+01:00", "MEST", "+02:00", "MEWT", "+01:00", "MST", "-07:00", "MT", "+08:00", "NDT", "-02:30", "NFT", "-03:30", "NT", "-11:00", "NST", "+06:30", "NZ", "+11:00", "NZST", "+12:00", "NZDT", "+13:00", "NZT", "+12:00", "PDT", "-07:00", "PST", "-08:00", "ROK", "+09:00", "SAD", "+10:00", "SAST", "+09:00", "SAT", "+09:00", "SDT", "+10:00", "SST", "+02:00", "SWT", "+01:00", "USZ3", "+04:00", "USZ4", "+05:00", "USZ5", "+06:00", "USZ6", "+07:00", "UT", "-00:00", "UTC", "-00:00", "UZ10", "+11:00", "WAT", "-01:00", "WET", "-00:00", "WST", "+08:00", "YDT", "-08:00", "YST", "-09:00", "ZP4", "+04:00", "ZP5", "+05:00", "ZP6", "+06:00", "Z", "+00:00" };
                    bool found = false;
                    int i = 0;
                    for (i = 0; i < zone.Length; i += 2)
                    {
                        // Matching uses the upper-cased text, so a lower-case abbreviation also
                        // matches; the first table entry that fits wins.
                        if (a.ToUpper().EndsWith(zone[i], StringComparison.Ordinal) && (a.Length == zone[i].Length || !Char.IsLetter(a[a.Length - zone[i].Length - 1])))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        // E.g. a string ending "10:00:00 EST" becomes "10:00:00 -05:00", which the
                        // zzz patterns accept.
                        a = a.Substring(0, a.Length - zone[i].Length) + zone[i + 1];
                        d = System.DateTime.ParseExact(a, b, GetFormatInfo(), System.Globalization.DateTimeStyles.AllowWhiteSpaces);
                    }
                    else
                        throw e;
                }

                // Only when c is true on Windows, and the registry check does not report daylight
                // time as disabled, is the result moved by an hour; errors from these lookups are
                // swallowed and the unadjusted value is kept.
                if (c && SecurityProviderBase.IsWindows())
                {
                    try
                    {
                        if (! RegistryHelper.IsDaylightTimeDisabled())
                        {
                            TimeZoneInfo localZone = TimeZoneInfo.Local;
                            // If the parsed date falls in daylight time but the current moment
                            // does not, one hour is subtracted; in the opposite case one is added;
                            // when both agree the value is left unchanged.
                            if ((localZone.IsDaylightSavingTime(d)) && (!localZone.IsDaylightSavingTime(System.DateTime.Now)))
                                d = d.AddHours(-1);
                            else if ((!localZone.IsDaylightSavingTime(d)) && (localZone.IsDaylightSavingTime(System.DateTime.Now)))
                                d = d.AddHours(1);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }

                return d;
            }
            catch (Exception)
            {
                // ignore
            }
            throw new PdfException(202, "Date string is in an unknown format.");
        }


        internal static string FormatDate(System.DateTime a, string b)
        {
            try
            {
                // The regex joins offsets written with a colon, so "+05:30" in the formatted text
                // becomes "+0530"; a bad format string is wrapped in PdfException 202.
                return PatternMatcher.ReplacePattern(a.ToString(b, GetFormatInfo()), "([+-]\\d\\d):(\\d\\d)", "$1$2");
            }
            catch (Exception e)
            {
                throw new PdfException(202, "Could not parse date format string. (" + e.Message + ")");
            }
        }


        /// <summary>
        /// Drops the span from the first '(' to the first ')' when that ')' comes after it, such as
        /// a trailing " (UTC)" comment, then parses, converts to local time and returns the result
        /// in UsDateTimeFormat.
        /// </summary>
        internal static string ParseLocalDate(string a)
        {
            int openParen = a.IndexOf('(');
            int closeParen = a.IndexOf(')');
            if ((openParen > -1) && (closeParen > openParen))
            {
                a = StringUtil.SubstringRange(a, 0, openParen) + StringUtil.SubstringFrom(a, closeParen + 1);
            }
            System.DateTime dt = ParseDate(a);
            dt = dt.ToLocalTime();
            return FormatDate(dt, UsDateTimeFormat);
        }


        public static string RfcNowString()
        {
            return FormatWith(RfcDayFormat);
        }

        public static string FormatString(string a)
        {
            return FormatWith(a);
        }


        /// <summary>
        /// Returns the whole-hour part of the local offset at dt, or at the current moment when dt
        /// has zero ticks; minutes are dropped, so +05:30 gives 5.
        /// </summary>
        public static int GetTimeZoneHours(System.DateTime dt)
        {
            return System.TimeZoneInfo.Local.GetUtcOffset((IsZero(dt) ? System.DateTime.Now : dt)).Hours;
        }


        public static Asn1Time Create()
        {
            return new Asn1Time();
        }

        public static Asn1Time UtcNow()
        {
            return Create().ToUtc();
        }


        /// <summary>
        /// An explicit zone wins; otherwise a Utc-kind value reports the UTC zone and any other
        /// kind the local zone.
        /// </summary>
        System.TimeZoneInfo GetTimeZone()
        {
            if (_timeZone == null)
            {
                if (_dateTime.Kind == System.DateTimeKind.Utc)
                    return TimeZoneInfo.Utc;
                return System.TimeZoneInfo.Local;
            }
            return _timeZone;
        }


        /// <summary>
        /// Starts at the current local time with no explicit zone.
        /// </summary>
        public Asn1Time() : this(System.DateTime.Now)
        {
            return;
        }

        public Asn1Time(System.DateTime t)
        {
            SetDateTime(t);
        }

        void SetDateTime(System.DateTime t)
        {
            _dateTime = t;
            _timeZone = null;
        }

        /// <summary>
        /// a is the pattern and b the text. A pattern ending in zzz is rewritten to the -XXxx
        /// marker; with that marker the last five characters of the text are split off as the
        /// offset, and with a trailing Z the Z is removed from the pattern and, if present, from
        /// the text, before ParseExact reads the rest.
        /// </summary>
        Asn1Time ParseWithFormat(string a, string b)
        {
            string s = b;
            if (a.EndsWith("zzz", StringComparison.Ordinal))
                a = StringUtil.SubstringRange(a, 0, a.Length - 3) + "-XXxx";

            string tz = "";
            bool useZulu = false;
            if (a.EndsWith("-XXxx", StringComparison.Ordinal))
            {
                a = a.Substring(0, a.Length - 5);
                tz = b.Substring(b.Length - 5);
                b = b.Substring(0, b.Length - 5);
            }
            else if (a.EndsWith("Z", StringComparison.Ordinal))
            {
                if (b.EndsWith("Z", StringComparison.Ordinal))
                    b = b.Substring(0, b.Length - 1);
                a = a.Substring(0, a.Length - 1);
                useZulu = true;
            }

            try
            {
                SetDateTime(System.DateTime.ParseExact(b, a, GetFormatInfo(), System.Globalization.DateTimeStyles.AllowWhiteSpaces));
            }
            catch (Exception)
            {
                throw new PdfException(202, "Failed to parse date string '" + s + "'");
            }

            if (useZulu)
                _timeZone = TimeZoneInfo.Utc;
            else
            {
                if (tz.Length > 0)
                {
                    try
                    {
                        // The offset is sign, two hour digits and two minute digits: "+0530" gives
                        // 5*60+30 = 330 minutes and "-0330" gives -210; a malformed offset is
                        // ignored, leaving _timeZone null as SetDateTime set it.
                        int hs = Int32.Parse(tz.Substring(1, 2));
                        int ms = Int32.Parse(tz.Substring(3, 2));
                        bool neg = (tz[0] == '-');

                        ms = hs * 60 + ms;
                        if (neg) ms = -ms;

                        _timeZone = TimeZoneInfo.CreateCustomTimeZone(tz, TimeSpan.FromMinutes(ms), tz, tz);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// A pattern ending in zzz or -XXxx formats the stored value as is and appends the zone's
        /// base offset as ±HHMM, so daylight saving is not included; a pattern ending in Z formats
        /// the UTC value; any other pattern formats GetDateTime.
        /// </summary>
        private string FormatWithOffset(string p0)
        {

            string a = p0;

            if (a.EndsWith("zzz", StringComparison.Ordinal))
                a = StringUtil.SubstringRange(a, 0, a.Length - 3) + "-XXxx";

            try
            {
                System.DateTime dt = GetDateTime();
                string tz = "";
                if (a.EndsWith("-XXxx", StringComparison.Ordinal))
                {
                    a = StringUtil.SubstringRange(a, 0, a.Length - 5);
                    dt = _dateTime;
                    int tzMilliseconds = (int)GetTimeZone().BaseUtcOffset.TotalMilliseconds;
                    if (tzMilliseconds >= 0)
                    {
                        // E.g. an offset of 19800000 ms gives 5 hours and 30 minutes, written
                        // "+0530"; single digits get a leading zero.
                        int tzHours = tzMilliseconds / 3600000;
                        int tzMinutes = (tzMilliseconds % 3600000) / 60000;
                        tz = "+" + ((tzHours >= 10) ? tzHours.ToString() : "0" + tzHours.ToString()) + ((tzMinutes >= 10) ? tzMinutes.ToString() : "0" + tzMinutes.ToString());
                    }
                    else
                    {
                        tzMilliseconds = -tzMilliseconds;
                        int tzHours = tzMilliseconds / 3600000;
                        int tzMinutes = (tzMilliseconds % 3600000) / 60000;
                        tz = "-" + ((tzHours >= 10) ? tzHours.ToString() : "0" + tzHours.ToString()) + ((tzMinutes >= 10) ? tzMinutes.ToString() : "0" + tzMinutes.ToString());
                    }
                }
                else if (a.EndsWith("Z", StringComparison.Ordinal))
                {
                    dt = ToUtc().GetDateTime();
                }
                return dt.ToString(a, GetFormatInfo()) + tz;
            }
            catch (Exception)
            {
                throw new PdfException(202, "Could not parse date format string.");
            }
        }

        public Asn1Time(string a) : this(ParseDate(a))
        {
            return;
        }

        /// <summary>
        /// t is milliseconds since the Unix epoch in UTC; the result is stored as local time with
        /// no explicit zone.
        /// </summary>
        public Asn1Time(long t)
        {
            System.DateTime base_ = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            _dateTime = base_.AddMilliseconds(t);
            _dateTime = _dateTime.ToLocalTime();
        }

        /// <summary>
        /// The arguments are swapped for ParseWithFormat: s is the text and f the pattern.
        /// </summary>
        public Asn1Time(string s, string f)
        {
            ParseWithFormat(f, s);
        }


        public override string ToString()
        {
            return Format(UsDateTimeFormat);
        }

        public string Format(string f)
        {
            return FormatDate(GetDateTime(), f);
        }

        public string FormatOffset(string a)
        {
            return FormatWithOffset(a);
        }

        /// <summary>
        /// With an explicit zone whose base offset equals the local one, the ticks are relabelled
        /// Local; if it equals UTC they are relabelled Utc; otherwise the offset is subtracted and
        /// the result marked Utc, so 10:00 in a +05:30 zone becomes 04:30 UTC. Without a zone the
        /// stored value is returned unchanged.
        /// </summary>
        public System.DateTime GetDateTime()
        {
            if (_timeZone != null)
            {
                if (_timeZone.BaseUtcOffset.TotalMinutes == System.TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
                {
                    if (_dateTime.Kind == DateTimeKind.Local)
                        return _dateTime;
                    return new System.DateTime(_dateTime.Ticks, DateTimeKind.Local);
                }
                else if (_timeZone.BaseUtcOffset.TotalMinutes == System.TimeZoneInfo.Utc.BaseUtcOffset.TotalMinutes)
                {
                    if (_dateTime.Kind == DateTimeKind.Utc)
                        return _dateTime;
                    return new System.DateTime(_dateTime.Ticks, DateTimeKind.Utc);
                }
                else
                {
                    return new System.DateTime(_dateTime.AddMinutes(-_timeZone.BaseUtcOffset.TotalMinutes).Ticks, DateTimeKind.Utc);
                }
            }
            return _dateTime;
        }

        public long GetUtcEpochMilliseconds()
        {
            return ToUtc().ToEpochMilliseconds();
        }

        /// <summary>
        /// Subtracts the epoch without regard to Kind, so the result counts from the stored
        /// wall-clock value; GetUtcEpochMilliseconds converts to UTC first.
        /// </summary>
        public long ToEpochMilliseconds()
        {
            System.DateTime base_ = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Unspecified);
            return (long)(_dateTime - base_).TotalMilliseconds;
        }

        public string FormatUtc(string a)
        {
            return FormatDate(ToUtc()._dateTime, a);
        }

        /// <summary>
        /// Returns a new instance and leaves this one unchanged. Without a zone, ToUniversalTime
        /// converts according to the Kind; with one, the base offset is subtracted and the zone set
        /// to UTC.
        /// </summary>
        public Asn1Time ToUtc()
        {
            Asn1Time r = new Asn1Time();
            if (_timeZone == null)
            {
                r._dateTime = _dateTime.ToUniversalTime();
            }
            else
            {
                r._dateTime = _dateTime.AddMinutes(-_timeZone.BaseUtcOffset.TotalMinutes);
                r._timeZone = TimeZoneInfo.Utc;
            }
            return r;
        }

        public int GetOffsetHours()
        {
            return GetTimeZoneHours(GetDateTime());
        }

        /// <summary>
        /// Formats the whole-hour offset as ±HH:00, e.g. -5 gives "-05:00", 0 gives "+00:00" and 11
        /// gives "+11:00".
        /// </summary>
        public string GetOffsetString()
        {
            int tzOffsetHr = GetOffsetHours();
            string s = ((tzOffsetHr > 0) ? tzOffsetHr.ToString() : (-tzOffsetHr).ToString());
            if (tzOffsetHr <= -10)
                return "-" + s + ":00";
            else if (tzOffsetHr < 0)
                return "-0" + s + ":00";
            else if (tzOffsetHr < 10)
                return "+0" + s + ":00";
            return "+" + s + ":00";
        }

        /// <summary>
        /// These accessors read the stored value directly, without the zone shift that GetDateTime
        /// applies.
        /// </summary>
        public int DayOfMonth()
        {
            return _dateTime.Day;
        }

        public int DayOfWeekValue()
        {
            return (int)_dateTime.DayOfWeek;
        }

        public int DayOfYear()
        {
            return _dateTime.DayOfYear;
        }

        public int Hour()
        {
            return _dateTime.Hour;
        }

        public int HourOfDay()
        {
            return _dateTime.Hour;
        }

        public int Millisecond()
        {
            return _dateTime.Millisecond;
        }

        public int Minute()
        {
            return _dateTime.Minute;
        }

        public int Month()
        {
            return _dateTime.Month;
        }

        public int Second()
        {
            return _dateTime.Second;
        }

        public int Year()
        {
            return _dateTime.Year;
        }


        /// <summary>
        /// The Add methods change this instance in place and return it for chaining; the explicit
        /// zone is kept.
        /// </summary>
        public Asn1Time AddDays(int a)
        {
            _dateTime = _dateTime.AddDays(a);
            return this;
        }

        public Asn1Time AddHours(int a)
        {
            _dateTime = _dateTime.AddHours(a);
            return this;
        }

        public Asn1Time AddMilliseconds(long a)
        {
            _dateTime = _dateTime.AddMilliseconds(a);
            return this;
        }

        public Asn1Time AddMinutes(int a)
        {
            _dateTime = _dateTime.AddMinutes(a);
            return this;
        }

        public Asn1Time AddMonths(int a)
        {
            _dateTime = _dateTime.AddMonths(a);
            return this;
        }

        public Asn1Time AddSeconds(int a)
        {
            _dateTime = _dateTime.AddSeconds(a);
            return this;
        }

        public Asn1Time AddYears(int a)
        {
            _dateTime = _dateTime.AddYears(a);
            return this;
        }


        /// <summary>
        /// Both sides are converted to UTC first, so equal moments in different zones compare as 0.
        /// </summary>
        public int CompareWith(Asn1Time that)
        {
            return this.ToUtc().GetDateTime().CompareTo(that.ToUtc().GetDateTime());
        }


        /// <summary>
        /// Shared by ParseOrNull and ParseDateWithZone; ParseExact accepts input that matches any
        /// one entry.
        /// </summary>
        public static string[] ParseFormats = { "ddd, d MMM yy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz", "d MMM yy HH:mm:ss zzz", "d MMM yyyy HH:mm:ss zzz", "MM/dd/yyyy HH:mm:ss", "ddd, d MMM yy HH:mm:ss zz", "ddd, d MMM yyyy HH:mm:ss zz", "ddd, d MMM yy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yy HH:mm:ss z", "ddd, d MMM yyyy HH:mm:ss z", "ddd, dd MMM yyyy HH:mm:ss 'GMT'", "dddd, MMMM dd, yyyy h:mm:ss tt", "dddd, MMMM dd yyyy h:mm tt", "R", "s", "U", "u", "G", "g", "F", "f", "yyMMddHHmmssZ", "yyyyMMddHHmmssZ", "yyMMddHHmmsszzzz", "yyyyMMddHHmmsszzzz", "yyyyMMddHHmmssffff", "dd-MMM-yyyy HH:mm:ss",
    "yyyy'-'MM'-'dd HH':'mm':'ss", "MMM dd yyyy HH:mm:ss" };
        private static System.Globalization.DateTimeFormatInfo _formatInfo = null;
        /// <summary>
        /// Zero-tick DateTime used by IsZero.
        /// </summary>
        private static System.DateTime _zeroDate = new System.DateTime(0L);
    }
}
