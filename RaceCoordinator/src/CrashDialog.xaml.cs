/*
 * Shows the paths of a crash dump and a log file as bulleted lines, opens the dialog's hyperlink
 * in the system's default handler, and closes on OK.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

namespace RaceCoordinator {
  public partial class CrashDialog : Window {
    public CrashDialog(String dumpFile, String logFile) {
      InitializeComponent();

      Body1.Text = "Debug files created.  Please post the following files to the Drop Box folder below:";
      File1.Text = "• " + dumpFile;
      File2.Text = "• " + logFile;

    }

    private void DropBoxFolderNavigate(object sender, RequestNavigateEventArgs e)
    {
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      // Marking the event handled keeps the window from also navigating to the link itself after
      // the shell has opened it.
      e.Handled = true;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
