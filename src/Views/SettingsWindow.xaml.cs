/*
 * Builds and runs the settings dialog for one AppSettings object. The constructor fills the
 * encoding, theme and font lists, then Load copies each setting into its control; OnSaveClick
 * reads the controls back into the same object, clamping numbers through ParseInt. Saving can also
 * move the storage files to another folder, and it applies theme and window changes through the
 * owning MainWindow. Export and import write or read a JSON file of profiles, snippets and
 * settings, and import merges items by id into the owner window's stores, or into fresh storage
 * objects when there is no such owner. The selected tab and each tab's scroll offset live in
 * static fields, so they carry over to the next window opened in the same process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TermitMc.Core.Models;
using TermitMc.Core.Security;
using TermitMc.Core.Storage;

namespace TermitMc.Views;

public partial class SettingsWindow : Window
{
    /// <summary>Вертикальные смещения прокрутки по индексу вкладки (сохраняются при переключении).</summary>
    private static readonly Dictionary<int, double> _lastScrollOffsets = new();

    /// <summary>Варианты кодировки терминала: подпись → имя кодировки .NET.</summary>
    private static readonly (string Label, string Name)[] Encodings =
    {
        ("Юникод (UTF-8)", "utf-8"),
        ("Windows-1251 — кириллица", "windows-1251"),
        ("KOI8-R — кириллица (Unix)", "koi8-r"),
        ("KOI8-U — украинская кириллица", "koi8-u"),
        ("CP866 — кириллица DOS", "ibm866"),
        ("ISO-8859-5 — кириллица", "iso-8859-5"),
        ("Windows-1250 — центр. Европа", "windows-1250"),
        ("ISO-8859-2 — центр. Европа", "iso-8859-2"),
        ("Windows-1252 — западная Европа", "windows-1252"),
        ("ISO-8859-15 — западная Европа (€)", "iso-8859-15"),
        ("Windows-1253 / ISO-8859-7 — греческая", "windows-1253"),
        ("Windows-1254 — турецкая", "windows-1254"),
        ("Windows-1255 — иврит", "windows-1255"),
        ("Windows-1256 — арабская", "windows-1256"),
        ("Windows-1257 — балтийская", "windows-1257"),
        ("Windows-1258 — вьетнамская", "windows-1258"),
        ("Windows-874 — тайская", "windows-874"),
        ("Shift-JIS — японская", "shift-jis"),
        ("EUC-JP — японская", "euc-jp"),
        ("GB2312/GBK — китайская упрощённая", "gb2312"),
        ("GB18030 — китайская упрощённая (расш.)", "gb18030"),
        ("Big5 — китайская традиционная", "big5"),
        ("EUC-KR/CP949 — корейская", "euc-kr"),
    };

    /// <summary>
    /// The settings object the window edits in place. Load only reads it, and only OnSaveClick and
    /// import write to it, so closing without either leaves it unchanged.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Static, so the tab last shown survives closing the window. SaveTabState writes it and the
    /// constructor reads it back.
    /// </summary>
    private static int _lastTabIndex;

    public SettingsWindow(AppSettings settings)
    {
        // Must run first, because every named control used below is created by it.
        InitializeComponent();
        _settings = settings;
        // Clamp keeps a stale stored index inside the tab list: a stored 7 with five tabs selects
        // index 4. This is set before the SelectionChanged handler is attached, so the initial
        // switch does not call SaveTabState.
        SettingsTabs.SelectedIndex = Math.Clamp(_lastTabIndex, 0,
            SettingsTabs.Items.Count - 1);
        // Only the tabs' own switch counts: the combo boxes' selection changes bubble up here too.
        SettingsTabs.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, SettingsTabs))
                SaveTabState();
        };
        // Only the tab shown at open gets its saved offset back, and this happens once the window
        // has loaded.
        Loaded += (_, _) =>
        {
            // Восстановить прокрутку при открытии
            if (_lastScrollOffsets.TryGetValue(SettingsTabs.SelectedIndex, out var offset))
            {
                var tab = SettingsTabs.SelectedItem as TabItem;
                // Only a tab whose content is directly a ScrollViewer can be scrolled here; any
                // other tab is skipped.
                if (tab?.Content is ScrollViewer sv)
                    sv.ScrollToVerticalOffset(offset);
            }
        };

        // Варианты выбора кодировки: метка (подпись → имя кодировки .NET).
        foreach (var (label, name) in Encodings)
            EncodingCombo.Items.Add(new ComboBoxItem { Content = label, Tag = name, Foreground = (Brush)FindResource("FgMain") });

        // Темы: сортируем по ТОНУ — светлые сверху, тёмные снизу (ThemeNames/ThemeKinds/ThemeTitles переплетены по индексу).
        var kindRank = new[] { "светлая", "средняя", "тёмная" };
        // Each index i pairs a name, a title and a kind from three parallel arrays. A kind missing
        // from kindRank gets rank -1 from Array.IndexOf and so sorts above the light themes.
        // Within one rank, labels follow current-culture order. The Tag holds the theme name that
        // Load and OnSaveClick match on.
        foreach (var t in Enumerable.Range(0, Core.Theming.ThemeManager.ThemeNames.Length)
            .Select(i => new
            {
                Name = Core.Theming.ThemeManager.ThemeNames[i],
                Label = Core.Theming.ThemeManager.ThemeTitles[i] + " — " + Core.Theming.ThemeManager.ThemeKinds[i],
                Rank = Array.IndexOf(kindRank, Core.Theming.ThemeManager.ThemeKinds[i]),
            })
            .OrderBy(t => t.Rank).ThenBy(t => t.Label, StringComparer.CurrentCulture))
            ThemeCombo.Items.Add(new ComboBoxItem { Content = t.Label, Tag = t.Name, Foreground = (Brush)FindResource("FgMain") });

        // This first item carries the terminal's default family as its Tag. Load falls back to
        // index 0, and saving with this item selected stores that default family name.
        FontCombo.Items.Add(new ComboBoxItem { Content = "(По умолчанию)", Tag = Controls.TerminalControl.DefaultFontFamily, Foreground = (Brush)FindResource("FgMain") });
        var monoFonts = new List<string>();
        foreach (var family in Fonts.SystemFontFamilies)
        {
            // Any exception while probing one font drops only that font, so the rest of the list
            // is still built.
            try
            {
                // Only the first typeface of each family is checked. A family with no glyph
                // typeface is skipped.
                var tf = family.GetTypefaces().FirstOrDefault();
                if (tf is null || !tf.TryGetGlyphTypeface(out var gtf)) continue;
                var cmap = gtf.CharacterToGlyphMap;
                // A font lacking either glyph cannot be measured and is skipped.
                if (!cmap.TryGetValue('i', out var gi) || !cmap.TryGetValue('m', out var gm)) continue;
                // A family counts as monospaced when 'i' and 'm' advance by the same width. For
                // example, 0.6 and 0.6 pass, while 0.3 and 0.8 fail.
                if (gtf.AdvanceWidths[gi] != gtf.AdvanceWidths[gm]) continue;

                string name = string.Empty;
                // The US English family name is preferred. Failing that, the first name in any
                // language is used, and a family with no usable name is left out.
                if (!family.FamilyNames.TryGetValue(System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), out name!))
                {
                    var names = family.FamilyNames.Values;
                    if (names is not null) name = names.FirstOrDefault() ?? string.Empty;
                }
                if (!string.IsNullOrEmpty(name)) monoFonts.Add(name);
            }
            catch { }
        }
        // Case-insensitive sort, so the families appear after the default entry in alphabetical
        // order, whatever their casing.
        monoFonts.Sort(StringComparer.CurrentCultureIgnoreCase);
        foreach (var f in monoFonts)
            FontCombo.Items.Add(new ComboBoxItem { Content = f, Tag = f, Foreground = (Brush)FindResource("FgMain") });

        // Runs last because it selects items by their Tag, so all three lists must already be
        // filled.
        Load(settings);
    }

    /// <summary>
    /// Приводит сохранённое значение кодировки к имени, понятному Encoding.GetEncoding().
    /// Исторические записи могли хранить числа кодовых страниц ("65001", "1251", "20866") —
    /// для них возвращаем каноническое имя.
    /// </summary>
    private static string NormalizeEncoding(string raw)
    {
        // Trims and lower-cases first, so " CP1251 " becomes "cp1251" and then "windows-1251", and
        // an empty value means UTF-8. Both "28597" and "iso-8859-7" map to windows-1253, the one
        // entry in Encodings labelled with both. A value with no case here passes through
        // lower-cased; if it matches no Tag, Load falls back to the first item.
        var value = raw.Trim().ToLowerInvariant();
        return value switch
        {
            "" or "utf8" or "65001" => "utf-8",
            "cp1251" or "1251" => "windows-1251",
            "koi8r" or "20866" => "koi8-r",
            "21866" => "koi8-u",
            "cp866" or "866" or "oem866" => "ibm866",
            "28595" => "iso-8859-5",
            "1250" or "cp1250" => "windows-1250",
            "28592" => "iso-8859-2",
            "1252" or "cp1252" or "latin1" => "windows-1252",
            "28605" => "iso-8859-15",
            "1253" => "windows-1253",
            "28597" or "iso-8859-7" => "windows-1253",
            "1254" => "windows-1254",
            "1255" => "windows-1255",
            "1256" => "windows-1256",
            "1257" => "windows-1257",
            "1258" => "windows-1258",
            "874" => "windows-874",
            "932" or "shift_jis" or "sjis" => "shift-jis",
            "51932" => "euc-jp",
            "936" or "gbk" => "gb2312",
            "54936" => "gb18030",
            "950" => "big5",
            "949" or "cp949" => "euc-kr",
            _ => value
        };
    }

    /// <summary>
    /// Copies each setting into its control. Out-of-range numbers are clamped, and an unknown
    /// string for a radio group or combo selects that group's default option, which OnSaveClick
    /// then writes back as the default value.
    /// </summary>
    private void Load(AppSettings s)
    {
        var font = s.TerminalFontFamily;
        // The default entry stays selected when the name is empty or no item's Tag matches it
        // ignoring case, for example a font no longer installed.
        FontCombo.SelectedIndex = 0; // По умолчанию
        if (!string.IsNullOrEmpty(font))
        {
            for (int i = 0; i < FontCombo.Items.Count; i++)
            {
                if (FontCombo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, font, StringComparison.OrdinalIgnoreCase))
                {
                    FontCombo.SelectedIndex = i;
                    break;
                }
            }
        }
        // The same 6 to 72 range that OnSaveClick applies, so a stored 100 shows as 72.
        FontSizeBox.Text = Math.Clamp(s.TerminalFontSize, 6, 72).ToString();
        ScrollbackBox.Text = s.ScrollbackLines.ToString();
        CopyOnSelectCheck.IsChecked = s.CopyOnSelect;
        switch (s.RightClickBehavior)
        {
            case "paste": RmbPasteRadio.IsChecked = true; break;
            case "smart": RmbSmartRadio.IsChecked = true; break;
            default: RmbMenuRadio.IsChecked = true; break;
        }
        switch (s.ClipboardScheme)
        {
            case "ctrl-alt": ClipCtrlAltRadio.IsChecked = true; break;
            case "alt-shift": ClipAltShiftRadio.IsChecked = true; break;
            case "ctrl": ClipCtrlRadio.IsChecked = true; break;
            default: ClipCtrlShiftRadio.IsChecked = true; break;
        }
        // Exactly one of these three radios ends up checked. Any scheme other than "alt" or "ctrl"
        // shows as none, and saving then stores "none".
        PanelKeyAltRadio.IsChecked = s.PanelHotkeyScheme == "alt";
        PanelKeyCtrlRadio.IsChecked = s.PanelHotkeyScheme == "ctrl";
        PanelKeyNoneRadio.IsChecked = s.PanelHotkeyScheme is not ("alt" or "ctrl");
        // Indices 0, 1 and 2 must keep the order block, bar, underline, which the switch in
        // OnSaveClick reverses.
        CursorCombo.SelectedIndex = s.CursorStyle switch { "bar" => 1, "underline" => 2, _ => 0 };
        CursorBlinkCheck.IsChecked = s.CursorBlink;
        // Contrast ratios run from 1 to 21, so the slider never receives a value outside that
        // span.
        ContrastSlider.Value = Math.Clamp(s.MinimumContrastRatio, 1, 21);
        WordSepBox.Text = s.WordSeparators;
        BellCombo.SelectedIndex = s.BellBehavior switch { "visual" => 1, "none" => 2, _ => 0 };
        SnippetLockCombo.SelectedIndex = s.SnippetLockBehavior switch { "hard" => 1, "none" => 2, _ => 0 };
        KeepAliveBox.Text = s.KeepAliveSeconds.ToString();
        AutoReconnectCheck.IsChecked = s.AutoReconnect;
        // At least 1, matching the lower bound ParseInt uses on save.
        ReconnectAttemptsBox.Text = Math.Max(1, s.AutoReconnectAttempts).ToString();
        // Normalized names are lower-case like every Tag in Encodings, so the match below can be
        // ordinal. With no match, index 0 (UTF-8) stays selected.
        var encoding = NormalizeEncoding(s.TerminalEncoding);
        EncodingCombo.SelectedIndex = 0;
        for (int i = 0; i < EncodingCombo.Items.Count; i++)
        {
            if (EncodingCombo.Items[i] is ComboBoxItem item && string.Equals(item.Tag as string, encoding, StringComparison.Ordinal))
            {
                EncodingCombo.SelectedIndex = i;
                break;
            }
        }
        AlgorithmsBox.Text = s.SshAlgorithms;
        RunAsRootCheck.IsChecked = s.RunAsRoot;
        FileTransferCheck.IsChecked = s.AllowFileTransfer;
        ZebraCheck.IsChecked = s.FileManagerZebra;
        DirSizesSelectedRadio.IsChecked = s.FileManagerDirSizesMode == "selected";
        DirSizesOffRadio.IsChecked = s.FileManagerDirSizesMode != "selected";
        DoubleClickOpenCheck.IsChecked = s.FileManagerDoubleClickOpen;
        FastRemoteOpsCheck.IsChecked = s.FileManagerFastRemoteOps;
        TarUploadCheck.IsChecked = s.FileManagerTarUpload;
        OpTimeCheck.IsChecked = s.ShowOperationTime;
        ClipboardExportCheck.IsChecked = s.AllowClipboardExport;
        ManagerTabRadio.IsChecked = s.FileManagerMode == "tab";
        ManagerWindowRadio.IsChecked = s.FileManagerMode != "tab";
        // Asking is shown whenever no folder is stored, even if AskSaveLocation is false, so the
        // fixed-folder option never appears with an empty path.
        AskSaveRadio.IsChecked = s.AskSaveLocation || string.IsNullOrWhiteSpace(s.DownloadDirectory);
        // IsChecked was just given a non-null bool, so .Value reads it directly. The fixed-folder
        // radio is always its opposite.
        FixedFolderRadio.IsChecked = !AskSaveRadio.IsChecked!.Value;
        DownloadDirBox.Text = s.DownloadDirectory;
        switch (s.FileHotkeyScheme)
        {
            case "alt": FileKeyAltRadio.IsChecked = true; break;
            case "ctrl": FileKeyCtrlRadio.IsChecked = true; break;
            default: FileKeyCtrlShiftRadio.IsChecked = true; break;
        }
        RememberGeometryCheck.IsChecked = s.RememberWindowGeometry;
        ShowClockCheck.IsChecked = s.ShowClock;
        AutoConnectCheck.IsChecked = s.AutoConnectLastProfile;
        TerminalFollowsThemeCheck.IsChecked = s.TerminalFollowsTheme;
        ColorfulActionsCheck.IsChecked = s.ColorfulActionsAlways;
        ShowButtonLabelsCheck.IsChecked = s.ShowButtonLabels;
        SortActiveFirstCheck.IsChecked = s.SortActiveFirst;
        UseAnimationsCheck.IsChecked = s.UseAnimations;
        StoreInAppFolderCheck.IsChecked = s.StoreSettingsInAppFolder;
        // Matching uses the normalized name. If no item's Tag equals it, ThemeCombo keeps no
        // selection, and OnSaveClick then leaves ThemeName as it is.
        var curTheme = Core.Theming.ThemeManager.Normalize(s.ThemeName);
        for (int i = 0; i < ThemeCombo.Items.Count; i++)
        {
            if (ThemeCombo.Items[i] is ComboBoxItem item && item.Tag is string tag && tag == curTheme) { ThemeCombo.SelectedIndex = i; break; }
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Covers every way of closing, including Save, import and the window's own close button.
        SaveTabState();
        base.OnClosing(e);
    }

    /// <summary>
    /// Stores the selected index and the current vertical offset of each tab whose content is a
    /// ScrollViewer, keyed by tab index. Entries for other tabs are left untouched.
    /// </summary>
    private void SaveTabState()
    {
        _lastTabIndex = SettingsTabs.SelectedIndex;
        for (int i = 0; i < SettingsTabs.Items.Count; i++)
        {
            if (SettingsTabs.Items[i] is TabItem tab)
            {
                if (tab.Content is ScrollViewer sv)
                    _lastScrollOffsets[i] = sv.VerticalOffset;
            }
        }
    }

    private void OnContrastChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The handler can fire while the XAML is still being built, before ContrastValue exists.
        // The shown value is rounded, so 4.6 displays as 5.
        if (ContrastValue != null)
            ContrastValue.Text = ((int)Math.Round(e.NewValue)).ToString();
    }

    /// <summary>Выбрать папку скачивания для файлов.</summary>
    private void OnBrowseClick(object sender, RoutedEventArgs e)
    {
        // The dialog starts in the typed folder only when that folder exists. Picking a folder
        // also switches to the fixed-folder option.
        var dialog = new OpenFolderDialog { Title = "Папка для скачанных файлов" };
        if (Directory.Exists(DownloadDirBox.Text)) dialog.InitialDirectory = DownloadDirBox.Text;
        if (dialog.ShowDialog(this) == true) { DownloadDirBox.Text = dialog.FolderName; FixedFolderRadio.IsChecked = true; }
    }

    /// <summary>
    /// Writes every control back into _settings. Numeric text goes through ParseInt, so invalid
    /// input keeps the old value, clamped to range. Setting DialogResult to true at the end closes
    /// the window.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var s = _settings;
        s.TerminalFontFamily = (FontCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? string.Empty;
        s.TerminalFontSize = ParseInt(FontSizeBox.Text, s.TerminalFontSize, 6, 72);
        s.ScrollbackLines = ParseInt(ScrollbackBox.Text, s.ScrollbackLines, 100, 1_000_000);
        s.CopyOnSelect = CopyOnSelectCheck.IsChecked == true;
        s.RightClickBehavior = RmbPasteRadio.IsChecked == true ? "paste" : RmbSmartRadio.IsChecked == true ? "smart" : "menu";
        s.ClipboardScheme = ClipCtrlAltRadio.IsChecked == true ? "ctrl-alt" : ClipAltShiftRadio.IsChecked == true ? "alt-shift" : ClipCtrlRadio.IsChecked == true ? "ctrl" : "ctrl-shift";
        s.PanelHotkeyScheme = PanelKeyAltRadio.IsChecked == true ? "alt" : PanelKeyCtrlRadio.IsChecked == true ? "ctrl" : "none";
        s.CursorStyle = CursorCombo.SelectedIndex switch { 1 => "bar", 2 => "underline", _ => "block" };
        s.CursorBlink = CursorBlinkCheck.IsChecked == true;
        // Stored as a whole number, matching what OnContrastChanged displays.
        s.MinimumContrastRatio = (int)Math.Round(ContrastSlider.Value);
        // An empty box restores the built-in separator set rather than storing no separators.
        s.WordSeparators = WordSepBox.Text.Length > 0 ? WordSepBox.Text : " ()[]{}'\",`";
        s.BellBehavior = BellCombo.SelectedIndex switch { 1 => "visual", 2 => "none", _ => "sound" };
        s.SnippetLockBehavior = SnippetLockCombo.SelectedIndex switch { 1 => "hard", 2 => "none", _ => "soft" };
        s.KeepAliveSeconds = ParseInt(KeepAliveBox.Text, s.KeepAliveSeconds, 0, 3600);
        s.AutoReconnect = AutoReconnectCheck.IsChecked == true;
        s.AutoReconnectAttempts = ParseInt(ReconnectAttemptsBox.Text, s.AutoReconnectAttempts, 1, 20);
        // With no selection, UTF-8 is stored.
        s.TerminalEncoding = (EncodingCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "utf-8";
        s.SshAlgorithms = AlgorithmsBox.Text.Trim();
        s.RunAsRoot = RunAsRootCheck.IsChecked == true;
        s.AllowFileTransfer = FileTransferCheck.IsChecked == true;
        s.FileManagerZebra = ZebraCheck.IsChecked == true;
        s.FileManagerDirSizesMode = DirSizesSelectedRadio.IsChecked == true ? "selected" : "off";
        s.FileManagerMode = ManagerTabRadio.IsChecked == true ? "tab" : "window";
        s.AskSaveLocation = AskSaveRadio.IsChecked == true;
        s.DownloadDirectory = DownloadDirBox.Text.Trim();
        s.FileHotkeyScheme = FileKeyAltRadio.IsChecked == true ? "alt" : FileKeyCtrlRadio.IsChecked == true ? "ctrl" : "ctrl-shift";
        s.FileManagerDoubleClickOpen = DoubleClickOpenCheck.IsChecked == true;
        s.FileManagerFastRemoteOps = FastRemoteOpsCheck.IsChecked == true;
        // Besides the settings object, these two process-wide static properties of
        // SshTerminalSession are updated at once, here and two lines below.
        Core.Ssh.SshTerminalSession.GlobalPreferShellOps = s.FileManagerFastRemoteOps;
        s.FileManagerTarUpload = TarUploadCheck.IsChecked == true;
        Core.Ssh.SshTerminalSession.PreferTarUpload = s.FileManagerTarUpload;
        s.ShowOperationTime = OpTimeCheck.IsChecked == true;
        s.AllowClipboardExport = ClipboardExportCheck.IsChecked == true;
        s.RememberWindowGeometry = RememberGeometryCheck.IsChecked == true;
        s.ShowClock = ShowClockCheck.IsChecked == true;
        s.AutoConnectLastProfile = AutoConnectCheck.IsChecked == true;
        s.TerminalFollowsTheme = TerminalFollowsThemeCheck.IsChecked == true;
        s.ColorfulActionsAlways = ColorfulActionsCheck.IsChecked == true;
        s.ShowButtonLabels = ShowButtonLabelsCheck.IsChecked == true;
        s.SortActiveFirst = SortActiveFirstCheck.IsChecked == true;
        s.UseAnimations = UseAnimationsCheck.IsChecked == true;

        // --- Перенос хранилища ---
        var newStore = StoreInAppFolderCheck.IsChecked == true;
        // Files move only when the checkbox changed. Without a MainWindow owner nothing is moved,
        // yet the new choice is still stored after this block.
        if (newStore != s.StoreSettingsInAppFolder)
        {
            // Переносим файлы в новую папку
            if (Owner is MainWindow mwStore)
            {
                var oldDir = StoragePathResolver.GetStorageDir(s.StoreSettingsInAppFolder);
                var newDir = StoragePathResolver.GetStorageDir(newStore);
                var toMove = new[] { "settings.json", "profiles.json", "snippets.json", "favorites.json" };
                // Only files that exist in the old folder are moved, so a missing snippets.json
                // does not count as a failure.
                var present = toMove.Where(f => File.Exists(Path.Combine(oldDir, f))).ToList();
                foreach (var f in present)
                    StoragePathResolver.MigrateFile(Path.Combine(oldDir, f), Path.Combine(newDir, f));

                // A file still present in the old folder counts as a failed move. Then the files
                // that did move go back and everything stays in the old folder, as the warning says.
                bool leftover = toMove.Any(f => File.Exists(Path.Combine(oldDir, f)));
                if (leftover)
                {
                    foreach (var f in present.Where(f => !File.Exists(Path.Combine(oldDir, f))))
                        StoragePathResolver.MigrateFile(Path.Combine(newDir, f), Path.Combine(oldDir, f));
                    ThemedMessageBox.Show(this, "Не удалось перенести файлы в новое место.\nНастройки хранятся в прежней папке.", "Перенос", ThemedIcon.Warning);
                    // Resetting newStore makes the assignment below keep the previous flag, so
                    // settings keep pointing at the old folder.
                    newStore = s.StoreSettingsInAppFolder;
                }
                else
                    mwStore.RecreateStorages(newDir);
            }
        }
        s.StoreSettingsInAppFolder = newStore;
        // The theme is normalized and applied now. With no selection the stored theme is left
        // unchanged.
        if (ThemeCombo.SelectedItem is ComboBoxItem themeItem && themeItem.Tag is string themeTag)
        {
            s.ThemeName = Core.Theming.ThemeManager.Normalize(themeTag);
            Core.Theming.ThemeManager.Apply(s.ThemeName); // Сразу применяем
        }
        // Applied whether or not the option changed.
        Core.Theming.ColorfulActions.Apply(s.ColorfulActionsAlways);

        // Apply new settings immediately
        if (Owner is MainWindow mw)
        {
            // The owner redraws its zebra rows, profile order and file manager mode from the
            // values just written.
            mw.ApplyZebraSetting();
            mw.ApplyProfileSortingSetting();
            mw.ApplyFileManagerModeSetting();
        }
        DialogResult = true;
    }

    /// <summary>
    /// A number is clamped and anything unparsable falls back to the clamped old value. With min 6
    /// and max 72, "100" gives 72, and "abc" with fallback 14 gives 14.
    /// </summary>
    private static int ParseInt(string text, int fallback, int min, int max)
        => int.TryParse(text.Trim(), out var value) ? Math.Clamp(value, min, max) : Math.Clamp(fallback, min, max);

    // -------- Экспорт / Импорт --------

    private void OnExportClick(object sender, RoutedEventArgs e) => RunExport(ExportScope.All);

    /// <summary>
    /// A password dialog supplies the method and the scope, and that scope replaces the argument. A
    /// file dialog follows, and cancelling either one ends the export with nothing written.
    /// </summary>
    private void RunExport(ExportScope scope)
    {
        var pwdDlg = new ExportPasswordDialog { Owner = this };
        if (pwdDlg.ShowDialog() != true) return;
        var method = pwdDlg.SelectedMethod;
        scope = pwdDlg.SelectedScope;

        var dialog = new SaveFileDialog
        {
            Title = scope switch
            {
                ExportScope.ProfilesOnly => "Экспорт профилей",
                ExportScope.SettingsOnly => "Экспорт настроек",
                _ => "Экспорт настроек и профилей"
            },
            Filter = "TermitMc (*.tmcfg)|*.tmcfg|Все файлы (*.*)|*.*",
            DefaultExt = ".tmcfg",
            FileName = "termitmc_backup.tmcfg",
        };
        if (dialog.ShowDialog(this) != true) return;

        var protector = new DpapiPasswordProtector();
        // Profiles come from the owner's storage when there is one, otherwise from a new
        // ProfileStorage using DPAPI.
        var storage = (Owner as MainWindow)?.ProfileStorage ?? new ProfileStorage(protector);
        var profiles = new List<SshProfile>();
        // PrepareForExport receives the chosen method, so passwords in the file follow that
        // method.
        if (scope is ExportScope.All or ExportScope.ProfilesOnly)
            profiles = ProfileTransfer.PrepareForExport(storage.Load(), method);

        // Сниппеты — только при полном экспорте.
        var snippets = new List<SshSnippet>();
        if (scope == ExportScope.All)
        {
            var mwExport = Owner as MainWindow;
            // A full export takes the owner's in-memory snippet list, or loads it from disk when
            // there is no owner.
            snippets = mwExport != null ? mwExport.Snippets : new SnippetStorage().Load();
        }

        try
        {
            // Settings is _settings as last saved or imported, not unsaved edits in the form. It
            // is null for a profiles-only export.
            var export = new ExportData
            {
                EncryptPasswordAlgorithm = method,
                Profiles = profiles,
                Snippets = snippets,
                Settings = scope == ExportScope.ProfilesOnly ? null : _settings
            };
            string json = JsonSerializer.Serialize(export, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            File.WriteAllText(dialog.FileName, json, System.Text.Encoding.UTF8);

            // The summary names only the parts the scope included.
            var parts = new List<string>();
            if (scope != ExportScope.SettingsOnly) parts.Add($"{profiles.Count} профилей");
            if (scope != ExportScope.ProfilesOnly) parts.Add($"{snippets.Count} сниппетов");
            if (scope != ExportScope.ProfilesOnly) parts.Add("настройки");

            // With settings only, no passwords were written, so the method is reported as not
            // needed.
            var methodStr = scope == ExportScope.SettingsOnly ? "не требуется" : method switch
            {
                PasswordEncryptionMethod.Aes => "AES",
                PasswordEncryptionMethod.Dpapi => "DPAPI",
                PasswordEncryptionMethod.Plain => "открытым текстом",
                _ => "без паролей"
            };

            ThemedMessageBox.Show(this,
                $"Экспортировано: {string.Join(", ", parts)}.\nПароли: {methodStr}.",
                "Готово", ThemedIcon.Success);
        }
        catch (Exception ex)
        {
            // Any failure while serializing or writing is shown here. Nothing in the application's
            // stores was changed by the export.
            ThemedMessageBox.Show(this, "Ошибка экспорта: " + ex.Message, "Экспорт", ThemedIcon.Error);
        }
    }

    /// <summary>
    /// Merges profiles, then snippets, then settings, saving each before moving on. An exception
    /// partway through leaves the earlier parts already saved.
    /// </summary>
    private void OnImportClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Импорт настроек и профилей",
            Filter = "TermitMc (*.tmcfg)|*.tmcfg|Все файлы (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var json = File.ReadAllText(dialog.FileName);
            // A file holding JSON null yields null and stops here. Malformed JSON throws and is
            // reported by the catch below.
            var data = JsonSerializer.Deserialize<ExportData>(json);
            if (data is null) { ThemedMessageBox.Show(this, "Файл пуст или повреждён.", "Импорт", ThemedIcon.Warning); return; }

            var protector = new DpapiPasswordProtector();
            var storage = (Owner as MainWindow)?.ProfileStorage ?? new ProfileStorage(protector);
            var existingProfiles = storage.Load();
            // The id set is taken before the loop, so two incoming profiles that share an id not
            // already stored are both appended.
            var existingIds = existingProfiles.Select(p => p.Id).ToHashSet();

            // The protector follows the algorithm recorded in the file. Any value not listed falls
            // back to plain text.
            var encryptionProtector = data.EncryptPasswordAlgorithm switch
            {
                PasswordEncryptionMethod.Aes => (IPasswordProtector)new AppAesProtector(),
                PasswordEncryptionMethod.Dpapi => new DpapiPasswordProtector(),
                PasswordEncryptionMethod.Plain => new PlainPasswordProtector(),
                _ => new PlainPasswordProtector()
            };

            foreach (var profile in data.Profiles ?? new List<SshProfile>())
            {
                // Each profile is decrypted with that protector before it is merged or added.
                ProfileTransfer.DecryptForImport(profile, encryptionProtector);
                // A profile with a known id is merged into the stored one; any other is appended.
                if (existingIds.Contains(profile.Id))
                    ProfileTransfer.MergeInto(existingProfiles.First(p => p.Id == profile.Id), profile);
                else
                    existingProfiles.Add(profile);
            }
            // All profile changes are saved in one write after the loop.
            storage.Save(existingProfiles);

            // Сниппеты: добавляем новые, по совпадению id — обновляем имя/команду/владельца.
            var mw = Owner as MainWindow;
            List<SshSnippet> mergedSnippets;
            SnippetStorage snipStorage;
            if (mw != null)
            {
                // The owner's live list is edited directly, then handed back through
                // ReplaceSnippets after saving.
                mergedSnippets = mw.Snippets;
                snipStorage = mw.SnippetStorage;
            }
            else
            {
                snipStorage = new SnippetStorage();
                mergedSnippets = snipStorage.Load();
            }
            var snipById = mergedSnippets.ToDictionary(s => s.Id);
            foreach (var incoming in data.Snippets ?? new List<SshSnippet>())
            {
                // On a matching id only name, command and owner change, and the snippet's other
                // fields keep their values. A new snippet is also added to snipById, so a later
                // one in the same file with its id updates it instead of adding a second copy.
                if (snipById.TryGetValue(incoming.Id, out var cur))
                {
                    cur.Name = incoming.Name;
                    cur.Command = incoming.Command;
                    cur.OwnerProfileId = incoming.OwnerProfileId;
                }
                else
                {
                    mergedSnippets.Add(incoming);
                    snipById[incoming.Id] = incoming;
                }
            }
            snipStorage.Save(mergedSnippets);
            if (mw != null)
                mw.ReplaceSnippets(mergedSnippets);

            if (data.Settings is not null)
            {
                // The file's settings overwrite _settings property by property. They reach disk
                // only when the owner is a MainWindow.
                CopySettings(data.Settings, _settings);
                // Persist right away: otherwise the "Настройки сохранены..." notice below lies,
                // especially when the import causes no other settings write (profiles only).
                if (Owner is MainWindow mwImport)
                    mwImport.SettingsStorage.Save(_settings);
            }

            var algo = data.EncryptPasswordAlgorithm.ToString();
            int profCount = data.Profiles?.Count ?? 0;
            int snipCount = data.Snippets?.Count ?? 0;
            var importedParts = new List<string>();
            // Counts are taken from the file, so they include profiles and snippets that updated
            // existing entries.
            if (profCount > 0) importedParts.Add($"{profCount} профилей");
            if (snipCount > 0) importedParts.Add($"{snipCount} сниппетов");
            if (data.Settings is not null) importedParts.Add("настройки");
            string msg = importedParts.Count > 0
                ? "Импортировано: " + string.Join(", ", importedParts) + $" (алгоритм: {algo})."
                : "Файл не содержит данных для импорта.";

            if (data.Settings is not null)
            {
                msg += "\nНастройки сохранены. Перезапустите приложение для полного эффекта.";
            }

            ThemedMessageBox.Show(this, msg, "Импорт", ThemedIcon.Success);

            // Closes with a false result, unlike the true that OnSaveClick sets, because any
            // settings were already persisted above.
            DialogResult = false;
            Close();
        }
        catch (Exception ex)
        {
            // Files saved before the error keep their changes.
            ThemedMessageBox.Show(this, "Ошибка импорта: " + ex.Message, "Импорт", ThemedIcon.Error);
        }
    }

    /// <summary>
    /// Copies each listed property from src to dst; any property not assigned here keeps dst's
    /// value. The copy includes the file manager sort columns and directions, which have no control
    /// in this window. StoreSettingsInAppFolder is copied as a flag only, and no files are moved.
    /// </summary>
    private static void CopySettings(AppSettings src, AppSettings dst)
    {
        dst.AllowFileTransfer = src.AllowFileTransfer;
        dst.AskSaveLocation = src.AskSaveLocation;
        dst.DownloadDirectory = src.DownloadDirectory;
        dst.TerminalFontFamily = src.TerminalFontFamily;
        dst.TerminalFontSize = src.TerminalFontSize;
        dst.ScrollbackLines = src.ScrollbackLines;
        dst.CopyOnSelect = src.CopyOnSelect;
        dst.RightClickBehavior = src.RightClickBehavior;
        dst.CursorStyle = src.CursorStyle;
        dst.CursorBlink = src.CursorBlink;
        dst.MinimumContrastRatio = src.MinimumContrastRatio;
        dst.WordSeparators = src.WordSeparators;
        dst.BellBehavior = src.BellBehavior;
        dst.SnippetLockBehavior = src.SnippetLockBehavior;
        dst.ClipboardScheme = src.ClipboardScheme;
        dst.FileHotkeyScheme = src.FileHotkeyScheme;
        dst.PanelHotkeyScheme = src.PanelHotkeyScheme;
        dst.FileManagerZebra = src.FileManagerZebra;
        dst.FileManagerMode = src.FileManagerMode;
        dst.FileManagerDirSizesMode = src.FileManagerDirSizesMode;
        dst.FileManagerDoubleClickOpen = src.FileManagerDoubleClickOpen;
        dst.FileManagerLeftSortColumn = src.FileManagerLeftSortColumn;
        dst.FileManagerLeftSortAscending = src.FileManagerLeftSortAscending;
        dst.FileManagerRightSortColumn = src.FileManagerRightSortColumn;
        dst.FileManagerRightSortAscending = src.FileManagerRightSortAscending;
        dst.FileManagerFastRemoteOps = src.FileManagerFastRemoteOps;
        dst.RunAsRoot = src.RunAsRoot;
        dst.FileManagerTarUpload = src.FileManagerTarUpload;
        dst.ShowOperationTime = src.ShowOperationTime;
        dst.AllowClipboardExport = src.AllowClipboardExport;
        dst.KeepAliveSeconds = src.KeepAliveSeconds;
        dst.AutoReconnect = src.AutoReconnect;
        dst.AutoReconnectAttempts = src.AutoReconnectAttempts;
        dst.TerminalEncoding = src.TerminalEncoding;
        dst.SshAlgorithms = src.SshAlgorithms;
        dst.ShowClock = src.ShowClock;
        dst.AutoConnectLastProfile = src.AutoConnectLastProfile;
        dst.ThemeName = src.ThemeName;
        dst.TerminalFollowsTheme = src.TerminalFollowsTheme;
        dst.ColorfulActionsAlways = src.ColorfulActionsAlways;
        dst.ShowButtonLabels = src.ShowButtonLabels;
        dst.SortActiveFirst = src.SortActiveFirst;
        dst.UseAnimations = src.UseAnimations;
        dst.StoreSettingsInAppFolder = src.StoreSettingsInAppFolder;
    }
}
