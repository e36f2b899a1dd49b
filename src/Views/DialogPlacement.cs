using System.Windows;

namespace TermitMc.Views;

internal static class DialogPlacement {
  // Say what to anchor a dialog to explicitly: a given owner if it's visible
  // and loaded, otherwise the most recently shown visible window.
  public static void Attach(Window dialog, Window? owner = null) {
    // A given owner is used only when visible and loaded. Otherwise the fallback is used.
    Window? anchor = owner != null && owner.IsVisible && owner.IsLoaded ? owner : TopmostVisible();

    // A dialog is never made its own owner. With no anchor it stays unowned.
    if (anchor != null && anchor != dialog) {
      try {
        dialog.Owner = anchor;
      } catch (InvalidOperationException) {
        // already owned elsewhere, or still hidden
      }
    }

    // Always off the taskbar, even when no owner could be set.
    dialog.ShowInTaskbar = false;
  }

  // The last window in the collection is the one that most recently became
  // visible, so that's where the user just was.
  private static Window? TopmostVisible() {
    WindowCollection? windows = Application.Current?.Windows;

    if (windows == null) {
      return null;
    }

    Window? found = null;

    // Keeps overwriting, so the last visible and loaded window wins.
    foreach (object? item in windows) {
      if (item is Window w && w.IsVisible && w.IsLoaded) {
        found = w;
      }
    }

    return found;
  }
}
