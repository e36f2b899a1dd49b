/*
 * Names the ways a stored password can be encrypted, and the two-way contract that turns plain
 * text into stored text and back.
 */
using System.Text.Json.Serialization;

namespace TermitMc.Core.Security;

/// <summary>
/// Written to and read from JSON by member name.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PasswordEncryptionMethod
{
    Aes,
    Dpapi,
    Plain,
    None
}

public interface IPasswordProtector
{
    string Protect(string plainText);
    string Unprotect(string cipherText);
}
