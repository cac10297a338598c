/*
 * Handles page-level work on PDFs: checking page sizes and rotations, rendering a one-page PNG
 * preview, and exporting a list of pages into a new PDF. A QuickPageRef with an empty SourcePath
 * stands for a blank page of the given size. Otherwise it points at a page of an existing PDF by
 * zero-based index. Previews render through Docnet under one process-wide lock, while export
 * copies pages with PdfSharp and publishes the result through PublishOutputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfWorkbench
{
    public sealed partial class QuickSession
    {
        /// <summary>
        /// The lock is static, so every session in the process renders only one page at a time
        /// through Docnet.
        /// </summary>
        private static readonly object PdfiumGate = new object();

        private static void CheckPaper(double width, double height)
        {
            // Sizes are in points and must lie in the range (0, 14400]. NaN fails every
            // comparison, so it is rejected too.
            if (!(width > 0 && width <= 14400 && height > 0 && height <= 14400)) throw new ArgumentException("页面尺寸无效：宽度和高度应大于 0 且不超过 14400 磅。");
        }

        private static int PageRotation(int rotation)
        {
            if (rotation % 90 != 0) throw new ArgumentException("页面旋转角度应为 90 的倍数。");
            // Normalises any multiple of 90 to 0, 90, 180 or 270. For example, -90 gives (-90 +
            // 360) % 360 = 270, and 450 gives 90.
            return (rotation % 360 + 360) % 360;
        }

        internal static List<QuickPageRef> CreateBlankPageReferences(List<QuickPageRef> templates, CancellationToken cancellation)
        {
            List<QuickPageRef> pages = new List<QuickPageRef>(templates.Count);
            foreach (QuickPageRef template in templates)
            {
                cancellation.ThrowIfCancellationRequested();
                CheckPaper(template.Width, template.Height);
                // Only size and rotation are kept. The empty SourcePath marks each copy as blank.
                pages.Add(new QuickPageRef { SourcePath = "", Width = template.Width, Height = template.Height, Rotation = PageRotation(template.Rotation) });
            }
            return pages;
        }

        internal string PreviewManagedPaper(QuickPageRef page, int width, CancellationToken cancellation)
        {
            if (width < 1 || width > 8192) throw new ArgumentException("预览宽度应在 1 至 8192 像素之间。");
            int rotation = PageRotation(page.Rotation);
            // turned is true for 90 and 270 degrees, where the page's width and height swap on
            // screen.
            bool blank = string.IsNullOrEmpty(page.SourcePath), turned = rotation % 180 != 0;
            if (blank) CheckPaper(page.Width, page.Height);
            string output = Path.Combine(new JobContext(null, null, cancellation, root, workerEngineRoot).TempDirectory, "page-preview.png");
            using (Bitmap rendered = blank ? null : RenderSourcePage(ScanPlainPath(page.SourcePath), page.PageIndex, width, turned))
            {
                if (rotation != 0 && rendered != null) rendered.RotateFlip(rotation == 90 ? RotateFlipType.Rotate90FlipNone : rotation == 180 ? RotateFlipType.Rotate180FlipNone : RotateFlipType.Rotate270FlipNone);
                // The height follows the rendered bitmap or, for a blank page, the size ratio
                // (swapped when turned). For example, a 595 × 842 point page at 90 degrees with
                // width 400 gives 400 × 283. The height is held between 1 and 65535.
                double ratio = rendered != null ? (double)rendered.Height / rendered.Width : turned ? page.Width / page.Height : page.Height / page.Width;
                using (Bitmap paper = new Bitmap(width, Math.Max(1, Math.Min(65535, (int)Math.Round(width * ratio))), PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(paper))
                    {
                        graphics.Clear(Color.White);
                        // Drawing onto a white 24-bit image removes any transparency from the
                        // rendered page.
                        if (rendered != null) graphics.DrawImage(rendered, 0, 0, paper.Width, paper.Height);
                    }
                    cancellation.ThrowIfCancellationRequested();
                    paper.Save(ScanIoPath(output), ImageFormat.Png);
                }
            }
            return output;
        }

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. The file is read once. A first pass
        /// at scale 1.0 checks the page index and measures the side that will be horizontal after
        /// rotation. The second pass renders at width divided by that side, for example 306 / 612 =
        /// 0.5.
        /// </summary>
        private static Bitmap RenderSourcePage(string path, int index, int width, bool turned)
        {
            byte[] data = File.ReadAllBytes(ScanIoPath(path));
            lock (PdfiumGate)
            {
                double scale;
                using (IDocReader probe = DocLib.Instance.GetDocReader(data, new PageDimensions(1.0)))
                {
                    if (index < 0 || index >= probe.GetPageCount()) throw new ArgumentException("页码超出范围：" + Path.GetFileName(path) + " 第 " + (index + 1) + " 页。");
                    using (IPageReader page = probe.GetPageReader(index)) scale = (double)width / Math.Max(1, turned ? page.GetPageHeight() : page.GetPageWidth());
                }
                using (IDocReader document = DocLib.Instance.GetDocReader(data, new PageDimensions(scale)))
                using (IPageReader page = document.GetPageReader(index))
                {
                    int pixelWidth = page.GetPageWidth(), pixelHeight = page.GetPageHeight();
                    Bitmap bitmap = new Bitmap(pixelWidth, pixelHeight, PixelFormat.Format32bppArgb);
                    BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, pixelWidth, pixelHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    byte[] pixels = page.GetImage();
                    // Pixels are copied row by row because the bitmap's stride can be wider than 4
                    // bytes times the pixel width.
                    for (int row = 0; row < pixelHeight; row++) Marshal.Copy(pixels, row * pixelWidth * 4, locked.Scan0 + row * locked.Stride, pixelWidth * 4);
                    bitmap.UnlockBits(locked);
                    return bitmap;
                }
            }
        }

        /// <summary>
        /// Only exportPages is accepted. Pages go into one temporary PDF in list order. Each source
        /// PDF is opened once per call and reused for its later pages. The finished file is
        /// published under the anchor's name.
        /// </summary>
        internal QuickResult ExecutePageOperation(string operation, Dictionary<string, object> args, List<QuickPageRef> pages, string anchor, Dictionary<string, object> settings, OutputExecutionPolicy policy, IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            if (operation != "exportPages") throw new ArgumentException("不支持的页面操作：" + operation);
            List<string> warnings = new List<string>();
            JobContext context = NewJobContext(progress, warnings, cancellation);
            string output = Path.Combine(context.TempDirectory, "pages.pdf");
            Dictionary<string, PdfDocument> sources = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);
            using (PdfDocument document = new PdfDocument())
            {
                for (int index = 0; index < pages.Count; index++)
                {
                    cancellation.ThrowIfCancellationRequested();
                    QuickPageRef page = pages[index];
                    PdfPage added; PdfDocument source;
                    if (string.IsNullOrEmpty(page.SourcePath))
                    {
                        CheckPaper(page.Width, page.Height);
                        added = document.AddPage();
                        added.Width = XUnit.FromPoint(page.Width);
                        added.Height = XUnit.FromPoint(page.Height);
                    }
                    else
                    {
                        string path = ScanPlainPath(page.SourcePath);
                        if (!sources.TryGetValue(path, out source)) sources[path] = source = PdfReader.Open(ScanIoPath(path), PdfDocumentOpenMode.Import);
                        if (page.PageIndex < 0 || page.PageIndex >= source.PageCount) throw new ArgumentException("页码超出范围：" + Path.GetFileName(path) + " 第 " + (page.PageIndex + 1) + " 页。");
                        added = document.AddPage(source.Pages[page.PageIndex]);
                    }
                    // The requested rotation adds to any rotation the copied page already has; for
                    // example, 270 plus 180 gives 90.
                    added.Rotate = (added.Rotate + PageRotation(page.Rotation)) % 360;
                    // Progress runs up to 90 percent over the pages, so page 3 of 10 reports 27.
                    context.Progress((index + 1) * 90 / pages.Count, "导出页面 " + (index + 1) + " / " + pages.Count);
                }
                document.Save(ScanIoPath(output));
            }
            return new QuickResult { Outputs = PublishOutputs(new[] { output }, new[] { anchor }, operation, args, policy, warnings.Add, cancellation), Warnings = warnings };
        }
    }

    public sealed class QuickPageRef
    {
        public string SourcePath { get; set; }
        public int PageIndex { get; set; }
        public int Rotation { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// A memberwise copy is fully independent, because every member is a string or a number.
        /// </summary>
        public QuickPageRef Clone() { return (QuickPageRef)MemberwiseClone(); }
    }
}
