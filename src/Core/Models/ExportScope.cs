/*
 * Selects what an export includes: everything, only profiles, or only settings.
 */
namespace TermitMc.Core.Models;

public enum ExportScope
{
    All,
    ProfilesOnly,
    SettingsOnly
}
