/*
 * Hosts the file manager control in its own window and keeps the window's size and position in the
 * app settings. The constructor restores the saved geometry before passing the session provider to
 * the control. On close, it writes the geometry back and then cleans up the control.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using TermitMc.Core.Models;
using TermitMc.Core.Storage;

namespace TermitMc.Views;

public partial class FileManagerWindow : Window
{
    private readonly AppSettings _settings;
    private readonly SettingsStorage _settingsStorage;

    public FileManagerWindow(
        Func<IReadOnlyList<SessionRef>> sessionsProvider,
        AppSettings settings,
        SettingsStorage settingsStorage)
    {
        InitializeComponent();
        _settings = settings;
        _settingsStorage = settingsStorage;
        RestoreGeometry();
        Manager.Init(sessionsProvider);
        Closed += (_, _) =>
        {
            SaveGeometry();
            Manager.Cleanup();
        };
    }

    public FileManagerControl ManagerControl => Manager;

    private void RestoreGeometry()
    {
        // Saved sizes below 400x300, including unset zeros, are ignored, so the window keeps its
        // XAML size and position.
        if (_settings.FileManagerWindowWidth < 400 || _settings.FileManagerWindowHeight < 300) return;
        Width = _settings.FileManagerWindowWidth;
        Height = _settings.FileManagerWindowHeight;
        if (IsOnScreen(_settings.FileManagerWindowLeft, _settings.FileManagerWindowTop))
        {
            Left = _settings.FileManagerWindowLeft;
            Top = _settings.FileManagerWindowTop;
        }
    }

    private void SaveGeometry()
    {
        // RestoreBounds is the normal-state rectangle even while maximized or minimized; the
        // current bounds are used when it is empty or below 400x300.
        var bounds = RestoreBounds;
        if (bounds.IsEmpty || bounds.Width < 400 || bounds.Height < 300)
            bounds = new Rect(Left, Top, ActualWidth, ActualHeight);
        _settings.FileManagerWindowLeft = bounds.Left;
        _settings.FileManagerWindowTop = bounds.Top;
        _settings.FileManagerWindowWidth = bounds.Width;
        _settings.FileManagerWindowHeight = bounds.Height;
        // A failed save is swallowed so it cannot interrupt closing.
        try { _settingsStorage.Save(_settings); } catch { }
    }

    private static bool IsOnScreen(double left, double top)
    {
        double screenLeft = SystemParameters.VirtualScreenLeft;
        double screenTop = SystemParameters.VirtualScreenTop;
        // The top-left corner may sit up to 20 px past the left or top edge, and must stay 100 px
        // inside the right edge and 60 px inside the bottom edge; e.g. on a 1920x1080 screen at
        // 0,0, left runs from -20 to 1820.
        return left >= screenLeft - 20 && top >= screenTop - 20
            && left <= screenLeft + SystemParameters.VirtualScreenWidth - 100
            && top <= screenTop + SystemParameters.VirtualScreenHeight - 60;
    }
}
