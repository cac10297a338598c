/*
 * Builds one QuickSession at startup, rooted in a PdfWorkbench folder under the user's local
 * application data, opens a QuickWindow on it, and disposes the session on exit.
 */
using System;
using System.IO;
using System.Windows;

namespace PdfWorkbench {
  public partial class App : Application {
    private QuickSession session;
    private void OnStartup(object sender, StartupEventArgs e) {
      session = new QuickSession(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdfWorkbench"), null);
      new QuickWindow(session).Show();
    }
    private void OnExit(object sender, ExitEventArgs e) { if (session != null) session.Dispose(); }
  }
}
