/*
 * Drives ImgToPdfForm as a user would. Each test gets a fresh window, which the constructor shows
 * and Dispose removes. Controls are found among its direct children by type or text. Buttons that
 * open a modal dialog go through ClickWithDialog, whose timer works inside the dialog while the
 * button handler waits. Drops call the form's private handler by reflection. Results are read from
 * the list rows and the status label.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using Xunit;

namespace GreenToolbox.Tests
{
    /// <summary>
    /// 像用户一样用窗口：按按钮、拖放、在文件对话框里填名字点确定。
    /// </summary>
    public class FormTests : Pictures
    {
        private readonly ImgToPdfForm form = new ImgToPdfForm();

        public FormTests()
        {
            form.Show();
        }

        public override void Dispose()
        {
            form.Dispose();
            // 字体等 GDI+ 对象在这里收尾，不让终结器线程和界面线程同时调 libgdiplus
            GC.Collect();
            GC.WaitForPendingFinalizers();
            base.Dispose();
        }

        private T Find<T>(Control parent, Func<T, bool> match) where T : Control
        {
            // First throws when nothing matches, so a missing control fails the test; nested
            // containers are not searched.
            return parent.Controls.OfType<T>().First(match);
        }

        private void Click(string text)
        {
            Find<Button>(form, b => b.Text == text).PerformClick();
        }

        private ListView List
        {
            get { return form.Controls.OfType<ListView>().Single(); }
        }

        private string[] Names()
        {
            // Each row reads as its number column plus its file name, e.g. "1 a.png", so both
            // order and renumbering are checked.
            return List.Items.Cast<ListViewItem>().Select(it => it.Text + " " + it.SubItems[1].Text).ToArray();
        }

        private string Status
        {
            get { return form.Controls.OfType<Label>().Last().Text; }
        }

        private TextBox OutBox
        {
            get { return form.Controls.OfType<TextBox>().Single(); }
        }

        private void Drop(params string[] paths)
        {
            var e = new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0,
                                      DragDropEffects.Copy, DragDropEffects.Copy);
            // 窗口和列表共用的拖放处理
            MethodInfo onDrop = typeof(ImgToPdfForm).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new[] { typeof(object), typeof(DragEventArgs) }, null);
            // Calls the handler directly with the list as sender, so no real drag or mouse input
            // is needed.
            onDrop.Invoke(form, new object[] { List, e });
        }

        private void Select(params int[] rows)
        {
            // Unlisted rows are deselected, so the selection is exactly the given indices.
            foreach (ListViewItem it in List.Items) it.Selected = rows.Contains(it.Index);
        }

        // 按下按钮，在它弹出的模态对话框里操作；出错就关掉对话框，再把错误抛出
        private void ClickWithDialog(string text, Action<Form> act)
        {
            Exception error = null;
            // A Windows Forms timer ticks on the UI thread. The modal dialog's message loop keeps
            // it ticking while Click below is blocked.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                // Any open form other than the main window counts as the dialog. Until one
                // appears, the tick returns and the timer polls again 200 ms later.
                Form d = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                if (d == null) return;
                // Stopping first keeps a later tick from running the action twice.
                t.Stop();
                try { act(d); }
                catch (Exception ex) { error = ex; d.Close(); }
            };
            t.Start();
            Click(text);
            // Runs only after the dialog closes and Click returns, so a failed assertion inside
            // the dialog surfaces on the test's own call stack.
            if (error != null) throw error;
        }

        [Fact]
        public void MainOpensTheTitledWindow()
        {
            // The test's own window is closed so that Single below sees only the window Main
            // opens.
            form.Close();
            string title = null;
            EventHandler idle = null;
            // Idle fires once Main's message loop is waiting. The handler unhooks itself, records
            // the title if the window is shown, and closes the window so Application.Run returns.
            idle = (s, e) =>
            {
                Application.Idle -= idle;
                var w = Application.OpenForms.OfType<ImgToPdfForm>().Single();
                if (w.Visible) title = w.Text;
                w.Close();
            };
            Application.Idle += idle;
            typeof(ImgToPdfForm).Assembly.EntryPoint.Invoke(null, null);
            Assert.Equal("图片转 PDF - 绿色工具箱", title);
        }

        [Fact]
        public void AddDialogListsChosenPicturesOnly()
        {
            string a = Pic("a.png", 40, 30);
            File.WriteAllText(Path.Combine(Dir, "说明.txt"), "x");
            ClickWithDialog("添加图片…", d =>
            {
                var types = Find<ComboBox>(d, c => c.Text == "图片");
                Assert.Equal(new object[] { "图片", "所有文件" }, types.Items.Cast<object>());
                // Two quoted paths select both files; the form drops the text file, so only a.png
                // is listed.
                Find<ComboBox>(d, c => c != types && c.Text == "").Text =
                    "\"" + a + "\" \"" + Path.Combine(Dir, "说明.txt") + "\"";
                Find<Button>(d, b => b.Text == "Open").PerformClick();
            });

            Assert.Equal(new[] { "1 a.png" }, Names());
            // Tag keeps the full path, while the columns show the name, the pixel size "40 × 30"
            // and a size in KB.
            Assert.Equal(a, List.Items[0].Tag);
            Assert.Equal("40 × 30", List.Items[0].SubItems[2].Text);
            Assert.EndsWith(" KB", List.Items[0].SubItems[3].Text);
        }

        [Fact]
        public void FolderDialogAddsTopLevelPicturesInNaturalOrder()
        {
            // 对话框的目录树从“桌面”开始，用户目录在其中，所以图片放在用户目录下
            string name = Path.GetFileName(Dir);
            string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), name);
            try
            {
                Directory.CreateDirectory(Path.Combine(home, "子"));
                string pic = Pic("x.png", 4, 3);
                foreach (var n in new[] { "p10.png", "p2.png", "子/p1.png" })
                    File.Copy(pic, Path.Combine(home, n), true);
                File.WriteAllText(Path.Combine(home, "p3.txt"), "x");
                ClickWithDialog("整个文件夹", d =>
                {
                    var tree = d.Controls.OfType<TreeView>().Single();
                    TreeNode personal = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
                    personal.Expand();
                    tree.SelectedNode = personal.Nodes.Cast<TreeNode>().First(n => n.Text == name);
                    Find<Button>(d, b => b.Text == "OK").PerformClick();
                });
            }
            finally
            {
                // The folder is removed even if the dialog step fails; the list is already filled
                // by then.
                Directory.Delete(home, true);
            }

            // Only top-level pictures are added, p2 before p10; the text file and 子/p1.png are
            // left out.
            Assert.Equal(new[] { "1 p2.png", "2 p10.png" }, Names());
        }

        [Fact]
        public void DropAddsPicturesAndFolderTopLevelOnce()
        {
            Pic("夹/b10.png", 4, 3);
            Pic("夹/b2.jpg", 4, 3);
            Pic("夹/深/c.png", 4, 3);
            File.WriteAllText(Path.Combine(Dir, "夹", "b3.txt"), "x");
            string a = Pic("a.png", 4, 3), txt = Path.Combine(Dir, "a.txt");
            File.WriteAllText(txt, "x");

            // The folder yields b2.jpg then b10.png, skipping 深/c.png and b3.txt. a.txt is
            // ignored, and a.png is added once although it is dropped three times.
            Drop(Path.Combine(Dir, "夹"), a, txt, a);
            Drop(a);

            Assert.Equal(new[] { "1 b2.jpg", "2 b10.png", "3 a.png" }, Names());
        }

        [Fact]
        public void SortPutsNamesInNaturalOrder()
        {
            // The folder 甲 and letter case do not affect order, so img1, IMG2 and img10 follow
            // their numbers.
            Drop(Pic("img10.png", 4, 3), Pic("IMG2.png", 4, 3), Pic("甲/img1.png", 4, 3));
            Click("按名称排序");
            Assert.Equal(new[] { "1 img1.png", "2 IMG2.png", "3 img10.png" }, Names());
        }

        [Fact]
        public void UpAndDownMoveTheSelectedBlockAndStopAtTheEdges()
        {
            Drop(Pic("p1.png", 4, 3), Pic("p2.png", 4, 3), Pic("p3.png", 4, 3), Pic("p4.png", 4, 3));
            // Moving rows 1–2 up gives p2 p3 p1 p4, and the selection follows to rows 0 and 1. A
            // second up at the top changes nothing.
            Select(1, 2);
            Click("上移");
            Assert.Equal(new[] { "1 p2.png", "2 p3.png", "3 p1.png", "4 p4.png" }, Names());
            Assert.Equal(new[] { 0, 1 }, List.SelectedIndices.Cast<int>());

            Click("上移");
            Assert.Equal(new[] { "1 p2.png", "2 p3.png", "3 p1.png", "4 p4.png" }, Names());

            // Two downs move the block to rows 1–2, then 2–3, giving p1 p4 p2 p3. A third down at
            // the bottom is ignored.
            Click("下移");
            Click("下移");
            Assert.Equal(new[] { "1 p1.png", "2 p4.png", "3 p2.png", "4 p3.png" }, Names());
            Assert.Equal(new[] { 2, 3 }, List.SelectedIndices.Cast<int>());

            Click("下移");
            Assert.Equal(new[] { "1 p1.png", "2 p4.png", "3 p2.png", "4 p3.png" }, Names());
        }

        [Fact]
        public void RemoveTakesSelectedRowsAndClearEmptiesTheList()
        {
            Drop(Pic("p1.png", 4, 3), Pic("p2.png", 4, 3), Pic("p3.png", 4, 3), Pic("p4.png", 4, 3));
            Select(0, 2);
            Click("移除");
            // The remaining rows are renumbered, so p2 and p4 show as 1 and 2.
            Assert.Equal(new[] { "1 p2.png", "2 p4.png" }, Names());
            Click("清空");
            Assert.Empty(Names());
        }

        [Fact]
        public void BrowseFillsTheSaveBox()
        {
            string chosen = Path.Combine(Dir, "图片合并.pdf");
            ClickWithDialog("浏览…", d =>
            {
                // Find throws if the PDF filter is missing, so this line alone checks it; the name
                // box starts as 图片合并.pdf.
                Find<ComboBox>(d, c => c.Text == "PDF 文件");
                Find<ComboBox>(d, c => c.Text == "图片合并.pdf").Text = chosen;
                Find<Button>(d, b => b.Text == "Save").PerformClick();
            });
            Assert.Equal(chosen, OutBox.Text);
        }

        [Fact]
        public void GenerateReportsCheckedMistakesAndWritesNoFileOnFailure()
        {
            // The checks run in order: an empty list first, then a missing save path, then the
            // build itself.
            Click("生成 PDF");
            Assert.Equal("先添加图片。", Status);

            string bad = Path.Combine(Dir, "坏.png");
            File.WriteAllText(bad, "不是图片");
            Drop(Pic("a.png", 4, 3), bad);
            // The unreadable file is still listed, with 打不开 in the size column and a Firebrick row
            // colour.
            Assert.Equal("打不开", List.Items[1].SubItems[2].Text);
            Assert.Equal(Color.Firebrick, List.Items[1].ForeColor);
            Click("生成 PDF");
            Assert.Equal("先选保存位置。", Status);

            string outPath = Path.Combine(Dir, "out.pdf");
            OutBox.Text = outPath;
            Click("生成 PDF");
            // The build fails on the unreadable picture and leaves no output file behind.
            Assert.StartsWith("生成失败：", Status);
            Assert.False(File.Exists(outPath));
        }

        [Theory]
        [InlineData(0, 10.0)]
        [InlineData(1, 0.0)]
        [InlineData(2, 5.0)]
        [InlineData(3, 20.0)]
        public void GenerateFitsEachPictureInsideTheChosenMarginOnA4(int marginIndex, double marginMm)
        {
            Drop(Pic("wide.png", 400, 300), Pic("tall.png", 300, 400));
            // The margin box is the form's last ComboBox; indices 0 to 3 mean 10, 0, 5 and 20 mm.
            form.Controls.OfType<ComboBox>().Last().SelectedIndex = marginIndex;
            string outPath = Path.Combine(Dir, "a4.pdf");
            OutBox.Text = outPath;
            Click("生成 PDF");

            Assert.StartsWith("完成：共 2 页，文件 ", Status);
            Assert.EndsWith(" → " + outPath, Status);
            var doc = Read(outPath);
            // Millimetres become points by 72/25.4, so 10 mm is about 28.35 pt.
            double mg = marginMm * 72 / 25.4;
            for (int i = 0; i < 2; i++)
            {
                PdfPage page = doc.Pages[i];
                double pw = page.Width.Point, ph = page.Height.Point;
                // The wide picture gets landscape A4 (842×595 pt) and the tall one portrait.
                Assert.Equal(i == 0 ? 842 : 595, pw, 0);
                Assert.Equal(i == 0 ? 595 : 842, ph, 0);
                // 图片的放置：cm 的 w 0 0 h x y
                var cm = ContentReader.ReadContent(page).OfType<COperator>().Single(op => op.OpCode.Name == "cm");
                // Operands may be written as integers or reals, so both are read as doubles.
                double[] v = cm.Operands.Select(o => o is CInteger ? ((CInteger)o).Value : ((CReal)o).Value).ToArray();
                double w = v[0], h = v[3], x = v[4], y = v[5];
                Assert.Equal(i == 0 ? 4.0 / 3 : 3.0 / 4, w / h, 3);
                Assert.Equal(pw, w + 2 * x, 1);
                Assert.Equal(ph, h + 2 * y, 1);
                // Each picture is centred and fills the space inside the margin on its limiting
                // side. Example: 400×300 at 10 mm is limited by the height 595−56.7=538.3, so the
                // width is about 717.7, x about 62.1, and y equals the 28.35 margin.
                Assert.Equal(mg, Math.Min(x, y), 1);
            }
        }
    }
}
