using System.Collections.Generic;

using Newtonsoft.Json;

namespace IXVEVO.PdsmqManaged.Core.Serialization
{
    /// <summary>Serializes a message's pairs as one flat JSON object.</summary>
    public sealed class JsonSerializer : AbstractSerializer
    {
        /// <summary>Creates a serializer that manages sessions when <paramref name="manageSessionId"/> is true.</summary>
        public JsonSerializer(bool manageSessionId)
            : base(manageSessionId)
        {
        }

        /// <inheritdoc />
        public override string Serialize(IDictionary<string, string> data)
        {
            return JsonConvert.SerializeObject(GetPairs(data));
        }
    }
}
