/*
 * Modal one-line text prompt: Ask prefills and selects the initial value, then returns the trimmed
 * text if OK was pressed, otherwise null.
 */
using System.Windows;

namespace TermitMc.Views;

public partial class InputDialogWindow : Window
{
    private InputDialogWindow()
    {
        InitializeComponent();
    }

    public static string? Ask(Window? owner, string title, string prompt, string initialValue = "")
    {
        var window = new InputDialogWindow { Owner = owner, Title = title };
        window.PromptText.Text = prompt;
        window.ValueBox.Text = initialValue;
        window.ValueBox.SelectAll();
        window.ValueBox.Focus();
        return window.ShowDialog() == true ? window.ValueBox.Text.Trim() : null;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }
}
