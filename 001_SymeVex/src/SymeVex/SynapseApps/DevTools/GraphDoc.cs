/*
 * Reads and applies a graph description: a JSON document of named nodes, their type, member
 * values, unconnected input values and wires written as "node.port -> node.port" text. Read walks
 * one scope's project, keys every module by its handle or by "@guid", and emits the nodes and
 * every wire whose two ends both have keys. Apply parses and validates the whole document first,
 * collecting every problem and throwing before any change. It then plans which nodes to create and
 * delete and which wires to connect and disconnect, and returns that plan alone on a dry run.
 * Otherwise it edits the graph under an EdgeManager project override that is always cleared,
 * recording per-item failures instead of stopping. Wires are compared only by their text, so Read,
 * the parser and the planner must all format them identically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using Module = SymeVex.ModularSystemV2.Module;
using SymeVex.UIToolkit;
using UnityEngine;
using UnityEngine.UIElements;

namespace SymeVex.SynapseApps.DevTools
{
    /// <summary>
    /// <para>
    /// <b>The human in the loop.</b>
    /// </para>
    /// <para>
    /// <see cref="GraphOps"/> is imperative — <c>graph_disconnect</c> then <c>graph_connect</c> then
    /// <c>graph_set</c>, each its own event. <see cref="Apply"/> is declarative: a small JSON
    /// document — nodes, the wires between them, and a handful of initial values — that the
    /// synapse turns into a real, interactive node graph. So "make a noise synth patched into a
    /// filter" is one document, not fourteen tool calls, and it shows up on the canvas as proper
    /// nodes and editable wires rather than as a blob of code.
    /// </para>
    /// <para>
    /// And the human edits it. A hand opening a generated app sees its structure — every module
    /// the assistant understands is a node on the framework canvas — and can retune it or rewire
    /// it afterwards. Nothing is a black box: the document and the canvas are two views of the
    /// same graph.
    /// </para>
    /// <para>
    /// <b>Addressing.</b> A document can only refer to the nodes it has created under its own
    /// names. Every other node in the graph is named by its guid,
    /// <c>"@3f2b8c0de9254fbd9bce60614ae37e9b"</c>, which <see cref="Read"/> emits, and can be
    /// wired to by that guid.
    /// </para>
    /// <para>
    /// Node keys must match <see cref="HandlePattern"/> — no dots, no spaces: "." is the separator
    /// inside a wire ("lfo.value -> osc.frequency"). A name left on any node — given with its
    /// <c>handle</c> property — is key enough too.
    /// </para>
    /// <para>
    /// <b>Scopes.</b> A top-level <c>scope</c> of <c>"Key/GroupKey"</c> writes the document into an
    /// existing Group's project instead; an empty scope is the whole app.
    /// </para>
    /// <para>
    /// <b>Apply changes the graph as a whole.</b> Named nodes not in the document are deleted; a node
    /// whose type changes is replaced; a wire between the document's nodes that is not listed is
    /// disconnected. <c>dryRun</c> previews without changing anything.
    /// </para>
    /// </summary>
    public static class GraphDoc
    {
        /// <summary>
        /// Marks a node key, wire endpoint or scope segment as a guid rather than a name; the text
        /// after it is compared against GraphOps.ModuleId.
        /// </summary>
        private const string GuidPrefix = "@";
        /// <summary>
        /// Wires are matched as whole strings, so WireSpec.Text and DescribeWire must keep the same
        /// spacing ("a.out -&gt; b.in"); otherwise live and desired wires never match.
        /// </summary>
        private const string WireArrow = "->";
        private const char ScopeSeparator = '/';

        /// <summary>
        /// A letter or underscore first, then letters, digits, underscores or hyphens: "osc_1" and
        /// "lfo-2" pass, while "1osc", "my osc" and "a.b" fail. Dots are excluded because
        /// ParseEndpoint splits at the first dot.
        /// </summary>
        private static readonly Regex HandlePattern = new Regex("^[A-Za-z_][A-Za-z0-9_-]*$");
        /// <summary>
        /// The only keys allowed in a node body; ParseNodes reports any other key as an error.
        /// </summary>
        private static readonly string[] NodeKeys = { "type", "set", "in", "at" };

        /// <summary>
        /// Nodes created without "at" go in one row that starts this far below the lowest placed
        /// node, each one AutoPlaceStepX right of the previous.
        /// </summary>
        private const float AutoPlaceGapY = 80f;
        private const float AutoPlaceStepX = 340f;

        /// <summary>
        /// Only unconnected input ports report a value, since a connected input is driven by its
        /// wire. Module status errors appear here only as warnings.
        /// </summary>
        public static JToken Read(JObject args)
        {
            GraphOps.RequireNotGrouping();
            GraphOps.RequireNotApplyingHistory();
            var scope = args?.Value<string>("scope") ?? "";
            // With createMissing false, a Group that has no child project yields an empty,
            // detached project, so reading it returns no nodes and creates nothing.
            var project = ResolveScope(scope, createMissing: false, out _);
            var warnings = new List<string>();
            var named = ResolveHandles(project, warnings);
            var keys = BuildKeys(project, named);
            // Collected up front so the per-port check in the module loop is a set lookup.
            var connectedInputs = new HashSet<Port>();
            foreach (var conn in project.connections)
            {
                if (conn?.ToPort != null)
                    connectedInputs.Add(conn.ToPort);
            }

            var nodes = new JObject();
            foreach (var module in project.modules)
            {
                // Modules with no generated node or no key are left out of the document;
                // DescribeWire drops their wires as well.
                if (module == null || module.GeneratedNode == null || !keys.TryGetValue(module, out var key))
                    continue;

                var inputs = new JObject();
                module.GeneratedNode.Query<Port>().ForEach(port =>
                {
                    if (port.Direction != PortDirection.Input || connectedInputs.Contains(port))
                        return;
                    // An input whose value ModuleSetterCache cannot read is left out without a
                    // warning.
                    if (ModuleSetterCache.TryReadValue(port.Wrapper, out var value))
                        inputs[port.PortID] = value;
                });

                // TypeKey gives the type name that Apply accepts back, so a document from Read can
                // be applied again.
                var node = new JObject { ["type"] = TypeKey(module) };
                if (inputs.Count > 0)
                    node["in"] = inputs;

                nodes[key] = node;
                if (module is IModuleStatus status && status.HasError)
                    warnings.Add($"nodes.{key}: {status.StatusMessage}");
            }

            var wires = new JArray();
            foreach (var conn in project.connections)
            {
                // A null means one end has no key, so the wire cannot be written in document form
                // and is skipped.
                if (DescribeWire(conn, keys) is string line)
                    wires.Add(line);
            }

            var result = new JObject
            {
                ["scope"] = scope,
                ["nodes"] = nodes,
                ["wires"] = wires
            };
            if (warnings.Count > 0)
                result["warnings"] = new JArray(warnings);
            return result;
        }

        /// <summary>
        /// Work runs in two phases. Validation collects every problem and throws before anything
        /// changes. Editing then records each failed item in the result and carries on.
        /// </summary>
        public static JToken Apply(JObject args)
        {
            GraphOps.RequireNotGrouping();
            GraphOps.RequireNotApplyingHistory();
            // A missing or null dryRun counts as false.
            var dryRun = args?["dryRun"]?.Value<bool?>() ?? false;
            var docArgs = args?["doc"] as JObject;
            if (docArgs == null)
                throw SynapseAppApiException.InvalidParams("'doc' (an object) is required.", "Call graph_read to see the document shape.");

            // A dry run never attaches a child project to a Group. A Group with no child therefore
            // plans against an empty project, and every document node is listed for creation.
            var project = ResolveScope(docArgs.Value<string>("scope") ?? "", createMissing: !dryRun, out var scopeGroup);
            GraphOps.RequireEditable(project);

            var errors = new List<string>();
            var warnings = new List<string>();
            var unmanagedGuids = new List<string>();
            // "@guid" keys are not managed nodes; they go to unmanagedGuids only so their
            // existence can be checked.
            var wanted = ParseNodes(docArgs, errors, unmanagedGuids);
            var desired = ParseWires(docArgs, errors);
            // When two nodes share a handle, only the first keeps it. The later one is treated as
            // unnamed, so it is neither kept nor deleted by name.
            var named = ResolveHandles(project, warnings);

            // Every node of the scope, by guid.
            var byGuid = new Dictionary<string, Module>();
            foreach (var module in project.modules)
            {
                // A module with an empty id cannot be addressed by "@guid".
                if (module != null && !string.IsNullOrEmpty(GraphOps.ModuleId(module)))
                    byGuid[GraphOps.ModuleId(module)] = module;
            }
            // An "@guid" node entry has no effect beyond this existence check; its body is never
            // read.
            foreach (var guid in unmanagedGuids)
            {
                if (!byGuid.ContainsKey(guid))
                    errors.Add($"nodes.{GuidPrefix}{guid}: no node with that guid in the graph.");
            }

            var surviving = new Dictionary<string, Module>();
            var toCreate = new List<NodeSpec>();
            var toDelete = new List<KeyValuePair<string, Module>>();
            // For example, with "osc": {"type": "SineOscillator"} and an existing node named osc
            // of that type, osc survives. If the existing osc has another type, a new osc is
            // queued for creation, and the old one, not being in surviving, is deleted below.
            foreach (var spec in wanted)
            {
                var info = GraphOps.FindNodeInfo(spec.Type);
                if (info == null || info.IsPreset)
                {
                    errors.Add($"nodes.{spec.Handle}: node type '{spec.Type}' is not creatable (see graph_node_types).");
                    continue;
                }

                // A type change replaces the node — there is no converting one module into another.
                if (named.TryGetValue(spec.Handle, out var existing) && MatchesType(existing, info))
                    surviving[spec.Handle] = existing;
                else
                    toCreate.Add(spec);
            }

            // This deletes every named node that does not survive, whether it is missing from the
            // document or its type changed. Unnamed nodes are never deleted.
            foreach (var module in named)
            {
                if (!surviving.ContainsKey(module.Key))
                    toDelete.Add(module);
            }

            // A wire may name only the document's own nodes. A graph node whose name is absent
            // from the document cannot be referenced by that name.
            var specKeys = new HashSet<string>(wanted.Select(spec => spec.Handle));
            foreach (var wire in desired)
            {
                foreach (var endpoint in new[] { wire.From, wire.To })
                {
                    if (endpoint.NodeKey.StartsWith(GuidPrefix, StringComparison.Ordinal))
                    {
                        var guid = endpoint.NodeKey.Substring(GuidPrefix.Length);
                        if (!byGuid.TryGetValue(guid, out var node))
                            errors.Add($"wire '{wire.Text}': no node with guid '{guid}' in the graph.");
                        else if (!string.IsNullOrEmpty(node.moduleData?.handle) && named.ContainsValue(node))
                            errors.Add($"wire '{wire.Text}': that node is named '{node.moduleData.handle}' — refer to it by name.");
                    }
                    else if (!specKeys.Contains(endpoint.NodeKey))
                    {
                        errors.Add($"wire '{wire.Text}': '{endpoint.NodeKey}' is not in 'nodes'.");
                    }
                }
            }

            // Nothing before this point changes the graph, so a rejection leaves it untouched.
            if (errors.Count > 0)
            {
                throw SynapseAppApiException.InvalidParams("The document was rejected; nothing was changed.\n- " + string.Join("\n- ", errors),
                    "Fix the listed entries and apply again.");
            }

            // Keys come from surviving only. Named nodes about to be deleted or replaced therefore
            // fall back to "@guid", and their wires never match the document's text.
            var keys = BuildKeys(project, surviving);

            var desiredWires = new HashSet<string>(desired.Select(wire => wire.Text));
            var liveWires = new Dictionary<string, EdgeConnection>();
            var toDisconnect = new List<KeyValuePair<string, EdgeConnection>>();
            foreach (var conn in project.connections)
            {
                if (DescribeWire(conn, keys) is string line)
                {
                    liveWires[line] = conn;
                    // Only wires between nodes this document owns; the framework's own plumbing
                    // is not the assistant's to remove.
                    var fromModule = (conn.FromPort?.GetBehaviour() as Module);
                    var toModule = (conn.ToPort?.GetBehaviour() as Module);
                    // A wire is removed only when both of its ends are surviving named nodes and
                    // the document omits it. A wire to an unnamed node, or one addressed by guid,
                    // stays even if unlisted.
                    if (surviving.ContainsValue(fromModule) && surviving.ContainsValue(toModule) && !desiredWires.Contains(line))
                        toDisconnect.Add(new KeyValuePair<string, EdgeConnection>(line, conn));
                }
            }
            // This plan compares against wires that exist now, so every wire touching a node still
            // to be created appears here. The editing phase recomputes what is missing after the
            // changes.
            var wiresToAdd = desired.Where(wire => !liveWires.ContainsKey(wire.Text)).ToList();

            // "create" and "connect" are only the plan. A real apply removes them at the end and
            // reports "created" and "connected" with what actually succeeded; "delete" and
            // "disconnect" stay as planned.
            var result = new JObject
            {
                ["dryRun"] = dryRun,
                ["create"] = new JArray(toCreate.Select(spec => spec.Handle)),
                ["delete"] = new JArray(toDelete.Select(pair => pair.Key)),
                ["connect"] = new JArray(wiresToAdd.Select(wire => wire.Text)),
                ["disconnect"] = new JArray(toDisconnect.Select(pair => pair.Key))
            };

            if (dryRun)
            {
                if (warnings.Count > 0)
                    result["warnings"] = new JArray(warnings);
                return result;
            }

            // This map starts with the surviving nodes and gains each successful creation. A node
            // whose creation failed is absent, so its set/in entries are skipped and its wires
            // fail in ResolvePort.
            var modules = new Dictionary<string, Module>(surviving);
            var valuesSet = 0;
            var connected = new JArray();

            var manager = EdgeManager.instance;
            // The override covers every edit below and is cleared in finally, even when an
            // exception that Attempt does not catch escapes.
            manager.SetActiveProjectOverride(project);
            try
            {
                // Deleting before creating means a replaced node's old module is gone before the
                // new one takes its handle, so the scope never holds two nodes with that name.
                foreach (var pair in toDelete)
                    GraphOps.DeleteModule(project, pair.Value);

                // The origin is computed once, before any creation, so all auto-placed nodes share
                // one row.
                var nextPlace = AutoPlaceOrigin(project);
                // `Attempt` keeps one bad node from costing the rest.
                foreach (var spec in toCreate)
                {
                    // With an origin of (100, 500), the first unplaced node goes at (100, 500) and
                    // the second at (440, 500). A node with "at" does not advance the row.
                    var at = spec.At ?? nextPlace;
                    if (spec.At == null)
                        nextPlace.x += AutoPlaceStepX;
                    var capturedSpec = spec;
                    Attempt(errors, $"nodes.{spec.Handle}", () =>
                    {
                        var module = GraphOps.CreateModule(capturedSpec.Type, at);
                        // Storing the handle is what lets later Read and Apply calls recognise
                        // this node by name.
                        module.moduleData.handle = capturedSpec.Handle;
                        modules[capturedSpec.Handle] = module;
                    });
                }

                // Member values are set before any wiring and before input values. Each property
                // is its own Attempt, so one bad value does not block the rest, and valuesSet
                // counts successes from both "set" and "in".
                foreach (var spec in wanted)
                {
                    if (spec.Set != null && modules.TryGetValue(spec.Handle, out var module))
                    {
                        foreach (var prop in spec.Set.Properties())
                        {
                            var captured = prop;
                            if (Attempt(errors, $"nodes.{spec.Handle}.set.{prop.Name}", () => AppApiShared.SetModuleMember(module, captured.Name, captured.Value)))
                                valuesSet++;
                        }
                    }
                }

                // Removing unlisted wires first frees the ports they held before the document's
                // wires are made.
                foreach (var pair in toDisconnect)
                    manager.RemoveConnection(pair.Value);

                // Recomputed after deleting and creating, so new nodes are keyed by handle and
                // wires that already exist are not connected twice.
                var keysNow = BuildKeys(project, modules);
                var wiresNow = new HashSet<string>();
                foreach (var conn in project.connections)
                {
                    if (DescribeWire(conn, keysNow) is string line)
                        wiresNow.Add(line);
                }

                foreach (var wire in desired.Where(wire => !wiresNow.Contains(wire.Text)))
                {
                    var captured = wire;
                    if (Attempt(errors, $"wire '{wire.Text}'", () =>
                    {
                        // The check runs before connecting so a new wire cannot take the place of
                        // one the document also wants. For example, with a single-connection c.in,
                        // "a.out -> c.in" connects and "b.out -> c.in" is then refused, naming the
                        // first.
                        RejectIfDisplacingRequestedWire(captured, modules, byGuid, keysNow, desiredWires);
                        Connect(captured, modules, byGuid);
                    }))
                    {
                        connected.Add(wire.Text);
                    }
                }

                // Input values are set last, after the wires exist.
                foreach (var spec in wanted)
                {
                    if (spec.In != null && modules.TryGetValue(spec.Handle, out var module))
                    {
                        foreach (var prop in spec.In.Properties())
                        {
                            var captured = prop;
                            if (Attempt(errors, $"nodes.{spec.Handle}.in.{prop.Name}", () => SetInput(module, captured)))
                                valuesSet++;
                        }
                    }
                }
            }
            finally
            {
                manager.ClearActiveProjectOverride();
            }

            // Runs only when the scope named a Group, resyncing its boundary ports after its inner
            // graph changed.
            if (scopeGroup != null)
                scopeGroup.SyncBoundaryPorts();

            // Here a module status error counts as an error and makes "ok" false, whereas Read
            // only warns about it.
            foreach (var spec in wanted)
            {
                if (!modules.TryGetValue(spec.Handle, out var module))
                    continue;
                if (module is IModuleStatus status && status.HasError)
                    errors.Add($"nodes.{spec.Handle}: {status.StatusMessage}");
            }

            // Only nodes that were actually created are listed; failed creations appear in
            // "errors" instead.
            result["created"] = new JArray(toCreate.Where(spec => modules.ContainsKey(spec.Handle)).Select(spec => spec.Handle));
            result["connected"] = connected;
            result["valuesSet"] = valuesSet;
            // "ok" can be false while other changes did take effect; the result still lists what
            // was created, connected and set.
            result["ok"] = errors.Count == 0;
            if (errors.Count > 0)
                result["errors"] = new JArray(errors);
            if (warnings.Count > 0)
                result["warnings"] = new JArray(warnings);

            result.Remove("create");
            result.Remove("connect");
            return result;
        }

        // ------------------------------------------------------------------ values

        private static void SetInput(Module module, JProperty property)
        {
            // Looks the port up by name among the module's inputs. Trigger inputs are refused
            // because they carry no value. Any exception type that Attempt catches becomes an
            // entry in the result instead of stopping Apply.
            var port = GraphOps.FindPort(module, property.Name, PortDirection.Input);
            if (port == null)
                throw SynapseAppApiException.NotFound($"input port '{property.Name}' not found.");
            if (port.Wrapper is TriggerInput)
                throw SynapseAppApiException.InvalidParams($"'{property.Name}' is a trigger port; it has no value. Fire it with graph_set instead.");
            GraphOps.SetPortValue(port, property.Value);
        }

        // ------------------------------------------------------------------ reshaping the graph

        /// <summary>
        /// A port that already holds a connection the document asks for cannot take another
        /// one, so a wire that would displace it is refused up front, naming both wires.
        /// </summary>
        private static void RejectIfDisplacingRequestedWire(
            WireSpec wire,
            Dictionary<string, Module> modules,
            Dictionary<string, Module> byGuid,
            Dictionary<Module, string> keys,
            HashSet<string> desired)
        {
            RejectIfFull(ResolvePort(wire.From, PortDirection.Output, modules, byGuid), wire.From, "output", keys, desired);
            RejectIfFull(ResolvePort(wire.To, PortDirection.Input, modules, byGuid), wire.To, "input", keys, desired);
        }

        private static void RejectIfFull(Port port, Endpoint endpoint, string side, Dictionary<Module, string> keys, HashSet<string> desired)
        {
            // A port with room left passes at once. A full port is refused only when one of its
            // current wires is also requested; a full port held by an unlisted wire passes, and
            // CreateConnectionPublic decides.
            if (port.CanAcceptMoreConnections)
                return;
            foreach (var conn in port.Connections)
            {
                var other = DescribeWire(conn, keys);
                if (other != null && desired.Contains(other))
                    throw SynapseAppApiException.InvalidParams($"{side} '{endpoint.NodeKey}.{endpoint.PortId}' cannot take another connection, and the document also asks for '{other}'. Keep only one of them.");
            }
        }

        private static void Connect(WireSpec wire, Dictionary<string, Module> modules, Dictionary<string, Module> byGuid)
        {
            var from = ResolvePort(wire.From, PortDirection.Output, modules, byGuid);
            var to = ResolvePort(wire.To, PortDirection.Input, modules, byGuid);
            // A false result from the EdgeManager is turned into an exception, so Attempt records
            // it against the wire.
            if (!EdgeManager.instance.CreateConnectionPublic(from, to))
                throw SynapseAppApiException.InvalidParams("rejected by validation (incompatible port types, or it would create a cycle).");
        }

        private static Port ResolvePort(Endpoint endpoint, PortDirection direction, Dictionary<string, Module> modules, Dictionary<string, Module> byGuid)
        {
            Module module;
            // A guid key is looked up in byGuid, built before any edits; a name is looked up in
            // modules, which includes nodes created in this run.
            var found = endpoint.NodeKey.StartsWith(GuidPrefix, StringComparison.Ordinal)
                ? byGuid.TryGetValue(endpoint.NodeKey.Substring(GuidPrefix.Length), out module)
                : modules.TryGetValue(endpoint.NodeKey, out module);
            if (!found || module == null)
                throw SynapseAppApiException.NotFound($"node '{endpoint.NodeKey}' does not exist (its creation failed?).");

            var port = GraphOps.FindPort(module, endpoint.PortId, direction);
            if (port == null)
            {
                var side = direction == PortDirection.Output ? "output" : "input";
                throw SynapseAppApiException.NotFound($"{side} port '{endpoint.PortId}' not found on '{endpoint.NodeKey}'.");
            }
            return port;
        }

        /// <summary>
        /// Only these four exception types become error entries; any other propagates out of Apply
        /// after the finally block clears the override.
        /// </summary>
        private static bool Attempt(List<string> errors, string context, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (SynapseAppApiException e)
            {
                errors.Add($"{context}: {e.Message}");
            }
            catch (FormatException e)
            {
                errors.Add($"{context}: {e.Message}");
            }
            catch (InvalidCastException e)
            {
                errors.Add($"{context}: {e.Message}");
            }
            catch (OverflowException e)
            {
                errors.Add($"{context}: {e.Message}");
            }
            return false;
        }

        // ------------------------------------------------------------------ parsing

        private sealed class NodeSpec
        {
            public string Handle;
            public string Type;
            public JObject Set;
            public JObject In;
            /// <summary>
            /// Null means the node is auto-placed in the row that AutoPlaceOrigin starts.
            /// </summary>
            public Vector2? At;
        }

        private sealed class Endpoint
        {
            public string NodeKey;
            public string PortId;
        }

        private sealed class WireSpec
        {
            public Endpoint From;
            public Endpoint To;
            /// <summary>
            /// Whitespace is normalised, so " a.out-&gt;b.in " and "a.out -&gt; b.in" give the same
            /// text, which is used both for removing duplicates and for comparing with live wires.
            /// </summary>
            public string Text => $"{From.NodeKey}.{From.PortId} {WireArrow} {To.NodeKey}.{To.PortId}";
        }

        private static List<NodeSpec> ParseNodes(JObject doc, List<string> errors, List<string> unmanagedGuids)
        {
            var result = new List<NodeSpec>();
            var nodes = doc["nodes"];
            // A missing "nodes" gives an empty list. If no other errors occur, Apply then deletes
            // every named node in the scope.
            if (nodes == null)
                return result;
            if (!(nodes is JObject nodesObject))
            {
                errors.Add("'nodes' must be an object keyed by node name.");
                return result;
            }

            foreach (var property in nodesObject.Properties())
            {
                var key = property.Name;
                if (key.StartsWith(GuidPrefix, StringComparison.Ordinal))
                {
                    unmanagedGuids.Add(key.Substring(GuidPrefix.Length));
                    continue;
                }
                if (!HandlePattern.IsMatch(key))
                {
                    errors.Add($"nodes.{key}: a name must match {HandlePattern} (no dots or spaces).");
                    continue;
                }
                if (!(property.Value is JObject body))
                {
                    errors.Add($"nodes.{key}: must be an object.");
                    continue;
                }
                // Unknown keys are reported but the node is still parsed, so all its problems
                // surface in one rejection.
                foreach (var unknown in body.Properties().Where(p => !NodeKeys.Contains(p.Name)))
                    errors.Add($"nodes.{key}.{unknown.Name}: unknown key (allowed: {string.Join(", ", NodeKeys)}).");

                // A non-string "type" reads as null and is reported as missing.
                string ReadType() => body["type"]?.Type == JTokenType.String ? body.Value<string>("type") : null;
                var type = ReadType();
                if (string.IsNullOrEmpty(type))
                {
                    errors.Add($"nodes.{key}.type: required (a node type from graph_node_types).");
                    continue;
                }

                var spec = new NodeSpec
                {
                    Handle = key,
                    Type = type,
                    Set = ObjectOrError(body, "set", key, errors),
                    In = ObjectOrError(body, "in", key, errors)
                };
                var at = body["at"];
                if (at != null)
                {
                    // [120, -40] is accepted; ["1", 2] or [1] is rejected.
                    if (at is JArray pair && pair.Count == 2 && pair.All(IsNumber))
                        spec.At = new Vector2(pair[0].Value<float>(), pair[1].Value<float>());
                    else
                        errors.Add($"nodes.{key}.at: must be [x, y].");
                }
                // The spec is kept even when set, in or at reported an error, because any error
                // rejects the whole document anyway.
                result.Add(spec);
            }
            return result;
        }

        private static bool IsNumber(JToken token) => token.Type == JTokenType.Float || token.Type == JTokenType.Integer;

        /// <summary>
        /// The optional object sections ("set/in") — a present but non-object value is a
        /// reported error rather than being silently treated as absent.
        /// </summary>
        private static JObject ObjectOrError(JObject body, string key, string handle, List<string> errors)
        {
            var value = body[key];
            if (value == null)
                return null;
            if (value is JObject obj)
                return obj;
            errors.Add($"nodes.{handle}.{key}: must be an object.");
            return null;
        }

        private static List<WireSpec> ParseWires(JObject doc, List<string> errors)
        {
            var result = new List<WireSpec>();
            var wires = doc["wires"];
            if (wires == null)
                return result;
            if (!(wires is JArray wiresArray))
            {
                errors.Add("'wires' must be an array of \"node.outPort -> node.inPort\" strings.");
                return result;
            }

            var seen = new HashSet<string>();
            foreach (var item in wiresArray)
            {
                var text = item.Type == JTokenType.String ? item.Value<string>() : null;
                // Splitting on "->" means "a.x -> b.y -> c.z" gives three parts and is rejected,
                // as is a non-string item, whose text is null.
                var parts = text?.Split(new[] { WireArrow }, StringSplitOptions.None);
                var from = parts != null && parts.Length == 2 ? ParseEndpoint(parts[0]) : null;
                var to = parts != null && parts.Length == 2 ? ParseEndpoint(parts[1]) : null;
                if (from == null || to == null)
                {
                    errors.Add($"wire '{item}': must be \"node.outPort {WireArrow} node.inPort\".");
                    continue;
                }
                var wire = new WireSpec { From = from, To = to };
                // Duplicate wires are dropped without an error.
                if (seen.Add(wire.Text))
                    result.Add(wire);
            }
            return result;
        }

        /// <summary>
        /// Splits at the first dot, so "osc.a.b" becomes node "osc" with port "a.b". No dot, a
        /// leading dot (".x") or a trailing dot ("osc.") returns null.
        /// </summary>
        private static Endpoint ParseEndpoint(string text)
        {
            var trimmed = text.Trim();
            var dot = trimmed.IndexOf('.');
            if (dot <= 0 || dot == trimmed.Length - 1)
                return null;
            return new Endpoint { NodeKey = trimmed.Substring(0, dot), PortId = trimmed.Substring(dot + 1) };
        }

        // ------------------------------------------------------------------ graph state

        private static Vector2 AutoPlaceOrigin(NodeProject project)
        {
            var found = false;
            var minLeft = 0f;
            var maxBottom = 0f;
            foreach (var module in project.modules)
            {
                var node = module?.GeneratedNode;
                if (node == null)
                    continue;
                var style = node.resolvedStyle;
                // Nodes whose layout has not been resolved yet have NaN positions and are ignored.
                if (float.IsNaN(style.left) || float.IsNaN(style.top))
                    continue;
                var height = float.IsNaN(style.height) ? 0f : style.height;
                minLeft = found ? Mathf.Min(minLeft, style.left) : style.left;
                maxBottom = found ? Mathf.Max(maxBottom, style.top + height) : style.top + height;
                found = true;
            }
            if (!found)
                return new Vector2(400f, 300f);
            return new Vector2(minLeft, maxBottom + AutoPlaceGapY);
        }

        // ------------------------------------------------------------------ scope

        /// <summary>
        /// Walks a scope path of Group keys down to the project it names. A Group without a
        /// child project gets one when <paramref name="createMissing"/> is set; otherwise an
        /// empty, detached project stands in for it.
        /// </summary>
        private static NodeProject ResolveScope(string scope, bool createMissing, out GroupModule innermost)
        {
            innermost = null;
            var project = GraphOps.RequireActiveProject();
            if (string.IsNullOrEmpty(scope))
                return project;

            var walked = "";
            // Each segment is looked up only inside the project reached so far; for names, the
            // first node with a duplicate handle wins.
            foreach (var key in scope.Split(ScopeSeparator))
            {
                // The path walked so far is kept only so the error names the segment that failed,
                // e.g. "A/B" when B is missing under A.
                walked = walked.Length == 0 ? key : walked + ScopeSeparator + key;
                var byHandle = ResolveHandles(project, new List<string>());
                Module module = null;
                if (key.StartsWith(GuidPrefix, StringComparison.Ordinal))
                {
                    // Scopes can be named by the same guid a node reports, so a node without a
                    // handle is addressable wherever it is.
                    var guid = key.Substring(GuidPrefix.Length);
                    module = project.modules.FirstOrDefault(m => m != null && GraphOps.ModuleId(m) == guid);
                }
                else
                {
                    byHandle.TryGetValue(key, out module);
                }
                if (!(module is GroupModule group))
                {
                    throw SynapseAppApiException.NotFound($"scope '{walked}': no Group node with that key.",
                        "A scope is a path of Group node keys (a name given by graph_apply, or \"@guid\") joined by '/'. graph_read lists the keys.");
                }
                innermost = group;

                var child = group.GetChildProject();
                if (child == null)
                {
                    // This project is not attached to the Group, so anything written to it would
                    // not reach the graph; only Read and dry runs get here.
                    if (!createMissing)
                        return new NodeProject(group.groupName.Value);
                    child = EdgeManager.instance.ProjectManager.CreateHiddenProject(group.groupName.Value);
                    // Setting the parent and attaching the child lets later scope walks and Read
                    // find this project.
                    child.parentProject = project;
                    group.AttachChildProject(child, group.groupName.Value);
                }
                project = child;
            }
            return project;
        }

        /// <summary>
        /// Modules are taken in project order, so when a handle repeats, the first module keeps it
        /// and each later one adds a warning.
        /// </summary>
        private static Dictionary<string, Module> ResolveHandles(NodeProject project, List<string> warnings)
        {
            var result = new Dictionary<string, Module>();
            foreach (var module in project.modules)
            {
                var handle = module?.moduleData?.handle;
                if (string.IsNullOrEmpty(handle))
                    continue;
                if (result.ContainsKey(handle))
                    warnings.Add($"Two nodes carry the name '{handle}'; the later one (@" + GraphOps.ModuleId(module) + ") is treated as unnamed.");
                else
                    result[handle] = module;
            }
            return result;
        }

        private static Dictionary<Module, string> BuildKeys(NodeProject project, Dictionary<string, Module> named)
        {
            var keys = new Dictionary<Module, string>();
            foreach (var pair in named)
                keys[pair.Value] = pair.Key;

            foreach (var module in project.modules)
            {
                var id = GraphOps.ModuleId(module);
                if (module == null || keys.ContainsKey(module) || string.IsNullOrEmpty(id))
                    continue;
                keys[module] = "@" + id;
            }
            return keys;
        }

        /// <returns>"a.out -> b.in", or null when either end has no key in <paramref name="keys"/></returns>
        private static string DescribeWire(EdgeConnection conn, Dictionary<Module, string> keys)
        {
            if (conn?.FromPort == null || conn.ToPort == null)
                return null;

            // A port whose behaviour is not a Module gives null, and the wire is left undescribed.
            var fromModule = conn.FromPort.GetBehaviour() as Module;
            if (fromModule == null || !keys.TryGetValue(fromModule, out var from))
                return null;

            var toModule = conn.ToPort.GetBehaviour() as Module;
            if (toModule == null || !keys.TryGetValue(toModule, out var to))
                return null;

            return $"{from}.{conn.FromPort.PortID} {WireArrow} {to}.{conn.ToPort.PortID}";
        }

        // ------------------------------------------------------------------ node types

        /// <summary>
        /// A shader node info: an Fx shader, or one backed by a shader bundle directory.
        /// </summary>
        private static bool IsShaderInfo(NodeInfo info) =>
            info.IsFxShader || !string.IsNullOrEmpty(info.ShaderFxBundleDirectory);

        /// <summary>
        /// Whether a module is of the type a node info describes: a bundled shader by its bundle
        /// directory, an Fx shader by its title, anything else by its module type.
        /// </summary>
        private static bool MatchesType(Module module, NodeInfo info)
        {
            // The checks run in order: bundle directory, then a plain module type compared exactly
            // (subclasses do not match), then the Fx shader title compared case-insensitively.
            if (!string.IsNullOrEmpty(info.ShaderFxBundleDirectory))
                return module is ModularSystemV2.ShaderFxModule shader &&
                       ModularSystemV2.ShaderNodeLibrary.SameDirectory(shader.BundleDirectory, info.ShaderFxBundleDirectory);
            if (!info.IsFxShader)
                return info.NodeType != null && module.GetType() == info.NodeType;
            return string.Equals(module.NodeTitle, info.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The document key for a node's TYPE ("SineOscillator"): a bundled shader's ID, an Fx
        /// shader's name, otherwise the first matching info's ID (or its name), and the module's
        /// type name when no info matches.
        /// </summary>
        private static string TypeKey(Module module)
        {
            // Searches every category. A shader match returns at once; the first generic match is
            // only remembered, so a shader match found later still wins.
            NodeInfo generic = null;
            foreach (var category in NodeLibrary.Categories)
            {
                foreach (var info in category.Value)
                {
                    if (info.IsPreset || !MatchesType(module, info))
                        continue;
                    // A bundled shader without an ID falls through to the next check and is keyed
                    // by its name.
                    if (!string.IsNullOrEmpty(info.ShaderFxBundleDirectory) && !string.IsNullOrEmpty(info.ID))
                        return info.ID;
                    if (IsShaderInfo(info))
                        return info.Name;
                    if (generic == null)
                        generic = info;
                }
            }
            if (generic == null)
                return module.GetType().Name;
            return string.IsNullOrEmpty(generic.ID) ? generic.Name : generic.ID;
        }
    }
}
