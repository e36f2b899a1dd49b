/*
 * Fills and shows a themed message dialog. Configure sets the caption, text, icon and button set
 * before ShowDialog, and the button handlers record the answer through Finish and close the
 * window. If the window is closed without any button, the answer stays Cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace TermitMc.Views;

/// <summary>
/// Показывает уведомления, ошибки и миниопросы в текущей теме TermitMc.
/// </summary>
public partial class ThemedMessageWindow : Window
{
    /// <summary>
    /// This is the answer when the window is closed without pressing a button.
    /// </summary>
    private ThemedResult _result = ThemedResult.Cancel;
    private Button? _primary;

    public ThemedMessageWindow()
    {
        InitializeComponent();
    }

    /// <summary>Результат, выбранный кнопкой или закрытием окна.</summary>
    public ThemedResult Result => _result;

    /// <summary>
    /// Заполняет текст, иконку, кнопки и необязательные пояснения.
    /// </summary>
    public void Configure(
        string message,
        string title,
        ThemedIcon icon,
        ThemedButtons buttons,
        string? hint,
        string? detail)
    {
        Title = string.IsNullOrWhiteSpace(title) ? "TermitMc" : title;
        HeaderText.Text = string.IsNullOrWhiteSpace(title) ? "TermitMc" : title;
        MessageText.Text = message;

        // A blank hint leaves whatever HintText already holds.
        if (!string.IsNullOrWhiteSpace(hint))
        {
            HintText.Text = hint;
        }

        // The details box is only made visible here; with an empty detail it keeps its initial
        // visibility.
        if (!string.IsNullOrEmpty(detail))
        {
            DetailsBox.Text = detail;
            DetailsBox.Visibility = Visibility.Visible;
        }

        ApplyIcon(icon);
        ApplyButtons(buttons);

        // Each Configure call adds another Loaded handler.
        Loaded += (_, _) => _primary?.Focus();
    }

    /// <summary>
    /// Подбирает знак и semantic-цвет из theme tokens.
    /// </summary>
    private void ApplyIcon(ThemedIcon icon)
    {
        if (icon == ThemedIcon.None)
        {
            IconText.Visibility = Visibility.Collapsed;
            return;
        }

        // Any icon without its own arm gets the last glyph, and Question shares the InfoFg colour
        // with it.
        var (glyph, resourceKey) = icon switch
        {
            ThemedIcon.Error => ("\uE783", "ErrorColor"),
            ThemedIcon.Warning => ("\uE7BA", "WarningFg"),
            ThemedIcon.Question => ("\uE897", "InfoFg"),
            _ => ("\uE946", "InfoFg"),
        };

        IconText.Text = glyph;
        // A resource reference rather than a fixed brush, so the colour follows a theme change
        // while the dialog is open.
        IconText.SetResourceReference(TextBlock.ForegroundProperty, resourceKey);
    }

    /// <summary>
    /// Подстраивает кнопки и поведение Enter/Esc под набор.
    /// </summary>
    private void ApplyButtons(ThemedButtons buttons)
    {
        OkButton.Visibility = buttons is ThemedButtons.Ok or ThemedButtons.OkCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        YesButton.Visibility = buttons is ThemedButtons.YesNo or ThemedButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        NoButton.Visibility = buttons is ThemedButtons.YesNo or ThemedButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;
        CancelButton.Visibility = buttons is ThemedButtons.OkCancel or ThemedButtons.YesNoCancel
            ? Visibility.Visible
            : Visibility.Collapsed;

        _primary = buttons is ThemedButtons.Ok or ThemedButtons.OkCancel
            ? OkButton
            : YesButton;

        // None of the four sets shows both Ok and Yes, so only one button answers Enter.
        OkButton.IsDefault = OkButton.Visibility == Visibility.Visible;
        YesButton.IsDefault = YesButton.Visibility == Visibility.Visible;

        // Esc presses Ok for the Ok set, No for YesNo and Cancel where a Cancel button exists, so
        // Esc on a YesNo dialog returns No.
        OkButton.IsCancel = buttons == ThemedButtons.Ok;
        NoButton.IsCancel = buttons == ThemedButtons.YesNo;
        CancelButton.IsCancel = buttons is ThemedButtons.OkCancel or ThemedButtons.YesNoCancel;
    }

    /// <summary>Сохраняет результат и закрывает окно.</summary>
    private void Finish(ThemedResult result)
    {
        // No DialogResult is set, so callers read Result after ShowDialog returns.
        _result = result;
        Close();
    }

    private void OnOkClick(object sender, RoutedEventArgs e) => Finish(ThemedResult.Ok);

    private void OnYesClick(object sender, RoutedEventArgs e) => Finish(ThemedResult.Yes);

    private void OnNoClick(object sender, RoutedEventArgs e) => Finish(ThemedResult.No);

    private void OnCancelClick(object sender, RoutedEventArgs e) => Finish(ThemedResult.Cancel);
}
