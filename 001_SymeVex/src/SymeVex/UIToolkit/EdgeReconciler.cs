/*
 * Applies saved edges to a set of module nodes, retrying until each edge is connected, rejected or
 * reported missing. ReconcileAsync builds a GUID-to-node lookup and runs a first pass. It then
 * retries once per Update frame, while node-creation and port-change events call Signal, which can
 * run a pass at once. TryReconcileAll is the single pass; isReconciling guards it against re-entry
 * and it repeats while dirty is set. The finally block of ReconcileAsync removes the subscriptions
 * and reports whatever is still pending unless the run was canceled.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UIElements;
using SymeVex.ModularSystemV2;

namespace SymeVex.UIToolkit
{
    /// <summary>
    /// Saved edge を project に適用する state machine
    /// OnPortsChanged 通知を契機にして retry を reactive に行う
    /// </summary>
    internal sealed class EdgeReconciler
    {
        private readonly ConnectionManager connectionManager;
        private readonly RestoreReport report;

        /// <summary>
        /// Edges not yet settled. An edge is removed as soon as it reaches Connected, Rejected or
        /// NodeMissing, so this count drives both the frame loop and the unresolved report.
        /// </summary>
        private List<EdgeSaveData> pending;
        /// <summary>
        /// GUID-to-node lookup built once per run from the modules passed in; nodes created later
        /// are subscribed to but never added here.
        /// </summary>
        private Dictionary<string, Node> nodeByGuid;
        /// <summary>
        /// isReconciling blocks re-entry into TryReconcileAll; dirty records that a port change or
        /// node creation arrived, so the running pass loops once more.
        /// </summary>
        private bool isReconciling;
        private bool dirty;

        /// <summary>
        /// Nodes whose OnPortsChanged this instance handles, kept so Unsubscribe can detach every
        /// one of them.
        /// </summary>
        private readonly List<Node> subscribedNodes = new List<Node>();

        public EdgeReconciler(ConnectionManager connectionManager, RestoreReport report)
        {
            this.connectionManager = connectionManager;
            this.report = report;
        }

        /// <summary>
        /// edges を、渡された modules の node を対象に reconcile する
        /// 全て解決に持ち込んだら即返却、`safetyFrames` フレーム以内に解決しきれない場合は未解決として報告する
        /// </summary>
        public async UniTask ReconcileAsync(List<EdgeSaveData> edges, IEnumerable<Module> modules, System.Threading.CancellationToken ct = default, int safetyFrames = 600)
        {
            // Copying means removing settled edges never alters the caller's list; a null edges
            // argument becomes an empty run.
            pending = new List<EdgeSaveData>(edges ?? new List<EdgeSaveData>());
            nodeByGuid = BuildNodeScope(modules);

            // Returning before any subscription is made leaves nothing to unsubscribe.
            if (pending.Count == 0)
            {
                return;
            }

            if (NodeRegistry.instance != null)
            {
                NodeRegistry.instance.OnNodeCreated += OnNodeCreated;
            }
            if (modules != null)
            {
                foreach (var module in modules)
                {
                    Subscribe(module?.GeneratedNode);
                }
            }

            // canceled decides in finally whether leftovers are reported: cancellation drops them
            // silently, while running out of safetyFrames reports each one as unresolved.
            var canceled = false;
            try
            {
                TryReconcileAll();

                var frame = 0;
                // Example: with the default 600, at most 600 one-frame waits follow the first
                // pass, and the loop exits earlier as soon as pending empties.
                while (pending.Count > 0 && frame < safetyFrames)
                {
                    if (ct.IsCancellationRequested)
                    {
                        canceled = true;
                        break;
                    }

                    // SuppressCancellationThrow turns cancellation during the wait into a true
                    // result instead of an exception.
                    canceled = await UniTask.DelayFrame(1, PlayerLoopTiming.Update, ct).SuppressCancellationThrow();
                    if (canceled)
                    {
                        break;
                    }

                    frame++;
                    TryReconcileAll();
                }
            }
            finally
            {
                Unsubscribe();
                if (!canceled)
                {
                    foreach (var edge in pending)
                    {
                        report.UnreconciledEdges.Add(Describe(edge, "unresolved"));
                    }
                }
            }
        }

        // ---------------- subscription ----------------

        private void Subscribe(Node node)
        {
            // Ignoring null and already-subscribed nodes keeps each handler attached once, so one
            // port change signals once.
            if (node == null || subscribedNodes.Contains(node))
            {
                return;
            }
            node.OnPortsChanged += OnPortsChanged;
            subscribedNodes.Add(node);
        }

        private void Unsubscribe()
        {
            if (NodeRegistry.instance != null)
            {
                NodeRegistry.instance.OnNodeCreated -= OnNodeCreated;
            }
            foreach (var node in subscribedNodes)
            {
                if (node != null)
                {
                    node.OnPortsChanged -= OnPortsChanged;
                }
            }
            subscribedNodes.Clear();
        }

        private void OnNodeCreated(NodeBehaviour behaviour, Node node)
        {
            // Nodes created while reconciling are subscribed so their port
            // changes trigger another pass.
            Subscribe(node);
            Signal();
        }

        private void OnPortsChanged(Node node)
        {
            Signal();
        }

        /// <summary>
        /// Flags work first, so a pass that is already running (an event raised from inside
        /// TryConnectEdge) repeats; otherwise a pass runs at once instead of waiting for the next
        /// frame.
        /// </summary>
        private void Signal()
        {
            dirty = true;
            if (!isReconciling)
            {
                TryReconcileAll();
            }
        }

        // ---------------- reconcile ----------------

        private void TryReconcileAll()
        {
            // Re-entrant call: the running pass will see dirty and loop again, so this call does
            // nothing else.
            if (isReconciling)
            {
                dirty = true;
                return;
            }

            isReconciling = true;
            try
            {
                do
                {
                    dirty = false;

                    // Walking backwards lets RemoveAt drop the current edge without shifting the
                    // edges not yet visited.
                    for (var i = pending.Count - 1; i >= 0; i--)
                    {
                        var edge = pending[i];
                        // Any other result leaves the edge in pending for a later pass or frame.
                        switch (connectionManager.TryConnectEdge(edge, nodeByGuid))
                        {
                            case ConnectionManager.EdgeConnectResult.Connected:
                                report.EdgesConnected++;
                                pending.RemoveAt(i);
                                break;
                            case ConnectionManager.EdgeConnectResult.Rejected:
                                report.UnreconciledEdges.Add(Describe(edge, "rejected"));
                                pending.RemoveAt(i);
                                break;
                            case ConnectionManager.EdgeConnectResult.NodeMissing:
                                report.UnreconciledEdges.Add(Describe(edge, "node-missing"));
                                pending.RemoveAt(i);
                                break;
                        }
                    }
                    // port list が静定するまで繰り返す
                } while (dirty && pending.Count > 0);
            }
            finally
            {
                // Resetting in finally keeps an exception from TryConnectEdge from leaving the
                // guard set, which would turn every later call into a no-op.
                isReconciling = false;
            }
        }

        /// <summary>
        /// Modules with no GUID or no generated node are left out; a later module with the same
        /// GUID replaces an earlier one.
        /// </summary>
        private static Dictionary<string, Node> BuildNodeScope(IEnumerable<Module> modules)
        {
            var result = new Dictionary<string, Node>();
            if (modules == null)
            {
                return result;
            }
            foreach (var module in modules)
            {
                var guid = module?.moduleData?.guidStr;
                if (!string.IsNullOrEmpty(guid) && module.GeneratedNode != null)
                {
                    result[guid] = module.GeneratedNode;
                }
            }
            return result;
        }

        /// <summary>
        /// Example: node a port out to node b port in, rejected, gives "a:out -&gt; b:in
        /// (rejected)".
        /// </summary>
        private static string Describe(EdgeSaveData e, string reason)
        {
            return $"{e.fromNodeGUID}:{e.fromPortID} -> {e.toNodeGUID}:{e.toPortID} ({reason})";
        }
    }
}
