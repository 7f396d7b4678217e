using System;
using System.Globalization;

using IXVEVO.PdsmqManaged.Core.Serialization;
using IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker;

namespace IXVEVO.PdsmqManaged.Extra.Eventing
{
    /// <summary>A usage event: its name under "event" and its pairs.</summary>
    public class EventingEvent
    {
        private const string KeyEvent = "event";

        /// <summary>Creates the event <paramref name="name"/>, for example "App.Started".</summary>
        public EventingEvent(string name)
        {
            Dictionary = new PdsmqDictionary();
            Dictionary[KeyEvent] = name;
        }

        /// <summary>The event's name and pairs.</summary>
        public PdsmqDictionary Dictionary { get; private set; }

        /// <summary>Returns a copy that carries <paramref name="subsession"/> and the time it is stamped.</summary>
        public EventingEvent StampEvent(Subsession subsession)
        {
            var stamped = new EventingEvent(ToString());
            foreach (var pair in Dictionary)
            {
                stamped.Dictionary[pair.Key] = pair.Value;
            }

            stamped.Dictionary["subsession"] = subsession.Name;
            stamped.Dictionary["subsession_start"] = subsession.StartTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            stamped.Dictionary["timestamp"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            return stamped;
        }

        /// <summary>Returns the event's name.</summary>
        public override string ToString()
        {
            return Dictionary[KeyEvent];
        }
    }
}
