/*
 * Keeps one terminal tab per profile and moves each tab's SSH session through connect, bind, drop,
 * reconnect and stop. ConnectAsync asks for any missing credentials and then opens or reuses the
 * tab. It builds the session on a worker thread and hands it to BindSession, which routes the
 * session's events back to the UI thread. A per-tab Stops counter and the _windowClosing flag let
 * each await check whether its result is still wanted, so a stopped or closed tab never receives a
 * late session. Every change to the set of open sessions ends in NoteOpenProfiles and
 * AfterSessionsChanged, which save the open profile ids and refresh the file managers and the
 * profile list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TermitMc.Controls;
using TermitMc.Core.Models;
using TermitMc.Core.Ssh;
using TermitMc.Views;

namespace TermitMc;

/// <summary>Вкладки терминалов и жизнь подключений.</summary>
public partial class MainWindow
{
    /// <summary>Вкладка терминала профиля и её текущая сессия.</summary>
    private sealed class TerminalTab
    {
        public required ProfileItem Item { get; init; }
        public required TabItem Tab { get; init; }
        public required TerminalControl Terminal { get; init; }
        /// <summary>
        /// Set only by BindSession and cleared by StopSession, OnSessionDropped and
        /// CloseAllSessions; null means the tab has no live session right now.
        /// </summary>
        public SshTerminalSession? Session { get; set; }

        /// <summary>Последняя сессия вкладки: её запись остаётся доступной и после закрытия.</summary>
        public SshTerminalSession? TranscriptSource { get; set; }

        /// <summary>Пароль и пассфраза, введённые при подключении (не сохраняются в профиле).</summary>
        public string Password { get; set; } = "";
        /// <summary>
        /// Both start empty. ConnectAsync prefers them over the profile's stored values, and
        /// OnSessionDropped reuses them so a reconnect never prompts again.
        /// </summary>
        public string KeyPassphrase { get; set; } = "";

        /// <summary>
        /// Сколько раз вкладку останавливали: подключение, начатое раньше, уже не нужно.
        /// Остановленная сессия снята с вкладки, так что её закрытие — не обрыв.
        /// </summary>
        public int Stops { get; set; }

        public SshProfile Profile => Item.Profile;
    }

    /// <summary>
    /// One entry per open tab; after each await, membership in this list is the test for whether
    /// the tab still exists.
    /// </summary>
    private readonly List<TerminalTab> _terminals = new();
    /// <summary>
    /// Set once by CloseAllSessions; connects and reconnects that finish after it dispose their
    /// session instead of binding it.
    /// </summary>
    private bool _windowClosing;

    /// <summary>Открытые вкладки — сессии для файлового менеджера.</summary>
    private IReadOnlyList<SessionRef> SessionRefs() =>
        _terminals.Where(t => t.Session is { IsConnected: true })
            .Select(t => new SessionRef(t.Item.Name, t.Session!, t.Profile.Id))
            .ToList();

    /// <summary>
    /// Maps the item selected in MainTabs back to its TerminalTab; null when the selection is not
    /// one of these tabs.
    /// </summary>
    private TerminalTab? ActiveTerminal =>
        _terminals.FirstOrDefault(t => t.Tab == MainTabs.SelectedItem);

    /// <summary>
    /// Compares by reference, so at most one tab is found per ProfileItem; ConnectAsync opens a new
    /// tab only when this returns null.
    /// </summary>
    private TerminalTab? TabOf(ProfileItem item) => _terminals.FirstOrDefault(t => t.Item == item);

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        // The task is discarded because ConnectAsync reports its own failures, so the click
        // handler has nothing to await.
        if (ItemOf(sender) is { } item) _ = ConnectAsync(item);
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { } item) StopProfile(item);
    }

    private void OnProfileDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ProfilesList.SelectedItem is not ProfileItem item) return;
        // A connected tab is just brought to the front; otherwise a connect starts only when
        // item.CanConnect allows it.
        if (TabOf(item) is { Session.IsConnected: true } open)
            MainTabs.SelectedItem = open.Tab;
        else if (item.CanConnect)
            _ = ConnectAsync(item);
    }

    /// <summary>Пункты подключения в меню профиля; остальное добавляет OnProfileMenuOpening.</summary>
    private void FillProfileMenu(ProfileItem item)
    {
        AddMenuItem(ProfileMenu, "Подключиться", () => _ = ConnectAsync(item), item.CanConnect);
        AddMenuItem(ProfileMenu, "Отключиться", () => StopProfile(item), item.CanStop);
        FillProfileToolsMenu(item);
        ProfileMenu.Items.Add(new Separator());
    }

    /// <summary>
    /// Открывает вкладку профиля и подключается (вкладка остаётся и для переподключения).
    /// Возвращает сессию или null, если подключиться не вышло.
    /// </summary>
    private async Task<SshTerminalSession?> ConnectAsync(ProfileItem item)
    {
        var existing = TabOf(item);
        // A live session wins: there is no new connection and no prompt, the tab is selected and
        // the session returned, which lets the farm run reuse open sessions.
        if (existing?.Session is { IsConnected: true } live)
        {
            MainTabs.SelectedItem = existing.Tab;
            return live;
        }
        // A connect already in flight for this profile is not started twice; the caller gets null.
        if (item.State == ConnectionLifecycle.Connecting) return null;

        var profile = item.Profile;
        // Credentials typed for this tab earlier take priority over the profile's stored ones; an
        // empty string counts as not set.
        var password = existing?.Password is { Length: > 0 } p ? p : profile.Password;
        var passphrase = existing?.KeyPassphrase is { Length: > 0 } k ? k : profile.KeyPassphrase;
        // Cancelling any prompt stops here before a tab is opened, so a new profile leaves no
        // empty tab behind.
        if (!AskCredentials(profile, ref password, ref passphrase)) return null;

        var tab = existing ?? OpenTerminalTab(item);
        tab.Password = password;
        tab.KeyPassphrase = passphrase;
        MainTabs.SelectedItem = tab.Tab;
        item.State = ConnectionLifecycle.Connecting;
        // Snapshot of the stop counter; if StopSession runs during the await, the counts differ
        // and the result is dropped.
        var stops = tab.Stops;
        try
        {
            // The session constructor connects and blocks, so it runs on the thread pool; the
            // continuation resumes on the UI thread.
            var session = await Task.Run(() => CreateSession(profile, password, passphrase));
            if (!_terminals.Contains(tab) || _windowClosing || tab.Stops != stops)
            {
                // The tab was closed or stopped while connecting.
                session.Dispose();
                return null;
            }
            BindSession(tab, session);
            tab.Terminal.Focus();
            return session;
        }
        catch (Exception ex)
        {
            // A failure after a stop needs no report: the stop has already set the state, so
            // nothing is shown.
            if (tab.Stops != stops) return null;
            item.State = ConnectionLifecycle.Closed;
            tab.Terminal.WriteNotice("Не удалось подключиться: " + ex.Message);
            // A tab opened just for this attempt is removed, while a reused tab stays, with the
            // notice, for another try.
            if (existing is null) RemoveTerminalTab(tab);
            ShowError($"Не удалось подключиться к {profile.UserName}@{profile.Host}:{profile.Port}:\n{ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Пароль без сохранённого пароля и пассфраза зашифрованного ключа без сохранённой — спрашиваем.
    /// </summary>
    private bool AskCredentials(SshProfile profile, ref string password, ref string passphrase)
    {
        // A blank AuthMode is treated as password authentication.
        var mode = string.IsNullOrWhiteSpace(profile.AuthMode) ? "password" : profile.AuthMode;
        // The password is asked only in the password modes and only when neither the tab nor the
        // profile supplied one; plain key mode skips this prompt.
        if (mode is "password" or "key-password" && password.Length == 0)
        {
            var asked = PasswordPromptWindow.Ask(this, "Подключение",
                $"Пароль для {profile.UserName}@{profile.Host}:", "Пароль не сохранён в профиле.");
            if (asked is null) return false;
            password = asked;
        }
        // The passphrase prompt also needs a key path whose file inspects as encrypted, so an
        // unencrypted key connects without asking.
        if (mode is "key" or "key-password" && passphrase.Length == 0 &&
            !string.IsNullOrWhiteSpace(profile.KeyPath) && SshKeyFile.Inspect(profile.KeyPath).HasPassphrase)
        {
            var asked = PasswordPromptWindow.Ask(this, "Подключение",
                $"Пассфраза ключа {Path.GetFileName(profile.KeyPath)}:", "Ключ зашифрован, пассфраза не сохранена.");
            if (asked is null) return false;
            passphrase = asked;
        }
        return true;
    }

    /// <summary>Сессия по профилю и настройкам; конструктор подключается, поэтому — не в UI-потоке.</summary>
    private SshTerminalSession CreateSession(SshProfile profile, string password, string passphrase) =>
        new(profile.Host, profile.Port, profile.UserName, password,
            enableCwdTracking: true,
            keepAliveSeconds: _settings.KeepAliveSeconds,
            algorithmOverrides: _settings.SshAlgorithms,
            encodingName: _settings.TerminalEncoding,
            transportMode: profile.TransportMode,
            runAsRoot: profile.RunAsRoot ?? _settings.RunAsRoot,
            authMode: profile.AuthMode,
            keyPath: profile.KeyPath,
            keyPassphrase: passphrase);

    private TerminalTab OpenTerminalTab(ProfileItem item)
    {
        // Each tab gets its own TerminalControl built from the current settings; OnSettingsApplied
        // updates them later.
        var terminal = new TerminalControl(_settings);
        var tabItem = new TabItem { Content = terminal };
        var tab = new TerminalTab { Item = item, Tab = tabItem, Terminal = terminal };
        // The close callback captures tab, so the header's close button takes the same
        // confirm-and-stop path as the menu item.
        tabItem.Header = BuildTabHeader(item.Name, () => CloseTerminalTab(tab));
        terminal.BellRang += () => FlashTab(tabItem);
        terminal.TabHotkey += SelectTabByNumber;
        AttachTerminalTools(tab);
        // The tab joins _terminals before it is shown, so TabOf and ActiveTerminal find it as soon
        // as it is selected.
        _terminals.Add(tab);
        MainTabs.Items.Add(tabItem);
        return tab;
    }

    private void BindSession(TerminalTab tab, SshTerminalSession session)
    {
        tab.Session = session;
        // TranscriptSource survives the clearing of Session, so the log of a stopped or dropped
        // session can still be saved.
        tab.TranscriptSource = session;
        // Session events can arrive off the UI thread, so both handlers are posted to the
        // dispatcher.
        session.ErrorOccurred += message => Dispatcher.BeginInvoke(() => ShowSessionError(tab, message));
        // The handler receives this exact session, which lets OnSessionDropped ignore a late
        // Closed from a session that was already replaced or stopped.
        session.Closed += () => Dispatcher.BeginInvoke(() => OnSessionDropped(tab, session));
        tab.Terminal.Attach(session);
        tab.Item.State = ConnectionLifecycle.Connected;
        // From here on the profile counts as open, and its id is saved for AutoConnectLastProfile.
        NoteOpenProfiles();
        AfterSessionsChanged();
    }

    private void ShowSessionError(TerminalTab tab, string message)
    {
        tab.Terminal.WriteNotice(message);
        StatusText.Text = $"{tab.Item.Name}: {message}";
    }

    /// <summary>Сессия закрылась сама: Dropped и, если включено, переподключение.</summary>
    private async void OnSessionDropped(TerminalTab tab, SshTerminalSession session)
    {
        // Ignored when the tab has moved on to another session or to none (a stop clears Session
        // first), and also while the window closes.
        if (tab.Session != session || _windowClosing) return;
        tab.Terminal.Detach();
        tab.Session = null;
        session.Dispose();
        tab.Item.State = ConnectionLifecycle.Dropped;
        tab.Terminal.WriteNotice("Соединение потеряно.");
        AfterSessionsChanged();
        if (!_settings.AutoReconnect) return;

        // Reconnect attempts end as soon as a StopSession bumps the counter.
        var stops = tab.Stops;
        for (var attempt = 1; attempt <= _settings.AutoReconnectAttempts; attempt++)
        {
            tab.Item.State = ConnectionLifecycle.Connecting;
            tab.Terminal.WriteNotice($"Переподключение, попытка {attempt} из {_settings.AutoReconnectAttempts}…");
            // The back-off grows by 2 s per attempt and caps at 10 s: attempt 1 waits 2 s, attempt
            // 3 waits 6 s, and attempt 5 and later wait 10 s.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 * attempt, 10)));
            // During the wait the tab may have been closed or stopped, or the window may have
            // started closing.
            if (!_terminals.Contains(tab) || tab.Stops != stops || _windowClosing) return;
            try
            {
                // Uses the credentials remembered on the tab, so no prompt appears during
                // reconnection.
                var fresh = await Task.Run(() => CreateSession(tab.Profile, tab.Password, tab.KeyPassphrase));
                if (!_terminals.Contains(tab) || tab.Stops != stops || _windowClosing)
                {
                    fresh.Dispose();
                    return;
                }
                BindSession(tab, fresh);
                tab.Terminal.WriteNotice("Переподключено.");
                return;
            }
            catch (Exception ex)
            {
                if (tab.Stops != stops) return;
                tab.Terminal.WriteNotice("Не удалось: " + ex.Message);
            }
        }
        // Every attempt failed, so the state goes back from Connecting to Dropped; with zero
        // attempts configured the loop never runs.
        tab.Item.State = ConnectionLifecycle.Dropped;
    }

    /// <summary>Кнопка «стоп»: сессия закрывается, вкладка остаётся.</summary>
    private void StopProfile(ProfileItem item)
    {
        // Without a tab there is nothing to close, so only the item's state is reset.
        if (TabOf(item) is not { } tab)
        {
            item.State = ConnectionLifecycle.Closed;
            return;
        }
        // Declining the file manager question leaves the session running.
        if (!ConfirmSessionClose(tab)) return;
        StopSession(tab);
        tab.Terminal.WriteNotice("Сессия закрыта.");
        NoteOpenProfiles();
        AfterSessionsChanged();
    }

    private void StopSession(TerminalTab tab)
    {
        // Incremented first, so any connect or reconnect awaiting at this moment discards its
        // result.
        tab.Stops++;
        // The terminal is detached before the session is taken off the tab and disposed.
        tab.Terminal.Detach();
        var session = tab.Session;
        tab.Session = null;
        tab.Item.State = ConnectionLifecycle.Closed;
        // Dispose runs on the thread pool so the UI does not wait for the disconnect; Session is
        // already null, so the Closed handler then finds nothing to do.
        if (session is not null)
            _ = Task.Run(session.Dispose);
    }

    /// <summary>Сессией пользуются панели файлового менеджера — спросить перед закрытием.</summary>
    private bool ConfirmSessionClose(TerminalTab tab)
    {
        if (tab.Session is not { } session) return true;
        // The first file manager that reports the session in use supplies the question text; if
        // none does, no question is asked.
        var usage = FileManagers().Select(m => m.GetSessionUsage(session)).FirstOrDefault(u => u is not null);
        return usage is null || ThemedMessageBox.Show(this,
            $"Сессия «{tab.Item.Name}» открыта {usage}. Закрыть её?",
            "Закрытие сессии", ThemedIcon.Question, ThemedButtons.YesNo) == ThemedResult.Yes;
    }

    private void CloseTerminalTab(TerminalTab tab)
    {
        if (!ConfirmSessionClose(tab)) return;
        // The stop comes before removal, so the counter changes while the tab is still known and
        // pending work sees the stop.
        StopSession(tab);
        RemoveTerminalTab(tab);
        NoteOpenProfiles();
        AfterSessionsChanged();
    }

    private void RemoveTerminalTab(TerminalTab tab)
    {
        _terminals.Remove(tab);
        MainTabs.Items.Remove(tab.Tab);
        // Release is called only after the tab has left both collections.
        tab.Terminal.Release();
        // A Connecting state is left as it is; any other state becomes Closed.
        if (tab.Item.State != ConnectionLifecycle.Connecting)
            tab.Item.State = ConnectionLifecycle.Closed;
    }

    /// <summary>LastConnectedProfileIds — профили с открытой сессией.</summary>
    private void NoteOpenProfiles()
    {
        // Only tabs holding a session count; Distinct drops duplicate ids, and the list is saved
        // at once.
        _settings.LastConnectedProfileIds = _terminals
            .Where(t => t.Session is not null)
            .Select(t => t.Profile.Id.ToString())
            .Distinct()
            .ToList();
        SaveSettings();
    }

    private void AfterSessionsChanged()
    {
        // File managers rebuild their session sources, then the profile list re-sorts and re-marks
        // the active profile.
        foreach (var manager in FileManagers())
            manager.RefreshSources();
        ApplyProfileSortingSetting();
        UpdateActiveProfile();
    }

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the tab content, so only changes
        // raised by MainTabs itself are handled.
        if (!ReferenceEquals(e.OriginalSource, MainTabs)) return;
        UpdateActiveProfile();
        // Focus moves to the newly selected terminal, so typing goes there at once.
        ActiveTerminal?.Terminal.Focus();
    }

    /// <summary>IsActive — у профиля выбранной вкладки.</summary>
    private void UpdateActiveProfile()
    {
        var active = ActiveTerminal?.Item;
        foreach (var item in _profileItems)
            item.IsActive = item == active;
    }

    private void SelectTabByNumber(int number)
    {
        // Numbers are 1-based: 3 selects index 2, and anything outside 1 to the tab count is
        // ignored.
        if (number >= 1 && number <= MainTabs.Items.Count)
            MainTabs.SelectedIndex = number - 1;
    }

    /// <summary>Визуальный звонок: вспышка заголовка вкладки.</summary>
    private static void FlashTab(TabItem tab)
    {
        // A fresh brush for each flash, so animating its opacity affects only this tab.
        var brush = new SolidColorBrush(ThemeColor("WarningColor"));
        tab.Background = brush;
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(600));
        // When the 600 ms fade ends, the local Background is cleared and the tab falls back to its
        // styled background.
        fade.Completed += (_, _) => tab.ClearValue(Control.BackgroundProperty);
        brush.BeginAnimation(SolidColorBrush.OpacityProperty, fade);
    }

    private static Color ThemeColor(string key) => Core.Theming.ThemeManager.GetColor(key);

    /// <summary>После сохранения настроек: терминалы получают новые шрифт, курсор, цвета.</summary>
    private void OnSettingsApplied()
    {
        // Open terminals are updated in place; tabs created later read _settings when they are
        // built.
        foreach (var tab in _terminals)
            tab.Terminal.ApplySettings(_settings);
        ApplyWindowSettings();
    }

    /// <summary>AutoConnectLastProfile: при старте — профили, открытые в прошлый раз.</summary>
    private void ConnectLastProfiles()
    {
        if (!_settings.AutoConnectLastProfile) return;
        // Iterates a copy because connections that complete rewrite LastConnectedProfileIds
        // through NoteOpenProfiles; ids with no matching profile are skipped.
        foreach (var id in _settings.LastConnectedProfileIds.ToList())
            if (_profileItems.FirstOrDefault(i => i.Profile.Id.ToString() == id) is { } item)
                _ = ConnectAsync(item);
    }

    /// <summary>Окно закрывается: все сессии закрываются.</summary>
    private void CloseAllSessions()
    {
        // Set first, so connects and reconnects that finish after this point dispose their
        // sessions instead of binding them.
        _windowClosing = true;
        // Tabs stay in _terminals; only their sessions are detached and cleared.
        foreach (var tab in _terminals.ToList())
        {
            tab.Terminal.Detach();
            // Dispose failures are swallowed so one session cannot stop the rest from closing.
            try { tab.Session?.Dispose(); } catch { }
            tab.Session = null;
        }
    }
}
