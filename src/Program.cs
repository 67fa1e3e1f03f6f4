/*
 * Picks one of three modes at startup from the first argument. The first is a command line that
 * runs one PDF operation and exits with 0 or 1. The second is one of two MCP servers, and the
 * third is the WinForms main window. ParseArgs splits the rest of the arguments into value
 * options, flags and file paths for both non-window modes. RunCli then maps the command word to a
 * PdfCliHelper call and logs each path that call returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using prisara.Mcp;

namespace prisara
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのエントリポイント。/silent・/help はコマンドライン、/mcp・/mcp_sse は MCP サーバー、
        /// それ以外はメイン画面を開く。
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // The first argument is compared without regard to case. With no arguments it is "",
            // which opens the main window.
            string first = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // /help and /? without /silent also go to RunCli, which then reads the command from
            // index 0 and shows help.
            if (first == "/silent" || first == "/help" || first == "/?")
            {
                return RunCli(args);
            }
            if (first == "/mcp" || first == "/mcp_sse")
            {
                // Options are read from the second argument on. Any other arguments land in a list
                // that is then discarded.
                Dictionary<string, string> opts = ParseArgs(args, 1, new List<string>());
                string workspace;
                // workspace stays null when /workspace is not given.
                opts.TryGetValue("/workspace", out workspace);
                bool isReadOnly = opts.ContainsKey("/readonly");
                if (first == "/mcp")
                {
                    McpServer.Run(workspace, isReadOnly);
                }
                else
                {
                    string port;
                    // A given /port replaces DefaultPort and is read with int.Parse.
                    McpSseServer.Run(workspace, opts.TryGetValue("/port", out port) ? int.Parse(port) : McpSseServer.DefaultPort, isReadOnly);
                }
                // 0 is returned once the server's Run call returns.
                return 0;
            }

            // These two calls must come before any form is created, because WinForms throws if the
            // text rendering default is set after a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            // The form receives every argument, including the first.
            form.StartupArgs = args;
            Application.Run(form);
            return 0;
        }

        // 値を取るオプションと値を取らないフラグ。それ以外の引数は対象ファイル（Linux の絶対パスも / で始まるため）。
        private static readonly string[] FlagOptions = { "/noprint", "/nocopy", "/nomodify", "/aes256", "/readonly" };
        /// <summary>
        /// These are compared against lowercased arguments, so matching ignores case; FlagOptions
        /// works the same way.
        /// </summary>
        private static readonly string[] ValueOptions = {
            "/out", "/outdir", "/pages", "/angle", "/pwd", "/in_pwd", "/masterpwd", "/mode", "/dpi", "/format",
            "/title", "/author", "/subject", "/keywords", "/bookmark", "/workspace", "/port"
        };

        /// <summary>
        /// Keys are lowercased, while values and file paths are kept as given, and a repeated
        /// option keeps its last value. A value option that is the last argument has no value to
        /// take, so it is treated as a file. For example, "/out x.pdf a.pdf b.pdf" gives {/out:
        /// x.pdf} and the files a.pdf and b.pdf.
        /// </summary>
        private static Dictionary<string, string> ParseArgs(string[] args, int start, List<string> files)
        {
            Dictionary<string, string> opts = new Dictionary<string, string>();
            for (int i = start; i < args.Length; i++)
            {
                string key = args[i].ToLowerInvariant();
                // ++i consumes the value so it is not read again as a file.
                if (Array.IndexOf(ValueOptions, key) >= 0 && i + 1 < args.Length) opts[key] = args[++i];
                else if (Array.IndexOf(FlagOptions, key) >= 0) opts[key] = "";
                else files.Add(args[i]);
            }
            return opts;
        }

        /// <summary>
        /// prisara.exe /silent &lt;コマンド&gt; [オプション...] &lt;対象ファイル...&gt; を実行する。成功で 0、エラーで 1 を返す。
        /// </summary>
        private static int RunCli(string[] args)
        {
            // For "/silent /split a.pdf" the command is at index 1. For a bare "/help" it is at
            // index 0.
            int cmdIndex = args[0].ToLowerInvariant() == "/silent" ? 1 : 0;
            // "/silent" with nothing after it shows the help.
            string cmd = args.Length > cmdIndex ? args[cmdIndex].ToLowerInvariant() : "/help";
            if (cmd == "/help" || cmd == "/?")
            {
                PdfCliHelper.ShowHelp();
                return 0;
            }

            List<string> files = new List<string>();
            Dictionary<string, string> o = ParseArgs(args, cmdIndex + 1, files);
            // A missing option reads as "", and the helper methods receive that empty string.
            Func<string, string> opt = k => o.ContainsKey(k) ? o[k] : "";
            // 指定のないプロパティは null で渡し、SetProperties が元の値を残すようにする（"" は消去）。
            Func<string, string> optOrNull = k => o.ContainsKey(k) ? o[k] : null;
            try
            {
                // This check sits inside the try, so a missing file list is logged and gives exit
                // code 1.
                if (files.Count == 0) throw new ArgumentException("対象ファイルが指定されていません。");
                // /combine and /convert take all files in one call. Every other command runs once
                // per file.
                if (cmd == "/combine" || cmd == "/merge")
                {
                    PdfCliHelper.Log(PdfCliHelper.CombineFiles(files, opt("/out"), opt("/in_pwd")));
                    return 0;
                }
                if (cmd == "/convert")
                {
                    // /outdir wins over /out when both are given.
                    foreach (string path in PdfCliHelper.ConvertToPdf(files, o.ContainsKey("/outdir") ? opt("/outdir") : opt("/out"))) PdfCliHelper.Log(path);
                    return 0;
                }
                foreach (string file in files)
                {
                    List<string> outputs = new List<string>();
                    switch (cmd)
                    {
                        case "/split": outputs = PdfCliHelper.SplitPdf(file, opt("/outdir"), opt("/in_pwd")); break;
                        case "/extract_pages":
                        case "/pull": outputs.Add(PdfCliHelper.ExtractPages(file, opt("/pages"), opt("/out"), opt("/in_pwd"))); break;
                        case "/delete_pages":
                        case "/delete": outputs.Add(PdfCliHelper.DeletePages(file, opt("/pages"), opt("/out"), opt("/in_pwd"))); break;
                        // Without /angle the pages are turned 90 degrees.
                        case "/rotate": outputs.Add(PdfCliHelper.RotatePdf(file, o.ContainsKey("/angle") ? int.Parse(opt("/angle")) : 90, opt("/pages"), opt("/out"), opt("/in_pwd"))); break;
                        case "/sec":
                        case "/protect":
                            // Each permission is allowed unless its /no flag is present, so
                            // /nocopy alone switches off only copying.
                            outputs.Add(PdfCliHelper.ApplySecurity(file, opt("/pwd"), opt("/masterpwd"), !o.ContainsKey("/noprint"), !o.ContainsKey("/nocopy"), !o.ContainsKey("/nomodify"), o.ContainsKey("/aes256"), opt("/out"), opt("/in_pwd")));
                            break;
                        case "/decrypt":
                        case "/unprotect": outputs.Add(PdfCliHelper.DecryptPdf(file, opt("/pwd"), opt("/out"))); break;
                        case "/optimize":
                        case "/compress": outputs.Add(PdfCliHelper.OptimizePdf(file, opt("/mode"), opt("/out"), opt("/in_pwd"))); break;
                        case "/pdf2img":
                        case "/rasterize":
                            // The invariant culture makes "/dpi 150.5" read the same on any system
                            // locale. Without /dpi the value is 300.
                            outputs = PdfCliHelper.PdfToImages(file, opt("/outdir"), o.ContainsKey("/dpi") ? double.Parse(opt("/dpi"), System.Globalization.CultureInfo.InvariantCulture) : 300.0, o.ContainsKey("/format") ? opt("/format") : "png", opt("/in_pwd"));
                            break;
                        case "/prop":
                        case "/property": outputs.Add(PdfCliHelper.SetProperties(file, optOrNull("/title"), optOrNull("/author"), optOrNull("/subject"), optOrNull("/keywords"), opt("/out"), opt("/in_pwd"))); break;
                        case "/extract_text": outputs.Add(PdfCliHelper.ExtractText(file, opt("/out"), opt("/in_pwd"))); break;
                        case "/extract": outputs = PdfCliHelper.ExtractImages(file, opt("/outdir"), opt("/in_pwd")); break;
                        case "/export_bookmarks": outputs.Add(PdfCliHelper.ExportBookmarks(file, opt("/out"), o.ContainsKey("/format") ? opt("/format") : "xml", opt("/in_pwd"))); break;
                        case "/import_bookmarks": outputs.Add(PdfCliHelper.ImportBookmarks(file, opt("/bookmark"), opt("/out"), opt("/in_pwd"))); break;
                        // An unknown command throws on the first file, before any helper runs.
                        default: throw new ArgumentException("不明なコマンドです: " + cmd);
                    }
                    // Outputs are logged only after the helper returns.
                    foreach (string path in outputs) PdfCliHelper.Log(path);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception ends the run with 1. This includes a bad number in /angle or /dpi.
                // Files handled before the failing one keep their outputs.
                PdfCliHelper.LogError(ex.Message);
                return 1;
            }
        }
    }
}
