using System.Windows;
using System.Windows.Threading;
using TermitMc.Core.Diagnostics;

namespace TermitMc.Views;

/// <summary>
/// The single place new TermitMc dialogs must use.
/// </summary>
public static class ThemedMessageBox
{
    /// <summary>
    /// Shows a themed modal dialog and returns the answer.
    /// </summary>
    /// <param name="owner">Parent window. Null uses the active window or screen centre.</param>
    /// <param name="message">Primary text shown on the left.</param>
    /// <param name="title">Title text and native window title. An empty title uses TermitMc.</param>
    /// <param name="icon">Small themed status icon.</param>
    /// <param name="buttons">Defines the visible buttons and Enter/Esc rules.</param>
    /// <param name="hint">
    /// Secondary muted line. Null or blank leaves it unchanged.
    /// </param>
    /// <param name="detail">Optional scrollable detail. Empty or null hides it.</param>
    /// <param name="logToJournal">
    /// Record the dialog into today's CrashReport journal. When omitted, Error and Warning
    /// dialogs are recorded automatically: they are the contexts that had to be reconstructed
    /// after the fact.
    /// </param>
    public static ThemedResult Show(
        Window? owner,
        string message,
        string title = "",
        ThemedIcon icon = ThemedIcon.None,
        ThemedButtons buttons = ThemedButtons.Ok,
        string? hint = null,
        string? detail = null,
        bool? logToJournal = null)
    {
        // Re-runs the call on the UI thread and blocks until it returns. Without an Application,
        // it continues on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Show(
                owner,
                message,
                title,
                icon,
                buttons,
                hint,
                detail,
                logToJournal));
        }

        // An explicit true or false wins. Null logs only Error and Warning dialogs.
        if (logToJournal ?? icon is ThemedIcon.Error or ThemedIcon.Warning)
        {
            CrashReport.AppendLog(
                string.IsNullOrWhiteSpace(title) ? "Диалог" : $"Диалог «{title}»",
                message);
        }

        var window = new ThemedMessageWindow();
        window.Configure(message, title, icon, buttons, hint, detail);
        DialogPlacement.Attach(window, owner);
        window.ShowDialog();
        // The value set by Finish, or Cancel when the window was closed without a button.
        return window.Result;
    }
}
