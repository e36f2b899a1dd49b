/*
 * Passes text through unchanged in both directions and only turns null into an empty string.
 */
namespace TermitMc.Core.Security;

public sealed class PlainPasswordProtector : IPasswordProtector
{
    public string Protect(string plainText)
    {
        return plainText ?? String.Empty;
    }

    public string Unprotect(string cipherText)
    {
        return cipherText ?? String.Empty;
    }
}
