/*
 * Identifies a key file's format, with Unknown for anything unrecognized.
 */
namespace TermitMc.Core.Ssh;

public enum SshKeyFormat
{
    PuTTY,
    OpenSsh,
    Pem,
    Unknown
}
