using UnityEngine;

namespace SymeVex.ModularSystemV2
{
    /// <summary>
    /// Shared Global/Group plumbing for the Send/Receive feedback modules: owner
    /// tracking across project migration and key resolution.
    /// </summary>
    public sealed class FeedbackScope
    {
        /// <summary>
        /// Last project found to contain the owner; checked on every call so a move to another
        /// project is noticed.
        /// </summary>
        private UIToolkit.NodeProject cachedProject;

        /// <summary>Process-wide bus key for a channel in the given scope.</summary>
        public string ResolveKey(Module owner, ChannelScope scope, string channel)
        {
            if (scope == ChannelScope.Global)
            {
                // Global keys need no project, so no project lookup is made.
                return FeedbackBus.ComposeKey(scope, null, channel);
            }

            // A failed lookup leaves the GUID null, which makes ComposeKey return null for Group
            // scope.
            TryGetProjectGuid(owner, out string projectGuid);
            return FeedbackBus.ComposeKey(scope, projectGuid, channel);
        }

        /// <summary>
        /// The NodeProject.projectGUID that owns the module, or false if the
        /// module has no owning project (disconnected graph, or not yet
        /// registered in a project's module list). The owning project is cached
        /// and only re-looked-up when the cache misses, so nodes migrated
        /// between composite canvases are picked up on the next call.
        /// </summary>
        public bool TryGetProjectGuid(Module owner, out string projectGuid)
        {
            projectGuid = null;
            if (owner == null)
            {
                return false;
            }

            // The cache is trusted only while that project still lists the module; otherwise it is
            // looked up again.
            if (cachedProject == null || cachedProject.modules == null || !cachedProject.modules.Contains(owner))
            {
                UIToolkit.EdgeManager em = UIToolkit.EdgeManager.instance;
                cachedProject = em != null ? em.FindOwningProject(owner) : null;
            }

            if (cachedProject == null)
            {
                return false;
            }

            projectGuid = cachedProject.projectGUID;
            // A project with an empty GUID counts as having no owner.
            return !string.IsNullOrEmpty(projectGuid);
        }
    }
}
