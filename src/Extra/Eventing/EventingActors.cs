using IXVEVO.PdsmqManaged.Extra.Eventing.EventingObjects;
using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

namespace IXVEVO.PdsmqManaged.Extra.Eventing
{
    /// <summary>The events of the actors that the tracker reports on.</summary>
    public static class EventingActors
    {
        private const string KeyOnRamp = "onramp";

        /// <summary>Events of the tracked app.</summary>
        public static class EventingApp
        {
            /// <summary>"App.Started": a session opened.</summary>
            public static EventingEvent Started(OnRamp onRamp)
            {
                return WithOnRamp("App.Started", onRamp);
            }

            /// <summary>"App.Stopped": the session was stopped.</summary>
            public static EventingEvent Stopped(OnRamp onRamp)
            {
                return WithOnRamp("App.Stopped", onRamp);
            }

            /// <summary>"App.Expired": the session timed out.</summary>
            public static EventingEvent Expired(OnRamp onRamp)
            {
                return WithOnRamp("App.Expired", onRamp);
            }

            /// <summary>"App.Displayed": a screen was shown.</summary>
            public static EventingEvent Displayed(EventingScreen screen)
            {
                var @event = new EventingEvent("App.Displayed");
                @event.Dictionary["screen"] = screen.Name;
                return @event;
            }
        }

        /// <summary>Events of the tracker itself.</summary>
        public static class EventingSelf
        {
            /// <summary>"Self.Activated": tracking started, with the on-ramp and the details when given.</summary>
            public static EventingEvent Activated(OnRamp onRamp, StartupDetails details)
            {
                var @event = onRamp == null ? new EventingEvent("Self.Activated") : WithOnRamp("Self.Activated", onRamp);
                if (details != null)
                {
                    foreach (var pair in details.Dictionary)
                    {
                        @event.Dictionary[pair.Key] = pair.Value;
                    }
                }

                return @event;
            }

            /// <summary>"Self.Terminated": tracking ended.</summary>
            public static EventingEvent Terminated()
            {
                return new EventingEvent("Self.Terminated");
            }
        }

        private static EventingEvent WithOnRamp(string name, OnRamp onRamp)
        {
            var @event = new EventingEvent(name);
            @event.Dictionary[KeyOnRamp] = onRamp.ToString();
            return @event;
        }
    }
}
