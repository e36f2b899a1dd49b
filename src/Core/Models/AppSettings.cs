/*
 * Holds every user option as a settable property with no logic of its own. Initializers give a new
 * instance its defaults, and options without one start at false or 0. Choice-type options are kept
 * as short keyword strings such as "menu", "block" or "ctrl-shift" rather than enums, so every
 * reader must compare the same text.
 */
namespace TermitMc.Core.Models;

// настройки
public sealed class AppSettings
{
    public bool CopyOnSelect { get; set; }

    public bool AllowFileTransfer { get; set; } = true;

    public bool AllowClipboardExport { get; set; } = true;

    public bool AskSaveLocation { get; set; } = true;

    public bool FileManagerDoubleClickOpen { get; set; }

    public bool AutoReconnect { get; set; }


    /// <summary>
    /// Main window geometry and the maximized flag have no initializer, so they start at 0 and
    /// false.
    /// </summary>
    public double WindowLeft { get; set; }

    public double WindowTop { get; set; }

    public double WindowWidth { get; set; }

    public double WindowHeight { get; set; }

    public bool WindowMaximized { get; set; }

    public string DownloadDirectory { get; set; } = "";

    // шрифт терминала
    public string TerminalFontFamily { get; set; } = "";

    /// <summary>
    /// Font size starts at 14, with an empty family name.
    /// </summary>
    public int TerminalFontSize { get; set; } = 14;

    public double SidebarWidth { get; set; }

    public double FileManagerWindowLeft { get; set; }

    public double FileManagerWindowTop { get; set; }

    public double FileManagerWindowWidth { get; set; }

    public double FileManagerWindowHeight { get; set; }

    // строки прокрутки
    public int ScrollbackLines { get; set; } = 10000;

    // ПКМ
    public string RightClickBehavior { get; set; } = "menu";

    public string CursorStyle { get; set; } = "block";

    public bool CursorBlink { get; set; } = true;

    // контраст
    public int MinimumContrastRatio { get; set; } = 1;

    /// <summary>
    /// The default set is a space, three bracket pairs, single and double quotes, a comma and a
    /// backtick.
    /// </summary>
    public string WordSeparators { get; set; } = " ()[]{}'\",`";

    public string BellBehavior { get; set; } = "sound";

    public string SnippetLockBehavior { get; set; } = "soft";

    public string ClipboardScheme { get; set; } = "ctrl-shift";

    public string FileHotkeyScheme { get; set; } = "ctrl-shift";

    public string PanelHotkeyScheme { get; set; } = "none";

    public bool FileManagerZebra { get; set; } = true;

    public string FileManagerMode { get; set; } = "tab";

    public string FileManagerDirSizesMode { get; set; } = "off";

    /// <summary>
    /// Left and right panes keep their own sort column and direction, and both start on "Name"
    /// ascending.
    /// </summary>
    public string FileManagerLeftSortColumn { get; set; } = "Name";

    public bool FileManagerLeftSortAscending { get; set; } = true;

    public string FileManagerRightSortColumn { get; set; } = "Name";

    public bool FileManagerRightSortAscending { get; set; } = true;

    public bool FileManagerFastRemoteOps { get; set; } = true;

    public bool FileManagerTarUpload { get; set; } = true;

    public bool ShowClock { get; set; }

    public bool AutoConnectLastProfile { get; set; }

    /// <summary>
    /// Starts as an empty list, not null, so it can be appended to directly.
    /// </summary>
    public List<string> LastConnectedProfileIds { get; set; } = new();

    /// <summary>
    /// The keep-alive interval defaults to 30 seconds, and reconnect attempts default to 3.
    /// </summary>
    public int KeepAliveSeconds { get; set; } = 30;

    public int AutoReconnectAttempts { get; set; } = 3;

    public bool RunAsRoot { get; set; }

    public string TerminalEncoding { get; set; } = "UTF-8";

    public string SshAlgorithms { get; set; } = "";

    public bool RememberWindowGeometry { get; set; } = true;

    public string ThemeName { get; set; } = "dark";

    public bool TerminalFollowsTheme { get; set; } = true;

    public bool ColorfulActionsAlways { get; set; }

    public bool ShowButtonLabels { get; set; } = true;

    public bool SortActiveFirst { get; set; } = true;

    public bool UseAnimations { get; set; } = true;

    public bool ShowOperationTime { get; set; } = true;

    public bool StoreSettingsInAppFolder { get; set; }
}
