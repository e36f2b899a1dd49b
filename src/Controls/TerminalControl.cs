using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TermitMc.Core.Models;
using TermitMc.Core.Ssh;
using TermitMc.Core.Theming;

namespace TermitMc.Controls;

/// <summary>Пункт меню терминала (ПКМ): подпись, значок и действие.</summary>
public sealed record TerminalMenuItem(string Label, string Glyph, string Color, Action Run, bool Enabled = true);

/// <summary>
/// Терминал вкладки: xterm.js (страница Terminal/terminal.html) в WebView2. Вывод сессии идёт
/// в страницу, ввод, размер и текущая папка — обратно в сессию.
/// </summary>
public sealed class TerminalControl : UserControl
{
    /// <summary>Шрифт по умолчанию, тот же список, что хранит окно настроек.</summary>
    public const string DefaultFontFamily = "Cascadia Mono, Consolas, 'Courier New', monospace";

    private const string PageHost = "termitmc.terminal";

    private readonly WebView2 _web = new();
    private AppSettings _settings;
    private SshTerminalSession? _session;
    private bool _ready;
    private uint _cols = 80, _rows = 24;
    private string _selection = "";
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _requests = new();
    private int _nextRequest;

    public TerminalControl(AppSettings settings)
    {
        _settings = settings;
        Content = _web;
        _web.PreviewKeyDown += OnWebKeyDown;
        ThemeManager.ThemeChanged += SendOptions;
        _ = InitAsync();
    }

    /// <summary>Последние строки экрана до курсора (для приглашения шелла).</summary>
    public IReadOnlyList<string> LastLines { get; private set; } = Array.Empty<string>();

    public SshTerminalSession? Session => _session;

    public event Action? BellRang;

    /// <summary>Модификатор «Клавиш панелей» с 1…9: номер вкладки.</summary>
    public event Action<int>? TabHotkey;

    /// <summary>Модификатор «Клавиш файлового менеджера» с U, D или F.</summary>
    public event Action<Key>? FileHotkey;

    /// <summary>Файлы, брошенные на терминал из проводника.</summary>
    public event Action<string[]>? FilesDropped;

    /// <summary>Действия вкладки для меню ПКМ (после «Копировать» и «Вставить»).</summary>
    public Func<IEnumerable<TerminalMenuItem>>? MenuItemsProvider { get; set; }

