using System.Reflection;
using System.Windows;

namespace TermitMc.Views;

public partial class AboutWindow : Window {
  public AboutWindow(Window owner) {
    Owner = owner;

    InitializeComponent();

    // the version is taken from the built assembly
    var version = Assembly.GetExecutingAssembly().GetName().Version;
    // Shows only major.minor.build. A null version renders as "v..".
    VersionText.Text = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
  }
}
