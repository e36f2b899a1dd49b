/*
 * Button sets that a themed message dialog can show.
 */
namespace TermitMc.Views
{
    public enum ThemedButtons { Ok, OkCancel, YesNo, YesNoCancel }
}
