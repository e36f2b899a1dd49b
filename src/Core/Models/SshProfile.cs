/*
 * Describes one SSH connection and remembers recently typed hosts. Secrets persist only as the
 * Encrypted strings, since System.Text.Json skips Password and KeyPassphrase and writes
 * HostHistory only when it is not null. NoteHost keeps the history newest first, unique regardless
 * of case and at most 12 long, and HostSuggestions merges the current host with it.
 */
using System.Text.Json.Serialization;

namespace TermitMc.Core.Models;

public class SshProfile
{
    /// <summary>
    /// Each new instance gets a random Id, which a stored value replaces on deserialization.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Name { get; set; } = "";

    public string Host { get; set; } = "";

    public int Port { get; set; } = 22;

    public string UserName { get; set; } = "";

    public string EncryptedPassword { get; set; } = "";

    public string AuthMode { get; set; } = "password";

    public string KeyPath { get; set; } = "";

    public string EncryptedKeyPassphrase { get; set; } = "";

    public string TransportMode { get; set; } = "Auto";

    public bool? RunAsRoot { get; set; }

    [JsonIgnore]
    public string Password { get; set; } = "";

    [JsonIgnore]
    public string KeyPassphrase { get; set; } = "";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? HostHistory { get; set; }

    /// <summary>
    /// Запомнить введённый хост, чтобы не пришлось вводить в следующий раз.
    /// Дублирующиеся перемещаются в начало.
    /// </summary>
    public void NoteHost(string? host)
    {
        var value = host?.Trim();
        if (String.IsNullOrEmpty(value))
        {
            return;
        }

        HostHistory ??= new List<string>();
        // Removing case-insensitive matches before inserting moves a repeat to the front with the
        // newest spelling, so ["a", "B"] followed by NoteHost("b") gives ["b", "a"].
        HostHistory.RemoveAll(x => String.Equals(x, value, StringComparison.OrdinalIgnoreCase));
        HostHistory.Insert(0, value);
        if (HostHistory.Count > MaxHostHistory)
        {
            // Entries past 12 are cut from the end, which drops the oldest.
            HostHistory.RemoveRange(MaxHostHistory, HostHistory.Count - MaxHostHistory);
        }
    }

    /// <summary>
    /// Список для подсказок. Текущий хост первым, ниже история.
    /// </summary>
    public IReadOnlyList<string> HostSuggestions(string? currentHost)
    {
        var all = new List<string>();
        // The current host goes first, blanks and case-insensitive repeats are skipped, and
        // HostHistory itself is left unchanged.
        Add(currentHost);
        foreach (var item in HostHistory ?? new List<string>())
        {
            Add(item);
        }

        return all;

        void Add(string? value)
        {
            var host = value?.Trim();
            if (!String.IsNullOrEmpty(host) &&
                !all.Contains(host, StringComparer.OrdinalIgnoreCase))
            {
                all.Add(host);
            }
        }
    }

    public const int MaxHostHistory = 12;
}
