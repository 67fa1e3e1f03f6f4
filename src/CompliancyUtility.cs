/*
 * Reads text from a PDF, pulls invoice fields out of it, and files the document. ExtractInfoAsync
 * gets raw text from PdfiumUtility and fills a DenchohoInfo. It sets a yyyyMMdd date, a
 * digits-only amount, a partner name and a T-prefixed 13-digit registration number. Each field is
 * found by keyword-anchored regexes, with looser fallbacks when those fail. RenameFile copies the
 * PDF under a name built from those fields and stores the copy's path in NewPath. UpdateCsvIndex
 * appends a Shift_JIS row that reads NewPath, so it must run after RenameFile.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace prisara
{
    public static class CompliancyUtility
    {
        /// <summary>
        /// Bare file name of the index; UpdateCsvIndex resolves it against the application's
        /// startup folder.
        /// </summary>
        private static readonly string CSV_FILE = "Index_Searchable.csv";

        public static async Task<DenchohoInfo> ExtractInfoAsync(string pdfPath, string password = null)
        {
            // OriginalPath is set first, so every early return and the catch still hand back an
            // object that RenameFile can copy from.
            var info = new DenchohoInfo { OriginalPath = pdfPath };
            
            try
            {
                // Use local PdfiumUtility for raw text extraction and parse with local Regex
                string rawText = await PdfiumUtility.RenderPageForOcrAndExtractAsync(pdfPath, password);
                // When no text comes back, or the returned text is one of the recognised error
                // messages, the info is returned with only OriginalPath set.
                if (string.IsNullOrEmpty(rawText)) return info;

                // Check if Pdfium returned an error message instead of text
                if (rawText.StartsWith("Error:") || rawText.Contains("OCR Engine unavailable") || rawText.Contains("Failed to load document"))
                {
                    return info;
                }

                string date = ExtractDate(rawText);
                if (string.IsNullOrEmpty(date))
                {
                    // When no date is found, a provisional value is built from the prefix 仮_ and
                    // today's date, so that RenameFile and UpdateCsvIndex always get a non-null
                    // string of length 11.
                    date = "仮_" + DateTime.Now.ToString("yyyyMMdd");
                }
                info.Date = date;

                info.Amount = ExtractAmount(rawText);
                info.Partner = ExtractPartner(rawText);

                // Robust Invoice number extraction with partial dash tolerance after T and strict lookbehind/lookahead
                var regMatch = Regex.Match(rawText.Replace(" ", "").Replace("　", "").Replace("-", "").Replace("ー", ""), @"(?<![A-Z0-9])T(\d{13})(?!\d)"); 
                if (regMatch.Success) info.RegistrationNumber = "T" + regMatch.Groups[1].Value;
                else 
                {
                    // Tolerate similar characters (T1I) and dashes for 登録番号
                    var regMatchJapanese = Regex.Match(rawText, @"登録[番号鋼]{1,2}[\s:：]*[T1I\s-]{0,3}(\d{13})(?!\d)", RegexOptions.IgnoreCase);
                    if (regMatchJapanese.Success) info.RegistrationNumber = "T" + regMatchJapanese.Groups[1].Value;
                }
            }
            catch
            {
                // If extraction fails, return what was found so far
            }
            return info;
        }

        private static string ExtractDate(string text)
        {
            // Keywords are tried in array order, and the first one that yields a valid date wins,
            // so issue dates take priority over quotation, due and delivery dates.
            var contextKeywords = new[] {
                "発行日", "請求日", "伝票日付", "作成日", "年月日", "Date", "Date of Issue", "Billing Date",
                "見積日", "御見積日", "有効期限", "Quotation Date", "Expiry Date",
                "お支払期限", "振込期限", "支払期日", "決済日", "Due Date", "Payment Deadline",
                "取引日", "納品日", "完工日", "サービス提供日", "Delivery Date"
            };
            foreach (var kw in contextKeywords)
            {
                // Group 1 is either a four-digit year or an era marker. The following groups are
                // month and day for a Western year, or year, month and day for an era.
                var match = Regex.Match(text, kw + @"[\s:：]*([0-9０-９]{4}|[令和平成RHS]{1,2})[\s年./-]*(\d{1,2})[\s年月./-]*(\d{1,2})[\s月./-]*(\d{1,2})?日?", RegexOptions.IgnoreCase);
                if (match.Success) {
                    string formatted = FormatDateMatch(match);
                    // An empty result means the match failed validation, so the loop moves on to
                    // the next keyword instead of stopping.
                    if (!string.IsNullOrEmpty(formatted)) return formatted;
                }
            }

            // Unlabelled fallbacks: a Western year starting with 20, or an era marker followed by
            // three numbers. The first of them to format successfully is returned.
            var patterns = new[] {
                @"(20\d{2})[\s年/.-]*(\d{1,2})[\s月/.-]*(\d{1,2})日?",
                @"(令和|R|H|S)\s*(\d{1,2})[\s年./-]*(\d{1,2})[\s月./-]*(\d{1,2})日?"
            };

            foreach(var pattern in patterns)
            {
                var match = Regex.Match(text, pattern);
                if (match.Success) {
                    string formatted = FormatDateMatch(match);
                    if (!string.IsNullOrEmpty(formatted)) return formatted;
                }
            }
            return ""; // Return empty if nothing found
        }

        private static string FormatDateMatch(Match match)
        {
            try {
                // The branch is chosen by the shape of group 1: four digits means a Western year,
                // and anything else is treated as an era marker.
                if (Regex.IsMatch(match.Groups[1].Value, @"^\d{4}$")) // Western
                {
                    int month = int.Parse(match.Groups[2].Value);
                    int day = int.Parse(match.Groups[3].Value);
                    // Month must be 1 to 12 and day 1 to 31. Out-of-range values return an empty
                    // string, which sends the caller on to its next pattern.
                    if (month < 1 || month > 12 || day < 1 || day > 31) return "";
                    return $"{match.Groups[1].Value}{month:D2}{day:D2}";
                }
                else // Japanese Era
                {
                    string era = match.Groups[1].Value;
                    int year = int.Parse(match.Groups[2].Value);
                    // The era year is converted by offset. For example, 令和 6 becomes 6 + 2018 =
                    // 2024, and H 30 becomes 30 + 1988 = 2018.
                    if (era == "令和" || era == "R") year += 2018;
                    else if (era == "平成" || era == "H") year += 1988;
                    else if (era == "昭和" || era == "S") year += 1925;
                    
                    int month = int.Parse(match.Groups[3].Value);
                    // When the optional fourth group did not match, int.Parse throws, and the
                    // catch turns that into an empty string.
                    int day = int.Parse(match.Groups[4].Value);
                    if (month < 1 || month > 12 || day < 1 || day > 31) return "";
                    return $"{year}{month:D2}{day:D2}";
                }
            } catch { return ""; }
        }

        private static string ExtractAmount(string text)
        {
            // Normalize full-width numbers and symbols for easier parsing
            text = Regex.Replace(text, @"[０-９]", m => ((char)(m.Value[0] - '０' + '0')).ToString());
            text = text.Replace("，", ",");
            
            var primaryKeywords = new[] {
                "合計金額", "ご請求金額", "御請求額", "ご請求額", "請求額", "お支払合計", "決済金額", "合計", 
                "Total Amount", "Grand Total", "税込"
            };
            var secondaryKeywords = new[] {
                "金額", "請求金額", "見積金額", "御見積額", "見積額", "振込金額", "総計",
                "Net Amount", "Amount", "￥", @"\\"
            };

            // Separators and spaces within one line are allowed; a line break or a decimal point
            // ends the number, so separate numbers and decimals are not joined.
            string numPattern = @"([0-9][0-9, 　\t′'""・]*[0-9])";

            // First pass: Explicit Total keywords
            foreach(var kw in primaryKeywords)
            {
                // Allows up to 20 other characters on the same line between the keyword and the
                // number. For example, "合計金額 ￥12,345" captures "12,345", which becomes 12345.
                var match = Regex.Match(text, kw + @"[^\r\n]{0,20}?[￥\\\]?[\s:]*" + numPattern, RegexOptions.IgnoreCase);
                if (match.Success) 
                {
                    string amt = Regex.Replace(match.Groups[1].Value, @"[^0-9]", "");
                    // Amounts below 100, and digit strings too long for a long, are rejected, and
                    // the search continues with the next keyword.
                    if (long.TryParse(amt, out long val) && val >= 100) return amt;
                }
            }
            
            // Special case: Look for "(税込)" before or after numbers which is common for Total
            var taxInMatch = Regex.Match(text, numPattern + @"\s?円?\s?\(税込\)", RegexOptions.IgnoreCase);
            // Runs only when no primary keyword produced an amount; it takes the first number that
            // is directly tagged 税込.
            if (taxInMatch.Success) {
                string amt = Regex.Replace(taxInMatch.Groups[1].Value, @"[^0-9]", "");
                if (long.TryParse(amt, out long val) && val >= 100) return amt;
            }

            // Second pass: Secondary keywords, but EXCLUDE "消費税" 
            foreach(var kw in secondaryKeywords)
            {
                // Avoid catching 消費税 for secondary keywords
                int kwIndex = text.IndexOf(kw, StringComparison.OrdinalIgnoreCase);
                // Only the first occurrence of the keyword is checked, and only when at least 10
                // characters precede it. When 消費税 appears in those 10 characters, the keyword is
                // skipped entirely.
                if (kwIndex > 10)
                {
                    string before = text.Substring(kwIndex - 10, 10);
                    if (before.Contains("消費税")) continue; // Skip, e.g., "消費税 金額"
                }

                var match = Regex.Match(text, kw + @"[^\r\n]{0,20}?[￥\\\]?[\s:]*" + numPattern, RegexOptions.IgnoreCase);
                if (match.Success) 
                {
                    string amt = Regex.Replace(match.Groups[1].Value, @"[^0-9]", "");
                    if (long.TryParse(amt, out long val) && val >= 100) return amt;
                }
            }
            
            // Fallback: looking for a number followed by 円 (Yen)
            var yenMatch = Regex.Match(text, numPattern + @"\s?(円|JPY)", RegexOptions.IgnoreCase);
            // Last resort: the first number followed by 円 or JPY, subject to the same minimum of
            // 100. If this also fails, an empty string is returned.
            if (yenMatch.Success) {
                string amt = Regex.Replace(yenMatch.Groups[1].Value, @"[^0-9]", "");
                if (long.TryParse(amt, out long val) && val >= 100) return amt;
            }
            
            return "";
        }

        private static string ExtractPartner(string text)
        {
            // Empty lines are dropped, so the index offsets used below count only non-empty lines.
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            
            // Expanded keywords for humans
            var humanKeywords = new[] { "請求先", "宛先", "送付先", "お客様名", "氏名", "Name", "Bill To", "Customer", "Recipient" };
            
            // 1. Proximity search: Look for keywords and check the following 1-2 lines
            for(int i=0; i<lines.Length; i++)
            {
                foreach(var kw in humanKeywords)
                {
                    if (lines[i].Contains(kw))
                    {
                        // Checks the keyword line itself and up to two following lines. A
                        // candidate is accepted only if it carries 御中 or 様, so a bare name after a
                        // label is ignored.
                        for (int offset = 0; offset <= 2 && i + offset < lines.Length; offset++) {
                            string candidate = lines[i+offset].Replace(kw, "").Trim(' ', '　', ':', '：');
                            if (!string.IsNullOrEmpty(candidate)) {
                                // Names with 様 or 御中 (Human)
                                if (candidate.Contains("御中") || candidate.Contains("様"))
                                {
                                    // Because the outer loop runs over lines, the earliest
                                    // matching line in the document wins, whichever keyword
                                    // matched.
                                    return CleanPartnerName(candidate.Replace("御中", "").Replace("様", ""));
                                }
                            }
                        }
                    }
                }
            }
            
            // 2. Look for any line with 様 (may be "〇〇 様 宛")
            foreach (var line in lines)
            {
                if (line.Contains("様") || line.Contains("御中"))
                {
                    // Splits on both honorifics, so parts[0] is the text before the first one and
                    // parts[1] is the text up to the next one.
                    string[] parts = line.Split(new[] { "御中", "様" }, StringSplitOptions.None);
                    string clean = parts[0].Trim();
                    // Sometimes a company name follows the honorific
                    if (parts.Length > 1 && (parts[1].Contains("株式会社") || parts[1].Contains("有限会社"))) 
                    {
                         // This is likely "Attention: 〇〇 Inc"
                         clean = parts[1].Trim();
                    }
                    
                    // A line made of only an honorific trims to empty and is skipped, so the
                    // search moves to the next line.
                    clean = clean.Trim(' ', '　', ':', '：');
                    if (!string.IsNullOrEmpty(clean)) return CleanPartnerName(clean);
                }
            }
            
            // 3. Fallback to Corporate Suffixes if no human name found
            string[] corporateSuffixes = new[] { "株式会社", "有限会社", "合同会社", "合資会社", "銀行" };
            foreach(var line in lines)
            {
                foreach(var suffix in corporateSuffixes)
                {
                    if (line.Contains(suffix))
                    {
                        // The whole trimmed line is used, and CleanPartnerName then cuts away any
                        // address or contact text that follows.
                        return CleanPartnerName(line.Trim());
                    }
                }
            }
            
            return "";
        }

        private static string CleanPartnerName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";

            // Remove junk like postal codes, addresses, etc. if they accidentally cling to the name
            name = Regex.Replace(name, @"〒?\s?\d{3}-\d{4}", "");
            var junkKeywords = new[] { "住所", "所在地", "TEL", "FAX", "電話", "〒" };
            foreach(var key in junkKeywords) {
                int idx = name.IndexOf(key);
                // Each junk keyword truncates the name at its first occurrence, so everything from
                // a TEL or 住所 marker onward is dropped.
                if (idx >= 0) name = name.Substring(0, idx);
            }

            // Remove address fragments (start with typical Japanese prefectures or markers)
            var stopWordsCities = new[] { "北海道", "青森県", "岩手県", "宮城県", "秋田県", "山形県", "福島県", "茨城県", "栃木県", "群馬県", "埼玉県", "千葉県", "東京都", "神奈川県", "新潟県", "富山県", "石川県", "福井県", "山梨県", "長野県", "岐阜県", "静岡県", "愛知県", "三重県", "滋賀県", "京都府", "大阪府", "兵庫県", "奈良県", "和歌山県", "鳥取県", "島根県", "岡山県", "広島県", "山口県", "徳島県", "香川県", "愛媛県", "高知県", "福岡県", "佐賀県", "長崎県", "熊本県", "大分県", "宮崎県", "鹿児島県", "沖縄県" };
            foreach(var city in stopWordsCities)
            {
                int idx = name.IndexOf(city);
                // The name is cut at the first prefecture found, so "〇〇 東京都…" becomes "〇〇".
                if (idx >= 0) name = name.Substring(0, idx);
            }

            // 御 and 中 are not trimmed, since they begin or end real names (中村, 田中); 御中 is
            // removed by the callers.
            return name.Trim(new char[] { ' ', '\u3000', ':', '：', '様', '　', '(', '（', '）', ')', '・', '．' });
        }

        public static void UpdateCsvIndex(DenchohoInfo info)
        {
            string csvPath = Path.Combine(Application.StartupPath, CSV_FILE);
            // Existence is checked before the writer opens the file, because opening in append
            // mode creates it. The header is therefore written only for a new file.
            bool isNew = !File.Exists(csvPath);
            
            try {
                using (StreamWriter sw = new StreamWriter(csvPath, true, System.Text.Encoding.GetEncoding("shift_jis")))
                {
                    if (isNew) sw.WriteLine("取引年月日,取引先,金額,登録番号,ファイル名,フルパス");
                    
                    // Format date for better Excel handling (YYYY-MM-DD)
                    string displayDate = info.Date;
                    // A yyyyMMdd value becomes yyyy-MM-dd, and a provisional 仮_yyyyMMdd keeps its
                    // prefix with dashes inserted. Any other shape is written unchanged.
                    if (displayDate.Length == 8 && Regex.IsMatch(displayDate, @"^\d{8}$")) {
                        displayDate = $"{displayDate.Substring(0, 4)}-{displayDate.Substring(4, 2)}-{displayDate.Substring(6, 2)}";
                    } else if (displayDate.StartsWith("仮_") && displayDate.Length == 10 && Regex.IsMatch(displayDate.Substring(2), @"^\d{8}$")) {
                        displayDate = $"仮_{displayDate.Substring(2, 4)}-{displayDate.Substring(6, 2)}-{displayDate.Substring(8, 2)}";
                    }

                    // Amount is written unquoted because it holds only digits. The file-name and
                    // full-path columns come from NewPath, which RenameFile sets.
                    var line = $"{displayDate},{Quote(info.Partner)},{info.Amount},{Quote(info.RegistrationNumber)},{Quote(Path.GetFileName(info.NewPath))},{Quote(info.NewPath)}";
                    sw.WriteLine(line);
                }
            } catch(Exception ex) {
                // Failures are reported in a message box and not rethrown, so the caller cannot
                // tell whether the row was written.
                MessageBox.Show("CSVインデックスの更新に失敗しました: " + ex.Message);
            }
        }

        /// <summary>
        /// Wraps the field in quotes only when it contains a comma, a quote or a newline, and
        /// doubles inner quotes, so a"b becomes "a""b". Null or empty input becomes an empty field.
        /// </summary>
        private static string Quote(string text) => string.IsNullOrEmpty(text) ? "" : (text.Contains(",") || text.Contains("\"") || text.Contains("\n") ? "\"" + text.Replace("\"", "\"\"") + "\"" : text);

        public static string RenameFile(DenchohoInfo info, string destDir = "")
        {
            // When no destination is given, the copy goes next to the original. The directory is
            // created if needed.
            string dir = string.IsNullOrEmpty(destDir) ? Path.GetDirectoryName(info.OriginalPath) : destDir;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Make sure date has slashes or dashes for better readability in explorer, while keeping it valid file name.
            string dateStr = info.Date;
            // If it's pure numeric YYYYMMDD, make it YYYY-MM-DD inside file name
            if (dateStr.Length >= 8) {
                // Only the last eight characters are reformatted, so a 仮_ prefix survives and, for
                // example, 仮_yyyyMMdd becomes 仮_yyyy-MM-dd. Date must not be null here.
                string yyyyMMdd = dateStr.EndsWith("00000000") ? dateStr : dateStr.Substring(dateStr.Length - 8);
                if (Regex.IsMatch(yyyyMMdd, @"^\d{8}$"))
                {
                    string formattedTail = $"{yyyyMMdd.Substring(0, 4)}-{yyyyMMdd.Substring(4, 2)}-{yyyyMMdd.Substring(6, 2)}";
                    dateStr = dateStr.Substring(0, dateStr.Length - 8) + formattedTail;
                }
            }

            string amountStr = info.Amount;
            if (long.TryParse(amountStr, out long amtNum)) {
                // A parseable amount such as 12345 becomes ￥12,345 in the file name. Anything else
                // is used as is.
                amountStr = "￥" + amtNum.ToString("#,0");
            }

            string newFileName = $"{dateStr}_{info.Partner}_{amountStr}.pdf";
            
            // Characters that are invalid in file names, which can come from partner text, are
            // replaced with underscores.
            foreach (char c in Path.GetInvalidFileNameChars()) newFileName = newFileName.Replace(c, '_');
            
            string destPath = Path.Combine(dir, newFileName);
            int i = 1;
            while (File.Exists(destPath)) destPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(newFileName) + "(" + (i++) + ").pdf");
            
            // The original is copied, not moved, so it stays in place. NewPath is updated only
            // after the copy succeeds.
            File.Copy(info.OriginalPath, destPath, true);
            info.NewPath = destPath;
            return destPath;
        }
    }
}
