using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Text;
using System.Text.RegularExpressions;

namespace prisara
{
    /// <summary>
    /// Tesseract-OCR CLI runner（Win32 ネイティブバイナリを subprocess で起動）。
    /// Bitmap を直接保存して tesseract.exe を CLI 起動する軽量ラッパー。
    /// </summary>
    public static class TesseractRunner
    {
        public static string TesseractDirectory =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "Tesseract");

        public static string TesseractExePath =>
            Path.Combine(TesseractDirectory, "tesseract.exe");

        public static string TessDataDirectory =>
            Path.Combine(TesseractDirectory, "tessdata");

        /// <summary>
        /// tesseract.exe またはラッパー tesseract.cmd が存在するか。
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                try
                {
                    return File.Exists(TesseractExePath) ||
                           File.Exists(Path.Combine(TesseractDirectory, "tesseract.cmd"));
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// 縦書き日本語 traineddata (jpn_vert.traineddata) がインストールされているか。
        /// </summary>
        public static bool HasJpnVert =>
            File.Exists(Path.Combine(TessDataDirectory, "jpn_vert.traineddata"));

        /// <summary>
        /// 指定 Bitmap に対し tesseract.exe を CLI 起動してテキスト認識を行う。
        /// 中間 PNG はアプリの一時フォルダに書き出し、結果を .txt ファイルから読み戻す。
        /// </summary>
        /// <param name="bitmap">認識対象の画像。</param>
        /// <param name="language">言語コード（例: "jpn+eng"、省略時は jpn_vert の有無で自動決定）。</param>
        /// <param name="timeoutMs">プロセスの最大実行時間（ms）。超過時はプロセスを Kill して null。</param>
        public static async Task<string> RecognizeAsync(Bitmap bitmap, string language = null, int timeoutMs = 30000)
        {
            // Returns null, not an empty string, when the engine is missing or no image is given,
            // so callers can tell "no result" apart from "recognized nothing".
            if (!IsInstalled || bitmap == null) return null;

            string tempDir = Path.Combine(Path.GetTempPath(), "prisara_Tesseract");
            // A fresh GUID per call keeps concurrent recognitions in the shared temp folder from
            // overwriting each other's input and output files.
            string guid = Guid.NewGuid().ToString("N");
            string inputPath = Path.Combine(tempDir, $"ocr_in_{guid}.png");
            // Tesseract appends ".txt" to the output base itself, so the base is passed without an
            // extension and the text path is derived from it.
            string outputBase = Path.Combine(tempDir, $"ocr_out_{guid}");
            string outputTxtPath = outputBase + ".txt";

            try
            {
                if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                // 画像前処理（グレースケール化・コントラスト補正・エッジ強調）してからOCRにかける
                using (var pre = OcrImagePreprocessor.PreprocessForOcr(bitmap))
                {
                    (pre ?? bitmap).Save(inputPath, System.Drawing.Imaging.ImageFormat.Png);
                }

                // 言語コードはコマンドラインに直接渡すため、英数字・'_'・'+' 以外を含む場合は既定値を使う。
                if (string.IsNullOrEmpty(language) || !Regex.IsMatch(language, "^[A-Za-z0-9_+]+$"))
                {
                    // The vertical model is added only when its traineddata file exists; asking
                    // for a missing language would make the run fail.
                    language = HasJpnVert ? "jpn+eng+jpn_vert" : "jpn+eng";
                }

                // --tessdata-dir は引用符で囲む（TessDataDirectory にスペースが含まれていても安全に）。
                string tessdataFlag = Directory.Exists(TessDataDirectory)
                    ? $"--tessdata-dir \"{TessDataDirectory}\" "
                    : "";

                // --oem 1: LSTM neural net。
                // --psm 3: 完全自動ページ解析。
                string arguments = $"\"{inputPath}\" \"{outputBase}\" {tessdataFlag}-l {language} --oem 1 --psm 3";

                string cmdPath = Path.Combine(TesseractDirectory, "tesseract.cmd");

                // tesseract.exe が無いか極端に小さい（不完全な）場合は、
                // cmd.exe 経由で tesseract.cmd ラッパーを起動する。
                bool useCmdFallback = File.Exists(cmdPath) &&
                                      (!File.Exists(TesseractExePath) || new FileInfo(TesseractExePath).Length < 2048);

                var psi = new ProcessStartInfo
                {
                    FileName = useCmdFallback ? "cmd.exe" : TesseractExePath,
                    Arguments = useCmdFallback ? $"/c \"\"{cmdPath}\" {arguments}\"" : arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    WorkingDirectory = TesseractDirectory
                };

                using (var process = new Process { StartInfo = psi })
                {
                    process.Start();

                    // WaitForExit はバックグラウンドで待つ。
                    bool exited = await Task.Run(() => process.WaitForExit(timeoutMs));
                    if (!exited)
                    {
                        // The process may exit between the timeout and Kill; the HasExited check
                        // and the empty catch absorb that race. Through cmd.exe, taskkill /T also
                        // ends the tesseract it started.
                        try { if (!process.HasExited) { if (useCmdFallback) Process.Start(new ProcessStartInfo("taskkill", "/T /F /PID " + process.Id) { CreateNoWindow = true, UseShellExecute = false }).WaitForExit(); else process.Kill(); } } catch { }
                        return null;
                    }

                    // A normal exit with no output file (for example, an engine error) falls
                    // through to the final null.
                    if (File.Exists(outputTxtPath))
                    {
                        // 出力は UTF-8 として読む。
                        string raw = File.ReadAllText(outputTxtPath, Encoding.UTF8);
                        return CleanAndNormalizeOcrText(raw);
                    }
                }
            }
            catch (Exception)
            {
                // OCR 失敗はアプリケーションの処理を止めない。
            }
            finally
            {
                // 一時ファイルの掃除失敗もユーザー操作を阻害しない。
                try { if (File.Exists(inputPath)) File.Delete(inputPath); } catch { }
                try { if (File.Exists(outputTxtPath)) File.Delete(outputTxtPath); } catch { }
            }

            // Reached after any exception or when no output was produced.
            return null;
        }

        // ---------- OCR結果テキストのクリーニング（文字単位の不要な空白を結合して自然な文章にする） ----------
        public static string CleanAndNormalizeOcrText(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;

            // NFC正規化
            string normalized = text.Normalize(NormalizationForm.FormC);

            // 清音の後に続く濁点・半濁点（結合用 U+3099/U+309A、単独 U+309B/U+309C）を
            // 結合用文字に置き換えてから再度NFC正規化し、合成済み文字にまとめる。
            normalized = Regex.Replace(normalized, "([かきくけこさしすせそたちつてとはひふへほカキクケコサシスセソタチツテトハヒフヘホ])[\\u3099\\u309B]",
                m => (m.Value[0].ToString() + "\u3099").Normalize(NormalizationForm.FormC));
            normalized = Regex.Replace(normalized, "([はひふへほハヒフヘホ])[\\u309A\\u309C]",
                m => (m.Value[0].ToString() + "\u309A").Normalize(NormalizationForm.FormC));

            // OCR結果に、和文と和文の間にあるスペースを削除する
            string jpRange = @"\u3000-\u303F\u3040-\u309F\u30A0-\u30FF\u4E00-\u9FFF\uFF00-\uFFEF";
            // Three passes run in order: spaces between two Japanese characters, then after one,
            // then before one. As a result, "日本 abc" becomes "日本abc" and "abc 日本" becomes "abc日本".
            // Line breaks are not spaces here ([^\S\r\n]), so lines and paragraphs stay apart.
            normalized = Regex.Replace(normalized, $"([{jpRange}])[^\\S\\r\\n]+([{jpRange}])", "$1$2");
            normalized = Regex.Replace(normalized, $"([{jpRange}])[^\\S\\r\\n]+", "$1");
            normalized = Regex.Replace(normalized, $"[^\\S\\r\\n]+([{jpRange}])", "$1");

            // 改行コードを Windows 標準の CRLF に統一し、3行以上の連続改行を2行に圧縮
            normalized = normalized.Replace("\r\n", "\n").Replace('\r', '\n');
            // Four breaks in a row become two, which leaves at most one blank line.
            normalized = Regex.Replace(normalized, @"\n{3,}", "\n\n");
            normalized = normalized.Replace("\n", "\r\n");

            return normalized.Trim();
        }
    }
}
