/*
 * Keeps one Markdown draft as a JSON file under the data root. Reads and writes share one lock, so
 * a load never sees a half-done save. A missing file loads as empty text.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWorkbench
{
    internal sealed class QuickMarkdownDraftStore
    {
        private readonly string path;
        private readonly object gate = new object();

        internal QuickMarkdownDraftStore(string dataRoot) { path = Path.Combine(dataRoot, "markdown-draft.json"); }

        internal QuickMarkdownDraftRecord Load(CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            lock (gate)
                return new QuickMarkdownDraftRecord { Text = File.Exists(path) ? QuickSession.StringValue(QuickSession.ReadObject(path, 67108864), "Text", "") : "" };
        }

        internal Task SaveAsync(QuickMarkdownDraftRecord draft, CancellationToken cancellation)
        {
            // Text is copied before the background write starts, and a null text becomes empty. If
            // the token is already cancelled, the write never starts.
            QuickMarkdownDraftRecord copy = new QuickMarkdownDraftRecord { Text = draft.Text ?? "" };
            return Task.Run(() => { lock (gate) QuickSession.WriteAtomic(path, copy, true, cancellation); }, cancellation);
        }
    }

    internal sealed class QuickMarkdownDraftRecord
    {
        public string Text { get; set; }
    }
}
