/*
 * A modal dialog for choosing one shared snippet and the SSH profiles to run it on. Ask builds the
 * window, shows it modally, and returns the chosen snippet and checked profiles, or null and an
 * empty list if the dialog is not confirmed. The constructor wraps each profile in a ServerOption
 * and subscribes to its change event, so every checkbox toggle refreshes the run button.
 * OnRunClick copies the selection into Snippet and SelectedProfiles before setting DialogResult,
 * which closes the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TermitMc.Core.Models;


namespace TermitMc.Views;

/// <summary>
/// Окно «Farm-запуск команды на N серверах»: одна команда, список серверов с
/// чекбоксами и превью команды. Закрывается с результатом —
/// выбранные сниппет и профили.
/// </summary>
public partial class FarmRunWindow : Window
{
    /// <summary>
    /// Built once in the constructor in profile order; the bulk-selection handlers, UpdateRunButton
    /// and OnRunClick all read this list.
    /// </summary>
    private readonly List<ServerOption> _servers;

    /// <summary>Выбранные пользователем серверы (в порядке отображения).</summary>
    public List<SshProfile> SelectedProfiles { get; private set; } = new();

    private FarmRunWindow(
        List<SshSnippet> sharedSnippets,
        List<SshProfile> profiles,
        IReadOnlySet<Guid> activeIds)
    {
        InitializeComponent();

        SnippetCombo.ItemsSource = sharedSnippets;

        _servers = profiles.Select(p => new ServerOption
        {
            Profile = p,
            Stripe = ProfileItem.BuildPersonalBrush(p.UserName, p.Host),
            IsActive = activeIds.Contains(p.Id),
        }).ToList();
        ServersList.ItemsSource = _servers;
        // Each option's change event calls UpdateRunButton, so a single checkbox click in the list
        // updates the button label and enabled state.
        foreach (var s in _servers)
            s.PropertyChanged += (_, _) => UpdateRunButton();

        // With no snippets the combo stays unselected, so the run button stays disabled.
        if (sharedSnippets.Count > 0)
            SnippetCombo.SelectedIndex = 0;
        // Options start checked, so with a snippet selected and three profiles the button first
        // reads as a run on 3 servers.
        UpdateRunButton();
    }

    /// <summary>Запустить Farm-окно: (сниппет, выбранные профили), либо (null, пустой список).</summary>
    public static (SshSnippet? Snippet, List<SshProfile> Profiles) Ask(
        Window owner,
        List<SshSnippet> sharedSnippets,
        List<SshProfile> profiles,
        IReadOnlySet<Guid> activeProfileIds)
    {
        var win = new FarmRunWindow(sharedSnippets, profiles, activeProfileIds) { Owner = owner };
        // A cancelled or closed dialog yields false or null, and both count as not confirmed.
        var ok = win.ShowDialog() == true;
        return ok ? (win.Snippet, win.SelectedProfiles) : (null, new List<SshProfile>());
    }

    /// <summary>Выбранный сниппет (null — отменено).</summary>
    public SshSnippet? Snippet { get; private set; }

    // ---------------- обработчики ----------------

    private void OnSnippetChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SnippetCombo.SelectedItem is SshSnippet s)
        {
            // A 200-character command is cut to its first 160 characters plus an ellipsis, and
            // line breaks become spaces so the preview stays on one line.
            var preview = s.Command.Length > 160 ? s.Command[..160] + "…" : s.Command;
            CommandPreview.Text = s.Name + "  →  " + preview.Replace("\r", " ").Replace("\n", " ");
        }
        else CommandPreview.Text = "";
    }

    private void UpdateRunButton()
    {
        var checkedCount = _servers.Count(s => s.IsChecked);
        // Example: with a snippet selected and one checked server the singular label is used, and
        // with zero checked servers the label says nobody is selected.
        RunButton.Content = SnippetCombo.SelectedItem == null ? "Запустить"
            : checkedCount == 0 ? "Запустить (никто не выбран)"
            : checkedCount == 1 ? "Запустить на 1 сервере"
            : $"Запустить на {checkedCount} серверах";
        // Same two conditions as the label: running needs a snippet and at least one checked
        // server.
        RunButton.IsEnabled = SnippetCombo.SelectedItem != null && checkedCount > 0;
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var s in _servers) s.IsChecked = true;
        UpdateRunButton();
    }

    private void OnSelectNoneClick(object sender, RoutedEventArgs e)
    {
        foreach (var s in _servers) s.IsChecked = false;
        UpdateRunButton();
    }

    private void OnSelectActiveClick(object sender, RoutedEventArgs e)
    {
        // Checks exactly the profiles already open in a tab and unchecks all the others.
        foreach (var s in _servers) s.IsChecked = s.IsActive;
        UpdateRunButton();
    }

    private void OnRunClick(object sender, RoutedEventArgs e)
    {
        // Guards against a click with no snippet selected, which leaves the dialog open.
        if (SnippetCombo.SelectedItem is not SshSnippet s) return;
        Snippet = s;
        SelectedProfiles = _servers.Where(x => x.IsChecked).Select(x => x.Profile).ToList();
        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }

    /// <summary>Элемент списка серверов с чекбоксом.</summary>
    private sealed class ServerOption : INotifyPropertyChanged
    {
        public required SshProfile Profile { get; init; }
        public string Name => Profile.Name;
        public string HostInfo => $"{Profile.UserName}@{Profile.Host}";
        public Brush? Stripe { get; init; }
        /// <summary>Уже открыт в одной из вкладок окна — для кнопки «Только запущенные».</summary>
        public bool IsActive { get; init; }

        /// <summary>
        /// Defaults to true, so every server starts selected.
        /// </summary>
        private bool _isChecked = true;
        public bool IsChecked
        {
            get => _isChecked;
            // Notifies only on an actual change, so a bulk set to an unchanged value raises no
            // event.
            set { if (_isChecked != value) { _isChecked = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
