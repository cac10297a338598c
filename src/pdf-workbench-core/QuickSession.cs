/*
 * Confines output writes to a chosen folder, keeps the likeHidden setting in step across windows
 * and runs the scan-enhancement helper for previews and batch exports. Output paths are made
 * canonical, held inside the selected directory and checked for reparse-point links before any
 * write. A named mutex together with settingsGate orders settings writes between processes and
 * threads. The public async entry points copy their inputs on the calling thread and pass only
 * those copies to Task.Run. RunScanHelper is the shared core: it prepares resources, writes a JSON
 * request, starts the worker process and checks its JSON response before returning paths inside
 * the job's temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace PdfWorkbench
{
    public sealed partial class QuickSession : IDisposable
    {
        /// <summary>
        /// Resolves a file name against an output folder and accepts it only when it lands directly
        /// in that folder. For example, with directory "C:\Out\" and name "a.pdf" the result is
        /// "C:\Out\a.pdf". A name such as "sub\a.pdf" or "..\a.pdf" is rejected: it either leaves
        /// the folder or has a different parent.
        /// </summary>
        private static string SafeOutputChild(string directory, string name)
        {
            // Canonicalizing first makes the parent comparison below work: GetDirectoryName never
            // returns a trailing separator except at a volume root, and this form matches it in
            // both cases.
            directory = CanonicalOutputDirectory(directory);
            string path = Path.GetFullPath(Path.Combine(directory, name));
            // Both tests are needed: Within keeps the path inside the folder, and the parent
            // comparison (case-insensitive, as on Windows) also rules out nested subfolders.
            if (!Within(directory, path) || !string.Equals(Path.GetDirectoryName(path), directory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("输出文件夹不在所选目录内。");
            return path;
        }

        /// <summary>
        /// Returns a full path with trailing separators trimmed, except that a bare volume root
        /// keeps its separator. So "C:\Out\\" becomes "C:\Out", while "C:\" stays "C:\" rather than
        /// turning into the drive-relative "C:".
        /// </summary>
        private static string CanonicalOutputDirectory(string path)
        {
            string full = Path.GetFullPath(path);
            string volume = Path.GetPathRoot(full);
            if (full.Length <= volume.Length) return volume;
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// Writes the output-folder registry through WriteAtomic after checking that neither the
        /// target nor its ".bak" sibling is a link.
        /// </summary>
        private static void PersistOutputFolderMap(string path, object registry, CancellationToken cancellation)
        {
            // Both the primary file and its recovery backup must remain ordinary data files before the atomic replace.
            RejectOutputLink(path);
            RejectOutputLink(path + ".bak");
            WriteAtomic(path, registry, true, cancellation);
        }

        /// <summary>
        /// Builds a case-insensitive identity key for a path. The full path has trailing separators
        /// trimmed and is upper-cased invariantly, so "c:\out\" and "C:\OUT" give the same key. It
        /// is then hashed with SHA-256 over UTF-8 and returned as 64 lowercase hex characters.
        /// </summary>
        private static string OutputIdentityHash(string value)
        {
            string normalized = Path.GetFullPath(value)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToUpperInvariant();
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Acquires the mutex in 100 ms slices so that cancellation is noticed between waits
        /// instead of blocking forever. The caller owns the mutex afterwards and must release it.
        /// </summary>
        private static void EnterOutputMutex(Mutex mutex, CancellationToken cancellation)
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    // An AbandonedMutexException still hands ownership to this thread, so it
                    // counts as acquired rather than as a failure.
                    if (mutex.WaitOne(100)) return;
                }
                catch (AbandonedMutexException) { return; }
            }
        }

        /// <summary>
        /// Checks the target directory and every ancestor up to the volume root before results are
        /// written. Any reparse point on the chain throws, as does any level whose name is taken by
        /// a file. Only afterwards is the folder optionally created and confirmed to exist.
        /// </summary>
        private static void RequireOutputDirectory(string directory, bool create)
        {
            string full = Path.GetFullPath(directory);
            // Dangling, directory and file links are not valid re-opening bindings for user object identities.
            for (string item = full; !string.IsNullOrEmpty(item); item = Path.GetDirectoryName(item))
            {
                RejectOutputLink(item);
                if (File.Exists(ScanIoPath(item)) && !Directory.Exists(ScanIoPath(item))) throw new IOException("输出目录路径被同名文件占用。");
                string parent = Path.GetDirectoryName(item); if (string.Equals(parent, item, StringComparison.OrdinalIgnoreCase)) break;
            }
            // CreateDirectory succeeds without error when the folder already exists, so
            // create=true is safe to repeat.
            if (create) Directory.CreateDirectory(ScanIoPath(full));
            if (!Directory.Exists(ScanIoPath(full))) throw new DirectoryNotFoundException("输出文件夹已不存在。");
            // The final folder is checked again after creation so that a link put in place during
            // the walk is still caught.
            RejectOutputLink(full);
        }

        /// <summary>
        /// Throws when the path exists and carries the ReparsePoint attribute, which covers
        /// symbolic links and junctions. A path that does not exist yet passes, because the
        /// not-found exceptions are swallowed.
        /// </summary>
        private static void RejectOutputLink(string path)
        {
            try { if ((File.GetAttributes(ScanIoPath(path)) & FileAttributes.ReparsePoint) != 0) throw new IOException("输出位置包含链接，未向该位置写入结果。"); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Polls for the result file at eventPrefix + ".like.init.result". Returns false without
        /// touching state while nothing is pending, no prefix is set or the file has not appeared
        /// yet. Otherwise the file is read with the 65536 limit passed to ReadObject.
        /// </summary>
        internal bool TryReadLikeInitialization(out Dictionary<string, object> result)
        {
            result = null;
            if (!LikeInitializationPending || string.IsNullOrWhiteSpace(eventPrefix)) return false;
            string path = eventPrefix + ".like.init.result";
            if (!File.Exists(path)) return false;
            result = ReadObject(path, 65536);
            return true;
        }

        internal bool CompleteLikeInitialization(Dictionary<string, object> result)
        {
            if (!LikeInitializationPending) return false;
            string status = StringValue(result, "status", "");
            // READY, HIDDEN and any status beginning with "UNSUPPORTED" count as settled. Every
            // other status, including a missing one (read as ""), marks the initialization as
            // failed.
            bool resolved = status == "READY" || status == "HIDDEN" || status.StartsWith("UNSUPPORTED", StringComparison.Ordinal);
            // Preserve the existing batch hidden marker and the UI's own conservative hidden state.
            bool savedHidden = HasHiddenMarker(savedSettings);
            // The hidden flag is only ever OR-ed. A result can switch it on but never off,
            // whatever the current value, the saved snapshot or the result says.
            Settings.LikeHidden = Settings.LikeHidden || savedHidden || HasHiddenMarker(result);
            LikeInitializationFailed = !resolved;
            // Availability needs all three: a settled status, likeAvailable true in the result and
            // a non-blank eventPrefix.
            LikeAvailable = resolved && BooleanValue(result, "likeAvailable", false) && !string.IsNullOrWhiteSpace(eventPrefix);
            LikeInitializationPending = false;
            // True only when the flag is now set but the saved settings lack the marker, which
            // tells the caller the stored file still has to be updated, for example through
            // PersistMergedLikeHidden.
            return Settings.LikeHidden && !savedHidden;
        }

        /// <summary>
        /// Clears the pending state and reports the feature as failed and unavailable, leaving the
        /// hidden flag unchanged.
        /// </summary>
        internal void FailLikeInitialization()
        {
            LikeInitializationPending = false;
            LikeInitializationFailed = true;
            LikeAvailable = false;
        }

        /// <summary>
        /// Adds likeHidden=true to settings.json while holding both the in-process settingsGate and
        /// a cross-process named mutex. The file is read fresh from disk and not rebuilt from the
        /// in-memory snapshot, so changes saved by other windows are kept.
        /// </summary>
        internal void PersistMergedLikeHidden()
        {
            ThrowIfDisposed();
            lock (settingsGate)
            using (Mutex mutex = new Mutex(false, SettingsMutexName()))
            {
                bool owned = false;
                try
                {
                    // Waits up to 10 seconds. An abandoned mutex counts as owned, and a timeout
                    // throws an IOException instead of writing without the lock.
                    try { owned = mutex.WaitOne(10000); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new IOException("另一窗口正在保存设置，请稍后重试。");
                    // The session may have been disposed while this thread was waiting, so the
                    // check is repeated before touching files.
                    ThrowIfDisposed();
                    string settingsFile = Path.Combine(root, "settings.json");
                    // A missing settings file is treated as an empty object, so the first write
                    // produces a file holding only likeHidden.
                    Dictionary<string, object> storedAtMessageTime = File.Exists(settingsFile) ? ReadObject(settingsFile, 1048576) : new Dictionary<string, object>();
                    // When the marker is already present nothing is written; savedSettings is
                    // still refreshed from the file just read.
                    if (!HasHiddenMarker(storedAtMessageTime))
                    {
                        Dictionary<string, object> merged = new Dictionary<string, object>(storedAtMessageTime);
                        // Never revive withdrawn or stale preferences/containers from the construction snapshot.
                        merged["likeHidden"] = true;
                        WriteAtomic(settingsFile, merged, true);
                        storedAtMessageTime = merged;
                    }
                    // savedSettings now mirrors what is on disk, which later HasHiddenMarker
                    // checks and StoredSettingsForSync depend on.
                    savedSettings = storedAtMessageTime;
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }

        // Prepares normalized command data on the UI thread, then runs the executor away from the window dispatcher.
        public Task<QuickResult> ExecutePageOperationAsync(string operation, IDictionary<string, object> arguments, IList<QuickPageRef> pages, string sourcePath, IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            // A null or empty page list is rejected here, synchronously, before any task is
            // created.
            if (pages == null || pages.Count == 0) throw new ArgumentException("请先选择页面。");
            string anchor = Path.GetFullPath(sourcePath);
            List<QuickPageRef> copied = pages.Select(page => page.Clone()).ToList();
            Dictionary<string, object> args = CloneMap(arguments ?? new Dictionary<string, object>());
            Dictionary<string, object> settings = SnapshotSettings();
            // Any caller-supplied workbenchOutputScope is overwritten, so output scope always
            // comes from the resolved source path.
            args["workbenchOutputScope"] = new[] { anchor };
            // The policy runs on the calling thread, so its exceptions surface directly from this
            // call rather than inside the returned task.
            OutputExecutionPolicy policy = ApplyExecutionOutputPolicy(operation, args, settings, new[] { anchor });
            return Task.Run(() => ExecutePageOperation(operation, args, copied, anchor, settings, policy, progress, cancellation));
        }

        // Renders one validated, option-filtered page independently and never touches edit, output or history state.
        public Task<string> PreviewManagedPaperAsync(QuickPageRef page, int width, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            // The page is cloned before the task starts, so later edits to the caller's object
            // cannot reach the render.
            QuickPageRef copy = page.Clone();
            return Task.Run(() => PreviewManagedPaper(copy, width, cancellation));
        }

        // Allocates each configured surface independently on a background thread; the UI receives only list data.
        public Task<List<QuickPageRef>> CreateBlankPageReferencesAsync(IList<QuickPageRef> templates, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            // Accepts between 1 and 200000 templates; null entries are rejected while copying,
            // before any background work starts.
            if (templates == null || templates.Count < 1 || templates.Count > 200000)
                throw new ArgumentException("请选择 1 至 200000 个空白页尺寸模板。");
            List<QuickPageRef> copied = new List<QuickPageRef>(templates.Count);
            foreach (QuickPageRef page in templates)
            {
                if (page == null) throw new ArgumentException("空白页尺寸模板不能为空。");
                copied.Add(page.Clone());
            }
            return Task.Run(() => CreateBlankPageReferences(copied, cancellation));
        }

        /// <summary>
        /// Creates the sync object on first use under settingsSyncGate, so concurrent first calls
        /// share one instance. Access after dispose throws.
        /// </summary>
        public QuickSettingsSync SettingsSync
        {
            get
            {
                lock (settingsSyncGate)
                {
                    ThrowIfDisposed();
                    return settingsSync ?? (settingsSync = new QuickSettingsSync(this));
                }
            }
        }

        /// <summary>
        /// Takes the same lock as the getter, so disposal cannot interleave with lazy creation.
        /// Nothing happens if sync was never used.
        /// </summary>
        internal void DisposeSettingsSync()
        {
            lock (settingsSyncGate)
            {
                if (settingsSync != null) settingsSync.Dispose();
            }
        }

        /// <summary>
        /// Reloads local settings after a sync while keeping a hidden flag that was already set in
        /// memory. LoadSettings replaces the values, so the flag is captured first and OR-ed back
        /// afterwards.
        /// </summary>
        internal void ReloadSettingsAfterSync()
        {
            ThrowIfDisposed();
            lock (settingsGate)
            {
                // Remote positive consent must survive local settings reload and must not weaken local hardening.
                bool remoteHidden = Settings.LikeHidden;
                LoadSettings();
                Settings.LikeHidden = remoteHidden || Settings.LikeHidden;
            }
        }

        /// <summary>
        /// Returns a copy of the saved settings with defaults filled in only for missing keys. A
        /// stored "theme": "dark" is kept, while an absent "conflict" becomes "rename". A key that
        /// is present but holds null keeps its null.
        /// </summary>
        internal Dictionary<string, object> StoredSettingsForSync()
        {
            Dictionary<string, object> copy = CloneMap(savedSettings);
            Dictionary<string, object> defaults = new Dictionary<string, object>
            {
                {"theme", "system"}, {"accent", "teal"}, {"outputMode", "source"}, {"outputDirectory", ""}, {"namePattern", "{name}_{operation}"}, {"conflict", "rename"}, {"continuous", false}, {"ocrEngine", "online"}, {"hideParameterIcons", false}, {"confirmDeleteSources", true}, {"confirmOverwrite", true}, {"startupPanelMode", "memory"}, {"lastPanelMode", "full"}, {"compactFavoritesLayout", "top"}, {"retainProcess", true}, {"likeHidden", false}
            };
            foreach (KeyValuePair<string, object> pair in defaults)
                if (!copy.ContainsKey(pair.Key)) copy[pair.Key] = pair.Value;
            return copy;
        }

        public IList<string> ExpandScanInputs(IEnumerable<string> inputs, bool recursive, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            // Expands files and folders using the "scanEnhanceImage" operation's input rules with
            // a no-op progress callback. The list is returned read-only.
            return ExpandInputs(inputs, recursive, "scanEnhanceImage", _ => { }, cancellation).AsReadOnly();
        }

        public Task<ScanPreviewResult> ScanDetectAsync(string path, CancellationToken cancellation, Action<int, string> progress = null)
        {
            // Detection without user arguments: no corners and an empty argument map, which
            // normalization fills in.
            return ScanPreviewAsync(path, null, null, true, cancellation, progress);
        }

        public Task<ScanPreviewResult> ScanDetectAsync(string path, IDictionary<string, object> args, CancellationToken cancellation, Action<int, string> progress = null)
        {
            return ScanPreviewAsync(path, null, args, true, cancellation, progress);
        }

        public Task<ScanPreviewResult> ScanRenderAsync(string path, double[][] corners, IDictionary<string, object> args, CancellationToken cancellation, Action<int, string> progress = null)
        {
            // Render takes the user's four corners. Unlike detect, it produces an effect image and
            // no source preview.
            return ScanPreviewAsync(path, corners, args, false, cancellation, progress);
        }

        private Task<ScanPreviewResult> ScanPreviewAsync(string path, double[][] corners, IDictionary<string, object> args, bool detect, CancellationToken cancellation, Action<int, string> progress)
        {
            ThrowIfDisposed();
            string input = ScanPlainPath(path);
            // Arguments are cloned and normalized before the task starts, so the worker sees one
            // fixed snapshot.
            Dictionary<string, object> snapshot = ScanStyles.Normalize(CloneMap(args ?? new Dictionary<string, object>()));
            // The points are copied before the Task detaches; the live request may continue changing settings.
            double[][] points = corners == null ? null : corners.Select(point => point.ToArray()).ToArray();
            return Task.Run(() =>
            {
                // Each call gets its own JobContext and temporary folder, so concurrent previews
                // do not share request, response or image files.
                JobContext context = new JobContext(progress, null, cancellation, root, workerEngineRoot);
                // Detect writes the source preview and render the effect, each into the job's folder for the window to load.
                return RunScanHelper(input, points, snapshot, detect ? null : Path.Combine(context.TempDirectory, "scan-effect.jpg"), detect ? Path.Combine(context.TempDirectory, "scan-source.jpg") : null, detect, 1600, context);
            });
        }

        /// <summary>
        /// Runs one detect or render pass through the external worker. It prepares the runtime and
        /// any models, writes a JSON request, starts the worker with the request and response
        /// paths, then accepts only a response whose reported files match what this call asked for.
        /// </summary>
        private ScanPreviewResult RunScanHelper(string input, double[][] corners, IDictionary<string, object> args, string output, string original, bool detect, int maxEdge, JobContext context)
        {
            context.CancellationToken.ThrowIfCancellationRequested();
            Dictionary<string, object> normalizedArgs = ScanStyles.Normalize(args);
            string runtime = ScanResources.Ensure(root, scanDependencyShare, context.CancellationToken, (message, percent) =>
            {
                if (context.Progress != null) context.Progress(percent, message);
            });
            int requestedStrength = ScanNumber(normalizedArgs, "strength", 60, 0, 100);
            // The shadow model is prepared only for a render with strength above 0 and shadowMode
            // "model".
            bool preparingShadowModel = !detect && requestedStrength > 0 && StringValue(normalizedArgs, "shadowMode", "local") == "model";
            // Because && binds tighter than ||, this reads (no corners and detectMode "auto") or
            // shadow model needed. Detector models are fetched for automatic detection or whenever
            // the shadow model is used.
            bool needsAiModel = corners == null && StringValue(normalizedArgs, "detectMode", "auto") == "auto" || preparingShadowModel;
            string detectorModels = needsAiModel ? ScanAiResources.Ensure(root, scanAiDependencyShare, context.CancellationToken, (message, percent) =>
            {
                if (context.Progress != null) context.Progress(percent, message);
            }) : "";
            string shadowModels = preparingShadowModel ? ScanShadowResources.Ensure(root, scanShadowDependencyShare, context.CancellationToken, (message, percent) =>
            {
                if (context.Progress != null) context.Progress(percent, message);
            }) : "";
            string worker = ScanWorkerResources.Ensure(root, runtime, detectorModels, context.CancellationToken);
            // A fresh nonce keeps request and response names unique inside the temporary folder.
            string nonce = Guid.NewGuid().ToString("N");
            string request = Path.Combine(context.TempDirectory, "scan-" + nonce + ".request.json");
            string response = Path.Combine(context.TempDirectory, "scan-" + nonce + ".response.json");
            var payload = new Dictionary<string, object>
            {
                {"schemaVersion", 1},
                {"operation", detect ? "detect" : "render"},
                {"input", ScanIoPath(input)},
                {"corners", corners},
                {"colorMode", StringValue(normalizedArgs, "colorMode", "color")},
                {"scanStyle", StringValue(normalizedArgs, "scanStyle", "natural")},
                {"denoise", StringValue(normalizedArgs, "denoise", "light")},
                {"shadowMode", StringValue(normalizedArgs, "shadowMode", "local")},
                {"detectMode", StringValue(normalizedArgs, "detectMode", "auto")},
                {"brightness", ScanNumber(normalizedArgs, "brightness", 0, -30, 30)},
                {"contrast", ScanNumber(normalizedArgs, "contrast", 0, -30, 30)},
                {"modelsDirectory", detectorModels},
                {"shadowModelsDirectory", shadowModels},
                {"strength", ScanNumber(normalizedArgs, "strength", 60, 0, 100)},
                {"maxEdge", maxEdge},
                {"jpegQuality", ScanNumber(normalizedArgs, "quality", 92, 40, 100)},
                {"output", string.IsNullOrEmpty(output) ? "" : ScanIoPath(output)},
                {"sourcePreview", string.IsNullOrEmpty(original) ? "" : ScanIoPath(original)}
            };
            try
            {
                // Opening with FileShare.Read keeps other processes from writing the source for as
                // long as the helper runs, so the signature below stays accurate.
                using (FileStream lockedSource = new FileStream(ScanIoPath(input), FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Lock out writers for the entire detection/render use. Apply exports also pass their selection snapshot.
                    string sourceSignature = lockedSource.Length.ToString(Inv) + ":" + File.GetLastWriteTimeUtc(ScanIoPath(input)).Ticks.ToString(Inv);
                    string selectedSourceSignature = StringValue(args, "scanSourceSignature", "");
                    // Only checked when the caller supplied a signature. Previews pass none, and
                    // per-page export arguments carry one when the selection recorded it.
                    if (selectedSourceSignature.Length > 0 && sourceSignature != selectedSourceSignature) throw new IOException("源图片已在修正期间发生变化，请重新识别四角后导出。");
                    WriteAtomic(ScanIoPath(request), payload, false, context.CancellationToken);
                    ProcessResult result = RunProcess(new ProcessSpec
                    {
                        FileName = ScanPlainPath(worker),
                        WorkingDirectory = ScanIoPath(Path.GetDirectoryName(worker)),
                        Arguments = new List<string> { ScanIoPath(request), ScanIoPath(response) },
                        SuccessExitCodes = new[] { 0 }
                    }, context);
                    context.CancellationToken.ThrowIfCancellationRequested();
                    if (!File.Exists(ScanIoPath(response))) throw new IOException("扫描处理组件未返回结果，请检查组件完整性及本机运行库。");
                    Dictionary<string, object> payloadResult = ReadObject(ScanIoPath(response), 1048576);
                    // The response's ok flag is checked before the exit code, so the helper's own
                    // error text is shown ahead of the generic exit message.
                    if (!BooleanValue(payloadResult, "ok", false)) throw new InvalidOperationException(StringValue(payloadResult, "error", "扫描增强未完成。"));
                    if (result.ExitCode != 0) throw new InvalidOperationException("扫描处理组件异常结束，未发布结果。");
                    string actualOutput = StringValue(payloadResult, "outputPath", "");
                    if (!string.IsNullOrEmpty(actualOutput)) actualOutput = ScanPlainPath(actualOutput);
                    // The helper writes only into this operation workspace; only this operation may release its image.
                    if (!string.IsNullOrEmpty(output))
                    {
                        // An expected output must match the requested path case-insensitively,
                        // exist and lie inside the job's temporary folder. Otherwise nothing is
                        // published.
                        if (!string.Equals(actualOutput, ScanPlainPath(output), StringComparison.OrdinalIgnoreCase) || !File.Exists(ScanIoPath(actualOutput)) || !Within(context.TempDirectory, actualOutput))
                            throw new InvalidDataException("扫描结果路径与当前任务不一致。");
                    }
                    // Detect requests no effect file, so any reported output is treated as a
                    // mismatch.
                    if (string.IsNullOrEmpty(output) && !string.IsNullOrEmpty(actualOutput)) throw new InvalidDataException("扫描识别返回了非预期的效果文件。");
                    string actualSource = StringValue(payloadResult, "sourcePreviewPath", "");
                    if (!string.IsNullOrEmpty(actualSource)) actualSource = ScanPlainPath(actualSource);
                    if (detect)
                    {
                        // In detect mode the source preview must match the requested path and
                        // exist on disk.
                        if (!string.Equals(actualSource, original, StringComparison.OrdinalIgnoreCase) || !File.Exists(ScanIoPath(original)))
                            throw new InvalidDataException("扫描原件预览未生成。");
                    }
                    return new ScanPreviewResult
                    {
                        Width = Convert.ToInt32(payloadResult["width"], Inv),
                        Height = Convert.ToInt32(payloadResult["height"], Inv),
                        Corners = payloadResult.TryGetValue("corners", out object rawCorners) ? ScanPoints(rawCorners) : null,
                        Detected = BooleanValue(payloadResult, "detected", false),
                        SourcePreviewPath = actualSource,
                        OutputPath = actualOutput,
                        SourceSignature = sourceSignature,
                        CornerMethod = StringValue(payloadResult, "cornerMethod", StringValue(payloadResult, "detectorMethod", "")),
                        Warnings = payloadResult.TryGetValue("warnings", out object rawWarnings) ? Values(rawWarnings).Select(v => Convert.ToString(v, Inv)).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray() : new string[0],
                        CandidateCorners = payloadResult.TryGetValue("candidateCorners", out object rawCandidate) && rawCandidate != null ? ScanPoints(rawCandidate) : null,
                        NeedsReview = BooleanValue(payloadResult, "needsReview", false),
                        DetectionReason = StringValue(payloadResult, "detectionReason", ""),
                        DetectionDiagnostics = payloadResult.TryGetValue("detectionDiagnostics", out object rawDiagnostics) ? rawDiagnostics : null
                    };
                }
            }
            finally
            {
                // The request and response files are removed on every path, including exceptions
                // and cancellation. The generated images stay for the caller.
                foreach (string stale in new[] { request, response })
                {
                    try { if (File.Exists(ScanIoPath(stale))) File.Delete(ScanIoPath(stale)); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }  // A transient AV/search lock must not replace the result or typed cancellation.
                }
            }
        }
        /// <summary>
        /// Runs the helper once per input, in order, and collects either one image per page or one
        /// merged PDF. Image outputs are reported through AddOutput as each page finishes. In PDF
        /// mode page sizes are gathered and the document is written only after every page succeeds;
        /// any failure propagates and stops the batch.
        /// </summary>
        private Dictionary<string, object> ExecuteScanImages(IList<string> paths, string operation, IDictionary<string, object> args, JobContext context)
        {
            bool pdf = operation == "scanEnhancePdf";
            string mode = StringValue(args, "mode", "merge");
            // mode is checked only for PDF output; the image format is checked in both modes.
            if (pdf && mode != "merge" && mode != "separate") throw new ArgumentException("扫描 PDF 输出方式应为合成或分别输出。");
            string format = StringValue(args, "format", "jpg").ToLowerInvariant();
            if (format != "jpg" && format != "png") throw new ArgumentException("扫描图片格式应为 JPG 或 PNG。");
            // dpi must lie between 72 and 600. It converts pixel sizes for the "original" and
            // "auto" paper choices.
            int dpi = ScanNumber(args, "dpi", 200, 72, 600);
            string paper = StringValue(args, "paper", "A4").Trim();
            List<string> outputs = new List<string>(), rendered = new List<string>();
            List<PdfPageSize> sizes = new List<PdfPageSize>();
            List<object> details = new List<object>();
            for (int index = 0; index < paths.Count; index++)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                string source = paths[index];
                double[][] selectedCorners = null; object raw;
                // Manual corners are matched to the source path case-insensitively. The first
                // match wins, and without one the helper detects corners itself.
                IDictionary<string, object> selections = args.TryGetValue("scanCornersByPath", out raw) ? (raw as IDictionary<string, object>) : null;
                if (selections != null) foreach (KeyValuePair<string, object> pair in selections)
                    {
                        if (string.Equals(pair.Key, source, StringComparison.OrdinalIgnoreCase)) { selectedCorners = ScanPoints(pair.Value); break; }
                    }
                Dictionary<string, object> pageArgs = CloneMap(args);
                IDictionary<string, object> signatures = args.TryGetValue("scanSourceSignaturesByPath", out raw) ? (raw as IDictionary<string, object>) : null;
                if (signatures != null)
                    foreach (KeyValuePair<string, object> pair in signatures)
                    {
                        if (string.Equals(pair.Key, source, StringComparison.OrdinalIgnoreCase)) { pageArgs["scanSourceSignature"] = pair.Value; break; }
                    }
                // PDF pages are always rendered as JPG, whatever format says.
                string extension = pdf || format == "jpg" ? ".jpg" : ".png";
                // A five-digit index keeps names unique and sorted, for example index 3 gives
                // "scan-page-00003.jpg".
                string destination = Path.Combine(context.TempDirectory, "scan-page-" + index.ToString("D5", Inv) + extension);
                // Per-page progress covers 0 to 89 percent, for example index 3 of 10 reports 27.
                // 100 is reported only once the batch is done.
                if (context.Progress != null) context.Progress(index * 90 / Math.Max(1, paths.Count), "扫描增强 " + (index + 1) + " / " + paths.Count + " · " + Path.GetFileName(source));
                // Export passes no source-preview path and a maxEdge of 0 to RunScanHelper.
                ScanPreviewResult result = RunScanHelper(source, selectedCorners, pageArgs, destination, "", false, 0, context);
                details.Add(new { input = source, detected = result.Detected, corners = result.Corners, method = result.CornerMethod, warnings = result.Warnings });
                if (context.Warn != null && result.Warnings != null)
                    foreach (string warning in result.Warnings) context.Warn(Path.GetFileName(source) + "：" + warning);
                if (!pdf)
                {
                    // A folder may contain thousands of pages; release each result only after the helper has finished.
                    outputs.Add(destination);
                    if (context.AddOutput != null) context.AddOutput(destination);
                }
                else
                {
                    rendered.Add(destination);
                    using (FileStream stream = new FileStream(ScanIoPath(destination), FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (Image image = Image.FromStream(stream, false, false))
                        sizes.Add(ScanPdfPaperSize(paper, image.Width, image.Height, dpi));
                }
                // Warns only when no manual corners were given and detection failed; manually
                // corrected pages never produce this warning.
                if (selectedCorners == null && !result.Detected && context.Warn != null) context.Warn(Path.GetFileName(source) + "：未可靠识别纸张边缘，已保留整图；可在工作台模式中手动修正。");
            }
            if (pdf)
            {
                // Only the successfully rewritten helper files are merged; unreadable images cannot enter the PDF.
                string document = Path.Combine(context.TempDirectory, "扫描增强.pdf");
                // Pages and sizes were added in the same iterations, so index i of each list
                // refers to the same page.
                PdfImageDocument.Write(rendered.Select(ScanIoPath).ToArray(), sizes, ScanIoPath(document), context.CancellationToken, true);
                outputs.Add(document);
                if (context.AddOutput != null) context.AddOutput(document);
            }
            if (context.Progress != null) context.Progress(100, "扫描增强已完成");
            return new Dictionary<string, object> { { "outputs", outputs.ToArray() }, { "details", details.ToArray() } };
        }

        /// <summary>
        /// Reads a numeric setting, using fallback when the key or the whole map is missing. The
        /// value is range-checked before rounding, so brightness 30.4 throws while 29.6 becomes 30.
        /// Math.Round rounds halves to even, so 60.5 gives 60.
        /// </summary>
        private static int ScanNumber(IDictionary<string, object> args, string key, int fallback, int min, int max)
        {
            object raw; double value = args != null && args.TryGetValue(key, out raw) ? Convert.ToDouble(raw, Inv) : fallback;
            if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max) throw new ArgumentException("扫描参数 " + key + " 超出范围。");
            return (int)Math.Round(value);
        }

        /// <summary>
        /// For "original" or "auto", the page is the image's pixel size converted to points at 72
        /// per inch: 1700 x 2200 pixels at 200 dpi gives 612 x 792. Any other paper takes the size
        /// PdfEngine.Paper reports. For A4 alone, width and height are swapped when the image is
        /// wider than tall.
        /// </summary>
        private static PdfPageSize ScanPdfPaperSize(string paper, int width, int height, int dpi)
        {
            if (string.Equals(paper, "original", StringComparison.OrdinalIgnoreCase) || string.Equals(paper, "auto", StringComparison.OrdinalIgnoreCase)) return new PdfPageSize { Width = width * 72.0 / dpi, Height = height * 72.0 / dpi };
            double w, h; PdfEngine.Paper(paper, out w, out h);
            if (string.Equals(paper, "A4", StringComparison.OrdinalIgnoreCase) && width > height) { double t = w; w = h; h = t; }
            return new PdfPageSize { Width = w, Height = h };
        }

        /// <summary>
        /// Requires exactly four points, each with exactly two numbers. Anything else throws an
        /// ArgumentException.
        /// </summary>
        private static double[][] ScanPoints(object raw)
        {
            var values = Values(raw);
            if (values.Count != 4) throw new ArgumentException("手动修正需要四个角点。");
            return values.Select(value =>
            {
                var point = Values(value);
                if (point.Count != 2) throw new ArgumentException("扫描角点坐标格式错误。");
                return new[] { Convert.ToDouble(point[0], Inv), Convert.ToDouble(point[1], Inv) };
            }).ToArray();
        }
        /// <summary>
        /// Creates the draft store lazily under markdownDraftStorageGate, so every caller shares
        /// one instance rooted at DataRoot.
        /// </summary>
        private QuickMarkdownDraftStore MarkdownDraftStorage
        {
            get
            {
                lock (markdownDraftStorageGate)
                    return markdownDraftStorage ?? (markdownDraftStorage = new QuickMarkdownDraftStore(DataRoot));
            }
        }

        internal string MarkdownDraftStorePath { get { return Path.Combine(DataRoot, "markdown-draft.json"); } }

        internal Task<QuickMarkdownDraftRecord> LoadMarkdownDraftAsync(CancellationToken cancellation)
        {
            ThrowIfDisposed();
            QuickMarkdownDraftStore storage = MarkdownDraftStorage;
            // The token also goes to Task.Run, so a token that is already cancelled yields a
            // cancelled task without calling Load.
            return Task.Run(() => storage.Load(cancellation), cancellation);
        }

        internal Task SaveMarkdownDraftAsync(QuickMarkdownDraftRecord draft, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            return MarkdownDraftStorage.SaveAsync(draft, cancellation);
        }

        /// <summary>
        /// Goes through the same SaveAsync path as SaveMarkdownDraftAsync.
        /// </summary>
        internal Task ReplaceMarkdownDraftAsync(QuickMarkdownDraftRecord draft, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            return MarkdownDraftStorage.SaveAsync(draft, cancellation);
        }
    }
}
