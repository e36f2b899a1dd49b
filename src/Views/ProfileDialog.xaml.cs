/*
 * Edits an SSH connection profile in one WPF window and hands it back through Result once
 * DialogResult becomes true. The constructor fills the controls from an existing profile, or sets
 * defaults for a new one, and wires the handlers. Text typed into the host box drives the default
 * name and the coloured stripe. The key area can browse for a key and copy it into ~/.ssh,
 * generate one with ssh-keygen, install it on the server, and test a login. OnSaveClick validates
 * the fields, then writes them into the existing profile object or a new one; the host history
 * lists shown and removed entries for this session.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TermitMc.Core.Models;
using TermitMc.Core.Ssh;

namespace TermitMc.Views;

/// <summary>Диалог создания/редактирования профиля — без помощника, одним окном.</summary>
public partial class ProfileDialog : Window
{
    /// <summary>Заполненный профиль — читается после <c>ShowDialog == true</c>.</summary>
    public SshProfile? Result { get; private set; }

    /// <summary>
    /// When set, this same instance becomes Result, so saving edits the caller's object in place
    /// rather than a copy.
    /// </summary>
    private readonly SshProfile? _existing;
    /// <summary>
    /// While false, every edit of the host text overwrites NameBox with the trimmed host.
    /// </summary>
    private bool _nameManuallyEdited;

    public ProfileDialog(SshProfile? existing)
    {
        // Must run first, because every named control used below exists only after it.
        InitializeComponent();
        _existing = existing;
        Title = existing == null ? "Новый хост" : "Изменить хост";

        if (existing != null)
        {
            NameBox.Text = existing.Name;
            HostBox.Text = existing.Host;
            PortBox.Text = existing.Port.ToString();
            UserBox.Text = existing.UserName;
            PasswordBox.Password = existing.Password;
            KeyPathBox.Text = existing.KeyPath;
            KeyPassBox.Password = existing.KeyPassphrase;
            // A null AuthMode is shown as password mode.
            var mode = existing.AuthMode ?? "password";
            AuthModeCombo.SelectedValue = mode;
            TransportModeCombo.SelectedValue = existing.TransportMode ?? "Auto";
            // The index mapping (0 = null, 1 = true, 2 = false) must match the switch in
            // OnSaveClick.
            RunAsRootCombo.SelectedIndex = existing.RunAsRoot switch { null => 0, true => 1, false => 2 };
            // Пароль есть только в зашифрованном виде, расшифровать его здесь не вышло —
            // подсказка предлагает ввести пароль заново.
            if (string.IsNullOrEmpty(existing.Password) &&
                !string.IsNullOrEmpty(existing.EncryptedPassword))
                ForeignPasswordHint.Visibility = Visibility.Visible;
        }
        else
        {
            // A new profile starts on port 22 with the first authentication entry selected.
            PortBox.Text = "22";
            AuthModeCombo.SelectedIndex = 0;   // пароль
        }

        // Подсказки для выпадающего списка хоста — история из профиля.
        foreach (var suggestion in existing?.HostSuggestions(existing.Host) ?? Array.Empty<string>())
            _hostHistory.Add(suggestion);
        // The list is bound once; later Remove calls update the drop-down through the observable
        // collection.
        HostBox.ItemsSource = _hostHistory;
        // Closes the drop-down at once when the history is empty, so an empty popup is never left
        // open.
        HostBox.DropDownOpened += (_, _) => { if (_hostHistory.Count == 0) HostBox.IsDropDownOpen = false; };

        // Имя по умолчанию совпадает с хостом, пока пользователь явно не задаст другое.
        _nameManuallyEdited = existing != null || NameBox.Text.Trim().Length > 0;
        // Any key press in NameBox counts as a manual edit, including keys that change nothing.
        NameBox.PreviewKeyDown += (_, _) => _nameManuallyEdited = true;
        // Hooked both here and on Loaded, because the inner TextBox may not exist yet; the
        // _hostTextHooked flag keeps it to one subscription.
        HookHostTextChanged();

        // The stripe depends on both login and host, so each box refreshes it.
        UserBox.TextChanged += (_, _) => UpdatePersonalStripe();
        KeyPathBox.TextChanged += (_, _) => RefreshKeyFileHint();

        // Initial refresh, so the stripe and key hint match the loaded values before any edit.
        UpdatePersonalStripe();
        RefreshKeyFileHint();

        // Фокус ставим сами после загрузки: у редактируемого ComboBox — во внутренний TextBox.
        Loaded += (_, _) =>
        {
            // By Loaded the template is applied, so this call hooks the inner TextBox if the
            // constructor's call could not.
            HookHostTextChanged();
            if (existing != null)
                NameBox.Focus();
            else if (HostEdit is { } h)
            {
                // Puts the caret at the end of any prefilled host text so typing appends to it.
                h.Focus();
                h.CaretIndex = h.Text.Length;
            }
            else
                HostBox.Focus();
        };
    }

    /// <summary>Удаление записи истории прямо из выпадающего списка (крестик у строки).</summary>
    private void OnDeleteHostClick(object sender, MouseButtonEventArgs e)
    {
        // Marked handled so the click on the cross neither selects the row nor closes the list.
        e.Handled = true;
        // The host to delete comes from the button's CommandParameter; anything else is ignored.
        if (sender is not Button { CommandParameter: string host })
            return;

        // Typed text and caret are saved before removal, then restored below.
        var typed = HostBox.Text;
        var caret = HostEdit?.SelectionStart;   // Remove сбрасывает текст, курсор надо вернуть

        _hostHistory.Remove(host);
        // Recorded case-insensitively so OnSaveClick can keep this host out of the history.
        _hostRemoved.Add(host);   // запомнить удаление — см. NoteHost ниже

        // Restores the text the user had typed, so deleting a history row does not replace the
        // host being entered.
        HostBox.Text = typed;
        // The caret is clamped to the restored text length.
        if (caret is { } pos && HostEdit is { } h)
            h.CaretIndex = Math.Min(pos, h.Text.Length);
    }

    /// <summary>
    /// Host history shown in the drop-down; it is written to the profile on save.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<string> _hostHistory = [];
    /// <summary>
    /// Hosts deleted in this session. Comparison ignores case, so after removing "srv" a saved host
    /// "SRV" is also treated as removed.
    /// </summary>
    private readonly HashSet<string> _hostRemoved = new(StringComparer.OrdinalIgnoreCase);
    private bool _hostTextHooked;   // TextChanged к внутреннему TextBox — только один раз

    /// <summary>Внутренний TextBox редактируемого ComboBox хоста.</summary>
    private TextBox? HostEdit => HostBox.Template.FindName("PART_EditableTextBox", HostBox) as TextBox;

    /// <summary>Подписаться на изменение текста хоста: имя по умолчанию и полоска фона.</summary>
    private void HookHostTextChanged()
    {
        // Forces the template to build so FindName can return PART_EditableTextBox.
        HostBox.ApplyTemplate();
        // Returns while the inner TextBox is missing, leaving the flag false so a later call can
        // still hook it.
        if (_hostTextHooked || HostEdit is not { } edit)
            return;
        _hostTextHooked = true;
        edit.TextChanged += (_, _) =>
        {
            if (!_nameManuallyEdited)
                NameBox.Text = HostBox.Text.Trim();
            UpdatePersonalStripe();
        };
    }

    // ── полоска фона: цвет зависит от логина и хоста — видно, куда подключаешься.
    private void UpdatePersonalStripe()
    {
        // Uses the same trimmed login and host that OnSaveClick stores.
        PersonalStripe.Background = ProfileItem.BuildPersonalBrush(UserBox.Text.Trim(), HostBox.Text.Trim());
    }

    // ── глаз: показать/скрыть пароль одной и той же кнопкой.
    //    PasswordBox и TextBox с тем же содержимым попеременно сменяют друг друга.
    private string CurrentPassword => PasswordRevealed ? PasswordReveal.Text : PasswordBox.Password;
    private string CurrentKeyPass => KeyPassRevealed ? KeyPassReveal.Text : KeyPassBox.Password;

    /// <summary>
    /// The reveal state is read from visibility, so no separate flag can drift from the screen.
    /// </summary>
    private bool PasswordRevealed => PasswordReveal.Visibility == Visibility.Visible;
    private bool KeyPassRevealed => KeyPassReveal.Visibility == Visibility.Visible;

    private void OnTogglePasswordClick(object sender, RoutedEventArgs e)
    {
        if (!PasswordRevealed)
        {
            // The hidden password is copied into the plain TextBox before the swap, so nothing
            // typed is lost.
            PasswordReveal.Text = PasswordBox.Password;
            PasswordBox.Visibility = Visibility.Collapsed;
            PasswordReveal.Visibility = Visibility.Visible;
            PasswordReveal.Focus();
            PasswordReveal.CaretIndex = PasswordReveal.Text.Length;
            // Full opacity marks the revealed state; 0.55 marks hidden.
            EyeButton.Opacity = 1;
            EyeButton.ToolTip = "Скрыть пароль";
        }
        else
        {
            // Copying back keeps edits made while the password was visible.
            PasswordBox.Password = PasswordReveal.Text;
            PasswordReveal.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Focus();
            EyeButton.Opacity = 0.55;
            EyeButton.ToolTip = "Показать пароль";
        }
    }

    private void OnToggleKeyPassClick(object sender, RoutedEventArgs e)
    {
        if (!KeyPassRevealed)
        {
            // Same swap as the password eye, applied to the key passphrase pair.
            KeyPassReveal.Text = KeyPassBox.Password;
            KeyPassBox.Visibility = Visibility.Collapsed;
            KeyPassReveal.Visibility = Visibility.Visible;
            KeyPassReveal.Focus();
            KeyPassReveal.CaretIndex = KeyPassReveal.Text.Length;
            KeyPassEyeButton.Opacity = 1;
            KeyPassEyeButton.ToolTip = "Скрыть пассфразу";
        }
        else
        {
            // Edits made to the visible passphrase are copied back before hiding it.
            KeyPassBox.Password = KeyPassReveal.Text;
            KeyPassReveal.Visibility = Visibility.Collapsed;
            KeyPassBox.Visibility = Visibility.Visible;
            KeyPassBox.Focus();
            KeyPassEyeButton.Opacity = 0.55;
            KeyPassEyeButton.ToolTip = "Показать пассфразу";
        }
    }

    private void OnCopyPasswordClick(object sender, RoutedEventArgs e)
    {
        // Reads whichever control is visible, so the copy matches what is on screen.
        var text = CurrentPassword;
        if (string.IsNullOrEmpty(text))
            return;
        try { Clipboard.SetText(text); }
        catch (Exception ex) { ShowError("Не удалось скопировать: " + ex.Message); }
    }

    // ── аутентификация: панели пароля и ключа попеременно — видимость считается здесь.
    private void OnAuthModeChanged(object sender, SelectionChangedEventArgs e)
    {
        // "password" shows only the password panel, "key" only the key panel, and "key-password"
        // both; any other value hides both.
        var mode = AuthModeCombo.SelectedValue as string ?? "password";
        var needsPassword = mode == "password" || mode == "key-password";
        var needsKey = mode == "key" || mode == "key-password";
        PasswordSection.Visibility = needsPassword ? Visibility.Visible : Visibility.Collapsed;
        KeySection.Visibility = needsKey ? Visibility.Visible : Visibility.Collapsed;
        // The key hint depends on the mode, so it is recomputed on every change.
        RefreshKeyFileHint();
    }

    /// <summary>
    /// Тип и шифрование выбранного файла ключа — прямо под полем, ещё до первого подключения.
    /// </summary>
    private void RefreshKeyFileHint()
    {
        // Hidden first, so every early return below leaves no stale hint.
        KeyFileHint.Visibility = Visibility.Collapsed;
        var mode = AuthModeCombo.SelectedValue as string ?? "password";
        if (mode != "key" && mode != "key-password")
            return;

        var path = KeyPathBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // Only IsSupported, Hint and HasPassphrase of the result are used here.
        var info = SshKeyFile.Inspect(path);
        if (!info.IsSupported)
        {
            // An unsupported file shows a fixed message naming just the file and leaves the
            // passphrase field's opacity as it was.
            KeyFileHint.Text = $"Не похоже на ключ: {Path.GetFileName(path)}. Выберите файл приватного ключа (PuTTY .ppk, OpenSSH или PEM).";
            KeyFileHint.Visibility = Visibility.Visible;
            return;
        }

        KeyFileHint.Text = info.Hint;
        KeyFileHint.Visibility = Visibility.Visible;
        // Поле пассфразы приглушено, если ключ не зашифрован.
        KeyPassBox.Opacity = info.HasPassphrase ? 1 : 0.55;
    }

    private void OnBrowseKeyClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выбрать приватный ключ",
            Filter = "SSH ключи (*.ppk;*.pem;*.txt;id_rsa;id_ed25519;id_dsa;id_ecdsa)|*.ppk;*.pem;*.txt;id_rsa;id_ed25519;id_dsa;id_ecdsa|Все файлы (*.*)|*.*",
            CheckFileExists = true,
        };
        // Passing this as owner keeps the file dialog modal to the profile window.
        if (dialog.ShowDialog(this) == true)
        {
            // Receives either the original path or the path of the copy in ~/.ssh.
            KeyPathBox.Text = MaybeImportKey(dialog.FileName);
            RefreshKeyFileHint();
        }
    }

    /// <summary>
    /// Если выбран ключ не из ~/.ssh, предложить скопировать его в ~/.ssh,
    /// чтобы он не потерялся вместе с исходной папкой.
    /// </summary>
    private string MaybeImportKey(string selected)
    {
        // ~/.ssh under the user profile folder; the same directory is used by key generation.
        var sshDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");

        // уже лежит в ~/.ssh — не трогаем
        if (Path.GetDirectoryName(selected)?.Equals(sshDir, StringComparison.OrdinalIgnoreCase) == true)
            return selected;

        // Created before the name check, so the copy has a target even on a first run.
        Directory.CreateDirectory(sshDir);

        // имя копии — по хосту профиля, а если хост не задан — имя исходного файла
        var identity = HostBox.Text.Trim();
        // Example: host "srv:2222" gives "srv_2222" on Windows, where ':' is not allowed in file
        // names.
        var baseName = SanitizeFileName(identity.Length > 0 ? identity : Path.GetFileName(selected));
        var candidate = Path.Combine(sshDir, baseName);
        // A key already there under that name stays: the copy takes the next free name.
        if (File.Exists(candidate))
            candidate = FindNextKeyPath(sshDir, baseName);

        var result = ThemedMessageBox.Show(this,
            $"Файл ключа лежит вне папки {sshDir} и может потеряться " +
            $"(например, при очистке временных файлов).\n\n" +
            $"Скопировать его в {sshDir} как:\n  {Path.GetFileName(candidate)}\n" +
            $"и использовать копию?",
            "Импорт ключа", ThemedIcon.Question, ThemedButtons.YesNo);
        // On refusal the original path is kept and nothing is copied.
        if (result != ThemedResult.Yes)
            return selected;

        try
        {
            // The name is free, so no key in ~/.ssh is replaced.
            File.Copy(selected, candidate, overwrite: false);
            return candidate;
        }
        catch (Exception ex)
        {
            // On a failed copy the original path is returned, so the profile still points at a
            // key.
            ShowError("Не удалось скопировать ключ: " + ex.Message);
            return selected;
        }
    }

    private static string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder();
        foreach (var ch in name)
            sb.Append(invalid.Contains(ch) ? '_' : ch);
        var result = sb.ToString().Trim();
        // A name that is empty after trimming becomes "id_rsa".
        return result.Length > 0 ? result : "id_rsa";
    }

    /// <summary>
    /// Сформировать ed25519-ключ в ~/.ssh через ssh-keygen; если id_ed25519 уже есть —
    /// с согласия пользователя взять первое свободное имя id_ed25519_N.
    /// </summary>
    private void OnGenerateKeyClick(object sender, RoutedEventArgs e)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        Directory.CreateDirectory(dir);
        // The default target is id_ed25519 in ~/.ssh.
        var path = Path.Combine(dir, "id_ed25519");

        if (File.Exists(path))
        {
            var existsResult = ThemedMessageBox.Show(this,
                $"Ключ «{path}» уже существует.\n\nСоздать ключ с новым именем (id_ed25519_1)?",
                "Генерация ключа", ThemedIcon.Question, ThemedButtons.YesNo);
            if (existsResult != ThemedResult.Yes)
                return;
            // Consent given: takes the first free suffix, such as id_ed25519_1 or id_ed25519_2.
            path = FindNextKeyPath(dir, "id_ed25519");
        }

        try
        {
            // ssh-keygen options: -t sets the key type, -f the output file, and -N the new
            // passphrase, here empty, so the key is unencrypted.
            var psi = new ProcessStartInfo("ssh-keygen", $"-t ed25519 -f \"{path}\" -N \"\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Process.Start may return null, which is reported without waiting.
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                ShowError("Не удалось запустить ssh-keygen.");
                return;
            }

            // ВАЖНО: ReadToEnd() ДО WaitForExit() — сначала читаем, потом ждём.
            // Обратный порядок — дедлок при выводе больше буфера пайпа (~4 КБ).
            var stdout = proc.StandardOutput.ReadToEnd();
            var stderr = proc.StandardError.ReadToEnd();
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                // stderr is preferred for the message; stdout is used when stderr is blank.
                ShowError("ssh-keygen: " + (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim());
                return;
            }

            // Assigning the path also fires TextChanged, which refreshes the key hint.
            KeyPathBox.Text = path;

            // Публичная часть — в буфер обмена, чтобы можно было тут же положить на сервер.
            var pubPath = path + ".pub";
            try
            {
                // Only the trimmed text of the public key file goes to the clipboard.
                if (File.Exists(pubPath))
                    Clipboard.SetText(File.ReadAllText(pubPath).Trim());
            }
            catch { /* буфер занят — пропускаем, файл остаётся */ }

            ThemedMessageBox.Show(this,
                $"Ключ создан:\n  {path}\n  {pubPath}\n\n" +
                "Публичная часть скопирована в буфер обмена — положите её на сервер в ~/.ssh/authorized_keys.",
                "Ключ создан", ThemedIcon.Info, ThemedButtons.Ok);
        }
        catch (Exception ex)
        {
            ShowError("Не удалось сформировать ключ: " + ex.Message);
        }
    }

    private static string FindNextKeyPath(string dir, string baseName)
    {
        // Tries suffixes _1 to _99, returning the first path that does not exist.
        for (var i = 1; i < 100; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName}_{i}");
            if (!File.Exists(candidate))
                return candidate;
        }
        // If all 99 are taken, the current tick count makes the name unique.
        return Path.Combine(dir, $"{baseName}_{DateTime.Now.Ticks}");
    }

    /// <summary>
    /// async void because it is an event handler; its awaited work sits inside try/catch.
    /// </summary>
    private async void OnInstallKeyToServerClick(object sender, RoutedEventArgs e)
    {
        HideError();
        var host = HostBox.Text.Trim();
        var userName = UserBox.Text.Trim();
        if (host.Length == 0 || userName.Length == 0)
        {
            ShowError("Заполните хост и логин, чтобы установить ключ на сервер.");
            return;
        }
        // Unlike test and save, a bad port here quietly falls back to 22 instead of showing an
        // error.
        if (!int.TryParse(PortBox.Text, out var port) || port < 1 || port > 65535)
            port = 22;

        var keyPath = KeyPathBox.Text.Trim();
        // Example: "~/.ssh/id_ed25519" becomes "~/.ssh/id_ed25519.pub"; a path already ending in
        // .pub is kept; a blank path gives "", which File.Exists reports as missing.
        var pubPath = ToPubPath(keyPath);

        if (!File.Exists(pubPath))
        {
            var genResult = ThemedMessageBox.Show(this,
                "Сначала нужен ключ. Сформировать его сейчас?",
                "Установка ключа на сервер", ThemedIcon.Question, ThemedButtons.YesNo);
            if (genResult != ThemedResult.Yes)
                return;
            // Runs the generate handler synchronously; it sets KeyPathBox only on success, so the
            // path is read again afterwards.
            OnGenerateKeyClick(sender, e);
            keyPath = KeyPathBox.Text.Trim();
            pubPath = ToPubPath(keyPath);
            // Generation was declined or failed, so there is still no public key to install.
            if (!File.Exists(pubPath))
                return;
        }

        // A null answer means the prompt was cancelled, and the action ends.
        var password = PasswordPromptWindow.Ask(this,
            "Установка ключа на сервер",
            $"Пароль для {userName}@{host} (нужен один раз, для добавления ключа):",
            hint: "После установки вход будет только по ключу.");
        if (password == null)
            return;

        try
        {
            // Disabled for the whole await so a second click cannot start a parallel install.
            InstallKeyToServerButton.IsEnabled = false;
            InstallKeyToServerButton.Opacity = 0.3;
            // Чтобы новый статус успел отрисоваться до блокирующей TCP-операции.
            await Application.Current.Dispatcher.InvokeAsync(() => { });

            // An empty error string means success; any other text is shown to the user.
            var error = await SshKeyInstaller.InstallWithPasswordAsync(host, port, userName, password, pubPath);
            if (error.Length > 0)
            {
                ShowError("Не удалось установить ключ: " + error);
                return;
            }

            var switchResult = ThemedMessageBox.Show(this,
                $"Ключ установлен на {userName}@{host}!\n\n" +
                "Теперь можно входить без пароля. Переключить этот профиль на «Ключ»?",
                "Ключ установлен", ThemedIcon.Info, ThemedButtons.YesNo);
            if (switchResult == ThemedResult.Yes)
            {
                // Путь — ровно тот ключ, чья публичная часть только что установлена.
                AuthModeCombo.SelectedValue = "key";
                // The path is set again after switching mode, because the user may have edited the
                // box during the await. The private key is the .pub path without its ending.
                KeyPathBox.Text = pubPath[..^".pub".Length];
            }
        }
        catch (Renci.SshNet.Common.SshAuthenticationException)
        {
            // Authentication failure gets its own message asking the user to check the password.
            ShowError("Не удалось пройти аутентификацию. Проверьте пароль.");
        }
        catch (Exception ex)
        {
            ShowError("Ошибка установки ключа: " + ex.Message);
        }
        finally
        {
            // Runs on every exit, including early returns inside try, so the button always comes
            // back at opacity 0.6.
            InstallKeyToServerButton.IsEnabled = true;
            InstallKeyToServerButton.Opacity = 0.6;
        }
    }

    private static string ToPubPath(string keyPath)
    {
        if (string.IsNullOrWhiteSpace(keyPath))
            return "";
        return keyPath.EndsWith(".pub", StringComparison.OrdinalIgnoreCase) ? keyPath : keyPath + ".pub";
    }

    /// <summary>
    /// Пробное подключение прямо по текущим полям — без сохранения, через
    /// <see cref="SshAuth.BuildConnectionInfo"/>.
    /// </summary>
    private async void OnTestConnectionClick(object sender, RoutedEventArgs e)
    {
        HideError();
        var host = HostBox.Text.Trim();
        var userName = UserBox.Text.Trim();
        if (host.Length == 0 || userName.Length == 0)
        {
            ShowError("Заполните хост и логин, чтобы проверить вход.");
            return;
        }
        // Unlike key installation, the test rejects an invalid port instead of assuming 22.
        if (!int.TryParse(PortBox.Text, out var port) || port < 1 || port > 65535)
        {
            ShowError("Порт должен быть числом от 1 до 65535.");
            return;
        }

        var authMode = AuthModeCombo.SelectedValue as string ?? "password";
        // Key modes need a key path before any connection is tried.
        if ((authMode == "key" || authMode == "key-password") &&
            string.IsNullOrWhiteSpace(KeyPathBox.Text.Trim()))
        {
            ShowError("Укажите путь к приватному ключу.");
            return;
        }

        // Values are read on the UI thread, because WPF controls cannot be read from the Task.Run
        // thread below.
        var password = CurrentPassword;
        var keyPath = KeyPathBox.Text.Trim();
        var keyPass = CurrentKeyPass;

        TestConnectionButton.IsEnabled = false;
        TestConnectionButton.Content = "Проверяю…";
        TestConnectionButton.Opacity = 0.5;
        // Yields once to the dispatcher so the "Проверяю…" label is drawn before the connection
        // starts.
        await Application.Current.Dispatcher.InvokeAsync(() => { });

        string? failure = null;
        try
        {
            // Connecting on a worker thread keeps the window responsive during the network round
            // trip.
            await Task.Run(() =>
            {
                using var client = new Renci.SshNet.SshClient(
                    SshAuth.BuildConnectionInfo(host, port, userName,
                        authMode, password, keyPath, keyPass));
                // A successful connect and disconnect is the whole test; nothing is run on the
                // server.
                client.Connect();
                client.Disconnect();
            });
        }
        catch (Renci.SshNet.Common.SshAuthenticationException)
        {
            // The message depends on the mode: key modes point at the key and the install button,
            // password mode at the credentials.
            failure = authMode == "key" || authMode == "key-password"
                ? "Сервер не принял ключ. Проверьте логин и путь к ключу — либо установите ключ на сервер кнопкой ниже."
                : "Неверные логин или пароль.";
        }
        catch (SocketException ex)
        {
            // Socket errors are reported as an unreachable host.
            failure = "Хост недоступен: " + ex.Message;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
        }
        finally
        {
            // The button is restored before any error is shown, whatever the outcome.
            TestConnectionButton.IsEnabled = true;
            TestConnectionButton.Content = "Проверить вход…";
            TestConnectionButton.Opacity = 1;
        }

        if (failure != null)
        {
            ShowError("Вход не удался: " + failure);
            return;
        }

        var saveResult = ThemedMessageBox.Show(this,
            $"Вход прошёл успешно: {userName}@{host}!\n\nСохранить профиль?",
            "Проверка входа", ThemedIcon.Info, ThemedButtons.YesNo);
        // Saving reuses OnSaveClick, which validates again and closes the dialog on success.
        if (saveResult == ThemedResult.Yes)
            OnSaveClick(sender, e);
    }

    // ── PreviewTextInput режет нецифровой ввод в PortBox до попадания символа в текст.
    private void OnPortPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any non-digit character cancels the input; the port range is checked only on save or
        // test.
        e.Handled = !e.Text.All(char.IsDigit);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        HideError();
        var host = HostBox.Text.Trim();
        var userName = UserBox.Text.Trim();
        if (host.Length == 0)
        {
            ShowError("Укажите хост.");
            return;
        }
        if (userName.Length == 0)
        {
            ShowError("Укажите логин.");
            return;
        }
        if (!int.TryParse(PortBox.Text, out var port) || port < 1 || port > 65535)
        {
            ShowError("Порт должен быть числом от 1 до 65535.");
            return;
        }

        var authMode = AuthModeCombo.SelectedValue as string ?? "password";
        var keyPath = KeyPathBox.Text.Trim();
        if ((authMode == "key" || authMode == "key-password") &&
            string.IsNullOrWhiteSpace(keyPath))
        {
            ShowError("Укажите путь к приватному ключу.");
            return;
        }

        // For an edited profile this writes into the caller's object directly.
        Result = _existing ?? new SshProfile();
        // A blank name falls back to the host.
        Result.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? host : NameBox.Text.Trim();
        Result.Host = host;
        Result.Port = port;
        Result.UserName = userName;
        // The password is stored in every mode, while key path and passphrase are cleared unless a
        // key mode is chosen.
        Result.Password = CurrentPassword;
        Result.AuthMode = authMode;
        Result.KeyPath = authMode == "key" || authMode == "key-password"
            ? keyPath : "";
        Result.KeyPassphrase = authMode == "key" || authMode == "key-password"
            ? CurrentKeyPass : "";
        Result.TransportMode = TransportModeCombo.SelectedValue as string ?? "Auto";
        // Inverse of the constructor's mapping; an unexpected index gives null.
        Result.RunAsRoot = RunAsRootCombo.SelectedIndex switch
        {
            1 => true,
            2 => false,
            _ => null,
        };

        // История — то, что осталось в списке после удалений в этом сеансе.
        Result.HostHistory = _hostHistory.Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
        // Удалённый в этом сеансе хост не должен вернуться в историю через NoteHost.
        if (!_hostRemoved.Contains(host))
            Result.NoteHost(host);
        else if (Result.HostHistory.Count == 0)
            Result.HostHistory = null;   // пустой список → null

        // Setting DialogResult closes the window and makes ShowDialog return true, the signal for
        // callers to read Result.
        DialogResult = true;
    }

    private void ShowError(string message)
    {
        // All messages share one text block, so each new error replaces the last one.
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        // Called at the start of each action so an old error does not stay next to a new result.
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
