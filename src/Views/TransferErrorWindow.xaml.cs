using System.Windows;

namespace TermitMc.Views;

/// <summary>
/// Диалог ошибки копирования отдельного файла: первая кнопка — пропустить файл
/// и продолжить передачу, вторая кнопка — пропустить все остальные ошибки,
/// третья — отменить передачу целиком.
/// </summary>
public partial class TransferErrorWindow : Window
{
    /// <summary>
    /// Cancel is the default. OnCancelClick and closing the window both leave it unchanged.
    /// </summary>
    private TransferErrorResult _result = TransferErrorResult.Cancel;

    private TransferErrorWindow()
    {
        InitializeComponent();
    }

    /// <summary>Показывает диалог и возвращает выбор пользователя.</summary>
    /// <param name="owner">Родительское окно (центрирование).</param>
    /// <param name="relativePath">Относительный путь копируемого файла.</param>
    /// <param name="errorMessage">Текст ошибки передачи.</param>
    /// <param name="header">
    /// Строка над именем файла; по умолчанию "Не удалось передать
    /// файл:". Может содержать точно одно "\n" — тогда заголовок
    /// рисуется двумя строками (явный перенос, не авто-обёртка).
    /// </param>
    public static TransferErrorResult Ask(
        Window? owner,
        string relativePath,
        string errorMessage,
        string? header = null)
    {
        // Owner may be null. Then CenterOwner has no owner to center on.
        var window = new TransferErrorWindow { Owner = owner };
        // A null header uses the default text. HeaderText has no wrapping, so only an explicit
        // "\n" splits it into lines.
        window.HeaderText.Text = header ?? "Не удалось передать файл:";
        window.FilePathText.Text = relativePath;
        window.ErrorText.Text = errorMessage;
        window.ShowDialog();
        // Read after ShowDialog returns, since the handlers set it before Close.
        return window._result;
    }

    private void OnSkipClick(object sender, RoutedEventArgs e)
    {
        _result = TransferErrorResult.Skip;
        Close();
    }

    private void OnSkipAllClick(object sender, RoutedEventArgs e)
    {
        _result = TransferErrorResult.SkipAll;
        Close();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
