using System.Windows;

namespace TermitMc.Views;

/// <summary>
/// Диалог ручного ввода пароля/пассфразы для сессии с динамической учёткой.
/// Окно модальное.
/// </summary>
public partial class PasswordPromptWindow : Window
{
    private PasswordPromptWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Показывает диалог и возвращает введённый пароль или <c>null</c>, если
    /// пользователь закрыл окно/нажал «Отмена».
    /// </summary>
    /// <param name="owner">Окно-владелец для модального показа.</param>
    /// <param name="title">Заголовок окна.</param>
    /// <param name="prompt">Текст приглашения.</param>
    /// <param name="hint">Подсказка; пустая строка скрывает подсказку.</param>
    public static string? Ask(Window? owner, string title, string prompt, string hint = "")
    {
        var window = new PasswordPromptWindow
        {
            Owner = owner,
            Title = title
        };
        window.PromptText.Text = prompt;
        window.HintText.Text = hint;
        // Collapsed rather than hidden, so an empty hint leaves no blank gap.
        window.HintText.Visibility = string.IsNullOrEmpty(hint)
            ? Visibility.Collapsed
            : Visibility.Visible;
        window.PassBox.Focus();
        // The password is returned as is, without trimming, since spaces may belong to it; an
        // empty password is a valid OK result distinct from null.
        return window.ShowDialog() == true ? window.PassBox.Password : null;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
