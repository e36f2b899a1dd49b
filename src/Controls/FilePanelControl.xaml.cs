using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TermitMc.Core;
using TermitMc.Core.Models;
using TermitMc.Core.Ssh;
using TermitMc.Core.Storage;

namespace TermitMc.Controls;

/// <summary>Панель двухпанельного файлменеджера (Far-подобная).</summary>
public partial class FilePanelControl : UserControl
{
    private List<EntryVm> _entries = new();
    private string _sortKey = "Name";
    private bool _sortAsc = true;
    private static readonly string DragFormat = "TermitMc-FileManager-Entries";
    private int _navSeq;   // отсекает устаревший асинх-листинг
    private int _focusSeq; // отсекает устаревший деферред-фокус

    // Имя папки/файла на которое курсор должен встать после следующей навигации
    // (для кнопки «вверх» фокус остаётся на той папке, из которой вышли).
    private string? _pendingHighlight;

    // Размер папок считается отдельным фоновым проходом и кладётся в кэш.
    // Путь включает сессию источника: локальные и SFTP-путь «/» у разных
    // серверов — разные каталоги.
    private static readonly ConcurrentDictionary<string, long> DirSizeCache = new();
    /// <summary>
    /// Remote keys are prefixed with user and host, for example "root@srv:/var". Local keys are the
    /// bare path, so two servers never share an entry for "/".
    /// </summary>
    private static string CacheKey(IFileSource? src, string path) =>
        src is SessionFileSource s ? $"{s.Session.UserName}@{s.Session.Host}:{path}" : path;
    /// <summary>
    /// Bumped for each background pass; a running pass stops as soon as it sees a newer value.
    /// </summary>
    private int _sizeRecomputeSeq;

    public IFileSource? Source => SourceBox.SelectedItem as IFileSource;
    public event Action? PanelActivated;
    public event Action? SortChanged;
    private Point _dragStart;

