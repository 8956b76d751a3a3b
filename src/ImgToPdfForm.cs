/*
 * Collects image paths in a list view and turns them, in list order, into a PDF with one image per
 * page. The list view is the only state: each item's Tag holds a full path, and every edit reads
 * those paths with Paths, changes the copy and rebuilds the rows with Reload. GoClick hands the
 * ordered paths and the chosen options to the static Build. For each image, Build runs Prepare
 * (EXIF rotation, optional downscale) and SavePrepared (JPEG at quality 90 with transparency laid
 * on white) into a temporary file. That file is then drawn on its own PdfSharp page, either A4
 * with the image fitted and centred or a page the size of the image. NaturalNameComparer orders
 * file names with digit runs compared by value, and both the sort button and folder import use it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace GreenToolbox
{
    /// <summary>
    /// 图片转 PDF。一张图一页，图片居中，可选 A4 横竖自动。
    /// </summary>
    public class ImgToPdfForm : Form
    {
        /// <summary>
        /// Shared theme colours: green fills the primary buttons, and gray is used for hint and
        /// status text.
        /// </summary>
        private static readonly Color COL_GREEN = Color.FromArgb(0, 145, 88);
        private static readonly Color COL_PANEL = Color.FromArgb(245, 249, 246);
        private static readonly Color COL_GRAY  = Color.FromArgb(120, 130, 124);

        /// <summary>
        /// The order of the rows in this list sets the page order of the PDF, and each item's Tag
        /// holds that row's full path.
        /// </summary>
        private ListView lv;
        /// <summary>
        /// GoClick passes the cmbPage index straight to Build as mode, where 1 means an image-sized
        /// page and anything else means A4. MarginMm turns the cmbMargin index into millimetres, so
        /// the item order in both combo boxes must match those index checks.
        /// </summary>
        private ComboBox cmbPage, cmbMargin;
        private CheckBox chkShrink;
        private TextBox txtOut;
        private Button btnGo;
        private Label lblStatus;

        /// <summary>
        /// JPEG 编码器（只找一次，找不到则为 null）。
        /// </summary>
        private static readonly ImageCodecInfo JpegCodec = GetJpegCodec();

        public ImgToPdfForm()
        {
            InitUi();
        }

        private void InitUi()
        {
            Text = "图片转 PDF - 绿色工具箱";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;
            ForeColor = Color.FromArgb(34, 40, 36);
            ClientSize = new Size(720, 620);
            MinimumSize = new Size(660, 560);
            // The form and the list view share the same drag handlers, so files can be dropped
            // anywhere in the window.
            AllowDrop = true;
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;

            // x is the left edge and y a running top; each row of controls adds its height plus a
            // gap to y, for example 14 becomes 42 after the tip label.
            int x = 20, y = 14;

            var lblTip = new Label();
            lblTip.Text = "把多张图片按下面的顺序合成一个 PDF（扫描件、截图、照片都能用）";
            lblTip.AutoSize = true;
            lblTip.ForeColor = COL_GRAY;
            lblTip.Location = new Point(x, y);
            Controls.Add(lblTip);
            y += 28;

            var btnAdd = Flat("添加图片…", new Point(x, y), new Size(96, 28), true);
            btnAdd.Click += AddClick;
            Controls.Add(btnAdd);

            var btnAddDir = Flat("整个文件夹", new Point(122, y), new Size(96, 28), false);
            btnAddDir.Click += AddDirClick;
            Controls.Add(btnAddDir);

            var btnSort = Flat("按名称排序", new Point(224, y), new Size(96, 28), false);
            btnSort.Click += SortClick;
            Controls.Add(btnSort);

            var btnUp = Flat("上移", new Point(326, y), new Size(60, 28), false);
            btnUp.Click += UpClick;
            Controls.Add(btnUp);

            var btnDown = Flat("下移", new Point(392, y), new Size(60, 28), false);
            btnDown.Click += DownClick;
            Controls.Add(btnDown);

            var btnDel = Flat("移除", new Point(458, y), new Size(60, 28), false);
            btnDel.Click += DelClick;
            Controls.Add(btnDel);

            var btnClear = Flat("清空", new Point(524, y), new Size(60, 28), false);
            btnClear.Click += ClearClick;
            Controls.Add(btnClear);
            y += 42;

            lv = new ListView();
            lv.View = View.Details;
            lv.FullRowSelect = true;
            lv.MultiSelect = true;
            lv.HideSelection = false;
            lv.Location = new Point(x, y);
            lv.Size = new Size(680, 280);
            lv.Columns.Add("#", 34);
            lv.Columns.Add("文件名", 330);
            lv.Columns.Add("尺寸（像素）", 150);
            lv.Columns.Add("大小", 130);
            lv.AllowDrop = true;
            lv.DragEnter += OnDragEnter;
            lv.DragDrop += OnDragDrop;
            Controls.Add(lv);
            // 292 is the list height of 280 plus a 12-pixel gap before the page options row.
            y += 292;

            var lblPage = new Label();
            lblPage.Text = "页面：";
            lblPage.AutoSize = true;
            lblPage.Location = new Point(x, y + 5);
            Controls.Add(lblPage);

            cmbPage = new ComboBox();
            cmbPage.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbPage.Location = new Point(x + 48, y + 1);
            cmbPage.Size = new Size(230, 26);
            cmbPage.Items.AddRange(new object[]{
                "A4（横图自动横向），图片完整放进页面",
                "与图片一样大（不缩放不加边）"
            });
            cmbPage.SelectedIndex = 0;
            Controls.Add(cmbPage);

            var lblMar = new Label();
            lblMar.Text = "页边距：";
            lblMar.AutoSize = true;
            lblMar.Location = new Point(x + 300, y + 5);
            Controls.Add(lblMar);

            cmbMargin = new ComboBox();
            cmbMargin.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbMargin.Location = new Point(x + 362, y + 1);
            cmbMargin.Size = new Size(90, 26);
            // Index order 0..3 maps through MarginMm to 10, 0, 5 and 20 mm, so index 0 is the 10
            // mm default.
            cmbMargin.Items.AddRange(new object[]{ "10 毫米", "0", "5 毫米", "20 毫米" });
            cmbMargin.SelectedIndex = 0;
            Controls.Add(cmbMargin);

            chkShrink = new CheckBox();
            chkShrink.Text = "超大图先缩小（宽或高超 3000 像素缩到 3000，PDF 体积小很多，屏幕上看不出差别）";
            chkShrink.Location = new Point(x, y + 36);
            chkShrink.AutoSize = true;
            chkShrink.Checked = true;
            Controls.Add(chkShrink);
            y += 72;

            var lblOut = new Label();
            lblOut.Text = "保存到：";
            lblOut.AutoSize = true;
            lblOut.Location = new Point(x, y + 5);
            Controls.Add(lblOut);

            txtOut = new TextBox();
            txtOut.Location = new Point(x + 62, y + 1);
            txtOut.Size = new Size(520, 26);
            Controls.Add(txtOut);

            var btnOut = Flat("浏览…", new Point(590, y), new Size(70, 27), false);
            btnOut.Click += OutClick;
            Controls.Add(btnOut);
            y += 44;

            btnGo = new Button();
            btnGo.Text = "生成 PDF";
            btnGo.Location = new Point(x, y);
            btnGo.Size = new Size(140, 36);
            btnGo.BackColor = COL_GREEN;
            btnGo.ForeColor = Color.White;
            btnGo.FlatStyle = FlatStyle.Flat;
            btnGo.FlatAppearance.BorderSize = 0;
            btnGo.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            btnGo.Click += GoClick;
            Controls.Add(btnGo);
            y += 48;

            lblStatus = new Label();
            lblStatus.Text = "不联网、不上传，全部在本机完成。图片不改名不移动，只是读取。";
            lblStatus.Location = new Point(x, y);
            lblStatus.AutoSize = true;
            lblStatus.ForeColor = COL_GRAY;
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// A primary button gets a green fill, green border and white text. Others keep the default
        /// background with a light gray border and dark text.
        /// </summary>
        private Button Flat(string text, Point loc, Size sz, bool primary)
        {
            var b = new Button();
            b.Text = text;
            b.Location = loc;
            b.Size = sz;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = primary ? COL_GREEN : Color.FromArgb(200, 210, 204);
            b.ForeColor = primary ? Color.White : Color.FromArgb(50, 58, 54);
            if (primary) b.BackColor = COL_GREEN;
            return b;
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the Copy effect; any other data leaves the effect at None, so no
            // drop happens.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Dropped folders add only their top-level images, already naturally sorted, and dropped
        /// files are kept only when the extension looks like an image.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs e)
        {
            string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (paths == null || paths.Length == 0) return;
            var files = new List<string>();
            foreach (var p in paths)
            {
                if (Directory.Exists(p))
                    files.AddRange(ImagesIn(p, false));
                else if (IsImg(p))
                    files.Add(p);
            }
            AddFiles(files);
        }

        private void AddClick(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                // The "all files" filter still lets any file be picked, but AddFiles drops every
                // path that IsImg rejects.
                dlg.Filter = "图片|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.tif;*.tiff|所有文件|*.*";
                dlg.Title = "选择图片（可多选，按住 Ctrl）";
                dlg.Multiselect = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                    AddFiles(new List<string>(dlg.FileNames));
            }
        }

        private void AddDirClick(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择图片文件夹（只取这一层，按文件名排序加入）";
                if (dlg.ShowDialog() == DialogResult.OK)
                    AddFiles(ImagesIn(dlg.SelectedPath, false));
            }
        }

        /// <summary>
        /// Sorts the whole list by file name only, so files from different folders are mixed
        /// together by name.
        /// </summary>
        private void SortClick(object sender, EventArgs e)
        {
            var all = Paths();
            all.Sort(new NaturalNameComparer());
            Reload(all);
        }

        /// <summary>
        /// Moves every selected row up one place, keeping a selected block together. For example,
        /// with [A,B,C,D] and rows 2 and 3 selected, the swaps 1↔2 then 2↔3 give [A,C,D,B]. If the
        /// first selected row is already at the top, nothing moves.
        /// </summary>
        private void UpClick(object sender, EventArgs e)
        {
            if (lv.SelectedIndices.Count == 0) return;
            int idx = lv.SelectedIndices[0];
            if (idx == 0) return;
            var all = Paths();
            var sel = new List<int>();
            foreach (int i in lv.SelectedIndices) sel.Add(i);
            foreach (int i in sel)
            {
                string t = all[i - 1]; all[i - 1] = all[i]; all[i] = t;
            }
            Reload(all);
            // Reload rebuilds every item and drops the selection, so it is set again on the rows
            // at their new positions.
            foreach (int i in sel) if (i - 1 >= 0) lv.Items[i - 1].Selected = true;
        }

        /// <summary>
        /// Mirror of UpClick: the indices are reversed so the lowest selected row swaps first,
        /// which keeps a selected block together. If the last selected row is already at the
        /// bottom, nothing moves.
        /// </summary>
        private void DownClick(object sender, EventArgs e)
        {
            if (lv.SelectedIndices.Count == 0) return;
            int last = lv.SelectedIndices[lv.SelectedIndices.Count - 1];
            if (last == lv.Items.Count - 1) return;
            var all = Paths();
            var sel = new List<int>();
            foreach (int i in lv.SelectedIndices) sel.Add(i);
            sel.Reverse();
            foreach (int i in sel)
            {
                string t = all[i + 1]; all[i + 1] = all[i]; all[i] = t;
            }
            Reload(all);
            foreach (int i in sel) if (i + 1 < lv.Items.Count) lv.Items[i + 1].Selected = true;
        }

        /// <summary>
        /// Removes rows from the highest index down, so each removal leaves the lower indices still
        /// valid. For example, removing 1 and 3 from [A,B,C,D] takes D and then B, leaving [A,C].
        /// </summary>
        private void DelClick(object sender, EventArgs e)
        {
            var all = Paths();
            var sel = new List<int>();
            foreach (int i in lv.SelectedIndices) sel.Add(i);
            sel.Sort();
            for (int k = sel.Count - 1; k >= 0; k--) all.RemoveAt(sel[k]);
            Reload(all);
        }

        private void ClearClick(object sender, EventArgs e)
        {
            // Clearing the items also clears the path list, because Paths reads the items
            // directly.
            lv.Items.Clear();
        }

        /// <summary>
        /// Judges by extension only, ignoring case; file contents are not checked here, and a file
        /// that fails to load shows up in Reload as a red row.
        /// </summary>
        private static bool IsImg(string p)
        {
            string e = Path.GetExtension(p).ToLower();
            return e == ".jpg" || e == ".jpeg" || e == ".png" || e == ".bmp" || e == ".gif" || e == ".tif" || e == ".tiff";
        }

        /// <summary>
        /// Reads only the files directly inside dir, not subfolders, and returns an empty list when
        /// the folder does not exist. The result is naturally sorted by file name.
        /// </summary>
        private static List<string> ImagesIn(string dir, bool sub)
        {
            var list = new List<string>();
            if (!Directory.Exists(dir)) return list;
            foreach (var f in Directory.GetFiles(dir))
                if (IsImg(f)) list.Add(f);
            list.Sort(new NaturalNameComparer());
            return list;
        }

        /// <summary>
        /// Rebuilds the ordered path list from the item Tags; each edit changes this copy and then
        /// passes it to Reload.
        /// </summary>
        private List<string> Paths()
        {
            var list = new List<string>();
            foreach (ListViewItem it in lv.Items)
                list.Add((string)it.Tag);
            return list;
        }

        /// <summary>
        /// Appends new images after the existing rows and skips a path that is already listed, so
        /// the current order is kept.
        /// </summary>
        private void AddFiles(List<string> files)
        {
            var all = Paths();
            foreach (var f in files)
            {
                if (!IsImg(f)) continue;
                if (!all.Contains(f)) all.Add(f);
            }
            Reload(all);
        }

        /// <summary>
        /// Rebuilds every row from the given paths in the given order. Each image is opened only
        /// long enough to read its pixel size. A file that cannot be opened still gets a red row
        /// with its path in Tag, so Build will try it too.
        /// </summary>
        private void Reload(List<string> files)
        {
            lv.BeginUpdate();
            lv.Items.Clear();
            foreach (var f in files)
            {
                int n = lv.Items.Count + 1;
                var it = new ListViewItem(n.ToString());
                it.Tag = f;
                it.SubItems.Add(Path.GetFileName(f));
                try
                {
                    // The using block disposes the image right away, so the file is not left held
                    // open by the list.
                    using (Image img = Image.FromFile(f))
                        it.SubItems.Add(img.Width + " × " + img.Height);
                    it.SubItems.Add(Kb(new FileInfo(f).Length));
                }
                catch
                {
                    it.SubItems.Add("打不开");
                    it.SubItems.Add("-");
                    it.ForeColor = Color.Firebrick;
                }
                lv.Items.Add(it);
            }
            ReNumber();
            lv.EndUpdate();
        }

        private void ReNumber()
        {
            for (int i = 0; i < lv.Items.Count; i++)
                lv.Items[i].Text = (i + 1).ToString();
        }

        /// <summary>
        /// Uses MB from 1 MiB up, otherwise KB: 1,572,864 bytes gives "1.5 MB" and 2,048 gives "2
        /// KB".
        /// </summary>
        private static string Kb(long b)
        {
            if (b >= 1024L * 1024) return (b / 1024.0 / 1024).ToString("0.##") + " MB";
            return (b / 1024.0).ToString("0.#") + " KB";
        }

        private void OutClick(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "PDF 文件|*.pdf";
                dlg.FileName = "图片合并.pdf";
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtOut.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so the window waits until Build returns. The button is re-enabled
        /// after the try block, whether the build succeeded or failed.
        /// </summary>
        private void GoClick(object sender, EventArgs e)
        {
            if (lv.Items.Count == 0)
            {
                lblStatus.Text = "先添加图片。";
                return;
            }
            if (txtOut.Text.Trim().Length == 0)
            {
                lblStatus.Text = "先选保存位置。";
                return;
            }
            btnGo.Enabled = false;
            lblStatus.Text = "正在生成…";
            Cursor = Cursors.WaitCursor;
            try
            {
                var files = Paths();
                // Uses the trimmed text for the output path, the same value that is checked above
                // and read back below.
                int pageCount = Build(files, txtOut.Text.Trim(), cmbPage.SelectedIndex,
                                      MarginMm(cmbMargin.SelectedIndex), chkShrink.Checked);
                // Reads back the saved file to show its size and full path in the status line.
                var fi = new FileInfo(txtOut.Text.Trim());
                lblStatus.Text = "完成：共 " + pageCount + " 页，文件 " + Kb(fi.Length) + " → " + fi.FullName;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "生成失败：" + ex.Message;
            }
            Cursor = Cursors.Default;
            btnGo.Enabled = true;
        }

        /// <summary>
        /// Any index other than 1, 2 or 3, including the default index 0, gives 10 mm.
        /// </summary>
        private static double MarginMm(int idx)
        {
            if (idx == 1) return 0;
            if (idx == 2) return 5;
            if (idx == 3) return 20;
            return 10;
        }

        /// <summary>
        /// 生成 PDF，一张图一页，返回页数。
        /// </summary>
        public static int Build(List<string> files, string outPath, int mode, double marginMm, bool shrink)
        {
            // Builds the whole document in memory and writes it only once, after every page has
            // been added.
            var doc = new PdfDocument();
            doc.Info.Title = Path.GetFileNameWithoutExtension(outPath);
            doc.Info.Creator = "绿色工具箱";

            // 图片先存到临时目录，再从文件加入 PDF
            string tmpDir = Path.Combine(Path.GetTempPath(), "GreenToolBox_img2pdf");
            // All temporary JPEGs go into one fixed folder under the system temp path, and this
            // call leaves an existing folder as it is.
            Directory.CreateDirectory(tmpDir);

            int pageCount = 0;
            foreach (var f in files)
            {
                // Temporary names follow the page index, p0.jpg, p1.jpg and so on, and each file
                // is deleted once its page is drawn.
                string fixedPath = Path.Combine(tmpDir, "p" + pageCount + ".jpg");

                // 先按手机方向与大图缩放流程修正图片，再写成 JPG 给 PDF 用
                SavePrepared(f, fixedPath, shrink);

                using (XImage ximg = XImage.FromFile(fixedPath))
                {
                    PdfPage page = doc.AddPage();

                    if (mode == 1)
                    {
                        // 与图片一样大：按 96 点/英寸把像素换成点
                        page.Width = ximg.PixelWidth * 72.0 / 96.0;
                        page.Height = ximg.PixelHeight * 72.0 / 96.0;
                        using (XGraphics g = XGraphics.FromPdfPage(page))
                            g.DrawImage(ximg, 0, 0, page.Width.Point, page.Height.Point);
                    }
                    else
                    {
                        // A4，横图自动横向
                        bool landscape = ximg.PixelWidth > ximg.PixelHeight;
                        // Only an image strictly wider than it is tall gets landscape; a square
                        // image stays portrait.
                        page.Size = PdfSharp.PageSize.A4;
                        page.Orientation = landscape ? PdfSharp.PageOrientation.Landscape
                                                     : PdfSharp.PageOrientation.Portrait;

                        // Page width and height are read only after the size and orientation are
                        // set, so they already fit the chosen orientation.
                        double pw = page.Width.Point;
                        double ph = page.Height.Point;
                        // Converts millimetres to points through 25.4 mm per inch, so 10 mm is
                        // about 28.35 points.
                        double mg = marginMm * 72.0 / 25.4;
                        double aw = pw - mg * 2, ah = ph - mg * 2;

                        // Takes the smaller of the two ratios so the whole image fits in the area
                        // inside the margins, and small images are scaled up too. For example,
                        // 3000 × 4000 pixels on portrait A4 of about 595 × 842 points with a 10 mm
                        // margin gives a scale of about 0.1795, a drawn size of about 538.5 × 718,
                        // and an offset of about (28, 62).
                        double scale = Math.Min(aw / ximg.PixelWidth, ah / ximg.PixelHeight);
                        double w = ximg.PixelWidth * scale;
                        double h = ximg.PixelHeight * scale;
                        // Centres the image on the page; the margin only limits the size, so the
                        // spare space on the longer side is split evenly.
                        double x = (pw - w) / 2, y = (ph - h) / 2;

                        using (XGraphics g = XGraphics.FromPdfPage(page))
                            g.DrawImage(ximg, x, y, w, h);
                    }
                }

                // Deletion errors are ignored so one stuck temporary file does not stop the build.
                try { File.Delete(fixedPath); } catch { }
                pageCount++;
            }

            doc.Save(outPath);

            // Removes the temp folder and everything still in it; any error is ignored.
            try { Directory.Delete(tmpDir, true); } catch { }
            return pageCount;
        }

        private static ImageCodecInfo GetJpegCodec()
        {
            // Scans the installed GDI+ encoders for the JPEG format.
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
            foreach (ImageCodecInfo c in codecs)
                if (c.FormatID == ImageFormat.Jpeg.Guid) return c;
            return null;
        }

        // 按方向修正和缩放后存成 JPG。
        private static void SavePrepared(string path, string outPath, bool shrink)
        {
            using (Image img = Prepare(path, shrink))
            {
                // 重新编码走 JPG 90%
                EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
                // Every source format, PNG and GIF included, ends up as JPEG at quality 90 before
                // it goes into the PDF. JPEG has no alpha, so transparent areas are laid on white.
                if (Image.IsAlphaPixelFormat(img.PixelFormat) || (img.Flags & (int)ImageFlags.HasAlpha) != 0)
                {
                    // The blank bitmap is filled with white first and the image is drawn over it,
                    // so transparent pixels become white in the JPEG.
                    using (var flat = new Bitmap(img.Width, img.Height))
                    {
                        using (Graphics g = Graphics.FromImage(flat))
                        {
                            g.Clear(Color.White);
                            g.DrawImage(img, 0, 0, img.Width, img.Height);
                        }
                        flat.Save(outPath, JpegCodec, ep);
                    }
                    return;
                }
                img.Save(outPath, JpegCodec, ep);
            }
        }

        /// <summary>
        /// The caller owns the returned image and must dispose it. When a downscaled copy is
        /// returned, the loaded original is disposed here.
        /// </summary>
        private static Image Prepare(string path, bool shrink)
        {
            Image img = Image.FromFile(path);

            // 方向修正优先：相机打的方向标写在里面，不转正就输出成横着的
            try
            {
                // 0x0112 is the EXIF Orientation tag. Only values 3, 6 and 8 (plain rotations) are
                // handled; mirrored values leave the image as it was.
                if (Array.IndexOf(img.PropertyIdList, 0x0112) > -1)
                {
                    // Reads the first byte of the tag's value as the orientation number.
                    int orientation = img.GetPropertyItem(0x0112).Value[0];
                    RotateFlipType rot = RotateFlipType.RotateNoneFlipNone;
                    if (orientation == 3) rot = RotateFlipType.Rotate180FlipNone;
                    else if (orientation == 6) rot = RotateFlipType.Rotate90FlipNone;
                    else if (orientation == 8) rot = RotateFlipType.Rotate270FlipNone;
                    if (rot != RotateFlipType.RotateNoneFlipNone)
                    {
                        img.RotateFlip(rot);
                        // The tag is removed after rotating, so the written image carries no
                        // leftover orientation tag.
                        try { img.RemovePropertyItem(0x0112); } catch { }
                    }
                }
            }
            catch { }

            if (!shrink) return img;

            int maxSide = Math.Max(img.Width, img.Height);
            // The size check runs after rotation, so it uses the upright width and height.
            if (maxSide <= 3000) return img;

            // Scales the longer side to 3000 and keeps the aspect ratio; for example, 6000 × 4000
            // becomes 3000 × 2000. The long multiplication keeps large sizes from overflowing.
            int newW = (int)(img.Width * 3000L / maxSide);
            int newH = (int)(img.Height * 3000L / maxSide);
            var bmp = new Bitmap(newW, newH);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, 0, 0, newW, newH);
            }
            img.Dispose();
            return bmp;
        }
    }

    /// <summary>
    /// 按名称比较：数字按大小，字母按字母。
    /// </summary>
    public class NaturalNameComparer : IComparer<string>
    {
        /// <summary>
        /// Compares file names only, not folders. Runs of digits are compared by value, so "p2"
        /// sorts before "p10". Other characters are compared one at a time, ignoring case.
        /// </summary>
        public int Compare(string a, string b)
        {
            string x = Path.GetFileName(a);
            string y = Path.GetFileName(b);

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                char ci = x[i], cj = y[j];
                if (char.IsDigit(ci) && char.IsDigit(cj))
                {
                    long ni = 0, nj = 0;
                    while (i < x.Length && char.IsDigit(x[i])) { ni = ni * 10 + (x[i] - '0'); i++; }
                    while (j < y.Length && char.IsDigit(y[j])) { nj = nj * 10 + (y[j] - '0'); j++; }
                    // Equal numbers, such as the runs in "a01" and "a1", let the loop go on from
                    // the characters after each run.
                    if (ni != nj) return ni < nj ? -1 : 1;
                }
                else
                {
                    int c = string.Compare(ci.ToString(), cj.ToString(),
                                           StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                    i++; j++;
                }
            }
            // When one name runs out, the shorter total name sorts first; for example, "a1" comes
            // before "a01", since 2 < 3.
            return x.Length.CompareTo(y.Length);
        }
    }
}
