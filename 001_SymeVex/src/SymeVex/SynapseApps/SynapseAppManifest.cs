using System;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// synapse-app.json. <c>multiInstance</c> is whether repeated instance creation for this
    /// app gets its own instance by default, and <c>apiVersion</c> is the API version the app
    /// declares. Existing project JSON without these fields still deserializes; they just
    /// stay at their defaults.
    /// </summary>
    [Serializable]
    public sealed class SynapseAppManifest
    {
        /// <summary>
        /// These defaults apply only to fields missing from the JSON; a present but empty value
        /// stays empty.
        /// </summary>
        public string id = "local.synapse-app";
        public string name = "Synapse App";
        public string version = "0.0.1";
        public string entry = "index.html";
        public string[] capabilities = Array.Empty<string>();

        /// <summary>
        /// Stays 0 when the field is absent from the JSON.
        /// </summary>
        public int apiVersion;
        public bool multiInstance;
    }
}
