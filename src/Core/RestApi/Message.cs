using System.Collections.Generic;

namespace IXVEVO.PdsmqManaged.Core.RestApi
{
    /// <summary>A message posted to a topic, or the stored message that the server answers with.</summary>
    public class Message
    {
        /// <summary>Creates a message with a <paramref name="body"/> and optional user-defined attributes.</summary>
        public Message(string body, IDictionary<string, string> userDefined)
        {
            Body = body;
            UserDefined = userDefined;
        }

        /// <summary>The serialized body.</summary>
        public string Body { get; private set; }

        /// <summary>The user-defined attributes, or null.</summary>
        public IDictionary<string, string> UserDefined { get; private set; }

        /// <summary>The id the server gave the stored message; null before it is stored.</summary>
        public string Id { get; internal set; }
    }
}
