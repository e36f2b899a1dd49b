/*
 * Overlays colored action and menu-glyph brushes onto the application's resources while the
 * colorful mode is on. Apply records the mode and then adds or removes the overlay. The static
 * constructor subscribes to ThemeManager.ThemeChanged, so each later theme switch rebuilds the
 * overlay while the mode is enabled. Build picks one of three palettes from the luminance of the
 * theme's BgBase color. The overlay instance is kept in a static field so it can later be found
 * and removed from MergedDictionaries.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace TermitMc.Core.Theming
{
    /// <summary>
    /// Цветной режим: подмешивает в темы цветные action-цвета.
    /// Темы, которые задают их сами, не трогаются. Вариант палитры
    /// выбирается по яркости фона темы (BgBase).
    /// </summary>
    public static class ColorfulActions
    {
        // Палитра Action*/MenuGlyph* для светлого, среднего и тёмного фона.
        private static readonly (string Group, (string Key, string Hex)[] Colors)[] Palettes =
        {
            ("Light", new[] {
                ("ActionDanger","#D82329"), ("ActionDangerHover","#DC393E"), ("ActionDangerPressed","#BE1F24"),
                ("ActionSuccess","#20803D"), ("ActionSuccessHover","#368D50"), ("ActionSuccessPressed","#1C7136"),
                ("ActionWarning","#A26009"), ("ActionWarningHover","#AB7022"), ("ActionWarningPressed","#8F5408"),
                ("ActionInfo","#1E6BD9"), ("ActionInfoHover","#347ADD"), ("ActionInfoPressed","#1A5EBF"),
                ("ActionTeal","#0E7E72"), ("ActionTealHover","#268B80"), ("ActionTealPressed","#0C6F64"),
                ("ActionViolet","#7343E5"), ("ActionVioletHover","#8156E8"), ("ActionVioletPressed","#653BCA"),
                ("ActionRose","#D32269"), ("ActionRoseHover","#D73878"), ("ActionRosePressed","#BA1E5C"),
                ("MenuGlyphDanger","#D82329"), ("MenuGlyphSuccess","#20803D"), ("MenuGlyphWarning","#A26009"), ("MenuGlyphInfo","#1E6BD9"),
                ("MenuGlyphTeal","#0E7E72"), ("MenuGlyphViolet","#7343E5"), ("MenuGlyphRose","#D32269"),
            }),
            ("Mid", new[] {
                ("ActionDanger","#D71031"), ("ActionDangerHover","#DB2846"), ("ActionDangerPressed","#BD0E2B"),
                ("ActionSuccess","#117D43"), ("ActionSuccessHover","#298A56"), ("ActionSuccessPressed","#0F6E3B"),
                ("ActionWarning","#B64C05"), ("ActionWarningHover","#BD5E1E"), ("ActionWarningPressed","#A04304"),
                ("ActionInfo","#0D6DC7"), ("ActionInfoHover","#257CCD"), ("ActionInfoPressed","#0B60AF"),
                ("ActionTeal","#097B5F"), ("ActionTealHover","#22886F"), ("ActionTealPressed","#086C54"),
                ("ActionViolet","#7D3EEA"), ("ActionVioletHover","#8A51EC"), ("ActionVioletPressed","#6E37CE"),
                ("ActionRose","#CD1288"), ("ActionRoseHover","#D22A94"), ("ActionRosePressed","#B41078"),
                ("MenuGlyphDanger","#ED93A2"), ("MenuGlyphSuccess","#94C4AA"), ("MenuGlyphWarning","#DEAE8E"), ("MenuGlyphInfo","#92BDE6"),
                ("MenuGlyphTeal","#90C4B7"), ("MenuGlyphViolet","#C4A8F6"), ("MenuGlyphRose","#E894C9"),
            }),
            ("Dark", new[] {
                ("ActionDanger","#CD382D"), ("ActionDangerHover","#D24C42"), ("ActionDangerPressed","#B43128"),
                ("ActionSuccess","#178033"), ("ActionSuccessHover","#2E8D47"), ("ActionSuccessPressed","#14712D"),
                ("ActionWarning","#9A6305"), ("ActionWarningHover","#A4731E"), ("ActionWarningPressed","#885704"),
                ("ActionInfo","#2367E7"), ("ActionInfoHover","#3976E9"), ("ActionInfoPressed","#1F5BCB"),
                ("ActionTeal","#0F7C75"), ("ActionTealHover","#278983"), ("ActionTealPressed","#0D6D67"),
                ("ActionViolet","#6B47E1"), ("ActionVioletHover","#7A59E4"), ("ActionVioletPressed","#5E3EC6"),
                ("ActionRose","#D3255A"), ("ActionRoseHover","#D73B6A"), ("ActionRosePressed","#BA214F"),
                ("MenuGlyphDanger","#E8A5A0"), ("MenuGlyphSuccess","#97C6A3"), ("MenuGlyphWarning","#D2B98E"), ("MenuGlyphInfo","#9CBBF4"),
                ("MenuGlyphTeal","#93C4C1"), ("MenuGlyphViolet","#BCACF2"), ("MenuGlyphRose","#EB9DB5"),
            }),
        };

        // Темы, которые задают Action* сами: на них оверлей не ставим.
        private static readonly string[] SelfColorfulThemes = { "colorlight", "colormid", "colordark", "tokyonight", "tokyonightmid", "tokyonightlight" };

        /// <summary>
        /// The dictionary currently inserted into the merged dictionaries, or null when none is;
        /// Attach and Detach keep it in step with that collection.
        /// </summary>
        private static ResourceDictionary? _overlay;
        /// <summary>
        /// Holds the requested mode even while the current theme keeps the overlay off, so a later
        /// theme change can still attach it.
        /// </summary>
        private static bool _enabled;

        /// <summary>
        /// Runs before the first use of any member, so the subscription exists once Apply or
        /// Enabled has been touched.
        /// </summary>
        static ColorfulActions() => ThemeManager.ThemeChanged += OnThemeChanged;

        public static bool Enabled => _enabled;

        /// <summary>
        /// Calling this again with true replaces the overlay rather than adding a second copy,
        /// because Attach removes the previous instance first.
        /// </summary>
        public static void Apply(bool enabled)
        {
            _enabled = enabled;
            if (enabled) Attach();
            else Detach();
        }

        private static void OnThemeChanged()
        {
            // A rebuild is needed because the new theme's BgBase may fall into another luminance
            // group, or the new theme may supply its own action colors.
            if (_enabled) Attach();
        }

        private static void Attach()
        {
            // The theme name must match exactly, case included. For these themes the overlay is
            // removed, but _enabled stays true.
            if (SelfColorfulThemes.Contains(ThemeManager.Current))
            {
                Detach();
                return;
            }
            var merged = Application.Current.Resources.MergedDictionaries;
            if (_overlay is not null) merged.Remove(_overlay);
            _overlay = Build();
            // сразу после первого словаря (или в конец, если словарей меньше)
            merged.Insert(Math.Min(1, merged.Count), _overlay);
        }

        private static void Detach()
        {
            // Returns early when nothing is attached, so a second call has no further effect.
            if (_overlay is null) return;
            Application.Current.Resources.MergedDictionaries.Remove(_overlay);
            _overlay = null;
        }

        private static ResourceDictionary Build()
        {
            var group = GroupForCurrentBackground();
            // GroupForCurrentBackground returns only names that exist in Palettes, so this lookup
            // always finds an entry.
            var (_, colors) = Array.Find(Palettes, p => p.Group == group);
            var dict = new ResourceDictionary();
            foreach (var (key, hex) in colors)
                dict[key] = Frozen(hex);
            dict["FgOnAction"] = Frozen("#FFFFFF"); // текст на цветных кнопках — белый
            return dict;
        }

        private static SolidColorBrush Frozen(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private static string GroupForCurrentBackground()
        {
            // Example: a BgBase of #808080 gives about 0.216, which is Mid. #333333 gives about
            // 0.033, which is Dark. White gives 1.0, which is Light.
            var lum = RelativeLuminance(ThemeManager.GetColor("BgBase"));
            if (lum > 0.45) return "Light";
            if (lum > 0.08) return "Mid";
            return "Dark";
        }

        private static double RelativeLuminance(Color c)
        {
            static double Channel(byte v)
            {
                double x = v / 255.0;
                // Scales the byte to 0–1, then linearizes it: a straight division at the dark end,
                // and a 2.4 power curve above 0.03928.
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            // The weights sum to 1, so the result runs from 0 for black to 1 for white, with green
            // weighted most.
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }
    }
}
