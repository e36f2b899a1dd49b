/*
 * Runs a two-pane file manager over local drives and connected SSH sessions. Keys, buttons,
 * context-menu commands, drag-and-drop and clipboard actions all lead to copy, move, delete,
 * rename, mkdir, properties, view and edit. Long work is bracketed by BeginOperation and
 * EndOperation, which share the busy flag, a fresh cancellation source, the sources in use and a
 * fresh session-gone signal. Awaits on session work race that signal, so a closing session ends
 * the operation instead of leaving it waiting. TransferEntryAsync picks a route for each
 * source/target pair and reports tool names and absolute byte counts, which ExecuteTransferAsync
 * folds into one batch bar. Remote files opened for editing are downloaded to a temp folder and
 * watched; a 500 ms timer offers to upload them once changes have settled.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TermitMc.Core.Ssh;
using TermitMc.Core.Storage;
using TermitMc.Controls;

namespace TermitMc.Views;

/// <summary>
/// Файловый менеджер: две панели (локальные диски и SSH-сессии) + строка функциональных клавиш внизу.
/// Поддерживает копирование/перенос между панелями, создание папок,
/// удаление с подтверждением, выбор всех / инверсия / по маске, просмотр и правку
/// с обратной заливкой; операция останавливается кнопкой «Стоп».
/// </summary>
public partial class FileManagerControl : UserControl
{
    /// <summary>Корень приложения — из имени exe, чтобы папки переименовывались одной константой.</summary>
    private static readonly string AppFolderName = ResolveAppName();
    /// <summary>
    /// Every remote view, edit or open download gets its own GUID-named subfolder under this
    /// folder, so two files with the same name from different servers never share a temp path.
    /// </summary>
    private static readonly string EditTempDir = Path.Combine(Path.GetTempPath(), AppFolderName, "edit");

    /// <summary>
    /// One remote file being edited through a local temp copy. LastHandledUtc is the temp file's
    /// write time that was last downloaded or uploaded. ChangedAtUtc is the time of the first
    /// watcher event since the last check, and null when nothing is pending.
    /// </summary>
    private sealed class EditWatch
    {
        /// <summary>
        /// Full local path of the downloaded copy; its folder is the GUID subfolder that is deleted
        /// when the watch is dropped.
        /// </summary>
        public required string TempPath;
        /// <summary>
        /// Path on the server that the copy is uploaded back to; its parent is derived with
        /// ParentOfRemote.
        /// </summary>
        public required string RemotePath;
        /// <summary>
        /// Source whose session receives the upload and whose size cache is invalidated afterwards.
        /// </summary>
        public required SessionFileSource Source;
        /// <summary>
        /// A check whose current write time equals this value asks nothing, so watcher events with
        /// no real save do not prompt.
        /// </summary>
        public DateTime LastHandledUtc;
        /// <summary>
        /// Set once per burst of events and cleared by the check, so many events in a row count as
        /// one change.
        /// </summary>
        public DateTime? ChangedAtUtc;
        /// <summary>
        /// Disposed and nulled by DropWatch.
        /// </summary>
        public FileSystemWatcher? Watcher;
    }

    /// <summary>
    /// Called on every BuildOptions; only sessions that report IsConnected become sources.
    /// </summary>
    private Func<IReadOnlyList<SessionRef>>? _sessionsProvider;
    /// <summary>
    /// Reset at the start of every ExecuteTransferAsync and set by the "replace all" answer, so it
    /// covers only the rest of that batch.
    /// </summary>
    private bool _replaceAll;
    /// <summary>
    /// Same lifetime as _replaceAll; set by the "skip all" answer, so later conflicts in the batch
    /// are skipped without a dialog.
    /// </summary>
    private bool _skipAll;
    /// <summary>
    /// True between BeginOperation and EndOperation. Most commands and the edit-upload check return
    /// or wait while it is set, so one operation at a time owns _cts, _opSources and _sessionGone.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Started by BeginOperation; read every second by the timer and once more by EndOperation.
    /// </summary>
    private Stopwatch? _opWatch;
    /// <summary>
    /// Duration of the last finished operation; SetDone shows it when _showOpTime is on.
    /// </summary>
    private TimeSpan? _lastElapsed;
    /// <summary>
    /// Holds the reason from the latest tar attempt, or null after a tar stream that succeeded;
    /// ExecuteTransferAsync appends it to the tools text of its summary.
    /// </summary>
    private string? _lastTarFailReason;
    /// <summary>
    /// Created by BeginOperation, disposed and nulled by EndOperation. The Stop button, the Cancel
    /// answer of the overwrite dialog and a closing session all cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _activeIndex; // 0 — левая, 1 — правая
    /// <summary>
    /// When false, SetDone leaves the time badge hidden.
    /// </summary>
    private bool _showOpTime = true;
    /// <summary>
    /// Per-item status text that ShowTransferStatus extends with the tool's progress detail.
    /// </summary>
    private string _transferBaseText = "";
    /// <summary>
    /// Ticks once a second while an operation runs, to refresh the elapsed time; SetIdleStatus and
    /// EndOperation stop it.
    /// </summary>
    private readonly DispatcherTimer _opTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Lets ShowTransferStatus skip repainting the transport badge when the tool name is unchanged.
    /// </summary>
    private string _currentTool = "";
    // Оживает, как только закрывается хоть одна отслеживаемая панелью сессия. Операция
    // живёт на этой сессии — после её закрытия любой await по ней висит вечно. Гонка
    // происходит через WhenAny(op, _sessionGone.Task): либо операция закончилась, либо
    // сессия умерла — тогда операция просто прекращается, без ложного «готово».
    private TaskCompletionSource<bool> _sessionGone = NewSessionGone();
    // The sources the current operation works on: only their sessions' close stops it.
    private IFileSource?[] _opSources = [];
    /// <summary>
    /// Created on the first edit and shared by all watches; Cleanup stops it.
    /// </summary>
    private DispatcherTimer? _editWatchTimer;
    /// <summary>
    /// OnWatchFileEvent ignores any watch that is no longer in this list, so late events from a
    /// dropped watcher do nothing.
    /// </summary>
    private readonly List<EditWatch> _editWatches = new();
    /// <summary>
    /// Keeps the exact delegate added to each session's Closing event, so every session is
    /// subscribed once and Cleanup can remove the same delegate.
    /// </summary>
    private readonly Dictionary<SshTerminalSession, Action> _trackedSessions = new();
    /// <summary>
    /// Guard against overlapping checks: the check awaits dialogs and uploads while the 500 ms
    /// timer keeps ticking.
    /// </summary>
    private bool _checkingWatches;
    /// <summary>
    /// Loaded can be raised more than once for a WPF control; this flag keeps panel setup to the
    /// first time.
    /// </summary>
    private bool _panelsInitialized;
    /// <summary>
    /// Completed in the finally block of InitPanelsOnceAsync, on success or failure, so
    /// WaitForInitAsync never waits forever.
    /// </summary>
    private readonly TaskCompletionSource<bool> _initDone = NewInitDone();
    /// <summary>
    /// Temp folders of remote files opened through the "open" command; they are deleted only by
    /// Cleanup.
    /// </summary>
    private readonly List<string> _openTempDirs = new();
    /// <summary>
    /// The manager's own clipboard: the entries, their source, their folder and the cut flag.
    /// CopyToManagerClipboard sets them and PasteFromClipboardAsync reads them.
    /// </summary>
    private List<EntryVm>? _clipItems;
    /// <summary>
    /// Source of the clipboard entries; a paste reads from it even when the panels now show other
    /// sources.
    /// </summary>
    private IFileSource? _clipSource;
    /// <summary>
    /// Folder the entries came from, used to invalidate its size cache after a cut-paste.
    /// </summary>
    private string? _clipFromDir;
    /// <summary>
    /// When true, a paste moves instead of copying, and the buffer is cleared afterwards.
    /// </summary>
    private bool _clipCut;
    // The file list this manager itself last put on the system clipboard.
    private List<string>? _clipSystemPaths;
    /// <summary>
    /// When set, copying remote entries offers to download them so other programs can paste them.
    /// Otherwise only entries with drive-letter paths reach the system clipboard.
    /// </summary>
    private bool _allowClipboardExport;
    /// <summary>
    /// Download folders made for clipboard export; ClearClipboard and Cleanup delete them.
    /// </summary>
    private readonly List<string> _clipTempDirs = new();

    /// <summary>
    /// Falls back to the application's main window when this control is not yet inside a window.
    /// </summary>
    private Window? OwnerWindow => Window.GetWindow(this) ?? Application.Current?.MainWindow;

    /// <summary>
    /// Takes the exe file name without its extension, for example "Foo.exe" gives "Foo". An empty
    /// path or an exception gives the fixed fallback name.
    /// </summary>
    private static string ResolveAppName()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                return Path.GetFileNameWithoutExtension(exe);
        }
        catch { /* ignored */ }
        return "TermitMc";
    }

    /// <summary>
    /// PreviewKeyDown is handled at control level, so shortcuts reach the manager before the
    /// focused child sees the key.
    /// </summary>
    public FileManagerControl()
    {
        InitializeComponent();
        PreviewKeyDown += OnManagerPreviewKeyDown;
        _opTimer.Tick += (_, _) => UpdateElapsedTime();
    }

    /// <summary>
    /// Hides all operation chrome, stops the elapsed-time timer and forgets the current tool. The
    /// default text is the keyboard hint.
    /// </summary>
    private void SetIdleStatus(string text = "Tab — между панелями · Insert — отметить · F5–F8")
    {
        StatusCommand.Text = text;
        TransportBadge.Visibility = Visibility.Collapsed;
        OperationBadge.Visibility = Visibility.Collapsed;
        TransportSeparator.Visibility = Visibility.Collapsed;
        OperationSeparator.Visibility = Visibility.Collapsed;
        StatusSeparator.Visibility = Visibility.Collapsed;
        TimeBadge.Visibility = Visibility.Collapsed;
        ProgressArea.Visibility = Visibility.Collapsed;
        StopButton.Visibility = Visibility.Collapsed;
        StatusInfo.Text = "";
        _opTimer.Stop();
        _currentTool = "";
    }

    /// <summary>
    /// Shows the separators, time, progress area and Stop button. The transport badge appears only
    /// for a non-empty tool, and _currentTool follows it so that ShowTransferStatus does not
    /// repaint the same tool.
    /// </summary>
    private void ShowOperationChrome(string? tool = null, string? operation = null)
    {
        TransportSeparator.Visibility = Visibility.Visible;
        OperationSeparator.Visibility = Visibility.Visible;
        StatusSeparator.Visibility = Visibility.Visible;
        TimeBadge.Visibility = Visibility.Visible;
        ProgressArea.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Visible;
        StatusInfo.Text = "";
        if (tool is { Length: > 0 })
        {
            _currentTool = tool;
            StatusTransport.Text = tool;
            TransportBadge.Visibility = Visibility.Visible;
        }
        else
        {
            _currentTool = "";
            TransportBadge.Visibility = Visibility.Collapsed;
        }
        if (operation is { Length: > 0 })
        {
            StatusOperation.Text = operation;
            OperationBadge.Visibility = Visibility.Visible;
        }
        else
        {
            OperationBadge.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Updates only while the stopwatch runs; after EndOperation the text keeps the final value
    /// written there.
    /// </summary>
    private void UpdateElapsedTime()
    {
        if (_opWatch is { IsRunning: true } sw)
            StatusTime.Text = FormatElapsed(sw.Elapsed);
    }

    /// <summary>
    /// Инициализирует менеджер. При первом показе левая панель открывает папку профиля
    /// на первом локальном диске, правая — первую SSH-сессию или следующий диск.
    /// </summary>
    public void Init(Func<IReadOnlyList<SessionRef>> sessionsProvider)
    {
        // The provider must be set before Loaded fires, because InitPanelsOnceAsync builds the
        // options from it. Each call adds all of these handlers again.
        _sessionsProvider = sessionsProvider;
        LeftPanel.PanelActivated += () => SetActivePanel(0);
        RightPanel.PanelActivated += () => SetActivePanel(1);
        foreach (var button in new[]
        {
            CopyButton, MoveButton, MkdirButton, DeleteButton,
            StopButton, PropertiesButton,
            ViewButton, EditButton
        })
        {
            // On mouse down, focus goes back to the active panel's list, so the button's command
            // acts on that panel's selection and caret.
            button.PreviewMouseLeftButtonDown += (_, _) =>
            {
                ActivePanel.FocusListQuiet();
            };
        }

        foreach (var panel in new[] { LeftPanel, RightPanel })
        {
            // The drop handler is started and not awaited; ExecuteTransferAsync reports its own
            // results in the status bar.
            panel.EntriesDropped += (items, from, move) => _ = OnEntriesDroppedAsync(panel, items, from, move);
            panel.ExternalFilesDropped += paths => OnExternalFilesDroppedAsync(panel, paths);
            panel.MenuCommand += OnPanelMenuCommand;
            // Paste is offered when the manager buffer holds entries and a source, or when the
            // system clipboard holds a file list.
            panel.CanPaste = () => (_clipItems is not null && _clipSource is not null) ||
                                   Clipboard.ContainsFileDropList();
        }
        // Forwards the panel index, sort key and direction, for example so the settings can be
        // saved by whoever subscribes.
        LeftPanel.SortChanged += () => PanelSortChanged?.Invoke(0, LeftPanel.GetSort().Key, LeftPanel.GetSort().Ascending);
        RightPanel.SortChanged += () => PanelSortChanged?.Invoke(1, RightPanel.GetSort().Key, RightPanel.GetSort().Ascending);

        // Первоначальная настройка панелей — выполняется ОДИН раз при первом показе
        // (вкладка может быть первой; ждать её активации нельзя — курсоры не двигались бы).
        Loaded += async (_, _) => await InitPanelsOnceAsync();
    }

    /// <summary>Принудительное обновление списка источников (например, вызывается из вкладки после подключения).</summary>
    public void RefreshSources() => RebuildSourceOptions();

    /// <summary>Передаёт файл избранного дереву каждой файловой панели.</summary>
    public void ApplyFavoritesStorage(FavoritesStorage storage)
    {
        foreach (var panel in new[] { LeftPanel, RightPanel })
        {
            panel.Favorites = storage;
            panel.RefreshFavorites();
        }
    }

    /// <summary>Возвращает фокус списку активной панели.</summary>
    public void FocusPanels()
    {
        SetActivePanel(_activeIndex);
        ActivePanel.FocusList();
    }

    /// <summary>
    /// Chosen by _activeIndex, so every command follows the last SetActivePanel call.
    /// </summary>
    private FilePanelControl ActivePanel => _activeIndex == 0 ? LeftPanel : RightPanel;
    private FilePanelControl OtherPanel => _activeIndex == 0 ? RightPanel : LeftPanel;

    /// <summary>
    /// The flag is set before the first await, so a second Loaded during setup returns at once.
    /// With drives C and D and a session S, left opens the profile folder on C and right opens S.
    /// With one drive and no session, right reuses that drive with no path.
    /// </summary>
    private async Task InitPanelsOnceAsync()
    {
        if (_panelsInitialized) return;
        _panelsInitialized = true;
        try
        {
            var options = BuildOptions();
            LeftPanel.SetOptions(options);
            RightPanel.SetOptions(options);
            var localDrives = options.OfType<LocalFileSource>().ToList();
            var leftDrive = localDrives.FirstOrDefault();
            // With a single drive, both panels start on it.
            var rightDrive = localDrives.Skip(1).FirstOrDefault() ?? leftDrive;
            var remote = options.OfType<SessionFileSource>().FirstOrDefault();

            if (leftDrive is not null)
                await LeftPanel.LoadInitialAsync(leftDrive,
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (remote is not null)
                await RightPanel.LoadInitialAsync(remote, null);
            else if (rightDrive is not null)
                await RightPanel.LoadInitialAsync(rightDrive, null);

            SetActivePanel(0);
            LeftPanel.FocusList();
        }
        catch (Exception ex)
        {
            SetIdleStatus("Ошибка инициализации: " + ex.Message);
        }
        finally
        {
            // Completed even after an exception, so callers of WaitForInitAsync never hang.
            _initDone.TrySetResult(true);
        }
    }

    /// <summary>
    /// Local drives come first, then one new SessionFileSource for each connected session. Each
    /// rebuild makes new source objects, which is why the code elsewhere matches panels by Session
    /// reference.
    /// </summary>
    private List<IFileSource> BuildOptions()
    {
        var list = new List<IFileSource>(LocalFileSource.CreateLocalDrives());
        foreach (var session in _sessionsProvider?.Invoke() ?? Array.Empty<SessionRef>())
        {
            if (!session.Session.IsConnected) continue;
            // Tracking happens before the source is offered, so the close of any session a panel
            // can open is noticed.
            TrackSession(session.Session);
            var sfs = new SessionFileSource(session.Session, session.Title, session.ProfileId);
            list.Add(sfs);
            // Started and not awaited, so building the list does not wait on the network.
            _ = sfs.EnsureFileUserAsync();   // разрешить user заранее
        }
        return list;
    }

    /// <summary>
    /// The handler posts HandleSessionClosing to the dispatcher instead of running it in the thread
    /// that raised Closing. It is stored so that Cleanup can detach the same delegate.
    /// </summary>
    private void TrackSession(SshTerminalSession session)
    {
        if (_trackedSessions.ContainsKey(session)) return;
        Action handler = () => Dispatcher.BeginInvoke(() => HandleSessionClosing(session));
        _trackedSessions[session] = handler;
        session.Closing += handler;
    }

    /// <summary>
    /// Сессия закрывается: останавливаем операцию на ней, гасим панели, открытые на ней,
    /// и пересобираем список источников.
    /// </summary>
    private void HandleSessionClosing(SshTerminalSession session)
    {
        // Cancelling alone does not wake an await that ignores the token. The close signal on the
        // next line covers that case. An operation on a local drive or another session goes on.
        if (_opSources.Any(s => s is SessionFileSource os && os.Session == session))
        {
            _cts?.Cancel();            // остановить зависшую операцию на этой сессии
            _sessionGone.TrySetResult(true); // и разбудить ждущий await — иначе он висит вечно
        }
        // Computed before the panels are told and the options are rebuilt, so this records where
        // the panels stood when the close arrived.
        var leftWasHere = LeftPanel.Source is SessionFileSource ls && ls.Session == session;
        var rightWasHere = RightPanel.Source is SessionFileSource rs && rs.Session == session;

        // Гашение панелей по ссылке — без этого ждущий await сразу после
        // Closing использовал бы уже отключённую сессию.
        LeftPanel.NoteSessionGone(session);
        RightPanel.NoteSessionGone(session);

        // Rebuilt so that the drop-downs offer only sessions that still report connected.
        RebuildSourceOptions();
        // Recovery runs without being awaited; RecoverPanelAsync swallows its own errors.
        if (leftWasHere) _ = RecoverPanelAsync(LeftPanel);
        if (rightWasHere) _ = RecoverPanelAsync(RightPanel);
    }

    /// <summary>
    /// Reloads the panel only if its Source is now an available LocalFileSource, opening that
    /// drive's root. Any other source leaves the panel as it is. Errors are swallowed because
    /// nobody awaits this task.
    /// </summary>
    private static async Task RecoverPanelAsync(FilePanelControl panel)
    {
        if (panel.Source is LocalFileSource local && local.IsAvailable)
            try { await panel.LoadInitialAsync(local, local.RootPath); }
            catch { }
    }

    /// <summary>
    /// Both panels get the same fresh list, so neither keeps offering a session that is gone.
    /// </summary>
    private void RebuildSourceOptions()
    {
        var options = BuildOptions();
        LeftPanel.SetOptions(options);
        RightPanel.SetOptions(options);
    }

    /// <summary>Панели, которые сейчас открыты на данной сессии (null, если ни одной).</summary>
    public string? GetSessionUsage(SshTerminalSession session)
    {
        // Returns a phrase for both panels, the left or the right, or null when neither panel
        // shows the session, so callers can test for null.
        var left = LeftPanel.Source is SessionFileSource ls && ls.Session == session;
        var right = RightPanel.Source is SessionFileSource rs && rs.Session == session;
        return left && right
            ? "обеими панелями файлового менеджера"
            : left
                ? "левой панелью файлового менеджера"
                : right
                    ? "правой панелью файлового менеджера"
                    : null;
    }

    /// <summary>
    /// Only the visuals and the index change; focus is moved by the callers.
    /// </summary>
    private void SetActivePanel(int index)
    {
        _activeIndex = index;
        LeftPanel.SetActiveVisual(index == 0);
        RightPanel.SetActiveVisual(index == 1);
    }

    /// <summary>
    /// Completes after the first setup, also when that setup failed.
    /// </summary>
    public Task WaitForInitAsync() => _initDone.Task;

    public async Task NavigatePanelToSessionAsync(int panelIndex, SshTerminalSession session, string? path)
    {
        // Waiting first keeps the initial loads from overwriting this navigation. The sources are
        // then rebuilt, so a session connected a moment ago is listed.
        await WaitForInitAsync();
        var panel = panelIndex == 0 ? LeftPanel : RightPanel;
        SetActivePanel(panelIndex);
        RefreshSources();
        var options = panel.SourceSelector.ItemsSource as System.Collections.IList;
        int foundIndex = -1;
        if (options is not null)
        {
            // Matched by Session reference, because each rebuild creates new source objects. If
            // the session is not listed, the panel's current source navigates to the path instead.
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i] is SessionFileSource sfs && sfs.Session == session)
                {
                    foundIndex = i;
                    break;
                }
            }
        }
        if (foundIndex >= 0)
            await panel.SelectSourceAtAsync(foundIndex, path);
        else
            await panel.NavigateAsync(path);
        panel.FocusList();
    }

    private void OnManagerPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // В полях ввода — свои горячие клавиши, не трогаем.
        bool textInput = Keyboard.FocusedElement is TextBox;
        // Most cases require no text box focus, so typing in path or filter boxes keeps its own
        // keys. Tab and the Alt combinations work everywhere, and F8 ignores modifiers.
        var mods = Keyboard.Modifiers;

        switch (e.Key)
        {
            // With two panels, Tab and Shift+Tab both toggle to the other one.
            case Key.Tab when mods is ModifierKeys.None or ModifierKeys.Shift:
                SwitchActivePanel();
                e.Handled = true;
                break;

            // FocusListQuiet runs first, so the mark applies to the list caret even when focus was
            // elsewhere in the panel.
            case Key.Insert when mods == ModifierKeys.None && !textInput:
                ActivePanel.FocusListQuiet();
                ActivePanel.ToggleMarkAtCaret();
                e.Handled = true;
                break;

            // Пробел отмечает запись, только когда фокус в списке панели.
            case Key.Space when mods == ModifierKeys.None && !textInput && ActivePanel.IsListFocusWithin:
                ActivePanel.FocusListQuiet();
                ActivePanel.ToggleMarkAtCaret();
                e.Handled = true;
                break;

            case Key.A when mods == ModifierKeys.Control && !textInput:
                ActivePanel.SelectAllOrInvert(true);
                e.Handled = true;
                break;

            case Key.R when mods == ModifierKeys.Control && !textInput:
                // Started and not awaited; the panel shows its own result.
                ActivePanel.RefreshAsync();
                e.Handled = true;
                break;

            case Key.Back when mods == ModifierKeys.None && !textInput:
                ActivePanel.GoUpAsync();
                e.Handled = true;
                break;

            case Key.Multiply when mods == ModifierKeys.None && !textInput:
                ActivePanel.SelectAllOrInvert(false);
                e.Handled = true;
                break;

            // Numpad plus, and Shift with the main plus/equals key, both open the mask dialog.
            case Key.Add when mods == ModifierKeys.None && !textInput:
            case Key.OemPlus when mods == ModifierKeys.Shift && !textInput:
                SelectByMask();
                e.Handled = true;
                break;

            // Only when the list has focus, so Enter keeps its default meaning in other controls
            // such as the source drop-down.
            case Key.Enter when mods == ModifierKeys.None && !textInput && ActivePanel.IsListFocusWithin:
                if (ActivePanel.CaretItem is { } enterItem)
                    ActivePanel.OpenEntryAsync(enterItem);
                e.Handled = true;
                break;

            case Key.F2 when mods == ModifierKeys.None && !textInput:
                RunRenameAsync();
                e.Handled = true;
                break;

            case Key.F3 when mods == ModifierKeys.None && !textInput:
                RunViewOrEditAsync(false);
                e.Handled = true;
                break;

            case Key.F4 when mods == ModifierKeys.None && !textInput:
                RunViewOrEditAsync(true);
                e.Handled = true;
                break;

            case Key.F5 when mods == ModifierKeys.None && !textInput:
                RunCopyMoveAsync(false);
                e.Handled = true;
                break;

            case Key.F6 when mods == ModifierKeys.None && !textInput:
                RunCopyMoveAsync(true);
                e.Handled = true;
                break;

            case Key.F7 when mods == ModifierKeys.None && !textInput:
                RunMkdirAsync();
                e.Handled = true;
                break;

            case Key.F8 when !textInput:
                RunDeleteAsync();
                e.Handled = true;
                break;

            case Key.Delete when mods == ModifierKeys.None && !textInput:
                RunDeleteAsync();
                e.Handled = true;
                break;

            // Alt+F1 / Alt+F2 — список источника левой/правой панели; Alt+Enter — свойства.
            // Это Windows-уровень, поэтому ловим через Key.System.
            case Key.System when mods == ModifierKeys.Alt && e.SystemKey == Key.F1:
                ToggleSourceDropdown(LeftPanel);
                e.Handled = true;
                break;

            case Key.System when mods == ModifierKeys.Alt && e.SystemKey == Key.F2:
                ToggleSourceDropdown(RightPanel);
                e.Handled = true;
                break;

            case Key.System when mods == ModifierKeys.Alt && e.SystemKey == Key.Enter:
                RunPropertiesAsync();
                e.Handled = true;
                break;

            case Key.F11 when mods == ModifierKeys.None && !textInput:
                RunPropertiesAsync();
                e.Handled = true;
                break;

            // These keys go to the manager's own buffer, not to the panel list's default copy
            // handling.
            case Key.C when mods == ModifierKeys.Control && !textInput:
                CopyToManagerClipboard(false);
                e.Handled = true;
                break;
            case Key.X when mods == ModifierKeys.Control && !textInput:
                CopyToManagerClipboard(true);
                e.Handled = true;
                break;
            case Key.V when mods == ModifierKeys.Control && !textInput:
                PasteFromClipboardAsync();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// 1 - index maps 0 to 1 and 1 to 0.
    /// </summary>
    private void SwitchActivePanel()
    {
        SetActivePanel(1 - _activeIndex);
        ActivePanel.FocusList();
    }

    // Alt+F1 / Alt+F2 — открыть/закрыть список источника панели.
    private void ToggleSourceDropdown(FilePanelControl panel)
    {
        // When closing, focus returns to the list before the panel is made active. When opening,
        // the panel is made active first and then the combo gets focus, so keys go to the open
        // list.
        var combo = panel.SourceSelector;
        if (combo.IsDropDownOpen)
        {
            combo.IsDropDownOpen = false;
            panel.FocusList();
            SetActivePanel(ReferenceEquals(panel, LeftPanel) ? 0 : 1);
        }
        else
        {
            SetActivePanel(ReferenceEquals(panel, LeftPanel) ? 0 : 1);
            combo.Focus();
            combo.IsDropDownOpen = true;
        }
    }

    // ---------- Действия файлового менеджера ----------

    private void OnCopyClick(object sender, RoutedEventArgs e) => RunCopyMoveAsync(false);
    private void OnMoveClick(object sender, RoutedEventArgs e) => RunCopyMoveAsync(true);
    private void OnMkdirClick(object sender, RoutedEventArgs e) => RunMkdirAsync();
    private void OnDeleteClick(object sender, RoutedEventArgs e) => RunDeleteAsync();

    /// <summary>
    /// The active panel is the source and the other panel the target. The dialog total adds file
    /// sizes only, so two files of 10 and 20 bytes plus a folder show 30 bytes.
    /// </summary>
    private async void RunCopyMoveAsync(bool move)
    {
        if (_busy) return;

        var source = ActivePanel;
        var target = OtherPanel;

        if (source.Source is not { IsAvailable: true } srcSource || target.Source is not { IsAvailable: true } targetSource)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        var items = source.EffectiveSelection;
        if (items.Count == 0)
        {
            SetIdleStatus("Ничего не выбрано: отметьте Insert'ом или встаньте на запись.");
            return;
        }

        var verb = move ? "Перенос" : "Копия";
        // Read before the dialog, so the target folder is the one shown when the command started.
        var targetDir = target.CanonicalPath;
        var total = items.Where(i => !i.IsDirectory).Sum(i => i.Data.Size);
        if (ThemedMessageBox.Show(Window.GetWindow(this),
                $"{(move ? "Перенести" : "Скопировать")} объектов: {items.Count} ({EntryVm.FormatSize(total)})\n\n" +
                $"Из: {source.CanonicalPath}\nВ: {target.CanonicalPath}",
                move ? "Подтверждение переноса" : "Подтверждение копирования", ThemedIcon.Question, ThemedButtons.YesNo)
            != ThemedResult.Yes)
        {
            SetIdleStatus($"{verb}: отменено.");
            return;
        }

        // The source panel is passed so its marks are cleared after the transfer.
        await ExecuteTransferAsync(srcSource, targetSource, items, targetDir, move, source, verb, source.CanonicalPath);
    }

    private async Task ExecuteTransferAsync(IFileSource source, IFileSource target, List<EntryVm> items,
        string targetDir, bool move, FilePanelControl? clearPanel, string verb,
        string? sourceDir = null)
    {
        // Central loop shared by panel copy and move, paste, internal drops and external uploads.
        // A failing entry is counted and the loop goes on. A cancellation from Stop, from Cancel
        // in the overwrite dialog or from a closing session ends the whole batch. The summary is
        // shown only when the token was not cancelled.
        BeginOperation($"{verb}: {items.Count} объ.", source, target);
        _replaceAll = false;
        _skipAll = false;

        int ok = 0, failed = 0;
        string? lastError = null;
        var methodsUsed = new List<string>();

        // Общий байт-бар: размер всего выбранного (каталоги — из кэша панели).
        BatchProgress batch = default;
        // BatchProgress is a struct held in this local. The local functions below capture the
        // variable itself, so their changes and the Show throttle state all go to this one value.
        batch.Source = source;
        // Files count their size, folders their cached size or 0. For example, a 100-byte file
        // plus an uncached folder gives 100 to start with.
        batch.TotalBytes = items.Sum(i => BudgetFor(i, batch));
        batch.Done = 0;
        batch.LastBarTick = 0;
        batch.Show(this, force: true);

        try
        {
            for (int idx = 0; idx < items.Count; idx++)
            {
                // BeginOperation has just created _cts, so it is not null here; cancellation is
                // checked between entries.
                _cts!.Token.ThrowIfCancellationRequested();
                var item = items[idx];
                _transferBaseText = items.Count == 1
                    ? $"{verb}: {item.Data.Name}"
                    : $"[{idx + 1}/{items.Count}] {verb}: {item.Data.Name}";
                ShowTransferStatus(null);

                // Бюджет элемента известен до копирования; если передача объявит больший
                // итог, общий бар растёт на разницу.
                long lastSent = 0, itemBudget = BudgetFor(item, batch), itemAnnounced = 0;
                // Grows the total when a transfer reports a larger size than known. With a budget
                // of 100 and an announce of 150, the total grows by 50; a later announce of 120 is
                // ignored because it is not above 150. With a budget of 0, an announce of 80 adds
                // 80.
                void Announce(long total)
                {
                    if (total <= itemAnnounced) return;
                    var already = Math.Max(itemAnnounced, itemBudget);
                    if (total > already) batch.TotalBytes += total - already;
                    itemAnnounced = total;
                    batch.Show(this);
                }
                // Callbacks report an absolute count for the current entry, and only gains are
                // added. Reports of 40, 40 and 70 add 40, 0 and 30. A fallback that restarts from
                // 0 adds nothing until it passes the earlier high.
                void BatchAbs(long absSent)
                {
                    var step = absSent - lastSent;
                    if (step <= 0) return;
                    lastSent = absSent;
                    batch.Done += step;
                    batch.Show(this);
                }

                try
                {
                    // TransferEntryAsync возвращает имя использованного инструмента.
                    var result = await AwaitOpOrSessionDeathAsync(TransferEntryAsync(source, target, item, targetDir, move,
                        ShowTransferStatus, BatchAbs, Announce));
                    // Keeps distinct tool names in order of first use; the summary joins them with
                    // "+".
                    if (!string.IsNullOrEmpty(result) && !methodsUsed.Contains(result)) methodsUsed.Add(result);
                    // Пропущенный (null) / переименованный — бюджет снимается целиком,
                    // иначе бар доводится ровно до размера элемента.
                    var final = Math.Max(BudgetFor(item, batch), itemAnnounced);
                    if (result is null or "rename" or "cp -a") batch.TotalBytes -= final;
                    else if (final > lastSent) batch.Done += final - lastSent;
                    batch.Show(this, force: true);          // элемент окончен — бар вровень
                    // A skipped entry, with a null result, also reaches this line and is counted
                    // here.
                    ok++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    failed++;
                    lastError = ex.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A completed session-gone signal means the session closed; otherwise Stop or the
            // overwrite Cancel ended the batch.
            StatusCommand.Text = _sessionGone.Task.IsCompleted
                ? "Соединение закрыто — операция прервана."
                : "Остановлено пользователем.";
        }
        catch (Exception ex)
        {
            StatusCommand.Text = "Ошибка операции: " + ex.Message;
        }

        // Read before EndOperation disposes and nulls _cts. A closing session also cancels the
        // token, so that case counts here too and skips the summary.
        var stoppedByUser = _cts is { IsCancellationRequested: true };
        EndOperation();
        // Target folder sizes changed, so their cached values are dropped even after a partial
        // batch.
        FilePanelControl.InvalidateDirSizeCache(target, targetDir);
        // При переносе меняется и размер каталога-источника.
        if (move && sourceDir is not null)
            FilePanelControl.InvalidateDirSizeCache(batch.Source, sourceDir);

        var methodText = methodsUsed.Count > 0 ? string.Join("+", methodsUsed) : null;
        // Почему tar не пошёл — показать рядом с инструментами.
        if (methodText is not null && !string.IsNullOrEmpty(_lastTarFailReason))
            methodText += ", tar: " + _lastTarFailReason;
        // A cancelled batch keeps the stopped or connection-closed text set above.
        if (!stoppedByUser)
        {
            if (failed > 0)
                SetDone($"{verb}: готово {ok}, с ошибками {failed}. Последняя: {lastError}", methodText);
            else
                SetDone($"{verb}: готово ({ok}).", methodText);
        }

        // Сессия умерла во время копирования — операция прервалась. Не обновляем панели:
        // они уже отключены NoteSessionGone, а отправка команд подвесила бы UI.
        if (_sessionGone.Task.IsCompleted) return;

        // Only panel-to-panel transfers pass a panel. Clipboard pastes and external drops pass
        // null, and drag-and-drop passes one only for a move.
        if (clearPanel is not null)
            ClearSelectionAfterTransfer(clearPanel, items);
        // Both panels are refreshed because either may show the source or the target folder.
        await RefreshBothPanelsAsync();
        clearPanel?.FocusList();
    }

    /// <summary>Буфер менеджера — те же методы копии/переноса, источник = активная панель.</summary>
    private void CopyToManagerClipboard(bool cut)
    {
        // Keeps references to the current selection list and source. _clipSystemPaths is reset, so
        // an older system file list no longer counts as the manager's own.
        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } src)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        var items = panel.EffectiveSelection;
        if (items.Count == 0)
        {
            SetIdleStatus("Ничего не выбрано.");
            return;
        }
        _clipItems = items;
        _clipSource = src;
        _clipFromDir = panel.CanonicalPath;
        _clipCut = cut;
        _clipSystemPaths = null;

        // For remote entries with export allowed, Yes starts the download, which reports on its
        // own. No skips the system clipboard entirely and leaves only the manager buffer set.
        if (src.IsRemote && _allowClipboardExport)
        {
            if (ThemedMessageBox.Show(OwnerWindow,
                    "Выделены удалённые файлы. Для вставки в другие приложения\n" +
                    "(Проводник, Total Commander и т.д.) они будут скачаны\n" +
                    "во временную папку. Продолжить?",
                    "Копирование удалённых файлов",
                    ThemedIcon.Question, ThemedButtons.YesNo) == ThemedResult.Yes)
            {
                // The ".." parent entry is left out because it is not a real item to download.
                _ = DownloadRemoteForClipboardAsync(items.Where(i => i.Data.Name != "..").ToList(), cut);
                return;
            }
        }
        else
        {
            SetSystemClipboardFromItems(items);
        }

        SetIdleStatus(cut ? $"Вырезано в буфер менеджера: {items.Count}." : $"Скопировано в буфер менеджера: {items.Count}.");
    }

    private async Task DownloadRemoteForClipboardAsync(List<EntryVm> remoteItems, bool cut)
    {
        // Item sizes are summed before BeginOperation: folder sizes come from a remote query, and
        // a failed query leaves that folder out of the total. Each entry goes into one GUID temp
        // folder, and entries that fail are skipped with their message in the info line. The paths
        // that arrive go on the system clipboard and into _clipSystemPaths, so a later paste
        // recognises its own list.
        if (_clipSource is not SessionFileSource sfs)
        {
            SetIdleStatus("Источник не является SSH-сессией.");
            return;
        }
        var session = sfs.Session;
        var tempDir = Path.Combine(Path.GetTempPath(), AppFolderName, "clipboard", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        _clipTempDirs.Add(tempDir);

        // Общий байт-бар пакета (как у копии панель→панель).
        long batchTotal = 0, batchDone = 0, lastBarTick = 0;
        // Repaints at most every 150 ms unless forced, the same rule as BatchProgress.Show.
        void ShowBarOuter(bool force = false)
        {
            var now = Environment.TickCount64;
            if (!force && now - lastBarTick < 150) return;
            lastBarTick = now;
            ShowBatchProgress(batchDone, batchTotal);
        }
        foreach (var i in remoteItems)
        {
            if (i.IsDirectory)
            {
                long? dsz;
                // An unknown size only leaves the bar short; the download below reports failures.
                try { dsz = await session.GetRemoteDirSizeAsync(i.Data.FullPath); }
                catch { dsz = null; }
                if (dsz is > 0) batchTotal += dsz.Value;
            }
            else batchTotal += Math.Max(i.Data.Size, 0);
        }
        await Task.Yield();
        BeginOperation($"Скачивание в буфер: {remoteItems.Count} объ.", sfs);
        ShowBarOuter(force: true);

        var localPaths = new List<string>();
        try
        {
            // Falls back to a token that never cancels if no operation source exists.
            var ct = _cts?.Token ?? CancellationToken.None;
            for (int idx = 0; idx < remoteItems.Count; idx++)
            {
                ct.ThrowIfCancellationRequested();
                var item = remoteItems[idx];
                // For the sftp way this is the target path. The tar way makes the folder's name
                // under tempDir, so both ways end at the same path.
                var localPath = Path.Combine(tempDir, item.Data.Name);
                _transferBaseText = remoteItems.Count == 1
                    ? "Скачивание: " + item.Data.Name
                    : $"[{idx + 1}/{remoteItems.Count}] Скачивание: {item.Data.Name}";
                ShowTransferStatus(null);
                long lastSent = 0;
                // Same gain-only rule as BatchAbs: only growth of the absolute count moves the
                // batch.
                void Outer(long absSent)
                {
                    var step = absSent - lastSent;
                    if (step <= 0) return;
                    lastSent = absSent;
                    batchDone += step;
                    ShowBarOuter();
                }
                try
                {
                    if (item.IsDirectory)
                    {
                        bool streamed = false;
                        var tarReason = "";
                        if (SshTerminalSession.PreferTarUpload)
                        {
                            ShowTransferStatus("tar");
                            // The tar way makes the folder's own name under the path it is given.
                            (streamed, tarReason) = await session.TryDownloadDirectoryStreamAsync(item.Data.FullPath, tempDir, ct, Outer);
                        }
                        if (!streamed)
                        {
                            // The tar failure reason is shown only when tar was tried.
                            ShowTransferStatus("sftp", SshTerminalSession.PreferTarUpload ? "tar failed (" + tarReason + ")" : null);
                            await session.DownloadPathAsync(item.Data.FullPath, localPath, true, ct,
                                (s, _) => Outer(s));
                        }
                    }
                    else
                    {
                        ShowTransferStatus("sftp");
                        await session.DownloadPathAsync(item.Data.FullPath, localPath, false, ct,
                            (s, _) => Outer(s));
                    }
                    // Only entries that arrived are added, so the clipboard never lists a path
                    // whose download failed.
                    localPaths.Add(localPath);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    StatusInfo.Text = ex.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusCommand.Text = "Ошибка скачивания: " + ex.Message;
        }
        EndOperation();

        // Whether files were copied or cut, the system clipboard gets a plain file-drop list, and
        // only the status text tells the two apart.
        if (localPaths.Count > 0)
        {
            var dropList = new System.Collections.Specialized.StringCollection();
            foreach (var p in localPaths)
                dropList.Add(p);
            Clipboard.SetFileDropList(dropList);
            _clipSystemPaths = localPaths;
            var verb = cut ? "Вырезано" : "Скопировано";
            SetDone($"{verb} в буфер: {localPaths.Count} (скачано во TEMP).");
        }
        else
        {
            SetDone("Не удалось скачать ни одного файла.");
        }
    }

    private void SetSystemClipboardFromItems(List<EntryVm> items)
    {
        // Keeps only paths with a drive-letter colon at index 1, so "C:\a.txt" is kept while
        // "/home/a" and ".." are dropped. With nothing kept, the system clipboard and
        // _clipSystemPaths stay as they were.
        var paths = items
            .Where(i => i.Data.Name != ".." && i.Data.FullPath.Length >= 2 && i.Data.FullPath[1] == ':')
            .Select(i => i.Data.FullPath)
            .ToList();
        if (paths.Count > 0)
        {
            var dropList = new System.Collections.Specialized.StringCollection();
            foreach (var p in paths)
                dropList.Add(p);
            Clipboard.SetFileDropList(dropList);
            _clipSystemPaths = paths;
        }
    }

    private async Task PasteFromClipboardAsync()
    {
        // A system file list wins unless it is exactly the list the manager itself put there while
        // its buffer is set. Then the paste goes through the buffer, so a cut becomes a move and
        // remote sources work.
        if (Clipboard.ContainsFileDropList())
        {
            var paths = Clipboard.GetFileDropList().Cast<string>().ToArray();
            // What the manager itself put there pastes through its own buffer below (copy or move).
            if (paths.Length > 0 && !(_clipItems is not null && _clipSystemPaths is not null && paths.SequenceEqual(_clipSystemPaths)))
            {
                // External paths go to the upload handler, which accepts only a remote target
                // panel and checks _busy itself.
                OnExternalFilesDroppedAsync(ActivePanel, paths);
                return;
            }
        }

        // _busy is checked only here, after the external branch, which has its own check.
        if (_clipItems is null || _clipSource is null || _busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } target)
        {
            SetIdleStatus("Приёмник недоступен.");
            return;
        }
        var items = _clipItems;
        var source = _clipSource;
        var sourceDir = _clipFromDir;
        var verb = _clipCut ? "Перенос" : "Копия";
        var total = items.Where(i => !i.IsDirectory).Sum(i => i.Data.Size);
        if (ThemedMessageBox.Show(Window.GetWindow(this),
                $"{verb} объектов: {items.Count} ({EntryVm.FormatSize(total)})\n\n" + $"В: {panel.CanonicalPath}",
                verb, ThemedIcon.Question, ThemedButtons.YesNo) != ThemedResult.Yes)
            return;

        await ExecuteTransferAsync(source, target, items, panel.CanonicalPath, _clipCut, null, verb, sourceDir);
        // The buffer is cleared only if it still holds the same list; a new copy made during the
        // await replaces it and is kept.
        if (_clipCut && ReferenceEquals(_clipItems, items))
            ClearClipboard();
    }

    private void ClearClipboard()
    {
        // Only the manager buffer and its download folders are reset; the system clipboard and
        // _clipSystemPaths are left as they are.
        _clipItems = null;
        _clipSource = null;
        _clipFromDir = null;
        _clipCut = false;
        foreach (var dir in _clipTempDirs)
            TryDeletePath(dir);
        _clipTempDirs.Clear();
    }

    private async Task OnEntriesDroppedAsync(FilePanelControl targetPanel, List<EntryVm> items,
        FilePanelControl fromPanel, bool move)
    {
        // Drag between panels. The dragging panel is cleared only for a move, and its folder is
        // passed so a move can invalidate its size cache.
        if (_busy || items.Count == 0) return;
        if (fromPanel.Source is not { IsAvailable: true } source || targetPanel.Source is not { IsAvailable: true } target)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }

        var verb = move ? "Перенос" : "Копия";
        await ExecuteTransferAsync(source, target, items, targetPanel.CanonicalPath, move, move ? fromPanel : null, verb,
            fromPanel.CanonicalPath);
    }

    private async void OnExternalFilesDroppedAsync(FilePanelControl targetPanel, string[] paths)
    {
        // Builds an entry for each path from the local file system and always copies, never moves,
        // into the remote panel's folder.
        if (_busy || paths.Length == 0) return;
        if (targetPanel.Source is not { IsAvailable: true } target)
        {
            SetIdleStatus("Приёмник недоступен.");
            return;
        }
        if (target is not SessionFileSource)
        {
            SetIdleStatus("Загрузка доступна только в удалённую панель.");
            return;
        }

        var items = new List<EntryVm>();
        foreach (var p in paths)
        {
            var name = Path.GetFileName(p);
            // Path.GetFileName is empty for a drive root such as "D:\", so the whole path is used
            // as the name.
            if (string.IsNullOrEmpty(name)) name = p;
            bool isDir = Directory.Exists(p);
            long size = 0;
            DateTime modified = default;
            string perms;
            try
            {
                if (isDir)
                {
                    var di = new DirectoryInfo(p);
                    modified = di.LastWriteTime;
                    var attr = di.Attributes;
                    // Four characters: type, then hidden, system and read-only flags; a hidden
                    // read-only file gives "-h-r".
                    perms = "d" + ((attr & FileAttributes.Hidden) != 0 ? "h" : "-")
                                   + ((attr & FileAttributes.System) != 0 ? "s" : "-")
                                   + ((attr & FileAttributes.ReadOnly) != 0 ? "r" : "-");
                }
                else
                {
                    var fi = new FileInfo(p);
                    size = fi.Length;
                    modified = fi.LastWriteTime;
                    var attr = fi.Attributes;
                    perms = "-" + ((attr & FileAttributes.Hidden) != 0 ? "h" : "-")
                                 + ((attr & FileAttributes.System) != 0 ? "s" : "-")
                                 + ((attr & FileAttributes.ReadOnly) != 0 ? "r" : "-");
                }
            }
            catch { perms = isDir ? "d???" : "-???"; }
            items.Add(new EntryVm(new FileEntry(name, p, isDir, size, modified, perms)));
        }

        // The local source is rooted at the first path's root.
        var root = Path.GetPathRoot(paths[0]) ?? paths[0];
        var localSource = new LocalFileSource(root, root);
        await ExecuteTransferAsync(localSource, target, items, targetPanel.CanonicalPath, false, null, "Загрузка");
    }

    /// <summary>Пункт контекстного меню панели (панели сами отправляют строку команды).</summary>
    private void OnPanelMenuCommand(string cmd, FilePanelControl panel)
    {
        // Commands arrive as strings from either panel; "open" on a folder navigates, "open" on a
        // file opens it, and unknown strings are ignored.
        switch (cmd)
        {
            case "open":
                if (panel.CaretItem is { } item)
                {
                    if (item.IsDirectory)
                        panel.OpenEntryAsync(item);
                    else
                        OpenRemoteOrLocalFileAsync(panel, item);
                }
                break;
            case "view": RunViewOrEditAsync(false); break;
            case "edit": RunViewOrEditAsync(true); break;
            case "rename": RunRenameAsync(); break;
            case "copy": RunCopyMoveAsync(false); break;
            case "move": RunCopyMoveAsync(true); break;
            case "paste": PasteFromClipboardAsync(); break;
            case "copyclip": CopyToManagerClipboard(false); break;
            case "selectall": panel.SelectAllOrInvert(true); break;
            case "selectinvert": panel.SelectAllOrInvert(false); break;
            case "selectmask": SelectByMask(panel); break;
            case "mkdir": RunMkdirAsync(); break;
            case "delete": RunDeleteAsync(); break;
            case "props": RunPropertiesAsync(); break;
            case "refresh": panel.RefreshAsync(); break;
            case "openintterm":
                RunOpenInTerminal(panel);
                break;
        }
    }

    /// <summary>
    /// Only for panels on a session. The path is wrapped in single quotes and each inner quote
    /// becomes '\'' as in a POSIX shell, so "/srv/a'b" becomes '/srv/a'\''b'. After confirmation,
    /// the command and a newline are written to the session as typed input.
    /// </summary>
    private void RunOpenInTerminal(FilePanelControl panel)
    {
        if (panel.Source is not SessionFileSource srcSrc) return;
        var path = panel.CanonicalPath;
        if (string.IsNullOrEmpty(path)) return;
        var quoted = "'" + path.Replace("'", "'\\''") + "'";

        var result = ThemedMessageBox.Show(null,
            $"Отправить в терминал команду:\n\ncd {quoted}\n\n" +
            "Убедитесь, что в терминале нет запущенных процессов\n" +
            "(рестор БД, компиляция, Midnight Commander и т.д.).\n\n" +
            "Ввод команды в работающий процесс приведёт к сбою.",
            "Открыть каталог в терминале",
            ThemedIcon.Warning, ThemedButtons.OkCancel);
        if (result != ThemedResult.Ok) return;

        srcSrc.Session.Write(Encoding.UTF8.GetBytes("cd " + quoted + "\n"));
    }

    /// <summary>
    /// A local file goes straight to its associated program. A remote file is downloaded into a
    /// fresh temp folder, which is deleted if the download fails and otherwise kept in
    /// _openTempDirs until Cleanup. The download uses CancellationToken.None, so Stop does not
    /// interrupt it.
    /// </summary>
    private async Task OpenRemoteOrLocalFileAsync(FilePanelControl panel, EntryVm item)
    {
        if (panel.Source is not { } source || !source.IsAvailable || item.IsDirectory) return;

        // Локальный файл — просто в ассоциированную программу.
        if (!source.IsRemote)
        {
            OpenInAssociatedApp(item.Data.FullPath);
            return;
        }

        var tempDir = Path.Combine(EditTempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, item.Data.Name);
        BeginOperation("Открытие: " + item.Data.Name);
        try
        {
            await ((SessionFileSource)source).Session.DownloadPathAsync(item.Data.FullPath,
                tempPath, false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            EndOperation();
            ThemedMessageBox.Show(Window.GetWindow(this), "Не удалось скачать:\n" + ex.Message,
                "Открытие", ThemedIcon.Warning, ThemedButtons.Ok);
            TryDeletePath(tempDir);
            return;
        }
        EndOperation();

        _openTempDirs.Add(tempDir);
        if (OpenInAssociatedApp(tempPath))
            SetDone("Открыто: " + item.Data.Name + " (временная копия).");
    }

    /// <summary>
    /// Arguments: panel index (0 left, 1 right), sort key, ascending.
    /// </summary>
    public event Action<int, string, bool>? PanelSortChanged;

    /// <summary>Применяет настройки сортировки из конфига к панелям.</summary>
    public void ApplySortSettings(string leftKey, bool leftAsc, string rightKey, bool rightAsc)
    {
        LeftPanel.SetSort(leftKey, leftAsc);
        RightPanel.SetSort(rightKey, rightAsc);
    }

    public void ApplyManagerSettings(string dirSizesMode, bool doubleClickOpen, bool showOpTime, bool allowClipboardExport = false)
    {
        // Both panels always get the same values, so they behave alike.
        LeftPanel.DirSizesMode = dirSizesMode;
        RightPanel.DirSizesMode = dirSizesMode;
        LeftPanel.DoubleClickOpensFile = doubleClickOpen;
        RightPanel.DoubleClickOpensFile = doubleClickOpen;
        _showOpTime = showOpTime;
        _allowClipboardExport = allowClipboardExport;
    }

    /// <summary>Обновляет текст операции и имя активного инструмента в строке состояния.</summary>
    private void ShowTransferStatus(string? tool, string? extra = null)
    {
        // The text is read at call time, but the UI is updated through BeginInvoke, so transfer
        // callbacks may call this from any thread. A tool name replaces the badge only when it
        // differs from the current one.
        var text = _transferBaseText;
        if (extra is { Length: > 0 }) text += " " + extra;
        var t = tool ?? "";
        Dispatcher.BeginInvoke(() =>
        {
            StatusCommand.Text = text;
            if (t.Length > 0 && t != _currentTool)
            {
                _currentTool = t;
                StatusTransport.Text = t;
                TransportBadge.Visibility = Visibility.Visible;
            }
        });
    }

    /// <summary>
    /// Integer percent, capped at 100: done 150 of 400 gives 37%. A total of 0 switches the bar to
    /// indeterminate and hides the percent.
    /// </summary>
    private void ShowBatchProgress(long doneBytes, long totalBytes) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (totalBytes > 0)
            {
                OpProgress.IsIndeterminate = false;
                OpProgress.Value = Math.Min(100, doneBytes * 100 / totalBytes);
                StatusPctText.Text = $"{Math.Min(100, doneBytes * 100 / totalBytes)}%";
                StatusPctText.Visibility = Visibility.Visible;
            }
            else
            {
                OpProgress.IsIndeterminate = true;
                OpProgress.Value = 0;
                StatusPctText.Visibility = Visibility.Collapsed;
            }
        });

    /// <summary>Текст прогресса: проценты, если итог известен, иначе переданный объём.</summary>
    internal static string FormatTransferProgress(long sent, long total)
    {
        // 512 of 2048 gives "25%". With no known total, the size already sent is shown instead.
        if (total <= 0) return EntryVm.FormatSize(sent);
        return $"{Math.Min(100, sent * 100 / total)}%";
    }

    /// <summary>Бюджет элемента для общего бара: каталог — из кэша размеров панели,
    /// файл — его байты; неизвестно — 0.</summary>
    private static long BudgetFor(EntryVm item, in BatchProgress batch)
    {
        // Negative file sizes count as 0. A folder without a cached size counts as 0, and Announce
        // adds its real size later.
        if (!item.IsDirectory) return Math.Max(item.Data.Size, 0);
        return FilePanelControl.TryGetCachedDirSize(batch.Source, item.Data.FullPath, out var sz) ? sz : 0;
    }

    /// <summary>Байт-бар пакета операции: колбэки передачи дают абсолютный счёт элемента,
    /// прирост прибавляется шаг за шагом.</summary>
    private struct BatchProgress
    {
        /// <summary>
        /// A mutable struct: Show writes LastBarTick, so it must be called on the stored variable
        /// and not on a copy. Show repaints at most every 150 ms unless forced.
        /// </summary>
        public IFileSource Source;
        public long TotalBytes, Done, LastBarTick;
        public void Show(FileManagerControl ui, bool force = false)
        {
            var now = Environment.TickCount64;
            if (!force && now - LastBarTick < 150) return;
            LastBarTick = now;
            ui.ShowBatchProgress(Done, TotalBytes);
        }
    }

    /// <summary>
    /// Копирует/переносит одну запись. Пары бэкендов обрабатываем так, чтобы перенос был
    /// атомарным (своя сессия → одна команда, файлы не двигаются по сети), а копии шли
    /// тем путём, которым они физически возможны.
    /// </summary>
    private async Task<string?> TransferEntryAsync(IFileSource source, IFileSource target, EntryVm item,
        string targetDirectory, bool move, Action<string?, string?>? reportTool = null,
        Action<long>? batchPerSent = null,
        Action<long>? announceTotal = null)
    {
        // Returns the tool name used, or null when the user skipped the entry. The routes are
        // tried in order: same session, local to local, upload, download, relay between sessions.
        // Any other pair throws.
        var name = item.Data.Name;
        var fullPath = item.Data.FullPath;
        var targetPath = FileSources.Join(target, targetDirectory, name);
        var ct = _cts?.Token ?? CancellationToken.None;

        // Строку инструмента с прогрессом обновляем не чаще 5 раз в секунду.
        var lastUiTick = Environment.TickCount64 - 200;
        void ReportProgress(string tool, long sent, long total)
        {
            var now = Environment.TickCount64;
            if (now - lastUiTick < 200) return;
            lastUiTick = now;
            reportTool?.Invoke(tool, FormatTransferProgress(sent, total));
        }

        if (!target.IsRemote)
        {
            // Guard for local targets only: the entry is the target folder itself, or its target
            // path equals its own path. For example, copying C:\a\x into C:\a gives C:\a\x and
            // throws.
            if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar),
                    targetDirectory.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
                fullPath.Equals(targetPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Источник и приёмник совпадают.");
        }

        // Перенос/копия внутри одной удалённой сессии.
        if (source is SessionFileSource ssrc && target is SessionFileSource stgt &&
            ReferenceEquals(ssrc.Session, stgt.Session))
        {
            var session = ssrc.Session;
            // A move inside one session is a rename on the server, so no bytes cross the network.
            // An existing target is deleted first, after the user agrees.
            if (move)
            {
                reportTool?.Invoke("rename", null);
                if (await target.ExistsAsync(targetPath))
                {
                    if (!await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                        return null;
                    await session.DeleteEntryAsync(targetPath, true);
                }
                await session.RenameRemoteAsync(fullPath, targetPath);
                return "rename";
            }
            else
            {
                // The label follows the session's shell preference; the returned name comes from
                // the session call itself.
                reportTool?.Invoke(session.PreferShellOps ? "cp -a" : "sftp", null);
                return await session.CopyWithinServerAsync(fullPath, targetDirectory, ct);
            }
        }

        // Локально обе стороны (диски/каталоги).
        if (source is LocalFileSource && target is LocalFileSource)
        {
            reportTool?.Invoke("direct", null);
            // Directory.Move refuses another drive: there a folder move is the copy below, then a delete.
            var acrossDrives = !string.Equals(Path.GetPathRoot(fullPath), Path.GetPathRoot(targetPath),
                StringComparison.OrdinalIgnoreCase);
            // File moves and same-drive folder moves are renames. A folder move to another drive
            // falls through to the copy branch, which deletes the source afterwards.
            if (move && !(item.IsDirectory && acrossDrives))
            {
                // A move is a rename, so the source is gone afterwards; an existing target the user
                // agreed to replace is deleted first, since File.Move and Directory.Move refuse it.
                if (await target.ExistsAsync(targetPath))
                {
                    if (!await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                        return null;
                    // The recursive flag is set when the existing target is a folder.
                    await target.DeleteAsync(targetPath, Directory.Exists(targetPath));
                }
                await source.RenameAsync(fullPath, targetPath);
            }
            else if (item.IsDirectory)
            {
                try
                {
                    // The tree size is announced before copying so the batch shows real percents;
                    // a sizing error is ignored and only leaves the bar less exact.
                    var localTotal = SshTerminalSession.SumLocalTreeBytes(fullPath, ct);
                    if (localTotal > 0) announceTotal?.Invoke(localTotal);
                }
                catch { }
                // Task.Run keeps the blocking copy off the UI thread; progress goes to the batch
                // as absolute counts.
                await Task.Run(() => CopyLocalTree(fullPath, targetPath, ct,
                    sent => batchPerSent?.Invoke(sent)), ct);
                // The source is deleted only after the whole copy succeeded, so a failed or
                // cancelled copy leaves it in place.
                if (move)
                    await source.DeleteAsync(fullPath, true);
            }
            else
            {
                // The target is opened with FileMode.Create, so a replaced file is truncated and
                // rewritten.
                if (await target.ExistsAsync(targetPath) && !await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                    return null;
                announceTotal?.Invoke(Math.Max(new FileInfo(fullPath).Length, 0));
                await Task.Run(() => CopyLocalFile(fullPath, targetPath, ct,
                    sent => batchPerSent?.Invoke(sent)), ct);
            }
            return "direct";
        }

        // Локальная панель → удалённая.
        if (source is LocalFileSource && target is SessionFileSource uploadTarget)
        {
            // One existence check covers both file and folder uploads.
            if (await target.ExistsAsync(targetPath) && !await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                return null;
            if (item.IsDirectory)
            {
                string usedMethod = "";
                bool uploadStreamed = false;
                string tarReason = "";
                // Размер дерева объявляем до начала передачи, чтобы бар считал проценты.
                var treeTotal = 0L;
                try
                {
                    treeTotal = SshTerminalSession.SumLocalTreeBytes(fullPath, ct);
                    if (treeTotal > 0) announceTotal?.Invoke(treeTotal);
                }
                catch { }
                if (SshTerminalSession.PreferTarUpload)
                {
                    reportTool?.Invoke("tar", null);
                    (uploadStreamed, tarReason) = await uploadTarget.Session.TryUploadDirectoryStreamAsync(
                        fullPath, targetPath, ct, sent =>
                        {
                            batchPerSent?.Invoke(sent);
                            ReportProgress("tar", sent, treeTotal);
                        });
                }
                // Recorded for the batch summary: null after a tar stream that worked, the reason
                // otherwise.
                _lastTarFailReason = uploadStreamed ? null : tarReason;
                if (!uploadStreamed)
                {
                    // Fallback or default path; the tar failure reason is shown only when tar was
                    // tried.
                    reportTool?.Invoke("scp", SshTerminalSession.PreferTarUpload ? "tar failed (" + tarReason + ")" : null);
                    await uploadTarget.Session.UploadDirectoryAsync(
                        fullPath, targetPath, null, null, ct, sent =>
                        {
                            batchPerSent?.Invoke(sent);
                            ReportProgress("scp", sent, treeTotal);
                        });
                }
                else usedMethod = "tar";
                if (move)
                    await source.DeleteAsync(fullPath, item.IsDirectory);
                return usedMethod.Length > 0 ? usedMethod : "scp";
            }
            else
            {
                reportTool?.Invoke("scp", null);
                var fileTotal = Math.Max(new FileInfo(fullPath).Length, 0L);
                if (fileTotal > 0) announceTotal?.Invoke(fileTotal);
                // The file goes into the target folder, and its total is announced once before the
                // upload starts.
                await uploadTarget.Session.UploadFileAsync(fullPath, targetDirectory, null, ct, sent =>
                {
                    batchPerSent?.Invoke(sent);
                    ReportProgress("scp", sent, fileTotal);
                });
                if (move)
                    await source.DeleteAsync(fullPath, false);
                return "scp";
            }
        }

        // Удалённая панель → локальная.
        if (source is SessionFileSource downloadSource && target is LocalFileSource)
        {
            // After agreement, the local target is deleted before the download, so a folder is
            // replaced as a whole rather than merged.
            if (await target.ExistsAsync(targetPath))
            {
                if (!await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                    return null;
                await target.DeleteAsync(targetPath, Directory.Exists(targetPath));
            }
            if (item.IsDirectory)
            {
                bool streamed = false;
                string tarReason = "";
                long hint = 0;
                // Размер дерева-источника — до копирования, чтобы бар считал проценты.
                try
                {
                    // The remote tree size is announced before copying; a failed query leaves the
                    // hint at 0, and the tar progress then shows sizes instead of percents.
                    hint = await downloadSource.Session.GetRemoteDirSizeAsync(fullPath, ct) ?? 0;
                    if (hint > 0) announceTotal?.Invoke(hint);
                }
                catch { }
                if (SshTerminalSession.PreferTarUpload)
                {
                    reportTool?.Invoke("tar", null);
                    // The tar way makes the folder's own name under the path it is given.
                    (streamed, tarReason) = await downloadSource.Session.TryDownloadDirectoryStreamAsync(
                        fullPath, targetDirectory, ct, sent =>
                        {
                            batchPerSent?.Invoke(sent);
                            ReportProgress("tar", sent, hint);
                        });
                }
                _lastTarFailReason = streamed ? null : tarReason;
                if (!streamed)
                {
                    reportTool?.Invoke("sftp", SshTerminalSession.PreferTarUpload ? "tar failed (" + tarReason + ")" : null);
                    await downloadSource.Session.DownloadPathAsync(fullPath, targetPath,
                        item.IsDirectory, ct,
                        (s, t) =>
                        {
                            batchPerSent?.Invoke(s);
                            ReportProgress("sftp", s, t);
                        });
                    if (move)
                        await source.DeleteAsync(fullPath, item.IsDirectory);
                    return "sftp";
                }
                if (move)
                    await source.DeleteAsync(fullPath, item.IsDirectory);
                return "tar";
            }
            else
            {
                reportTool?.Invoke("sftp", null);
                bool fileAnnounced = false;
                await downloadSource.Session.DownloadPathAsync(fullPath, targetPath, item.IsDirectory, ct,
                    (s, t) =>
                    {
                        // The first callback with a known total announces it once; later callbacks
                        // only move the count.
                        if (!fileAnnounced && t > 0) { fileAnnounced = true; announceTotal?.Invoke(t); }
                        batchPerSent?.Invoke(s);
                        ReportProgress("sftp", s, t);
                    });
                if (move)
                    await source.DeleteAsync(fullPath, item.IsDirectory);
                return "sftp";
            }
        }

        // Две разные удалённые сессии — релей между ними.
        if (source is SessionFileSource relayFrom && target is SessionFileSource relayTo)
        {
            // Two different sessions: bytes travel through this program from one server to the
            // other.
            if (await target.ExistsAsync(targetPath) &&
                !await AskOverwriteAsync(target, targetPath, name, targetDirectory, item))
                return null;

            // Размер дерева-источника — для общего бара; ошибка оставляет бюджет нулевым.
            var relayTotal = 0L;
            try
            {
                relayTotal = await relayFrom.Session.GetRemoteDirSizeAsync(fullPath, ct) ?? 0L;
                if (relayTotal > 0) announceTotal?.Invoke(relayTotal);
            }
            catch { }

            // SFTP relay only when both sessions offer SFTP; otherwise SCP.
            string relayProto = relayFrom.Session.SftpAvailable && relayTo.Session.SftpAvailable
                ? "SFTP relay"
                : "SCP relay";

            if (SshTerminalSession.PreferTarUpload)
            {
                reportTool?.Invoke("tar relay", null);
                var (streamed, reason) = await SshTerminalSession.TryRelayViaTarAsync(
                    relayFrom.Session, fullPath,
                    relayTo.Session, targetPath, ct,
                    sent =>
                    {
                        batchPerSent?.Invoke(sent);
                        ReportProgress("tar relay", sent, relayTotal);
                    });
                if (streamed)
                {
                    if (move)
                        await source.DeleteAsync(fullPath, item.IsDirectory);
                    return "tar relay";
                }
                // Recorded for the summary before falling back to the non-tar relay.
                _lastTarFailReason = reason;
                reportTool?.Invoke(relayProto, "tar failed (" + reason + ")");
            }
            else
                reportTool?.Invoke(relayProto, null);

            await SshTerminalSession.RelayToAsync(
                relayFrom.Session, fullPath,
                relayTo.Session, targetPath, item.IsDirectory, ct,
                (sent, total) =>
                {
                    var now = Environment.TickCount64;
                    // Text updates are throttled to 200 ms except the final one, where sent
                    // reaches total; byte counts travel through the separate last callback.
                    if (now - lastUiTick < 200 && sent < total) return;
                    lastUiTick = now;
                    reportTool?.Invoke(relayProto, FormatTransferProgress(sent, total));
                },
                tarSent => batchPerSent?.Invoke(tarSent));
            if (move)
                await source.DeleteAsync(fullPath, item.IsDirectory);
            return relayProto;
        }

        throw new InvalidOperationException("Неизвестная комбинация источника и приёмника.");
    }

    private async Task<bool> AskOverwriteAsync(IFileSource target, string targetPath, string name,
        string targetDirectory, EntryVm item)
    {
        // The "all" answers from earlier in the batch are applied without a dialog.
        if (_replaceAll) return true;
        if (_skipAll) return false;

        // Без информации о приёмнике диалог не показываем — сразу перезаписываем.
        var info = await target.GetInfoAsync(targetPath);
        // No info about the target means overwrite without asking.
        if (info is null) return true;

        var (tSize, tModified) = info.Value;
        // The target size shows as a folder when it is 0 and the source is a folder.
        var decision = UploadConflictWindow.Ask(OwnerWindow, name, targetDirectory,
            $"Источник: {(item.IsDirectory ? "папка" : EntryVm.FormatSize(item.Data.Size))}, изменён {item.Data.Modified:dd.MM.yy HH:mm}",
            $"Приёмник: {(tSize == 0 && item.IsDirectory ? "папка" : EntryVm.FormatSize(tSize))}, изменён {tModified:dd.MM.yy HH:mm}");
        switch (decision)
        {
            case UploadConflictResult.ReplaceAll:
                _replaceAll = true;
                return true;
            case UploadConflictResult.Replace:
                return true;
            case UploadConflictResult.SkipAll:
                _skipAll = true;
                return false;
            case UploadConflictResult.Skip:
                return false;
            default: // Отмена
                // Cancel throws here so the whole batch stops, not just this entry.
                // ExecuteTransferAsync rethrows it past its per-item catch. The token is cancelled
                // too, so the batch ends as stopped, not with a "done" summary.
                _cts?.Cancel();
                throw new OperationCanceledException();
        }
    }

    /// <summary>
    /// Copies files first, then each subfolder, with one running count across the whole tree. Files
    /// of 3 and 5 bytes and a subfolder with a 4-byte file report up to 3, 8 and then 12. An
    /// unreadable size counts as 0, and the final count is returned for the recursion.
    /// </summary>
    private static long CopyLocalTree(string sourceDir, string targetDir, CancellationToken ct,
        Action<long>? progress = null, long done = 0)
    {
        ct.ThrowIfCancellationRequested();
        // Creating an existing folder does not fail, so copying into an existing folder merges
        // into it.
        Directory.CreateDirectory(targetDir);
        // The count spans all files of the whole tree (subfolders continue from done), so the
        // reported absolute value only grows while the item is copied.
        long cumulative = done; // счёт во ВСЕХ файлах дерева — иначе прогресс откатывался бы на каждом файле
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            ct.ThrowIfCancellationRequested();
            long sz = 0;
            try { sz = new FileInfo(file).Length; } catch { }
            CopyLocalFile(file, Path.Combine(targetDir, Path.GetFileName(file)), ct, sent =>
                {
                    progress?.Invoke(cumulative + sent);
                });
            // Файл скопирован — счёт сдвигается на его размер (в том числе для пустых файлов).
            if (progress != null) { cumulative += sz; progress(cumulative); }
        }
        foreach (var sub in Directory.EnumerateDirectories(sourceDir))
            cumulative = CopyLocalTree(sub, Path.Combine(targetDir, Path.GetFileName(sub)), ct, progress, cumulative);
        return cumulative;
    }

    /// <summary>Копия файла блоками по 1 МБ с отменой и счётом переданных байт; источник открывается без запрета чужой записи и удаления.</summary>
    private static void CopyLocalFile(string sourcePath, string targetPath, CancellationToken ct,
        Action<long>? progress = null)
    {
        // Reads 1 MiB blocks and checks cancellation after each read, before writing that block.
        // The source is opened without blocking other writers or deleters.
        using var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
        var buf = new byte[1024 * 1024];

        long sent = 0;
        int read;
        while ((read = src.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            dst.Write(buf, 0, read);
            if (progress != null)
            {
                sent += read;
                progress(sent);
            }
        }
    }

    /// <summary>
    /// Only the marks are cleared; then the panel's status line is redrawn to show the new count.
    /// </summary>
    private static void ClearSelectionAfterTransfer(FilePanelControl panel, List<EntryVm> items)
    {
        foreach (var item in items)
            item.Selected = false;
        panel.UpdateStatusLine();
    }

    // ---------- Mkdir ----------

    private void OnPropertiesClick(object sender, RoutedEventArgs e) => RunPropertiesAsync();

    private async void RunMkdirAsync()
    {
        // Does not use BeginOperation; a wait cursor stands in for the status chrome. Both panels
        // are refreshed even after a failure.
        if (_busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } source)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        var name = InputDialogWindow.Ask(OwnerWindow, "Новая папка",
            "Создать папку в " + panel.CanonicalPath + ":", "Новая папка");
        // A cancelled or blank dialog does nothing.
        if (string.IsNullOrWhiteSpace(name)) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await source.MakeDirectoryAsync(FileSources.Join(source, panel.CanonicalPath, name));
            SetDone("Папка создана: " + name);
        }
        catch (Exception ex)
        {
            SetIdleStatus("Не удалось создать папку: " + ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        await RefreshBothPanelsAsync();
        panel.FocusList();
    }

    // ---------- Rename ----------

    private async void RunRenameAsync()
    {
        // Renames inside the panel's current folder. The ".." entry, a blank name or an unchanged
        // name does nothing; both panels are refreshed after an attempt.
        if (_busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } source)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        if (panel.CaretItem is not { } item || item.Data.Name == "..") return;

        var oldName = item.Data.Name;
        var newName = InputDialogWindow.Ask(OwnerWindow, "Переименовать",
            "Переименовать «" + oldName + "»:", oldName);
        if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return;

        var oldPath = item.Data.FullPath;
        var parent = panel.CanonicalPath;
        var newPath = FileSources.Join(source, parent, newName);

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await source.RenameAsync(oldPath, newPath);
            SetDone("Переименовано: " + oldName + " → " + newName);
        }
        catch (Exception ex)
        {
            SetIdleStatus("Не удалось переименовать: " + ex.Message);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
        await RefreshBothPanelsAsync();
        panel.FocusList();
    }

    // ---------- Select by mask ----------

    private void SelectByMask(FilePanelControl? panel = null)
    {
        // From a context menu the clicked panel is used; from the keyboard, the active one.
        panel ??= ActivePanel;

        if (panel.Source is not { IsAvailable: true })
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }

        var mask = InputDialogWindow.Ask(OwnerWindow, "Выделить по маске",
            "Маска: например hello*.tx* ( * — любые символы, ? — один символ )", "");
        if (string.IsNullOrWhiteSpace(mask)) return;

        // Leading and trailing spaces are trimmed before the mask becomes a regex.
        var regex = BuildMaskRegex(mask.Trim());
        panel.SelectWhere(name => regex.IsMatch(name));
        SetIdleStatus("Выделено по маске «" + mask + "».");
    }

    private static System.Text.RegularExpressions.Regex BuildMaskRegex(string mask)
    {
        // Anchored at both ends, case-insensitive: "hello*.tx*" becomes ^hello.*\.tx.*$, so it
        // matches "Hello.txt" but not "ahello.txt". Every character other than * and ? is escaped
        // and matched literally.
        var sb = new StringBuilder("^");
        foreach (char c in mask)
        {
            sb.Append(c switch
            {
                '*' => ".*",
                '?' => ".",
                _ => System.Text.RegularExpressions.Regex.Escape(c.ToString())
            });
        }
        sb.Append('$');
        return new System.Text.RegularExpressions.Regex(sb.ToString(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
    }

    // ---------- Свойства / права ----------

    private async void RunPropertiesAsync()
    {
        // The dialog applies changes itself. Cached folder sizes are re-applied on both panels
        // whether or not anything changed, and only an applied change refreshes the active panel.
        if (_busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } source)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        var items = panel.EffectiveSelection;
        if (items.Count == 0)
        {
            SetIdleStatus("Нечего показывать: встаньте на запись.");
            return;
        }

        // Окно само применяет изменения или сообщает об ошибке прямо в диалоге.
        // Обновление панели — только после применения.
        var applied = EntryPropertiesWindow.Show(OwnerWindow, source, items);
        LeftPanel.ApplyCachedDirSizes();
        RightPanel.ApplyCachedDirSizes();
        if (!applied)
        {
            panel.FocusList();
            return;
        }

        SetIdleStatus("Свойства применены.");
        await panel.RefreshKeepingStateAsync();
        panel.FocusList();
    }

    // ---------- F3 / F4: просмотр и правка ----------

    private void OnViewClick(object sender, RoutedEventArgs e) => RunViewOrEditAsync(edit: false);
    private void OnEditClick(object sender, RoutedEventArgs e) => RunViewOrEditAsync(edit: true);

    private async Task RunViewOrEditAsync(bool edit)
    {
        // A local file is viewed or opened in its own program directly. A remote file is
        // downloaded into a fresh GUID temp folder first; viewing opens the viewer on that copy,
        // and editing also watches it for an upload back.
        if (_busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } source)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        if (panel.CaretItem is not { } item || item.Data.Name == "..")
        {
            SetIdleStatus("Встаньте на файл.");
            return;
        }
        if (item.IsDirectory)
        {
            SetIdleStatus("Это папка — только для файлов.");
            return;
        }

        if (!source.IsRemote)
        {
            var localPath = item.Data.FullPath;
            if (edit)
            {
                if (!OpenInAssociatedApp(localPath)) return;
                StatusCommand.Text = "Правка: " + item.Data.Name;
                return;
            }
            EntryViewerWindow.ShowFor(OwnerWindow, localPath, item.Data.Name, false);
            return;
        }

        // The download is not cancellable and not raced against the session-gone signal, so Stop
        // does not interrupt it.
        Directory.CreateDirectory(EditTempDir);
        var tempDir = Path.Combine(EditTempDir, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, item.Data.Name);

        BeginOperation("Загрузка: " + item.Data.Name);
        try
        {
            await ((SessionFileSource)source).Session.DownloadPathAsync(item.Data.FullPath, tempPath,
                false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // On failure, the whole temp subfolder is removed so nothing is left behind.
            EndOperation();
            ThemedMessageBox.Show(Window.GetWindow(this), "Не удалось скачать:\n" + ex.Message,
                "Просмотр", ThemedIcon.Warning, ThemedButtons.Ok);
            TryDeletePath(tempDir);
            return;
        }
        EndOperation();

        if (!edit)
        {
            EntryViewerWindow.ShowFor(OwnerWindow, tempPath, item.Data.Name, true);
            return;
        }

        // За временной копией следит watcher; после правки предлагаем залить её обратно.
        var watch = new EditWatch
        {
            TempPath = tempPath,
            RemotePath = item.Data.FullPath,
            Source = (SessionFileSource)source,
            LastHandledUtc = File.GetLastWriteTimeUtc(tempPath)
        };
        // The watch is registered before the editor starts, so no save can come before the watcher
        // exists.
        AttachWatcher(watch);
        _editWatches.Add(watch);
        EnsureDebounceTimer();

        if (!OpenInAssociatedApp(tempPath)) return;

        StatusCommand.Text = "Правка: " + item.Data.Name + " — по завершении предложу залить изменения.";
    }

    /// <summary>
    /// UseShellExecute hands the path to the shell, so the program associated with the file type
    /// opens it. A failure shows a dialog and returns false.
    /// </summary>
    private static bool OpenInAssociatedApp(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            ThemedMessageBox.Show(null, "Не удалось открыть: " + ex.Message,
                "Правка", ThemedIcon.Warning, ThemedButtons.Ok);
            return false;
        }
    }

    private void AttachWatcher(EditWatch watch)
    {
        // The watcher filters on this one file name in its own GUID folder, so other files do not
        // trigger it.
        var dir = Path.GetDirectoryName(watch.TempPath)!;
        var file = Path.GetFileName(watch.TempPath);
        var fsw = new FileSystemWatcher(dir, file)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
        };
        // Created/Renamed/CreationTime — для редакторов, подменяющих файл атомарно.
        void Touch(object? _, FileSystemEventArgs __) => OnWatchFileEvent(watch);
        fsw.Changed += Touch;
        fsw.Created += Touch;
        fsw.Renamed += (_, _) => OnWatchFileEvent(watch);
        // Удаление (шаг атомарной подмены) правкой не считается.
        fsw.Deleted += (_, _) => { };
        // A watcher error is treated as a possible change, so a real change is checked rather than
        // lost.
        fsw.Error += (_, _) => OnWatchFileEvent(watch);
        fsw.EnableRaisingEvents = true;
        watch.Watcher = fsw;
    }

    private void OnWatchFileEvent(EditWatch watch)
    {
        // Watcher events arrive off the UI thread and are posted to the dispatcher. ??= keeps the
        // first event's time, so the three-second wait counts from the start of a burst.
        Dispatcher.BeginInvoke(() =>
        {
            if (!_editWatches.Contains(watch)) return;
            watch.ChangedAtUtc ??= DateTime.UtcNow;
        });
    }

    private void EnsureDebounceTimer()
    {
        // One timer serves every watch and runs until Cleanup.
        if (_editWatchTimer is not null) return;
        _editWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _editWatchTimer.Tick += (_, _) => CheckEditWatchesAsync();
        _editWatchTimer.Start();
    }

    private async Task CheckEditWatchesAsync()
    {
        // A pending change waits at least three seconds and until no operation runs. An unreadable
        // temp file drops its watch. An unchanged write time asks nothing. No drops the watch and
        // deletes its temp folder. A failed upload keeps the watch with its old LastHandledUtc, so
        // the next change asks again.
        if (_checkingWatches || _editWatches.Count == 0) return;
        _checkingWatches = true;
        try
        {
            // Iterates a copy, because DropWatch removes entries from the list during the loop.
            foreach (var watch in _editWatches.ToList())
            {
                if (watch.ChangedAtUtc is not { } changedAt) continue;
                if ((DateTime.UtcNow - changedAt).TotalSeconds < 3) continue;
                // While another operation runs, the prompt waits for a later tick: the upload
                // would take over that operation's token, signal and status.
                if (_busy) continue;

                DateTime lastWriteUtc;
                try { lastWriteUtc = File.GetLastWriteTimeUtc(watch.TempPath); }
                catch
                {
                    DropWatch(watch);
                    continue;
                }

                // Cleared before the dialog, so saves made while it is open set a new change time
                // and are checked on a later tick.
                watch.ChangedAtUtc = null;
                if (lastWriteUtc == watch.LastHandledUtc) continue;

                var remoteName = Path.GetFileName(watch.RemotePath);
                var result = ThemedMessageBox.Show(null,
                    $"«{remoteName}» изменён в редакторе.\n" +
                    "Залить на сервер?\n\n(Нет — перестану следить за этим файлом)",
                    "Правка", ThemedIcon.Question, ThemedButtons.YesNo);

                if (result != ThemedResult.Yes)
                {
                    DropWatch(watch);
                    TryDeletePath(Path.GetDirectoryName(watch.TempPath));
                    StatusCommand.Text = "Правка отменена: " + remoteName;
                    continue;
                }

                BeginOperation("Заливаю правку: " + remoteName, watch.Source);
                try
                {
                    await watch.Source.Session.UploadFileAsync(watch.TempPath,
                        ParentOfRemote(watch.RemotePath), remoteName, CancellationToken.None);
                    // Read after the upload, so this exact write time does not prompt again.
                    watch.LastHandledUtc = File.GetLastWriteTimeUtc(watch.TempPath);
                    EndOperation();
                    FilePanelControl.InvalidateDirSizeCache(watch.Source, ParentOfRemote(watch.RemotePath));
                    SetDone("Изменения залиты: " + remoteName);
                    await RefreshBothPanelsAsync();
                }
                catch (Exception ex)
                {
                    EndOperation();
                    ThemedMessageBox.Show(Window.GetWindow(this),
                        "Не удалось залить:\n" + ex.Message, "Правка", ThemedIcon.Warning, ThemedButtons.Ok);
                }
            }
        }
        finally
        {
            _checkingWatches = false;
        }
    }

    private void DropWatch(EditWatch watch)
    {
        // Disposal errors are ignored; removal from the list still happens, which makes pending
        // events for this watch do nothing.
        try { watch.Watcher?.Dispose(); }
        catch { }
        watch.Watcher = null;
        _editWatches.Remove(watch);
    }

    /// <summary>
    /// Backslashes become slashes and a trailing slash is dropped. "/home/u/a.txt" gives "/home/u",
    /// "/a.txt" gives "/", and a name without any slash gives "/".
    /// </summary>
    private static string ParentOfRemote(string remotePath)
    {
        var clean = remotePath.Replace('\\', '/').TrimEnd('/');
        var idx = clean.LastIndexOf('/');
        return idx > 0 ? clean.Substring(0, idx) : "/";
    }

    private static void TryDeletePath(string? path)
    {
        // A null or missing path matches neither check and does nothing; deletion errors, such as
        // a file still held by another program, are ignored.
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
        catch { }
    }

    public void Cleanup()
    {
        // Stops the edit checks, detaches the exact Closing delegates stored for each session,
        // deletes all open, clipboard and edit temp folders, and drops every watch.
        _editWatchTimer?.Stop();
        _editWatchTimer = null;
        foreach (var (sess, handler) in _trackedSessions)
            sess.Closing -= handler;
        _trackedSessions.Clear();
        foreach (var dir in _openTempDirs)
            TryDeletePath(dir);
        _openTempDirs.Clear();
        foreach (var dir in _clipTempDirs)
            TryDeletePath(dir);
        _clipTempDirs.Clear();
        foreach (var watch in _editWatches.ToList())
        {
            DropWatch(watch);
            TryDeletePath(Path.GetDirectoryName(watch.TempPath));
        }
    }

    // ---------- Удаление ----------

    private async void RunDeleteAsync()
    {
        // Each entry is deleted through the source and raced against the session-gone signal. A
        // failing entry is counted and the loop goes on; cancellation ends the loop.
        if (_busy) return;

        var panel = ActivePanel;
        if (panel.Source is not { IsAvailable: true } source)
        {
            SetIdleStatus("Источник недоступен.");
            return;
        }
        var items = panel.EffectiveSelection;
        if (items.Count == 0)
        {
            SetIdleStatus("Нечего удалять: отметьте записи Insert'ом.");
            return;
        }

        var dirCount = items.Count(i => i.IsDirectory);
        var message = $"Удалить объектов: {items.Count}" +
                      (dirCount > 0 ? $" (из них папок: {dirCount}, рекурсивно!)" : "") +
                      "\n\nИсточник: " + panel.CanonicalPath;
        if (ThemedMessageBox.Show(Window.GetWindow(this), message, "Подтверждение удаления",
                ThemedIcon.Warning, ThemedButtons.YesNo) != ThemedResult.Yes)
            return;

        BeginOperation($"Удаление: {items.Count} объ.", source);
        switch (source)
        {
            // The badge names the tool: direct for local drives; for a session, its shell
            // preference or, failing that, SFTP availability.
            case LocalFileSource: ShowOperationChrome(tool: "direct", operation: "Удаление"); break;
            case SessionFileSource srcSsn:
                var tool = srcSsn.Session.PreferShellOps ? "rm -rf" 
                    : (srcSsn.Session.SftpAvailable ? "sftp" : "shell");
                ShowOperationChrome(tool: tool, operation: "Удаление");
                break;
        }

        int ok = 0, failed = 0;
        string? lastError = null;
        try
        {
            foreach (var item in items)
            {
                // _cts is read again for every entry, after BeginOperation created it; a cancel is
                // noticed before the next entry starts.
                var ct = _cts!.Token;
                ct.ThrowIfCancellationRequested();
                StatusCommand.Text = "Удаление: " + item.Data.Name;
                try
                {
                    await AwaitOpOrSessionDeathAsync(source.DeleteAsync(item.Data.FullPath, item.IsDirectory, _cts.Token));
                    ok++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    failed++;
                    lastError = ex.Message;
                }
            }
        }
        catch (OperationCanceledException)
        {
            StatusCommand.Text = _sessionGone.Task.IsCompleted
                ? "Соединение закрыто — операция прервана."
                : "Остановлено пользователем.";
        }
        catch (Exception ex)
        {
            StatusCommand.Text = "Ошибка операции: " + ex.Message;
        }

        var stoppedByUser = _cts is { IsCancellationRequested: true };

        EndOperation();
        // The folder's cached size is dropped even after a partial delete.
        FilePanelControl.InvalidateDirSizeCache(source, panel.CanonicalPath);
        if (!stoppedByUser)
        {
            if (failed > 0)
                SetDone($"Удалено {ok}, с ошибками {failed}. Последняя: {lastError}");
            else
                SetDone($"Удалено: {ok}.");
        }
        // Сессия закрылась во время удаления — операция прервалась. Не обновляем панели:
        // они уже отключены NoteSessionGone, а любая отправка команд подвесила бы UI.
        if (_sessionGone.Task.IsCompleted) return;
        await RefreshBothPanelsAsync();
        panel.FocusList();
    }

    /// <summary>
    /// The panels are refreshed one after the other; if the left refresh throws, the right one is
    /// skipped.
    /// </summary>
    private async Task RefreshBothPanelsAsync()
    {
        try
        {
            await LeftPanel.RefreshKeepingStateAsync();
            await RightPanel.RefreshKeepingStateAsync();
        }
        catch
        {
            // Сбой обновления не прерывает основную операцию, итог виден в строке состояния.
        }
    }

    // ---------- Индикатор операции ----------

    private void BeginOperation(string title, params IFileSource?[] sources)
    {
        // Sets _busy first, then a fresh token source, the sources in use and a fresh session-gone
        // signal, so a signal left from an earlier closed session does not end this operation.
        // With no sources passed, _opSources is empty and no session close stops it.
        _busy = true;
        _cts = new CancellationTokenSource();
        _opSources = sources;
        // The signal is created with RunContinuationsAsynchronously, so TrySetResult in
        // HandleSessionClosing does not run the waiting operation's code inline inside that
        // handler.
        _sessionGone = NewSessionGone();
        _opWatch = Stopwatch.StartNew();
        StatusCommand.Text = title;
        StatusInfo.Text = ""; 
        var verb = ExtractOperationVerb(title);
        ShowOperationChrome(operation: verb);
        OpProgress.IsIndeterminate = true;
        OpProgress.Value = 0;
        _opTimer.Start();
        UpdateElapsedTime();
    }

    /// <summary>
    /// Глагол для чипа операции: часть заголовка до двоеточия; «Заливаю…» показывается как «Загрузка».
    /// </summary>
    private static string? ExtractOperationVerb(string title)
    {
        // The text before the first colon, trimmed: "Copy: 3" gives "Copy". A title without a
        // colon, or with a colon at index 0, is returned trimmed in full.
        if (string.IsNullOrEmpty(title)) return null;
        int sep = title.IndexOf(':');
        string mid = (sep > 0 ? title.Substring(0, sep) : title).Trim();
        if (mid.StartsWith("Заливаю", StringComparison.OrdinalIgnoreCase)) return "Загрузка";
        return mid;
    }

    private void EndOperation()
    {
        // Keeps the final elapsed time in the time text and leaves the time badge to SetDone. _cts
        // is disposed and nulled, so code that runs later must read it before this call.
        _busy = false;
        _lastElapsed = _opWatch?.Elapsed;
        _opTimer.Stop();
        TransportBadge.Visibility = Visibility.Collapsed;
        OperationBadge.Visibility = Visibility.Collapsed;
        TransportSeparator.Visibility = Visibility.Collapsed;
        OperationSeparator.Visibility = Visibility.Collapsed;
        StatusSeparator.Visibility = Visibility.Collapsed;
        ProgressArea.Visibility = Visibility.Collapsed;
        OpProgress.IsIndeterminate = true;
        OpProgress.Value = 0;
        StopButton.Visibility = Visibility.Collapsed;
        if (_lastElapsed is { } elapsed)
            StatusTime.Text = FormatElapsed(elapsed);
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>Итоговый текст операции и, если включено, её длительность.</summary>
    private void SetDone(string text, string? tool = null, string? operation = null)
    {
        // Writes the result text. Tools are shown only when given; the time badge appears only
        // when enabled and a duration exists.
        StatusCommand.Text = text;
        // The tools used, with the reason tar did not go, stay in the transport badge.
        if (tool is { Length: > 0 })
        {
            StatusTransport.Text = tool;
            TransportBadge.Visibility = Visibility.Visible;
        }
        if (_showOpTime && _lastElapsed is { } elapsed)
        {
            StatusTime.Text = FormatElapsed(elapsed);
            TimeBadge.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Whole minutes, then seconds and milliseconds: 75.25 s gives "1m 15.250s".
    /// </summary>
    private static string FormatElapsed(TimeSpan t) =>
        $"{(int)t.TotalMinutes}m {t.Seconds:00}.{t.Milliseconds:000}s";

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        // Only requests the stop: loops notice it at their next token check or inside a
        // token-aware await.
        _cts?.Cancel();
        StatusCommand.Text = "Останавливаю…";
    }

    /// <summary>Сигнал о закрытии сессии текущей операции.</summary>
    private static TaskCompletionSource<bool> NewSessionGone() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Готовность первоначальной настройки панелей — таск, не цикл-спин.</summary>
    private static TaskCompletionSource<bool> NewInitDone() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Ждёт завершения операции, но не дольше, чем живёт её сессия: после закрытия сессии
    /// выбрасывает <see cref="OperationCanceledException"/>, как при остановке пользователем.
    /// </summary>
    private async Task<T> AwaitOpOrSessionDeathAsync<T>(Task<T> op)
    {
        // Whichever finishes first wins. If the signal does, OperationCanceledException is thrown
        // just as for a user stop. ConfigureAwait(false) is used because nothing after these
        // awaits touches the UI; callers still resume on their own context.
        if (await Task.WhenAny(op, _sessionGone.Task).ConfigureAwait(false) != op)
            throw new OperationCanceledException("Сессия закрыта.");
        await op.ConfigureAwait(false);  // пробрасывает настоящую ошибку, если она одновременно случилась
        return op.Result;
    }

    private async Task AwaitOpOrSessionDeathAsync(Task op)
    {
        // Same race for operations that return no value, such as deletes.
        if (await Task.WhenAny(op, _sessionGone.Task).ConfigureAwait(false) != op)
            throw new OperationCanceledException("Сессия закрыта.");
        await op.ConfigureAwait(false);
    }
}
