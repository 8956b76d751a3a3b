/*
 * Tests ImgToPdfForm.Build and NaturalNameComparer without opening the window. Each test draws
 * pictures into the temp folder, builds a PDF, then reopens it with PdfSharp to check page sizes,
 * document info and the embedded image object. FirstPagePicture decodes that image back into a
 * Bitmap so pixel positions can be checked.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using Xunit;

namespace GreenToolbox.Tests
{
    public class BuildTests : Pictures
    {
        // 页面上那张图（图像 XObject）
        private static PdfDictionary ImageOf(PdfPage page)
        {
            // Takes the first entry of the page's /XObject resources, so it assumes each page
            // carries exactly one image.
            var xobjects = page.Resources.Elements.GetDictionary("/XObject");
            return (PdfDictionary)((PdfReference)xobjects.Elements.Values.First()).Value;
        }

        // 解出 PDF 第一页里嵌的 JPG
        private static Bitmap FirstPagePicture(string pdf)
        {
            // The raw stream bytes are decoded as a bitmap; the first test asserts that these
            // streams use /DCTDecode.
            return new Bitmap(new MemoryStream(ImageOf(Read(pdf).Pages[0]).Stream.Value));
        }

        [Fact]
        public void PictureSizedPagesKeepOrderAndCarryTitleAndCreator()
        {
            string outPath = Path.Combine(Dir, "相册.pdf");
            var files = new List<string> { Pic("a.png", 800, 600), Pic("b.jpg", 200, 400) };

            // Build returns 2 for the two inputs. The pages measure 0.75 points per pixel, so
            // 800×600 gives 600×450 and 200×400 gives 150×300.
            Assert.Equal(2, ImgToPdfForm.Build(files, outPath, 1, 10, true));

            var doc = Read(outPath);
            Assert.Equal(2, doc.PageCount);
            Assert.Equal(600, doc.Pages[0].Width.Point, 1);
            Assert.Equal(450, doc.Pages[0].Height.Point, 1);
            Assert.Equal(150, doc.Pages[1].Width.Point, 1);
            Assert.Equal(300, doc.Pages[1].Height.Point, 1);
            Assert.Equal("/DCTDecode", ImageOf(doc.Pages[0]).Elements.GetName("/Filter"));
            // The title is the output file name without its extension.
            Assert.Equal("相册", doc.Info.Title);
            Assert.Equal("绿色工具箱", doc.Info.Creator);
        }

        /// <summary>
        /// With shrink on, 4000×1000 is scaled by 3000/4000 to 3000×750, which keeps the ratio.
        /// With shrink off, it stays 4000×1000.
        /// </summary>
        [Theory]
        [InlineData(true, 3000, 750)]
        [InlineData(false, 4000, 1000)]
        public void ShrinkBringsTheLongerSideDownTo3000(bool shrink, int w, int h)
        {
            string outPath = Path.Combine(Dir, "big.pdf");
            ImgToPdfForm.Build(new List<string> { Pic("big.png", 4000, 1000) }, outPath, 1, 0, shrink);

            var img = ImageOf(Read(outPath).Pages[0]);
            Assert.Equal(w, img.Elements.GetInteger("/Width"));
            Assert.Equal(h, img.Elements.GetInteger("/Height"));
        }

        // 在 SOI 后插入最小的 Intel 字节序 EXIF，只含方向标 0x0112
        private static void SetOrientation(string jpg, byte orientation)
        {
            byte[] data = File.ReadAllBytes(jpg);
            byte[] app1 =
            {
                0xFF, 0xE1, 0x00, 0x22, (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0,
                (byte)'I', (byte)'I', 0x2A, 0x00, 0x08, 0x00, 0x00, 0x00,
                0x01, 0x00,
                0x12, 0x01, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00, orientation, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00
            };
            // Rewrites the file as its first two bytes, then the new segment, then the rest, so
            // the segment sits right after the start marker.
            using (var fs = File.Create(jpg))
            {
                fs.Write(data, 0, 2);
                fs.Write(app1, 0, app1.Length);
                fs.Write(data, 2, data.Length - 2);
            }
        }

        /// <summary>
        /// The source is 40×20 with red on the left. Orientation 3 keeps the size and moves red
        /// right, to (30,10). Orientation 6 gives 20×40 with red on top, at (10,10). Orientation 8
        /// gives 20×40 with red at the bottom, at (10,30).
        /// </summary>
        [Theory]
        [InlineData(3, 40, 20, 30, 10)]
        [InlineData(6, 20, 40, 10, 10)]
        [InlineData(8, 20, 40, 10, 30)]
        public void ExifOrientationIsTurnedUpright(byte orientation, int w, int h, int redX, int redY)
        {
            string jpg = Pic("phone.jpg", 40, 20);
            SetOrientation(jpg, orientation);
            string outPath = Path.Combine(Dir, "phone.pdf");
            ImgToPdfForm.Build(new List<string> { jpg }, outPath, 1, 0, true);

            using (var bmp = FirstPagePicture(outPath))
            {
                Assert.Equal(w, bmp.Width);
                Assert.Equal(h, bmp.Height);
                Color c = bmp.GetPixel(redX, redY);
                Assert.True(c.R > 200 && c.B < 80, "红色那半边不在预期位置：" + c);
            }
        }

        [Theory]
        [InlineData("logo.png")]
        [InlineData("logo.gif")]
        public void TransparentAreasComeOutWhite(string name)
        {
            string path = Path.Combine(Dir, name);
            if (name.EndsWith(".gif"))
            {
                // 1×1 的 GIF，唯一的像素用透明色（调色板第 2 项，黑色）
                File.WriteAllBytes(path, new byte[]
                {
                    (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 1, 0, 1, 0, 0x80, 0, 0,
                    0xFF, 0, 0, 0, 0, 0,
                    0x21, 0xF9, 4, 1, 0, 0, 1, 0,
                    0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0,
                    2, 2, 0x4C, 0x01, 0, 0x3B
                });
            }
            else
            {
                // 左半红，右半透明
                Pic(name, 40, 20, Color.Transparent);
            }
            string outPath = Path.Combine(Dir, "logo.pdf");
            ImgToPdfForm.Build(new List<string> { path }, outPath, 1, 0, true);

            using (var bmp = FirstPagePicture(outPath))
            {
                // The bottom-right pixel lies in the PNG's transparent half and is the GIF's only
                // pixel, so in both cases it must come out white.
                Color c = bmp.GetPixel(bmp.Width - 1, bmp.Height - 1);
                Assert.True(c.R > 200 && c.G > 200 && c.B > 200, "透明处不是白色：" + c);
                // Skipped for the 1×1 GIF, which has no red half.
                if (bmp.Width > 1) Assert.True(bmp.GetPixel(0, 0).G < 80, "红色那半边没画上");
            }
        }

        [Fact]
        public void NaturalNameComparerSortsLikePeopleRead()
        {
            // Only the file name counts, so z/a1.png leads and x/img10.png ends. Case is ignored
            // and digit runs compare by value, so Img1 and IMG2 come before img10.
            var names = new List<string> { "x/img10.png", "IMG2.png", "a01.png", "z/a1.png", "b.png", "Img1.png" };
            names.Sort(new NaturalNameComparer());
            Assert.Equal(new[] { "z/a1.png", "a01.png", "b.png", "Img1.png", "IMG2.png", "x/img10.png" }, names);
        }
    }
}
