using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace PdfWorkbench.Tests
{
    // A fresh data root per test, and a photo of a light page on a darker background.
    public abstract class Fixture : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "pdfwb-" + Guid.NewGuid().ToString("N"));
        protected static readonly Point[] Page = { new Point(160, 70), new Point(620, 110), new Point(600, 540), new Point(130, 500) };

        protected Fixture() { Directory.CreateDirectory(Root); }

        protected string Photo(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (Bitmap bitmap = new Bitmap(800, 600))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(60, 55, 50));
                graphics.FillPolygon(new SolidBrush(Color.FromArgb(235, 232, 225)), Page);
                for (int line = 0; line < 8; line++) graphics.FillRectangle(Brushes.DimGray, 230, 170 + line * 40, 280, 8);
                bitmap.Save(path, ImageFormat.Jpeg);
            }
            return path;
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
