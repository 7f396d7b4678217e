using System;

namespace IXVEVO.PdsmqManaged.Core.Client
{
    /// <summary>What a client tells the PDS server about the app, and where that server is.</summary>
    public sealed class ClientOptions
    {
        /// <summary>Creates the options of an app's client.</summary>
        public ClientOptions(string appName, string appVersion, string authToken, string appDeployedId)
        {
            AppName = appName;
            AppVersion = appVersion;
            AuthToken = authToken;
            AppDeployedId = appDeployedId;
            ServerUrl = new Uri("http://localhost:8080/");
        }

        /// <summary>The app's name.</summary>
        public string AppName { get; private set; }

        /// <summary>The app's version.</summary>
        public string AppVersion { get; private set; }

        /// <summary>The bearer token; none is sent when empty.</summary>
        public string AuthToken { get; private set; }

        /// <summary>The id of the app's deployment.</summary>
        public string AppDeployedId { get; private set; }

        /// <summary>The PDS server's base address.</summary>
        public Uri ServerUrl { get; set; }
    }
}
