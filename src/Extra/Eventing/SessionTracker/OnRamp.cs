namespace IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker
{
    /// <summary>How the app was entered, for example "launch".</summary>
    public class OnRamp
    {
        /// <summary>Creates the on-ramp <paramref name="action"/>.</summary>
        public OnRamp(string action = "launch")
        {
            Action = action;
        }

        /// <summary>The on-ramp's action.</summary>
        public string Action { get; private set; }

        /// <summary>Returns the action.</summary>
        public override string ToString()
        {
            return Action;
        }
    }
}
