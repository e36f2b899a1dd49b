/*
 * Edits SSH snippets in a modal window, showing either all of them or only the shared ones plus
 * those of one profile. Edit builds the window, makes sure at least one snippet is listed, selects
 * the first one and returns either a copied list or the list it was given. The form shows one
 * snippet at a time, _current. Change handlers write each field straight into it, and ReadCurrent
 * flushes the form before the selection moves or the list is saved.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TermitMc.Core.Models;

namespace TermitMc.Views;

/// <summary>
/// Редактор быстрых команд: общие (видны на всех профилях) и персональные
/// профиля. Открывается из кнопки сниппетов (полный список с выбором
/// владельца) или из меню профиля (только этот профиль и общие).
/// </summary>
public partial class SnippetEditorWindow : Window
{
    /// <summary>
    /// Вариант владельца в выпадающем списке: «Общий» (<see cref="ProfileId"/>
    /// == null) или конкретный профиль с его цветной полоской — та же личность
    /// профиля, что и в списке.
    /// </summary>
    private sealed class OwnerOption
    {
        public required string Name { get; init; }

        public Brush? Stripe { get; init; }

        public Guid? ProfileId { get; init; }
    }

    /// <summary>
    /// This is the same list object the caller passed, so adding and deleting change it directly.
    /// It also holds snippets hidden by the profile filter, so the saved result keeps them.
    /// </summary>
    private readonly List<SshSnippet> _all;
    private readonly ObservableCollection<SshSnippet> _items;
    private readonly List<OwnerOption> _ownerOptions;
    private SshSnippet? _current;

    /// <summary>Итоговый список сниппетов (заполняется при сохранении).</summary>
    public List<SshSnippet> Result { get; private set; } = [];

    private static OwnerOption SharedOwner(string name) => new() { Name = name };

    private static List<OwnerOption> BuildOwnerOptions(List<SshProfile> profiles, SshProfile? filterProfile)
    {
        var shared = filterProfile is null
            ? "Общий (всем профилям)"
            : "Общий также для этого профиля";
        // The shared option is always first, so SelectItem can use index 0 as its fallback.
        var options = new List<OwnerOption> { SharedOwner(shared) };
        var source = filterProfile is null ? profiles : [filterProfile];
        foreach (var p in source)
        {
            options.Add(new OwnerOption
            {
                Name = p.Name,
                Stripe = ProfileItem.BuildPersonalBrush(p.UserName, p.Host),
                ProfileId = p.Id,
            });
        }

        return options;
    }

    private SnippetEditorWindow(
        List<SshProfile> profiles,
        SshProfile? filterProfile,
        List<SshSnippet> all)
    {
        InitializeComponent();
        _all = all;
        _ownerOptions = BuildOwnerOptions(profiles, filterProfile);
        OwnerCombo.ItemsSource = _ownerOptions;

        // Карточка профиля редактирует свои + общие; полный список — всё.
        _items = new ObservableCollection<SshSnippet>(filterProfile is null
            ? all
            : all.Where(s => s.OwnerProfileId is null
                || s.OwnerProfileId == filterProfile.Id));
        SnippetListBox.ItemsSource = _items;
    }

    /// <summary>
    /// Открывает окно. Возвращает обновлённый полный список (если не
    /// сохранено или нет UI — исходный). <paramref name="filterProfile"/>:
    /// null — полный список сниппетов с выбором владельца;
    /// задан — только его сниппеты плюс общие.
    /// </summary>
    public static List<SshSnippet> Edit(
        Window owner,
        List<SshProfile> profiles,
        List<SshSnippet> snippets,
        SshProfile? filterProfile = null)
    {
        var window = new SnippetEditorWindow(profiles, filterProfile, snippets)
        {
            Owner = owner,
            Title = filterProfile is null
                ? "Быстрые команды (сниппеты)"
                : $"Быстрые команды — «{filterProfile.Name}»",
        };

        // SelectItem below reads _items[0], so an empty filtered view gets a fresh snippet first.
        if (window._items.Count == 0)
        {
            window.AddNew();
        }

        window.SelectItem(window._items[0]);

        // Cancelling returns the list that was passed in, because Result is only filled by the
        // save button.
        return window.ShowDialog() == true ? window.Result : snippets;
    }

    private void AddNew()
    {
        var snippet = new SshSnippet { Name = "Новый сниппет" };
        _all.Add(snippet);
        _items.Add(snippet);
    }

    private void SelectItem(SshSnippet snippet)
    {
        // Flushes the form into the snippet being left. After a delete, _current is null, so
        // nothing is written back.
        if (_current is not null && _items.Contains(_current))
        {
            ReadCurrent();
        }

        // _current switches before the controls are filled, so change handlers raised by these
        // assignments write into the new snippet. OnSnippetSelected then sees the same reference
        // and does nothing.
        _current = snippet;
        SnippetListBox.SelectedItem = snippet;
        NameBox.Text = snippet.Name;
        CommandBox.Text = snippet.Command;
        // Options match on ProfileId, so a shared snippet (null) finds the first option. If
        // nothing matches, the shared option is shown and ReadCurrent later stores null, which
        // makes the snippet shared.
        OwnerCombo.SelectedItem = _ownerOptions.FirstOrDefault(
                o => o.ProfileId == snippet.OwnerProfileId)
            ?? _ownerOptions[0]; // владелец удалён — показываем «Общий».
        UpdateHint();
    }

    /// <summary>Переносит значения полей в выбранный сниппет.</summary>
    private void ReadCurrent()
    {
        if (_current is null || !_items.Contains(_current))
        {
            return;
        }

        _current.Name = NameBox.Text.Trim();
        // Windows line breaks (\r\n) are stored as a single \n.
        _current.Command = CommandBox.Text.Replace("\r\n", "\n");
        _current.OwnerProfileId = (OwnerCombo.SelectedItem as OwnerOption)?.ProfileId;
    }

    private void UpdateHint()
    {
        HintText.Text = _current is null
            ? ""
            : _current.OwnerProfileId is null
                ? "Общий сниппет — виден на карточке всех профилей."
                : "Персональный сниппет — виден только на этой карточке профиля.";
    }

    // ---- обработчики ----

    private void OnSnippetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (SnippetListBox.SelectedItem is SshSnippet snippet
            && !ReferenceEquals(_current, snippet))
        {
            SelectItem(snippet);
        }
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        if (_current is not null && _items.Contains(_current))
        {
            _current.Name = NameBox.Text.Trim();

            // Принудительное обновление строки списка.
            var index = _items.IndexOf(_current);
            // Assigning the item back to its own slot raises a replace notification, and the list
            // box redraws the row with the new name. The selection is set again because the
            // replace can drop it.
            _items[index] = _current;
            SnippetListBox.SelectedItem = _current;
        }
    }

    private void OnCommandChanged(object sender, TextChangedEventArgs e)
    {
        if (_current is not null && _items.Contains(_current))
        {
            _current.Command = CommandBox.Text.Replace("\r\n", "\n");
        }
    }

    private void OnOwnerChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_current is not null && _items.Contains(_current))
        {
            _current.OwnerProfileId = (OwnerCombo.SelectedItem as OwnerOption)?.ProfileId;
            UpdateHint();
        }
    }

    private void OnAddClick(object sender, RoutedEventArgs e)
    {
        AddNew();
        // AddNew appends, so the last item is the snippet just created.
        var added = _items[^1];
        SelectItem(added);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // At least one visible snippet always stays, so the form always has something to show.
        if (_current is null || _items.Count <= 1)
        {
            return; // минимум один сниппет остаётся
        }

        ReadCurrent();
        _all.Remove(_current);
        _items.Remove(_current);
        // Cleared so that SelectItem does not flush the form into the removed snippet.
        _current = null;
        SelectItem(_items[^1]);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        ReadCurrent();
        // Each snippet is copied into a new object, so Result shares no instances with the edited
        // list, and its order follows _all.
        Result = _all.Select(s => new SshSnippet
        {
            Id = s.Id,
            Name = s.Name,
            Command = s.Command,
            OwnerProfileId = s.OwnerProfileId,
        }).ToList();
        // Setting DialogResult closes the window and makes ShowDialog in Edit return true.
        DialogResult = true;
    }
}
