/*
 * Provides the window-level tools around terminal tabs: window geometry and sidebar state,
 * snippets and the farm run, tab action menus, log export, key installation, and file transfer
 * between this machine and a tab's current remote folder. RestoreWindowState runs once from the
 * constructor; it loads the saved geometry and hooks Loaded and Closing. OnWindowClosing writes
 * that state back before the sessions close and the settings are saved. TabActions is the single
 * list of tab actions, shared by the terminal's own menu and the tab header menu. Transfers pass
 * through TransferSession, which enforces AllowFileTransfer, and report progress to the status bar
 * through ProgressReporter.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using TermitMc.Controls;
using TermitMc.Core.Models;
using TermitMc.Core.Ssh;
using TermitMc.Core.Ui;
using TermitMc.Views;

namespace TermitMc;

/// <summary>Сниппеты, ферма, журнал сессии, передача файлов из терминала, состояние окна.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Ticks every second, but only while ShowClock is on; ApplyWindowSettings starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The width to restore when the sidebar opens again; 260 until the settings or a splitter drag
    /// change it.
    /// </summary>
    private double _sidebarWidth = 260;
    private bool _sidebarCollapsed;

    // ───────────────────────────── окно ─────────────────────────────

    /// <summary>Положение окна и ширина боковой панели из настроек (вызывается из конструктора).</summary>
    private void RestoreWindowState()
    {
        // Saved widths of 40 or less are ignored, keeping the default.
        if (_settings.SidebarWidth > 40)
            _sidebarWidth = _settings.SidebarWidth;
        SidebarColumn.Width = new GridLength(_sidebarWidth);
        // Saved geometry is used only when the option is on and the size is at least 400 by 300,
        // so a missing or tiny saved size leaves the default placement.
        if (_settings.RememberWindowGeometry && _settings.WindowWidth >= 400 && _settings.WindowHeight >= 300)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = _settings.WindowLeft;
            Top = _settings.WindowTop;
            Width = _settings.WindowWidth;
            Height = _settings.WindowHeight;
            if (_settings.WindowMaximized)
                WindowState = WindowState.Maximized;
        }
        _clock.Tick += (_, _) => ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        // Auto-connect to the last profiles runs once the window has loaded, not during
        // construction.
        Loaded += (_, _) => ConnectLastProfiles();
        Closing += (_, _) => OnWindowClosing();
        ApplyWindowSettings();
    }

    private void OnWindowClosing()
    {
        if (_settings.RememberWindowGeometry)
        {
            // When the window is maximized or minimized, RestoreBounds gives the normal-state
            // rectangle, so that rectangle is what gets saved.
            var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
            _settings.WindowLeft = bounds.Left;
            _settings.WindowTop = bounds.Top;
            _settings.WindowWidth = bounds.Width;
            _settings.WindowHeight = bounds.Height;
            _settings.WindowMaximized = WindowState == WindowState.Maximized;
        }
        // A collapsed sidebar has zero actual width, so the remembered width is saved instead.
        _settings.SidebarWidth = _sidebarCollapsed ? _sidebarWidth : SidebarColumn.ActualWidth;
        _clock.Stop();
        // Sessions close before the settings are saved; CloseAllSessions does not call
        // NoteOpenProfiles, so LastConnectedProfileIds keeps the profiles that were open at exit.
        CloseAllSessions();
        _fileManagerWindow?.Close();
        _tabManager?.Cleanup();
        SaveSettings();
    }

    /// <summary>Часы в строке состояния и подписи кнопок — сразу после сохранения настроек.</summary>
    private void ApplyWindowSettings()
    {
        ClockText.Visibility = _settings.ShowClock ? Visibility.Visible : Visibility.Collapsed;
        if (_settings.ShowClock) _clock.Start();
        else _clock.Stop();
        // The text is set right away, so the clock does not wait for the first tick to show the
        // time.
        ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        ApplyButtonLabels();
    }

    private void OnToggleSidebarClick(object sender, RoutedEventArgs e)
    {
        // The animation starts from the real current width, which may be mid-animation or the
        // result of a splitter drag.
        double from = SidebarColumn.ActualWidth, to;
        if (_sidebarCollapsed)
        {
            to = _sidebarWidth;
        }
        else
        {
            // The width to restore is at least 120, so reopening never brings back a sliver.
            _sidebarWidth = Math.Max(from, 120);
            to = 0;
        }
        _sidebarCollapsed = !_sidebarCollapsed;
        SidebarSplitter.Visibility = _sidebarCollapsed ? Visibility.Collapsed : Visibility.Visible;

        // Any running width animation is removed first; otherwise it would keep overriding the
        // Width set below.
        SidebarColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
        if (!_settings.UseAnimations)
        {
            SidebarColumn.Width = new GridLength(to);
            return;
        }
        var animation = new GridLengthAnimation
        {
            From = new GridLength(from),
            To = new GridLength(to),
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        animation.Completed += (_, _) =>
        {
            // The animation holds the value until it is removed; the column then keeps it as its own.
            SidebarColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            SidebarColumn.Width = new GridLength(to);
        };
        SidebarColumn.BeginAnimation(ColumnDefinition.WidthProperty, animation);
    }

    private void OnSidebarDragCompleted(object sender, DragCompletedEventArgs e)
    {
        // A drag that leaves 40 or less is not remembered as the width to reopen with.
        if (SidebarColumn.ActualWidth > 40) _sidebarWidth = SidebarColumn.ActualWidth;
    }

    private void OnAboutClick(object sender, RoutedEventArgs e) => new AboutWindow(this).ShowDialog();

    // ───────────────────────────── сниппеты и ферма ─────────────────────────────

    private void OnSnippetsClick(object sender, RoutedEventArgs e) => EditSnippets(null);

    private void EditSnippets(SshProfile? filterProfile)
    {
        // The editor changes the list it gets in place, so it gets copies: Cancel leaves the snippets as they were.
        var working = Snippets.Select(s => new SshSnippet
        {
            Id = s.Id,
            Name = s.Name,
            Command = s.Command,
            OwnerProfileId = s.OwnerProfileId,
        }).ToList();
        var result = SnippetEditorWindow.Edit(this, _profiles, working, filterProfile);
        // Getting the same list back means nothing was accepted, so nothing is replaced or saved.
        if (ReferenceEquals(result, working)) return;
        ReplaceSnippets(result);
        // The new list is already in place when saving fails; only the error is shown.
        try { SnippetStorage.Save(Snippets); }
        catch (Exception ex) { ShowError("Не удалось сохранить сниппеты: " + ex.Message); }
    }

    /// <summary>Пункты профиля в его меню: сниппеты этого профиля.</summary>
    private void FillProfileToolsMenu(ProfileItem item) =>
        AddMenuItem(ProfileMenu, "Сниппеты профиля…", () => EditSnippets(item.Profile));

    /// <summary>Сниппеты вкладки: общие и сниппеты её профиля.</summary>
    private List<SshSnippet> SnippetsFor(SshProfile profile) =>
        Snippets.Where(s => s.OwnerProfileId is null || s.OwnerProfileId == profile.Id).ToList();

    private void OnRunSnippetClick(object sender, RoutedEventArgs e)
    {
        // Without a selected terminal tab, the status bar explains why no menu opens.
        if (ActiveTerminal is { } tab) ShowSnippetMenu(tab, RunSnippetButton);
        else StatusText.Text = "Сниппет выполняется во вкладке терминала: откройте подключение.";
    }

    private void ShowSnippetMenu(TerminalTab tab, UIElement? anchor = null)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = anchor,
            Placement = anchor is null ? PlacementMode.MousePoint : PlacementMode.Bottom,
        };
        // Shared snippets plus the ones owned by this tab's profile.
        var snippets = SnippetsFor(tab.Profile);
        // Every snippet is listed, but its item is disabled while the session is not connected.
        foreach (var snippet in snippets)
            AddMenuItem(menu, snippet.Name, () => RunSnippet(tab, snippet), tab.Session is { IsConnected: true });
        // An empty list shows a disabled placeholder instead of an empty menu.
        if (snippets.Count == 0)
            AddMenuItem(menu, "Сниппетов нет", () => { }, false);
        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Изменить сниппеты…", () => EditSnippets(null));
        // Without an anchor the menu opens at the mouse position, as when it is called from the
        // tab action menu.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Пишет команду сниппета в сессию. SnippetLockBehavior: если последняя строка терминала —
    /// не приглашение шелла, soft спрашивает, hard отказывает, none отправляет.
    /// </summary>
    private void RunSnippet(TerminalTab tab, SshSnippet snippet)
    {
        // A dropped or stopped session ignores the run without any message.
        if (tab.Session is not { IsConnected: true }) return;
        var lastLine = tab.Terminal.LastLines.LastOrDefault() ?? "";
        // The last terminal line is tested for a shell prompt; an empty screen gives an empty line
        // to test.
        if (!PromptPathParser.TryExtractPath(new[] { lastLine }, out _))
        {
            if (_settings.SnippetLockBehavior == "hard")
            {
                ThemedMessageBox.Show(this, "В терминале не видно приглашения шелла: похоже, там работает программа.\nСниппет не отправлен.",
                    "Сниппет", ThemedIcon.Warning);
                return;
            }
            if (_settings.SnippetLockBehavior == "soft" && ThemedMessageBox.Show(this,
                    "В терминале не видно приглашения шелла: похоже, там работает программа.\nВсё равно отправить сниппет?",
                    "Сниппет", ThemedIcon.Question, ThemedButtons.YesNo) != ThemedResult.Yes)
                return;
        }
        // Reached when a prompt is visible, when the user agreed in soft mode, or for any
        // behaviour value other than hard and soft.
        SendCommand(tab, snippet.Command);
    }

    /// <summary>Команда построчно (LF) и перевод строки в конце.</summary>
    private static void SendCommand(TerminalTab tab, string command)
    {
        // All line endings become LF and trailing newlines collapse to one: ls CRLF pwd CRLF
        // becomes ls LF pwd LF, so the command ends with exactly one Enter.
        var text = command.Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd('\n') + "\n";
        // The bytes are UTF-8 whatever the terminal encoding setting is.
        tab.Terminal.WriteToSession(Encoding.UTF8.GetBytes(text));
    }

    private async void OnFarmClick(object sender, RoutedEventArgs e)
    {
        // Only shared snippets are offered to the farm.
        var shared = Snippets.Where(s => s.OwnerProfileId is null).ToList();
        // Ids of the profiles that have a live session, passed to the farm window together with
        // all profiles.
        var open = _terminals.Where(t => t.Session is { IsConnected: true }).Select(t => t.Profile.Id).ToHashSet();
        var (snippet, profiles) = FarmRunWindow.Ask(this, shared, _profiles, open);
        if (snippet is null) return;
        foreach (var profile in profiles)
        {
            // Profiles without a list item are skipped.
            if (_profileItems.FirstOrDefault(i => i.Profile == profile) is not { } item) continue;
            var wasOpen = TabOf(item)?.Session is { IsConnected: true };
            // Profiles are handled one after another; ConnectAsync reuses a live session, and a
            // failed or cancelled connect just moves on to the next profile.
            if (await ConnectAsync(item) is not { } session || TabOf(item) is not { } tab) continue;
            // Sessions that were already open go through RunSnippet and its prompt check; new ones
            // wait for setup and skip that check.
            if (wasOpen) RunSnippet(tab, snippet);
            else _ = SendAfterSetUpAsync(tab, session, snippet.Command);
        }
    }

    /// <summary>
    /// Новая сессия ещё настраивается (вход root, строка отчёта о папке): команда — после первого
    /// отчёта о папке, а у шелла, который его не шлёт, — не позже чем через 10 с.
    /// </summary>
    private async Task SendAfterSetUpAsync(TerminalTab tab, SshTerminalSession session, string command)
    {
        // Polls every 200 ms, at most 50 times (10 s), and stops early once a directory report
        // arrives or the session disconnects.
        for (var waited = 0; waited < 10000 && !session.HasCwdReport && session.IsConnected; waited += 200)
            await Task.Delay(200);
        // The command is sent only if the tab still holds this session, so a stop or reconnect in
        // between drops it.
        if (tab.Session == session) SendCommand(tab, command);
    }

    // ───────────────────────────── действия вкладки ─────────────────────────────

    private void AttachTerminalTools(TerminalTab tab)
    {
        // The terminal asks for its menu items on demand, so their enabled states reflect the
        // session at that moment.
        tab.Terminal.MenuItemsProvider = () => TabActions(tab);
        // Files dropped on the terminal upload to the current remote folder.
        tab.Terminal.FilesDropped += paths => _ = UploadAsync(tab, paths);
        tab.Terminal.FileHotkey += key =>
        {
            // U uploads, D downloads, and any other key opens the file manager in this folder.
            if (key == Key.U) _ = UploadHereAsync(tab);
            else if (key == Key.D) _ = DownloadFromTerminalAsync(tab);
            else _ = FileManagerHereAsync(tab);
        };
        // The tab header's menu holds the same actions as the terminal's.
        var menu = new ContextMenu();
        menu.Opened += (_, _) =>
        {
            // Rebuilt on every opening, so enabled states match the current session.
            menu.Items.Clear();
            foreach (var action in TabActions(tab))
            {
                var mi = new MenuItem { Header = action.Label, IsEnabled = action.Enabled, Icon = MenuIcons.Glyph(action.Glyph, action.Color) };
                mi.Click += (_, _) => action.Run();
                menu.Items.Add(mi);
            }
            menu.Items.Add(new Separator());
            AddMenuItem(menu, "Закрыть вкладку", () => CloseTerminalTab(tab));
        };
        // A placeholder item; Opened clears the list before adding the real actions.
        menu.Items.Add(new MenuItem());
        tab.Tab.ContextMenu = menu;
    }

    private IEnumerable<TerminalMenuItem> TabActions(TerminalTab tab)
    {
        // Most actions need a live session; transfers also need AllowFileTransfer, while saving
        // the log needs only some past session.
        var live = tab.Session is { IsConnected: true };
        var files = live && _settings.AllowFileTransfer;
        yield return new("Сниппеты…", "\uE943", "violet", () => ShowSnippetMenu(tab), live);
        yield return new("Загрузить в текущую папку", "\uE898", "success", () => _ = UploadHereAsync(tab), files);
        yield return new("Скачать файл…", "\uE896", "info", () => _ = DownloadFromTerminalAsync(tab), files);
        yield return new("Файловый менеджер в этой папке", "\uE8B7", "teal", () => _ = FileManagerHereAsync(tab), live);
        yield return new("Сохранить лог сессии…", "\uE74E", "warning", () => _ = SaveLogAsync(tab), tab.TranscriptSource is not null);
        yield return new("Установить ключ на сервер…", "\uE8D7", "rose", () => _ = InstallKeyAsync(tab), live);
    }

    private async Task FileManagerHereAsync(TerminalTab tab)
    {
        if (tab.Session is not { IsConnected: true } session) return;
        // OpenFileManager supplies the window; navigation goes to panel index 1 at the session's
        // reported current directory.
        var manager = OpenFileManager();
        await manager.NavigatePanelToSessionAsync(1, session, session.CurrentDirectory);
    }

    private async Task SaveLogAsync(TerminalTab tab)
    {
        // The user picks the log mode first and then the file; cancelling either one stops.
        var choice = new LogExportWindow(tab.Item.Name) { Owner = this };
        if (choice.ShowDialog() != true) return;
        // The default file name is the profile name plus a local yyyyMMdd_HHmm stamp.
        var dialog = new SaveFileDialog
        {
            Title = "Сохранить лог сессии",
            FileName = $"{tab.Item.Name}_{DateTime.Now:yyyyMMdd_HHmm}.log",
            Filter = "Журнал (*.log)|*.log|Текст (*.txt)|*.txt|Все файлы (*.*)|*.*",
            DefaultExt = ".log",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Transcript mode writes the session's recorded bytes, empty when there is no session;
            // the other mode writes the terminal scrollback as UTF-8 text.
            if (choice.Mode == SessionLogMode.Transcript)
                await File.WriteAllBytesAsync(dialog.FileName, tab.TranscriptSource?.GetTranscriptBytes() ?? []);
            else
                await File.WriteAllTextAsync(dialog.FileName, await tab.Terminal.GetScrollbackAsync(), Encoding.UTF8);
            StatusText.Text = "Лог сохранён: " + dialog.FileName;
        }
        catch (Exception ex)
        {
            ShowError("Не удалось сохранить лог: " + ex.Message);
        }
    }

    private async Task InstallKeyAsync(TerminalTab tab)
    {
        if (tab.Session is not { IsConnected: true } session) return;
        // The dialog starts in the user's .ssh folder when it exists, otherwise in the dialog's
        // default folder.
        var sshDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var dialog = new OpenFileDialog
        {
            Title = "Публичный ключ этого компьютера",
            Filter = "Публичные ключи (*.pub)|*.pub|Все файлы (*.*)|*.*",
            InitialDirectory = Directory.Exists(sshDir) ? sshDir : "",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Progress messages are posted to the UI thread as terminal notices.
            var error = await session.InstallPublicKeyAsync(dialog.FileName,
                message => Dispatcher.BeginInvoke(() => tab.Terminal.WriteNotice(message)));
            // An empty string means success; any other text is the error to show.
            if (error.Length > 0)
                ShowError(error);
            else
                ThemedMessageBox.Show(this, $"Ключ {Path.GetFileName(dialog.FileName)} добавлен в authorized_keys на {session.UserName}@{session.Host}.",
                    "Ключ установлен", ThemedIcon.Success);
        }
        catch (Exception ex)
        {
            ShowError("Не удалось установить ключ: " + ex.Message);
        }
    }

    // ───────────────────────────── передача файлов ─────────────────────────────

    private bool TransferSession(TerminalTab tab, out SshTerminalSession session)
    {
        // The out value is set before the checks; callers use it only when true comes back.
        session = tab.Session!;
        // The setting is checked first, so a disabled transfer reports in the status bar even when
        // the session is down.
        if (!_settings.AllowFileTransfer)
        {
            StatusText.Text = "Передача файлов отключена в настройках.";
            return false;
        }
        // A disconnected session fails without a message.
        return tab.Session is { IsConnected: true };
    }

    /// <summary>
    /// When no current directory has been reported, falls back to what ResolveRemotePath gives for
    /// an empty path.
    /// </summary>
    private static string CurrentFolder(SshTerminalSession session) =>
        string.IsNullOrEmpty(session.CurrentDirectory) ? session.ResolveRemotePath("") : session.CurrentDirectory;

    private async Task UploadHereAsync(TerminalTab tab)
    {
        if (!TransferSession(tab, out _)) return;
        // The picker starts in the user's profile folder.
        var start = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (UploadPickerWindow.TryPick(this, start, out var paths))
            await UploadAsync(tab, paths);
    }

    /// <summary>Загрузка файлов и папок в текущую папку сессии, с вопросом о совпадающих именах.</summary>
    private async Task UploadAsync(TerminalTab tab, IReadOnlyList<string> paths)
    {
        if (!TransferSession(tab, out var session)) return;
        var target = CurrentFolder(session);
        // Trailing separators are trimmed so that a folder path such as C:\data\ yields the name
        // data.
        var names = paths.Select(p => Path.GetFileName(p.TrimEnd(Path.DirectorySeparatorChar))).ToList();
        // One remote query for all names returns those already present, with their kind, size and
        // modification time.
        var existing = await session.GetExistingEntriesAsync(target, names);

        var plan = new List<string>();
        bool replaceAll = false, skipAll = false;
        for (var i = 0; i < paths.Count; i++)
        {
            // No clash, or Replace all was chosen earlier: the item is planned without asking.
            if (!existing.ContainsKey(names[i]) || replaceAll)
            {
                plan.Add(paths[i]);
                continue;
            }
            // After Skip all, later clashes are dropped without asking, while items without a
            // clash are still planned.
            if (skipAll) continue;
            var there = existing[names[i]];
            var decision = UploadConflictWindow.Ask(this, names[i], target, DescribeLocal(paths[i]),
                there.isDirectory ? "На сервере: папка" : $"На сервере: {EntryVm.FormatSize(there.size)}, изменён {there.modified:dd.MM.yy HH:mm}");
            // Any answer not handled below leaves this item out; Cancel aborts the whole upload
            // before anything is sent.
            switch (decision)
            {
                case UploadConflictResult.ReplaceAll:
                    replaceAll = true;
                    plan.Add(paths[i]);
                    break;
                case UploadConflictResult.Replace:
                    plan.Add(paths[i]);
                    break;
                case UploadConflictResult.SkipAll:
                    skipAll = true;
                    break;
                case UploadConflictResult.Cancel:
                    return;
            }
        }
        // Nothing is sent when every item was skipped.
        if (plan.Count == 0) return;

        // Shared by all planned folders, so Skip all in one folder's error prompt also covers the
        // folders after it.
        var skipAllErrors = false;
        var notes = new List<string>();
        var failed = 0;
        foreach (var path in plan)
        {
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            // The progress total is the tree size for a folder or the file length, read before the
            // upload starts.
            var progress = ProgressReporter("Загрузка " + name, Directory.Exists(path)
                ? SshTerminalSession.SumLocalTreeBytes(path, CancellationToken.None)
                : new FileInfo(path).Length);
            try
            {
                if (Directory.Exists(path))
                {
                    // The remote folder path joins target and name with exactly one slash:
                    // /home/u/ and data give /home/u/data.
                    var skipped = await session.UploadDirectoryAsync(path, target.TrimEnd('/') + "/" + name,
                        onFileFailed: async (file, error) =>
                        {
                            if (skipAllErrors) return true;
                            // Error prompts are shown on the UI thread; the callback returns false
                            // only for Cancel.
                            var answer = await Dispatcher.InvokeAsync(() => TransferErrorWindow.Ask(this, name + "/" + file, error));
                            if (answer == TransferErrorResult.SkipAll) skipAllErrors = true;
                            return answer != TransferErrorResult.Cancel;
                        },
                        onLinkSkipped: (file, reason) =>
                        {
                            // Skipped links are collected and written out after all uploads
                            // instead of interrupting them.
                            lock (notes) notes.Add($"{name}/{file}: {reason}");
                            return Task.FromResult(true);
                        },
                        progress: progress);
                    // Files the folder upload skipped are added to the failure count.
                    failed += skipped.Count;
                }
                else
                {
                    await session.UploadFileAsync(path, target, progress: progress);
                }
            }
            catch (Exception ex)
            {
                // A failed item counts as one failure and the loop goes on with the next.
                failed++;
                tab.Terminal.WriteNotice($"Не удалось загрузить {name}: {ex.Message}");
            }
        }
        foreach (var note in notes)
            tab.Terminal.WriteNotice(note);
        // On success the summary counts the planned items, otherwise the failed files and items;
        // it is also echoed to the terminal.
        StatusText.Text = failed == 0
            ? $"Загружено в {target}: {plan.Count} объект(ов)."
            : $"Загружено в {target} с ошибками: не передано {failed}.";
        tab.Terminal.WriteNotice(StatusText.Text);
    }

    /// <summary>
    /// Describes the local side for the conflict prompt: a folder by kind only, a file by size and
    /// last write time.
    /// </summary>
    private static string DescribeLocal(string path) =>
        Directory.Exists(path) ? "Загружается: папка"
            : $"Загружается: {EntryVm.FormatSize(new FileInfo(path).Length)}, изменён {File.GetLastWriteTime(path):dd.MM.yy HH:mm}";

    /// <summary>Ход передачи в строке состояния (вызывается из потоков передачи).</summary>
    private Action<long> ProgressReporter(string what, long total)
    {
        // Each reporter keeps its own timestamp; it starts at MinValue so the first call always
        // shows.
        var lastShown = DateTime.MinValue;
        return done =>
        {
            var now = DateTime.UtcNow;
            // Updates are throttled to one per 200 ms, but a call whose done has reached total
            // always shows.
            if ((now - lastShown).TotalMilliseconds < 200 && done < total) return;
            lastShown = now;
            // With a known total the text carries a percentage capped at 100, so done 250 of total
            // 1000 shows 25%; a total of 0 shows bytes only.
            var text = total > 0
                ? $"{what}: {Math.Min(100, done * 100 / total)}% ({EntryVm.FormatSize(done)} из {EntryVm.FormatSize(total)})"
                : $"{what}: {EntryVm.FormatSize(done)}";
            // Called from transfer threads, so the text is posted to the dispatcher.
            Dispatcher.BeginInvoke(() => StatusText.Text = text);
        };
    }

    /// <summary>«Скачать файл…»: путь относительно текущей папки, файл или папка, место — по настройкам.</summary>
    private async Task DownloadFromTerminalAsync(TerminalTab tab)
    {
        if (!TransferSession(tab, out var session)) return;
        var folder = CurrentFolder(session);
        // The input is resolved against the session's current folder by ResolveRemotePath.
        var input = InputDialogWindow.Ask(this, "Скачать файл", $"Путь на сервере (относительно {folder}):");
        if (string.IsNullOrWhiteSpace(input)) return;
        var remote = session.ResolveRemotePath(input);
        var kind = await session.RemotePathKindAsync(remote);
        // Kind 'N' is reported as a missing path; 'D' below marks a folder, and any other kind is
        // downloaded as a file.
        if (kind == 'N')
        {
            ShowError("На сервере нет такого файла или папки: " + remote);
            return;
        }
        // The last path segment names the local copy, so /var/log/ gives log.
        var name = remote.TrimEnd('/').Split('/').Last();
        var isDirectory = kind == 'D';

        string? parent;
        // Asks where to save when configured to, or when no download folder is set; otherwise
        // saves straight into DownloadDirectory.
        if (_settings.AskSaveLocation || string.IsNullOrWhiteSpace(_settings.DownloadDirectory))
        {
            if (isDirectory)
            {
                var pick = new OpenFolderDialog { Title = $"Куда скачать папку «{name}»" };
                parent = pick.ShowDialog(this) == true ? pick.FolderName : null;
            }
            else
            {
                // For a file, the save dialog picks the full target path, so the file downloads
                // directly and the method returns.
                var save = new SaveFileDialog { Title = "Сохранить файл", FileName = name };
                if (save.ShowDialog(this) != true) return;
                await DownloadFileAsync(tab, session, remote, save.FileName);
                return;
            }
        }
        else
        {
            parent = _settings.DownloadDirectory;
        }
        // A cancelled folder pick leaves parent null.
        if (parent is null) return;
        var local = Path.Combine(parent, name);
        if (!isDirectory)
        {
            await DownloadFileAsync(tab, session, remote, local);
            return;
        }

        try
        {
            // The folder size is unknown here, so the reporter shows bytes only.
            var progress = ProgressReporter("Скачивание " + name, 0);
            var done = false;
            // The streaming download extracts into parent; if it fails, the code falls back to
            // copying file by file into local.
            if (SshTerminalSession.PreferTarUpload)
            {
                var (ok, error) = await session.TryDownloadDirectoryStreamAsync(remote, parent, CancellationToken.None, progress);
                done = ok;
                if (!ok) tab.Terminal.WriteNotice("Потоковое скачивание папки не удалось (" + error + "), скачиваю по файлам.");
            }
            if (!done)
                await session.DownloadPathAsync(remote, local, isDirectory: true, progress: (d, t) => progress(d));
            StatusText.Text = "Скачано: " + local;
        }
        catch (Exception ex)
        {
            ShowError($"Не удалось скачать {name}: {ex.Message}");
        }
    }

    private async Task DownloadFileAsync(TerminalTab tab, SshTerminalSession session, string remote, string local)
    {
        var name = Path.GetFileName(local);
        try
        {
            // Created on the first progress callback, once the total is known, and reused after
            // that.
            Action<long>? report = null;
            await session.DownloadPathAsync(remote, local, isDirectory: false, progress: (done, total) =>
            {
                report ??= ProgressReporter("Скачивание " + name, total);
                report(done);
            });
            StatusText.Text = "Скачано: " + local;
            tab.Terminal.WriteNotice(StatusText.Text);
        }
        catch (Exception ex)
        {
            ShowError($"Не удалось скачать {name}: {ex.Message}");
        }
    }
}
