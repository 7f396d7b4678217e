using System;

namespace IXVEVO.PdsmqManaged.Extra.Eventing.SessionTracker
{
    /// <summary>A named part of a session that events are stamped with.</summary>
    public class Subsession
    {
        /// <summary>Creates the subsession <paramref name="name"/> begun at <paramref name="startTime"/>.</summary>
        public Subsession(string name, DateTime startTime)
        {
            Name = name;
            StartTime = startTime;
        }

        /// <summary>The subsession's name.</summary>
        public string Name { get; private set; }

        /// <summary>When the subsession began.</summary>
        public DateTime StartTime { get; private set; }

        /// <summary>Returns the name.</summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
