/*
 * Window for batch scan correction. The user picks images or a folder, the session expands them
 * into a page list, and each page is shown with detected corners that can be dragged before an
 * operation runs on all pages. Detection and effect rendering run off the UI thread through the
 * session. Each captures a version counter and, for renders, the page revision before awaiting,
 * and drops its result if either has moved on. Per-page state lives in ScanPageDraft keyed by
 * path. Renders start from the tick of a 400 ms timer. Stable settings carry over between batches
 * through drafts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PdfWorkbench {
  public sealed partial class QuickWindow : Window {
    /// <summary>
    /// ToString returns Label, so the operation combo box shows the label text.
    /// </summary>
    private sealed class QuickOperation { public string Key, Label; public override string ToString() { return Label; } }
    private sealed class ParameterDraft { public Dictionary<string, object> Values = new Dictionary<string, object>(); }
    /// <summary>
    /// Corners are normalized and edited by the user. DetectedCorners is kept so the detected quad
    /// can be restored.
    /// </summary>
    private sealed class ScanPageDraft {
      public string Name, SourcePreviewPath, EffectPath, SourceSignature, CornerMethod;
      /// <summary>
      /// The effect is current only when EffectRevision equals Revision. Starting at -1 makes every
      /// new page need a render.
      /// </summary>
      public int Width, Height, Revision, EffectRevision = -1;
      public double[][] Corners, DetectedCorners;
      /// <summary>
      /// Bitmaps are cached lazily and cleared when their file path changes.
      /// </summary>
      public BitmapSource Source, Effect;
      public string[] EffectWarnings = new string[0], DetectionWarnings = new string[0];
      public bool ReviewConfirmed, RequiresReview, ManuallyAdjusted;
    }
    private static readonly QuickOperation[] ScanOperations = { new QuickOperation { Key = "scanEnhanceImage", Label = "扫描增强图片" }, new QuickOperation { Key = "scanEnhancePdf", Label = "扫描增强 PDF" } };
    private const string WorkbenchOutputKey = "workbenchOutput";
    private readonly QuickSession session;
    private readonly Dictionary<string, ParameterDraft> drafts = new Dictionary<string, ParameterDraft>();
    /// <summary>
    /// Case-insensitive so Windows paths differing only in case map to the same page.
    /// </summary>
    private readonly Dictionary<string, ScanPageDraft> scanPages = new Dictionary<string, ScanPageDraft>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> scanPaths = new List<string>();
    /// <summary>
    /// The render timer's tick starts effect rendering, and the handler stops the timer so each
    /// tick renders at most once.
    /// </summary>
    private readonly DispatcherTimer scanRenderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
    private readonly Thumb[] scanHandles;
    private Dictionary<string, object> scanArguments;
    private QuickOperation scanOperation;
    private string scanCurrentPath;
    /// <summary>
    /// busy covers input expansion and batch operations. scanLoading and scanRendering track the
    /// per-page background work.
    /// </summary>
    private bool scanUpdatingTools, scanLoading, scanRendering, scanCorrectionActive, previewEffectMode, busy;
    /// <summary>
    /// The version counters are compared after awaits to tell whether a result still belongs to the
    /// current load or render.
    /// </summary>
    private int previewPage, scanLoadVersion, scanRenderVersion;
    private CancellationTokenSource scanLoadCancellation, scanRenderCancellation;

    public QuickWindow(QuickSession session) {
      this.session = session;
      InitializeComponent();
      // The array order defines corner indices 0 to 3, matching the corner order the worker uses.
      scanHandles = new[] { scanHandle0, scanHandle1, scanHandle2, scanHandle3 };
      for (var i = 0; i < ScanStyles.Keys.Length; i++) scanStyle.Items.Add(new ComboBoxItem { Content = ScanStyles.Labels[i], Tag = ScanStyles.Keys[i] });
      operationChoice.ItemsSource = ScanOperations; operationChoice.SelectedIndex = 0;
      scanRenderTimer.Tick += ScanRenderTick;
    }

    private void ChooseImages_Click(object sender, RoutedEventArgs e) {
      var file = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "图片文件 (*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff)|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
      // BeginScanCorrectionAsync is async void, so the dialog handler returns at once and errors
      // are handled inside it.
      if (file.ShowDialog(this) == true) BeginScanCorrectionAsync(file.FileNames);
    }
    private void ChooseFolder_Click(object sender, RoutedEventArgs e) {
      var picker = new System.Windows.Forms.FolderBrowserDialog { Description = "选择要增强的图片文件夹" };
      if (picker.ShowDialog() == System.Windows.Forms.DialogResult.OK) BeginScanCorrectionAsync(new[] { picker.SelectedPath });
    }
    /// <summary>
    /// Ignored while busy. The current correction is ended first, then the inputs are expanded on
    /// the thread pool. On failure, only the message is shown and correction stays inactive.
    /// </summary>
    private async void BeginScanCorrectionAsync(string[] inputs) {
      var operation = operationChoice.SelectedItem as QuickOperation;
      if (operation == null || busy) return;
      EndScanCorrection(); previewImage.Source = null;
      IList<string> paths;
      SetBusy(true); scanStatus.Text = "正在读取图片列表…";
      try { paths = await Task.Run(() => session.ExpandScanInputs(inputs, false, CancellationToken.None)); }
      catch (Exception error) { scanStatus.Text = Cleaned(error.Message); return; }
      finally { SetBusy(false); }
      var arguments = new Dictionary<string, object>();
      // Starts from this operation's saved draft values, if any, before normalizing.
      ParameterDraft draft; if (drafts.TryGetValue(DraftKey(operation), out draft)) foreach (var item in draft.Values) arguments[item.Key] = item.Value;
      scanArguments = ScanStyles.Normalize(arguments); scanOperation = operation;
      scanPaths.AddRange(paths); scanCorrectionActive = true;
      UpdateScanToolsFromArguments();
      await ShowScanPageAsync(1);
    }
    /// <summary>
    /// Clamps the page number, cancels any outstanding load or render, and reuses a cached draft.
    /// Otherwise it detects the page on the thread pool and stores the result only if no newer load
    /// has started.
    /// </summary>
    private async Task ShowScanPageAsync(int number) {
      if (!scanCorrectionActive || scanPaths.Count == 0 || busy) return;
      CancelScanLoad(); CancelScanRender();
      previewPage = Math.Max(1, Math.Min(scanPaths.Count, number)); scanCurrentPath = scanPaths[previewPage - 1];
      previewPageBox.Text = previewPage + " / " + scanPaths.Count;
      ScanPageDraft page;
      if (!scanPages.TryGetValue(scanCurrentPath, out page)) {
        // Path, arguments and version are captured so edits made during the await neither change
        // this detection nor let a stale result land.
        var path = scanCurrentPath; var arguments = new Dictionary<string, object>(scanArguments); var version = scanLoadVersion;
        scanLoadCancellation = new CancellationTokenSource(); scanLoading = true; previewImage.Source = null;
        scanStatus.Text = "正在识别纸张边缘：" + Path.GetFileName(path); RefreshScanPreviewControls();
        try { page = await Task.Run(() => BuildScanPageDraft(path, arguments, true)); }
        catch (Exception error) {
          // Errors from a superseded load are dropped silently.
          if (version == scanLoadVersion) { scanLoading = false; scanStatus.Text = "识别失败：" + Cleaned(error.Message); RefreshScanPreviewControls(); }
          return;
        }
        if (version != scanLoadVersion) return;
        scanLoading = false; scanPages[path] = page;
      }
      ShowScanDraft(page); ScheduleScanRender();
    }
    /// <summary>
    /// Runs on a thread-pool thread and blocks on the session's detection. It takes the first valid
    /// quad from Corners and then CandidateCorners, falling back to the full frame.
    /// </summary>
    private ScanPageDraft BuildScanPageDraft(string path, Dictionary<string, object> arguments, bool cancellable) {
      var source = cancellable ? scanLoadCancellation : null;
      var result = session.ScanDetectAsync(path, arguments, source == null ? CancellationToken.None : source.Token).GetAwaiter().GetResult();
      var corners = new[] { result.Corners, result.CandidateCorners }.FirstOrDefault(ValidScanCorners) ?? FullScanCorners();
      // Corners and DetectedCorners get separate copies, so editing one never changes the other.
      // Pages that need review start unconfirmed.
      return new ScanPageDraft {
        Name = Path.GetFileName(path), Width = result.Width, Height = result.Height, Corners = CopyScanCorners(corners), DetectedCorners = CopyScanCorners(corners),
        SourcePreviewPath = result.SourcePreviewPath, SourceSignature = result.SourceSignature, CornerMethod = result.CornerMethod,
        RequiresReview = result.NeedsReview, ReviewConfirmed = !result.NeedsReview, DetectionWarnings = result.Warnings ?? new string[0]
      };
    }
    private void ShowScanDraft(ScanPageDraft page) {
      if (page == null) return;
      try {
        // Originals are always shown. Effects are shown only when rendered for the current
        // revision. Otherwise the preview is blanked and a render is scheduled unless one is
        // running.
        if (!previewEffectMode) previewImage.Source = page.Source ?? (page.Source = LoadScanBitmap(page.SourcePreviewPath));
        else if (page.EffectRevision == page.Revision && page.EffectPath != null) previewImage.Source = page.Effect ?? (page.Effect = LoadScanBitmap(page.EffectPath));
        else { previewImage.Source = null; if (!scanRendering) ScheduleScanRender(); }
        // The status line says whether the original is shown (with corners editable), the effect
        // is being generated, or the effect is shown.
        scanStatus.Text = page.Name + " · " + (!previewEffectMode ? ScanDetectionLabel(page.CornerMethod) + "，可拖动四角调整" : previewImage.Source == null ? "正在生成效果…" : "增强效果");
      } catch (Exception error) { previewImage.Source = null; scanStatus.Text = Cleaned(error.Message); }
      RefreshScanWarnings(page); RefreshScanPreviewControls();
    }
    /// <summary>
    /// Renders the current page's effect with its present corners and a copy of the arguments. It
    /// skips when the effect is already current or other work is active.
    /// </summary>
    private async void ScanRenderTick(object sender, EventArgs e) {
      scanRenderTimer.Stop();
      var page = CurrentScanPage(); var path = scanCurrentPath;
      if (!scanCorrectionActive || page == null || busy || scanLoading || scanArguments == null || page.EffectRevision == page.Revision) return;
      CancelScanRender();
      // Replacing scanRenderCancellation lets the next CancelScanRender abort this render.
      var version = scanRenderVersion; var revision = page.Revision; var cancellation = scanRenderCancellation = new CancellationTokenSource();
      scanRendering = true; RefreshScanPreviewControls();
      try {
        var result = await session.ScanRenderAsync(path, page.Corners, new Dictionary<string, object>(scanArguments), cancellation.Token);
        // A newer render or a corner change during the await discards this result.
        if (version != scanRenderVersion || revision != page.Revision) return;
        // Clearing Effect forces the next display to load the new output file.
        page.Effect = null; page.EffectPath = result.OutputPath; page.EffectWarnings = result.Warnings ?? new string[0]; page.EffectRevision = revision;
        // If the user has left this page or the effect view, only the warnings are refreshed.
        if (previewEffectMode && object.ReferenceEquals(CurrentScanPage(), page)) ShowScanDraft(page); else RefreshScanWarnings(CurrentScanPage());
      } catch (Exception error) { if (version == scanRenderVersion) scanStatus.Text = "效果预览失败：" + Cleaned(error.Message); }
      finally { if (version == scanRenderVersion) { scanRendering = false; scanRenderCancellation = null; cancellation.Dispose(); RefreshScanPreviewControls(); } }
    }
    private ScanPageDraft CurrentScanPage() { ScanPageDraft page; return scanCurrentPath != null && scanPages.TryGetValue(scanCurrentPath, out page) ? page : null; }
    /// <summary>
    /// Corners can be dragged only on the original image, with no load or batch running and an
    /// image already shown.
    /// </summary>
    private bool CanEditScanPage(ScanPageDraft page) { return page != null && scanCorrectionActive && !previewEffectMode && !busy && !scanLoading && page.Corners != null && previewImage.Source != null; }
    private static void SetScanChoice(ComboBox box, string value) { box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(item => string.Equals(Convert.ToString(item.Tag), value, StringComparison.OrdinalIgnoreCase)); }
    /// <summary>
    /// Strips \\?\ prefixes, turning \\?\UNC\server\share into \\server\share and \\?\C:\x into
    /// C:\x.
    /// </summary>
    private static string Cleaned(string message) { return (message ?? "").Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "").Trim(); }
    /// <summary>
    /// Also disables the input and operation controls, so a new batch cannot start mid-operation.
    /// </summary>
    private void SetBusy(bool value) {
      busy = value; Cursor = value ? Cursors.Wait : null;
      operationChoice.IsEnabled = chooseImages.IsEnabled = chooseFolder.IsEnabled = !value;
      RefreshScanPreviewControls();
    }
    private static string DraftKey(QuickOperation operation) { return operation.Key; }
    /// <summary>
    /// Keeps only the listed keys that are present, so per-batch values are not saved as presets.
    /// paper is kept only for the PDF operation.
    /// </summary>
    private static Dictionary<string, object> StablePresetArguments(string operationKey, IDictionary<string, object> arguments) {
      var keys = ScanStyles.ImageKeys.Concat(new[] { "scanStyle", "scanStyleBase", "format", "quality", "dpi" }).Concat(operationKey == "scanEnhancePdf" ? new[] { "paper" } : new string[0]);
      return keys.Where(key => arguments != null && arguments.ContainsKey(key)).ToDictionary(key => key, key => arguments[key]);
    }
    /// <summary>
    /// Merges into the existing draft for the operation, creating it if needed. Keys missing from
    /// the current arguments keep their earlier saved values.
    /// </summary>
    private void SaveSelectedOperationDraft() {
      if (scanOperation == null || scanArguments == null) return;
      ParameterDraft draft; if (!drafts.TryGetValue(DraftKey(scanOperation), out draft)) drafts[DraftKey(scanOperation)] = draft = new ParameterDraft();
      foreach (var item in StablePresetArguments(scanOperation.Key, scanArguments)) draft.Values[item.Key] = item.Value;
    }
    private async void StartAsyncOperation(QuickOperation operation, Dictionary<string, object> arguments) {
      // Progress is created on the UI thread, so its callback updates the status text there.
      var progress = new Progress<QuickProgress>(value => scanStatus.Text = operation.Label + "：" + value.Percent + "% " + Cleaned(value.Message));
      try {
        // Runs over a snapshot of the page list. The finally clears busy whatever the outcome.
        var result = await session.ExecuteOperationAsync(operation.Key, arguments, scanPaths.ToList(), progress, CancellationToken.None);
        var lines = new List<string> { "已完成，输出 " + result.Outputs.Count + " 个文件：" };
        lines.AddRange(result.Outputs.Select(Cleaned)); lines.AddRange((result.Warnings ?? new List<string>()).Select(item => "提示：" + Cleaned(item)));
        scanStatus.Text = string.Join("\n", lines);
      } catch (Exception error) { scanStatus.Text = operation.Label + "失败：" + Cleaned(error.Message); }
      finally { SetBusy(false); }
    }
  }
}
