using System.Windows;

namespace TermitMc.Views;

/// <summary>Window asking which lines to export on log save: scrollback or transcript.</summary>
public partial class LogExportWindow : Window
{
    /// <summary>
    /// Stays at its default until OK is pressed, so read it only when ShowDialog returned true.
    /// </summary>
    public SessionLogMode Mode { get; private set; }

    public LogExportWindow(string sessionTitle)
    {
        InitializeComponent();
        HeaderText.Text = $"Что сохранить из сессии «{sessionTitle}»?";
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Anything but a checked transcript option exports the scrollback.
        Mode = TranscriptRadio.IsChecked == true
            ? SessionLogMode.Transcript
            : SessionLogMode.Scrollback;
        DialogResult = true;
    }
}
