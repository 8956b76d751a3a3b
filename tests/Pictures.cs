/*
 * Gives each test its own temp folder, draws test pictures on demand, reopens generated PDFs and
 * deletes the folder afterwards. The assembly runs its tests one at a time, because the form tests
 * look through the shared set of open forms.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GreenToolbox.Tests
{
    /// <summary>
    /// 每个测试一个临时文件夹，图片在运行时画出来。
    /// </summary>
    public abstract class Pictures : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, and the GUID keeps every folder distinct.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "imgtopdf-test-" + Guid.NewGuid().ToString("N"));

        protected Pictures()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>
        /// 左半红、右半蓝（或给定颜色）的图片，按扩展名存 PNG 或 JPG。
        /// </summary>
        protected string Pic(string name, int w, int h, Color? right = null)
        {
            string path = Path.Combine(Dir, name);
            // Creates subfolders for names such as "夹/b10.png".
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var bmp = new Bitmap(w, h))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(right ?? Color.Blue);
                    // The red half uses integer division: for width 40, columns 0–19 are red and
                    // the rest keep the right colour.
                    g.FillRectangle(Brushes.Red, 0, 0, w / 2, h);
                }
                // Any name not ending in .jpg is saved as PNG.
                bmp.Save(path, path.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return path;
        }

        // 读回生成的 PDF
        protected static PdfDocument Read(string path)
        {
            return PdfReader.Open(path, PdfDocumentOpenMode.Import);
        }

        public virtual void Dispose()
        {
            // Errors while deleting the folder are ignored.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
