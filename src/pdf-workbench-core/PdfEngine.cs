/*
 * Converts named paper sizes to PDF points and writes images into a new PDF, one image per page,
 * with each page sized by the PdfPageSize entry at the same index.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PdfWorkbench
{
    public struct PdfPageSize
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }

    internal static class PdfEngine
    {
        /// <summary>
        /// ISO sizes are given in millimetres and fall through to the conversion, so A4 becomes
        /// about 595.3 × 841.9 points. LETTER and LEGAL are already in points and return early. A
        /// null name or an unknown name throws.
        /// </summary>
        public static void Paper(string name, out double width, out double height)
        {
            switch ((name ?? "").Trim().ToUpperInvariant())
            {
                case "A3": width = 297; height = 420; break;
                case "A4": width = 210; height = 297; break;
                case "A5": width = 148; height = 210; break;
                case "B5": width = 176; height = 250; break;
                case "LETTER": width = 612; height = 792; return;
                case "LEGAL": width = 612; height = 1008; return;
                default: throw new ArgumentException("不支持的纸张尺寸：" + name);
            }
            width = width * 72 / 25.4; height = height * 72 / 25.4;
        }
    }

    internal static class PdfImageDocument
    {
        /// <summary>
        /// Empty or mismatched lists throw first. The file is saved only after every page is drawn,
        /// so a cancelled run writes nothing.
        /// </summary>
        public static void Write(string[] images, IList<PdfPageSize> sizes, string output, CancellationToken cancellation, bool fit)
        {
            if (images == null || images.Length == 0 || sizes == null || sizes.Count != images.Length) throw new ArgumentException("图片与页面尺寸数量不一致，未生成 PDF。");
            using (PdfDocument document = new PdfDocument())
            {
                for (int index = 0; index < images.Length; index++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    double width = sizes[index].Width, height = sizes[index].Height;
                    PdfPage page = document.AddPage();
                    page.Width = XUnit.FromPoint(width);
                    page.Height = XUnit.FromPoint(height);
                    using (XImage image = XImage.FromFile(images[index]))
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                    {
                        // With fit, a 1000 × 1000 image on a 595 × 842 page scales by 0.595 to 595
                        // × 595 and sits 123.5 down the page. Without fit, the image stretches to
                        // fill the page and both offsets are zero.
                        double scale = Math.Min(width / image.PixelWidth, height / image.PixelHeight);
                        double drawWidth = fit ? image.PixelWidth * scale : width, drawHeight = fit ? image.PixelHeight * scale : height;
                        graphics.DrawImage(image, (width - drawWidth) / 2, (height - drawHeight) / 2, drawWidth, drawHeight);
                    }
                }
                document.Save(output);
            }
        }
    }
}
