/*
 * Runs the interactive scan-correction preview: it loads saved scan options into the tool
 * controls, lets the user move, reset or re-detect each page's four corners, and packages the
 * corners for export. Corners are normalized to 0..1 of the image width and height. Each
 * ScanPageDraft carries a Revision that goes up on every corner or option change while its cached
 * effect is cleared, and effect warnings show only while EffectRevision still equals Revision.
 * Pending loads and renders are abandoned by bumping scanLoadVersion or scanRenderVersion and
 * cancelling their token sources, and renders are queued through a restartable timer. Export is
 * refused while any page still has unconfirmed suggested corners.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WpfColor = System.Windows.Media.Color;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfPath = System.Windows.Shapes.Path;
using WpfBrushes = System.Windows.Media.Brushes;
using Microsoft.Web.WebView2.Core;

namespace PdfWorkbench {
  public sealed partial class QuickWindow : Window {
    /// <summary>
    /// The scanUpdatingTools flag stays set for the whole copy from scanArguments into the controls
    /// and is cleared in finally even if a lookup throws; warnings are refreshed only after it
    /// drops.
    /// </summary>
    private void UpdateScanToolsFromArguments() {
      scanUpdatingTools = true;
      try {
        SetScanChoice(scanStyle, ScanStyles.String(scanArguments, "scanStyle", "natural"));
        SetScanChoice(scanColor, ScanStyles.String(scanArguments, "colorMode", "color"));
        SetScanChoice(scanDenoise, ScanStyles.String(scanArguments, "denoise", "light"));
        SetScanChoice(scanShadow, ScanStyles.String(scanArguments, "shadowMode", "local"));
        SetScanChoice(scanDetection, ScanStyles.String(scanArguments, "detectMode", "auto"));
        // A saved paper value that matches no item Tag (ignoring case) is appended as an extra
        // item marked as saved so it can still be selected; a saved "Letter" with only an A4 item
        // adds one item tagged Letter.
        var paper = ScanStyles.String(scanArguments, "paper", "A4");
        if (!scanPdfPaper.Items.Cast<ComboBoxItem>().Any(item => string.Equals(Convert.ToString(item.Tag), paper, StringComparison.OrdinalIgnoreCase))) {
          scanPdfPaper.Items.Add(new ComboBoxItem { Content = "PDF：" + paper + "（已保存）", Tag = paper });
        }
        SetScanChoice(scanPdfPaper, paper);
        // The paper picker is shown only for the scanEnhancePdf operation.
        scanPdfPaper.Visibility = scanOperation != null && scanOperation.Key == "scanEnhancePdf" ? Visibility.Visible : Visibility.Collapsed;
        scanStrength.Value = ScanStyles.Number(scanArguments, "strength", 60, 0, 100);
        scanBrightness.Value = ScanStyles.Number(scanArguments, "brightness", 0, -30, 30);
        scanContrast.Value = ScanStyles.Number(scanArguments, "contrast", 0, -30, 30);
        scanStyle.ToolTip = ScanStyles.Description(ScanStyles.String(scanArguments, "scanStyle", "natural"));
        UpdateScanAdjustmentLabels();
      } finally { scanUpdatingTools = false; }
      RefreshScanWarnings(CurrentScanPage());
    }
    /// <summary>
    /// Slider values are truncated by the int cast, so 42.7 shows as 42; each label is skipped
    /// while it or its slider is still null.
    /// </summary>
    private void UpdateScanAdjustmentLabels() {
      if (scanStrengthLabel != null && scanStrength != null) scanStrengthLabel.Text = "增强 " + ((int)scanStrength.Value);
      if (scanBrightnessLabel != null && scanBrightness != null) scanBrightnessLabel.Text = "亮度 " + ((int)scanBrightness.Value);
      if (scanContrastLabel != null && scanContrast != null) scanContrastLabel.Text = "对比 " + ((int)scanContrast.Value);
    }
    /// <summary>
    /// Every page gets a new Revision and loses its effect, effect file and effect warnings, so no
    /// effect made under the old options still matches a page; the running render is cancelled and
    /// a fresh one queued.
    /// </summary>
    private void InvalidateScanEffects() {
      foreach (var page in scanPages.Values) { page.Revision++; page.Effect = null; page.EffectPath = null; page.EffectWarnings = new string[0]; }
      CancelScanRender();
      // In effect view the stale image is cleared at once rather than left showing until the new
      // render arrives.
      if (previewEffectMode) { previewImage.Source = null; scanStatus.Text = "参数已修改，正在更新效果…"; }
      RefreshScanWarnings(CurrentScanPage());
      ScheduleScanRender();
    }
    /// <summary>
    /// Builds the warning box from the mode warning plus the page's detection and effect warnings,
    /// drops blank entries and duplicates, joins them with newlines, and collapses the box when
    /// nothing is left.
    /// </summary>
    private void RefreshScanWarnings(ScanPageDraft page) {
      if (scanWarning == null) return;
      var warnings = new List<string>();
      var modeWarning = ScanStyles.Warning(scanArguments); if (modeWarning.Length > 0) warnings.Add(modeWarning);
      if (page != null) {
        // Detection warnings are hidden only for a page that needed review and has been confirmed;
        // pages that never needed review keep them.
        if (!page.ReviewConfirmed || !page.RequiresReview) warnings.AddRange(page.DetectionWarnings ?? new string[0]);
        if (page.RequiresReview && !page.ReviewConfirmed) warnings.Add("这是一组建议四角，尚未确认；导出前会逐张检查，不会直接按不确定边缘裁切。");
        // Effect warnings count only when they were produced for the page's current Revision.
        if (page.EffectRevision == page.Revision) warnings.AddRange(page.EffectWarnings ?? new string[0]);
      }
      scanWarning.Text = string.Join("\n", warnings.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct().ToArray());
      scanWarning.Visibility = scanWarning.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Case-insensitive substring tests run in a fixed order and the first match wins, so a method
    /// containing both "full" and "model" gets the full-image label; null is treated as empty and
    /// falls through to the generic label.
    /// </summary>
    private static string ScanDetectionLabel(string method) {
      var value = (method ?? "").ToLowerInvariant();
      if (value.Contains("full")) return "保留完整图片";
      if (value.Contains("classic") || value.Contains("contour") || value.Contains("traditional")) return "传统边缘定位";
      if (value.Contains("model") || value.Contains("lc100") || value.Contains("docaligner")) return "智能边缘定位";
      if (value.Contains("manual")) return "手动四角";
      return "已识别边缘";
    }
    /// <summary>
    /// The move is made on a copy with each coordinate clamped to 0..1, so x 0.95 plus dx 0.1
    /// becomes 1.0; if the result fails ValidScanCorners only a status message is shown and
    /// page.Corners is left untouched.
    /// </summary>
    private void MoveScanCorner(ScanPageDraft page, int corner, double dx, double dy) {
      var next = CopyScanCorners(page.Corners);
      next[corner][0] = Math.Max(0d, Math.Min(1d, next[corner][0] + dx));
      next[corner][1] = Math.Max(0d, Math.Min(1d, next[corner][1] + dy));
      if (!ValidScanCorners(next)) { scanStatus.Text = "四角需保持围成凸四边形，不能交叉或重叠。"; return; }
      CancelScanRender();
      // A dragged corner counts as manual, but ReviewConfirmed is true only for pages that never
      // required review, so moving a suggested corner does not confirm it.
      page.Corners = next; page.ManuallyAdjusted = true; page.ReviewConfirmed = !page.RequiresReview; page.Revision++; page.Effect = null; page.EffectPath = null;
      RedrawScanOverlay(); scanStatus.Text = "四角已调整；点击“效果”查看，源图片保持不变。";
      RefreshScanPreviewControls(); RefreshScanWarnings(page);
    }
    /// <summary>
    /// Ignored while busy or loading, or when the corners are not a valid quad; the corners are
    /// deep-copied. A manual set confirms review, while a non-manual set confirms only pages that
    /// never needed review; the view returns to the original image and a render is queued.
    /// </summary>
    private void SetScanCorners(double[][] corners, bool manual = true) {
      var page = CurrentScanPage();
      if (page == null || busy || scanLoading || !ValidScanCorners(corners)) return;
      page.Corners = CopyScanCorners(corners);
      page.ManuallyAdjusted = manual;
      page.ReviewConfirmed = manual || !page.RequiresReview;
      page.Revision++; page.Effect = null; page.EffectPath = null; previewEffectMode = false; CancelScanRender();
      ShowScanDraft(page); RefreshScanPreviewControls(); ScheduleScanRender();
    }
    /// <summary>
    /// The path and a copy of the argument dictionary are captured before any await, so later edits
    /// to scanArguments' entries do not change what the worker receives.
    /// </summary>
    private async Task RedetectScanPageAsync() {
      var page = CurrentScanPage();
      var path = scanCurrentPath;
      var arguments = scanArguments == null ? null : new Dictionary<string, object>(scanArguments);
      if (page == null || arguments == null || string.IsNullOrWhiteSpace(path) || busy || scanLoading) return;
      CancelScanRender();
      scanLoading = true;
      RefreshScanPreviewControls();
      scanStatus.Text = "正在特别耐心地重新识别纸张边缘，慢的时候不要着急…";
      // On failure the old draft is shown again along with the cleaned error text, and the finally
      // block always clears scanLoading and refreshes the controls.
      try {
        var refreshed = await Task.Run(() => BuildScanPageDraft(path, arguments, false));
        // If another page became current while detection ran, the result is dropped instead of
        // replacing the wrong page.
        if (!object.ReferenceEquals(CurrentScanPage(), page)) return;
        // The new draft's Revision is one past the old draft's, so it is newer than anything
        // rendered for the old corners; an EffectRevision of -1 marks it as having no effect
        // rendered yet.
        refreshed.ManuallyAdjusted = false; refreshed.ReviewConfirmed = !refreshed.RequiresReview; refreshed.Revision = page.Revision + 1;
        refreshed.EffectRevision = -1;
        scanPages[path] = refreshed;
        previewEffectMode = false; ShowScanDraft(refreshed);
      } catch (Exception error) { scanStatus.Text = "重识别失败，原有边缘仍保留。请稍后再试。" + Environment.NewLine + Cleaned(error.Message); ShowScanDraft(page); }
      finally { scanLoading = false; RefreshScanPreviewControls(); }
    }
    /// <summary>
    /// Restarting the timer on each call coalesces a burst of edits into one tick after the last
    /// edit; nothing is queued outside correction mode.
    /// </summary>
    private void ScheduleScanRender() {
      if (scanRenderTimer == null || !scanCorrectionActive) return;
      scanRenderTimer.Stop(); scanRenderTimer.Start();
    }
    /// <summary>
    /// Fits the page uniformly into scanImageArea and centres it: a 2000×1000 page in an 800×600
    /// area gives scale min(0.4, 0.6) = 0.4 and a rect 800×400 at (0, 100). A page or area without
    /// a size gives Rect.Empty.
    /// </summary>
    private Rect ScanImageRect(ScanPageDraft page) {
      if (page == null || scanImageArea == null || page.Width < 1 || page.Height < 1 || scanImageArea.ActualWidth <= 0 || scanImageArea.ActualHeight <= 0) return Rect.Empty;
      var scale = Math.Min(scanImageArea.ActualWidth / page.Width, scanImageArea.ActualHeight / page.Height);
      var width = page.Width * scale; var height = page.Height * scale;
      return new Rect((scanImageArea.ActualWidth - width) / 2, (scanImageArea.ActualHeight - height) / 2, width, height);
    }
    /// <summary>
    /// Hidden unless the page is editable and has a laid-out rect; otherwise it places the handles,
    /// draws the outline, and sets scanOutside to the image rect with the corner quad excluded.
    /// </summary>
    private void RedrawScanOverlay() {
      if (scanOverlay == null) return;
      var page = CurrentScanPage(); var rect = ScanImageRect(page);
      var editable = CanEditScanPage(page) && !rect.IsEmpty;
      scanOverlay.Visibility = editable ? Visibility.Visible : Visibility.Collapsed;
      if (!editable) return;
      var points = new PointCollection();
      for (var i = 0; i < 4; i++) {
        // With that 800×400 rect at (0, 100), corner (0.5, 0.25) lands at (400, 200), and its
        // handle is centred there by subtracting half its size.
        var p = new Point(rect.Left + page.Corners[i][0] * rect.Width, rect.Top + page.Corners[i][1] * rect.Height);
        points.Add(p);
        Canvas.SetLeft(scanHandles[i], p.X - scanHandles[i].Width / 2); Canvas.SetTop(scanHandles[i], p.Y - scanHandles[i].Height / 2);
      }
      scanPolygon.Points = points;
      var inside = new StreamGeometry();
      using (var context = inside.Open()) { context.BeginFigure(points[0], true, true); context.PolyLineTo(points.Skip(1).ToList(), true, true); }
      inside.Freeze();
      scanOutside.Data = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(rect), inside);
    }
    /// <summary>
    /// Resyncs the enabled state, visibility and styles of every scan tool from busy, scanLoading,
    /// previewEffectMode and the current page, and ends by redrawing the overlay.
    /// </summary>
    private void RefreshScanPreviewControls() {
      if (!scanCorrectionActive || scanTools == null) return;
      scanTools.Visibility = Visibility.Visible;
      var page = CurrentScanPage(); var ready = page != null && !scanLoading && !busy;
      // The original-image button depends only on busy, so it stays usable while detection is
      // loading; the effect button needs a ready page.
      if (effectOriginalButton != null) { effectOriginalButton.IsEnabled = !busy; effectOriginalButton.Visibility = Visibility.Visible; effectOriginalButton.Style = (Style)FindResource(previewEffectMode ? "Q.ToolButton" : "Q.OperationSelected"); }
      if (effectResultButton != null) { effectResultButton.IsEnabled = ready; effectResultButton.Visibility = Visibility.Visible; effectResultButton.Style = (Style)FindResource(previewEffectMode ? "Q.OperationSelected" : "Q.ToolButton"); }
      if (effectState != null) effectState.Visibility = Visibility.Collapsed;
      if (parameterEffectButton != null) parameterEffectButton.Visibility = Visibility.Collapsed;
      if (markdownFilePreviewStart != null) markdownFilePreviewStart.Visibility = Visibility.Collapsed;
      if (usePreviewPage != null) { usePreviewPage.Visibility = Visibility.Collapsed; usePreviewPage.IsEnabled = false; }
      previousPage.IsEnabled = !busy && previewPage > 1; nextPage.IsEnabled = !busy && previewPage < scanPaths.Count; previewPageBox.IsEnabled = !busy && scanPaths.Count > 0;
      scanRedetect.IsEnabled = !busy && !scanLoading && scanCurrentPath != null; scanFullImage.IsEnabled = scanRestore.IsEnabled = ready;
      // When the current page has unconfirmed suggested corners, the confirm button appears and
      // Export drops its primary style.
      var requiresConfirm = ready && page.RequiresReview && !page.ReviewConfirmed;
      scanConfirmCorners.Visibility = requiresConfirm ? Visibility.Visible : Visibility.Collapsed; scanConfirmCorners.IsEnabled = ready;
      scanExport.Style = (Style)FindResource(requiresConfirm ? "Q.ToolButton" : "Q.PrimaryButton");
      foreach (var control in new Control[] { scanStyle, scanColor, scanDenoise, scanShadow, scanDetection, scanPdfPaper, scanStrength, scanBrightness, scanContrast, scanResetStyle }) if (control != null) control.IsEnabled = !busy && !scanLoading;
      scanExport.IsEnabled = !busy && !scanLoading && scanPaths.Count > 0 && page != null;
      // missing counts selected paths that have no draft yet, and pending counts drafts awaiting
      // confirmation: three paths with one missing and one pending give "检查并导出 · 3 · 待确认 1".
      var missing = scanPaths.Count(path => !scanPages.ContainsKey(path)); var pending = scanPages.Values.Count(item => item.RequiresReview && !item.ReviewConfirmed);
      scanExport.Content = (missing > 0 ? "检查并导出" : scanOperation != null && scanOperation.Key == "scanEnhancePdf" ? "导出增强 PDF" : "导出增强图片") + (scanPaths.Count > 1 ? " · " + scanPaths.Count : "") + (pending > 0 ? " · 待确认 " + pending : "");
      scanStop.Visibility = scanLoading || scanRendering ? Visibility.Visible : Visibility.Collapsed; scanStop.IsEnabled = !busy; scanExit.IsEnabled = !busy;
      RedrawScanOverlay();
    }
    /// <summary>
    /// Includes only drafts whose key is among scanPaths (ignoring case) and throws if any of them
    /// still needs confirmation; corner arrays are cloned so later edits cannot reach the export
    /// arguments, scanManualConfirmed is forced true, and maxEdge is removed from the copy.
    /// </summary>
    private Dictionary<string, object> BuildScanExportArguments(Dictionary<string, object> baseArgs) {
      var arguments = new Dictionary<string, object>(baseArgs ?? new Dictionary<string, object>());
      var corners = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      var signatures = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      foreach (var item in scanPages) if (scanPaths.Contains(item.Key, StringComparer.OrdinalIgnoreCase)) {
        if (item.Value.RequiresReview && !item.Value.ReviewConfirmed) throw new InvalidOperationException("请先确认本批图片的建议四角。");
        corners[item.Key] = CopyScanCorners(item.Value.Corners); signatures[item.Key] = item.Value.SourceSignature;
      }
      arguments["scanCornersByPath"] = corners;
      arguments["scanSourceSignaturesByPath"] = signatures;
      arguments["scanManualConfirmed"] = true;
      arguments.Remove("maxEdge");
      return arguments;
    }
    /// <summary>
    /// Checks state, then picks a destination by case: a single path uses an image save dialog,
    /// several paths for a non-PDF operation use a folder, and several paths for the PDF operation
    /// use a PDF save dialog.
    /// </summary>
    private async Task ExportScanCorrectionAsync() {
      if (!scanCorrectionActive || scanOperation == null || scanArguments == null || busy) return;
      if (scanPaths.Count == 0 || scanPages.Values.Any(page => page.RequiresReview && !page.ReviewConfirmed)) { scanStatus.Text = "还有页面尚未完成识别或确认，请先查看四角。"; return; }
      string saveFile = null;
      var directory = "";
      var baseName = ScanStyles.String(scanArguments, "pdfBaseName", "");
      // Without a saved pdfBaseName, the first selected file's name without extension is used,
      // with a fixed fallback when that is empty.
      if (baseName.Length == 0 && scanPages.Count > 0) baseName = Path.GetFileNameWithoutExtension(Cleaned(Path.GetFileName(scanPaths[0])));
      if (baseName.Length == 0) baseName = "增强图片";
      if (scanPaths.Count == 1) {
        CancelScanRender();
        var file = new Microsoft.Win32.SaveFileDialog { Filter = "图片文件 (*.png;*.jpg)|*.png;*.jpg|JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png", FileName = baseName + "-增强.jpg" };
        if (file.ShowDialog(this) != true) { scanStatus.Text = "已返回效果预览，尚未导出。"; return; }
        saveFile = file.FileName; directory = Path.GetDirectoryName(saveFile) ?? "";
      } else if (scanOperation.Key != "scanEnhancePdf") {
        CancelScanRender();
        var picker = new System.Windows.Forms.FolderBrowserDialog { Description = "选择批量增强图片的保存位置", SelectedPath = Path.GetDirectoryName(scanPaths[0]) ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK) { scanStatus.Text = "已返回效果预览，尚未导出。"; return; }
        try {
          directory = picker.SelectedPath;
          // Copies each source image into the chosen folder with CreateNew, skipping names already
          // there; the first failed copy shows its message and stops the export before anything
          // starts.
          for (var i = 0; i < scanPaths.Count; i++) {
            var source = Path.Combine(directory, Cleaned(Path.GetFileName(scanPaths[i]))); if (File.Exists(source)) continue;
            using (var input = new FileStream(QuickSession.ScanIoPath(scanPaths[i]), FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(QuickSession.ScanIoPath(source), FileMode.CreateNew, FileAccess.Write, FileShare.None)) input.CopyTo(output);
          }
        } catch (Exception error) { scanStatus.Text = "源文件暂未同步到所选位置：" + Cleaned(error.Message) + "\n请让设备保持打开一小会儿，或用另一个文件夹导出。"; return; }
      } else {
        CancelScanRender();
        var file = new Microsoft.Win32.SaveFileDialog{Filter="PDF 文件 (*.pdf)|*.pdf",FileName=baseName+"-增强.pdf"};
        if(file.ShowDialog(this)!=true){scanStatus.Text="已返回效果预览，尚未导出。";return;}
        saveFile=file.FileName;directory=Path.GetDirectoryName(saveFile)??"";
      }
      var arguments = BuildScanExportArguments(scanArguments);
      arguments["outputDirectory"] = directory;
      arguments["outputSaveFile"] = saveFile;
      var operation = scanOperation;
      // Leaves correction mode before starting: loads and renders are cancelled, both version
      // counters move past any outstanding work, the overlay and tools are hidden, and the window
      // goes busy.
      scanCorrectionActive = false; scanLoading = false; CancelScanRender(); CancelScanLoad();
      if (scanOverlay != null) scanOverlay.Visibility = Visibility.Collapsed;
      if (scanTools != null) scanTools.Visibility = Visibility.Collapsed;
      scanLoadVersion++; scanRenderVersion++;
      RefreshScanPreviewControls(); SetBusy(true); SaveSelectedOperationDraft();
      // If starting throws, busy is cleared and the message shown, but correction mode stays off.
      try { StartAsyncOperation(operation, arguments); }
      catch (Exception error) { SetBusy(false); scanStatus.Text = Cleaned(error.Message); }
    }
    /// <summary>
    /// Stops loading and rendering but keeps every draft, and the status text depends on whether a
    /// page was already shown.
    /// </summary>
    private void StopScanPreviewWork() {
      CancelScanLoad(); CancelScanRender(); scanLoading = scanRendering = false;
      if (scanStatus != null) scanStatus.Text = scanCurrentPath == null ? "已停止读取，可重新进入本功能继续。" : "已停止预览，已有四角修正已保留；可点“重识别”或“效果”继续。";
      RefreshScanPreviewControls();
    }
    /// <summary>
    /// Bumping scanLoadVersion starts a new load generation; the token source is cancelled,
    /// disposed and nulled so it is used only once.
    /// </summary>
    private void CancelScanLoad() { scanLoadVersion++; if (scanLoadCancellation != null) { scanLoadCancellation.Cancel(); scanLoadCancellation.Dispose(); scanLoadCancellation = null; } }
    /// <summary>
    /// Also stops the timer so a queued tick cannot begin a render after the cancel, and clears
    /// scanRendering.
    /// </summary>
    private void CancelScanRender() { scanRenderVersion++; if (scanRenderTimer != null) scanRenderTimer.Stop(); if (scanRenderCancellation != null) { scanRenderCancellation.Cancel(); scanRenderCancellation.Dispose(); scanRenderCancellation = null; } scanRendering = false; }
    /// <summary>
    /// When correction was active, its stable preset values and the workbench output setting are
    /// merged into the operation's draft before all scan state is cleared, so those options outlast
    /// this session.
    /// </summary>
    private void EndScanCorrection() {
      if (scanCorrectionActive && scanOperation != null && scanArguments != null) {
        ParameterDraft draft; if (!drafts.TryGetValue(DraftKey(scanOperation), out draft)) draft = new ParameterDraft();
        foreach (var item in StablePresetArguments(scanOperation.Key, scanArguments)) draft.Values[item.Key] = item.Value;
        object workbenchOutput; if (scanArguments.TryGetValue(WorkbenchOutputKey, out workbenchOutput)) draft.Values[WorkbenchOutputKey] = workbenchOutput;
        drafts[DraftKey(scanOperation)] = draft;
      }
      scanCorrectionActive = false; CancelScanLoad(); CancelScanRender(); scanLoading = false; scanPages.Clear(); scanPaths.Clear(); scanCurrentPath = null; scanArguments = null; scanOperation = null;
      if (scanOverlay != null) scanOverlay.Visibility = Visibility.Collapsed;
      if (scanTools != null) scanTools.Visibility = Visibility.Collapsed;
      previewEffectMode = false;
    }
    /// <summary>
    /// Walks up the visual tree from the event source; reaching scanTools means true, and reaching
    /// previewBorder first ends the search with false.
    /// </summary>
    private bool IsScanPreviewToolElement(DependencyObject source) {
      for (var current = source; current != null; current = VisualTreeHelper.GetParent(current)) {
        if (object.ReferenceEquals(current, scanTools)) return true;
        if (object.ReferenceEquals(current, previewBorder)) break;
      }
      return false;
    }
    /// <summary>
    /// A blank or missing path throws FileNotFoundException; OnLoad reads the whole image while the
    /// stream is open so the file is released after the using block, and Freeze lets the bitmap
    /// cross threads.
    /// </summary>
    private static BitmapSource LoadScanBitmap(string path) {
      if (string.IsNullOrWhiteSpace(path) || !File.Exists(QuickSession.ScanIoPath(path))) throw new FileNotFoundException("扫描预览图未生成，请重试。");
      using (var stream = new FileStream(QuickSession.ScanIoPath(path), FileMode.Open, FileAccess.Read, FileShare.Read)) {
        var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
        return image;
      }
    }
    /// <summary>
    /// Top-left, top-right, bottom-right, bottom-left, with y pointing down; the whole image passes
    /// ValidScanCorners.
    /// </summary>
    private static double[][] FullScanCorners() { return new[] { new[] {0d,0d}, new[] {1d,0d}, new[] {1d,1d}, new[] {0d,1d} }; }
    /// <summary>
    /// Each point array is cloned so edits to the copy leave the source untouched; a null list or
    /// point stays null.
    /// </summary>
    private static double[][] CopyScanCorners(double[][] corners) { return corners == null ? null : corners.Select(point => point == null ? null : (double[])point.Clone()).ToArray(); }
    /// <summary>
    /// Needs four finite points within 0..1. Each consecutive edge pair must have a cross product
    /// above 0.00001, so every turn has the same sign and the quad is convex with no crossing or
    /// repeated point. Each side must be at least 0.008 long, since 0.000064 is its square. The
    /// shoelace sum, twice the signed area, must reach 0.01; the full image gives 2.
    /// </summary>
    private static bool ValidScanCorners(double[][] corners) {
      if (corners == null || corners.Length != 4) return false;
      foreach (var point in corners) {
        if (point == null || point.Length != 2 || point.Any(value => double.IsNaN(value) || double.IsInfinity(value) || value < 0 || value > 1)) return false;
      }
      double shoelace = 0;
      for (var i = 0; i < 4; i++) {
        var a = corners[i]; var b = corners[(i + 1) % 4]; var c = corners[(i + 2) % 4];
        if ((b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]) <= 0.00001) return false;
        var sideX = b[0] - a[0]; var sideY = b[1] - a[1]; if (sideX * sideX + sideY * sideY < 0.000064) return false;
        shoelace += a[0] * b[1] - b[0] * a[1];
      }
      return shoelace >= 0.01;
    }
  }
}
