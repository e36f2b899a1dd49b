/*
 * Runs the main window: it builds the four JSON stores in one folder, loads settings, profiles and
 * snippets from them, and shows the profiles as rows in the side list. The window keeps one
 * AppSettings instance for its whole life. Settings dialogs change that instance in place, and the
 * window then saves it and pushes the values to the static session flags, the toolbar labels and
 * every open file manager. The file manager is either a closable tab or a separate owned window.
 * At most one of each is held, and FileManagers() yields whichever exist so that settings changes
 * reach all of them.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TermitMc.Core.Models;
using TermitMc.Core.Security;
using TermitMc.Core.Ssh;
using TermitMc.Core.Storage;
using TermitMc.Views;

namespace TermitMc;

/// <summary>
/// Главное окно: боковая панель профилей, вкладки терминалов и файловый менеджер
/// (вкладкой или отдельным окном).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The reference never changes, so file managers and dialogs given this object see every later
    /// change. RecreateStorages swaps the stores but keeps this object.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Kept in storage order. Each row's OriginalIndex is its position in this list, and deletion
    /// and sorting rely on that.
    /// </summary>
    private List<SshProfile> _profiles;
    /// <summary>
    /// Bound to ProfilesList. Rows are moved or removed one by one rather than rebuilt, so a row
    /// keeps its state while the list changes.
    /// </summary>
    private readonly ObservableCollection<ProfileItem> _profileItems = new();
    private FavoritesStorage _favorites;

    // Файловый менеджер: вкладка или окно, по настройке FileManagerMode.
    private TabItem? _fileManagerTab;
    /// <summary>
    /// Set only while the file manager is open as a tab, and cleared together with _fileManagerTab
    /// when that tab closes.
    /// </summary>
    private FileManagerControl? _tabManager;
    /// <summary>
    /// Cleared by the window's own Closed handler, so a closed window is never handed out again.
    /// </summary>
    private FileManagerWindow? _fileManagerWindow;

    public SettingsStorage SettingsStorage { get; private set; }

    public ProfileStorage ProfileStorage { get; private set; }

    public SnippetStorage SnippetStorage { get; private set; }

    public List<SshSnippet> Snippets { get; private set; }

    public MainWindow()
    {
        // InitializeComponent has to run first, because the lines below use ProfilesList and
        // Toolbar.
        InitializeComponent();
        var dir = App.InitialStoragePath;
        SettingsStorage = new SettingsStorage(Path.Combine(dir, "settings.json"));
        ProfileStorage = new ProfileStorage(new DpapiPasswordProtector(), Path.Combine(dir, "profiles.json"));
        SnippetStorage = new SnippetStorage(Path.Combine(dir, "snippets.json"));
        _favorites = new FavoritesStorage(Path.Combine(dir, "favorites.json"));
        _settings = SettingsStorage.Load();
        _profiles = ProfileStorage.Load();
        // All three loads run before ProfilesList gets its rows and before the transfer flags are
        // applied, which read _settings.
        Snippets = SnippetStorage.Load();

        ProfilesList.ItemsSource = _profileItems;
        RebuildProfileItems();
        ApplyTransferFlags();
        RestoreWindowState();
    }

    /// <summary>Текущие настройки (общий экземпляр: окна настроек меняют его на месте).</summary>
    internal AppSettings Settings => _settings;

    // ───────────────────────────── хранилища ─────────────────────────────

    /// <summary>Все четыре хранилища — в новой папке (после переноса настроек).</summary>
    public void RecreateStorages(string dir)
    {
        // Only the file locations change. The loaded settings, profiles and snippets stay in
        // memory, and later saves write them to the new folder.
        SettingsStorage = new SettingsStorage(Path.Combine(dir, "settings.json"));
        ProfileStorage = new ProfileStorage(new DpapiPasswordProtector(), Path.Combine(dir, "profiles.json"));
        SnippetStorage = new SnippetStorage(Path.Combine(dir, "snippets.json"));
        _favorites = new FavoritesStorage(Path.Combine(dir, "favorites.json"));
        // Open managers get the new favorites store now. Managers opened later get it through
        // ConfigureManager.
        foreach (var manager in FileManagers())
            manager.ApplyFavoritesStorage(_favorites);
    }

    public void ReplaceSnippets(List<SshSnippet> snippets)
    {
        Snippets = snippets;
    }

    private void SaveSettings()
    {
        // A failed save is shown to the user and swallowed, so callers carry on with the in-memory
        // settings unchanged.
        try { SettingsStorage.Save(_settings); }
        catch (Exception ex) { ShowError("Не удалось сохранить настройки: " + ex.Message); }
    }

    private void SaveProfiles()
    {
        try { ProfileStorage.Save(_profiles); }
        catch (Exception ex) { ShowError("Не удалось сохранить профили: " + ex.Message); }
    }

    private void ShowError(string message) =>
        ThemedMessageBox.Show(this, message, "TermitMc", ThemedIcon.Error);

    // ───────────────────────────── профили ─────────────────────────────

    private void RebuildProfileItems()
    {
        // The old rows are detached before the collection is cleared, so none stays attached to
        // its profile.
        foreach (var old in _profileItems) old.Detach();
        _profileItems.Clear();
        for (var i = 0; i < _profiles.Count; i++)
            _profileItems.Add(new ProfileItem(_profiles[i]) { OriginalIndex = i });
        ApplyProfileSortingSetting();
    }

    /// <summary>SortActiveFirst: подключённые профили сверху, остальные — в порядке списка.</summary>
    public void ApplyProfileSortingSetting()
    {
        // Sort key: (0 if SortActiveFirst is on and the row is Connected, otherwise 1), then
        // OriginalIndex. Example: rows 0, 1, 2 with only row 2 connected give [2, 0, 1]. The loop
        // then does Move(2, 0), and rows 1 and 2 are already in place. If SortActiveFirst is off,
        // every row gets key 1 and the list goes back to storage order.
        var sorted = _profileItems
            .OrderBy(i => _settings.SortActiveFirst && i.State == ConnectionLifecycle.Connected ? 0 : 1)
            .ThenBy(i => i.OriginalIndex)
            .ToList();
        for (var i = 0; i < sorted.Count; i++)
        {
            // Each row is moved into its slot in turn, which never disturbs slots already filled.
            var at = _profileItems.IndexOf(sorted[i]);
            if (at != i) _profileItems.Move(at, i);
        }
    }

    /// <summary>
    /// Takes the row from the DataContext of the element that raised the event. If there is none,
    /// it falls back to the selected row.
    /// </summary>
    private ProfileItem? ItemOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as ProfileItem ?? ProfilesList.SelectedItem as ProfileItem;

    private void OnAddProfileClick(object sender, RoutedEventArgs e) => AddProfile();

    private void AddProfile()
    {
        var dialog = new ProfileDialog(null) { Owner = this };
        // A cancelled dialog or a null Result leaves everything unchanged.
        if (dialog.ShowDialog() != true || dialog.Result is not { } profile) return;
        _profiles.Add(profile);
        SaveProfiles();
        // The new profile is the last one in _profiles, so its index is Count − 1 and its row is
        // added at the end.
        _profileItems.Add(new ProfileItem(profile) { OriginalIndex = _profiles.Count - 1 });
    }

    private void EditProfile(ProfileItem item)
    {
        var dialog = new ProfileDialog(item.Profile) { Owner = this };
        // No result is read here. The method saves the whole list and refreshes the row that shows
        // item.Profile.
        if (dialog.ShowDialog() != true) return;
        SaveProfiles();
        item.Refresh();
    }

    private void DeleteProfile(ProfileItem item)
    {
        if (ThemedMessageBox.Show(this, $"Удалить профиль «{item.Name}»?", "Удаление профиля",
                ThemedIcon.Question, ThemedButtons.YesNo) != ThemedResult.Yes)
            return;
        // The profile is removed from storage before its row goes. If the save fails, the row is
        // still removed.
        _profiles.Remove(item.Profile);
        SaveProfiles();
        // Only this row goes: the others keep their items, states and tabs.
        _profileItems.Remove(item);
        item.Detach();
        // The indexes are recomputed from _profiles after the removal. Example: deleting index 1
        // of three profiles turns the last row's index from 2 into 1.
        foreach (var other in _profileItems)
            other.OriginalIndex = _profiles.IndexOf(other.Profile);
    }

    /// <summary>
    /// Профили из хранилища (после импорта в настройках): новые получают строки, известные
    /// обновляются на месте, так что их строки и вкладки остаются.
    /// </summary>
    private void TakeStoredProfiles()
    {
        // Matching is by Id. Profiles held in memory but missing from storage are kept, and
        // nothing is saved here.
        foreach (var profile in ProfileStorage.Load())
        {
            if (_profiles.FirstOrDefault(p => p.Id == profile.Id) is { } known)
            {
                // The stored data is merged into the existing object rather than replacing it,
                // because its row and tabs keep pointing to that same object.
                ProfileTransfer.MergeInto(known, profile);
                _profileItems.FirstOrDefault(i => i.Profile == known)?.Refresh();
                continue;
            }
            _profiles.Add(profile);
            _profileItems.Add(new ProfileItem(profile) { OriginalIndex = _profiles.Count - 1 });
        }
    }

    private void OnProfileMenuOpening(object sender, ContextMenuEventArgs e)
    {
        ProfileMenu.Items.Clear();
        // With no row selected, the menu offers only "New profile". Otherwise it gets the
        // profile's own entries, then Edit and Delete.
        if (ProfilesList.SelectedItem is not ProfileItem item)
        {
            AddMenuItem(ProfileMenu, "Новый профиль…", AddProfile);
            return;
        }
        FillProfileMenu(item);
        AddMenuItem(ProfileMenu, "Изменить…", () => EditProfile(item));
        AddMenuItem(ProfileMenu, "Удалить", () => DeleteProfile(item));
    }

    private static void AddMenuItem(ItemsControl menu, string header, Action action, bool enabled = true)
    {
        var mi = new MenuItem { Header = header, IsEnabled = enabled };
        // Each item runs its own action, and the action captures the row that was selected when
        // the menu opened.
        mi.Click += (_, _) => action();
        menu.Items.Add(mi);
    }

    // ───────────────────────────── настройки ─────────────────────────────

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_settings) { Owner = this };
        var saved = window.ShowDialog() == true;
        // An import writes the profiles to the storage and closes the window unsaved.
        TakeStoredProfiles();
        // Changes are saved and applied only after OK. An unsaved close still picks up imported
        // profiles through the line above.
        if (!saved) return;
        SaveSettings();
        ApplyTransferFlags();
        ApplyButtonLabels();
        foreach (var manager in FileManagers())
            ApplyManagerSettings(manager);
        OnSettingsApplied();
    }

    /// <summary>Быстрые операции и tar-передача папок — общие флаги сессий.</summary>
    private void ApplyTransferFlags()
    {
        // These are static, so they apply to every session in the process, not just to sessions
        // this window opened.
        SshTerminalSession.GlobalPreferShellOps = _settings.FileManagerFastRemoteOps;
        SshTerminalSession.PreferTarUpload = _settings.FileManagerTarUpload;
    }

    /// <summary>Подписи кнопок панели инструментов (ShowButtonLabels).</summary>
    private void ApplyButtonLabels()
    {
        // Only TextBlocks tagged "label" inside a button's panel are shown or hidden. Icons and
        // other children are left alone.
        foreach (var button in Toolbar.Children.OfType<Button>())
            if (button.Content is Panel panel)
                foreach (var label in panel.Children.OfType<TextBlock>().Where(t => Equals(t.Tag, "label")))
                    label.Visibility = _settings.ShowButtonLabels ? Visibility.Visible : Visibility.Collapsed;
    }

    // ───────────────────────────── файловый менеджер ─────────────────────────────

    private IEnumerable<FileManagerControl> FileManagers()
    {
        if (_tabManager is not null) yield return _tabManager;
        if (_fileManagerWindow is not null) yield return _fileManagerWindow.ManagerControl;
    }

    private void OnFileManagerClick(object sender, RoutedEventArgs e) => OpenFileManager();

    /// <summary>Показывает файловый менеджер (вкладку или окно) и возвращает его.</summary>
    private FileManagerControl OpenFileManager()
    {
        // Only the exact value "window" selects the separate window. Any other value, including an
        // empty string, opens a tab.
        if (_settings.FileManagerMode == "window")
        {
            if (_fileManagerWindow is null)
            {
                var window = new FileManagerWindow(SessionRefs, _settings, SettingsStorage) { Owner = this };
                ConfigureManager(window.ManagerControl);
                // The window clears the field only if it still holds this same window, so closing
                // an old window never clears a newer one.
                window.Closed += (_, _) => { if (_fileManagerWindow == window) _fileManagerWindow = null; };
                _fileManagerWindow = window;
                window.Show();
            }
            else
            {
                // A minimized window is restored before Activate so that it actually comes up.
                if (_fileManagerWindow.WindowState == WindowState.Minimized)
                    _fileManagerWindow.WindowState = WindowState.Normal;
                _fileManagerWindow.Activate();
            }
            return _fileManagerWindow.ManagerControl;
        }

        // Only one tab is ever made. Later calls just select it.
        if (_tabManager is null)
        {
            var manager = new FileManagerControl();
            manager.Init(SessionRefs);
            ConfigureManager(manager);
            _tabManager = manager;
            _fileManagerTab = new TabItem { Content = manager, Header = BuildTabHeader("Файлы", CloseFileManagerTab) };
            MainTabs.Items.Add(_fileManagerTab);
        }
        MainTabs.SelectedItem = _fileManagerTab;
        return _tabManager;
    }

    private void CloseFileManagerTab()
    {
        if (_fileManagerTab is null) return;
        MainTabs.Items.Remove(_fileManagerTab);
        // The control is cleaned up after leaving the tab control, and both fields are cleared so
        // the next open builds a fresh tab.
        _tabManager?.Cleanup();
        _tabManager = null;
        _fileManagerTab = null;
    }

    private void ConfigureManager(FileManagerControl manager)
    {
        manager.ApplyFavoritesStorage(_favorites);
        manager.ApplySortSettings(_settings.FileManagerLeftSortColumn, _settings.FileManagerLeftSortAscending,
            _settings.FileManagerRightSortColumn, _settings.FileManagerRightSortAscending);
        // Panel 0 is the left panel and any other value is the right one. Each sort change is
        // saved at once.
        manager.PanelSortChanged += (panel, key, ascending) =>
        {
            if (panel == 0)
            {
                _settings.FileManagerLeftSortColumn = key;
                _settings.FileManagerLeftSortAscending = ascending;
            }
            else
            {
                _settings.FileManagerRightSortColumn = key;
                _settings.FileManagerRightSortAscending = ascending;
            }
            SaveSettings();
        };
        ApplyManagerSettings(manager);
    }

    private void ApplyManagerSettings(FileManagerControl manager)
    {
        manager.ApplyManagerSettings(_settings.FileManagerDirSizesMode, _settings.FileManagerDoubleClickOpen,
            _settings.ShowOperationTime, _settings.AllowClipboardExport);
        ApplyZebra(manager);
    }

    /// <summary>FileManagerZebra: чередование цвета строк в панелях файлового менеджера.</summary>
    public void ApplyZebraSetting()
    {
        foreach (var manager in FileManagers())
            ApplyZebra(manager);
    }

    private void ApplyZebra(FileManagerControl manager)
    {
        // AlternationCount 2 gives alternating row colours, and 0 turns them off.
        foreach (var panel in new[] { manager.LeftPanel, manager.RightPanel })
            panel.FilesList.AlternationCount = _settings.FileManagerZebra ? 2 : 0;
    }

    /// <summary>Переносит открытый файловый менеджер между вкладкой и окном по FileManagerMode.</summary>
    public void ApplyFileManagerModeSetting()
    {
        // A manager that is open in the old mode is closed and reopened in the new one. If none is
        // open, nothing is opened.
        if (_settings.FileManagerMode == "window" && _tabManager is not null)
        {
            CloseFileManagerTab();
            OpenFileManager();
        }
        else if (_settings.FileManagerMode != "window" && _fileManagerWindow is not null)
        {
            _fileManagerWindow.Close();
            // The field is cleared here as well, because OpenFileManager reads it straight
            // afterwards and may hit it before the Closed handler runs.
            _fileManagerWindow = null;
            OpenFileManager();
        }
    }

    /// <summary>Заголовок вкладки: текст и крестик закрытия.</summary>
    private static StackPanel BuildTabHeader(string title, Action onClose)
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        // Tab headers keep the system look, so their text keeps the system colour too.
        header.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center, Foreground = SystemColors.ControlTextBrush });
        var close = new Button
        {
            Content = "✕",
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(6, 0, 0, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = "Закрыть",
        };
        // The tab is not removed here. The caller's onClose decides what closing means.
        close.Click += (_, _) => onClose();
        header.Children.Add(close);
        return header;
    }
}
