/*
 * Runs the scan-enhance operations and places their results in the output folder.
 * ExecuteOperationAsync validates and copies the arguments on the caller's thread, then fixes an
 * output policy from the arguments and a settings snapshot. It then runs ExecuteOperation on the
 * thread pool, which takes the temporary outputs from ExecuteScanImages and hands them to
 * PublishOutputs. PublishOutputs names, de-duplicates and moves each file into place while holding
 * a named mutex for the target folder. ExecutePageOperation publishes through it as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PdfWorkbench
{
    public sealed partial class QuickSession
    {
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };

        /// <summary>
        /// Each input is a file or a folder. A folder's files are listed, recursively if asked, in
        /// case-insensitive path order. Non-image or missing files go to skipped, and repeats are
        /// dropped silently so the first occurrence is kept. The method throws if no image remains.
        /// </summary>
        internal static List<string> ExpandInputs(IEnumerable<string> inputs, bool recursive, string operation, Action<string> skipped, CancellationToken cancellation)
        {
            List<string> found = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string input in inputs ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(input)) continue;
                string full = ScanPlainPath(input);
                foreach (string file in !Directory.Exists(ScanIoPath(full)) ? (IEnumerable<string>)new[] { full } : Directory.EnumerateFiles(ScanIoPath(full), "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).Select(ScanPlainPath).OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()) || !File.Exists(ScanIoPath(file))) { if (skipped != null) skipped(file); }
                    else if (seen.Add(file)) found.Add(file);
                }
            }
            if (found.Count == 0) throw new ArgumentException(OperationLabel(operation) + "：未找到可处理的图片（JPG、PNG、BMP、TIFF）。");
            return found;
        }

        public Task<QuickResult> ExecuteOperationAsync(string operation, IDictionary<string, object> arguments, IList<string> inputs, IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            // These checks run before Task.Run, so bad input throws straight to the caller instead
            // of faulting the returned task. Working on a cloned map keeps the caller's dictionary
            // free of the keys added below.
            ThrowIfDisposed();
            if (operation != "scanEnhanceImage" && operation != "scanEnhancePdf") throw new ArgumentException("不支持的操作：" + operation);
            if (inputs == null || inputs.Count == 0) throw new ArgumentException("请先选择图片。");
            string[] scope = inputs.Select(ScanPlainPath).ToArray();
            Dictionary<string, object> args = CloneMap(arguments ?? new Dictionary<string, object>());
            Dictionary<string, object> settings = SnapshotSettings();
            args["workbenchOutputScope"] = scope;
            // A picture saved under the name the user chose is written in that name's format.
            string saveFormat = Path.GetExtension(StringValue(args, "outputSaveFile", "")).TrimStart('.').ToLowerInvariant();
            // For example, an outputSaveFile of C:\out\result.PNG yields png and overrides any
            // format argument. Any other extension leaves the format as given.
            if (operation == "scanEnhanceImage" && (saveFormat == "png" || saveFormat == "jpg")) args["format"] = saveFormat;
            OutputExecutionPolicy policy = ApplyExecutionOutputPolicy(operation, args, settings, scope);
            return Task.Run(() => ExecuteOperation(operation, args, scope, policy, progress, cancellation));
        }

        private QuickResult ExecuteOperation(string operation, Dictionary<string, object> args, string[] inputs, OutputExecutionPolicy policy, IProgress<QuickProgress> progress, CancellationToken cancellation)
        {
            List<string> warnings = new List<string>();
            Dictionary<string, object> result = ExecuteScanImages(inputs, operation, args, NewJobContext(progress, warnings, cancellation));
            // Each entry in the result's outputs is read as a temporary file path. A PDF result is
            // named after the first input, and each image result after the input at the same
            // index.
            string[] temps = Values(result["outputs"]).Cast<string>().ToArray();
            return new QuickResult { Outputs = PublishOutputs(temps, operation == "scanEnhancePdf" ? new[] { inputs[0] } : inputs, operation, args, policy, warnings.Add, cancellation), Warnings = warnings };
        }

        private JobContext NewJobContext(IProgress<QuickProgress> progress, List<string> warnings, CancellationToken cancellation)
        {
            // Progress reports are dropped when no reporter was given. Warnings are added under a
            // lock on the list.
            return new JobContext((percent, message) => { if (progress != null) progress.Report(new QuickProgress { Percent = percent, Message = message }); },
                message => { lock (warnings) warnings.Add(message); }, cancellation, root, workerEngineRoot);
        }

        internal static OutputExecutionPolicy ApplyExecutionOutputPolicy(string operation, Dictionary<string, object> args, Dictionary<string, object> settings, string[] scope)
        {
            // The folder comes from the outputDirectory argument, else the saved outputDirectory
            // when outputMode is custom, else the first input's folder. For example, input
            // D:\scans\a.jpg with nothing set gives D:\scans. The name pattern defaults to
            // {name}_{operation} and the conflict rule to rename.
            string folder = StringValue(args, "outputDirectory", "").Trim();
            if (folder.Length == 0 && StringValue(settings, "outputMode", "source") == "custom") folder = StringValue(settings, "outputDirectory", "").Trim();
            if (folder.Length == 0) folder = Path.GetDirectoryName(ScanPlainPath(scope[0]));
            return new OutputExecutionPolicy { Folder = ScanPlainPath(folder), NamePattern = StringValue(settings, "namePattern", "{name}_{operation}"), Conflict = StringValue(settings, "conflict", "rename") };
        }

        private static string OperationLabel(string operation)
        {
            return operation == "exportPages" ? "导出页面" : "扫描增强";
        }

        internal static List<string> PublishOutputs(IList<string> temps, IList<string> sources, string operation, IDictionary<string, object> args, OutputExecutionPolicy policy, Action<string> warn, CancellationToken cancellation)
        {
            List<string> published = new List<string>();
            string saveFile = StringValue(args, "outputSaveFile", "").Trim();
            // A chosen save file takes exactly one result and skips the naming and conflict rules.
            // An existing file at that path is replaced.
            if (saveFile.Length > 0 && temps.Count != 1) throw new ArgumentException("只能将一个结果保存到所选文件。");
            string folder = saveFile.Length > 0 ? Path.GetDirectoryName(ScanPlainPath(saveFile)) : policy.Folder;
            Func<string, bool> taken = path => File.Exists(ScanIoPath(path)) || Directory.Exists(ScanIoPath(path)) || published.Contains(path, StringComparer.OrdinalIgnoreCase);
            RequireOutputDirectory(folder, true);
            // The mutex name comes from a hash of the folder. Publishers in any process that write
            // into the same folder therefore take turns, and the taken checks and the moves below
            // cannot interleave.
            using (Mutex mutex = new Mutex(false, "PdfWorkbench.Output." + OutputIdentityHash(folder)))
            {
                EnterOutputMutex(mutex, cancellation);
                try
                {
                    for (int index = 0; index < temps.Count; index++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // When there are fewer sources than outputs, the last source names the
                        // rest.
                        string extension = Path.GetExtension(temps[index]), source = sources[Math.Min(index, sources.Count - 1)];
                        // For example, source photo.jpg with the default pattern gives photo_
                        // followed by the label. Invalid characters then become underscores, and
                        // trailing spaces and dots are removed. An empty result falls back to the
                        // source name.
                        string name = (policy.NamePattern ?? "").Replace("{name}", Path.GetFileNameWithoutExtension(source)).Replace("{operation}", OperationLabel(operation));
                        foreach (char invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '_');
                        name = name.Trim().TrimEnd('.');
                        if (name.Length == 0) name = Path.GetFileNameWithoutExtension(source);
                        string target = SafeOutputChild(folder, saveFile.Length > 0 ? Path.GetFileName(ScanPlainPath(saveFile)) : name + extension);
                        // own marks a name already produced in this call. Such a name is always
                        // renumbered, even under overwrite, so two results never replace each
                        // other.
                        bool own = published.Contains(target, StringComparer.OrdinalIgnoreCase);
                        if (saveFile.Length == 0 && !own && taken(target) && policy.Conflict == "skip") { warn("已存在同名文件，已跳过：" + target); continue; }
                        // Under rename, or for an own name, photo_x.png becomes photo_x (2).png,
                        // then photo_x (3).png, and so on until the name is free both on disk and
                        // in this call.
                        for (int number = 2; saveFile.Length == 0 && (own || policy.Conflict != "overwrite") && taken(target); number++) target = SafeOutputChild(folder, name + " (" + number.ToString(Inv) + ")" + extension);
                        if (File.Exists(ScanIoPath(target)))
                        {
                            // An existing target is replaced through a staged copy in the same
                            // folder followed by File.Replace, so it is swapped in one step.
                            // Otherwise the temporary file is simply moved.
                            string staged = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
                            try { File.Copy(ScanIoPath(temps[index]), ScanIoPath(staged)); File.Replace(ScanIoPath(staged), ScanIoPath(target), null); }
                            finally { if (File.Exists(ScanIoPath(staged))) File.Delete(ScanIoPath(staged)); }
                        }
                        else File.Move(ScanIoPath(temps[index]), ScanIoPath(target));
                        published.Add(target);
                    }
                }
                finally { mutex.ReleaseMutex(); }
            }
            return published;
        }
    }

    public sealed class QuickResult
    {
        public List<string> Outputs { get; set; }
        public List<string> Warnings { get; set; }
    }

    public sealed class QuickProgress
    {
        public int Percent { get; set; }
        public string Message { get; set; }
    }

    internal sealed class OutputExecutionPolicy
    {
        public string Folder { get; set; }
        public string NamePattern { get; set; }
        public string Conflict { get; set; }
    }
}
