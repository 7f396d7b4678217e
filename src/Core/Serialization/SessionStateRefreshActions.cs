namespace IXVEVO.PdsmqManaged.Core.Serialization
{
    /// <summary>What <see cref="AbstractSerializer.RefreshSessionId"/> does.</summary>
    public enum SessionStateRefreshActions
    {
        /// <summary>Stops the session, so the next message opens a new one numbered from 1.</summary>
        RefreshSessionIdAndResetSequenceNumber
    }
}
