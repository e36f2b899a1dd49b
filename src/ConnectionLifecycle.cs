namespace TermitMc
{
    /// <summary>Lifecycle states of an SSH connection, shown as a status badge.</summary>
    public enum ConnectionLifecycle
    {
        /// <summary>
        /// Closed is the state before connecting and after a deliberate close, while Dropped means
        /// an unexpected loss.
        /// </summary>
        Closed,
        Connecting,
        Connected,
        Dropped
    }
}
