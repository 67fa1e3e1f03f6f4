/*
 * Exposes a fixed set of PDF operations as MCP tools, with ToolTable as the single source for both
 * the schemas sent to clients and the names accepted at call time. GetToolDefinitions turns each
 * compact argument string into a JSON schema. CallToolAsync runs CallTool on the thread pool and
 * turns any exception into an error result. CallTool picks the operation by name, maps JSON
 * arguments to PdfCliHelper parameters with defaults, and passes every path through the workspace
 * first. The workspace also supplies the read-only flag that limits which tools may run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace prisara.Mcp
{
    /// <summary>
    /// MCP ツール定義と実行。各ツールは PdfCliHelper の同名操作を呼び、パスはすべてワークスペース内に限定する。
    /// </summary>
    public class McpToolHandlers
    {
        /// <summary>
        /// Shared by every call; supplies path resolution, listings, relative display paths and the
        /// read-only flag.
        /// </summary>
        private readonly McpWorkspace _workspace;

        /// <summary>
        /// ツール名, 説明, 引数 ("名前:型" をカンマ区切り。型の省略は string、末尾 * は必須)。
        /// パスはワークスペースからの相対パス (ワークスペース内の絶対パスも可)。
        /// </summary>
        private static readonly string[][] ToolTable =
        {
            new[] { "list_files", "ワークスペース内のファイルとフォルダを一覧表示します。", "dir,pattern,recursive:boolean" },
            new[] { "merge_pdf", "複数のPDF・画像を1つのPDFに結合します。", "files*:array,output,password" },
            new[] { "split_pdf", "PDFを1ページごとの個別PDFに分割します。", "file*,output_dir,password" },
            new[] { "extract_pages", "指定ページ (例: \"1-3,5\") を抜き出して新規PDFを作成します。", "file*,pages*,output,password" },
            new[] { "delete_pages", "指定ページ (例: \"2,4\") を削除した新規PDFを作成します。", "file*,pages*,output,password" },
            new[] { "rotate_pages", "ページを回転します (angle: 90/180/270、pages 省略時は全ページ)。", "file*,angle:integer,pages,output,password" },
            new[] { "protect_pdf", "パスワードと権限制限 (印刷・コピー・編集) を付与します。", "file*,user_password,owner_password,allow_print:boolean,allow_copy:boolean,allow_modify:boolean,aes256:boolean,output,password" },
            new[] { "decrypt_pdf", "パスワード保護を解除して保存します。", "file*,password,output" },
            new[] { "optimize_pdf", "PDFを圧縮・最適化します (mode: quality/size/bw)。", "file*,mode,output,password" },
            new[] { "pdf_to_images", "PDFの各ページを画像 (png/jpg) に書き出します。", "file*,output_dir,dpi:number,format,password" },
            new[] { "images_to_pdf", "画像ファイルをPDFに変換します (output: フォルダまたは .pdf ファイル)。", "files*:array,output" },
            new[] { "set_properties", "文書プロパティ (タイトル・作成者・件名・キーワード) を設定します。", "file*,title,author,subject,keywords,output,password" },
            new[] { "extract_text", "PDFのテキストを抽出して返します (テキストファイルにも保存)。", "file*,output,password" },
            new[] { "extract_images", "PDFに埋め込まれた画像をすべて抽出して保存します。", "file*,output_dir,password" },
            new[] { "export_bookmarks", "しおりをXML/TXT形式でエクスポートします。", "file*,format,output,password" },
            new[] { "import_bookmarks", "XML/TXTのしおり定義ファイルをPDFにインポートします。", "file*,bookmark_file*,output,password" },
        };

        public McpToolHandlers(McpWorkspace workspace)
        {
            _workspace = workspace;
        }

        /// <summary>
        /// Builds one schema per table row. A spec such as "files*:array" gives property files of
        /// type array with string items and adds files to required; "recursive:boolean" gives an
        /// optional boolean; a bare "dir" defaults to string. The type text goes into the schema
        /// exactly as written.
        /// </summary>
        public List<McpToolDefinition> GetToolDefinitions()
        {
            var list = new List<McpToolDefinition>();
            foreach (string[] tool in ToolTable)
            {
                var props = new JObject();
                var required = new JArray();
                foreach (string arg in tool[2].Split(','))
                {
                    string[] nt = arg.Split(':');
                    // The * marker sits on the name part, before the colon, so it is trimmed here
                    // and tested on nt[0] below.
                    string argName = nt[0].TrimEnd('*');
                    string type = nt.Length > 1 ? nt[1] : "string";
                    var prop = new JObject { ["type"] = type };
                    if (type == "array") prop["items"] = new JObject { ["type"] = "string" };
                    props[argName] = prop;
                    if (nt[0].EndsWith("*")) required.Add(argName);
                }
                list.Add(new McpToolDefinition
                {
                    Name = tool[0],
                    Description = tool[1],
                    InputSchema = new JObject { ["type"] = "object", ["properties"] = props, ["required"] = required }
                });
            }
            return list;
        }

        /// <summary>
        /// 失敗はすべて isError の結果として返し、JSON-RPC エラーにはしない。
        /// </summary>
        public Task<McpCallToolResult> CallToolAsync(string name, JObject args)
        {
            // PDF処理は同期的で重いため、スレッドプールで実行する
            return Task.Run(() =>
            {
                try
                {
                    // A call without arguments gets an empty object, so lookups below return null
                    // and fall back to defaults or report a missing argument.
                    return CallTool(name, args ?? new JObject());
                }
                catch (Exception ex)
                {
                    // Anything thrown during the call, such as the ArgumentException from Req or a
                    // failed conversion of an argument value, ends here as an isError result
                    // carrying the exception message.
                    return McpCallToolResult.Error(ex.Message);
                }
            });
        }

        private McpCallToolResult CallTool(string name, JObject a)
        {
            // Checking the name against ToolTable first is what lets the switch's default branch
            // assume import_bookmarks.
            if (string.IsNullOrEmpty(name) || !ToolTable.Any(t => t[0] == name))
                return McpCallToolResult.Error("Unknown tool: " + name);

            // 読み取り専用では一覧とテキスト抽出 (一時ファイル経由) のみ許可する
            if (_workspace.IsReadOnly && name != "list_files" && name != "extract_text")
                return McpCallToolResult.Error($"Tool '{name}' writes files and is not allowed in read-only mode.");

            // An absent password becomes an empty string for every tool that takes one.
            string pwd = (string)a["password"] ?? "";
            switch (name)
            {
                case "list_files":
                    {
                        string dir = (string)a["dir"];
                        bool recursive = (bool?)a["recursive"] ?? false;
                        var sb = new StringBuilder();
                        // Folders come first with a trailing slash, then files with their byte
                        // size, e.g. "docs/" followed by "docs/a.pdf (1024 bytes)"; an empty
                        // listing returns "(empty)".
                        foreach (var d in _workspace.ListDirectories(dir, recursive))
                            sb.AppendLine(Rel(d.FullName) + "/");
                        foreach (var f in _workspace.ListFiles(dir, (string)a["pattern"], recursive))
                            sb.AppendLine($"{Rel(f.FullName)} ({f.Length} bytes)");
                        return McpCallToolResult.Success(sb.Length == 0 ? "(empty)" : sb.ToString());
                    }
                case "merge_pdf":
                    // merge_pdf and images_to_pdf take the files array through InList; the other
                    // tools take a single file through In.
                    return Created(PdfCliHelper.CombineFiles(InList(a), Out(a, "output"), pwd));
                case "split_pdf":
                    return Created(PdfCliHelper.SplitPdf(In(a, "file"), Out(a, "output_dir"), pwd));
                case "extract_pages":
                    return Created(PdfCliHelper.ExtractPages(In(a, "file"), Req(a, "pages"), Out(a, "output"), pwd));
                case "delete_pages":
                    return Created(PdfCliHelper.DeletePages(In(a, "file"), Req(a, "pages"), Out(a, "output"), pwd));
                case "rotate_pages":
                    // When omitted, angle defaults to 90 and pages stays null, which the tool
                    // description gives as all pages.
                    return Created(PdfCliHelper.RotatePdf(In(a, "file"), (int?)a["angle"] ?? 90, (string)a["pages"], Out(a, "output"), pwd));
                case "protect_pdf":
                    // Each permission defaults to allowed and AES-256 to off when its flag is
                    // omitted.
                    return Created(PdfCliHelper.ApplySecurity(In(a, "file"), (string)a["user_password"], (string)a["owner_password"],
                        (bool?)a["allow_print"] ?? true, (bool?)a["allow_copy"] ?? true, (bool?)a["allow_modify"] ?? true,
                        (bool?)a["aes256"] ?? false, Out(a, "output"), pwd));
                case "decrypt_pdf":
                    // Here the password opens the input and is passed before the output path,
                    // unlike the other helpers.
                    return Created(PdfCliHelper.DecryptPdf(In(a, "file"), pwd, Out(a, "output")));
                case "optimize_pdf":
                    return Created(PdfCliHelper.OptimizePdf(In(a, "file"), (string)a["mode"], Out(a, "output"), pwd));
                case "pdf_to_images":
                    return Created(PdfCliHelper.PdfToImages(In(a, "file"), Out(a, "output_dir"), (double?)a["dpi"] ?? 300.0, (string)a["format"] ?? "png", pwd));
                case "images_to_pdf":
                    return Created(PdfCliHelper.ConvertToPdf(InList(a), Out(a, "output")));
                case "set_properties":
                    return Created(PdfCliHelper.SetProperties(In(a, "file"), (string)a["title"], (string)a["author"],
                        (string)a["subject"], (string)a["keywords"], Out(a, "output"), pwd));
                case "extract_text":
                    {
                        // 読み取り専用ではワークスペース外の一時ファイルに書き、本文だけを返す
                        string temp = _workspace.IsReadOnly ? Path.GetTempFileName() : null;
                        try
                        {
                            string outFile = PdfCliHelper.ExtractText(In(a, "file"), temp ?? Out(a, "output"), pwd);
                            string text = File.ReadAllText(outFile, Encoding.UTF8);
                            // In normal mode the reply starts with the saved file's relative path
                            // and a blank line before the text; in read-only mode it is the text
                            // alone.
                            return McpCallToolResult.Success(temp == null ? $"Saved: {Rel(outFile)}\n\n{text}" : text);
                        }
                        finally
                        {
                            // Runs even when extraction or reading fails, so the temp file is not
                            // left behind.
                            if (temp != null) File.Delete(temp);
                        }
                    }
                case "extract_images":
                    return Created(PdfCliHelper.ExtractImages(In(a, "file"), Out(a, "output_dir"), pwd));
                case "export_bookmarks":
                    return Created(PdfCliHelper.ExportBookmarks(In(a, "file"), Out(a, "output"), (string)a["format"] ?? "xml", pwd));
                default: // import_bookmarks
                    // Only import_bookmarks can reach here because unknown names were rejected
                    // above; bookmark_file is resolved as an input path like file.
                    return Created(PdfCliHelper.ImportBookmarks(In(a, "file"), In(a, "bookmark_file"), Out(a, "output"), pwd));
            }
        }

        private string Rel(string fullPath) => _workspace.GetRelativePath(fullPath);

        private McpCallToolResult Created(string file) => McpCallToolResult.Success("Created: " + Rel(file));

        /// <summary>
        /// Reports the count and one relative path per line; e.g. two files give "Created 2
        /// file(s):" followed by each path on its own line.
        /// </summary>
        private McpCallToolResult Created(List<string> files) =>
            McpCallToolResult.Success($"Created {files.Count} file(s):\n" + string.Join("\n", files.Select(Rel)));

        /// <summary>
        /// Null, a missing key and an empty string all count as missing; the exception becomes an
        /// error result in CallToolAsync.
        /// </summary>
        private static string Req(JObject a, string key)
        {
            string value = (string)a[key];
            if (string.IsNullOrEmpty(value)) throw new ArgumentException("Missing required argument: " + key);
            return value;
        }

        private string In(JObject a, string key) => _workspace.ResolveAndValidatePath(Req(a, key));

        private List<string> InList(JObject a)
        {
            var files = a["files"] as JArray;
            if (files == null || files.Count == 0) throw new ArgumentException("Missing required argument: files");
            // Each element is converted to a string and resolved as an input path, keeping the
            // order given.
            return files.Select(f => _workspace.ResolveAndValidatePath((string)f)).ToList();
        }

        /// <summary>
        /// 省略時は null を返し、出力先は各ヘルパーの既定 (入力ファイルの隣) になる。
        /// </summary>
        private string Out(JObject a, string key)
        {
            string value = (string)a[key];
            // An empty string counts as omitted, just like a missing key.
            return string.IsNullOrEmpty(value) ? null : _workspace.ResolveAndValidatePath(value, true);
        }
    }
}
