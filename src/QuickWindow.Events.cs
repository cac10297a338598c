/*
 * WPF handlers for the scan-correction view. Tool changes write into scanArguments and invalidate
 * rendered effects. Buttons switch between the original and effect previews or set corners. Page
 * navigation goes through ShowScanPageAsync. Dragging a handle turns pixel movement into
 * normalized corner movement. The style, choice and slider handlers return early while
 * scanUpdatingTools is set, so controls being refreshed from the arguments do not write back into
 * them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PdfWorkbench {
  public sealed partial class QuickWindow : Window {
    private void ScanStyle_Changed(object sender, SelectionChangedEventArgs e) {
      var item = scanStyle.SelectedItem as ComboBoxItem;
      if (scanUpdatingTools || scanArguments == null || item == null) return;
      var style = Convert.ToString(item.Tag);
      // When IsFixed is true for the chosen style, Apply writes that style into the arguments.
      // Otherwise only the scanStyle key is recorded.
      if (ScanStyles.IsFixed(style)) ScanStyles.Apply(scanArguments, style); else scanArguments["scanStyle"] = style;
      UpdateScanToolsFromArguments(); InvalidateScanEffects();
    }
    /// <summary>
    /// Serves every choice box: the box's Tag names the argument key, and the selected item's Tag
    /// supplies its value.
    /// </summary>
    private void ScanChoice_Changed(object sender, SelectionChangedEventArgs e) {
      var box = (ComboBox)sender; var item = box.SelectedItem as ComboBoxItem;
      if (scanUpdatingTools || scanArguments == null || item == null) return;
      scanArguments[Convert.ToString(box.Tag)] = Convert.ToString(item.Tag);
      ScanToolsChanged();
    }
    private void ScanSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) {
      // Labels refresh before the guard, so they also follow changes made from code.
      UpdateScanAdjustmentLabels();
      if (scanUpdatingTools || scanArguments == null) return;
      // The slider's Tag names the argument key, and its value is stored rounded to an integer.
      scanArguments[Convert.ToString(((Slider)sender).Tag)] = (int)Math.Round(e.NewValue);
      ScanToolsChanged();
    }
    /// <summary>
    /// Normalizes first so the controls and the invalidated effects both see the adjusted argument
    /// set.
    /// </summary>
    private void ScanToolsChanged() { scanArguments = ScanStyles.Normalize(scanArguments); UpdateScanToolsFromArguments(); InvalidateScanEffects(); }
    private void ScanResetStyle_Click(object sender, RoutedEventArgs e) {
      if (scanArguments == null) return;
      // Reapplies the style that BaseStyle returns for the current arguments, discarding manual
      // tool changes.
      ScanStyles.Apply(scanArguments, ScanStyles.BaseStyle(scanArguments)); UpdateScanToolsFromArguments(); InvalidateScanEffects();
    }
    private void EffectOriginal_Click(object sender, RoutedEventArgs e) { previewEffectMode = false; ShowScanDraft(CurrentScanPage()); }
    private void EffectResult_Click(object sender, RoutedEventArgs e) { previewEffectMode = true; ShowScanDraft(CurrentScanPage()); }
    private async void ScanRedetect_Click(object sender, RoutedEventArgs e) { await RedetectScanPageAsync(); }
    private void ScanFullImage_Click(object sender, RoutedEventArgs e) { SetScanCorners(FullScanCorners()); }
    /// <summary>
    /// Restores the corners saved at detection time.
    /// </summary>
    private void ScanRestore_Click(object sender, RoutedEventArgs e) { var page = CurrentScanPage(); if (page != null) SetScanCorners(page.DetectedCorners, false); }
    private void ScanConfirmCorners_Click(object sender, RoutedEventArgs e) { var page = CurrentScanPage(); if (page != null) SetScanCorners(page.Corners); }
    private async void ScanExport_Click(object sender, RoutedEventArgs e) { await ExportScanCorrectionAsync(); }
    private void ScanStop_Click(object sender, RoutedEventArgs e) { StopScanPreviewWork(); }
    private void ScanExit_Click(object sender, RoutedEventArgs e) {
      EndScanCorrection(); previewImage.Source = null; scanWarning.Visibility = Visibility.Collapsed; scanStatus.Text = "已退出扫描修正。";
    }
    /// <summary>
    /// Out-of-range page numbers are clamped by ShowScanPageAsync, so the first and last pages stay
    /// put.
    /// </summary>
    private async void PreviousPage_Click(object sender, RoutedEventArgs e) { await ShowScanPageAsync(previewPage - 1); }
    private async void NextPage_Click(object sender, RoutedEventArgs e) { await ShowScanPageAsync(previewPage + 1); }
    private async void PreviewPageBox_KeyDown(object sender, KeyEventArgs e) {
      if (e.Key != Key.Enter) return;
      // Only the text before a slash is parsed, so "3 / 10" goes to page 3. Unparseable text is
      // reset to the current page display.
      int number; if (int.TryParse(previewPageBox.Text.Split('/').First().Trim(), out number)) await ShowScanPageAsync(number); else previewPageBox.Text = previewPage + " / " + scanPaths.Count;
    }
    private void ScanHandle_DragDelta(object sender, DragDeltaEventArgs e) {
      // The handle's index in scanHandles is the corner index. A sender that is not a handle gives
      // -1 and is ignored.
      var page = CurrentScanPage(); var rect = ScanImageRect(page); var corner = Array.IndexOf(scanHandles, sender);
      if (corner < 0 || !CanEditScanPage(page) || rect.IsEmpty) return;
      // Drag deltas are divided by the displayed image size to become normalized. For example, 50
      // pixels on a 500-pixel-wide image moves the corner by 0.1.
      MoveScanCorner(page, corner, e.HorizontalChange / rect.Width, e.VerticalChange / rect.Height);
    }
    private void ScanImageArea_SizeChanged(object sender, SizeChangedEventArgs e) { RedrawScanOverlay(); }
  }
}
