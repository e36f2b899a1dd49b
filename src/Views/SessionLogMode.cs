/*
 * Choices for what a session log records: Scrollback or Transcript.
 */
namespace TermitMc.Views
{
    public enum SessionLogMode { Scrollback, Transcript }
}
