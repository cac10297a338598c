/*
 * Holds the session's fixed paths, its saved settings and its disposal state. The constructor
 * creates the data root and loads settings.json at once. Dependency locations and settings
 * snapshots are read from the loaded map under settingsGate. Dispose sets the disposed flag once,
 * then releases settings sync and temporary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PdfWorkbench
{
    public sealed partial class QuickSession
    {
        private readonly string root, eventPrefix, workerEngineRoot;
        private readonly object settingsGate = new object(), settingsSyncGate = new object(), markdownDraftStorageGate = new object();
        private QuickSettingsSync settingsSync;
        private QuickMarkdownDraftStore markdownDraftStorage;
        private Dictionary<string, object> savedSettings;
        private volatile bool disposed;

        /// <summary>
        /// The root is made absolute first, so every path derived from it, including scan-worker,
        /// is absolute. Like initialization starts pending only when eventPrefix contains text.
        /// </summary>
        public QuickSession(string root, string eventPrefix)
        {
            this.root = Path.GetFullPath(root);
            this.eventPrefix = eventPrefix;
            workerEngineRoot = Path.Combine(this.root, "scan-worker");
            Directory.CreateDirectory(ScanIoPath(this.root));
            LoadSettings();
            LikeInitializationPending = !string.IsNullOrWhiteSpace(eventPrefix);
        }

        public string DataRoot { get { return root; } }
        internal QuickSettings Settings { get; private set; }
        internal bool LikeInitializationPending { get; private set; }
        internal bool LikeInitializationFailed { get; private set; }
        internal bool LikeAvailable { get; private set; }

        private string scanDependencyShare { get { return ShareSetting("scanDependencyShare"); } }
        private string scanAiDependencyShare { get { return ShareSetting("scanAiDependencyShare"); } }
        private string scanShadowDependencyShare { get { return ShareSetting("scanShadowDependencyShare"); } }

        private string ShareSetting(string key)
        {
            string value;
            lock (settingsGate) value = StringValue(savedSettings, key, "").Trim();
            // A missing or blank entry falls back to a dependencies folder beside the application.
            return value.Length > 0 ? value : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dependencies");
        }

        internal void LoadSettings()
        {
            string file = Path.Combine(root, "settings.json");
            // settings.json is limited to 1 MiB, and a missing file gives empty settings.
            savedSettings = File.Exists(file) ? ReadObject(file, 1048576) : new Dictionary<string, object>();
            Settings = new QuickSettings { LikeHidden = HasHiddenMarker(savedSettings) };
        }

        internal Dictionary<string, object> SnapshotSettings()
        {
            lock (settingsGate) return StoredSettingsForSync();
        }

        internal static bool HasHiddenMarker(IDictionary<string, object> map) { return BooleanValue(map, "likeHidden", false); }

        internal string SettingsMutexName() { return SettingsMutexName(root); }

        /// <summary>
        /// The name is derived from the root alone, so sessions in different processes that use the
        /// same data root share it.
        /// </summary>
        internal static string SettingsMutexName(string root) { return "PdfWorkbench.Settings." + OutputIdentityHash(root); }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException("QuickSession");
        }

        public void Dispose()
        {
            // The flag is set under a lock, so only the first call runs the cleanup, which happens
            // outside the lock. The field is volatile so that ThrowIfDisposed on other threads
            // sees the change.
            lock (settingsSyncGate)
            {
                if (disposed) return;
                disposed = true;
            }
            DisposeSettingsSync();
            JobContext.RemoveTemporary(root);
        }
    }

    internal sealed class QuickSettings
    {
        public bool LikeHidden { get; set; }
    }
}
