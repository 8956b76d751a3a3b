/*
 * Starts the application with visual styles and runs the picture-to-PDF window until it closes.
 */
using System;
using System.Windows.Forms;

namespace GreenToolbox
{
    /// <summary>
    /// 程序入口：打开图片转 PDF 窗口。
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ImgToPdfForm());
        }
    }
}
