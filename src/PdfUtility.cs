/*
 * Groups PDFsharp helpers used across the application: opening a PDF with a password, setting the
 * creator field, drawing text as vector outlines, and shrinking a PDF by recompressing images and
 * streams. Opening wraps PdfReader.Open in a password provider that either throws or asks the user
 * through a small modal form, probing the file again to choose which message to show. Compression
 * opens the document for modification without prompting. It then walks every object once,
 * rewriting eligible images as JPEG through the decode, grayscale and filter helpers and deflating
 * streams that have no filter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace prisara
{
    /// <summary>
    /// PDFsharp を使う共通処理（パスワード付き PDF の読み込み、既定メタデータ、パス描画の文字、軽量化圧縮）。
    /// </summary>
    public static class PdfUtility
    {
        public enum CompressionMode { Quality, Size, BwScan }

        /// <summary>
        /// PDF を開く。パスワードが必要で、渡されたパスワードで開けない場合、silent なら例外を投げ、
        /// そうでなければ owner を親にしたダイアログでパスワードを尋ねる（キャンセルで OperationCanceledException）。
        /// usedPassword には開けたときのパスワードが入る。
        /// </summary>
        public static PdfDocument OpenPdf(string path, out string usedPassword, PdfDocumentOpenMode mode, IWin32Window owner, bool silent, string password)
        {
            // Each attempt reopens the file from its path, so the provider and the readability
            // probe can open it as often as needed.
            return Open((pwd, m, provider) => PdfReader.Open(path, pwd, m, provider), mode, Path.GetFileName(path), out usedPassword, owner, silent, password);
        }

        public static PdfDocument OpenPdf(byte[] data, PdfDocumentOpenMode mode, IWin32Window owner)
        {
            string usedPassword;
            // A fresh MemoryStream is built on every attempt, so each try, including the
            // readability probe, reads the data from the start; the password used is discarded and
            // prompting is allowed.
            return Open((pwd, m, provider) => PdfReader.Open(new MemoryStream(data), pwd, m, provider), mode, "PDF", out usedPassword, owner, false, null);
        }

        private static PdfDocument Open(Func<string, PdfDocumentOpenMode, PdfPasswordProvider, PdfDocument> open, PdfDocumentOpenMode mode, string name, out string usedPassword, IWin32Window owner, bool silent, string password)
        {
            // Holds the last password tried: the caller's at first, then each typed one; if no
            // prompt occurs, usedPassword is the caller's password.
            string current = password;
            // False only for the first prompt, so the incorrect-password line appears from the
            // second prompt on.
            bool retry = false;
            // PDFsharp calls the provider each time the current password does not open the file
            // (or does not allow the requested mode), and tries again with the one it returns.
            PdfDocument doc = open(password, mode, args =>
            {
                if (silent)
                    throw new InvalidOperationException(string.Format("'{0}' を開けません。パスワードが必要か、指定されたパスワードが正しくありません。", name));
                // A password that opens the file for reading is the right user password, asked
                // again only because Modify needs the owner password.
                bool readable = true;
                // Probes with the current password in InformationOnly mode and no provider, so a
                // wrong password throws PdfReaderException rather than prompting; the probe
                // document is disposed at once.
                try { open(current, PdfDocumentOpenMode.InformationOnly, null).Dispose(); } catch (PdfReaderException) { readable = false; }
                // When the file is readable, the owner-password message is chosen; otherwise retry
                // picks between the plain prompt and the incorrect-password one.
                current = AskPassword(owner, name, retry, readable);
                retry = true;
                args.Password = current;
            });
            usedPassword = current;
            return doc;
        }

        private static string AskPassword(IWin32Window owner, string name, bool retry, bool ownerNeeded)
        {
            using (Form form = new Form())
            {
                Label label = new Label();
                TextBox textBox = new TextBox();
                Button okButton = new Button();
                Button cancelButton = new Button();
                //
                // label
                //
                label.AutoSize = true;
                label.Location = new Point(12, 12);
                // ownerNeeded takes priority over retry, so at most one extra line is shown above
                // the prompt.
                label.Text = (ownerNeeded ? "変更にはオーナーパスワードが必要です。\n" : retry ? "パスワードが正しくありません。\n" : "") + string.Format("'{0}' はパスワードで保護されています。\nパスワードを入力してください。", name);
                //
                // textBox
                //
                textBox.Location = new Point(14, 62);
                textBox.Size = new Size(296, 19);
                textBox.UseSystemPasswordChar = true;
                //
                // okButton
                //
                okButton.DialogResult = DialogResult.OK;
                okButton.Location = new Point(154, 94);
                okButton.Size = new Size(75, 23);
                okButton.Text = "OK";
                //
                // cancelButton
                //
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new Point(235, 94);
                cancelButton.Size = new Size(75, 23);
                cancelButton.Text = "キャンセル";
                //
                // form
                //
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;
                form.ClientSize = new Size(324, 129);
                form.Controls.AddRange(new Control[] { label, textBox, okButton, cancelButton });
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = false;
                // With no owner, the dialog centres on the screen instead of a parent window.
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.Text = "パスワードの入力";

                // Cancel or closing the form aborts the whole open with
                // OperationCanceledException; OK returns the text as typed, even if it is empty.
                if (form.ShowDialog(owner) != DialogResult.OK) throw new OperationCanceledException();
                return textBox.Text;
            }
        }

        /// <summary>
        /// 新規作成時と保存直前に呼ぶ。作成アプリケーション名を設定し、タイトル・作成者・サブタイトル・キーワードは変えない。
        /// </summary>
        public static void ApplyDefaultMetadata(PdfDocument doc)
        {
            // Only Creator is written, so calling this before every save leaves user-set fields as
            // they were.
            doc.Info.Creator = "prisara";
        }

        /// <summary>
        /// 文字をグリフの輪郭（ベクターパス）として描く。PDF フォントは埋め込まない。
        /// rect 内の位置は format の Alignment / LineAlignment で決める。outline は白い縁取り、backgroundFill は白い下地。
        /// </summary>
        public static void DrawTextAsPath(XGraphics gfx, string text, XRect rect, System.Drawing.FontFamily family, double size, XBrush brush, XStringFormat format, bool outline, bool backgroundFill, float outlineWidth)
        {
            if (string.IsNullOrEmpty(text)) return;
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The path is built at the origin with the requested size as em size, and
                // GenericTypographic adds no padding, so its coordinates are offsets later shifted
                // by x and y.
                gp.AddString(text, family, (int)FontStyle.Regular, (float)size, PointF.Empty, StringFormat.GenericTypographic);
                // Text made only of spaces, for example, yields no points and draws nothing.
                if (gp.PointCount == 0) return;
                RectangleF ink = gp.GetBounds();
                // The line box comes from the font metrics rather than the glyphs, so the baseline
                // does not move between texts such as "1" and "g".
                double lineH = size * (family.GetCellAscent(FontStyle.Regular) + family.GetCellDescent(FontStyle.Regular)) / family.GetEmHeight(FontStyle.Regular);
                // Horizontal placement uses the ink's right edge. With rect.X 0, width 100 and
                // ink.Right 40, Center gives x 30 and Far gives 60, so the ink ends at the rect's
                // right edge; Near puts the path origin at rect.X.
                double x = format.Alignment == XStringAlignment.Near ? rect.X
                    : format.Alignment == XStringAlignment.Center ? rect.X + (rect.Width - ink.Right) / 2 : rect.Right - ink.Right;
                // Vertical placement uses lineH, not the ink: with size 10 and ascent plus descent
                // equal to 1.2 em, lineH is 12, and Center in a 20-high rect puts the top of the
                // line box 4 below rect.Y.
                double y = format.LineAlignment == XLineAlignment.Near ? rect.Y
                    : format.LineAlignment == XLineAlignment.Center ? rect.Y + (rect.Height - lineH) / 2 : rect.Bottom - lineH;

                // Path types: 0 starts a figure, 1 is a line, 3 a Bezier point (in threes); 0x80 closes the figure.
                PointF[] pts = gp.PathPoints;
                byte[] types = gp.PathTypes;
                // Winding fill fills every region with nonzero winding, so overlapping glyph
                // contours stay solid.
                XGraphicsPath path = new XGraphicsPath { FillMode = XFillMode.Winding };
                XPoint prev = new XPoint();
                for (int i = 0; i < pts.Length; i++)
                {
                    XPoint p = new XPoint(x + pts[i].X, y + pts[i].Y);
                    // The low three bits give the point type; the close flag is tested separately
                    // below.
                    int t = types[i] & 0x07;
                    if (t == 0) path.StartFigure();
                    else if (t == 3 && i + 2 < pts.Length)
                    {
                        XPoint p2 = new XPoint(x + pts[i + 1].X, y + pts[i + 1].Y);
                        XPoint p3 = new XPoint(x + pts[i + 2].X, y + pts[i + 2].Y);
                        // A Bezier segment starts at the previous point and consumes three points;
                        // i skips the two extra ones, so the close flag is read from the segment's
                        // last point.
                        path.AddBezier(prev, p, p2, p3);
                        i += 2;
                        p = p3;
                    }
                    else path.AddLine(prev, p);
                    prev = p;
                    if ((types[i] & 0x80) != 0) path.CloseFigure();
                }

                // The white underlay is the ink bounds grown by 2 units on every side, shifted by
                // the same x and y as the glyphs.
                if (backgroundFill) gfx.DrawRectangle(XBrushes.White, x + ink.X - 2, y + ink.Y - 2, ink.Width + 4, ink.Height + 4);
                // The stroke is centred on the outline, so twice the width leaves outlineWidth outside the glyphs.
                if (outline) gfx.DrawPath(new XPen(XColors.White, outlineWidth * 2) { LineJoin = XLineJoin.Round }, path);
                // Drawn last so the glyph fill covers the inner half of the white stroke.
                gfx.DrawPath(brush, path);
            }
        }

        /// <summary>
        /// PDF を軽量化して output に保存する。全モードでストリームを圧縮し、画像は JPEG に再圧縮する
        /// （Quality: 解像度を保ち高画質、Size: 縮小して低画質、BwScan: グレースケール）。小さくならない画像は元のまま。
        /// 保護された PDF は password（変更できるオーナーパスワード）で開く。
        /// </summary>
        public static void CompressPdf(string input, string output, CompressionMode mode, Action<int, int> progress, string password)
        {
            string usedPassword;
            // silent is true, so a protected file that the given password cannot open for
            // modification throws instead of prompting.
            using (PdfDocument doc = OpenPdf(input, out usedPassword, PdfDocumentOpenMode.Modify, null, true, password))
            {
                doc.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
                doc.Options.CompressContentStreams = true;
                // Snapshot taken once; progress is reported against its length.
                PdfObject[] objects = doc.Internals.GetAllObjects();

                // Soft masks are images too, but must stay DeviceGray and lossless.
                HashSet<PdfDictionary> masks = new HashSet<PdfDictionary>();
                // Masks are gathered in a separate first pass because an image may come before or
                // after its mask in the array.
                foreach (PdfObject o in objects)
                {
                    PdfDictionary d = o as PdfDictionary;
                    if (d != null && d.Elements.GetDictionary("/SMask") != null) masks.Add(d.Elements.GetDictionary("/SMask"));
                }

                for (int i = 0; i < objects.Length; i++)
                {
                    // Reports a 1-based position and the total for every object, including those
                    // skipped below; e.g. 1 of 250 first and 250 of 250 last.
                    if (progress != null) progress(i + 1, objects.Length);
                    PdfDictionary dict = objects[i] as PdfDictionary;
                    if (dict == null || dict.Stream == null) continue;
                    if (dict.Elements.GetName("/Subtype") == "/Image" && !masks.Contains(dict))
                    {
                        // An image that cannot be decoded or re-encoded is left unchanged, and the
                        // loop carries on.
                        try { RecompressImage(dict, mode); } catch { }
                    }
                    // Checked after recompression, so a rewritten image, now carrying /DCTDecode,
                    // is not deflated again; only streams with no filter at all are zipped.
                    if (!dict.Elements.ContainsKey("/Filter")) dict.Stream.Zip();
                }
                ApplyDefaultMetadata(doc);
                doc.Save(output);
            }
        }

        private static void RecompressImage(PdfDictionary img, CompressionMode mode)
        {
            // Images whose appearance depends on /ImageMask, /Decode or /Mask are left as they
            // are, as are colour spaces that ColorComponents does not handle.
            if (img.Elements.ContainsKey("/ImageMask") || img.Elements.ContainsKey("/Decode") || img.Elements.ContainsKey("/Mask")) return;
            int comps = ColorComponents(img.Elements.GetValue("/ColorSpace"));
            if (comps == 0) return;
            int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height");
            string filter = FilterName(img);
            byte[] original = img.Stream.Value;

            Bitmap source;
            MemoryStream jpegStream = null;
            // JPEG data is loaded by GDI+ directly; any other image must be raw 8-bit data that
            // DecodeRawImage accepts, or it is skipped.
            if (filter == "/DCTDecode")
            {
                // The stream stays open until the bitmap is disposed, because a GDI+ Bitmap
                // created from a stream reads from it for its lifetime.
                jpegStream = new MemoryStream(original);
                source = new Bitmap(jpegStream);
            }
            else if ((source = DecodeRawImage(img)) == null) return;

            byte[] jpeg;
            int w2 = w, h2 = h;
            using (jpegStream)
            using (source)
            {
                // Size mode downsamples so the longer side is at most 1600 px.
                double scale = mode == CompressionMode.Size ? Math.Min(1.0, 1600.0 / Math.Max(w, h)) : 1.0;
                // Truncation could give zero for very thin images, so each side is at least 1
                // pixel.
                w2 = Math.Max(1, (int)(w * scale));
                h2 = Math.Max(1, (int)(h * scale));
                using (Bitmap target = new Bitmap(w2, h2, PixelFormat.Format24bppRgb))
                {
                    using (Graphics g = Graphics.FromImage(target))
                    {
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.DrawImage(source, new Rectangle(0, 0, w2, h2));
                    }
                    // BwScan still encodes a 24-bit RGB JPEG, just with all three channels equal.
                    if (mode == CompressionMode.BwScan) ToGray(target);

                    ImageCodecInfo codec = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
                    EncoderParameters ep = new EncoderParameters(1);
                    // JPEG quality is 85 for Quality, 60 for Size and 70 for BwScan.
                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, mode == CompressionMode.Quality ? 85L : mode == CompressionMode.Size ? 60L : 70L);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        target.Save(ms, codec, ep);
                        jpeg = ms.ToArray();
                    }
                }
            }
            // The new data must be strictly smaller than the stored stream bytes, filtered or not;
            // otherwise the image dictionary is left untouched.
            if (jpeg.Length >= original.Length) return;

            img.Stream.Value = jpeg;
            img.Elements["/Filter"] = new PdfName("/DCTDecode");
            // The dictionary is rewritten to describe the new JPEG: old decode parameters no
            // longer apply, and size, bit depth and colour space now match the encoded bitmap,
            // which is RGB in every mode.
            img.Elements.Remove("/DecodeParms");
            img.Elements["/Width"] = new PdfInteger(w2);
            img.Elements["/Height"] = new PdfInteger(h2);
            img.Elements["/BitsPerComponent"] = new PdfInteger(8);
            img.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
            img.Elements["/Length"] = new PdfInteger(jpeg.Length);
        }

        /// <summary>
        /// 8 ビットの DeviceRGB / DeviceGray 画像（FlateDecode か無圧縮、/DecodeParms なし）を 24 ビットの Bitmap にする。
        /// それ以外の画像は null。
        /// </summary>
        internal static Bitmap DecodeRawImage(PdfDictionary img)
        {
            int comps = ColorComponents(img.Elements.GetValue("/ColorSpace"));
            int w = img.Elements.GetInteger("/Width"), h = img.Elements.GetInteger("/Height");
            string filter = FilterName(img);
            // Any failed check returns null; e.g. a 16-bit image, or one filtered by anything but
            // Flate, is not decoded.
            if (comps == 0 || (filter != "/FlateDecode" && filter != "") || img.Elements.ContainsKey("/DecodeParms") || img.Elements.GetInteger("/BitsPerComponent") != 8) return null;
            // Uncompressed data is used as stored; Flate data is inflated through UnfilteredValue.
            byte[] raw = filter == "" ? img.Stream.Value : img.Stream.UnfilteredValue;
            // Rows are read as tightly packed w*comps bytes, so shorter data is rejected; e.g. a
            // 100×50 RGB image needs at least 15000 bytes.
            if (raw == null || raw.Length < w * h * comps) return null;
            Bitmap source = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            BitmapData bd = source.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            byte[] row = new byte[bd.Stride];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // For RGB, comps/3 is 1, so R, G and B come from offsets 0, 1 and 2 and are
                    // written in the B, G, R byte order of Format24bppRgb; for gray, comps/3 is 0,
                    // so one byte fills all three channels.
                    int s = (y * w + x) * comps;
                    row[x * 3 + 2] = raw[s];
                    row[x * 3 + 1] = raw[s + comps / 3];
                    row[x * 3] = raw[s + (comps / 3) * 2];
                }
                // A whole stride is copied per row; bytes past w*3 in the reused buffer only reach
                // the row padding.
                Marshal.Copy(row, 0, bd.Scan0 + y * bd.Stride, bd.Stride);
            }
            source.UnlockBits(bd);
            return source;
        }

        /// <summary>画像のフィルタ名。無圧縮と、2 つ以上のフィルタの並びは ""。</summary>
        private static string FilterName(PdfDictionary img)
        {
            PdfArray filterArray = img.Elements.GetValue("/Filter") as PdfArray;
            // E.g. /Filter [/FlateDecode] gives "/FlateDecode", while [/ASCII85Decode
            // /FlateDecode] gives an empty name.
            return filterArray != null ? (filterArray.Elements.Count == 1 ? filterArray.Elements.GetName(0) : "") : img.Elements.GetName("/Filter");
        }

        /// <summary>DeviceRGB / DeviceGray（ICCBased の N=3 / N=1 を含む）の成分数。それ以外は 0（再圧縮しない）。</summary>
        private static int ColorComponents(PdfItem cs)
        {
            PdfName name = cs as PdfName;
            if (name != null) return name.Value == "/DeviceRGB" ? 3 : name.Value == "/DeviceGray" ? 1 : 0;
            PdfArray arr = cs as PdfArray;
            if (arr != null && arr.Elements.Count == 2 && arr.Elements.GetName(0) == "/ICCBased")
            {
                // N is the component count from the ICC stream dictionary; only 1 or 3 is
                // accepted.
                int n = arr.Elements.GetDictionary(1).Elements.GetInteger("/N");
                return n == 3 || n == 1 ? n : 0;
            }
            return 0;
        }

        private static void ToGray(Bitmap bmp)
        {
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte[] buf = new byte[bd.Stride * bmp.Height];
            Marshal.Copy(bd.Scan0, buf, 0, buf.Length);
            for (int y = 0; y < bmp.Height; y++)
            {
                for (int x = 0; x < bmp.Width; x++)
                {
                    // Format24bppRgb stores each pixel as blue, green, red, so buf[i] is blue and
                    // buf[i + 2] is red.
                    int i = y * bd.Stride + x * 3;
                    // The weights 29, 150 and 77 sum to 256, so the shift by 8 keeps the result
                    // within 0 to 255; white (255, 255, 255) stays 255.
                    byte v = (byte)((buf[i] * 29 + buf[i + 1] * 150 + buf[i + 2] * 77) >> 8);
                    buf[i] = buf[i + 1] = buf[i + 2] = v;
                }
            }
            // The whole locked buffer is copied back, so the bitmap is changed in place.
            Marshal.Copy(buf, 0, bd.Scan0, buf.Length);
            bmp.UnlockBits(bd);
        }
    }
}
