/*
 * A modal dialog for choosing files and folders to send. TryPick opens it at a starting directory.
 * Navigate fills the list with either the drive list or one folder's contents, folders first. Each
 * selection change refreshes a summary line. Submit copies the chosen full paths into
 * SelectedPaths and closes with a positive result, which TryPick reads back; _currentDir is empty
 * while the drive list is shown.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TermitMc.Views
{
    /// <summary>
    /// Выбор файлов и/или папок для отправки: навигация по дискам и папкам,
    /// множественный выбор (Ctrl / Shift) и сводка по отмеченному.
    /// </summary>
    public partial class UploadPickerWindow : Window
    {
        /// <summary>
        /// One list row. Drives use it too, with a zero size and DateTime.MinValue, which
        /// ModifiedText shows as blank.
        /// </summary>
        public sealed record Entry(string FullPath, string Name, bool IsDirectory, long Size, DateTime Modified)
        {
            public string SizeText => IsDirectory ? "папка" : FormatSize(Size);
            public string ModifiedText => Modified == DateTime.MinValue ? "" : Modified.ToString("dd.MM.yyyy HH:mm");
        }

        public List<string> SelectedPaths { get; } = new();
        private string _currentDir = "";

        public UploadPickerWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only when the dialog was confirmed and at least one path was chosen. A null
        /// or empty directory opens on the drive list. After a cancel, paths is an empty list.
        /// </summary>
        public static bool TryPick(Window? owner, string initialDirectory, out List<string> paths)
        {
            var dlg = new UploadPickerWindow { Owner = owner };
            dlg.Navigate(initialDirectory ?? "");
            var ok = dlg.ShowDialog() == true;
            paths = dlg.SelectedPaths;
            return ok && paths.Count > 0;
        }

        // ─── навигация ───

        private void Navigate(string path)
        {
            try
            {
                // All entries are collected before anything on screen changes, so a failure leaves
                // the previous listing and _currentDir untouched.
                var entries = new List<Entry>();
                if (string.IsNullOrWhiteSpace(path))
                {
                    // Корень — список дисков.
                    foreach (var d in DriveInfo.GetDrives())
                        entries.Add(new Entry(d.Name, d.Name, true, 0, DateTime.MinValue));
                    _currentDir = "";
                }
                else
                {
                    var dir = new DirectoryInfo(Path.GetFullPath(path));
                    if (!dir.Exists)
                        throw new DirectoryNotFoundException(dir.FullName);
                    // EnumerationOptions игнорит отказы, но invalid-path / недоступный
                    // диск всё равно бросят — это ловит внешний catch.
                    var opts = new EnumerationOptions
                    {
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.None,
                        RecurseSubdirectories = false,
                    };
                    // The options clear AttributesToSkip, so hidden and system entries that the
                    // defaults would skip are listed too. Only this one level is read.
                    foreach (var info in dir.EnumerateFileSystemInfos("*", opts))
                    {
                        // Reading an entry's length or timestamp can fail on its own; catching the
                        // error here drops that entry instead of the whole folder.
                        try
                        {
                            var isDir = info is DirectoryInfo;
                            entries.Add(new Entry(
                                info.FullName, info.Name, isDir,
                                info is FileInfo fi ? fi.Length : 0,
                                info.LastWriteTime));
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            // нет прав / сетевой шум — пропускаем элемент
                        }
                    }
                    // Folders sort before files, and names within each kind compare
                    // case-insensitively. For example, folder "zeta" comes before file
                    // "Alpha.txt".
                    entries.Sort((a, b) => a.IsDirectory == b.IsDirectory
                        ? string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase)
                        : (a.IsDirectory ? -1 : 1));
                    _currentDir = dir.FullName;
                }

                PathBox.Text = _currentDir;
                ItemsList.ItemsSource = entries;
                UpdateSummary();
            }
            catch (Exception ex)
            {
                // Any failure, including a missing folder, is reported, and the dialog keeps
                // showing what it showed before.
                ThemedMessageBox.Show(this, "Не удалось открыть: " + ex.Message,
                    "TermitMc", ThemedIcon.Warning, ThemedButtons.Ok);
            }
        }

        private void UpdateSummary()
        {
            var selected = ItemsList.SelectedItems?.OfType<Entry>().ToList()
                ?? new List<Entry>();
            if (selected.Count == 0)
            {
                SummaryText.Text = "Отметьте файлы и/или папки (Ctrl / Shift)";
                return;
            }
            var folders = selected.Count(entry => entry.IsDirectory);
            var files = selected.Count - folders;
            // Folders add nothing to the byte total, and the size part appears only when files are
            // selected. Example: 2 folders and 3 files give "Выбрано: 5 (2 пап., 3 файл.)",
            // followed by the files' total size.
            var bytes = selected.Where(entry => !entry.IsDirectory).Sum(entry => entry.Size);
            SummaryText.Text = $"Выбрано: {selected.Count} (" +
                               (folders > 0 ? $"{folders} пап." : "") +
                               (folders > 0 && files > 0 ? ", " : "") +
                               (files > 0 ? $"{files} файл." : "") +
                               ")" +
                               (files > 0 ? ", " + FormatSize(bytes) : "");
        }

        // ─── обработчики ───

        private void OnUpClick(object sender, RoutedEventArgs e)
        {
            // The drive list has no parent, so going up does nothing there.
            if (_currentDir.Length == 0) return;
            // Trimming the trailing separator makes "C:\Users\" yield "C:\" rather than
            // "C:\Users". A null result falls back to the drive list.
            var parent = Path.GetDirectoryName(_currentDir.TrimEnd(Path.DirectorySeparatorChar));
            Navigate(parent ?? "");
        }

        private void OnPathKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Navigate(PathBox.Text);
                e.Handled = true;
            }
        }

        private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only folders are opened; double-clicking a file does nothing.
            if (ItemsList.SelectedItem is Entry entry && entry.IsDirectory)
                Navigate(entry.FullPath);
        }

        private void OnListKeyDown(object sender, KeyEventArgs e)
        {
            // Backspace = на уровень вверх — привычно в любой файловой панели.
            if (e.Key == Key.Back)
            {
                // Reuses the Up button's handler, so Backspace follows the same rules at the drive
                // list.
                OnUpClick(sender, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            // Enter — подтвердить выбор.
            if (e.Key == Key.Enter)
            {
                Submit();
                e.Handled = true;
                return;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            UpdateSummary();

        private void OnUploadClick(object sender, RoutedEventArgs e) => Submit();

        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return something other than true,
        /// so TryPick reports no selection.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e) => Close();

        private void Submit()
        {
            var selected = ItemsList.SelectedItems?.OfType<Entry>().ToList();
            // The pattern covers both a null collection and an empty one. In either case the
            // window stays open and shows a hint.
            if (selected is not { Count: > 0 })
            {
                SummaryText.Text = "Ничего не выбрано.";
                return;
            }
            SelectedPaths.AddRange(selected.Select(entry => entry.FullPath));
            // Setting DialogResult on a window shown with ShowDialog closes it, and TryPick
            // receives true.
            DialogResult = true;
        }

        // The same format as the file panels' size column.
        private static string FormatSize(long bytes) => Controls.EntryVm.FormatSize(bytes);
    }
}
