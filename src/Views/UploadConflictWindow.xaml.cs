using System.Windows;

namespace TermitMc.Views;

/// <summary>
/// Диалог конфликта при выгрузке на сервер: объект с таким именем уже есть в
/// конечной папке. Кнопки: заменить, пропустить, отменить. Во втором ряду две
/// массовые кнопки для накопившихся конфликтов — заменить все / пропустить все.
/// </summary>
public partial class UploadConflictWindow : Window
{
    /// <summary>Выбранный вариант.</summary>
    public UploadConflictResult Result { get; private set; } = UploadConflictResult.Cancel;

    private UploadConflictWindow()
    {
        InitializeComponent();
    }

    /// <summary>Показывает диалог и возвращает выбор пользователя.</summary>
    /// <param name="owner">Родительское окно (центрирование).</param>
    /// <param name="entryName">Имя выгружаемого объекта.</param>
    /// <param name="targetDirectory">Конечная папка сервера.</param>
    /// <param name="localInfo">Строка размера/даты локального объекта.</param>
    /// <param name="remoteInfo">Строка размера/даты уже существующего объекта.</param>
    public static UploadConflictResult Ask(
        Window? owner,
        string entryName,
        string targetDirectory,
        string localInfo,
        string remoteInfo)
    {
        var window = new UploadConflictWindow { Owner = owner };
        window.HeaderText.Text = $"«{entryName}» уже есть в {targetDirectory}. Заменить?";
        window.LocalInfo.Text = localInfo;
        window.RemoteInfo.Text = remoteInfo;

        // Closing without a button leaves DialogResult false, which gives Cancel here. Result is
        // used only when a button set DialogResult to true.
        return window.ShowDialog() == true ? window.Result : UploadConflictResult.Cancel;
    }

    /// <summary>Сохраняет выбор и закрывает окно.</summary>
    private void Finish(UploadConflictResult result)
    {
        Result = result;
        // Setting DialogResult on a modal window closes it, so no Close call is needed.
        DialogResult = true;
    }

    private void OnReplaceClick(object sender, RoutedEventArgs e) => Finish(UploadConflictResult.Replace);

    private void OnSkipClick(object sender, RoutedEventArgs e) => Finish(UploadConflictResult.Skip);

    private void OnReplaceAllClick(object sender, RoutedEventArgs e) => Finish(UploadConflictResult.ReplaceAll);

    private void OnSkipAllClick(object sender, RoutedEventArgs e) => Finish(UploadConflictResult.SkipAll);

    /// <summary>
    /// This also goes through Finish, so Esc (IsCancel) returns Cancel with DialogResult true.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(UploadConflictResult.Cancel);
}
