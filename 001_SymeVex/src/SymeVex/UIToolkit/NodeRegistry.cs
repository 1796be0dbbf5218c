/*
 * Keeps a single, scene-surviving registry that pairs each NodeBehaviour with the UI Node built
 * for it and links them both ways. Register asks the behaviour for a node and falls back to a
 * GenericNode, then stores the pair, cross-links it, sets the title and raises OnNodeCreated.
 * Unregister raises OnNodeDestroyed, then detaches the node and unlinks it. Both report edit
 * activity to GraphHistory, but only when they actually change the bindings. When the surviving
 * instance is destroyed, it detaches every node and clears the static reference.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.UIToolkit
{
    public class NodeRegistry : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake and cleared in OnDestroy only by that same instance.
        /// </summary>
        public static NodeRegistry instance;

        /// <summary>
        /// Each behaviour maps to at most one node, because Register rejects a key that is already
        /// present.
        /// </summary>
        private Dictionary<NodeBehaviour, Node> bindings = new Dictionary<NodeBehaviour, Node>();

        public event System.Action<NodeBehaviour, Node> OnNodeCreated;
        public event System.Action<NodeBehaviour, Node> OnNodeDestroyed;

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                // A later copy destroys its whole GameObject, so anything else on that object goes
                // with it.
                Destroy(gameObject);
            }
        }

        public void Register(NodeBehaviour behaviour)
        {
            if (behaviour == null)
            {
                Debug.LogWarning("Attempted to register null NodeBehaviour");
                return;
            }

            // Rejected calls return before NotifyEditActivity, so a duplicate or null registration
            // records no history activity.
            if (bindings.ContainsKey(behaviour))
            {
                Debug.LogWarning($"NodeBehaviour already registered: {behaviour.GetType().Name}");
                return;
            }

            GraphHistory.NotifyEditActivity();

            Node node = CreateNodeFromBehaviour(behaviour);
            bindings[behaviour] = node;
            // Both directions are linked before OnNodeCreated, so subscribers can get from either
            // object to the other.
            behaviour.GeneratedNode = node;
            node.Behaviour = behaviour;
            node.SetTitle(behaviour.NodeTitle);

            OnNodeCreated?.Invoke(behaviour, node);
        }

        public void Unregister(NodeBehaviour behaviour)
        {
            if (behaviour == null)
            {
                return;
            }

            if (!bindings.ContainsKey(behaviour))
            {
                return;
            }

            GraphHistory.NotifyEditActivity();

            Node node = bindings[behaviour];

            // The event fires while the node is still in the hierarchy and in the bindings, so
            // handlers can still inspect it.
            OnNodeDestroyed?.Invoke(behaviour, node);
            node.RemoveFromHierarchy();

            bindings.Remove(behaviour);
            behaviour.GeneratedNode = null;
        }

        private Node CreateNodeFromBehaviour(NodeBehaviour behaviour)
        {
            Node generatedNode = behaviour.CreateNode();
            if (generatedNode != null) return generatedNode;

            return new GenericNode(behaviour);
        }

        public Node GetNode(NodeBehaviour behaviour)
        {
            if (behaviour == null)
            {
                return null;
            }

            bindings.TryGetValue(behaviour, out Node node);
            return node;
        }

        /// <summary>
        /// Finds the key by scanning every binding, which costs time linear in the number of
        /// registered nodes.
        /// </summary>
        public NodeBehaviour GetBehaviour(Node node)
        {
            if (node == null)
            {
                return null;
            }

            foreach (var kvp in bindings)
            {
                if (kvp.Value == node)
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        public IEnumerable<NodeBehaviour> GetAllBehaviours()
        {
            // Returns a live view of the dictionary, so a Register or Unregister during
            // enumeration makes the enumerator throw.
            return bindings.Keys;
        }

        public IEnumerable<Node> GetAllNodes()
        {
            return bindings.Values;
        }

        private void OnDestroy()
        {
            // Duplicates destroyed in Awake skip this branch, so they cannot wipe the live
            // registry.
            if (instance == this)
            {
                foreach (var node in bindings.Values)
                {
                    node.RemoveFromHierarchy();
                }
                bindings.Clear();
                instance = null;
            }
        }
    }
}
