using System.Diagnostics;
using System.IO;
using System.Windows;

using TermitMc.Core.Diagnostics;

namespace TermitMc.Views;

public partial class CrashWindow : Window {
  private readonly string _report;
  private readonly bool _canContinue;
  private readonly bool _pendingReport;

  public bool ContinueRequested { get; private set; }

  /// <summary>
  /// Private: windows are created only through ShowFor and ShowPending.
  /// </summary>
  private CrashWindow(string header, string message, string report, bool canContinue, bool pendingReport, string? hint) {
    InitializeComponent();

    _report = report;
    _canContinue = canContinue;
    _pendingReport = pendingReport;

    HeaderText.Text = header;
    MessageText.Text = message;
    DetailsBox.Text = report;

    // Read-only, but the text can still be selected and copied.
    DetailsBox.IsReadOnly = true;

    if (!string.IsNullOrWhiteSpace(hint)) {
      HintText.Text = hint;
    }

    ContinueButton.Visibility = canContinue ? Visibility.Visible : Visibility.Collapsed;
    SuppressCheck.Visibility = pendingReport ? Visibility.Visible : Visibility.Collapsed;

    // When continuing is possible, the close button keeps its plain style and reads as closing the
    // app.
    if (canContinue) {
      CloseButton.Content = "Закрыть приложение";

      return;
    }

    // For a pending report from an earlier run, closing just dismisses the window. Otherwise it
    // closes the app and gets the accent style.
    CloseButton.Content = pendingReport ? "Закрыть" : "Закрыть приложение";
    CloseButton.Style = (Style)FindResource("AccentButton");
  }

  public static bool ShowFor(string source, Exception exception, bool canContinue, string? hint = null) {
    // The report names the log file that this exception was just appended to.
    string logPath = CrashReport.AppendLog(source, exception);
    string report = CrashReport.BuildReport(source, exception, logPath);

    var window = new CrashWindow("Непредвиженная ошибка", CrashReport.Describe(exception), report, canContinue, false, hint);

    SetActiveOwner(window);

    window.ShowDialog();

    // The checkbox is read after the dialog closes, whichever way it was closed.
    if (window.SuppressCheck.IsChecked == true) {
      CrashReport.SuppressReports();
    }

    // False unless Continue was pressed, including when the title-bar close is used.
    return window.ContinueRequested;
  }

  public static void ShowPending(string report) {
    string message = CrashReport.Summarize(report);

    var window = new CrashWindow("Приложение было закрыто из-за ошибки", message, report, false, true, "Сейчас приложение работает нормально. Окно показывается один раз — файл отчёта удалится, когда закроешь его.");

    SetActiveOwner(window);

    window.ShowDialog();

    if (window.SuppressCheck.IsChecked == true) {
      CrashReport.SuppressReports();
    }
    else {
      // The pending report is cleared only when reports weren't suppressed.
      CrashReport.ClearPending();
    }
  }

  // A crash window is usually up by the time anything else exists, so point it
  // at the most recently shown window instead of whichever window started the app.
  internal static void SetActiveOwner(Window window) {
    DialogPlacement.Attach(window, null);
  }

  private void OnCopyClick(object sender, RoutedEventArgs e) {
    try {
      Clipboard.SetText(_report);
    } catch {
      // clipboard is busy or unavailable
    }
  }

  private void OnOpenLogClick(object sender, RoutedEventArgs e) {
    try {
      // Makes sure the data folder exists before the shell is asked to open the log.
      Directory.CreateDirectory(CrashReport.DataDir);

      Process.Start(new ProcessStartInfo(CrashReport.LogPath) { UseShellExecute = true });
    } catch {
      // no app for .log files or explorer is busted
    }
  }

  private void OnContinueClick(object sender, RoutedEventArgs e) {
    // Guards against the hidden button being invoked anyway.
    if (!_canContinue) {
      return;
    }

    ContinueRequested = true;
    Close();
  }

  private void OnCloseClick(object sender, RoutedEventArgs e) {
    ContinueRequested = false;
    Close();
  }
}
