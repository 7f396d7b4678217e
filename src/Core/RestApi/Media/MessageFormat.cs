namespace IXVEVO.PdsmqManaged.Core.RestApi.Media
{
    /// <summary>The format of a topic's message bodies.</summary>
    public enum MessageFormat
    {
        /// <summary>JSON, sent as application/json.</summary>
        Json
    }
}
