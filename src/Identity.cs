/*
 * Decides whether a player object read from game memory is the person a binding-layer card
 * describes, and turns loosely formatted text into values that can be compared. Raw strings go
 * through StripRichPrefix and CleanText, and NormForMatch then folds them further for matching;
 * the name, date, height, nationality and club helpers all build on these. Verify drops candidates
 * that failed the structure check, parses the card's name, birth date and club, then narrows the
 * candidates by name plus birth date, club, and identical attribute bytes, or else by memory-only
 * rules. It returns a Result whose verdict says whether Picked may be used, and Summary counts
 * those verdicts. The static class itself holds only readonly regexes and separator tables.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FmFc
{
    internal static class Identity
    {
        // 身份核对判定结果的字符串键。
        public static string VerdictKey(IdentityVerdict v)
        {
            // Each verdict maps to a fixed lowercase key, so these strings are what callers see
            // when they log or group results.
            switch (v)
            {
                case IdentityVerdict.Verified: return "verified";
                case IdentityVerdict.MemoryOnly: return "memory_only";
                case IdentityVerdict.Mismatch: return "mismatch";
                case IdentityVerdict.Ambiguous: return "ambiguous";
                case IdentityVerdict.NotFound: return "not_found";
                // Any value with no case above, such as a value cast from an unlisted integer, is
                // reported as "not_found" rather than throwing.
                default: return "not_found";
            }
        }

        // ------------------------------------------------------------
        // 文本清洗
        // ------------------------------------------------------------

        // 剥掉本地化串的 rich 前缀：可选的一个控制字符（\u0001..\u0008）+ base64 段。
        // 按 4 字符步长试解 base64，解出的字节以 0x01 0x1A + uint32 长度收尾且长度正好对上时，
        // 整段前缀去掉；都对不上时退回正则剥离。
        public static string StripRichPrefix(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return raw ?? "";
            }
            int start = raw[0] >= 1 && raw[0] <= 8 ? 1 : 0;
            int end = start;
            // end stops at the first character outside the base64 alphabet, so the run from start
            // to end is the longest stretch that could be the encoded prefix.
            while (end < raw.Length
                && ((raw[end] >= 'A' && raw[end] <= 'Z') || (raw[end] >= 'a' && raw[end] <= 'z')
                    || (raw[end] >= '0' && raw[end] <= '9') || raw[end] == '+' || raw[end] == '/' || raw[end] == '='))
            {
                end++;
            }
            // Candidate prefix lengths are 16, 20, 24 and so on up to the run's end; multiples of
            // four are needed because FromBase64String rejects partial quads.
            for (int len = 16; start + len <= end; len += 4)
            {
                byte[] bytes;
                try
                {
                    // A slice can still fail to decode, for example when '=' padding sits in its
                    // middle, and that length is then simply skipped.
                    bytes = Convert.FromBase64String(raw.Substring(start, len));
                }
                catch (FormatException)
                {
                    continue;
                }
                // At least 10 bytes are required so that a marker pair plus a four-byte length can
                // fit with bytes before them.
                if (bytes.Length < 10)
                {
                    continue;
                }
                // The scan runs backward from the last spot where the two marker bytes and four
                // length bytes still fit, so the rightmost marker is checked first.
                for (int i = bytes.Length - 6; i >= 0; i--)
                {
                    if (bytes[i] == 1 && bytes[i + 1] == 26)
                    {
                        long payload = BitConverter.ToUInt32(bytes, i + 2);
                        // The length must reach exactly to the end of the decoded bytes. For 12
                        // decoded bytes with the marker at index 2, the stored length must be 4,
                        // since 2 + 6 + 4 = 12.
                        if (i + 6 + payload != bytes.Length)
                        {
                            // Only the rightmost marker is tried per slice; on a length mismatch
                            // the loop moves on to the next longer slice.
                            break;
                        }
                        return raw.Substring(start + len);
                    }
                }
            }
            // Without a verified marker, the fallback removes a leading run of at least 8 base64
            // characters only when '=' padding follows it.
            return RichPrefixRx.Replace(raw, "");
        }

        static bool IsZeroWidth(char c)
        {
            // These are the zero-width space and joiners, the left-to-right and right-to-left
            // marks, the word joiner and the byte-order mark; none can be seen, but each would
            // break equality checks.
            return c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u200E' || c == '\u200F'
                || c == '\u2060' || c == '\uFEFF';
        }

        // 先剥 rich 前缀，再删 HTML 风格 <…> 标签、零宽字符和控制符。
        public static string CleanText(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return "";
            }
            string s = StripRichPrefix(raw);
            // The tag regex only runs when a '<' is present, which saves a regex pass on most
            // plain strings.
            if (s.IndexOf('<') >= 0)
            {
                s = HtmlTagRx.Replace(s, "");
            }
            // 删掉零宽字符和其它控制符；保留空格、制表符与换行。
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (IsZeroWidth(c))
                {
                    continue;
                }
                // Characters below 32 are dropped except tab, CR and LF, so line structure
                // survives but other C0 control codes do not.
                if (c < 32 && c != ' ' && c != '\t' && c != '\r' && c != '\n')
                {
                    continue;
                }
                sb.Append(c);
            }
            // The trim runs last, so whitespace that was hidden behind a stripped prefix or tag is
            // removed too.
            return sb.ToString().Trim();
        }

        // 匹配用归一化：清洗后 NFKD + 删组合附标 + 空白折叠成单空格 + 小写。
        public static string NormForMatch(string raw)
        {
            string cleaned = CleanText(raw);
            if (cleaned.Length == 0)
            {
                return "";
            }
            string kd = cleaned.Normalize(NormalizationForm.FormKD);
            StringBuilder sb = new StringBuilder(kd.Length);
            // Starting with lastSpace true drops leading whitespace, and runs of whitespace
            // collapse to one space. For example "  José   Müller " becomes "jose muller" after
            // NFKD splits off the accents.
            bool lastSpace = true;
            foreach (char c in kd)
            {
                // After FormKD, accents become separate NonSpacingMark code points, so skipping
                // them leaves the base letters only.
                if (IsZeroWidth(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if (char.IsWhiteSpace(c))
                {
                    if (!lastSpace)
                    {
                        sb.Append(' ');
                        lastSpace = true;
                    }
                }
                else
                {
                    sb.Append(char.ToLowerInvariant(c));
                    lastSpace = false;
                }
            }
            // At most one trailing space can remain, because runs are already collapsed, so one
            // removal is enough.
            if (sb.Length > 0 && sb[sb.Length - 1] == ' ')
            {
                sb.Length--;
            }
            return sb.ToString();
        }

        // 按空白、连字符和间隔点分词。
        static string[] Words(string norm)
        {
            if (string.IsNullOrEmpty(norm))
            {
                return Array.Empty<string>();
            }
            // RemoveEmptyEntries keeps doubled separators such as " - " from producing empty words
            // that would never be found in the known set.
            return norm.Split(WordSeps, StringSplitOptions.RemoveEmptyEntries);
        }

        // 名字匹配判据：绑定层名字归一化后
        //   A 与常用名相等                      → 匹配
        //   B 与 FirstName + " " + LastName 相等 → 匹配
        //   C 绑定名字的词集 ⊆ (FirstName ∪ LastName ∪ 常用名) 的词集 → 匹配
        //   不用连续子串比较。
        public static bool NameMatches(string bindingName, string firstName, string lastName, string commonName)
        {
            string bind = NormForMatch(bindingName);
            if (bind.Length == 0)
            {
                return false;
            }
            string first = NormForMatch(firstName);
            string last = NormForMatch(lastName);
            string common = NormForMatch(commonName);
            // Normalizing the joined first and last name as a whole lets rule B compare against
            // "first last" with the same spacing rules as the binding name.
            string full = NormForMatch(firstName + " " + lastName);
            if (common.Length > 0 && bind == common)
            {
                return true;
            }
            if (full.Length > 0 && bind == full)
            {
                return true;
            }
            // The binding name is split on spaces, hyphens and middle dots, so "Jean-Paul Smith"
            // gives jean, paul and smith, and each word must be known.
            string[] bindWords = Words(bind);
            if (bindWords.Length == 0)
            {
                return false;
            }
            HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
            foreach (string w in Words(first))
            {
                known.Add(w);
            }
            foreach (string w in Words(last))
            {
                known.Add(w);
            }
            foreach (string w in Words(common))
            {
                known.Add(w);
            }
            // With no known words, rule C would hold for any name, so it is refused here. For
            // example, binding "Silva" against first "David" and last "Silva" passes, because
            // {silva} is a subset of {david, silva}.
            if (known.Count == 0)
            {
                return false;
            }
            // Word order and repeats are ignored, so "Silva Silva" also matches, but one unknown
            // word fails the whole name.
            foreach (string w in bindWords)
            {
                if (!known.Contains(w))
                {
                    return false;
                }
            }
            return true;
        }

        // 生日只接受 1901..2100 年内合法的日历日；闰日按年份判定。
        static bool ValidYmd(int y, int m, int d, out string iso)
        {
            // iso stays null on every false return, so callers can't read a partial date.
            iso = null;
            if (y < 1901 || y > 2100 || m < 1 || m > 12)
            {
                return false;
            }
            // DaysInMonth handles leap years, so 2024-2-29 yields "2024-02-29", while 2023-2-29
            // fails because February 2023 has 28 days.
            int days = DateTime.DaysInMonth(y, m);
            if (d < 1 || d > days)
            {
                return false;
            }
            iso = $"{y:D4}-{m:D2}-{d:D2}";
            return true;
        }

        // 日期记录版：字段是 {Year, Month, Day} 或 {Year, DayOfYear} 这类键值（键名不分大小写）。
        public static bool TryParseDateRecord(IReadOnlyDictionary<string, string> fields, out string isoDate)
        {
            isoDate = null;
            if (fields == null || fields.Count == 0)
            {
                return false;
            }

            // For each alias in order, every entry is scanned with a case-insensitive key compare,
            // and the first value that parses as an integer after CleanText wins, so earlier
            // aliases take priority.
            bool TryField(string[] keys, out int val)
            {
                val = 0;
                foreach (string key in keys)
                {
                    foreach (KeyValuePair<string, string> kv in fields)
                    {
                        if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)
                            && int.TryParse(CleanText(kv.Value), NumberStyles.Integer, CultureInfo.InvariantCulture, out val))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }

            // Year, month and day take precedence; the day-of-year form is used only when month or
            // day can't be read. When both parse, ValidYmd decides alone.
            if (TryField(new[] { "Year", "m_year", "年" }, out int year))
            {
                if (TryField(new[] { "Month", "m_month", "月" }, out int month)
                    && TryField(new[] { "Day", "DayOfMonth", "m_day", "日" }, out int day))
                {
                    return ValidYmd(year, month, day, out isoDate);
                }
                // Day of year is checked against the year's length, so 366 is accepted only in
                // leap years. For example year 2023 with day 365 gives "2023-12-31".
                if (TryField(new[] { "DayOfYear", "m_dayOfYear" }, out int dayOfYear))
                {
                    if (year < 1901 || year > 2100)
                    {
                        return false;
                    }
                    int yearDays = DateTime.IsLeapYear(year) ? 366 : 365;
                    if (dayOfYear < 1 || dayOfYear > yearDays)
                    {
                        return false;
                    }
                    // AddDays from January 1 is zero-based, which is why one is subtracted from
                    // the one-based day number.
                    DateTime date = new DateTime(year, 1, 1).AddDays(dayOfYear - 1);
                    isoDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    return true;
                }
            }
            return false;
        }

        public static bool TryParseDate(string raw, IReadOnlyDictionary<string, string> recordFields, out string isoDate)
        {
            // Structured record fields win over the raw text whenever they yield a valid date; the
            // text parser is only the fallback.
            if (TryParseDateRecord(recordFields, out isoDate))
            {
                return true;
            }
            return TryParseDate(raw, out isoDate);
        }

        // GameDate 原始值：Data1 右移 17 位是年，bits 8-16 是年内日序（1..365/366）。
        public static bool TryParseGameDate(string raw, out string isoDate)
        {
            isoDate = null;
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // The pattern is searched anywhere in the raw, uncleaned string, so surrounding text
            // around "GameDate { Data1 = …" does not stop a match.
            Match m = GameDateRx.Match(raw);
            if (!m.Success || !long.TryParse(m.Groups["v"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out long data1))
            {
                return false;
            }
            // The year comes from bits 17 and up, the day of year from the 9 bits 8 to 16, and
            // bits 0 to 7 are ignored. For example Data1 262159360 is 2000 << 17 plus 60 << 8,
            // giving day 60 of 2000, which is "2000-02-29".
            int year = (int)(data1 >> 17);
            int dayOfYear = (int)((data1 >> 8) & 511L);
            if (year < 1901 || year > 2100)
            {
                return false;
            }
            if (dayOfYear < 1 || dayOfYear > (DateTime.IsLeapYear(year) ? 366 : 365))
            {
                return false;
            }
            DateTime date = new DateTime(year, 1, 1).AddDays(dayOfYear - 1);
            isoDate = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }

        // 绑定层名字与内存名字是否同一文字体系（都含或都不含非拉丁字母）；内存名字没有字母时视为可比。
        public static bool NamesComparable(string bindingName, string firstName, string lastName, string commonName)
        {
            // A letter counts as non-Latin when it lies above U+024F, the end of Latin Extended-B,
            // and outside U+1E00 to U+1EFF, Latin Extended Additional. Vietnamese letters
            // therefore still count as Latin.
            bool NonLatin(string s)
            {
                foreach (char c in CleanText(s))
                {
                    if (char.IsLetter(c) && c > '\u024F' && (c < '\u1E00' || c > '\u1EFF'))
                    {
                        return true;
                    }
                }
                return false;
            }

            bool AnyLetter(string s)
            {
                foreach (char c in s ?? "")
                {
                    if (char.IsLetter(c))
                    {
                        return true;
                    }
                }
                return false;
            }

            bool bindNonLatin = NonLatin(bindingName);
            // The three memory names are joined and judged together, so one non-Latin part puts
            // the whole memory name in the non-Latin group.
            string memory = firstName + " " + lastName + " " + commonName;
            // When memory holds no letters at all there is nothing to disagree with, so the names
            // are treated as comparable and the name check goes ahead.
            if (!AnyLetter(memory))
            {
                return true;
            }
            return bindNonLatin == NonLatin(memory);
        }

        // 依次试 GameDate、年-月-日、日-月-年、中日韩写法和英文月份写法；末尾括号注记先去掉。
        public static bool TryParseDate(string raw, out string isoDate)
        {
            isoDate = null;
            // GameDate is tried first on the raw string, before cleaning, because its pattern can
            // appear inside a longer structured dump.
            if (TryParseGameDate(raw, out isoDate))
            {
                return true;
            }
            string cleaned = CleanText(raw);
            if (cleaned.Length == 0)
            {
                return false;
            }
            // Only one trailing parenthesized note is removed, in ASCII or full-width parentheses,
            // so "1990-03-05 (age 34)" parses as the date alone.
            string text = TrailingParenRx.Replace(cleaned, "").Trim();

            Match ymd = YmdRx.Match(text);
            if (ymd.Success
                && int.TryParse(ymd.Groups["y"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int y1)
                && int.TryParse(ymd.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int m1)
                && int.TryParse(ymd.Groups["d"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int d1))
            {
                return ValidYmd(y1, m1, d1, out isoDate);
            }

            // Year-first is tried before day-first, and a four-digit year first gives no
            // ambiguity. "03/05/1990" reaches this pattern and is read as 3 May 1990, not March 5.
            Match dmy = DmyRx.Match(text);
            if (dmy.Success
                && int.TryParse(dmy.Groups["d"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int d2)
                && int.TryParse(dmy.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int m2)
                && int.TryParse(dmy.Groups["y"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int y2))
            {
                return ValidYmd(y2, m2, d2, out isoDate);
            }

            // The CJK form is matched against the cleaned text, not the paren-stripped one,
            // because its own pattern allows a trailing parenthesized note.
            Match cjk = CjkDateRx.Match(cleaned);
            if (cjk.Success
                && int.TryParse(cjk.Groups["y"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int y3)
                && int.TryParse(cjk.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int m3)
                && int.TryParse(cjk.Groups["d"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int d3))
            {
                return ValidYmd(y3, m3, d3, out isoDate);
            }

            // The English formats are parsed with the invariant culture, so "5 Mar 1990" and
            // "March 5, 1990" both give "1990-03-05"; month names in other languages fail.
            return DateTime.TryParseExact(text, EnDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                && ValidYmd(parsed.Year, parsed.Month, parsed.Day, out isoDate);
        }

        // 国籍：优先拆多国籍文本，拆不出再用单国籍文本；不分大小写去重。
        public static List<string> ParseNationalities(string nationalitiesText, string nationalityText)
        {
            List<string> res = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void AddFrom(string src, bool split)
            {
                string cleaned = CleanText(src);
                if (cleaned.Length == 0)
                {
                    return;
                }
                // Only the multi-nationality text is split, on commas, full-width commas,
                // enumeration commas and slashes; the single-nationality text is kept whole even
                // if it has commas.
                string[] parts = split ? cleaned.Split(NatSeps, StringSplitOptions.RemoveEmptyEntries) : new[] { cleaned };
                foreach (string part in parts)
                {
                    // Each part is cleaned again so the spaces around separators are trimmed
                    // before the case-insensitive duplicate check. For example "Spain, Argentina /
                    // spain" gives Spain and Argentina.
                    string item = CleanText(part);
                    if (item.Length > 0 && seen.Add(item))
                    {
                        res.Add(item);
                    }
                }
            }

            AddFrom(nationalitiesText, true);
            // The single-nationality text is used only when the multi-text gave nothing, so the
            // two sources are never merged.
            if (res.Count == 0)
            {
                AddFrom(nationalityText, false);
            }
            return res;
        }

        // 身高：裸三位数或带 cm/厘米/公分 按厘米解；「1.80 m」按米解；英尺英寸换算后四舍五入。
        // 结果只接受 130..230 cm。
        public static bool TryParseHeightCm(string raw, out int cm)
        {
            cm = 0;
            string text = CleanText(raw);
            if (text.Length == 0)
            {
                return false;
            }

            // Any three-digit reading settles the result: a value outside 130 to 230, such as
            // "250", fails at once without trying the meter or feet forms.
            Match cmMatch = CmRx.Match(text);
            if (cmMatch.Success && int.TryParse(cmMatch.Groups["v"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            {
                if (value >= 130 && value <= 230)
                {
                    cm = value;
                    return true;
                }
                return false;
            }

            Match meterMatch = MeterRx.Match(text);
            if (meterMatch.Success
                && int.TryParse(meterMatch.Groups["m"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int meters)
                && int.TryParse(meterMatch.Groups["c"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int centis))
            {
                // Meters can only be 1 or 2 with exactly two decimals, so "1.80 m" or "1,80" gives
                // 180.
                int total = meters * 100 + centis;
                if (total >= 130 && total <= 230)
                {
                    cm = total;
                    return true;
                }
                return false;
            }

            Match feetMatch = FeetInRx.Match(text);
            if (feetMatch.Success && int.TryParse(feetMatch.Groups["f"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int feet))
            {
                // A missing inch group counts as 0 inches, and 12 to 99 inches fail the check
                // below.
                int inches = feetMatch.Groups["i"].Success
                    && int.TryParse(feetMatch.Groups["i"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedInches)
                    ? parsedInches : 0;
                if (inches >= 0 && inches < 12)
                {
                    // Rounding is half away from zero. For example 6'1" is 73 inches times 2.54,
                    // or 185.42, giving 185, and "5 ft" gives 152.4, which rounds to 152.
                    int converted = (int)Math.Round((feet * 12 + inches) * 2.54, MidpointRounding.AwayFromZero);
                    if (converted >= 130 && converted <= 230)
                    {
                        cm = converted;
                        return true;
                    }
                }
            }
            return false;
        }

        static string StripClubSuffix(string norm)
        {
            // The longer Chinese suffix is listed before its shorter tail, so the whole suffix is
            // removed in one step. The English suffixes carry a leading space, so a bare "fc" is
            // never stripped.
            foreach (var suffix in new[] { "足球俱乐部", "俱乐部", " football club", " futbol club", " fc", " cf" })
            {
                // The length test keeps at least two characters before the suffix, so a name that
                // is mostly suffix stays as it is.
                if (norm.Length > suffix.Length + 1 && norm.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return norm.Substring(0, norm.Length - suffix.Length).Trim();
                }
            }
            return norm;
        }

        // 球队名归一化后相等，或去掉俱乐部后缀后（至少两个字符）相等即算同一球队。
        public static bool ClubMatches(string a, string b)
        {
            string left = NormForMatch(a);
            string right = NormForMatch(b);
            if (left.Length == 0 || right.Length == 0)
            {
                return false;
            }
            if (left == right)
            {
                return true;
            }
            string leftCore = StripClubSuffix(left);
            string rightCore = StripClubSuffix(right);
            // Suffixes are stripped from both sides independently. For example "Real Madrid CF"
            // and "real madrid" match, because the left side drops " cf" and the right side is
            // unchanged.
            return leftCore.Length >= 2 && rightCore.Length >= 2 && leftCore == rightCore;
        }

        // 合同球队或额外合同球队任一命中即算属于该球队。
        public static bool CandMatchesClub(MemoryCand c, string wantClub)
        {
            if (c == null || string.IsNullOrWhiteSpace(wantClub))
            {
                return false;
            }
            if (ClubMatches(c.ContractClub, wantClub))
            {
                return true;
            }
            // The extra contract clubs are checked in list order, and the first match ends the
            // search.
            if (c.ExtraContractClubs != null)
            {
                foreach (string club in c.ExtraContractClubs)
                {
                    if (ClubMatches(club, wantClub))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // 多副本属性字节是否完全相同（这种情况下任取一个都一样）。
        static bool BytesSame(IList<MemoryCand> cands)
        {
            if (cands == null || cands.Count == 0)
            {
                return false;
            }
            // Empty or null attribute bytes on the first candidate mean the copies can't be shown
            // to be equal, so the result is false and the caller falls back to Ambiguous.
            byte[] first = cands[0].AttrBytes;
            if (first == null || first.Length == 0)
            {
                return false;
            }
            for (int i = 1; i < cands.Count; i++)
            {
                byte[] other = cands[i].AttrBytes;
                // SequenceEqual compares both length and content, so copies of different lengths
                // never count as the same.
                if (other == null || !first.AsSpan().SequenceEqual(other))
                {
                    return false;
                }
            }
            return true;
        }

        // 用绑定层卡片（名字/生日/球队）核对内存候选；绑定层缺项时退回内存规则。
        public static Result Verify(int personId, string expectedClub, BindingCard card, IList<MemoryCand> candidates, bool? inMySquad = null)
        {
            // Candidates that are null or failed the structure check (EntryOk false) are dropped
            // before anything else, so every later count and summary covers only valid entries.
            List<MemoryCand> cands = (candidates ?? Array.Empty<MemoryCand>()).Where(c => c != null && c.EntryOk).ToList();
            bool answered = card != null && card.AnyAnswered;
            string bName = answered ? CleanText(card.RawName) : "";
            string bDob = null;
            // The card's structured DobRecord is tried before its raw birth-date text. bDob is
            // reset on failure so later code can rely on dobOk alone.
            bool dobOk = answered && TryParseDate(card.RawDateOfBirth, card.DobRecord, out bDob);
            if (!dobOk)
            {
                bDob = null;
            }
            string contractClub = answered ? CleanText(card.RawContractClubName) : "";
            string clubName = answered ? CleanText(card.RawClubName) : "";
            string loanClub = answered ? CleanText(card.RawLoanClubName) : "";
            // The contract club is preferred over the plain club name. The loan club appears only
            // in the summary and is never used for matching.
            string wantBindClub = contractClub.Length > 0 ? contractClub : clubName;
            string expClub = CleanText(expectedClub);
            // Only an explicit false adds the squad notes; null, meaning unknown, behaves like
            // true.
            bool notInSquad = inMySquad == false;

            string bSum;
            if (answered)
            {
                string dobText = bDob ?? CleanText(card.RawDateOfBirth);
                string loanNote = loanClub.Length > 0 ? "（租借=" + loanClub + "）" : "";
                bSum = $"名字={(bName.Length > 0 ? bName : "空")}，生日={(dobText.Length > 0 ? dobText : "空")}，球队={(wantBindClub.Length > 0 ? wantBindClub : "空")}"
                    + loanNote
                    + (notInSquad ? "（不在我方 Players 名单里）" : "");
            }
            else
            {
                bSum = notInSquad ? "不在我方 Players 名单里（无绑定卡片）" : "绑定层未返回";
            }

            // The memory summary lists at most the first four candidates, so messages stay short
            // when many copies exist.
            string mSum = cands.Count == 0
                ? "内存无通过结构检查的候选"
                : string.Join(" / ", cands.Take(4).Select(c =>
                    $"名字={c.DisplayName}，生日={c.BirthDate ?? "空"}，合同球队={(CleanText(c.ContractClub).Length > 0 ? CleanText(c.ContractClub) : "空")}"));

            string squadNote = notInSquad
                ? $"#{personId} 不在一线队名单 Human.Club.MainTeam.Players 里（可能是临时提上来的青训/预备队球员），按内存规则核对"
                : null;
            // The name is compared only when every candidate's name uses the same script family as
            // the binding name; one mismatching candidate turns name checks off for all.
            bool nameCmp = bName.Length > 0
                && (cands.Count == 0 || cands.All(c => NamesComparable(bName, c.FirstName, c.LastName, c.CommonName)));
            // nameNote is set exactly when a binding name exists but was not compared, and it
            // drives the NameNotCompared flag on every result.
            string nameNote = bName.Length > 0 && !nameCmp ? bName : null;

            Result Make(IdentityVerdict v, MemoryCand picked, string reason, string note = null)
            {
                // The squad note and the per-case note are joined with a full-width semicolon;
                // empty parts are skipped, and Note is null when both are empty.
                string joined = string.Join("；", new[] { squadNote, note }.Where(x => !string.IsNullOrEmpty(x)));
                return new Result
                {
                    PersonId = personId,
                    Verdict = v,
                    Picked = picked,
                    Reason = reason ?? "",
                    Note = joined.Length > 0 ? joined : null,
                    NameNotCompared = nameNote != null,
                    BindingSummary = bSum,
                    MemorySummary = mSum,
                };
            }

            // An empty pool ends here before any card data is consulted, so NotFound means memory
            // had no usable entry, whatever the binding layer said.
            if (cands.Count == 0)
            {
                return Make(IdentityVerdict.NotFound, null, $"编号 {personId} 在内存里没有通过结构检查的候选对象");
            }

            // With both name and birth date, the strict path decides every outcome; the
            // memory-only rules further down are never reached from here.
            if (bName.Length > 0 && dobOk)
            {
                // The birth date is compared as a string against the "yyyy-MM-dd" output of
                // TryParseDate, so only memory dates in that exact form can match.
                List<MemoryCand> hits = cands
                    .Where(c => (!nameCmp || NameMatches(bName, c.FirstName, c.LastName, c.CommonName)) && c.BirthDate == bDob)
                    .ToList();
                if (hits.Count == 0)
                {
                    return Make(IdentityVerdict.Mismatch, null, $"身份核对不一致：绑定层[{bSum}] vs 内存[{mSum}]");
                }
                if (hits.Count == 1)
                {
                    MemoryCand hit = hits[0];
                    string clubNote = null;
                    // A single hit is Verified even when its contract club differs from the
                    // card's; the difference is only recorded as a note, and only when both club
                    // names are non-empty.
                    if (wantBindClub.Length > 0 && CleanText(hit.ContractClub).Length > 0 && !CandMatchesClub(hit, wantBindClub))
                    {
                        clubNote = $"#{personId} {hit.DisplayName}：名字+生日已核对，内存合同球队「{CleanText(hit.ContractClub)}」≠ 绑定球队「{wantBindClub}」";
                    }
                    return Make(IdentityVerdict.Verified, hit, "", clubNote);
                }
                // With several hits, the club narrows the pool. Exactly one club match verifies at
                // once, and several club matches go on to the byte comparison.
                List<MemoryCand> pool = hits;
                if (wantBindClub.Length > 0)
                {
                    List<MemoryCand> byClub = hits.Where(c => CandMatchesClub(c, wantBindClub)).ToList();
                    if (byClub.Count == 1)
                    {
                        return Make(IdentityVerdict.Verified, byClub[0], "");
                    }
                    if (byClub.Count > 1)
                    {
                        pool = byClub;
                    }
                    else if (hits.Any(c => CleanText(c.ContractClub).Length > 0))
                    {
                        // When no hit matches the card's club but at least one has a readable
                        // contract club, the copies are treated as different players. When all
                        // contract clubs are empty, the full hit list goes on to the byte check
                        // instead.
                        return Make(IdentityVerdict.Ambiguous, null,
                            $"编号 {personId} 有 {hits.Count} 个同名同生日内存副本，合同球队均不等于绑定层「{wantBindClub}」（内存：{mSum}）");
                    }
                }
                // Identical attribute bytes make the copies interchangeable, so the first is
                // taken. For example, two hits with equal byte arrays give Verified with pool[0]
                // and a note saying how many copies there were.
                if (BytesSame(pool))
                {
                    return Make(IdentityVerdict.Verified, pool[0], "",
                        $"#{personId} {pool[0].DisplayName}：有 {pool.Count} 个同名同生日内存副本且属性字节完全相同，取第一个");
                }
                return Make(IdentityVerdict.Ambiguous, null, $"编号 {personId} 有 {pool.Count} 个同名同生日内存副本但属性字节不同，无法消解");
            }

            string fallbackNote = null;
            // Name without a valid date: only the candidates with that name go on, and a name that
            // matches none is a Mismatch. When the scripts differ, the name is not checked and no
            // note is set here.
            if (bName.Length > 0 && !dobOk && nameCmp)
            {
                // Candidates are narrowed in place, so the single-copy and multi-copy rules below
                // only see copies whose name matched.
                cands = cands.Where(c => NameMatches(bName, c.FirstName, c.LastName, c.CommonName)).ToList();
                if (cands.Count == 0)
                {
                    return Make(IdentityVerdict.Mismatch, null, $"身份核对不一致（绑定层只有名字）：绑定层[{bSum}] vs 内存[{mSum}]");
                }
                fallbackNote = $"#{personId} 绑定层未返回有效生日（原文「{card?.RawDateOfBirth ?? ""}」），退回内存规则";
            }
            else if (dobOk && bName.Length == 0)
            {
                // With a birth date but no name, candidates are filtered by exact date string, and
                // an empty result is a Mismatch.
                cands = cands.Where(c => c.BirthDate == bDob).ToList();
                if (cands.Count == 0)
                {
                    return Make(IdentityVerdict.Mismatch, null, $"身份核对不一致（绑定层只有生日）：绑定层[{bSum}] vs 内存[{mSum}]");
                }
                fallbackNote = $"#{personId} 绑定层未返回名字，退回内存规则";
            }

            // A single remaining copy is accepted as MemoryOnly even when its club differs from
            // the expected one; the difference is kept only as a note.
            if (cands.Count == 1)
            {
                MemoryCand only = cands[0];
                string singleNote = fallbackNote;
                if (expClub.Length > 0 && !CandMatchesClub(only, expClub))
                {
                    string memClub = CleanText(only.ContractClub);
                    string clubNote = $"#{personId} {only.DisplayName}：绑定层未核对，单副本内存合同球队「{(memClub.Length > 0 ? memClub : "读不到")}」≠ 期望球队「{expClub}」（可能是租借，单副本接受）";
                    singleNote = singleNote == null ? clubNote : singleNote + "；" + clubNote;
                }
                return Make(IdentityVerdict.MemoryOnly, only, "", singleNote);
            }

            // Among several copies, exactly one with ClubLive set is chosen; two or more live
            // copies leave pick null and end as Ambiguous.
            List<MemoryCand> live = cands.Where(c => c.ClubLive).ToList();
            MemoryCand pick = live.Count == 1 ? live[0] : null;
            // The expected club is used to choose only when no copy is live, and only a unique
            // club match is picked.
            if (pick == null && live.Count == 0 && expClub.Length > 0)
            {
                List<MemoryCand> byExpected = cands.Where(c => CandMatchesClub(c, expClub)).ToList();
                if (byExpected.Count == 1)
                {
                    pick = byExpected[0];
                }
            }
            if (pick == null)
            {
                return Make(IdentityVerdict.Ambiguous, null, $"编号 {personId} 绑定层未返回，且有 {cands.Count} 个内存副本无法消解（内存：{mSum}）");
            }
            // Unlike the single-copy case, a pick from several copies whose club differs from the
            // expected one is rejected rather than accepted as a loan.
            if (expClub.Length > 0 && !CandMatchesClub(pick, expClub))
            {
                return Make(IdentityVerdict.Ambiguous, null,
                    $"编号 {personId} 绑定层未返回且有 {cands.Count} 个内存副本，候选合同球队「{CleanText(pick.ContractClub)}」≠ 期望球队「{expClub}」（多副本不按租借接受）");
            }
            return Make(IdentityVerdict.MemoryOnly, pick, "", fallbackNote);
        }

        /// <summary>
        /// Fallback used by StripRichPrefix: an optional control character, at least 8 base64
        /// characters, and then at least one '='; without the padding nothing is removed.
        /// </summary>
        static readonly Regex RichPrefixRx = new Regex(@"^[\u0001-\u0008]?[A-Za-z0-9+/]{8,}=+", RegexOptions.CultureInvariant);
        /// <summary>
        /// A tag needs a letter right after "&lt;" or "&lt;/", so text such as "a &lt; b" is kept.
        /// </summary>
        static readonly Regex HtmlTagRx = new Regex(@"</?[A-Za-z][^>]*>", RegexOptions.CultureInvariant);
        /// <summary>
        /// A trailing time of day such as "T12:30" or " 12:30:00" is allowed and ignored; only the
        /// date groups are read.
        /// </summary>
        static readonly Regex YmdRx = new Regex(@"^(?<y>\d{4})[-/.](?<m>\d{1,2})[-/.](?<d>\d{1,2})(?:[T\s]\d{1,2}:\d{2}(?::\d{2})?)?$", RegexOptions.CultureInvariant);
        static readonly Regex DmyRx = new Regex(@"^(?<d>\d{1,2})[-/.](?<m>\d{1,2})[-/.](?<y>\d{4})(?:[T\s]\d{1,2}:\d{2}(?::\d{2})?)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Chinese and Korean year, month and day markers are accepted, the day marker is optional,
        /// and a parenthesized note may follow.
        /// </summary>
        static readonly Regex CjkDateRx = new Regex(@"^(?<y>\d{4})\s*[年년]\s*(?<m>\d{1,2})\s*[月월]\s*(?<d>\d{1,2})\s*[日일号]?(?:\s*[（(].*[)）])?$", RegexOptions.CultureInvariant);
        static readonly Regex TrailingParenRx = new Regex(@"\s*[（(][^()（）]*[)）]\s*$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Only exactly three digits count, so a two-digit value in centimeters is never read as a
        /// height.
        /// </summary>
        static readonly Regex CmRx = new Regex(@"^(?<v>\d{3})\s*(?:cm|厘米|公分)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex MeterRx = new Regex(@"^(?<m>[12])[.,](?<c>\d{2})\s*(?:m|米)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Feet are limited to 4 to 7, and the inch mark and inch digits are each optional.
        /// </summary>
        static readonly Regex FeetInRx = new Regex(@"^(?<f>[4-7])\s*(?:'|′|ft|英尺)\s*(?<i>\d{1,2})?\s*(?:""|″|in|英寸)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly char[] NatSeps = { ',', '，', '、', '/' };
        /// <summary>
        /// Hyphens, en and em dashes and several middle-dot forms split name words, so "Jean-Paul"
        /// and "Jean Paul" give the same words.
        /// </summary>
        static readonly char[] WordSeps = { ' ', '\t', '\r', '\n', '-', '–', '—', '·', '・', '‧' };
        /// <summary>
        /// Day-first and month-first English forms with short or full month names are tried in this
        /// order by TryParseExact.
        /// </summary>
        static readonly string[] EnDateFormats = { "d MMM yyyy", "dd MMM yyyy", "d MMMM yyyy", "dd MMMM yyyy", "MMM d, yyyy", "MMMM d, yyyy" };
        /// <summary>
        /// The digits after "Data1 =" must be unsigned; a sign or hex form does not match.
        /// </summary>
        static readonly Regex GameDateRx = new Regex(@"GameDate\s*\{\s*Data1\s*=\s*(?<v>\d+)", RegexOptions.CultureInvariant);

        internal sealed class BindingCard
        {
            public string RawName;
            public string RawDateOfBirth;
            public string RawClub;
            public string RawClubName;
            public string RawContractClubName;
            public string RawLoanClubName;
            public string RawIsLoanIn;
            public string RawNationalityText;
            public string RawNationalitiesText;
            public string RawHeight;
            public string RawIndex;
            public Dictionary<string, string> DobRecord;

            // 任一字段有返回即算答了。
            public bool AnyAnswered =>
                RawName != null || RawDateOfBirth != null || RawClub != null || RawClubName != null
                || RawContractClubName != null || RawLoanClubName != null || RawIsLoanIn != null
                || RawNationalityText != null || RawNationalitiesText != null || RawHeight != null || RawIndex != null
                || (DobRecord != null && DobRecord.Count > 0);
        }


        internal sealed class MemoryCand
        {
            public long Obj;
            public long Person;
            /// <summary>
            /// EntryOk defaults to true, so a candidate counts as structurally valid unless the
            /// reader clears it; Verify drops it otherwise.
            /// </summary>
            public bool EntryOk = true;
            public string FirstName = "";
            public string LastName = "";
            public string CommonName = "";
            public string ContractClub = "";
            public List<string> ExtraContractClubs = new List<string>();
            /// <summary>
            /// ClubLive defaults to true; among several copies it is the first tie-breaker Verify
            /// uses.
            /// </summary>
            public bool ClubLive = true;
            /// <summary>
            /// BirthDate must already be in "yyyy-MM-dd" form to match; null shows as "空" in the
            /// summary and never equals a parsed date.
            /// </summary>
            public string BirthDate;
            /// <summary>
            /// AttrBytes is compared byte by byte to decide whether copies are interchangeable;
            /// null or empty blocks that choice.
            /// </summary>
            public byte[] AttrBytes;

            // What the operator uses when looking at the player.
            public string DisplayName
            {
                get
                {
                    // The cleaned common name is preferred, and the cleaned first-plus-last name
                    // is used only when the common name is empty after cleaning.
                    string display = Identity.CleanText(CommonName);
                    return display.Length > 0
                        ? display
                        : Identity.CleanText(FirstName + " " + LastName);
                }
            }
        }

        // 单个编号的核对结果。
        internal sealed class Result
        {
            public int PersonId;
            public IdentityVerdict Verdict;
            public MemoryCand Picked;
            public string Note;
            public bool NameNotCompared;   // 绑定层名字与内存名字文字体系不同，没有比较名字
            /// <summary>
            /// The key is derived from Verdict each time it is read, so it always agrees with the
            /// verdict even if the field is changed later.
            /// </summary>
            public string VerdictKey => Identity.VerdictKey(Verdict);
            // 主线只用 verified / memory_only 出数据。
            public bool Usable => Verdict == IdentityVerdict.Verified || Verdict == IdentityVerdict.MemoryOnly;
            public string Reason = "";
            public string BindingSummary = "";
            public string MemorySummary = "";
        }

        // 全局统计。
        internal sealed class Summary
        {
            public bool Enabled = true;        // 总开关
            public int Verified;
            public int MemoryOnly;
            public int Mismatch;
            public int Ambiguous;
            public int NotFound;
            /// <summary>
            /// Each call adds one to the counter for that verdict; a value with no case here
            /// changes no count.
            /// </summary>
            public void Add(IdentityVerdict v)
            {
                switch (v)
                {
                    case IdentityVerdict.Verified: Verified++; break;
                    case IdentityVerdict.MemoryOnly: MemoryOnly++; break;
                    case IdentityVerdict.Mismatch: Mismatch++; break;
                    case IdentityVerdict.Ambiguous: Ambiguous++; break;
                    case IdentityVerdict.NotFound: NotFound++; break;
                }
            }
        }
    }
}
