// Stand-in for the Unity player loop: the engine's start and frames (see Player.cs for the driver's API).
// Messages (Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit)
// are found by name on the runtime type, private too, the most derived declaration only.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace UnityEngine.StandIn
{
    public static partial class Player
    {
        static int s_MainThreadId = -1;
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly ConcurrentQueue<Action> s_Posted = new ConcurrentQueue<Action>();
        static readonly Dictionary<PlayerStage, List<Action>> s_Hooks = new Dictionary<PlayerStage, List<Action>>();
        static readonly List<(int order, Component c)> s_Behaviours = new List<(int, Component)>();
        static readonly List<Component> s_PendingStart = new List<Component>();
        static readonly List<(Object obj, float time)> s_DestroyQueue = new List<(Object, float)>();
        static bool s_QuitRequested;
        static int s_QuitCode;
        static int s_CloseRequests;
        static PosixSignalRegistration[] s_CloseSignals;

        /// <summary>The code given to Application.Quit once the quit has run; null while the player runs.</summary>
        public static int? ExitCode { get; private set; }

        public static bool MainThread => Thread.CurrentThread.ManagedThreadId == s_MainThreadId;

        static void AdoptThread()
        {
            s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
            if (SynchronizationContext.Current != s_Context) SynchronizationContext.SetSynchronizationContext(s_Context);
        }

        // ---- start ----
        public static void Boot()
        {
            AdoptThread();
            RunInitPhase(RuntimeInitializeLoadType.SubsystemRegistration);
            RunInitPhase(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInitPhase(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitPhase(RuntimeInitializeLoadType.BeforeSceneLoad);
        }

        public static void SceneLoaded()
        {
            AdoptThread();
            RunInitPhase(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void RunInitPhase(RuntimeInitializeLoadType phase)
        {
            foreach (var (m, attr) in InitMethods())
            {
                if (attr.loadType != phase) continue;
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static List<(MethodInfo, RuntimeInitializeOnLoadMethodAttribute)> InitMethods()
        {
            var result = new List<(MethodInfo, RuntimeInitializeOnLoadMethodAttribute)>();
            string stubs = typeof(Object).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                var asm = queue.Dequeue();
                if (asm.IsDynamic || !seen.Add(asm.FullName)) continue;
                var refs = asm.GetReferencedAssemblies();
                if (asm != typeof(Object).Assembly && !refs.Any(r => r.Name == stubs)) continue;
                foreach (var r in refs)
                {
                    if (seen.Contains(r.FullName) || r.Name.StartsWith("System") || r.Name.StartsWith("Microsoft") || r.Name == "netstandard") continue;
                    try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0 && !m.ContainsGenericParameters) result.Add((m, attr));
                    }
            }
            return result;
        }

        // ---- frames ----
        public static void Frame()
        {
            AdoptThread();
            Time.BeginFrame();
            Input.BeginFrame();
            RunHooks(PlayerStage.Initialization);
            RunHooks(PlayerStage.EarlyUpdate);
            RunStarts();
            FixedSteps();
            RunHooks(PlayerStage.PreUpdate);
            RunHooks(PlayerStage.Update);
            RunStarts();
            CallEach(c => c.m_Update);
            Coroutines.Tick(Coroutines.WaitKind.NextFrame);
            Invokes.Tick();
            RunPosted();
            RunHooks(PlayerStage.PreLateUpdate);
            CallEach(c => c.m_LateUpdate);
            RunHooks(PlayerStage.PostLateUpdate);
            Coroutines.Tick(Coroutines.WaitKind.EndOfFrame);
            RunHooks(PlayerStage.EndOfFrame);
            ProcessDestroyQueue();
            s_Behaviours.RemoveAll(e => e.c.m_Destroyed);
            if (s_QuitRequested) DoQuit();
        }

        public static int Run(int maxFrames = -1)
        {
            if (maxFrames < 0) ListenForClose();
            for (int n = 0; ExitCode == null && (maxFrames < 0 || n < maxFrames); n++)
            {
                double start = Time.RealNow;
                Frame();
                if (ExitCode == null) Pace(start);
            }
            return ExitCode ?? 0;
        }

        public static bool RunUntil(Func<bool> cond, int maxFrames = 1000)
        {
            for (int n = 0; n < maxFrames && ExitCode == null; n++)
            {
                if (cond()) return true;
                double start = Time.RealNow;
                Frame();
                Pace(start);
            }
            return cond();
        }

        static void Pace(double frameStart)
        {
            // Frame pacing falls back to 60 frames a second when Application.targetFrameRate is
            // zero or below. This stub differs from Unity on standalone platforms, where the
            // default of -1 renders as fast as the platform allows, subject to vSync.
            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double remaining = 1.0 / fps - (Time.RealNow - frameStart);
            if (remaining > 0) Thread.Sleep(TimeSpan.FromSeconds(remaining));
        }

        public static IDisposable Hook(PlayerStage stage, Action action)
        {
            lock (s_Hooks)
            {
                if (!s_Hooks.TryGetValue(stage, out var list)) s_Hooks[stage] = list = new List<Action>();
                list.Add(action);
            }
            return new Unhook(stage, action);
        }

        sealed class Unhook : IDisposable
        {
            PlayerStage m_Stage; Action m_Action;
            public Unhook(PlayerStage stage, Action action) { m_Stage = stage; m_Action = action; }
            public void Dispose()
            {
                if (m_Action == null) return;
                lock (s_Hooks) if (s_Hooks.TryGetValue(m_Stage, out var list)) list.Remove(m_Action);
                m_Action = null;
            }
        }

        static void RunHooks(PlayerStage stage)
        {
            Action[] hooks;
            lock (s_Hooks)
            {
                if (!s_Hooks.TryGetValue(stage, out var list) || list.Count == 0) return;
                hooks = list.ToArray();
            }
            foreach (var h in hooks)
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        public static void Post(Action action) => s_Posted.Enqueue(action);

        static void RunPosted()
        {
            int n = s_Posted.Count;
            while (n-- > 0 && s_Posted.TryDequeue(out var a))
            {
                try { a(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => s_Posted.Enqueue(() => d(state));
            public override void Send(SendOrPostCallback d, object state)
            {
                if (MainThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Exception error = null;
                s_Posted.Enqueue(() => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw error;
            }
            public override SynchronizationContext CreateCopy() => this;
        }

        // ---- lifecycle ----
        static readonly ConcurrentDictionary<Type, int> s_ExecutionOrder = new ConcurrentDictionary<Type, int>();
        static int ExecutionOrder(Type t) => s_ExecutionOrder.GetOrAdd(t, type => type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

        static void Register(Component c)
        {
            var type = c.GetType();
            c.m_Update = Messages.Action(c, "Update");
            c.m_LateUpdate = Messages.Action(c, "LateUpdate");
            c.m_FixedUpdate = Messages.Action(c, "FixedUpdate");
            if (c.m_Update == null && c.m_LateUpdate == null && c.m_FixedUpdate == null) return;
            int order = ExecutionOrder(type);
            int i = s_Behaviours.Count;
            while (i > 0 && s_Behaviours[i - 1].order > order) i--;
            s_Behaviours.Insert(i, (order, c));
        }

        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;

        internal static void AwakeAndEnable(Component c)
        {
            if (c.m_Destroyed || c is Transform) return;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Register(c);
                Messages.Send(c, "Awake");
            }
            if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            if (IsEnabled(c) && !c.m_EnabledState)
            {
                c.m_EnabledState = true;
                QueueStart(c);
                Messages.Send(c, "OnEnable");
            }
        }

        static void QueueStart(Component c)
        {
            if (c.m_Started || c.m_StartQueued) return;
            c.m_StartQueued = true;
            s_PendingStart.Add(c);
        }

        internal static void ActivateHierarchy(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            var comps = new List<Component>();
            CollectActive(go.m_Transform, comps);
            var ordered = comps.Select((c, i) => (c, i, o: ExecutionOrder(c.GetType()))).OrderBy(e => e.o).ThenBy(e => e.i).Select(e => e.c);
            foreach (var c in ordered.ToList())
                if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy) AwakeAndEnable(c);
        }

        static void CollectActive(Transform t, List<Component> into)
        {
            if (!t.m_GameObject.m_ActiveSelf || t.m_GameObject.m_Destroyed) return;
            into.AddRange(t.m_GameObject.m_Components);
            foreach (var child in t.m_Children.ToArray()) CollectActive(child, into);
        }

        internal static void DeactivateHierarchy(GameObject go)
        {
            var comps = new List<Component>();
            CollectSubtree(go.m_Transform, comps, true);
            foreach (var c in comps)
            {
                if (c is MonoBehaviour mb) Coroutines.Stop(mb, _ => true);
                if (c.m_EnabledState && !c.m_Destroyed)
                {
                    c.m_EnabledState = false;
                    Messages.Send(c, "OnDisable");
                }
            }
        }

        // Components of t's subtree; onlyActiveSelf skips child subtrees that were already inactive.
        static void CollectSubtree(Transform t, List<Component> into, bool onlyActiveSelf)
        {
            into.AddRange(t.m_GameObject.m_Components);
            foreach (var child in t.m_Children.ToArray())
                if (!onlyActiveSelf || child.m_GameObject.m_ActiveSelf) CollectSubtree(child, into, onlyActiveSelf);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.m_GameObject == null || !b.m_Awoken || b.m_Destroyed || !b.m_GameObject.activeInHierarchy) return;
            if (b.m_Enabled && !b.m_EnabledState)
            {
                b.m_EnabledState = true;
                QueueStart(b);
                Messages.Send(b, "OnEnable");
            }
            else if (!b.m_Enabled && b.m_EnabledState)
            {
                b.m_EnabledState = false;
                Messages.Send(b, "OnDisable");
            }
        }

        internal static void ScriptableObjectCreated(ScriptableObject so)
        {
            Messages.Send(so, "Awake");
            if (so.m_Destroyed) return;
            so.m_SOEnabled = true;
            Messages.Send(so, "OnEnable");
        }

        static void RunStarts()
        {
            for (int guard = 0; s_PendingStart.Count > 0 && guard < 100; guard++)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                foreach (var c in batch)
                {
                    c.m_StartQueued = false;
                    if (c.m_Started || c.m_Destroyed || !c.m_EnabledState) continue;
                    c.m_Started = true;
                    var m = Messages.Find(c.GetType(), "Start", 0);
                    if (m == null) continue;
                    try
                    {
                        var r = m.Invoke(c, null);
                        if (r is System.Collections.IEnumerator routine && c is MonoBehaviour mb && mb.gameObject.activeInHierarchy)
                            Coroutines.Start(mb, routine, null);
                    }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, c); }
                }
            }
        }

        static void CallEach(Func<Component, Action> pick)
        {
            var snapshot = s_Behaviours.ToArray();
            foreach (var (_, c) in snapshot)
            {
                if (!c.m_Started || !c.m_EnabledState || c.m_Destroyed) continue;
                var a = pick(c);
                if (a == null) continue;
                try { a(); }
                catch (Exception e) { Debug.LogException(e, c); }
            }
        }

        static void FixedSteps()
        {
            int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Math.Max(1e-4f, Time.fixedDeltaTime)));
            while (Time.NextFixedStep() && steps++ < maxSteps)
            {
                RunHooks(PlayerStage.FixedUpdate);
                CallEach(c => c.m_FixedUpdate);
                Coroutines.Tick(Coroutines.WaitKind.FixedUpdate);
            }
            Time.EndFixedSteps();
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float t)
        {
            if (obj.m_PendingDestroy && t > 0f) return;
            obj.m_PendingDestroy = true;
            lock (s_DestroyQueue) s_DestroyQueue.Add((obj, Time.time + Math.Max(0f, t)));
        }

        static void ProcessDestroyQueue()
        {
            for (int guard = 0; guard < 100; guard++)
            {
                List<Object> due;
                lock (s_DestroyQueue)
                {
                    due = s_DestroyQueue.Where(e => e.time <= Time.time).Select(e => e.obj).ToList();
                    if (due.Count == 0) return;
                    s_DestroyQueue.RemoveAll(e => e.time <= Time.time);
                }
                foreach (var o in due) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed || o.m_Destroying) return;
            if (!(o is Transform)) o.m_Destroying = true;
            switch (o)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t:
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                    o.m_PendingDestroy = false;
                    break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    if (so.m_SOEnabled) { so.m_SOEnabled = false; Messages.Send(so, "OnDisable"); }
                    Messages.Send(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default:
                    o.m_Destroyed = true;
                    o.OnStandInDestroyed();
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            var comps = new List<Component>();
            CollectSubtree(go.m_Transform, comps, false);
            foreach (var c in comps)
            {
                if (c is MonoBehaviour mb) { Coroutines.Stop(mb, _ => true); Invokes.Cancel(mb, null); }
                if (c.m_EnabledState && !c.m_Destroyed) { c.m_EnabledState = false; Messages.Send(c, "OnDisable"); }
            }
            foreach (var c in comps)
            {
                (c as MonoBehaviour)?.CancelDestroyToken();
                if (c.m_Awoken && !c.m_Destroyed) Messages.Send(c, "OnDestroy");
            }
            if (go.m_Destroyed) return;
            go.m_Transform.Unlink();
            foreach (var c in comps)
            {
                c.m_Destroyed = true;
                var owner = c.m_GameObject;
                if (!owner.m_Destroyed)
                {
                    owner.m_Destroyed = true;
                    GameObject.Unregister(owner);
                }
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) { Coroutines.Stop(mb, _ => true); Invokes.Cancel(mb, null); }
            if (c.m_EnabledState) { c.m_EnabledState = false; Messages.Send(c, "OnDisable"); }
            (c as MonoBehaviour)?.CancelDestroyToken();
            if (c.m_Awoken) Messages.Send(c, "OnDestroy");
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
        }

        // ---- quit and reset ----
        internal static void RequestQuit(int code) { s_QuitRequested = true; s_QuitCode = code; }
        internal static void CancelQuit() { s_QuitRequested = false; }

        /// <summary>The OS asks the player's window to close (SIGINT and SIGTERM stand for its close button): the
        /// first request quits as Application.Quit does, on the main thread; a later one is left to the OS, which
        /// ends the process at once (returns false).</summary>
        public static bool RequestClose()
        {
            if (Interlocked.Increment(ref s_CloseRequests) > 1) return false;
            Post(() => Application.Quit());
            return true;
        }

        static void ListenForClose()
        {
            s_CloseSignals ??= new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }
                .Select(signal => PosixSignalRegistration.Create(signal, context => context.Cancel = RequestClose())).ToArray();
        }

        static void DoQuit()
        {
            if (!Application.RaiseWantsToQuit()) { s_QuitRequested = false; return; }
            foreach (var go in GameObject.AllInHierarchyOrder())
                foreach (var c in go.m_Components.ToArray())
                    if (c.m_Awoken && !c.m_Destroyed) Messages.Send(c, "OnApplicationQuit");
            // CancelQuit during OnApplicationQuit keeps the player running
            if (!s_QuitRequested) return;
            s_QuitRequested = false;
            Application.RaiseQuitting();
            DestroyAll();
            ExitCode = s_QuitCode;
        }

        static void DestroyAll()
        {
            foreach (var root in Transform.Roots())
                if (!root.m_GameObject.m_Destroyed) DestroyGameObject(root.m_GameObject);
            foreach (var so in Object.AllObjects(typeof(ScriptableObject), true).ToList()) DestroyNow(so);
        }

        public static void Reset()
        {
            AdoptThread();
            DestroyAll();
            foreach (var o in Object.AllObjects(typeof(Object), true).ToList()) DestroyNow(o);
            s_Behaviours.Clear();
            s_PendingStart.Clear();
            lock (s_DestroyQueue) s_DestroyQueue.Clear();
            while (s_Posted.TryDequeue(out _)) { }
            Coroutines.Clear();
            Invokes.Clear();
            s_QuitRequested = false;
            s_CloseRequests = 0;
            ExitCode = null;
            Time.Reset();
            Input.ResetState();
        }
    }

    // Message lookup: the most derived declaration by name, private ones included.
    internal static class Messages
    {
        static readonly ConcurrentDictionary<(Type, string, int), MethodInfo> s_Cache = new ConcurrentDictionary<(Type, string, int), MethodInfo>();

        public static MethodInfo Find(Type type, string name, int argCount) => s_Cache.GetOrAdd((type, name, argCount), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == key.Item2 && m.GetParameters().Length == key.Item3 && !m.ContainsGenericParameters) return m;
            return null;
        });

        public static Action Action(Object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            return m == null || m.ReturnType != typeof(void) ? null : (Action)Delegate.CreateDelegate(typeof(Action), target, m);
        }

        // Calls the message if the type has it; an exception is logged, as Unity does. Returns whether it exists.
        public static bool Send(Object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name, 0);
            object[] args = null;
            if (m == null)
            {
                m = Find(target.GetType(), name, 1);
                if (m == null) return false;
                args = new[] { arg };
            }
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (ArgumentException e) { Debug.LogException(e, target); }
            return true;
        }
    }

    // Invoke / InvokeRepeating.
    internal static class Invokes
    {
        sealed class Entry { public MonoBehaviour owner; public string name; public float time; public float repeat; }
        static readonly List<Entry> s_Entries = new List<Entry>();

        public static void Add(MonoBehaviour owner, string name, float time, float repeat) =>
            s_Entries.Add(new Entry { owner = owner, name = name, time = Time.time + Math.Max(0f, time), repeat = repeat });
        public static void Cancel(MonoBehaviour owner, string name) => s_Entries.RemoveAll(e => e.owner == owner && (name == null || e.name == name));
        public static bool IsInvoking(MonoBehaviour owner, string name) => s_Entries.Any(e => e.owner == owner && (name == null || e.name == name));
        public static void Clear() => s_Entries.Clear();

        public static void Tick()
        {
            foreach (var e in s_Entries.ToArray())
            {
                if (e.owner.m_Destroyed) { s_Entries.Remove(e); continue; }
                if (e.time > Time.time || !s_Entries.Contains(e)) continue;
                if (e.repeat > 0f) e.time += e.repeat; else s_Entries.Remove(e);
                if (!Messages.Send(e.owner, e.name))
                    Debug.LogError("Trying to Invoke method: " + e.owner.GetType().Name + "." + e.name + " couldn't be called.");
            }
        }
    }
}