    private async Task InitAsync()
    {
        try
        {
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TermitMc", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.SetVirtualHostNameToFolderMapping(PageHost, Path.Combine(AppContext.BaseDirectory, "Terminal"),
                CoreWebView2HostResourceAccessKind.Allow);
            core.WebMessageReceived += OnWebMessage;
            core.ContextMenuRequested += OnContextMenuRequested;
            core.Navigate($"https://{PageHost}/terminal.html");
        }
        catch (Exception ex)
        {
            Content = new TextBlock
            {
                Text = "Не удалось открыть терминал (нужен WebView2 Runtime): " + ex.Message,
                Margin = new Thickness(12),
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }

    // ───────────────────────────── сессия ─────────────────────────────

    /// <summary>Подключает сессию к терминалу (и новую — после переподключения).</summary>
    public void Attach(SshTerminalSession session)
    {
        Detach();
        _session = session;
        session.DataReceived += OnSessionData;
        if (_ready)
            StartForwarding();
    }

    public void Detach()
    {
        if (_session is null) return;
        _session.DataReceived -= OnSessionData;
        _session = null;
    }

    private void StartForwarding()
    {
        if (_session is not { } session) return;
        // The page is ready: the output queued since the connect goes out first, then the size.
        session.BeginForwarding();
        try { session.Resize(_cols, _rows); } catch { }
    }

    private void OnSessionData(byte[] data)
    {
        if (Dispatcher.CheckAccess())
            Post(new { type = "data", data = Convert.ToBase64String(data) });
        else
            Dispatcher.BeginInvoke(() => Post(new { type = "data", data = Convert.ToBase64String(data) }));
    }

    /// <summary>Строка от программы (не от сервера) — жёлтым, прямо в терминал.</summary>
    public void WriteNotice(string text) => Post(new { type = "notice", text = "[TermitMc] " + text });

    /// <summary>Весь буфер прокрутки текстом.</summary>
    public async Task<string> GetScrollbackAsync()
    {
        var value = await RequestAsync("buffer");
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
    }

    private Task<JsonElement> RequestAsync(string what)
    {
        var id = ++_nextRequest;
        var tcs = new TaskCompletionSource<JsonElement>();
        _requests[id] = tcs;
        Post(new { type = "request", id, what });
        return tcs.Task;
    }

    /// <summary>
    /// Клавиатуру — в терминал: WebView2 получает клавиши, только когда в фокусе сам элемент.
    /// После разметки: у только что выбранной вкладки он ещё не показан.
    /// </summary>
    public new void Focus() => Dispatcher.BeginInvoke(() =>
    {
        _web.Focus();
        Post(new { type = "focus" });
    }, DispatcherPriority.Input);

    /// <summary>Отправляет настройки терминала в страницу (при открытии и после сохранения настроек).</summary>
    public void ApplySettings(AppSettings settings)
    {
        _settings = settings;
        SendOptions();
    }

    private void SendOptions()
    {
        var s = _settings;
        object theme = s.TerminalFollowsTheme
            ? new
            {
                background = Hex(ThemeManager.GetColor("BgBase")),
                foreground = Hex(ThemeManager.GetColor("FgMain")),
                cursor = Hex(ThemeManager.GetColor("Accent")),
            }
            : new { };
        Post(new
        {
            type = "options",
            options = new
            {
                fontFamily = string.IsNullOrWhiteSpace(s.TerminalFontFamily) ? DefaultFontFamily : s.TerminalFontFamily,
                fontSize = s.TerminalFontSize,
                scrollback = s.ScrollbackLines,
                cursorStyle = s.CursorStyle,
                cursorBlink = s.CursorBlink,
                minimumContrastRatio = Math.Clamp(s.MinimumContrastRatio, 1, 21),
                wordSeparator = s.WordSeparators,
                theme,
            },
        });
    }

    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private void Post(object message)
    {
        if (!_ready || _web.CoreWebView2 is not { } core) return;
        core.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    // ───────────────────────────── сообщения страницы ─────────────────────────────

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var m = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
        switch (m.GetProperty("type").GetString())
        {
            case "ready":
                _ready = true;
                _cols = (uint)m.GetProperty("cols").GetInt32();
                _rows = (uint)m.GetProperty("rows").GetInt32();
                SendOptions();
                StartForwarding();
                if (IsVisible) Focus();
                break;
            case "input":
                var text = m.GetProperty("data").GetString() ?? "";
                var binary = m.TryGetProperty("binary", out var b) && b.GetBoolean();
                WriteToSession(binary ? Encoding.Latin1.GetBytes(text) : Encoding.UTF8.GetBytes(text));
                break;
            case "resize":
                _cols = (uint)m.GetProperty("cols").GetInt32();
                _rows = (uint)m.GetProperty("rows").GetInt32();
                try { _session?.Resize(_cols, _rows); } catch { }
                break;
            case "cwd":
                _session?.ReportCwd(m.GetProperty("path").GetString() ?? "");
                break;
            case "bell":
                if (_settings.BellBehavior == "sound") System.Media.SystemSounds.Beep.Play();
                else if (_settings.BellBehavior == "visual") BellRang?.Invoke();
                break;
            case "selection":
                _selection = m.GetProperty("text").GetString() ?? "";
                if (_settings.CopyOnSelect && _selection.Length > 0) Copy();
                break;
            case "tail":
                LastLines = m.GetProperty("lines").EnumerateArray().Select(l => l.GetString() ?? "").ToList();
                TrackPromptPath();
                break;
            case "response":
                if (_requests.Remove(m.GetProperty("id").GetInt32(), out var tcs))
                    tcs.TrySetResult(m.GetProperty("value").Clone());
                break;
            case "files":
                var paths = e.AdditionalObjects?.OfType<CoreWebView2File>().Select(f => f.Path).ToArray() ?? [];
                if (paths.Length > 0) FilesDropped?.Invoke(paths);
                break;
        }
    }

    /// <summary>
    /// Без OSC 7 от шелла (другой шелл, вход root) текущую папку даёт приглашение в последних строках.
    /// </summary>
    private void TrackPromptPath()
    {
        if (_session is not { HasCwdReport: false } session) return;
        if (PromptPathParser.TryExtractPath(LastLines, out var path))
            session.CurrentDirectory = path.StartsWith('~') ? session.ResolveRemotePath(path) : path;
    }

    public void WriteToSession(byte[] data)
    {
        if (_session is not { IsConnected: true } session) return;
        try { session.Write(data); }
        catch (Exception ex) { WriteNotice("Ввод не отправлен: " + ex.Message); }
    }

    // ───────────────────────────── буфер обмена и меню ─────────────────────────────

    public bool HasSelection => _selection.Length > 0;

    public void Copy()
    {
        if (_selection.Length == 0) return;
        try { Clipboard.SetText(_selection); } catch { }
    }

    public void Paste()
    {
        try
        {
            if (Clipboard.ContainsText())
                Post(new { type = "paste", text = Clipboard.GetText() });
        }
        catch { }
    }

    private void OnContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        switch (_settings.RightClickBehavior)
        {
            case "paste":
                e.Handled = true;
                Paste();
                return;
            case "smart":
                e.Handled = true;
                if (HasSelection)
                {
                    Copy();
                    Post(new { type = "clear-selection" });
                }
                else
                {
                    Paste();
                }
                return;
        }

        var env = _web.CoreWebView2.Environment;
        e.MenuItems.Clear();
        var items = new List<TerminalMenuItem>
        {
            new("Копировать", "\uE8C8", "success", Copy, HasSelection),
            new("Вставить", "\uE77F", "warning", Paste),
        };
        var extra = MenuItemsProvider?.Invoke().ToList() ?? new List<TerminalMenuItem>();
        foreach (var item in items)
            e.MenuItems.Add(MenuItem(env, item));
        if (extra.Count > 0)
        {
            e.MenuItems.Add(env.CreateContextMenuItem("", null, CoreWebView2ContextMenuItemKind.Separator));
            foreach (var item in extra)
                e.MenuItems.Add(MenuItem(env, item));
        }
    }

