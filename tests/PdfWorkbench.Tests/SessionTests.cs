using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class SessionTests : Fixture
    {
        [Fact]
        public async Task ExportsPagesAndBlankPagesAndPreviewsPaper()
        {
            string source = Path.Combine(Root, "two.pdf");
            using (PdfDocument document = new PdfDocument())
            {
                document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(500);
                document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(300);
                document.Save(source);
            }
            using (QuickSession session = new QuickSession(Path.Combine(Root, "data"), null))
            {
                List<QuickPageRef> blank = await session.CreateBlankPageReferencesAsync(new[] { new QuickPageRef { Width = 595.28, Height = 841.89 }, new QuickPageRef { Width = 419.53, Height = 595.28 } }, CancellationToken.None);
                Assert.Equal(new[] { "", "" }, blank.Select(page => page.SourcePath));
                Assert.Contains("页面尺寸无效", (await Assert.ThrowsAsync<ArgumentException>(() => session.CreateBlankPageReferencesAsync(new[] { new QuickPageRef() }, CancellationToken.None))).Message);

                QuickPageRef[] pages = { new QuickPageRef { SourcePath = source, PageIndex = 1 }, blank[1], new QuickPageRef { SourcePath = source, PageIndex = 0, Rotation = 90 } };
                QuickResult result = await session.ExecutePageOperationAsync("exportPages", null, pages, source, null, CancellationToken.None);
                Assert.Equal(Path.Combine(Root, "two_导出页面.pdf"), result.Outputs.Single());
                using (PdfDocument exported = PdfReader.Open(result.Outputs[0], PdfDocumentOpenMode.Import))
                {
                    Assert.Equal(new[] { 300d, 419.53, 500d }, exported.Pages.Cast<PdfPage>().Select(page => Math.Round(page.Width.Point, 2)));
                    Assert.Equal(new[] { 0, 0, 90 }, exported.Pages.Cast<PdfPage>().Select(page => page.Rotate));
                }
                await Assert.ThrowsAsync<ArgumentException>(() => session.ExecutePageOperationAsync("mergePages", null, pages, source, null, CancellationToken.None));

                string preview = await session.PreviewManagedPaperAsync(new QuickPageRef { Width = 841.89, Height = 595.28 }, 400, CancellationToken.None);
                using (Bitmap image = new Bitmap(preview))
                {
                    Assert.Equal(400, image.Width);
                    Assert.InRange(image.Height, 280, 285);
                }
            }
        }

        [Fact]
        public async Task KeepsSettingsLikeStateAndDrafts()
        {
            string data = Path.Combine(Root, "data"), prefix = Path.Combine(Root, "launch");
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "settings.json"), "{\"theme\":\"dark\",\"custom\":1}");
            File.WriteAllText(prefix + ".like.init.result", "{\"status\":\"READY\",\"likeAvailable\":true,\"likeHidden\":true}");
            using (QuickSession session = new QuickSession(data, prefix))
            {
                Dictionary<string, object> stored = session.StoredSettingsForSync();
                Assert.Equal("dark", stored["theme"]);
                Assert.Equal("rename", stored["conflict"]);

                Dictionary<string, object> like;
                Assert.True(session.TryReadLikeInitialization(out like));
                Assert.True(session.CompleteLikeInitialization(like));
                Assert.True(session.LikeAvailable);
                Assert.False(session.LikeInitializationFailed);

                TaskCompletionSource<Dictionary<string, object>> changed = new TaskCompletionSource<Dictionary<string, object>>();
                session.SettingsSync.Changed += values => changed.TrySetResult(values);
                using (QuickSession other = new QuickSession(data, null)) other.PersistMergedLikeHidden();
                Assert.Same(changed.Task, await Task.WhenAny(changed.Task, Task.Delay(10000)));
                Dictionary<string, object> synced = await changed.Task;
                Assert.Equal(true, synced["likeHidden"]);
                Assert.Equal(1, synced["custom"]);

                Assert.Equal("", (await session.LoadMarkdownDraftAsync(CancellationToken.None)).Text);
                await session.SaveMarkdownDraftAsync(new QuickMarkdownDraftRecord { Text = "# 草稿" }, CancellationToken.None);
            }
            using (QuickSession session = new QuickSession(data, prefix + "-unknown"))
            {
                Assert.Equal("# 草稿", (await session.LoadMarkdownDraftAsync(CancellationToken.None)).Text);
                Assert.False(session.CompleteLikeInitialization(new Dictionary<string, object> { { "status", "BROKEN" } }));
                Assert.True(session.LikeInitializationFailed);
            }
        }
    }
}
