using IXVEVO.PdsmqManaged.Core.RestApi;

namespace IXVEVO.PdsmqManaged.Core.Client
{
    /// <summary>Creates the client of the PDS server.</summary>
    public static class ClientFactory
    {
        /// <summary>Creates a REST client with <paramref name="options"/>.</summary>
        public static AbstractClient CreateClient(ClientOptions options)
        {
            return new RestClient(options);
        }
    }
}