    public FilePanelControl()
    {
        InitializeComponent();
        UpButton.Click += (_, _) => GoUpAsync();
        RefreshButton.Click += (_, _) => RefreshAsync();
        SourceBox.SelectionChanged += OnSourceChanged;
        SourceBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Tab) return;
            e.Handled = true;
            SourceBox.IsDropDownOpen = false;
            PanelActivated?.Invoke();
            FocusList();
        };

        PathBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Return) return;
            e.Handled = true;
            // While the dropdown is open, Return goes to the highlighted favourite. Otherwise the
            // typed text is used, which the open list would not replace.
            if (PathBox.IsDropDownOpen)
            {
                PathBox.IsDropDownOpen = false;// закрыть список НЕ меняя сам текст
                if (PathBox.SelectedItem is FavoritePath fav)
                {
                    _ = NavigateAsync(fav.Path);
                    return;
                }
            }
            _ = NavigateAsync(PathBox.Text);
        };
        PathBox.SelectionChanged += OnFavoritePicked;
        PathBox.DropDownOpened += OnFavoritesDropDownOpened;
        PathBox.DropDownClosed += OnFavoritesDropDownClosed;

        FilesList.PreviewMouseDoubleClick += OnListDoubleClick;
        FilesList.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnHeaderClick));
        FilesList.AllowDrop = true;
        FilesList.PreviewMouseMove += OnDragMouseMove;
        FilesList.DragOver += OnListDragOver;
        FilesList.Drop += OnListDrop;
        // Контекстное меню собирается кодом; Tag пункта — команда,
        // а цвет значка задаётся по ключу (см. MenuIcons.Glyph).
        FilesList.ContextMenu = BuildContextMenu();
        FilesList.ContextMenuOpening += OnContextMenuOpening;
        FilesList.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(FilesList);
        FilesList.PreviewMouseRightButtonDown += (_, _) => PanelActivated?.Invoke();
        UpdateSortHeaders();
    }

    /// <summary>Внешний файловый проводник сбросил файлы/папки на панель списка (файловый drop с ОС).</summary>
    public event Action<string[]>? ExternalFilesDropped;

    /// <summary>Сброс внутри файлменеджера: (перетаскиваемые записи, их панель-источник, перемещать ли).</summary>
    public event Action<List<EntryVm>, FilePanelControl, bool>? EntriesDropped;

    /// <summary>Команда контекстного меню: (тег команды, панель).</summary>
    public event Action<string, FilePanelControl>? MenuCommand;

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonDown(e);
        PanelActivated?.Invoke();
    }

    public void FocusListQuiet()
    {
        FilesList.Focus();
    }

    public bool IsListFocusWithin => FilesList.IsKeyboardFocusWithin;

    public ComboBox SourceSelector => SourceBox;

    /// <summary>Общее хранилище избранных папок (задаётся окном менеджера).</summary>
    public FavoritesStorage? Favorites { get; set; }

    /// <summary>
    /// Звёздочка (тогл «текущая папка — в избранном») и «+» справа от
    /// адресного поля — части его шаблона; находим их по имени, чтобы
    /// дотянуться из кода.
    /// </summary>
    private ToggleButton? FavStar
    {
        get
        {
            // The template part is cached after the first successful lookup. Until the template is
            // applied, null is returned and the lookup is tried again.
            if (_favStar is not null) return _favStar;
            var t = PathBox.Template;
            if (t?.FindName("FavStar", PathBox) is ToggleButton tb) _favStar = tb;
            return _favStar;
        }
    }
    private Button? FavAdd
    {
        get
        {
            if (_favAdd is not null) return _favAdd;
            var t = PathBox.Template;
            if (t?.FindName("FavAdd", PathBox) is Button b) _favAdd = b;
            return _favAdd;
        }
    }
    private ToggleButton? _favStar;
    private Button? _favAdd;

    /// <summary>Перечитать список избранного для текущего источника.</summary>
    public void RefreshFavorites()
    {
        var key = Source?.SourceKey;
        PathBox.ItemsSource = key is null || Favorites is null
            ? new List<FavoritePath>()
            : Favorites.ForSource(key);
        UpdateFavoriteStar();
    }

    /// <summary>Обновляет вид звёздочки рядом с адресом: залита — текущая папка (канонический путь) в избранном.</summary>
    private void UpdateFavoriteStar()
    {
        var star = FavStar;
        if (star is null) return;
        if (Favorites is null) { star.Visibility = Visibility.Collapsed; return; }
        star.Visibility = Visibility.Visible;
        bool on = IsCurrentFavorite();
        star.Tag = on ? "on" : null;
        star.ToolTip = on ? "Список избранных папок (текущая — в избранном)" : "Список избранных папок";
        if (FavAdd is { } add) add.Tag = on ? "on" : null;
    }

    /// <summary>Текущая папка (канонический путь) уже в избранном?</summary>
    public bool IsCurrentFavorite()
    {
        if (Favorites is not { } favs || Source?.SourceKey is not { } key) return false;
        var path = CanonicalPath;
        // An empty path is never treated as a favourite.
        return path.Length > 0 && favs.Contains(key, path);
    }

    /// <summary>Добавить текущую папку в избранное (через «+» или пункт меню).</summary>
    private void AddFavorite()
    {
        if (Favorites is not { } favs || Source?.SourceKey is not { } key) return;
        var path = CanonicalPath;
        if (path.Length == 0 || favs.Contains(key, path)) return;
        // Toggle is reached only after Contains is false, so here it always adds.
        favs.Toggle(key, path);
        // «+» доступен и при открытом списке, так что закрываем список сами.
        PathBox.IsDropDownOpen = false;
        RefreshFavorites();
        var name = LeafName(path);
        SetStatus($"«{name}» — в избранном.");
    }

    /// <summary>Убрать текущую папку из избранного (без открытия списка).</summary>
    private void RemoveFavorite()
    {
        if (Favorites is not { } favs || Source?.SourceKey is not { } key) return;
        var path = CanonicalPath;
        if (path.Length == 0) return;
        favs.Remove(key, path);
        RefreshFavorites();
        var name = LeafName(path);
        SetStatus($"«{name}» убрано из избранного.");
    }

    /// <summary>Клик по записи выпавшего списка — навигация в эту папку.</summary>
    private async void OnFavoritePicked(object? sender, SelectionChangedEventArgs e)
    {
        if (PathBox.SelectedItem is FavoritePath fav)
            await NavigateAsync(fav.Path);
    }

    /// <summary>Крестик «убрать из избранного» на записи выпавшего списка.</summary>
    private void OnFavoriteRemoveClick(object sender, MouseButtonEventArgs e)
    {
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject)?.DataContext is not FavoritePath fav) return;
        e.Handled = true;
        if (Favorites is not { } favs || Source?.SourceKey is not { } key) return;
        // Снимаем и возвращаем запись без обработчика выбора: крестик живёт
        // внутри выпавшего списка, и его нажатие может провоцировать выбор
        // записи — а выбранная запись навигирует.
        PathBox.SelectionChanged -= OnFavoritePicked;
        favs.Remove(key, fav.Path);
        RefreshFavorites();
        PathBox.SelectionChanged += OnFavoritePicked;
        SetStatus($"«{LeafName(fav.Path)}» убрано из избранного.");
    }

    private static T? FindAncestor<T>(DependencyObject? start) where T : DependencyObject
    {
        for (var d = start; d is not null; d = VisualTreeHelper.GetParent(d))
            if (d is T t) return t;
        return null;
    }

    // ── Кнопки ✕ на записях выпавшего списка ────────────────────────────────
    // Содержимое Popup — вне дерева панели, так что кнопки записей
    // находим сами: окно списка берём из шаблона комбобокса (ребёнок Popup),
    // кнопки внутри — обходом дерева записей.

    private void OnFavoritesDropDownOpened(object? sender, EventArgs e)
    {
        // Handlers from an earlier opening are removed first so a button never gets
        // OnFavoriteRemoveClick twice.
        DetachFavRemoveButtons();
        // Стадия загрузки точно успела — тогда подцепляем уже полный ItemsPanel.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (PathBox.IsDropDownOpen) AttachFavRemoveButtons();
        });
    }

    private void AttachFavRemoveButtons()
    {
        var host = (PathBox.Template?.FindName("FavPopup", PathBox) as Popup)?.Child;
        if (host is null) return;
        foreach (var b in FindDescendants<Button>(host))
        {
            if (b.Name == nameof(FavAdd))
                b.PreviewMouseLeftButtonDown += (_, _) => AddFavorite();
            else
            {
                b.PreviewMouseLeftButtonDown += OnFavoriteRemoveClick;
                _favRemoveButtons.Add(b);
            }
        }
        // The retry runs only when no remove buttons were found. The "+" handler, however, is
        // added again on every attach, because it is not tracked in the list.
        if (_favRemoveButtons.Count > 0) return;
        // Записи ещё не сгенерированы — пробуем снова чуть позже.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (PathBox.IsDropDownOpen && _favRemoveButtons.Count == 0) AttachFavRemoveButtons();
        });
    }

    private void OnFavoritesDropDownClosed(object? sender, EventArgs e) =>
        DetachFavRemoveButtons();

    private void DetachFavRemoveButtons()
    {
        foreach (var b in _favRemoveButtons) b.PreviewMouseLeftButtonDown -= OnFavoriteRemoveClick;
        _favRemoveButtons.Clear();
    }

    private readonly List<Button> _favRemoveButtons = new();

    private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) yield return t;
            foreach (var d in FindDescendants<T>(child)) yield return d;
        }
    }

    /// <summary>Записать путь в поле без выбора в выпавшем списке.</summary>
    private void SetPathTextSilently(string path)
    {
        PathBox.SelectionChanged -= OnFavoritePicked;
        // No favourite stays picked, so picking the same one again navigates there too.
        PathBox.SelectedIndex = -1;
        PathBox.Text = path;
        PathBox.SelectionChanged += OnFavoritePicked;
    }

    /// <summary>Источник без перезагрузки листинга — стартовая настройка панели до показа окна.</summary>
    public void SetSourceSilently(IFileSource source)
    {
        SourceBox.SelectionChanged -= OnSourceChanged;
        SourceBox.SelectedItem = source;
        SourceBox.SelectionChanged += OnSourceChanged;
        RefreshFavorites();
    }

    /// <summary>Выбрать другой источник панели и перейти в указанный каталог (select-or-switch).</summary>
    public async Task SelectSourceAndNavigateAsync(IFileSource source, string path)
    {
        // The change handler is detached for the whole navigation so that setting the item does
        // not start a second navigation to InitialPath.
        SourceBox.SelectionChanged -= OnSourceChanged;
        SourceBox.SelectedItem = source;
        RefreshFavorites();
        await NavigateAsync(path);
        SourceBox.SelectionChanged += OnSourceChanged;
    }

    /// <summary>
    /// Единый набор источников панели (одинаковый порядок у обеих панелей):
    /// локальный ПК, SFTP-сеансы, переключатели шелл/sudo по серверам.
    /// </summary>
    public async Task SetOptionsAndNavigateAsync(
        IEnumerable<IFileSource> options,
        int preferredIndex, string path)
    {
        SourceBox.SelectionChanged -= OnSourceChanged;
        var list = options.ToList();
        SourceBox.ItemsSource = list;
        // An out-of-range preferred index falls back to the first source.
        SourceBox.SelectedIndex = preferredIndex >= 0 && preferredIndex < list.Count ? preferredIndex : 0;
        RefreshFavorites();
        await NavigateAsync(path);
        SourceBox.SelectionChanged += OnSourceChanged;
    }

    /// <summary>Выбрать источник по индексу (select-or-switch) и перейти в каталог.</summary>
    public async Task SelectSourceAtAsync(int index, string path)
    {
        SourceBox.SelectionChanged -= OnSourceChanged;
        SourceBox.SelectedIndex = index;
        RefreshFavorites();
        await NavigateAsync(path);
        SourceBox.SelectionChanged += OnSourceChanged;
    }

    /// <summary>Обновить список источников (локальный ПК, SFTP-сеансы), сохраняя выбор.</summary>
    public void SetOptions(IEnumerable<IFileSource> options)
    {
        SourceBox.SelectionChanged -= OnSourceChanged;
        // The selection is kept by matching Title; if nothing matches, the first source is picked,
        // or none when the list is empty.
        var currentKey = Source?.Title;
        var list = options.ToList();
        SourceBox.ItemsSource = list;
        SourceBox.SelectedItem = list.FirstOrDefault(o => o.Title == currentKey) ?? list.FirstOrDefault();
        SourceBox.SelectionChanged += OnSourceChanged;
        RefreshFavorites();
    }

    public string CurrentPath => PathBox.Text;

    /// <summary>Канонический путь текущей папки: у локальной — без хвостового разделителя (кроме корня тома), у SFTP — без хвостового «/».</summary>
    public string CanonicalPath
    {
        get
        {
            var path = PathBox.Text;
            // For SFTP "/srv/" gives "/srv" and an empty or all-slash text gives "/". Local paths
            // go through CanonicalizeLocal.
            return Source is { IsRemote: true }
                ? (path.TrimEnd('/').Length == 0 ? "/" : path.TrimEnd('/'))
                : CanonicalizeLocal(path);
        }
    }
    public EntryVm? CaretItem => FilesList.SelectedItem as EntryVm;
    private static bool IsUpEntry(EntryVm? entry) => entry?.Data.Name == "..";

    private string? ParentOf(string path)
    {
        if (Source is { IsRemote: true })
        {
            var trimmed = path.TrimEnd('/');
            // Null means the remote root has no parent, so no ".." entry is shown.
            if (trimmed.Length == 0) return null;
            var slash = trimmed.LastIndexOf('/');
            return slash > 0 ? trimmed[..slash] : "/";
        }
        var parent = Directory.GetParent(path)?.FullName;
        // Directory.GetParent("C:\x") gives "C:", which means the current folder on C:; the
        // separator is added back to get the drive root.
        return parent is { Length: 2 } p && p[1] == ':' ? p + Path.DirectorySeparatorChar : parent;
    }

    // Нормальный вид локального пути (без хвостового разделителя, кроме корня тома).
    private static string CanonicalizeLocal(string fullPath) =>
        fullPath.Length > 3 || !fullPath.EndsWith(Path.DirectorySeparatorChar)
            ? fullPath.TrimEnd(Path.DirectorySeparatorChar) : fullPath;

    /// <summary>Отмеченные пробелом записи.</summary>
    public List<EntryVm> MarkedItems => _entries.Where(e => e.Selected && !IsUpEntry(e)).ToList();

    /// <summary>
    /// Что должна обработать операция «с выделением» (F5/F6/F8, Ctrl+C,
    /// стрелочные переносы): отмеченное; иначе ЗАПИСЬ ПОД КАРЕТКОЙ — ровно как
    /// в Far (курсор = одиночное выделение, операцию можно начинать без
    /// зажатого Shift). ".." никогда не становится целью.
    /// </summary>
    public List<EntryVm> EffectiveSelection
    {
        get
        {
            var marked = MarkedItems;
            // Marked entries win. The caret is used only when nothing is marked and it is not
            // "..", so an empty list means there is nothing to operate on.
            return marked.Count > 0 || CaretItem is not EntryVm caret || IsUpEntry(caret)
                ? marked
                : [caret];
        }
    }

    /// <summary>
    /// Активная панель подсвечивается рамкой акцентного цвета (как в Far),
    /// цвета берутся по ключам темы.
    /// </summary>
    public void SetActiveVisual(bool active)
    {
        RootBorder.BorderBrush = active
            ? FindResource("Accent") as Brush
            : FindResource("BorderColor") as Brush;
        RootBorder.BorderThickness = new Thickness(active ? 2 : 1);
    }

    public async Task LoadInitialAsync(IFileSource source, string? startPath = null)
    {
        SetSourceSilently(source);
        await NavigateAsync(startPath ?? source.InitialPath);
    }

    public async Task NavigateAsync(string rawPath)
    {
        if (Source is not { } src) { SetStatus("Источник не выбран."); return; }
        // Each navigation takes a new sequence number; only the latest one may touch the list, the
        // path box or the status line, including on error.
        var seq = ++_navSeq;
        var path = NormalizeInput(rawPath);
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            var entries = await src.ListAsync(path);
            // A stale listing finishing after a newer navigation is dropped here; without this an
            // older, slower listing could overwrite the folder the user moved to.
            if (seq != _navSeq) return; // пользователь успел уйти в другую папку
            // The path is canonicalized only after a successful listing, so a bad path never ends
            // up in the path box. Locally "C:\Temp\" becomes "C:\Temp", while "C:\" keeps its
            // separator; remotely "/home/u/" becomes "/home/u" and "///" becomes "/".
            if (!src.IsRemote)
                path = CanonicalizeLocal(new DirectoryInfo(path).FullName);
            else
                path = path.TrimEnd('/') is { Length: 0 } ? "/" : path.TrimEnd('/');
            _entries = entries.Select(e => new EntryVm(e)).ToList();
            // Sorting runs before ".." is inserted, so ".." always stays at index 0 regardless of
            // the sort key.
            ApplySort();
            var parent = ParentOf(path);
            if (parent is not null)
                _entries.Insert(0, new EntryVm(new FileEntry("..", parent, true, 0, default, "")));
            // The path text is set with the selection handler detached; otherwise changing the
            // text could fire a favourite pick and start another navigation.
            SetPathTextSilently(path);
            RebindList();
            UpdateSortHeaders();
            // Cached folder sizes are applied before the status line is drawn, so totals already
            // include known sizes.
            ApplyCachedDirSizes();
            UpdateFavoriteStar();
            if (_entries.Count > 0)
            {
                var index = 0;
                if (_pendingHighlight is not null)
                {
                    // Remote names are compared case-sensitively and local ones
                    // case-insensitively, so on a server "Docs" and "docs" are different entries.
                    var cmp = src.IsRemote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                    var hi = _entries.FindIndex(e => string.Equals(e.Data.Name, _pendingHighlight, cmp));
                    if (hi >= 0) index = hi;
                }
                SelectAndFocus(index);
            }
            // The pending highlight is consumed by one navigation only, even when no entry matched
            // or the folder was empty.
            _pendingHighlight = null;
            UpdateStatusLine();
            KickSizeRecompute();
        }
        catch (Exception ex)
        {
            // An error from a superseded navigation is ignored, so it never replaces the status of
            // the current folder.
            if (seq == _navSeq) SetStatus($"Ошибка листинга: {ex.Message}");
        }
        finally
        {
            // The wait cursor is cleared on every path, including the stale-listing return and
            // errors.
            Mouse.OverrideCursor = null;
        }
    }

    public Task GoUpAsync()
    {
        var src = Source;
        var cur = CanonicalPath;
        string? parent;
        if (src is { IsRemote: true })
        {
            var slash = cur.LastIndexOf('/');
            // The path is canonical, so the only slash in "/a" is at index 0 and the parent
            // becomes "/". The root "/" also maps to "/".
            parent = slash <= 0 ? "/" : cur[..slash];
        }
        else
        {
            parent = Directory.GetParent(cur)?.FullName;
        }
        if (parent is null) return Task.CompletedTask;
        // The folder being left is highlighted after the move up.
        _pendingHighlight = LeafName(cur);
        return NavigateAsync(parent);
    }
    public Task RefreshAsync() => NavigateAsync(CurrentPath);

    /// <summary>
    /// Перечитать текущую папку, сохранив отметки (по именам) и положение курсора
    /// (по имени записи, иначе по прежнему индексу).
    /// </summary>
    public async Task RefreshKeepingStateAsync()
    {
        var cmp = Source?.IsRemote == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // Marks are restored by name, using the same case rule as the source, because the listing
        // creates new entry objects.
        var markedNames = new HashSet<string>(_entries.Where(e => e.Selected).Select(e => e.Data.Name),
            cmp == StringComparison.Ordinal ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        var caretName = CaretItem?.Data.Name;
        var caretIndex = FilesList.SelectedIndex;
        // Marks and caret are reapplied after NavigateAsync, which resets the caret to the
        // highlight or to the first entry.
        await NavigateAsync(CurrentPath);
        foreach (var e in _entries)
            if (markedNames.Contains(e.Data.Name)) e.Selected = true;
        var target = -1;
        if (caretName is not null)
            target = _entries.FindIndex(e => string.Equals(e.Data.Name, caretName, cmp));
        // If the caret's entry is gone, the caret stays at the old index, clamped to the new
        // length.
        if (target < 0 && caretIndex >= 0) target = Math.Min(caretIndex, _entries.Count - 1);
        if (target >= 0) SelectAndFocus(target);
        UpdateStatusLine();
    }

    private string NormalizeInput(string raw)
    {
        var p = raw.Trim().Trim('"');
        if (Source is { IsRemote: true })
        {
            // Путь SFTP может содержать '\' как часть имени — не нормализуем.
            return p;
        }
        return p;
    }

    private async void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Ignored before load and when the selection was cleared, for example when the source list
        // is replaced.
        if (!SourceBox.IsLoaded || Source is null) return;
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is IFileSource src)
        {
            RefreshFavorites();
            await NavigateAsync(src.InitialPath);
        }
    }

    private async void OnListDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (CaretItem is EntryVm item) await OpenEntryAsync(item);
    }

    public async Task OpenEntryAsync(EntryVm item)
    {
        if (item.IsDirectory)
        {
            // Going up through ".." also keeps the caret on the folder that was left.
            if (IsUpEntry(item)) _pendingHighlight = LeafName(CanonicalPath);
            await NavigateAsync(item.Data.FullPath);
            return;
        }
        if (DoubleClickOpensFile)
        {
            // Файл открывается той же командой, что и пункт меню «Открыть».
            MenuCommand?.Invoke("open", this);
            return;
        }
        SetStatus("Просмотр файлов пока в планах (F4).");
    }

    // Имя файловой записи по полному пути (обрезает хвостовой "/" удалённого пути).
    private string? LeafName(string path)
    {
        if (Source is { IsRemote: true })
        {
            var p = path.TrimEnd('/');
            var slash = p.LastIndexOf('/');
            // "/a/b/" gives "b"; the remote root gives null, so nothing gets highlighted.
            return slash < 0 ? p : p[(slash + 1)..] is { Length: > 0 } leaf ? leaf : null;
        }
        var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
        return name.Length > 0 ? name : null;
    }

    /// <summary>Переключить пометку под кареткой и сдвинуть её вниз (семантика Far: Insert/пробел).</summary>
    public void ToggleMarkAtCaret()
    {
        // ".." can never be marked.
        if (IsUpEntry(CaretItem)) return;
        if (CaretItem is not EntryVm item) return;
        item.Selected = !item.Selected;
        MoveCaret(1);
        UpdateStatusLine();
        QueueSizeForMarkedDirs();
    }

    /// <summary>Выделить/снять или инвертировать всё (кроме "..").</summary>
    public void SelectAllOrInvert(bool selectAll)
    {
        foreach (var e in _entries)
            if (!IsUpEntry(e)) e.Selected = selectAll || !e.Selected;
        UpdateStatusLine();
        QueueSizeForMarkedDirs();
    }

    /// <summary>Отметить записи, имя которых подходит под условие, остальные снять (кроме "..").</summary>
    public void SelectWhere(Func<string, bool> match)
    {
        foreach (var e in _entries)
            if (!IsUpEntry(e)) e.Selected = match(e.Data.Name);
        UpdateStatusLine();
        QueueSizeForMarkedDirs();
    }

    /// <summary>Снять все пометки с панели.</summary>
    public void ClearMarks()
    {
        foreach (var e in _entries) e.Selected = false;
        UpdateStatusLine();
    }

    private void SelectAndFocus(int index)
    {
        if (_entries.Count == 0) return;
        index = Math.Clamp(index, 0, _entries.Count - 1);
        // A new focus sequence cancels any deferred container focus still queued from an earlier
        // call.
        var seq = ++_focusSeq;
        FilesList.SelectedIndex = index;
        FilesList.ScrollIntoView(_entries[index]);
        FilesList.Focus(); // иначе панель теряет MoveFocus и F5-F10/Tab не работают
        // FocusOnSelection в нашем шаблоне слабый — доводим явным Focus на сгенерённый контейнер.
        ApplyContainerFocus(index, seq);
    }

    private void ApplyContainerFocus(int idx, int seq)
    {
        // A deferred focus from an older call must not steal focus after a newer selection.
        if (seq != _focusSeq) return; // пришедший позже навигации — не перезаписывает её фокус
        if (FilesList.ItemContainerGenerator.ContainerFromIndex(idx) is ListBoxItem c
            && !c.IsKeyboardFocused)
        {
            c.Focus();
            return;
        }
        // Контейнер может быть ещё не сгенерирован — повторяем чуть позже (если фокус уже перехвачен — выходим).
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (seq != _focusSeq) return;
            if (FilesList.ItemContainerGenerator.ContainerFromIndex(idx) is ListBoxItem d && !d.IsKeyboardFocused)
                d.Focus();
        });
    }

    /// <summary>Перевести фокус на список панели (перемещение с Tab, как в Far).</summary>
    public void FocusList()
    {
        // Bumping the sequence first cancels queued container focus even when the list has no
        // entries.
        _focusSeq++;
        if (FilesList.SelectedIndex < 0 && _entries.Count > 0)
            FilesList.SelectedIndex = 0;
        if (FilesList.SelectedIndex >= 0 && _entries.Count > 0)
            SelectAndFocus(FilesList.SelectedIndex);
        else
            FilesList.Focus();
    }

    public void MoveCaret(int delta)
    {
        if (_entries.Count == 0) return;
        SelectAndFocus(FilesList.SelectedIndex + delta);
    }

    public void SetStatus(string message) => PanelStatus.Text = message;

    public void UpdateStatusLine()
    {
        int dirCount = 0, fileCount = 0;
        long totalBytes = 0;
        int selDirs = 0, selFiles = 0;
        long selBytes = 0;
        foreach (var e in _entries)
        {
            if (IsUpEntry(e)) continue;
            if (e.IsDirectory) dirCount++;
            else
            {
                fileCount++;
                totalBytes += e.Data.Size;
            }
            if (e.Selected)
            {
                if (!e.IsDirectory)
                {
                    selFiles++;
                    // Both files and folders add EffectiveSize, so the selected total can include
                    // computed folder sizes, while the left total counts files only.
                    selBytes += e.EffectiveSize;
                }
                else
                {
                    selDirs++;
                    selBytes += e.EffectiveSize;
                }
            }
        }
        var left = $"{dirCount} пап., {fileCount} файл., {EntryVm.FormatSize(totalBytes)}";
        if (selFiles == 0 && selDirs == 0)
        {
            PanelStatus.Text = left;
            return;
        }
        var sel = selFiles > 0 && selDirs > 0
            ? $"{selFiles} файл.+{selDirs} пап."
            : selDirs > 0 ? $"{selDirs} пап." : $"{selFiles} файл.";
        PanelStatus.Text = $"{left} · выделено: {sel}, {EntryVm.FormatSize(selBytes)}";
    }

    private void ApplySort()
    {
        // ".." stays on top whatever the sort: it is taken out and put back first.
        var up = _entries.FirstOrDefault(IsUpEntry);
        IEnumerable<EntryVm> q = _entries.Where(e => !IsUpEntry(e));

        // папки всегда сверху
        switch (_sortKey)
        {
            case "Size":
                q = _sortAsc
                    ? q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenBy(e => e.Data.Size)
                    : q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenByDescending(e => e.Data.Size);
                break;

            case "Modified":
                q = _sortAsc
                    ? q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenBy(e => e.Data.Modified)
                    : q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenByDescending(e => e.Data.Modified);
                break;

            case "Attributes":
                q = _sortAsc
                    ? q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenBy(e => e.Attributes, StringComparer.OrdinalIgnoreCase)
                    : q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenByDescending(e => e.Attributes, StringComparer.OrdinalIgnoreCase);
                break;

            default:
                q = _sortAsc
                    ? q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenBy(e => e.Data.Name, StringComparer.OrdinalIgnoreCase)
                    : q.OrderBy(e => e.IsDirectory ? -1 : 1).ThenByDescending(e => e.Data.Name, StringComparer.OrdinalIgnoreCase);
                break;
        }

        _entries = q.ToList();
        if (up is not null) _entries.Insert(0, up);
    }

    private static readonly Dictionary<string, string> HeaderTitles = new()
    {
        ["Name"] = "Имя", ["Size"] = "Размер", ["Modified"] = "Изменён", ["Attributes"] = "Атрибуты"
    };

    // Снимок сортировки панели для сохранения в настройках (ключ/направление по умолчанию — имя ↑).
    public (string Key, bool Ascending) GetSort() => (_sortKey, _sortAsc);
    public void SetSort(string key, bool ascending)
    {
        // An unknown saved key falls back to sorting by name.
        _sortKey = HeaderTitles.ContainsKey(key) ? key : "Name";
        _sortAsc = ascending;
        ApplySort();
        RebindList();
        UpdateSortHeaders();
    }

    private void UpdateSortHeaders()
    {
        if (FilesList.View is not GridView gv) return;
        foreach (var hv in HeaderTitles)
        {
            var title = hv.Key == _sortKey ? $"{hv.Value}{(_sortAsc ? " ▲" : " ▼")}" : hv.Value;
            foreach (var col in gv.Columns)
                if (col.Header is string s && s.TrimEnd('▲', '▼', ' ') == hv.Value)
                    col.Header = title;
        }
    }

    private void OnHeaderClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader { Column: { Header: string h } }) return;
        // голый заголовок без стрелки сравниваем со значениями словаря
        var bare = h.TrimEnd('▲', '▼', ' ');
        var key = HeaderTitles.FirstOrDefault(kv => kv.Value == bare).Key;
        if (key is null) return;
        // Clicking the current column flips direction; a new column always starts ascending.
        if (_sortKey == key) _sortAsc = !_sortAsc;
        else { _sortKey = key; _sortAsc = true; }
        ApplySort();
        RebindList();
        UpdateSortHeaders();
        UpdateStatusLine();
        SortChanged?.Invoke();
    }

    // Двойной щелчок по файлу открывает его (иначе — только подсказка в строке статуса).
    public bool DoubleClickOpensFile { get; set; }

    // Режим подсчёта размера папок ("off" — выключен, "selected" — считать фоном).
    public string DirSizesMode { get; set; } = "off";

    public static bool TryGetCachedDirSize(IFileSource src, string path, out long size) =>
        DirSizeCache.TryGetValue(CacheKey(src, path), out size);

    /// <summary>
    /// Сбросить кэш размеров после операции над каталогом: сам каталог и все его потомки,
    /// плюс все предки по пути — их размер меняется вместе с этим.
    /// </summary>
    public static void InvalidateDirSizeCache(IFileSource? src, string dirPath)
    {
        // Removes the folder itself and every cached key below it. Both separators are checked
        // because local keys use "\" and remote keys use "/".
        var cur = CacheKey(src, dirPath);
        DirSizeCache.TryRemove(cur, out _);
        foreach (var k in DirSizeCache.Keys)
            if (k.StartsWith(cur + "/", StringComparison.Ordinal) || k.StartsWith(cur + "\\", StringComparison.Ordinal))
                DirSizeCache.TryRemove(k, out _);
        // Then it walks up to the root, dropping each ancestor, because their totals include this
        // folder. Remotely "/a/b" drops "/a" and then "/".
        var p = dirPath;
        for (;;)
        {
            string? pp;
            if (src is { IsRemote: true })
            {
                var trimmed = p.TrimEnd('/');
                var slash = trimmed.LastIndexOf('/');
                pp = slash < 0 ? null : slash == 0 ? "/" : trimmed[..slash];
            }
            else
            {
                // GetParent can throw on a malformed local path; that simply ends the walk upward.
                try { pp = Directory.GetParent(p)?.FullName; }
                catch { pp = null; }
            }
            if (pp is null) break;
            DirSizeCache.TryRemove(CacheKey(src, pp), out _);
            p = pp;
        }
    }

    /// <summary>Зеркалит закэшированные размеры папок на свежезагруженные записи панели (без пересчёта).</summary>
    public void ApplyCachedDirSizes()
    {
        var src = Source;
        foreach (var e in _entries)
        {
            if (!e.IsDirectory || IsUpEntry(e)) continue;
            if (DirSizeCache.TryGetValue(CacheKey(src, e.Data.FullPath), out var sz))
                e.SetDirectorySize(sz);
        }
    }

    /// <summary>Фоновый проход подсчёта размера папок по текущему режиму.</summary>
    public void KickSizeRecompute()
    {
        if (!string.Equals(DirSizesMode, "selected", StringComparison.Ordinal)) return;
        var src = Source;
        // Только папки, размер которых ещё не известен ни записи, ни кэшу.
        var jobs = _entries.Where(e => e.IsDirectory && !IsUpEntry(e) && !e.HasDirectorySize
                                       && !DirSizeCache.ContainsKey(CacheKey(src, e.Data.FullPath)))
            .Select(e => e.Data.FullPath).ToList();
        if (jobs.Count == 0) return;
        var seq = ++_sizeRecomputeSeq;
        _ = Task.Run(async () =>
        {
            foreach (var path in jobs)
            {
                // A newer pass has started, so the rest of this job list is abandoned.
                if (_sizeRecomputeSeq != seq) break; // начался новый проход — этот больше не нужен
                var size = await ComputeDirSizeAsync(src, path);
                // A null size, meaning it could not be counted, is skipped and never cached.
                if (_sizeRecomputeSeq != seq || size is null) continue; // панель ушла в другую папку — результат не нужен
                // The size is cached before the UI check, so a result is kept for later use even
                // if the panel has moved on.
                DirSizeCache[CacheKey(src, path)] = size.Value;
                await Dispatcher.InvokeAsync(() =>
                {
                    if (_sizeRecomputeSeq != seq) return; // подсчёт уже перезапущен — значение осталось в кэше
                    // Entries are matched by full path, because _entries may have been rebuilt
                    // since the job list was taken.
                    if (_entries.FirstOrDefault(x => x.IsDirectory && x.Data.FullPath == path) is { } en)
                    {
                        en.SetDirectorySize(size.Value);
                        UpdateStatusLine();
                    }
                });
            }
        });
    }

    /// <summary>Отмеченные папки в режиме «selected» досчитать фоном (сначала из кэша).</summary>
    private void QueueSizeForMarkedDirs()
    {
        if (DirSizesMode != "selected") return;
        var marked = _entries.Where(e => e.Selected && e.IsDirectory && !IsUpEntry(e)).ToList();
        if (marked.Count == 0) return;
        var src = Source;
        var pending = new List<EntryVm>();
        foreach (var e in marked)
        {
            if (e.HasDirectorySize || e.IsComputingSize) continue;
            if (DirSizeCache.TryGetValue(CacheKey(src, e.Data.FullPath), out var cached))
                e.SetDirectorySize(cached);
            else
            {
                e.BeginComputingSize();
                pending.Add(e);
            }
        }
        // These jobs are tied to the navigation sequence rather than the recompute sequence, so
        // marking does not cancel a background pass and the reverse also holds.
        if (pending.Count > 0) RunSizeJobs(pending, src, _navSeq);
    }

    private void RunSizeJobs(List<EntryVm> targets, IFileSource? src, int seq)
    {
        var keyed = targets.Select(e => (Entry: e, Key: CacheKey(src, e.Data.FullPath))).ToList();
        _ = Task.Run(async () =>
        {
            foreach (var (entry, key) in keyed)
            {
                // Skips entries that already got a size, for example from a background pass, while
                // this job was waiting.
                if (!entry.IsComputingSize && entry.HasDirectorySize) continue;
                long? size;
                try { size = await ComputeDirSizeAsync(src, entry.Data.FullPath); }
                catch { size = null; }
                if (size is not { } bytes)
                {
                    // A failed count leaves the folder unmarked, so a later pass sizes it again.
                    await Dispatcher.InvokeAsync(entry.EndComputingSize);
                    continue;
                }
                DirSizeCache[key] = bytes;
                await Dispatcher.InvokeAsync(() =>
                {
                    // The UI is updated only if the panel is still in the same folder; otherwise
                    // the entry object belongs to a discarded listing.
                    if (seq != _navSeq) return; // панель ушла в другую папку — значение осталось в кэше
                    entry.SetDirectorySize(bytes);
                    UpdateStatusLine();
                });
            }
        });
    }

    // Подсчёт размера одной папки: удалённой — на сервере, локальной — обходом дерева, через общий затвор.
    private static async Task<long?> ComputeDirSizeAsync(IFileSource? src, string path)
    {
        // Every size computation, background or one-off, goes through this single-slot gate, so at
        // most one deep tree walk runs at a time.
        await DirSizeGate.WaitAsync();
        try
        {
            if (src is SessionFileSource s)
                return await s.Session.GetRemoteDirSizeAsync(path);
            // The local walk runs on a worker thread so that, when called from the UI thread, it
            // does not block the UI while holding the gate.
            return await Task.Run(() => DirSizeLocal(path));
        }
        finally
        {
            DirSizeGate.Release();
        }
    }

    /// <summary>
    /// Размер ОДНОЙ папки, который нужен немедленно: из кэша либо подсчётом
    /// через общий <see cref="DirSizeGate"/>, чтобы не конкурировать с фоновым проходом.
    /// </summary>
    public static async Task<long?> GetDirSizeCachedAsync(IFileSource? src, string path, bool force = false)
    {
        var key = CacheKey(src, path);
        if (!force && DirSizeCache.TryGetValue(key, out var cached)) return cached;
        var size = await ComputeDirSizeAsync(src, path);
        // A key can be empty only for a local empty path; such a result is returned but not
        // cached.
        if (size is not null && !string.IsNullOrEmpty(key))
            DirSizeCache[key] = size.Value;
        return size;
    }
    // Одно глубокое чтение зараз: параллельные обходы дерева мешают друг другу,
    // поэтому затвор общий для фонового подсчёта и разовых запросов.
    private static readonly SemaphoreSlim DirSizeGate = new(1, 1);

    /// <summary>
    /// This is an iterative walk with an explicit stack, so deep trees cannot overflow the call
    /// stack. Unreadable files or folders are skipped, so the total can be lower than the real
    /// size.
    /// </summary>
    private static long DirSizeLocal(string root)
    {
        long total = 0;
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            try
            {
                foreach (var f in Directory.EnumerateFiles(d)) { try { total += new FileInfo(f).Length; } catch { } }
                foreach (var sub in Directory.EnumerateDirectories(d)) stack.Push(sub);
            }
            catch { }
        }
        return total;
    }

    private void OnDragMouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _entries.Count == 0) return;
        var pos = e.GetPosition(FilesList);
        // A drag starts only once the pointer moves beyond the system threshold from the press
        // point recorded on mouse down.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var data = GetDataAtPosition(pos);
        if (data is null || IsUpEntry(data)) return;

        // Far: перетаскиваем выделенные записи; если клик не по выделенной — только её.
        var marked = MarkedItems;
        // Marked entries are dragged only when the pressed entry is one of them; otherwise only
        // the pressed entry is dragged.
        var picked = marked.Count > 0 && marked.Contains(data) ? marked : new List<EntryVm> { data };
        var dataObject = new DataObject(DragFormat, new DragPayload(this, picked));
        // Файлы с локального диска получают CF_HDROP — их можно сбрасывать в любую программу Windows.
        var localPaths = picked.Where(i => !IsUpEntry(i) && i.Data.FullPath.Length >= 2 && i.Data.FullPath[1] == ':')
                               .Select(i => i.Data.FullPath).ToList();
        if (localPaths.Count > 0)
        {
            var drop = new System.Collections.Specialized.StringCollection();
            foreach (var p in localPaths) drop.Add(p);
            dataObject.SetFileDropList(drop);
        }
        DragDrop.DoDragDrop(FilesList, dataObject, DragDropEffects.Move | DragDropEffects.Copy);
    }

    // Данные перетаскивания: панель-источник и перетаскиваемые записи.
    private sealed record DragPayload(FilePanelControl From, List<EntryVm> Items);

    private EntryVm? GetDataAtPosition(Point pos)
    {
        var element = FilesList.InputHitTest(pos) as DependencyObject;
        while (element is not null && element is not ListViewItem)
            element = VisualTreeHelper.GetParent(element);
        return (element as ListViewItem)?.Content as EntryVm;
    }

    private void OnListDragOver(object sender, DragEventArgs e)
    {
        // Копирование по умолчанию, Ctrl или Shift → перемещение.
        if (e.Data.GetDataPresent(DragFormat)
            && e.Data.GetData(DragFormat) is DragPayload { From: var from }
            && from != this
            && (Source?.IsAvailable ?? false))
        {
            e.Effects = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0
                ? DragDropEffects.Move : DragDropEffects.Copy;
        }
        // Из внешнего файлового проводника - файлы/папки, которые можно скопировать в текущий источник панели.
        else if (e.Data.GetDataPresent(DataFormats.FileDrop) && (Source?.IsAvailable ?? false))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnListDrop(object sender, DragEventArgs e)
    {
        // Internal payloads are checked first. A drag from this panel falls through to the
        // file-drop branch, which its local paths can satisfy.
        if (e.Data.GetData(DragFormat) is DragPayload { From: var from, Items: var items } && from != this)
        {
            // Effects here still holds all the source allows; the keys decide, as in OnListDragOver.
            EntriesDropped?.Invoke(items, from,
                (e.KeyStates & (DragDropKeyStates.ControlKey | DragDropKeyStates.ShiftKey)) != 0);
            return;
        }
        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths
            && paths.Length > 0)
        {
            ExternalFilesDropped?.Invoke(paths);
        }
    }

    /// <summary>Контекстное меню списка файлов; Tag пункта — внутренняя команда (open/rename/...).</summary>
    private ContextMenu BuildContextMenu()
    {
        var menu = new ContextMenu();
        void Item(string cmd, string header, string? gesture = null, string? glyph = null, string? color = null, Action? onClick = null)
        {
            var mi = new MenuItem { Header = header, InputGestureText = gesture, Tag = cmd,
                Icon = glyph == null ? null : MenuIcons.Glyph(glyph, color) };
            mi.Click += (_, _) => { if (onClick != null) onClick(); else MenuCommand?.Invoke(cmd, this); };
            menu.Items.Add(mi);
            // The colour key is stored per command so icons can be recoloured when the menu opens
            // after a theme change.
            if (color != null) _menuGlyphKeys[cmd] = color; // ключ цвета — для перекраски значка при смене темы
        }
        void Sep() => menu.Items.Add(new Separator());
        Item("open", "Открыть",          glyph: "\uE8A7",      color: "info");
        Item("rename", "Переименовать",  "F2", "\uE8AC",  "rose");
        Item("view", "Просмотр",          "F3", "\uE890",    "info");
        Item("edit", "Правка",            "F4", "\uE70F",    "rose");
        Sep();
        Item("copy", "Копировать в другую панель",  "F5", "\uE8C8",   "success");
        Item("move", "Переместить в другую панель", "F6", "\uE897",   "warning");
        Item("paste", "Вставить",                    "Ctrl+V", "\uE77F", "warning");
        Sep();
        Item("copyclip", "Копировать в буфер обмена", "Ctrl+C", "\uE8C8", "success");
        Sep();
        Item("selectall", "Выделить всё", "Ctrl+A", "\uE81E", "info");
        Item("selectmask", "Выделить по маске…", "+",    "\uE710", "violet");
        Item("selectinvert", "Инвертировать",     "*",    "\uE73E", "info");
        Sep();
        Item("mkdir", "Создать папку",   "F7", "\uE8B7", "teal");
        Item("delete", "Удалить",         "F8", "\uE74D", "danger");
        Sep();
        Item("props", "Свойства",        "F11", "\uE713",   "violet");
        Item("refresh", "Обновить",      "Ctrl+R", "\uE72C", "info");
        Sep();
        Item("favorite", "Добавить в избранное", glyph: "\uE734", color: "warning",
            onClick: () => { if (IsCurrentFavorite()) RemoveFavorite(); else AddFavorite(); });
        Item("openintterm", "Открыть каталог в терминале", glyph: "\uE756", color: "teal");
        return menu;
    }

    /// <summary>Можно ли сейчас вставить (доступность пункта «Вставить»).</summary>
    public Func<bool>? CanPaste { get; set; }

    private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (FilesList.ContextMenu is not { } menu) return;
        // Значки перекрашиваем под текущую тему по сохранённым ключам цвета.
        foreach (var mi in menu.Items.OfType<MenuItem>())
        {
            if (mi.Tag is string cmd)
            {
                if (mi.Icon is TextBlock tb && _menuGlyphKeys.TryGetValue(cmd, out var ck))
                    MenuIcons.Recolor(tb, ck);
                // Динамический заголовок «Убрать/Добавить в избранное» по текущей папке.
                if (cmd == "favorite") mi.Header = IsCurrentFavorite() ? "Убрать из избранного" : "Добавить в избранное";
            }
            // Items without a string Tag, which are the separators, evaluate to disabled.
            mi.IsEnabled = mi.Tag is string c && c switch
            {
                "paste" => CanPaste?.Invoke() == true && Source?.IsAvailable == true,
                "props" or "open" or "view" or "edit" or "rename" => CaretItem is not null && !IsUpEntry(CaretItem),
                "copy" or "move" or "delete" or "copyclip" => Source?.IsAvailable == true && EffectiveSelection.Count > 0,
                "selectall" or "selectinvert" or "selectmask" => Source?.IsAvailable == true,
                "openintterm" => Source is { IsRemote: true, IsAvailable: true },
                "favorite" => Source is not null && Source.IsAvailable && CanonicalPath.Length > 0,
                _ => true,
            };
        }
    }

    /// <summary>Ключ цвета значка по команде пункта (для перекраски при смене темы).</summary>
    private readonly Dictionary<string, string> _menuGlyphKeys = new();

    private void RebindList()
    {
        // Reassigning the same list instance would not refresh, so the source is cleared first.
        FilesList.ItemsSource = null;
        FilesList.ItemsSource = _entries;
    }

    /// <summary>Очистить панель, если её источник — закрытая SSH-сессия.</summary>
    public void NoteSessionGone(SshTerminalSession session)
    {
        // Only a panel showing this exact session is cleared; the selected source itself stays in
        // place.
        if (Source is not SessionFileSource { } src || src.Session != session) return;
        _entries.Clear();
        RebindList();
        UpdateSortHeaders();
        SetStatus("Соединение закрыто.");
    }
}
