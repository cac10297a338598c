using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PdfWorkbench.Tests
{
    public class ResourceTests : Fixture
    {
        static readonly string[] AiFiles = { "Microsoft.ML.OnnxRuntime.dll", "onnxruntime.dll", "onnxruntime_providers_shared.dll", "models/lc100.onnx", "msvcp140.dll", "msvcp140_1.dll", "vcruntime140.dll", "vcruntime140_1.dll" };

        [Fact]
        public async Task InstallsSetsLocalRemovesAndFetchesTheAiArchive()
        {
            string pack = Path.Combine(Root, "pack"), share = Path.Combine(Root, "share"), data = Path.Combine(Root, "data");
            foreach (string name in AiFiles) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(pack, name))); File.WriteAllText(Path.Combine(pack, name), name); }
            Directory.CreateDirectory(share); Directory.CreateDirectory(data);
            ZipFile.CreateFromDirectory(pack, Path.Combine(share, "scan-ai.zip"));

            Assert.Null(ScanAiResources.Find(data));
            string installed = ScanAiResources.Import(data, Path.Combine(share, "scan-ai.zip"), CancellationToken.None, null);
            Assert.Equal(installed, ScanAiResources.Find(data));
            Assert.Equal(true, ScanAiResources.GetStatus(data)["installed"]);
            File.AppendAllText(Path.Combine(installed, "models", "lc100.onnx"), "changed");
            Assert.Null(ScanAiResources.Find(data));

            Assert.Throws<System.InvalidOperationException>(() => ScanAiResources.SetLocal(data, share, CancellationToken.None));
            ScanAiResources.SetLocal(data, pack, CancellationToken.None);
            Assert.Equal(pack, ScanAiResources.Find(data));
            Assert.Equal(true, ScanAiResources.GetStatus(data)["local"]);
            ScanAiResources.Remove(data, CancellationToken.None);
            Assert.Null(ScanAiResources.Find(data));
            Assert.True(Directory.Exists(pack));

            Assert.Equal(Path.Combine(data, "scan-ai"), ScanAiResources.Ensure(data, share, CancellationToken.None, null));
            ScanAiResources.Remove(data, CancellationToken.None);
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:48123/deps/");
                listener.Start();
                Task serve = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] body = File.ReadAllBytes(Path.Combine(share, context.Request.Url.Segments[2]));
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                Assert.Equal(Path.Combine(data, "scan-ai"), ScanAiResources.Ensure(data, "http://127.0.0.1:48123/deps", CancellationToken.None, null));
                await serve;
            }
            Assert.Equal("models/lc100.onnx", File.ReadAllText(Path.Combine(data, "scan-ai", "models", "lc100.onnx")));
        }
    }
}
