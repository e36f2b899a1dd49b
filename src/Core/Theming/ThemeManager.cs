/*
 * Builds a WPF resource dictionary of frozen brushes and styles for one of a fixed set of colour
 * themes, then swaps it into the application's merged dictionaries. Apply normalizes the requested
 * name and finds its row in the Themes table. It maps that row's colours by position onto
 * ColorKeys and derives panel, alternate-row and hover shades by blending the background toward
 * the foreground. For themes with an action palette it adds base, hover, pressed and menu-glyph
 * brushes. The built dictionary is kept in _dictionary, so the next Apply replaces it in place
 * instead of adding another, and GetColor falls back to it when there is no application.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TermitMc.Core.Theming
{
    /// <summary>
    /// Темы оформления: таблица цветов на тему. Словарь темы — первый из объединённых словарей
    /// приложения (ColorfulActions ставит свой сразу за ним).
    /// </summary>
    public static class ThemeManager
    {
        // BgBase, FgMain, FgMuted, FgActiveItem, Accent, BorderColor, LedColor, LedOffColor,
        // WarningColor, WarningFg, ErrorColor, InfoFg; then, for the themes with their own
        // action colours, danger, success, warning, info, teal, violet and rose.
        private static readonly (string Name, string Title, string Kind, string[] Colors, string[]? Actions)[] Themes =
        {
            ("dark", "Тёмная", "тёмная",
                new[] { "#1E1F22", "#DFE1E5", "#8C9099", "#FFFFFF", "#3574F0", "#393B40", "#5FB865", "#4E5157", "#E0A23A", "#F2C55C", "#E55765", "#6EA8FE" }, null),
            ("light", "Светлая", "светлая",
                new[] { "#F7F8FA", "#1F2328", "#6C707E", "#0B4FD1", "#3574F0", "#D3D5DB", "#2E9E4F", "#B8BBC2", "#C77D0A", "#9A5B00", "#D1242F", "#0B63C9" }, null),
            ("colorlight", "Цветная", "светлая",
                new[] { "#FBF8F3", "#2B2A33", "#77727F", "#6B2FD6", "#7A45E5", "#DDD5CB", "#25A155", "#BDB6AE", "#D2850C", "#9A5B00", "#D42A3A", "#2464D2" },
                new[] { "#D82329", "#20803D", "#A26009", "#1E6BD9", "#0E7E72", "#7343E5", "#D32269" }),
            ("colormid", "Цветная", "средняя",
                new[] { "#3A3F4B", "#E6E8EE", "#A4A9B6", "#FFFFFF", "#8A63F0", "#505666", "#5CCB7C", "#626879", "#F0A640", "#FFCC70", "#F0687A", "#8CB8FF" },
                new[] { "#D71031", "#117D43", "#B64C05", "#0D6DC7", "#097B5F", "#7D3EEA", "#CD1288" }),
            ("colordark", "Цветная", "тёмная",
                new[] { "#17161D", "#E4E1EC", "#8F8A9C", "#FFFFFF", "#9466FF", "#2E2B38", "#63D07F", "#4A4656", "#F2A93B", "#FFC862", "#FF5C72", "#7FB0FF" },
                new[] { "#CD382D", "#178033", "#9A6305", "#2367E7", "#0F7C75", "#6B47E1", "#D3255A" }),
            ("tokyonight", "Tokyo Night", "тёмная",
                new[] { "#1A1B26", "#C0CAF5", "#565F89", "#FFFFFF", "#7AA2F7", "#292E42", "#9ECE6A", "#3B4261", "#E0AF68", "#E0AF68", "#F7768E", "#7DCFFF" },
                new[] { "#DB4B4B", "#41A66F", "#B8862F", "#3D6FE0", "#1A9A8C", "#8A5CF0", "#D0508A" }),
            ("tokyonightmid", "Tokyo Night Storm", "средняя",
                new[] { "#24283B", "#C0CAF5", "#737AA2", "#FFFFFF", "#7AA2F7", "#353B55", "#9ECE6A", "#414868", "#E0AF68", "#E0AF68", "#F7768E", "#7DCFFF" },
                new[] { "#DB4B4B", "#41A66F", "#B8862F", "#3D6FE0", "#1A9A8C", "#8A5CF0", "#D0508A" }),
            ("tokyonightlight", "Tokyo Night Day", "светлая",
                new[] { "#E1E2E7", "#3760BF", "#6172B0", "#1A3C9C", "#2E7DE9", "#C4C8DA", "#587539", "#A8AECB", "#8C6C3E", "#8C6C3E", "#F52A65", "#007197" },
                new[] { "#C64343", "#33783F", "#966C1E", "#2E6BD9", "#118C74", "#7847BD", "#C2406F" }),
        };

        /// <summary>
        /// Entry i names Colors[i] of every theme row, so each Colors array needs at least this
        /// many entries. BgBase and FgMain must stay at positions 0 and 1 because Apply blends
        /// those two.
        /// </summary>
        private static readonly string[] ColorKeys =
        {
            "BgBase", "FgMain", "FgMuted", "FgActiveItem", "Accent", "BorderColor", "LedColor", "LedOffColor",
            "WarningColor", "WarningFg", "ErrorColor", "InfoFg",
        };

        /// <summary>
        /// Matched by position against each theme's Actions array, so a theme that has Actions
        /// needs seven of them or Apply throws IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] ActionNames = { "Danger", "Success", "Warning", "Info", "Teal", "Violet", "Rose" };

        /// <summary>
        /// Built in the same order as Themes, so one index points to the same theme in ThemeNames,
        /// ThemeTitles, ThemeKinds and Themes; Apply depends on this.
        /// </summary>
        public static readonly string[] ThemeNames = Themes.Select(t => t.Name).ToArray();
        public static readonly string[] ThemeTitles = Themes.Select(t => t.Title).ToArray();
        /// <summary>
        /// A kind of "светлая" makes Apply use the action colours unblended for menu glyphs.
        /// </summary>
        public static readonly string[] ThemeKinds = Themes.Select(t => t.Kind).ToArray();

        /// <summary>
        /// The dictionary from the last Apply; null before the first call.
        /// </summary>
        private static ResourceDictionary? _dictionary;

        public static string Current { get; private set; } = "dark";

        public static event Action? ThemeChanged;

        /// <summary>Известное имя темы; неизвестное или пустое — тёмная тема по умолчанию.</summary>
        public static string Normalize(string? name)
        {
            // For example, " TokyoNight " becomes "tokyonight", while null becomes an empty key
            // that matches no theme, so it falls back to "dark".
            var key = (name ?? "").Trim().ToLowerInvariant();
            return ThemeNames.Contains(key) ? key : "dark";
        }

        public static void Apply(string? name)
        {
            Current = Normalize(name);
            // Normalize only returns names from ThemeNames, so IndexOf never gives -1 here.
            var theme = Themes[Array.IndexOf(ThemeNames, Current)];
            var dict = new ResourceDictionary();
            for (var i = 0; i < ColorKeys.Length; i++)
                dict[ColorKeys[i]] = Frozen(Parse(theme.Colors[i]));

            var bg = Parse(theme.Colors[0]);
            var fg = Parse(theme.Colors[1]);
            // Derived shades: panels a little off the background, alternate file rows fainter still.
            dict["BgPanel"] = Frozen(Blend(bg, fg, 0.05));
            // Example for "dark": bg (30,31,34) and fg (223,225,229) at 0.04 give R = 30 +
            // 193·0.04 = 37.72, which rounds to 38.
            dict["RowAlt"] = Frozen(Blend(bg, fg, 0.04));
            dict["BgHover"] = Frozen(Blend(bg, fg, 0.10));

            if (theme.Actions is { } actions)
            {
                for (var i = 0; i < ActionNames.Length; i++)
                {
                    var c = Parse(actions[i]);
                    dict["Action" + ActionNames[i]] = Frozen(c);
                    // Hover moves 10% toward white and pressed moves 12% toward black, so pressed
                    // is slightly darker than the base colour.
                    dict["Action" + ActionNames[i] + "Hover"] = Frozen(Blend(c, Colors.White, 0.1));
                    dict["Action" + ActionNames[i] + "Pressed"] = Frozen(Blend(c, Colors.Black, 0.12));
                    // On medium and dark themes the glyph is blended 45% toward white, which makes
                    // it lighter than the action colour.
                    dict["MenuGlyph" + ActionNames[i]] = Frozen(theme.Kind == "светлая" ? c : Blend(c, Colors.White, 0.45));
                }
                dict["FgOnAction"] = Frozen(Colors.White);
            }

            var accentButton = new Style(typeof(Button));
            // The same frozen Accent brush instance is shared by the background and border
            // setters.
            accentButton.Setters.Add(new Setter(Control.BackgroundProperty, dict["Accent"]));
            accentButton.Setters.Add(new Setter(Control.ForegroundProperty, Frozen(Colors.White)));
            accentButton.Setters.Add(new Setter(Control.BorderBrushProperty, dict["Accent"]));
            dict["AccentButton"] = accentButton;

            // Drop-down lists: the list's system window colour and the items' text follow the theme;
            // the closed box keeps the system look and colours.
            var comboBox = new Style(typeof(ComboBox));
            comboBox.Resources[SystemColors.WindowBrushKey] = dict["BgPanel"];
            // Keyed by type rather than by name, so it acts as the implicit style for every
            // ComboBox in scope; the same applies to ComboBoxItem below.
            dict[typeof(ComboBox)] = comboBox;
            var comboBoxItem = new Style(typeof(ComboBoxItem));
            comboBoxItem.Setters.Add(new Setter(Control.ForegroundProperty, dict["FgMain"]));
            dict[typeof(ComboBoxItem)] = comboBoxItem;

            // Without an Application the dictionary is still built and stored, so GetColor can
            // read from _dictionary.
            if (Application.Current is { } app)
            {
                var merged = app.Resources.MergedDictionaries;
                // If the previous theme dictionary is still in the list, the new one takes its
                // slot. Otherwise, on the first call or after it was removed, the new one goes in
                // at index 0.
                var at = _dictionary is null ? -1 : merged.IndexOf(_dictionary);
                if (at >= 0)
                    merged[at] = dict;
                else
                    merged.Insert(0, dict);
            }
            _dictionary = dict;
            // Raised after every Apply, even when the theme name is unchanged.
            ThemeChanged?.Invoke();
        }

        /// <summary>Цвет текущей темы по ключу; прозрачный, если ключа нет.</summary>
        public static Color GetColor(string key) =>
            (Application.Current?.TryFindResource(key) ?? _dictionary?[key]) is SolidColorBrush brush
                ? brush.Color
                : Colors.Transparent;

        private static Color Parse(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        /// <summary>
        /// Linear interpolation per channel: amount 0 returns from and 1 returns to. FromRgb makes
        /// the result opaque, so any alpha in the inputs is dropped.
        /// </summary>
        private static Color Blend(Color from, Color to, double amount) => Color.FromRgb(
            (byte)Math.Round(from.R + (to.R - from.R) * amount),
            (byte)Math.Round(from.G + (to.G - from.G) * amount),
            (byte)Math.Round(from.B + (to.B - from.B) * amount));

        private static SolidColorBrush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush can no longer be changed and can be shared across threads, which lets
            // one instance serve several setters and resource keys.
            brush.Freeze();
            return brush;
        }
    }
}
