// Stand-in for the Unity engine (UnityEngine.Object): identity, destroyed-equals-null, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public partial class Object
    {
        static int s_NextInstanceID;
        // Objects that are neither GameObjects nor components (assets, ScriptableObjects), for the Find functions.
        static readonly List<WeakReference<Object>> s_Assets = new List<WeakReference<Object>>();
        static int s_AssetsPruneAt = 256;

        int m_InstanceID;
        string m_Name = "";
        internal volatile bool m_Destroyed;
        internal bool m_PendingDestroy, m_Destroying;
        internal bool m_DontDestroyOnLoad;

        public Object()
        {
            // Every ID here is positive and grows with each object, so ID order is creation order,
            // and FindFirst depends on that. Unity gives objects created at run time negative IDs.
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            if (this is GameObject || this is Component) return;
            lock (s_Assets)
            {
                s_Assets.Add(new WeakReference<Object>(this));
                if (s_Assets.Count >= s_AssetsPruneAt)
                {
                    s_Assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_Destroyed);
                    s_AssetsPruneAt = Math.Max(256, s_Assets.Count * 2);
                }
            }
        }

        public int GetInstanceID() => m_InstanceID;
        public HideFlags hideFlags { get; set; }
        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        internal bool IsAlive => !m_Destroyed;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        static bool CompareBaseObjects(Object l, Object r)
        {
            bool lNull = l is null, rNull = r is null;
            if (lNull && rNull) return true;
            if (rNull) return l.m_Destroyed;
            if (lNull) return r.m_Destroyed;
            return ReferenceEquals(l, r);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (obj is null || obj.m_Destroyed) return;
            StandIn.Player.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (obj is null || obj.m_Destroyed) return;
            // This stub ignores allowDestroyingAssets and destroys the object regardless. Unity
            // refuses to destroy an asset unless that flag is true.
            StandIn.Player.DestroyNow(obj);
        }
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object, this stub marks the root of its hierarchy instead. Unity accepts
            // only root GameObjects or their components, and for any other object it logs a
            // warning and does nothing.
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
            else target.m_DontDestroyOnLoad = true;
        }

        // Called once when a non-GameObject, non-component object is destroyed (stand-ins free their data here).
        internal virtual void OnStandInDestroyed() { }

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => CloneRoot(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => CloneRoot(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => CloneRoot(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => CloneRoot(original, null, false, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => CloneRoot(original, parent, false, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)CloneRoot(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneRoot(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneRoot(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneRoot(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneRoot(original, parent, false, position, rotation);

        // Non-GameObject assets: a copy of the fields; stand-ins with owned buffers deep-copy them in an override.
        internal virtual Object CloneStandIn()
        {
            var copy = (Object)MemberwiseClone();
            copy.InitCloneIdentity();
            return copy;
        }

        void InitCloneIdentity()
        {
            m_InstanceID = Interlocked.Increment(ref s_NextInstanceID);
            m_Destroyed = false;
            m_PendingDestroy = m_Destroying = false;
            m_DontDestroyOnLoad = false;
            lock (s_Assets) s_Assets.Add(new WeakReference<Object>(this));
        }

        static Object CloneRoot(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy;
                if (original is ScriptableObject so)
                {
                    var clone = (ScriptableObject)ScriptableObject.CreateUninitialized(so.GetType());
                    SerializedFields.CopyFields(so, clone, null);
                    copy = clone;
                    clone.name = original.name + "(Clone)";
                    StandIn.Player.ScriptableObjectCreated(clone);
                }
                else
                {
                    copy = original.CloneStandIn();
                    copy.name = original.name + "(Clone)";
                }
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            GameObject rootClone = CloneHierarchy(sourceGo, map);
            rootClone.name = sourceGo.name + "(Clone)";
            if (sourceGo.m_Prefab) rootClone.m_ActiveSelf = true;
            foreach (var pair in map)
                if (pair.Key is Component src && !(src is Transform))
                    SerializedFields.CopyFields(src, pair.Value, map);

            Transform src_t = sourceGo.transform, t = rootClone.transform;
            if (position.HasValue)
            {
                t.SetParentInternal(parent, false);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent != null && !worldStays)
            {
                t.SetParentInternal(parent, false);
            }
            else
            {
                Vector3 wp = src_t.position;
                Quaternion wr = src_t.rotation;
                t.SetParentInternal(parent, false);
                t.position = wp;
                t.rotation = wr;
            }
            StandIn.Player.ActivateHierarchy(rootClone);
            return original is Component c ? map[c] : rootClone;
        }

        static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(src.name, src.transform is RectTransform);
            clone.m_ActiveSelf = src.m_ActiveSelf;
            clone.layer = src.layer;
            clone.tag = src.tag;
            map[src] = clone;
            map[src.transform] = clone.transform;
            clone.transform.CopyLocalFrom(src.transform);
            foreach (var comp in src.m_Components)
            {
                if (comp is Transform || comp.m_Destroyed) continue;
                var cc = Component.CreateFor(comp.GetType(), clone);
                if (comp is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
                clone.m_Components.Add(cc);
                map[comp] = cc;
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
            {
                if (child.m_Destroyed) continue;
                var childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentInternal(clone.transform, false);
            }
            return clone;
        }

        // ---- Find ----
        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            bool gameObjects = type.IsAssignableFrom(typeof(GameObject));
            bool components = typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)) || type.IsInterface;
            foreach (var go in GameObject.AllInHierarchyOrder())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (gameObjects) yield return go;
                if (!components) continue;
                foreach (var c in go.m_Components)
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject)) yield break;
            Object[] assets;
            lock (s_Assets)
                assets = s_Assets.Select(w => w.TryGetTarget(out var o) ? o : null).Where(o => o != null && !o.m_Destroyed).ToArray();
            foreach (var o in assets)
                if (type.IsInstanceOfType(o)) yield return o;
        }

        static T[] FindAll<T>(Type type, bool includeInactive, bool sort)
        {
            var list = AllObjects(type, includeInactive).Cast<T>().ToList();
            if (sort) list.Sort((a, b) => ((Object)(object)a).m_InstanceID.CompareTo(((Object)(object)b).m_InstanceID));
            return list.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindFirst<Object>(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindFirst<Object>(type, includeInactive);
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(typeof(T), false, false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(typeof(T), includeInactive, false);
        public static Object[] FindObjectsOfType(Type type) => FindAll<Object>(type, false, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindAll<Object>(type, includeInactive, false);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindAll<T>(typeof(T), false, sortMode == FindObjectsSortMode.InstanceID);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindAll<Object>(type, false, sortMode == FindObjectsSortMode.InstanceID);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            FindAll<Object>(type, findObjectsInactive == FindObjectsInactive.Include, sortMode == FindObjectsSortMode.InstanceID);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirst<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindFirst<Object>(type, false);
        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirst<Object>(type, findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirst<T>(typeof(T), findObjectsInactive == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => FindFirst<Object>(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive findObjectsInactive) => FindFirst<Object>(type, findObjectsInactive == FindObjectsInactive.Include);

        // Every loaded object of the type, inactive ones and assets included.
        public static Object[] FindObjectsOfTypeAll(Type type) => FindAll<Object>(type, true, false);

        internal static Object FindByInstanceID(int id) => AllObjects(typeof(Object), true).FirstOrDefault(o => o.m_InstanceID == id);

        // The earliest created match (Unity orders by instance ID).
        static T FindFirst<T>(Type type, bool includeInactive) where T : class
        {
            Object best = null;
            foreach (var o in AllObjects(type, includeInactive))
                if (best is null || o.m_InstanceID < best.m_InstanceID) best = o;
            return best as T;
        }
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
}
