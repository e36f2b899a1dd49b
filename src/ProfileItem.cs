/*
 * Wraps an SshProfile as a bindable list row, exposing display text, connection-state flags and
 * theme brushes. Setting State or IsActive raises PropertyChanged for every property derived from
 * it, and a theme change re-announces the two theme brushes. The constructor subscribes to a
 * static theme event, so Detach must be called when the row is dropped. PersonalBrush hashes
 * "login@host" into a colour, cached lazily per item and in a shared dictionary of frozen brushes
 * keyed by hex; Refresh clears the per-item copy after profile edits.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;

using TermitMc.Core.Models;
using TermitMc.Core.Theming;

namespace TermitMc;

public sealed class ProfileItem : INotifyPropertyChanged {
  private ConnectionLifecycle _state = ConnectionLifecycle.Closed;
  private bool _isActive;
  private Brush? _personalBrush;

  public ProfileItem(SshProfile profile) {
    Profile = profile;

    // The static event keeps a reference to this item until Detach unsubscribes it.
    ThemeManager.ThemeChanged += OnThemeChanged;
  }

  /// <summary>Called when the row is dropped, so the theme event no longer holds it.</summary>
  public void Detach() => ThemeManager.ThemeChanged -= OnThemeChanged;

  private void OnThemeChanged() {
    OnPropertyChanged(nameof(StateBrush));
    OnPropertyChanged(nameof(TitleBrush));
  }

  public SshProfile Profile { get; }

  public int OriginalIndex { get; set; }

  public string Name => !string.IsNullOrWhiteSpace(Profile.Name) ? Profile.Name : Profile.Host;

  public string Details => $"{Profile.UserName}@{Profile.Host}:{Profile.Port}";

  public ConnectionLifecycle State {
    get => _state;
    set {
      if (_state == value) {
        return;
      }

      _state = value;

      // The derived properties read _state directly, so bindings only update if each one is
      // announced here.
      OnPropertyChanged(nameof(State));
      OnPropertyChanged(nameof(StateBrush));
      OnPropertyChanged(nameof(CanConnect));
      OnPropertyChanged(nameof(CanStop));
      OnPropertyChanged(nameof(ShowPlay));
      OnPropertyChanged(nameof(ShowStop));
      OnPropertyChanged(nameof(ShowSpinner));
    }
  }

  // The play button is offered whenever the session is gone or unrecoverable.
  public bool CanConnect => _state is not (ConnectionLifecycle.Connecting or ConnectionLifecycle.Connected);

  // The stop button is available in every state except Closed, so a stalled
  // connect can be cancelled as well as a live session.
  public bool CanStop => _state != ConnectionLifecycle.Closed;

  public bool ShowPlay => _state == ConnectionLifecycle.Closed;

  public bool ShowStop => _state != ConnectionLifecycle.Closed;

  public bool ShowSpinner => _state == ConnectionLifecycle.Connecting;

  public bool IsActive {
    get => _isActive;
    set {
      if (_isActive == value) {
        return;
      }

      _isActive = value;

      OnPropertyChanged(nameof(IsActive));
      OnPropertyChanged(nameof(TitleBrush));
    }
  }

  /// <summary>
  /// Any state not listed, including Closed, shows the off colour.
  /// </summary>
  public Brush StateBrush => _state switch {
    ConnectionLifecycle.Connected => AppBrush("LedColor"),
    ConnectionLifecycle.Connecting => AppBrush("WarningColor"),
    ConnectionLifecycle.Dropped => AppBrush("ErrorColor"),
    _ => AppBrush("LedOffColor"),
  };

  public Brush TitleBrush => _isActive ? AppBrush("FgActiveItem") : AppBrush("FgMain");

  // A colour that's the same for every machine, but different for every
  // account: it's derived from a hash of "login@host".
  public Brush PersonalBrush => _personalBrush ??= BuildPersonalBrush(Profile.UserName, Profile.Host);

  private static class PersonalBrushCache {
    private static readonly Dictionary<string, SolidColorBrush> Cache = new();

    /// <summary>
    /// The lock guards the static dictionary against concurrent callers; each distinct hex string
    /// builds one brush, frozen so it is immutable and shareable across threads.
    /// </summary>
    public static Brush Get(string hex) {
      lock (Cache) {
        if (!Cache.TryGetValue(hex, out SolidColorBrush? brush)) {
          brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
          brush.Freeze();
          Cache[hex] = brush;
        }

        return brush;
      }
    }
  }

  public static Brush BuildPersonalBrush(string login, string host) {
    string ident = login + '@' + host;

    // Very short identities get one fixed colour: an empty login and host give "@", which trims to
    // "" (length 0).
    if (ident.TrimEnd('@', '.').Length < 3) {
      return PersonalBrushCache.Get("#6EC9CB");
    }

    // "ab@cd" has length 5, so half is 2 and the hashes of "ab" and "@cd" are multiplied, wrapping
    // modulo 2^32.
    int half = ident.Length / 2;
    uint hash = Djb2(ident[..half]) * Djb2(ident[half..]);
    hash = Mix(hash);
    hash ^= hash >> 9;

    // The top 16 bits (0..65535) are scaled to 0..359; 0x8000 gives 32768*360>>16 = 180.
    int hue = (int)((hash >> 16) * 360 >> 16);
    // Mix(...) % 17 - 8 adds a jitter of -8..+8 degrees, and +360 before % 360 keeps the result
    // non-negative: hue 3 with jitter -8 gives 355.
    hue = (hue + (int)(Mix(hash ^ 0x85EBCA6Bu) % 17) - 8 + 360) % 360;

    (double sat, double val) = (int)(Mix(hash ^ 0x9E3779B9u) % 3) switch {
      0 => (0.75, 0.90),
      1 => (0.55, 0.74),
      _ => (0.42, 0.95),
    };

    Color c = FromHsv(hue, sat, val);

    // Two lowercase hex digits per channel in invariant culture, so the same identity always
    // yields the same cache key.
    return PersonalBrushCache.Get("#" + c.R.ToString("x2", CultureInfo.InvariantCulture) + c.G.ToString("x2", CultureInfo.InvariantCulture) + c.B.ToString("x2", CultureInfo.InvariantCulture));
  }

  private static uint Djb2(string text) {
    uint h = 5381;
    // unchecked lets the multiply wrap instead of throwing in a checked build.
    foreach (char c in text) h = unchecked(h * 33u + c);
    return h;
  }

  /// <summary>
  /// Alternating xor-shifts and multiplies spread every input bit across the output, so similar
  /// identities land on distant hues.
  /// </summary>
  private static uint Mix(uint x) {
    x ^= x >> 16; x = unchecked(x * 0x9E3779B1u);
    x ^= x >> 13; x = unchecked(x * 0xC2B2AE3Du);
    x ^= x >> 16;
    return x;
  }

  /// <summary>
  /// c is chroma, x the second-largest channel and m the offset added to all; hue 0, s 0.75, v 0.9
  /// gives c 0.675, x 0, m 0.225, so RGB (230, 57, 57).
  /// </summary>
  private static Color FromHsv(double hueDeg, double s, double v) {
    double c = v * s;
    double x = c * (1 - Math.Abs(hueDeg / 60 % 2 - 1));
    double m = v - c;

    double r, g, b;
    // Hues 300..359 floor to 5 and take the default branch.
    switch ((int)Math.Floor(hueDeg / 60)) {
      case 0: r = c; g = x; b = 0; break;
      case 1: r = x; g = c; b = 0; break;
      case 2: r = 0; g = c; b = x; break;
      case 3: r = 0; g = x; b = c; break;
      case 4: r = x; g = 0; b = c; break;
      default: r = c; g = 0; b = x; break;
    }

    return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
  }

  public void Refresh() {
    // Nulling the lazy field makes the next PersonalBrush read rehash the edited login and host.
    _personalBrush = null;

    OnPropertyChanged(nameof(Name));
    OnPropertyChanged(nameof(Details));
    OnPropertyChanged(nameof(PersonalBrush));
  }

  public event PropertyChangedEventHandler? PropertyChanged;

  private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

  /// <summary>
  /// Falls back to gray when there is no Application, the key is missing or the resource isn't a
  /// Brush.
  /// </summary>
  private static Brush AppBrush(string key) => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
}
