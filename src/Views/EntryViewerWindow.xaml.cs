using System.Text;
using System.Windows;
using TermitMc.Controls;

namespace TermitMc.Views;

/// <summary>Просмотр файла (F3): текст только для чтения.</summary>
public partial class EntryViewerWindow : Window
{
    /// <summary>Больше этого не читаем: просмотр — не редактор больших журналов.</summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    private EntryViewerWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Показывает файл; для временной копии (скачанной с сервера) её папка удаляется, когда окно
    /// закрывается.
    /// </summary>
    public static void ShowFor(Window? owner, string path, string title, bool isTempCopy)
    {
        var window = new EntryViewerWindow { Owner = owner, Title = "Просмотр — " + title };
        try
        {
            using var stream = File.OpenRead(path);
            var length = stream.Length;
            var buffer = new byte[(int)Math.Min(length, MaxBytes)];
            stream.ReadExactly(buffer);
            window.ContentBox.Text = new StreamReader(new MemoryStream(buffer), Encoding.UTF8, true).ReadToEnd();
            window.InfoText.Text = length > MaxBytes
                ? $"{path} · показаны первые {EntryVm.FormatSize(MaxBytes)} из {EntryVm.FormatSize(length)}"
                : $"{path} · {EntryVm.FormatSize(length)}";
        }
        catch (Exception ex)
        {
            window.ContentBox.Text = "Не удалось прочитать файл: " + ex.Message;
        }

        if (isTempCopy)
        {
            window.Closed += (_, _) =>
            {
                try { Directory.Delete(Path.GetDirectoryName(path)!, recursive: true); } catch { }
            };
        }
        window.Show();
    }
}
