using System;
using SymeVex.UIToolkit;

namespace SymeVex.SynapseApps
{
    /// <summary>
    /// The hidden graph an app instance's internal placement targets: a project the host
    /// creates lazily — nothing exists until it is first needed — and deletes on teardown
    /// without a confirmation prompt. Internal placement goes through
    /// <see cref="EdgeManager.SetActiveProjectOverride"/> rather than
    /// <c>NodeProjectManager.SetActiveProject</c>.
    /// </summary>
    public sealed class AppGraphScope
    {
        private readonly string appId;
        private NodeProject project;

        public AppGraphScope(string appId)
        {
            this.appId = appId;
        }

        public NodeProject Project
        {
            get { return project; }
        }

        public bool Exists
        {
            get { return project != null; }
        }

        /// <summary>
        /// Creates the hidden project if it does not exist yet and returns it.
        /// Stamps <c>ownerAppId</c> with this app's id.
        /// </summary>
        public NodeProject EnsureProject()
        {
            if (project != null)
                return project;

            NodeProjectManager manager = EdgeManager.instance?.ProjectManager;
            if (manager == null)
                return null;

            // Created at most once per scope; if the manager is absent nothing is cached and the
            // next call tries again.
            project = manager.CreateHiddenProject("app:" + appId);
            // Stamped right after creation so the project is marked as app-owned from the start.
            project.ownerAppId = appId;
            return project;
        }

        /// <summary>
        /// Installs the app scope as the placement target and returns a token that clears the
        /// override when disposed.
        /// </summary>
        public IDisposable Enter()
        {
            EdgeManager editor = EdgeManager.instance;
            NodeProject scope = EnsureProject();
            // Without an editor or scope the caller still gets a disposable, so using blocks need
            // no null check.
            if (editor == null || scope == null)
                return NoopScope.Instance;

            // Sets a placement override, which is not the same as SetActiveProject, and the
            // returned token clears it.
            editor.SetActiveProjectOverride(scope);
            return new PlacementOverride(editor);
        }

        /// <summary>
        /// Makes the app scope the visible active graph. When the currently active graph is a
        /// user graph, it becomes the scope's parent; when it is itself an app scope, the
        /// existing parent is preserved.
        /// </summary>
        public void Reveal()
        {
            NodeProjectManager manager = EdgeManager.instance?.ProjectManager;
            if (manager == null || project == null)
                return;

            NodeProject current = manager.ActiveProject;
            // Only a user graph becomes the parent, so revealing one app scope from another keeps
            // the original user graph as the way back.
            if (current != null && !current.IsAppScope)
                project.parentProject = current;
            manager.SetActiveProject(project);
        }

        /// <summary>
        /// Moves the active graph off this scope if it is active: prefers the scope's own
        /// parent, then any non-app-scope project; when none exists the active graph is left
        /// as it is. Runs before deleting the scope.
        /// </summary>
        public void EnsureNotActive()
        {
            NodeProjectManager manager = EdgeManager.instance?.ProjectManager;
            if (manager == null || project == null || !ReferenceEquals(manager.ActiveProject, project))
                return;

            NodeProject target = project.parentProject;
            // An app-scope parent is skipped so closing a scope never lands on another hidden app
            // graph.
            if (target == null || target.IsAppScope)
            {
                target = null;
                foreach (NodeProject candidate in manager.Projects)
                {
                    if (candidate != null && !ReferenceEquals(candidate, project) && !candidate.IsAppScope)
                    {
                        target = candidate;
                        break;
                    }
                }
            }

            if (target != null)
                manager.SetActiveProject(target);
        }

        /// <summary>
        /// Deletes the project with no confirmation: the scope is app-owned scratch, not user
        /// work.
        /// </summary>
        public void Dispose()
        {
            if (project == null)
                return;

            // Moves the active graph away before deleting so the manager is not left showing a
            // deleted project.
            EnsureNotActive();

            NodeProjectManager manager = EdgeManager.instance?.ProjectManager;
            if (manager != null)
                manager.DeleteProject(project);

            // Cleared even without a manager, so a later EnsureProject creates a new project.
            project = null;
        }

        private sealed class PlacementOverride : IDisposable
        {
            private EdgeManager edgeManager;

            public PlacementOverride(EdgeManager edgeManager)
            {
                this.edgeManager = edgeManager;
            }

            public void Dispose()
            {
                edgeManager?.ClearActiveProjectOverride();
                // Cleared so a second Dispose does not clear an override installed later by
                // another scope.
                edgeManager = null;
            }
        }

        private sealed class NoopScope : IDisposable
        {
            public static readonly NoopScope Instance = new NoopScope();

            public void Dispose()
            {
            }
        }
    }
}
