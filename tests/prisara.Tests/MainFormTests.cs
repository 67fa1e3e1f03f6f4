using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using prisara;
using Xunit;

/// <summary>
/// The main window's jobs, started through its own handlers on a shown form (run under xvfb).
/// Only paths that open no modal dialog are taken.
/// </summary>
public class MainFormTests : IDisposable
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    readonly string dir = Path.Combine(Path.GetTempPath(), "prisara_main_" + Guid.NewGuid().ToString("N"));
    readonly MainForm form;

    public MainFormTests()
    {
        Directory.CreateDirectory(dir);
        MainForm created = null;
        UiThread.Run(() => { created = new MainForm(); created.Show(); });
        form = created;
    }

    public void Dispose()
    {
        UiThread.Run(form.Dispose);
        try { Directory.Delete(dir, true); } catch { }
    }

    static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
    static object Call(object o, string name, params object[] args) { return o.GetType().GetMethod(name, Any).Invoke(o, args); }
    void Click(string handler) { Call(form, handler, null, EventArgs.Empty); }
    ListView List { get { return Get<ListView>(form, "listView1"); } }
    string P(string name) { return Path.Combine(dir, name); }

    /// <summary>Page i of the file is width + 10 * i points wide, so the order can be read back.</summary>
    string MakePdf(string name, int pages, int width)
    {
        using (PdfDocument doc = new PdfDocument())
        {
            for (int i = 0; i < pages; i++) doc.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width + 10 * i);
            doc.Save(P(name));
        }
        return P(name);
    }

    static int[] Widths(string path)
    {
        using (PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import))
            return doc.Pages.Cast<PdfPage>().Select(p => (int)Math.Round(p.Width.Point)).ToArray();
    }

    void Drop(params string[] files)
    {
        Call(form, "listView1_DragDrop", List, new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    void Select(params int[] rows)
    {
        foreach (ListViewItem item in List.Items) item.Selected = rows.Contains(item.Index);
    }

    [Fact]
    public void FileList_DropAddsRows_ColumnClickSortsBothWays()
    {
        UiThread.Run(() =>
        {
            Drop(MakePdf("b.pdf", 1, 100), MakePdf("a.pdf", 1, 100));
            Assert.Equal(2, List.Items.Count);
            Assert.Equal(new[] { "b.pdf", P("b.pdf") }, new[] { List.Items[0].Text, List.Items[0].SubItems[1].Text });
            Assert.Equal(File.GetLastWriteTime(P("b.pdf")).ToString("yyyy/MM/dd HH:mm:ss"), List.Items[0].SubItems[2].Text);

            Call(form, "listView1_ColumnClick", List, new ColumnClickEventArgs(0));
            Assert.Equal("a.pdf", List.Items[0].Text);
            Assert.Equal("ファイル名▲", List.Columns[0].Text);
            Call(form, "listView1_ColumnClick", List, new ColumnClickEventArgs(0));
            Assert.Equal("b.pdf", List.Items[0].Text);
            Assert.Equal("ファイル名▼", List.Columns[0].Text);
        });
    }

    [Fact]
    public void Join_FollowsListOrderAfterMoveDown_OrSelectedRowsWithBookmarks()
    {
        UiThread.Run(() =>
        {
            Drop(MakePdf("a.pdf", 2, 100), MakePdf("b.pdf", 1, 300), MakePdf("c.pdf", 1, 500));
            Select(0);
            Get<Button>(form, "button1").PerformClick();
            Select();
            Click("JoinToolStripMenuItem_Click");
            Assert.Equal(new[] { 300, 100, 110, 500 }, Widths(P("b_結合.pdf")));

            Get<CheckBox>(form, "checkBox1").Checked = true;
            Select(1, 2);
            Click("JoinToolStripMenuItem_Click");
            Assert.Equal(new[] { 100, 110, 500 }, Widths(P("a_結合.pdf")));
            using (PdfDocument doc = PdfReader.Open(P("a_結合.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(new[] { "a", "c" }, doc.Outlines.Select(o => o.Title).ToArray());
        });
    }

    [Fact]
    public void SaveAsProcessedFile_AddsNumberInsteadOfOverwriting()
    {
        UiThread.Run(() =>
        {
            string src = MakePdf("x.pdf", 1, 100);
            form.SaveAsProcessedFile(src, new byte[] { 1 }, "m", "_s", false);
            form.SaveAsProcessedFile(src, new byte[] { 2 }, "m", "_s", false);
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(P("x_s.pdf")));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(P("x_s(1).pdf")));
            Assert.Equal("m", Get<ToolStripStatusLabel>(form, "statusLabelMessage").Text);
        });
    }

    [Fact]
    public void Rotate_LeftTurnsOnlyOddPagesOfTheRange()
    {
        UiThread.Run(() =>
        {
            string src = MakePdf("r.pdf", 4, 100);
            Call(form, "fnSetPdfRotate", src, 2, 1, 3, "奇数", new System.Collections.Generic.List<int>());
            using (PdfDocument doc = PdfReader.Open(P("r_回転.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(new[] { 270, 0, 270, 0 }, doc.Pages.Cast<PdfPage>().Select(p => p.Rotate).ToArray());
        });
    }

    [Fact]
    public void AddPage_InsertsTheSecondFileAfterTheChosenPosition()
    {
        UiThread.Run(() =>
        {
            Drop(MakePdf("a.pdf", 5, 100), MakePdf("b.pdf", 1, 300));
            Select(0, 1);
            // Position 3 is entered once, and OK is clicked outside the tick so a refusal's message
            // box and the dialog are closed by the next ticks.
            bool entered = false;
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (Form m in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (m == form) continue;
                    if (m is Form6 && !entered) { entered = true; ((Form6)m).s_num.Value = 3; m.BeginInvoke(new MethodInvoker(Get<Button>(m, "btnOK").PerformClick)); }
                    else m.Close();
                }
            };
            t.Start();
            Click("AddPageToolStripMenuItem_Click");
            t.Dispose();
            Assert.Equal(new[] { 100, 110, 120, 300, 130, 140 }, Widths(P("a_追加.pdf")));
        });
    }

    [Fact]
    public void Compress_And_ExtractImages_WorkOnTheSelectedFile()
    {
        UiThread.Run(() =>
        {
            string png = P("i.png");
            using (var bmp = new System.Drawing.Bitmap(20, 10)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            using (PdfDocument doc = new PdfDocument())
            {
                using (var gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(doc.AddPage()))
                using (var img = PdfSharp.Drawing.XImage.FromFile(png))
                    gfx.DrawImage(img, 10, 10, 100, 50);
                doc.Save(P("img.pdf"));
            }
            Drop(P("img.pdf"));
            Select(0);
            Click("CompressSizeToolStripMenuItem_Click");
            Assert.Single(Widths(P("img_軽量化.pdf")));
            Click("ExtractImagesToolStripMenuItem_Click");
            Assert.Single(Directory.GetFiles(P("img_抽出画像")));

            // A protected file: the owner password is asked once, and both jobs open the file with it.
            Drop(Protect(P("img.pdf"), "p.pdf"));
            Select(1);
            var prompts = new System.Collections.Generic.List<string>();
            using (Answer(prompts, "o"))
            {
                Click("CompressSizeToolStripMenuItem_Click");
                Click("ExtractImagesToolStripMenuItem_Click");
            }
            Assert.Single(prompts);
            Assert.Single(Widths(P("p_軽量化.pdf")));
            Assert.Single(Directory.GetFiles(P("p_抽出画像")));
        });
    }

    [Fact]
    public void Password_LowResolutionPrintingReachesQpdf_AndAUserPasswordAloneGivesNoOwnerRights()
    {
        UiThread.Run(() =>
        {
            Drop(MakePdf("s.pdf", 1, 100));
            Select(0);
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (FormPassword m in Application.OpenForms.OfType<FormPassword>().ToArray())
                {
                    Get<TextBox>(m, "txtUserPass").Text = "u";
                    Get<CheckBox>(m, "chkPrint").Checked = false;
                    Get<Button>(m, "btnOK").PerformClick();
                }
            };
            string qpdf = prisara.Tests.CliTests.PlaceQpdf(Application.StartupPath);
            t.Start();
            try { Click("PasswordToolStripMenuItem_Click"); }
            finally { t.Dispose(); File.Delete(qpdf); }
            string shown = prisara.Tests.CliTests.Encryption(P("s_セキュリティ.pdf"), "u");
            Assert.DoesNotContain("Supplied password is owner password", prisara.Tests.CliTests.Encryption(P("s_セキュリティ.pdf"), ""));
            Assert.Contains("print low resolution: allowed", shown);
            Assert.Contains("print high resolution: not allowed", shown);
        });
    }

    [Fact]
    public void Options_SurviveANewWindow_AndSendOutputToTheChosenFolder()
    {
        UiThread.Run(() =>
        {
            string ini = Path.Combine(Application.StartupPath, "prisara.ini");
            try
            {
                string outDir = Directory.CreateDirectory(P("out")).FullName;
                File.WriteAllText(ini, "[VisualEditor]\nPropSize=28\n");
                form.GetType().GetField("customOutputDir", Any).SetValue(form, outDir);
                Get<ToolStripMenuItem>(form, "outputSelectDirToolStripMenuItem").Checked = true;
                Click("autoNamingToolStripMenuItem_Click");
                Assert.Equal("28", new IniFile(ini).GetValue("VisualEditor", "PropSize", ""));
                using (MainForm again = new MainForm())
                {
                    Assert.True(Get<ToolStripMenuItem>(again, "outputSelectDirToolStripMenuItem").Checked);
                    Assert.False(Get<ToolStripMenuItem>(again, "outputSameDirToolStripMenuItem").Checked);
                    again.SaveAsProcessedFile(MakePdf("o.pdf", 1, 100), new byte[] { 1 }, "m", "_s", false);
                    Assert.True(File.Exists(Path.Combine(outDir, "o_s.pdf")));
                }
            }
            finally { File.Delete(ini); }
        });
    }

    /// <summary>Answers each password prompt with the next password, keeping its text, and OKs Form6.</summary>
    Timer Answer(System.Collections.Generic.List<string> prompts, params string[] passwords)
    {
        var t = new Timer { Interval = 200 };
        t.Tick += (s, e) =>
        {
            foreach (Form m in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (m is Form6) Get<Button>(m, "btnOK").PerformClick();
                if (m.Text != "パスワードの入力") continue;
                prompts.Add(m.Controls[0].Text);
                if (prompts.Count > passwords.Length) { m.Close(); continue; }
                m.Controls[1].Text = passwords[prompts.Count - 1];
                ((Button)m.AcceptButton).PerformClick();
            }
        };
        t.Start();
        return t;
    }

    /// <summary>A copy of the file with the user password "u" and the owner password "o".</summary>
    string Protect(string src, string name)
    {
        using (PdfDocument doc = PdfReader.Open(src, PdfDocumentOpenMode.Modify))
        {
            doc.SecuritySettings.UserPassword = "u";
            doc.SecuritySettings.OwnerPassword = "o";
            doc.Save(P(name));
        }
        return P(name);
    }

    [Fact]
    public void ProtectedFile_IsAskedOnce_AndForTheOwnerPasswordWithoutCallingTheUserPasswordWrong()
    {
        UiThread.Run(() =>
        {
            Drop(Protect(MakePdf("a.pdf", 2, 100), "p.pdf"));
            Select(0);
            var prompts = new System.Collections.Generic.List<string>();
            using (Answer(prompts, "u", "u", "o"))
            {
                Click("RotateRightToolStripMenuItem_Click");
                Click("PickOutToolStripMenuItem_Click");
            }
            Assert.Equal(3, prompts.Count);
            Assert.DoesNotContain("正しくありません", prompts[2]);
            Assert.Equal(new[] { 100, 110 }, Widths(P("p_回転.pdf")));
            Assert.Equal(new[] { 100, 110 }, Widths(P("p_抽出.pdf")));
        });
    }

    [Fact]
    public void Denchoho_HandsThePasswordOn_AndSkipsAFileWithNothingRead()
    {
        UiThread.Run(() =>
        {
            bool ocr = PdfiumUtility.UseTesseractOcr;
            try
            {
                PdfiumUtility.UseTesseractOcr = false;
                using (var u = new PdfUtilityTests()) Drop(Protect(u.TextPdf("t.pdf", "Date 2024/05/10"), "p.pdf"), MakePdf("blank.pdf", 1, 100));
                Select(0, 1);
                var status = Get<ToolStripStatusLabel>(form, "statusLabelMessage");
                var shown = new System.Collections.Generic.List<string>();
                status.TextChanged += (s, e) => shown.Add(status.Text);
                using (Answer(new System.Collections.Generic.List<string>(), "u"))
                {
                    Click("denchohoToolStripMenuItem_Click");
                    for (int i = 0; i < 200 && !status.Text.Contains("件中"); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                }
                Assert.Equal("2 件中 1 件をリネームし、索引 (CSV) に登録しました。", status.Text);
                Assert.True(File.Exists(P("2024-05-10__.pdf")));
                Assert.Contains("blank.pdf: 文字を読み取れなかったため、リネームしませんでした。", shown);
            }
            finally
            {
                PdfiumUtility.UseTesseractOcr = ocr;
                File.Delete(Path.Combine(Application.StartupPath, "Index_Searchable.csv"));
            }
        });
    }

    [Fact]
    public void JumpOptimize_SelectsTheFileItStartsWith_AddDialogOffersPdfFirst()
    {
        UiThread.Run(() =>
        {
            using (MainForm jump = new MainForm { StartupArgs = new[] { "/jump_optimize", MakePdf("j.pdf", 1, 100) } })
            {
                jump.Show();
                Application.DoEvents();
                Call(jump, "CompressQualityToolStripMenuItem_Click", null, EventArgs.Empty);
                // The dropped-down menu is closed: left open with its window gone, the next tests hang.
                Get<ToolStripDropDownButton>(jump, "toolStripDropDownButtonCompress").HideDropDown();
                Assert.Single(Widths(P("j_軽量化.pdf")));
                Assert.Equal("*.pdf", Get<OpenFileDialog>(jump, "openFileDialog1").Filter.Split('|')[1]);
            }
        });
    }

    [Fact]
    public void FirstStart_OcrItemShowsTheFlagInForce_CloseDisposesTheNotifyIcon()
    {
        UiThread.Run(() =>
        {
            bool saved = PdfiumUtility.UseTesseractOcr;
            try
            {
                // In force as when Tesseract is installed; no prisara.ini is beside the test host.
                PdfiumUtility.UseTesseractOcr = true;
                using (MainForm again = new MainForm())
                    Assert.Equal(PdfiumUtility.UseTesseractOcr, Get<ToolStripMenuItem>(again, "useTesseractOcrToolStripMenuItem").Checked);
            }
            finally { PdfiumUtility.UseTesseractOcr = saved; }

            form.ShowToastNotification("処理完了", "m");
            NotifyIcon icon = Get<NotifyIcon>(form, "notifyIcon1");
            form.Close();
            Assert.False(icon.Visible);
            Assert.Null(icon.Site);
        });
    }
}
