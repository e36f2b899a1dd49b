/*
 * At startup this loads settings from the resolved storage folder, applies the theme and colour
 * options, registers code-page encodings and a caption handler for all windows, and hooks the
 * dispatcher, app-domain and task exception events. A dispatcher exception that CrashReport counts
 * as operational is logged and, at most once per ten seconds, shown as a warning while the app
 * keeps running. Any other dispatcher exception opens the crash window. The same exception type
 * and message seen three times within ten seconds closes the app. A crash saved as pending is
 * shown once the dispatcher is idle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TermitMc.Core.Diagnostics;
using TermitMc.Core.Storage;
using TermitMc.Core.Theming;
using TermitMc.Views;

namespace TermitMc;

public partial class App : Application
{
    /// <summary>Атрибут DWM: тёмный заголовок окна.</summary>
    private const int DwmUseImmersiveDarkMode = 20;

    /// <summary>Окно (в секундах), в пределах которого ошибки считаются повторяющимися.</summary>
    private const double FailureWindowSeconds = 10d;

    /// <summary>Сколько одинаковых ошибок подряд означает зацикливание.</summary>
    private const int RepeatedFailureThreshold = 3;

    /// <summary>Минимальный интервал (в секундах) между уведомлениями об операционных ошибках.</summary>
    private const double NoticeIntervalSeconds = 10d;

    /// <summary>
    /// Keyed by exception type name and message. Holds how often the key was seen and when its
    /// current window began.
    /// </summary>
    private static readonly Dictionary<string, (int Count, DateTime FirstSeen)> _recentFailures = new();

    /// <summary>
    /// MinValue makes the first interval check pass, so the first notice is always shown.
    /// </summary>
    private static DateTime _lastNoticeShown = DateTime.MinValue;

    /// <summary>
    /// Holds the user profile folder until OnStartup stores the resolved startup path.
    /// </summary>
    internal static string InitialStoragePath { get; private set; } = StoragePathResolver.UserProfileFolderPath;

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Settings and theme are applied before base.OnStartup, so whatever the base startup
        // creates already sees them.
        var storagePath = StoragePathResolver.ResolveStartupPath();
        var settings = new SettingsStorage(Path.Combine(storagePath, "settings.json")).Load();
        ThemeManager.Apply(settings.ThemeName);
        ColorfulActions.Apply(settings.ColorfulActionsAlways);
        InitialStoragePath = storagePath;

        base.OnStartup(e);

        // Registers the legacy code pages, which .NET does not provide by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A class handler runs on Loaded for every Window, including windows created later,
        // without each window subscribing.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoadedForCaption));

        DispatcherUnhandledException += OnDispatcherUnhandledException;

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            CrashReport.AppendLog(args.IsTerminating ? "ФАТАЛЬНО" : "Домен", args.ExceptionObject);
            // Only a terminating Exception is saved as pending, so it can be shown on a later
            // start.
            if (args.IsTerminating && args.ExceptionObject is Exception exception)
            {
                CrashReport.SavePending("Фатальное падение", exception);
            }
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            CrashReport.AppendLog("Задача", args.Exception);
            // Marks the exception observed once it is logged.
            args.SetObserved();
        };

        if (CrashReport.TryReadPending(out var pending))
        {
            // ApplicationIdle defers the window until higher-priority startup work is done.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => CrashWindow.ShowPending(pending)));
        }
    }

    /// <summary>Включает тёмный заголовок у каждого загруженного окна, если тема не светлая.</summary>
    private void OnWindowLoadedForCaption(object sender, RoutedEventArgs e)
    {
        // The theme is read at load time, so a window already loaded keeps its caption after a
        // theme change.
        if (sender is not Window window || ThemeManager.Current == "light")
        {
            return;
        }

        try
        {
            // EnsureHandle creates the native handle if the window has none yet. Interop failures
            // are swallowed because the caption colour is only cosmetic.
            var handle = new WindowInteropHelper(window).EnsureHandle();
            var enabled = 1;
            DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch
        {
        }
    }

    private static bool ShouldShowNotice()
    {
        var now = DateTime.Now;
        // Suppressed notices do not move the timestamp. With a notice at 0 s, calls at 4 s and 9.9
        // s return false and a call at 10 s returns true.
        if ((now - _lastNoticeShown).TotalSeconds < NoticeIntervalSeconds)
        {
            return false;
        }

        _lastNoticeShown = now;
        return true;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        if (CrashReport.IsOperational(e.Exception))
        {
            CrashReport.AppendLog("Операция", e.Exception);
            if (ShouldShowNotice())
            {
                try
                {
                    ThemedMessageBox.Show(
                        null,
                        CrashReport.Describe(e.Exception),
                        "Операция не удалась",
                        ThemedIcon.Warning,
                        ThemedButtons.Ok,
                        "Приложение продолжает работать. Подробности записаны в журнал: " + CrashReport.LogPath,
                        null,
                        false);
                }
                catch
                {
                }
            }

            // The operational branch always marks the exception handled, even when the message box
            // throws or is skipped.
            e.Handled = true;
            return;
        }

        var repeating = IsFailureRepeating(e.Exception);
        var canContinue = !repeating;
        var hint = repeating
            ? "Ошибка повторяется — приложение будет закрыто, чтобы не зациклиться. Подробности в журнале, их можно прислать для разбора."
            : "Приложение продолжит работать. Если что-то будет выглядеть не так — откройте отчёт заново или перезапустите программу.";

        bool? continued = null;
        try
        {
            // If the window throws, continued stays null and only a repeating failure shuts the
            // app down.
            continued = CrashWindow.ShowFor("Интерфейс", e.Exception, canContinue, hint);
        }
        catch
        {
        }

        // A repeating failure stays unhandled and exits with code 1.
        e.Handled = !repeating;
        // "Закрыть приложение" (or the title-bar close) closes the app, as a repeating failure does.
        if (repeating || continued == false)
        {
            Shutdown(1);
        }
    }

    private static bool IsFailureRepeating(Exception? exception)
    {
        // A null exception gives the key "|".
        var key = string.Concat(exception?.GetType().FullName, "|", exception?.Message);
        var now = DateTime.Now;

        // Stale keys are collected with ToList first, because removing entries while enumerating
        // the dictionary throws.
        foreach (var staleKey in _recentFailures
                     .Where(kv => (now - kv.Value.FirstSeen).TotalSeconds > FailureWindowSeconds)
                     .Select(kv => kv.Key)
                     .ToList())
        {
            _recentFailures.Remove(staleKey);
        }

        if (!_recentFailures.TryGetValue(key, out var entry))
        {
            entry = (0, now);
        }

        // The window runs from the first sighting and is not extended by repeats. Failures at 0, 3
        // and 6 s give counts 1, 2 and 3, so the third repeats. Failures at 0, 6 and 12 s give 1
        // and 2, then the key has expired and the count restarts at 1.
        entry = (entry.Count + 1, entry.FirstSeen);
        _recentFailures[key] = entry;
        return entry.Count >= RepeatedFailureThreshold;
    }
}
