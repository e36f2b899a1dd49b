/*
 * Shows and edits the properties of one or more entries from a file source, branching on whether
 * the source is remote. For a remote source it fills owner, group and permission controls from a
 * stat of the first entry. For a local source it fills Windows attribute flags read from the first
 * entry. The total size is shown at once for files and then grows as each directory's size is
 * computed in the background; closing the window cancels `_sizeCts`, which stops those updates.
 * The permission checkboxes and the octal box mirror each other under the `_syncing` guard. Apply
 * writes the chosen settings to every entry, gathers error messages, and closes with true only
 * when none occurred.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TermitMc.Controls;

namespace TermitMc.Views;

/// <summary>Диалог «Свойства»: владелец/группа/права,
/// размер (с подсчётом каталогов в фоне), применение рекурсивно в подкаталогах.</summary>
public partial class EntryPropertiesWindow : Window
{
    private readonly IFileSource _source;
    private readonly IReadOnlyList<EntryVm> _entries;
    /// <summary>
    /// Cancelled in OnClosed; InitSizeAsync checks it before and after each directory's size call,
    /// so no text is written to a closed window.
    /// </summary>
    private readonly CancellationTokenSource _sizeCts = new();
    /// <summary>
    /// Set while one side writes the other, so change events raised by the written controls return
    /// early instead of writing back.
    /// </summary>
    private bool _syncing;   // защита от рекурсии чекбоксов ↔ октал

    private EntryPropertiesWindow(IFileSource source, IReadOnlyList<EntryVm> entries)
    {
        InitializeComponent();
        _source = source;
        _entries = entries;
        // The list must hold at least one entry; the first entry supplies every value the dialog
        // starts with.
        var first = entries[0];

        Title = entries.Count == 1 ? "Свойства: " + first.Data.Name : $"Свойства: {entries.Count} объектов";
        // With 3 entries the text is the first entry's folder followed by a line counting the
        // other 2.
        InfoText.Text = entries.Count == 1
            ? first.Data.FullPath
            : Path.GetDirectoryName(first.Data.FullPath) + (entries.Count > 1 ? $"\nи ещё {entries.Count - 1}…" : "");

        // Recursion only has meaning for directories, so both recursion checkboxes stay disabled
        // unless a directory is selected.
        bool anyDir = entries.Any(e => e.IsDirectory);
        RecurseCheck.IsEnabled = anyDir;
        LocalRecurseCheck.IsEnabled = anyDir;

        if (source.IsRemote)
        {
            LocalPanel.Visibility = Visibility.Collapsed;
            // Not awaited, so the window can open while the stat is still running.
            _ = InitRemoteAsync();
        }
        else
        {
            RemotePanel.Visibility = Visibility.Collapsed;
            InitLocal(first);
        }

        _ = InitSizeAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        _sizeCts.Cancel();
        base.OnClosed(e);
    }

    private async Task InitSizeAsync()
    {
        // Example: files of 100 and 200 bytes plus one directory show 300 with the "calculating"
        // suffix; when the directory reports 1000, the text becomes 1300.
        long filesBytes = _entries.Where(e => !e.IsDirectory).Sum(e => e.Data.Size);
        var dirs = _entries.Where(e => e.IsDirectory).ToList();
        UpdateSize(filesBytes, dirs.Count > 0 ? " (вычисляю…)" : "");
        foreach (var d in dirs)
        {
            if (_sizeCts.IsCancellationRequested) return;
            long? size;
            try { size = await FilePanelControl.GetDirSizeCachedAsync(_source, d.Data.FullPath, true); }
            catch { size = null; }
            if (_sizeCts.IsCancellationRequested) return;
            // A failed or null directory size is skipped, and the suffix is still cleared.
            if (size is null) UpdateSize(filesBytes, "");
            else { filesBytes += size.Value; UpdateSize(filesBytes, ""); }
        }
    }

    private void UpdateSize(long total, string suffix)
        => SizeText.Text = "Размер: " + EntryVm.FormatSize(total) + suffix;

    /// <summary>Возвращает true, если владелец/группа/права применены.</summary>
    public static bool Show(Window owner, IFileSource source, IReadOnlyList<EntryVm> entries)
    {
        var window = new EntryPropertiesWindow(source, entries) { Owner = owner };
        // Returns true only when apply succeeded, because DialogResult is set only on that path.
        return window.ShowDialog() == true;
    }

    // ---------- remote ----------

    private async Task InitRemoteAsync()
    {
        if (_source is not SessionFileSource s) return;
        // Only the first entry is stat-ed; when the stat returns null, the permissions come from
        // that entry's attribute string.
        var stat = await s.Session.StatEntryAsync(_entries[0].Data.FullPath);
        string octal;
        if (stat is not null)
        {
            OwnerBox.Text = stat.Value.owner;
            GroupBox.Text = stat.Value.group;
            octal = stat.Value.octal;
        }
        else
        {
            octal = AttrsToOctal(_entries[0].Data.Attributes);
        }
        ApplyOctalToChecks(octal);
        OctalBox.Text = NormalizeOctal(octal);
    }

    /// <summary>Строка атрибутов ("-rwxr-xr-x") → октал без бита типа.</summary>
    private static string AttrsToOctal(string attrs)
    {
        static int Bit(char c, char flag) => c == flag ? 1 : 0;
        // Any string that is not 10 characters long (type char plus nine flags) falls back to 644.
        if (attrs.Length != 10) return "644";
        var p = attrs[1..];
        // The digits are built in decimal so that they read as octal digits. For "-rwxr-x---" the
        // sum is 400+200+100+40+10, which gives 750.
        int v = Bit(p[0], 'r') * 400 + Bit(p[1], 'w') * 200 + Bit(p[2], 'x') * 100
              + Bit(p[3], 'r') * 40 + Bit(p[4], 'w') * 20 + Bit(p[5], 'x') * 10
              + Bit(p[6], 'r') * 4 + Bit(p[7], 'w') * 2 + Bit(p[8], 'x');
        return v.ToString();
    }

    /// <summary>"0644", " 22", "01777" → "644", "22", "1777".</summary>
    private static string NormalizeOctal(string raw)
    {
        // "0000" trims to an empty string, which becomes "0".
        raw = raw.Trim().TrimStart('0');
        if (raw.Length == 0) return "0";
        // For longer input only the last four digits are kept, so "100755" becomes "0755".
        return raw.Length > 4 ? raw[^4..] : raw;
    }

    private static bool TryParseOctal(string text, out int value)
    {
        value = 0;
        text = text?.Trim() ?? "";
        // Ten octal digits reach at most 8^10−1 = 2^30−1, so the value always fits in an int.
        if (text.Length == 0 || text.Length > 10) return false;
        foreach (var c in text)
        {
            if (c < '0' || c > '7') return false;
            value = value * 8 + (c - '0');
        }
        return true;
    }

    private void OnPermChanged(object sender, RoutedEventArgs e)
    {
        // Only the remote panel uses the permission checkboxes.
        if (_syncing || !_source.IsRemote) return;
        _syncing = true;
        // Example: rw-r--r-- gives 256+128+32+4 = 420, which in base 8 is "644".
        try { OctalBox.Text = NormalizeOctal(Convert.ToString(OctalFromChecks(), 8)); }
        finally { _syncing = false; }
    }

    private void OnOctalTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || !_source.IsRemote) return;
        var text = OctalBox.Text.Trim();
        // Only complete 3- or 4-digit octal text is applied, so partial input such as "6" or "64"
        // leaves the checkboxes unchanged.
        if (!Regex.IsMatch(text, @"^[0-7]{3,4}$")) return;
        ApplyOctalToChecks(NormalizeOctal(text));
    }

    private int OctalFromChecks()
    {
        // 2048, 1024 and 512 are octal 4000, 2000 and 1000 (suid, sgid, sticky). The nine
        // permission bits cover 0400 down to 0001, so no two fields overlap.
        int special = (SuidCheck.IsChecked == true ? 2048 : 0) | (SgidCheck.IsChecked == true ? 1024 : 0) | (StickyCheck.IsChecked == true ? 512 : 0);
        int perms = (BitOf(UrCheck) * 256 + BitOf(UwCheck) * 128 + BitOf(UxCheck) * 64)
                  | (BitOf(GrCheck) * 32 + BitOf(GwCheck) * 16 + BitOf(GxCheck) * 8)
                  | (BitOf(OrCheck) * 4 + BitOf(OwCheck) * 2 + BitOf(OxCheck));
        return special | perms;
    }

    /// <summary>
    /// An indeterminate (null) checkbox counts as 0.
    /// </summary>
    internal static int BitOf(CheckBox box) => box.IsChecked == true ? 1 : 0;

    private void ApplyOctalToChecks(string normalized)
    {
        if (!TryParseOctal(normalized, out var v)) return;
        // Without the guard, each checkbox change would call OnPermChanged and rewrite the octal
        // box halfway through the update.
        _syncing = true;
        try
        {
            SuidCheck.IsChecked = (v & 2048) != 0;
            SgidCheck.IsChecked = (v & 1024) != 0;
            StickyCheck.IsChecked = (v & 512) != 0;
            UrCheck.IsChecked = (v & 256) != 0;
            UwCheck.IsChecked = (v & 128) != 0;
            UxCheck.IsChecked = (v & 64) != 0;
            GrCheck.IsChecked = (v & 32) != 0;
            GwCheck.IsChecked = (v & 16) != 0;
            GxCheck.IsChecked = (v & 8) != 0;
            OrCheck.IsChecked = (v & 4) != 0;
            OwCheck.IsChecked = (v & 2) != 0;
            OxCheck.IsChecked = (v & 1) != 0;
        }
        finally { _syncing = false; }
    }

    // ---------- local ----------

    private void InitLocal(EntryVm first)
    {
        try
        {
            // Only the first entry's attributes are shown, but apply writes them to every entry.
            var attr = File.GetAttributes(first.Data.FullPath);
            ReadOnlyCheck.IsChecked = attr.HasFlag(FileAttributes.ReadOnly);
            HiddenCheck.IsChecked = attr.HasFlag(FileAttributes.Hidden);
            SystemCheck.IsChecked = attr.HasFlag(FileAttributes.System);
            ArchiveCheck.IsChecked = attr.HasFlag(FileAttributes.Archive);
        }
        catch
        {
            // If the attributes cannot be read, only ReadOnly is set, taken from the listing's
            // attribute string.
            ReadOnlyCheck.IsChecked = first.Data.Attributes.EndsWith("r");
        }
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        // OK is disabled so that a second click cannot start another pass while this one is
        // running.
        OkButton.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        List<string> errors;
        try
        {
            errors = _source.IsRemote ? await ApplyRemote() : await ApplyLocal();
        }
        catch (Exception ex)
        {
            // An exception that escapes the apply methods becomes a single error message.
            errors = new List<string> { ex.Message };
        }
        finally
        {
            Mouse.OverrideCursor = null;
            OkButton.IsEnabled = true;
        }

        if (errors.Count > 0)
        {
            ThemedMessageBox.Show(this,
                "Не всё применилось:\n" + string.Join("\n", errors.Take(6)) + (errors.Count > 6 ? $"\n… и ещё {errors.Count - 6}" : ""),
                "Свойства", ThemedIcon.Warning);
            // The window stays open after errors so the user can adjust the settings and retry.
            return;
        }
        DialogResult = true;
    }

    private async Task<List<string>> ApplyRemote()
    {
        var errors = new List<string>();
        var session = ((SessionFileSource)_source).Session;
        // chmod takes 3 or 4 digits, so 044 stays "044" rather than the display form "44".
        string octal = NormalizeOctal(Convert.ToString(OctalFromChecks(), 8)).PadLeft(3, '0');
        bool recursive = RecurseCheck.IsChecked == true;
        var owner = OwnerBox.Text.Trim();
        var group = GroupBox.Text.Trim();

        foreach (var entry in _entries)
        {
            // chmod is attempted for every entry; a failure is recorded and the loop moves on to
            // the next entry.
            try { await session.ChangePermissionsAsync(entry.Data.FullPath, octal, recursive); }
            catch (Exception ex) { errors.Add(entry.Data.Name + ": " + ex.Message); }
            // chown runs only when an owner or a group was entered.
            if (owner.Length > 0 || group.Length > 0)
            {
                try { await session.ChangeOwnerAsync(entry.Data.FullPath, owner, group, recursive); }
                catch (Exception ex) { errors.Add(entry.Data.Name + " (chown): " + ex.Message); }
            }
        }
        return errors;
    }

    private Task<List<string>> ApplyLocal()
    {
        var errors = new List<string>();
        bool recursive = LocalRecurseCheck.IsChecked == true;
        foreach (var entry in _entries)
        {
            var path = entry.Data.FullPath;
            try
            {
                // Example: a failure while enumerating a directory is caught here and ends that
                // entry's recursive pass, but the remaining entries are still processed.
                ApplyLocalAttrs(entry.IsDirectory ? new DirectoryInfo(path) : new FileInfo(path), errors);
                if (recursive && entry.IsDirectory)
                {
                    // All files at any depth are updated first, then all subdirectories; each
                    // item's error is recorded in ApplyLocalAttrs without stopping the walk.
                    foreach (var f in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        ApplyLocalAttrs(new FileInfo(f), errors);
                    foreach (var d in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories))
                        ApplyLocalAttrs(new DirectoryInfo(d), errors);
                }
            }
            catch (Exception ex)
            {
                errors.Add(entry.Data.Name + ": " + ex.Message);
            }
        }
        // The work runs synchronously on the calling thread, and the result is wrapped in a
        // completed task to match ApplyRemote.
        return Task.FromResult(errors);
    }

    private void ApplyLocalAttrs(FileSystemInfo item, List<string> errors)
    {
        try
        {
            // Starts from the item's current flags, so flags other than the four edited here keep
            // their values; a missing item starts from Normal.
            FileAttributes attr = item.Exists ? item.Attributes : FileAttributes.Normal;
            SetBit(ref attr, FileAttributes.ReadOnly, ReadOnlyCheck.IsChecked == true);
            SetBit(ref attr, FileAttributes.Hidden, HiddenCheck.IsChecked == true);
            SetBit(ref attr, FileAttributes.System, SystemCheck.IsChecked == true);
            SetBit(ref attr, FileAttributes.Archive, ArchiveCheck.IsChecked == true);
            File.SetAttributes(item.FullName, attr);
        }
        catch (Exception ex) { errors.Add(item.Name + ": " + ex.Message); }
    }

    private static void SetBit(ref FileAttributes attr, FileAttributes bit, bool on)
    {
        if (on) attr |= bit; else attr &= ~bit;
    }
}
