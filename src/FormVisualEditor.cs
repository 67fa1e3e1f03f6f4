/*
 * Hosts an HTML page editor inside WebView2 where PDF pages are arranged and given text and shape
 * annotations, and returns the edited page list to the caller through FinalPages when the page
 * sends a save message. The constructor creates a per-instance temp folder that is mapped to the
 * virtual host editor.local, so the copied editor page and the page thumbnails rendered into that
 * folder both load over https. Initial pages load only after navigation has completed and the form
 * has been shown, whichever happens last. The form calls window.loadPages, setKeyBindings and
 * setInitialProps on the page, and the page answers with JSON web messages that carry a type
 * field. Key bindings and default properties persist in an INI file beside the executable, and
 * closing deletes the temp folder in the background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace prisara
{
    /// <summary>
    /// Callers read FinalPages once DialogResult is OK, and only the page's save message sets that
    /// result.
    /// </summary>
    public class FormVisualEditor : Form
    {
        /// <summary>
        /// Pages from these files load in this order and are concatenated into one list for the
        /// page.
        /// </summary>
        private List<string> _pdfPaths;
        private string _tempDir;
        private System.ComponentModel.IContainer components;
        private WebView2 webView21;
        private List<int> _finalOrder; // 旧: ページの並び替え用
        /// <summary>
        /// Mirrors the page's dirty_state message and is read only when closing, to decide whether
        /// to ask before discarding edits.
        /// </summary>
        private bool _isDirty = false;
        /// <summary>
        /// Once the user agrees to discard, later closing attempts skip the question.
        /// </summary>
        private bool _isClosingConfirmed = false;
        public List<int> FinalOrder { get { return _finalOrder; } }
        /// <summary>
        /// Filled by the save message, so it stays null if the editor closes any other way.
        /// </summary>
        public List<PageEditInfo> FinalPages { get; private set; }

        /// <summary>
        /// Property names follow the JSON keys the page sends in the save message, which ToObject
        /// maps onto these classes.
        /// </summary>
        public class TextAnnotation
        {
            public string text { get; set; }
            public double x { get; set; }
            public double y { get; set; }
            public string color { get; set; }
            public double fontSize { get; set; }
            public string fontName { get; set; }
        }

        public class ShapeAnnotation
        {
            public string type { get; set; } // "line", "rect", "ellipse", "arrow"
            public double x { get; set; }
            public double y { get; set; }
            public double width { get; set; }
            public double height { get; set; }
            public string borderColor { get; set; }
            public double borderWidth { get; set; }
            public double borderRadius { get; set; }
            public string fillColor { get; set; }
            public int arrowDir { get; set; }
        }

        /// <summary>
        /// One entry per page in the final order; index carries back the 1-based page number the
        /// loaders sent for that page within sourcePath.
        /// </summary>
        public class PageEditInfo
        {
            public int index { get; set; }
            public int rotate { get; set; }
            public string sourcePath { get; set; }
            public List<TextAnnotation> texts { get; set; }
            public List<ShapeAnnotation> shapes { get; set; }
        }

        public FormVisualEditor(List<string> pdfPaths)
        {
            InitializeComponent();
            _pdfPaths = pdfPaths;

            // For example, three files give the title "a.pdf 他2件", because the count shown is
            // Count - 1; an empty list gives the generic title.
            if (_pdfPaths.Count == 1)
            {
                this.Text = Path.GetFileName(_pdfPaths[0]);
            }
            else if (_pdfPaths.Count > 1)
            {
                this.Text = string.Format("{0} 他{1}件", Path.GetFileName(_pdfPaths[0]), _pdfPaths.Count - 1);
            }
            else
            {
                this.Text = "ビジュアルエディタ";
            }

            // The "N" format gives 32 hex digits without hyphens, so each editor has its own
            // folder and concurrent editors never mix thumbnails.
            _tempDir = Path.Combine(Path.GetTempPath(), "prisara_editor_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_tempDir);


            // The overlay starts hidden and is shown only when the page reports a drag_enter
            // message.
            InitializeDropOverlay();
            InitializeWebView();
        }

        private Panel _dropOverlay;
        private void InitializeDropOverlay()
        {
            _dropOverlay = new Panel();
            _dropOverlay.Dock = DockStyle.Fill;
            // An alpha of 200 keeps the overlay slightly see-through over the editor.
            _dropOverlay.BackColor = Color.FromArgb(200, 240, 248, 255);
            _dropOverlay.AllowDrop = true;
            _dropOverlay.Visible = false;

            Label lbl = new Label();
            lbl.Text = "ここにPDFをドロップして追加";
            lbl.Font = new Font("Meiryo", 24, FontStyle.Bold);
            lbl.ForeColor = Color.SteelBlue;
            lbl.AutoSize = false;
            lbl.Dock = DockStyle.Fill;
            lbl.TextAlign = ContentAlignment.MiddleCenter;
            lbl.AllowDrop = true;
            
            _dropOverlay.Controls.Add(lbl);
            
            // Bind events
            _dropOverlay.DragEnter += DropOverlay_DragEnter;
            _dropOverlay.DragLeave += DropOverlay_DragLeave;
            _dropOverlay.DragDrop += DropOverlay_DragDrop;
            // The label fills the overlay and takes the drag events itself, so it needs the same
            // three handlers as the panel.
            lbl.DragEnter += DropOverlay_DragEnter;
            lbl.DragLeave += DropOverlay_DragLeave;
            lbl.DragDrop += DropOverlay_DragDrop;

            this.Controls.Add(_dropOverlay);
        }

        private void DropOverlay_DragEnter(object sender, DragEventArgs e)
        {
            // Until the initial load finishes, Effect stays None and the drop is refused.
            if (!_isReady) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        private void DropOverlay_DragLeave(object sender, EventArgs e)
        {
            _dropOverlay.Visible = false;
        }

        private async void DropOverlay_DragDrop(object sender, DragEventArgs e)
        {
            // The overlay is hidden first so it never stays up, even when the drop is rejected.
            _dropOverlay.Visible = false;
            if (!_isReady) return;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (string file in files)
                {
                    // The extension check ignores case, and other files are skipped without
                    // notice; each PDF is awaited before the next starts.
                    if (Path.GetExtension(file).ToLower() == ".pdf")
                    {
                        await AddPdfPagesAsync(file, true);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one PDF to an already loaded editor: opening the file yields the password,
        /// rendering thumbnails uses it, and the resulting page records go to window.loadPages with
        /// the prepend flag.
        /// </summary>
        private async Task AddPdfPagesAsync(string path, bool prepend = true)
        {
            try
            {
                string usedPassword = null;
                try
                {
                    // The document is disposed at once; the open is used to get usedPassword and
                    // to fail early, and OperationCanceledException abandons the file without a
                    // message.
                    using (var doc = PdfUtility.OpenPdf(path, out usedPassword, PdfDocumentOpenMode.Import, this, false, ""))
                    {
                        // Success validation for encrypted status
                    }
                }
                catch (System.OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("'{0}' の読み込みに失敗しました。\n", Path.GetFileName(path)) + ex.Message);
                    return;
                }

                List<string> tempPaths = await PdfiumUtility.GenerateThumbnailsAsync(path, _tempDir, 800, usedPassword);

                if (tempPaths != null)
                {
                    // Both index and pageNum are the 1-based position in the thumbnail list, so
                    // the third thumbnail gives 3. The URL keeps only the file name, so a
                    // thumbnail must sit directly in _tempDir to resolve.
                    var pagesData = tempPaths.Select((tPath, idx) => new {
                        index = idx + 1,
                        pageNum = idx + 1,
                        thumbnail = "https://editor.local/" + Path.GetFileName(tPath),
                        sourcePath = path
                    }).ToList();
                    string json = JsonConvert.SerializeObject(pagesData);
                    // Serialized JSON is also a valid JavaScript literal, so it is embedded
                    // straight into the script call.
                    await webView21.CoreWebView2.ExecuteScriptAsync(string.Format("window.loadPages({0}, {1});", json, prepend ? "true" : "false"));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("'{0}' の読み込みに失敗しました。\n", Path.GetFileName(path)) + ex.Message);
            }
        }

        private void FormVisualEditor_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// These three flags gate the one-time initial load.
        /// </summary>
        private bool _isWebViewNavigated = false;
        private bool _isFormShown = false;
        private bool _initialPagesLoaded = false;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _isFormShown = true;
            CheckAndLoadInitialPages();
        }

        /// <summary>
        /// OnShown and NavigationCompleted both call this, so whichever fires second starts the
        /// load; setting _initialPagesLoaded first stops a repeat.
        /// </summary>
        private void CheckAndLoadInitialPages()
        {
            if (_isWebViewNavigated && _isFormShown && !_initialPagesLoaded)
            {
                _initialPagesLoaded = true;
                // LoadInitialPagesAsync catches its own exceptions and sets _isReady in its
                // finally block.
                LoadInitialPagesAsync();
            }
        }

        /// <summary>
        /// The steps run in order: create the core, set the options, copy the editor page into the
        /// temp folder, filter navigations, map the folder, hook events, then navigate.
        /// </summary>
        private async Task InitializeWebView()
        {
            try
            {
                // Use shared environment
                var env = await WebCaptureUtility.GetEnvironmentAsync();
                await webView21.EnsureCoreWebView2Async(env);
                
                // Disable context menu
                webView21.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

                // Enable native drag-and-drop with file operation support
                webView21.AllowExternalDrop = true;

                // The editor page is looked for next to the executable first, then in the current
                // working directory.
                string htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "visual_editor.html");
                if (!File.Exists(htmlPath))
                {
                    htmlPath = Path.Combine(Directory.GetCurrentDirectory(), "visual_editor.html");
                }

                // The per-instance name is also what the NavigationStarting filter uses to tell
                // the editor page apart.
                string uniqueHtmlName = string.Format("visual_editor_{0}.html", Guid.NewGuid().ToString("N"));
                string safeEditor = Path.Combine(_tempDir, uniqueHtmlName);
                
                if (File.Exists(htmlPath))
                {
                    File.Copy(htmlPath, safeEditor, true);
                }

                // Ignore navigation from files (like thumbnails) to prevent blank screen
                webView21.CoreWebView2.NavigationStarting += (s, args) =>
                {
                    if (args.Uri.StartsWith("file://") && !args.Uri.Contains(uniqueHtmlName))
                    {
                        args.Cancel = true;
                    }
                };

                // Allow the editor to access the temp directory where thumbnails are generated
                webView21.CoreWebView2.SetVirtualHostNameToFolderMapping("editor.local", _tempDir, CoreWebView2HostResourceAccessKind.Allow);

                // The handler is attached before navigation so that messages from the page's first
                // script run are not lost.
                webView21.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                
                // This can fire more than once, but _initialPagesLoaded keeps the initial load to
                // a single run.
                webView21.NavigationCompleted += (s, args) => {
                    if (args.IsSuccess) {
                        _isWebViewNavigated = true;
                        CheckAndLoadInitialPages();
                    } else {
                        MessageBox.Show("エディタの読み込みに失敗しました。");
                    }
                };
                
                webView21.CoreWebView2.Navigate(string.Format("https://editor.local/{0}", uniqueHtmlName));
            }
            catch (Exception ex)
            {
                MessageBox.Show("エディタの初期化に失敗しました。\n" + ex.Message);
                // Without a working editor the form has no purpose, so it closes.
                this.Close();
            }
        }

        /// <summary>
        /// Stays false until the initial load ends, whether it succeeds or fails, and blocks the
        /// drop overlay and drops until then.
        /// </summary>
        private bool _isReady = false;
        /// <summary>
        /// Gathers page records for all of _pdfPaths into one list, then sends key bindings,
        /// default properties and pages in a single script.
        /// </summary>
        private async Task LoadInitialPagesAsync()
        {
            try
            {
                List<object> allPagesData = new List<object>();

                foreach (var path in _pdfPaths)
                {
                    // Missing files are skipped without a message, and any file that fails is
                    // skipped after its message.
                    if (!File.Exists(path)) continue;

                    string usedPassword;
                    try
                    {
                        using (var doc = PdfUtility.OpenPdf(path, out usedPassword, PdfDocumentOpenMode.Import, this, false, ""))
                        {
                            // Success validation for encrypted status
                        }
                    }
                    catch (System.OperationCanceledException)
                    {
                        continue;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(string.Format("'{0}' の読み込みに失敗しました。\n", Path.GetFileName(path)) + ex.Message);
                        continue;
                    }

                    // Rendering runs on the thread pool, and the await returns to the UI thread
                    // before the records are built.
                    var tempPaths = await Task.Run(async () =>
                    {
                        return await PdfiumUtility.GenerateThumbnailsAsync(path,_tempDir, 800, usedPassword);
                    });

                    if (tempPaths != null)
                    {
                        // index restarts at 1 for each file: two 3-page PDFs give 1,2,3,1,2,3, and
                        // sourcePath tells them apart.
                        var pagesData = tempPaths.Select((tPath, idx) => new {
                            index = idx + 1,
                            pageNum = idx + 1,
                            thumbnail = "https://editor.local/" + Path.GetFileName(tPath),
                            sourcePath = path
                        }).ToList();
                        allPagesData.AddRange(pagesData);
                    }
                }
                
                string json = JsonConvert.SerializeObject(allPagesData);
                
                // Keyboard and Properties Persistence
                IniFile cfg = new IniFile(Path.ChangeExtension(Application.ExecutablePath, ".ini"));
                // Keyboard Bindings
                string kbJson = JsonConvert.SerializeObject(new {
                    delete = cfg.GetValue("VisualEditor", "KeyDelete", "Delete"),
                    rotateLeft = cfg.GetValue("VisualEditor", "KeyRotateLeft", "l"),
                    rotateRight = cfg.GetValue("VisualEditor", "KeyRotateRight", "r"),
                    selectAll = cfg.GetValue("VisualEditor", "KeySelectAll", "a"),
                    undo = cfg.GetValue("VisualEditor", "KeyUndo", "z")
                });
                
                // A value that does not parse falls back to its default, so a PropSize of "abc"
                // gives 16.
                string propsJson = JsonConvert.SerializeObject(new {
                    fontName = cfg.GetValue("VisualEditor", "PropFont", "Meiryo UI"),
                    fontSize = int.TryParse(cfg.GetValue("VisualEditor", "PropSize", "16"), out int fs) ? fs : 16,
                    color = cfg.GetValue("VisualEditor", "PropColor", "#ff0000"),
                    borderColor = cfg.GetValue("VisualEditor", "PropBorderColor", "#ff0000"),
                    borderWidth = int.TryParse(cfg.GetValue("VisualEditor", "PropBorderWidth", "2"), out int bw) ? bw : 2,
                    borderRadius = int.TryParse(cfg.GetValue("VisualEditor", "PropBorderRadius", "10"), out int br) ? br : 10
                });

                // Bindings and properties are set before loadPages runs, and pages are loaded with
                // prepend false.
                await webView21.CoreWebView2.ExecuteScriptAsync("window.setKeyBindings(" + kbJson + "); window.setInitialProps(" + propsJson + "); window.loadPages(" + json + ", false);");
            }
            catch (Exception ex)
            {
                MessageBox.Show("サムネイル画像の生成に失敗しました。\n" + ex.Message);
            }
            finally
            {
                // Setting this in finally enables drops even after a failed load.
                _isReady = true;
            }
        }

        /// <summary>
        /// Dispatches on msg["type"]; because the handler is async void, every error is caught here
        /// and shown rather than thrown.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                Newtonsoft.Json.Linq.JObject msg = Newtonsoft.Json.Linq.JObject.Parse(e.WebMessageAsJson);
                string type = (string)msg["type"];

                if (type == "drag_enter")
                {
                    if (!_isReady) return;
                    // The overlay is changed on the form's thread through Invoke.
                    this.Invoke(new MethodInvoker(() =>
                    {
                        _dropOverlay.Visible = true;
                        _dropOverlay.BringToFront();
                    }));
                    return;
                }

                if (type == "save")
                {
                    // Setting OK before Close makes FormClosing skip the unsaved-changes question.
                    var pages = msg["pages"].ToObject<List<PageEditInfo>>();
                    this.FinalPages = pages;
                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
                else if (type == "escape")
                {
                    // Close without OK, so the discard question applies if the page reported
                    // changes.
                    this.Close();
                }
                else if (type == "open_file_dialog")
                {
                    using (var ofd = new OpenFileDialog())
                    {
                        ofd.Filter = "PDFファイル (*.pdf)|*.pdf";
                        ofd.Multiselect = true;
                        if (ofd.ShowDialog() == DialogResult.OK)
                        {
                            foreach (string file in ofd.FileNames)
                            {
                                // Chosen files are added one by one, each awaited in turn.
                                await AddPdfPagesAsync(file, true);
                            }
                        }
                    }
                }
                else if (type == "files_dropped")
                {
                    // Brings the form to the front after files are dropped onto the page from
                    // another window.
                    this.Activate();
                }
                else if (type == "dirty_state")
                {
                    // The cast throws if value is missing or not a boolean, and the catch below
                    // reports it.
                    _isDirty = (bool)msg["value"];
                }
                else if (type == "save_bindings")
                {
                    IniFile cfg = new IniFile(Path.ChangeExtension(Application.ExecutablePath, ".ini"));
                    var b = msg["bindings"];
                    // Written to the same VisualEditor keys that LoadInitialPagesAsync reads, so
                    // they take effect the next time the editor opens.
                    cfg["VisualEditor", "KeyDelete"] = (string)b["delete"];
                    cfg["VisualEditor", "KeyRotateLeft"] = (string)b["rotateLeft"];
                    cfg["VisualEditor", "KeyRotateRight"] = (string)b["rotateRight"];
                    cfg["VisualEditor", "KeySelectAll"] = (string)b["selectAll"];
                    cfg["VisualEditor", "KeyUndo"] = (string)b["undo"];
                }
                else if (type == "save_current_props")
                {
                    IniFile cfg = new IniFile(Path.ChangeExtension(Application.ExecutablePath, ".ini"));
                    var p = msg["props"];
                    cfg["VisualEditor", "PropFont"] = (string)p["fontName"];
                    // Numbers are stored as text and read back through int.TryParse with defaults.
                    cfg["VisualEditor", "PropSize"] = (string)p["fontSize"];
                    cfg["VisualEditor", "PropColor"] = (string)p["color"];
                    cfg["VisualEditor", "PropBorderColor"] = (string)p["borderColor"];
                    cfg["VisualEditor", "PropBorderWidth"] = (string)p["borderWidth"];
                    cfg["VisualEditor", "PropBorderRadius"] = (string)p["borderRadius"];
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("メッセージ処理中にエラーが発生しました: " + ex.Message);
            }
        }

        private void FormVisualEditor_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The question appears only when the form is unsaved, changed and not yet confirmed;
            // No cancels the close and keeps the temp folder.
            if (this.DialogResult != DialogResult.OK && _isDirty && !_isClosingConfirmed)
            {
                if (MessageBox.Show("変更が保存されていません。編集を破棄して閉じますか？", "確認", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                {
                    e.Cancel = true;
                    return;
                }
                _isClosingConfirmed = true;
            }

            // The path is copied into a local variable for the background task to use after the
            // form is gone.
            string directoryToDelete = _tempDir;

            // Asynchronous deletion to avoid UI blocking with retry logic
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Up to five attempts, each waiting first (1 s, 2 s, … 5 s, up to 15 s in
                    // total); the loop stops once the folder is gone, and if every attempt fails
                    // the folder stays.
                    for (int i = 0; i < 5; i++)
                    {
                        if (string.IsNullOrEmpty(directoryToDelete) || !Directory.Exists(directoryToDelete))
                            break;

                        try
                        {
                            System.Threading.Thread.Sleep(1000 * (i + 1)); // Wait 1s, 2s, 3s, 4s, 5s
                            Directory.Delete(directoryToDelete, true);
                            break; // Deleted successfully
                        }
                        catch
                        {
                            // Ignore and retry
                        }
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Unhooks the message handler before disposing WebView2, and catches errors so that
        /// components and the base class are still disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    if (webView21 != null)
                    {
                        if (webView21.CoreWebView2 != null)
                        {
                            webView21.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                        }

                        webView21.Dispose(); // プロセスを終了させる
                    }
                }
                catch { }

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The WebView fills a 1000x700 client area, and FormClosing is wired here, so the discard
        /// question and temp cleanup depend on this method.
        /// </summary>
        private void InitializeComponent()
        {
            this.webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).BeginInit();
            this.SuspendLayout();
            // 
            // webView21
            // 
            this.webView21.AllowExternalDrop = true;
            this.webView21.CreationProperties = null;
            this.webView21.DefaultBackgroundColor = System.Drawing.Color.White;
            this.webView21.Dock = System.Windows.Forms.DockStyle.Fill;
            this.webView21.Location = new System.Drawing.Point(0, 0);
            this.webView21.Name = "webView21";
            this.webView21.Size = new System.Drawing.Size(1000, 700);
            this.webView21.TabIndex = 0;
            this.webView21.ZoomFactor = 1D;
            // 
            // FormVisualEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1000, 700);
            this.Controls.Add(this.webView21);
            this.Name = "FormVisualEditor";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Load += new System.EventHandler(this.FormVisualEditor_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormVisualEditor_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.webView21)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
