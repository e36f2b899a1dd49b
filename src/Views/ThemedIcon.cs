/*
 * Icons a themed dialog can show, with None for no icon.
 */
namespace TermitMc.Views
{
    public enum ThemedIcon { None, Info, Warning, Error, Question, Success }
}
