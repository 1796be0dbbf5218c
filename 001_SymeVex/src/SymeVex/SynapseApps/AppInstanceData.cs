using System;
using System.Collections.Generic;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// Per-instance persistence: the app id, the project folder, whether the instance was
    /// running, its saved state, the Rack slot, the stable output identity map, and the
    /// edges stripped at the app boundary.
    /// </summary>
    [Serializable]
    public sealed class AppInstanceData
    {
        public string appId;
        public string projectFolder;
        public bool running;
        public string stateJson;
        /// <summary>
        /// Defaults to slot 1 when the saved data has no slot.
        /// </summary>
        public int slot = 1;
        /// <summary>
        /// Both lists start empty so deserialized data without them never yields null.
        /// </summary>
        public List<OutputIdentity> outputIdentities = new List<OutputIdentity>();
        public List<AppUserEdgeData> userEdges = new List<AppUserEdgeData>();
    }

    /// <summary>One controlConnector/output published by the app: stable key -> node GUID.</summary>
    [Serializable]
    public sealed class OutputIdentity
    {
        public string key;
        public string moduleGuid;

        /// <summary>
        /// Parameterless constructor so serializers can create the object before filling its
        /// fields.
        /// </summary>
        public OutputIdentity() { }

        public OutputIdentity(string key, string moduleGuid)
        {
            this.key = key;
            this.moduleGuid = moduleGuid;
        }
    }

    /// <summary>
    /// An edge stripped at the app boundary: one endpoint is an app-owned node, the other is
    /// a user node. Both endpoints and the owner project scope are kept.
    /// </summary>
    [Serializable]
    public sealed class AppUserEdgeData
    {
        public string fromNodeGuid;
        public string fromPortId;
        public string toNodeGuid;
        public string toPortId;
        /// <summary>
        /// Guid and name are both kept so the owning project can be found again even if one of them
        /// no longer matches.
        /// </summary>
        public string ownerProjectGuid;
        public string ownerProjectName;
    }
}
