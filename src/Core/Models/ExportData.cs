/*
 * Bundles profiles, snippets and settings into one object and records which password protection
 * was applied, so a reader can pick the matching protector.
 */
using TermitMc.Core.Security;

namespace TermitMc.Core.Models;

public sealed class ExportData
{
    public List<SshProfile> Profiles { get; set; } = new();

    public List<SshSnippet> Snippets { get; set; } = new();

    public AppSettings Settings { get; set; } = new();

    /// <summary>
    /// Алгоритм, которым были зашифрованы пароли в этом файле.
    /// </summary>
    public PasswordEncryptionMethod EncryptPasswordAlgorithm { get; set; } = PasswordEncryptionMethod.Dpapi;
}
