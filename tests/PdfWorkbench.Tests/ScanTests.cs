using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class ScanTests : Fixture
    {
        static Dictionary<string, object> Args(params object[] pairs)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
            return args;
        }

        [Fact]
        public async Task DetectsThePageAndRendersItsEffect()
        {
            string photo = Photo(Path.Combine(Root, "in", "photo.jpg"));
            using (QuickSession session = new QuickSession(Path.Combine(Root, "data"), null))
            {
                ScanPreviewResult classic = await session.ScanDetectAsync(photo, Args("detectMode", "classic"), CancellationToken.None);
                Assert.True(classic.Detected);
                Assert.Equal(800, classic.Width);
                Assert.True(File.Exists(classic.SourcePreviewPath));
                for (int i = 0; i < 4; i++)
                {
                    Assert.InRange(classic.Corners[i][0] * 800, Page[i].X - 12, Page[i].X + 12);
                    Assert.InRange(classic.Corners[i][1] * 600, Page[i].Y - 12, Page[i].Y + 12);
                }

                ScanPreviewResult auto = await session.ScanDetectAsync(photo, Args("detectMode", "auto"), CancellationToken.None);
                Assert.Contains(auto.Warnings, warning => warning.Contains("传统边缘定位"));
                Assert.Equal(4, auto.Corners.Length);

                ScanPreviewResult full = await session.ScanDetectAsync(photo, Args("detectMode", "full"), CancellationToken.None);
                Assert.Equal(new[] { new[] { 0d, 0d }, new[] { 1d, 0d }, new[] { 1d, 1d }, new[] { 0d, 1d } }, full.Corners);

                ScanPreviewResult effect = await session.ScanRenderAsync(photo, classic.Corners, Args("scanStyle", "paper"), CancellationToken.None);
                using (Bitmap image = new Bitmap(effect.OutputPath))
                {
                    Assert.InRange(image.Width, 440, 500);  // the page's top and bottom edges are about 462 and 470 pixels
                    Assert.InRange(image.Height, 410, 460);
                }

                ScanPreviewResult bw = await session.ScanRenderAsync(photo, classic.Corners, Args("scanStyle", "bw"), CancellationToken.None);
                using (Bitmap image = new Bitmap(bw.OutputPath))
                {
                    int extreme = 0, total = 0;
                    for (int y = 0; y < image.Height; y += 4)
                        for (int x = 0; x < image.Width; x += 4, total++)
                        {
                            Color pixel = image.GetPixel(x, y);
                            if (pixel.R == pixel.G && pixel.G == pixel.B && (pixel.R < 50 || pixel.R > 205)) extreme++;
                        }
                    Assert.True(extreme > total * 0.95);
                }

                ArgumentException refused = await Assert.ThrowsAsync<ArgumentException>(() => session.ScanRenderAsync(photo, classic.Corners, Args("scanStyle", "custom", "strength", 150), CancellationToken.None));
                Assert.Equal("扫描参数 strength 超出范围。", refused.Message);
            }
            Assert.Empty(Directory.GetDirectories(Path.Combine(Root, "data", "temp")));
        }

        [Fact]
        public async Task ExportsEnhancedImagesAndOnePdf()
        {
            string first = Photo(Path.Combine(Root, "in", "a.jpg")), second = Photo(Path.Combine(Root, "in", "sub", "b.jpg"));
            File.WriteAllText(Path.Combine(Root, "in", "notes.txt"), "not an image");
            string output = Path.Combine(Root, "out");
            using (QuickSession session = new QuickSession(Path.Combine(Root, "data"), null))
            {
                IList<string> inputs = session.ExpandScanInputs(new[] { Path.Combine(Root, "in"), first }, true, CancellationToken.None);
                Assert.Equal(new[] { first, second }, inputs);
                Assert.Equal(new[] { first }, session.ExpandScanInputs(new[] { Path.Combine(Root, "in") }, false, CancellationToken.None));

                double[][] corners = { new[] { 0.2, 0.12 }, new[] { 0.77, 0.18 }, new[] { 0.75, 0.9 }, new[] { 0.16, 0.83 } };
                Dictionary<string, object> args = Args("outputDirectory", output, "format", "png", "scanCornersByPath", Args(first, corners, second, corners));
                QuickResult images = await session.ExecuteOperationAsync("scanEnhanceImage", args, inputs, null, CancellationToken.None);
                Assert.Equal(new[] { Path.Combine(output, "a_扫描增强.png"), Path.Combine(output, "b_扫描增强.png") }, images.Outputs);
                QuickResult again = await session.ExecuteOperationAsync("scanEnhanceImage", args, new[] { first }, null, CancellationToken.None);
                Assert.Equal(Path.Combine(output, "a_扫描增强 (2).png"), again.Outputs.Single());
                QuickResult chosen = await session.ExecuteOperationAsync("scanEnhanceImage", Args("outputSaveFile", Path.Combine(output, "chosen.png"), "scanCornersByPath", args["scanCornersByPath"]), new[] { first }, null, CancellationToken.None);
                Assert.Equal(0x89, File.ReadAllBytes(chosen.Outputs.Single())[0]);  // PNG, as the chosen name says

                args["paper"] = "A4";
                QuickResult a4 = await session.ExecuteOperationAsync("scanEnhancePdf", args, inputs, null, CancellationToken.None);
                using (PdfSharp.Pdf.PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(a4.Outputs.Single(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(2, pdf.PageCount);
                    Assert.Equal(841.89, pdf.Pages[0].Width.Point, 1);  // a landscape page turns A4 sideways
                    Assert.Equal(595.28, pdf.Pages[0].Height.Point, 1);
                }
                args["paper"] = "original"; args["dpi"] = 72;
                QuickResult original = await session.ExecuteOperationAsync("scanEnhancePdf", args, new[] { first }, null, CancellationToken.None);
                using (PdfSharp.Pdf.PdfDocument pdf = PdfSharp.Pdf.IO.PdfReader.Open(original.Outputs.Single(), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                using (Bitmap page = new Bitmap(images.Outputs[0]))
                    Assert.Equal(page.Width, pdf.Pages[0].Width.Point, 0);

                args["paper"] = "A9";
                Assert.Contains("A9", (await Assert.ThrowsAsync<ArgumentException>(() => session.ExecuteOperationAsync("scanEnhancePdf", args, inputs, null, CancellationToken.None))).Message);
                args["format"] = "gif";
                Assert.Equal("扫描图片格式应为 JPG 或 PNG。", (await Assert.ThrowsAsync<ArgumentException>(() => session.ExecuteOperationAsync("scanEnhanceImage", args, inputs, null, CancellationToken.None))).Message);
            }
        }
    }
}
