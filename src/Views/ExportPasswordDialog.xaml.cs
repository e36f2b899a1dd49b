using System.Windows;
using TermitMc.Core.Models;
using TermitMc.Core.Security;

namespace TermitMc.Views;

/// <summary>Window asking what to export and how the passwords go into the file.</summary>
public partial class ExportPasswordDialog : Window
{
    /// <summary>
    /// Both stay at their defaults until OK is pressed, so read them only when ShowDialog returned
    /// true.
    /// </summary>
    public PasswordEncryptionMethod SelectedMethod { get; private set; }

    public ExportScope SelectedScope { get; private set; }

    public ExportPasswordDialog()
    {
        InitializeComponent();
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        SelectedScope = ScopeProfilesRadio.IsChecked == true ? ExportScope.ProfilesOnly
            : ScopeSettingsRadio.IsChecked == true ? ExportScope.SettingsOnly
            : ExportScope.All;
        SelectedMethod = DpapiRadio.IsChecked == true ? PasswordEncryptionMethod.Dpapi
            : PlainRadio.IsChecked == true ? PasswordEncryptionMethod.Plain
            : NoneRadio.IsChecked == true ? PasswordEncryptionMethod.None
            : PasswordEncryptionMethod.Aes;
        DialogResult = true;
    }
}
