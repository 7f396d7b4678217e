using System.Collections.Generic;

namespace IXVEVO.PdsmqManaged.Core.Serialization
{
    /// <summary>The string key/value pairs of an event or a message.</summary>
    public class PdsmqDictionary : Dictionary<string, string>
    {
        /// <summary>Creates an empty dictionary.</summary>
        public PdsmqDictionary()
        {
        }

        /// <summary>Creates a copy of <paramref name="dictionary"/>.</summary>
        public PdsmqDictionary(IDictionary<string, string> dictionary)
            : base(dictionary)
        {
        }
    }
}