    private static CoreWebView2ContextMenuItem MenuItem(CoreWebView2Environment env, TerminalMenuItem item)
    {
        var menuItem = env.CreateContextMenuItem(item.Label, MenuIcons.IconStream(item.Glyph, item.Color),
            CoreWebView2ContextMenuItemKind.Command);
        menuItem.IsEnabled = item.Enabled;
        menuItem.CustomItemSelected += (_, _) => item.Run();
        return menuItem;
    }

    // ───────────────────────────── клавиши ─────────────────────────────

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);

    private static bool IsDown(int virtualKey) => (GetKeyState(virtualKey) & 0x8000) != 0;

    /// <summary>Нажаты ровно эти модификаторы («ctrl-shift», «alt», …).</summary>
    private static bool Modifiers(string scheme)
    {
        bool ctrl = IsDown(0x11), shift = IsDown(0x10), alt = IsDown(0x12);
        return scheme switch
        {
            "ctrl-shift" => ctrl && shift && !alt,
            "ctrl-alt" => ctrl && alt && !shift,
            "alt-shift" => alt && shift && !ctrl,
            "ctrl" => ctrl && !shift && !alt,
            "alt" => alt && !ctrl && !shift,
            _ => false,
        };
    }

    /// <summary>
    /// Клавиши с Ctrl или Alt WebView2 отдаёт окну раньше страницы: здесь их перехватываем.
    /// </summary>
    private void OnWebKeyDown(object sender, KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Modifiers(_settings.ClipboardScheme))
        {
            // With plain Ctrl+C and nothing selected the keys go to the shell as ^C.
            if (key == Key.C && (HasSelection || _settings.ClipboardScheme != "ctrl"))
            {
                Copy();
                e.Handled = true;
                return;
            }
            if (key == Key.V)
            {
                Paste();
                e.Handled = true;
                return;
            }
        }
        if (key is >= Key.D1 and <= Key.D9 && Modifiers(_settings.PanelHotkeyScheme))
        {
            TabHotkey?.Invoke(key - Key.D1 + 1);
            e.Handled = true;
            return;
        }
        if (key is Key.U or Key.D or Key.F && Modifiers(_settings.FileHotkeyScheme) && FileHotkey is not null)
        {
            FileHotkey(key);
            e.Handled = true;
        }
    }

    /// <summary>Вкладка закрыта: отписки и освобождение WebView2.</summary>
    public void Release()
    {
        ThemeManager.ThemeChanged -= SendOptions;
        Detach();
        foreach (var tcs in _requests.Values) tcs.TrySetCanceled();
        _requests.Clear();
        _web.Dispose();
    }
}
