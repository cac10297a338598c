using System;
using System.Collections.Generic;
using System.IO;

namespace PdfWorkbench
{
    // Follows root/settings.json so that a change saved by another window reaches this one.
    public sealed class QuickSettingsSync : IDisposable
    {
        private readonly QuickSession session;
        private readonly FileSystemWatcher watcher;

        public event Action<Dictionary<string, object>> Changed;

        internal QuickSettingsSync(QuickSession session)
        {
            this.session = session;
            watcher = new FileSystemWatcher(session.DataRoot, "settings.json") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Renamed += OnChanged;
            watcher.EnableRaisingEvents = true;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            Dictionary<string, object> values;
            if (!File.Exists(Path.Combine(session.DataRoot, "settings.json"))) return;  // moved aside by a replace in progress
            try
            {
                session.ReloadSettingsAfterSync();
                values = session.StoredSettingsForSync();
            }
            catch (IOException) { return; }  // A write still in progress is followed by its own event.
            catch (ObjectDisposedException) { return; }
            Action<Dictionary<string, object>> changed = Changed;
            if (changed != null) changed(values);
        }

        public void Dispose()
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }
}
