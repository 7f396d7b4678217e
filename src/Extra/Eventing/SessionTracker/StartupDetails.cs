using IXVEVO.PdsmqManaged.Core.Serialization;

namespace IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker
{
    /// <summary>The caller's pairs that the "Self.Activated" event carries.</summary>
    public class StartupDetails
    {
        /// <summary>Creates empty details.</summary>
        public StartupDetails()
        {
            Dictionary = new PdsmqDictionary();
        }

        /// <summary>The pairs, filled by the caller.</summary>
        public PdsmqDictionary Dictionary { get; private set; }
    }
}
