/*
 * Possible answers that a themed dialog's buttons return.
 */
namespace TermitMc.Views
{
    public enum ThemedResult { Ok, Yes, No, Cancel }
}
