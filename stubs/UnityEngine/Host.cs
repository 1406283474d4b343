// Stand-in for the Unity engine's player loop and scene: what the host (the example, or a test) drives.
// One call to Frame runs one frame; messages are found by name through reflection; Instantiate clones
// a hierarchy and its serialized fields; AddComponent fills serialized fields as Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly object gate = new object();
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Component> components = new List<Component>();
        static readonly HashSet<Component> awoken = new HashSet<Component>();
        static readonly HashSet<Component> enabledSent = new HashSet<Component>();
        static readonly HashSet<Component> started = new HashSet<Component>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Action> nextFrame = new List<Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly Dictionary<string, Object> resources = new Dictionary<string, Object>();
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        static readonly MainThreadContext context = new MainThreadContext();
        const int MaxDepth = 7;

        /// <summary>Empties the scene, Resources, input and time, so a new scene can be built.</summary>
        public static void Reset()
        {
            lock (gate)
            {
                objects.Clear(); components.Clear(); awoken.Clear(); enabledSent.Clear(); started.Clear();
                pendingDestroy.Clear(); coroutines.Clear(); nextFrame.Clear(); resources.Clear(); keys.Clear();
            }
            context.Clear();
            Time.Reset();
        }

        public static void AddResource(string path, Object prefab) => resources[path] = prefab;

        /// <summary>Takes a hierarchy out of the scene: it gets no messages and is not found.</summary>
        public static GameObject MakePrefab(GameObject root)
        {
            root.isPrefab = true;
            return root;
        }

        /// <summary>Keys held down during the next frame (released at its end).</summary>
        public static void Press(params KeyCode[] pressed)
        {
            lock (gate) { keys.UnionWith(pressed); }
        }

        /// <summary>Runs an action at the start of the next frame's Update phase.</summary>
        public static void NextFrame(Action action)
        {
            lock (gate) { nextFrame.Add(action); }
        }

        public static void Frame(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Advance(deltaTime);
            // Physics runs once per frame with that frame's deltaTime, and no FixedUpdate message
            // is sent; Unity steps physics and FixedUpdate on a fixed timestep, zero or more times
            // per frame.
            foreach (Rigidbody2D rb in SceneComponents().OfType<Rigidbody2D>().Where(o => o.gameObject.activeInHierarchy))
            {
                rb.Step(deltaTime);
            }
            foreach (Component c in Live())
            {
                if (!started.Contains(c) && awoken.Contains(c)) { started.Add(c); Send(c, "Start"); }
            }
            List<Action> actions;
            lock (gate) { actions = nextFrame.ToList(); nextFrame.Clear(); }
            foreach (Action a in actions) { Guard(a); }
            foreach (Component c in Live().Where(o => started.Contains(o))) { Send(c, "Update"); }
            RunCoroutines();
            foreach (Component c in Live().Where(o => started.Contains(o))) { Send(c, "LateUpdate"); }
            context.RunPosted();
            DestroyPending();
            lock (gate) { keys.Clear(); }
        }

        // Components that receive messages this frame: in the scene, active and enabled.
        static List<Component> Live()
        {
            return SceneComponents().Where(c => !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)).ToList();
        }

        internal static List<GameObject> SceneObjects()
        {
            lock (gate) { return objects.Where(o => !o.destroyed && InScene(o)).ToList(); }
        }

        internal static List<Component> SceneComponents()
        {
            lock (gate) { return components.Where(c => !c.destroyed && InScene(c.gameObject)).ToList(); }
        }

        static bool InScene(GameObject g)
        {
            Transform t = g.transform;
            while (t.parent is not null) { t = t.parent; }
            return !t.gameObject.isPrefab;
        }

        internal static void Register(GameObject g, Component transform)
        {
            lock (gate) { objects.Add(g); components.Add(transform); }
        }

        internal static Component AddComponent(GameObject g, Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = g;
            Fill(c, 0);
            lock (gate) { g.components.Add(c); components.Add(c); }
            if (InScene(g) && g.activeInHierarchy) { Activate(c); }
            return c;
        }

        static void Activate(Component c)
        {
            if (awoken.Add(c)) { Send(c, "Awake"); }
            if ((!(c is Behaviour b) || b.enabled) && enabledSent.Add(c)) { Send(c, "OnEnable"); }
        }

        internal static void SetActive(GameObject g, bool value)
        {
            if (g.activeSelf == value) { return; }
            List<GameObject> hierarchy = Descendants(g);
            List<bool> before = hierarchy.Select(o => o.activeInHierarchy).ToList();
            g.SetActiveFlag(value);
            if (!InScene(g)) { return; }
            for (int i = 0; i < hierarchy.Count; i++)
            {
                if (before[i] == hierarchy[i].activeInHierarchy) { continue; }
                foreach (Component c in hierarchy[i].components.ToList())
                {
                    if (value) { Activate(c); }
                    else if (enabledSent.Remove(c)) { Send(c, "OnDisable"); }
                }
            }
        }

        static List<GameObject> Descendants(GameObject g)
        {
            List<GameObject> all = new List<GameObject> { g };
            foreach (Transform child in g.transform) { all.AddRange(Descendants(child.gameObject)); }
            return all;
        }

        internal static void Destroy(Object o)
        {
            if (o is null || o.destroyed) { return; }
            if (o is GameObject g)
            {
                foreach (GameObject d in Descendants(g))
                {
                    d.destroyed = true;
                    d.components.ForEach(c => c.destroyed = true);
                }
            }
            o.destroyed = true;
            lock (gate) { pendingDestroy.Add(o); }
        }

        static void DestroyPending()
        {
            List<Object> pending;
            lock (gate) { pending = pendingDestroy.ToList(); pendingDestroy.Clear(); }
            foreach (Object o in pending)
            {
                List<Component> gone = o is GameObject g ? Descendants(g).SelectMany(d => d.components).ToList() : new List<Component> { (Component)o };
                foreach (Component c in gone)
                {
                    if (enabledSent.Remove(c)) { Send(c, "OnDisable"); }
                    if (awoken.Contains(c)) { Send(c, "OnDestroy"); }
                }
                lock (gate)
                {
                    foreach (Component c in gone) { components.Remove(c); c.gameObject.components.Remove(c); }
                    if (o is GameObject root)
                    {
                        root.transform.parent?.children.Remove(root.transform);
                        foreach (GameObject d in Descendants(root)) { objects.Remove(d); }
                    }
                }
            }
        }

        /// <summary>Calls a message (Awake, Start, Update, OnMouseDown…) if the component declares it; logs what it throws.</summary>
        internal static void Send(Component c, string message)
        {
            MethodInfo m = FindMethod(c.GetType(), message);
            if (m == null) { return; }
            // An iterator Start is called and its enumerator dropped, so its body never runs;
            // Unity runs a Start that returns IEnumerator as a coroutine.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static MethodInfo FindMethod(Type type, string name, int parameters = 0)
        {
            lock (methods)
            {
                if (methods.TryGetValue((type, name + parameters), out MethodInfo found)) { return found; }
                for (Type t = type; t != null && found == null; t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(o => o.Name == name && o.GetParameters().Length == parameters);
                }
                methods[(type, name + parameters)] = found;
                return found;
            }
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner, routine = routine };
            if (Step(co)) { lock (gate) { coroutines.Add(co); } }
            return co;
        }

        // Runs a coroutine to its next yield; false when it has ended.
        static bool Step(Coroutine co)
        {
            try
            {
                if (!co.routine.MoveNext()) { return false; }
                // Only an AsyncOperation makes the coroutine wait; any other yielded value, such
                // as WaitForSeconds or a nested coroutine, resumes it the next frame, where Unity
                // waits for it.
                co.waitingFor = co.routine.Current as AsyncOperation;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return false;
            }
        }

        static void RunCoroutines()
        {
            List<Coroutine> running;
            lock (gate) { running = coroutines.ToList(); }
            foreach (Coroutine co in running)
            {
                if (co.waitingFor != null && !co.waitingFor.isDone) { continue; }
                // Nothing here checks whether the owner's GameObject is active, while Unity stops
                // a coroutine when that GameObject is deactivated.
                if (co.owner == null || !Step(co)) { lock (gate) { coroutines.Remove(co); } }
            }
        }

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            GameObject root = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            List<GameObject> sources = Descendants(root);
            List<GameObject> clones = new List<GameObject>();
            GameObject cloneRoot = null;
            lock (gate)
            {
                foreach (GameObject source in sources)
                {
                    GameObject clone = new GameObject(source.name);
                    clone.SetActiveFlag(source.activeSelf);
                    if (cloneRoot == null) { cloneRoot = clone; clone.isPrefab = true; }
                    map[source] = clone;
                    map[source.transform] = clone.transform;
                    clone.transform.CopyFrom(source.transform);
                    foreach (Component c in source.components.Where(o => !(o is Transform)))
                    {
                        Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                        copy.gameObject = clone;
                        clone.components.Add(copy);
                        components.Add(copy);
                        map[c] = copy;
                    }
                    clones.Add(clone);
                }
                foreach (GameObject source in sources.Skip(1))
                {
                    ((GameObject)map[source]).transform.SetParent((Transform)map[source.transform.parent]);
                }
            }
            foreach (GameObject source in sources)
            {
                foreach (Component c in source.components.Where(o => !(o is Transform)))
                {
                    CopyFields(c, map[c], map, 0);
                }
            }
            cloneRoot.name = root.name + "(Clone)";
            cloneRoot.transform.SetParent(parent);
            cloneRoot.isPrefab = false;
            if (InScene(cloneRoot))
            {
                foreach (GameObject clone in clones.Where(o => o.activeInHierarchy))
                {
                    clone.components.ToList().ForEach(Activate);
                }
            }
            return (T)map[original];
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || f.IsDefined(typeof(CompilerGeneratedAttribute))) { continue; }
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) { continue; }
                    if (IsSerializable(f.FieldType)) { yield return f; }
                }
            }
        }

        static bool IsSerializable(Type t)
        {
            // Nested containers such as int[][] or List<List<int>> pass here, though Unity's
            // serializer skips them.
            if (t.IsArray) { return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType()); }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) { return IsSerializable(t.GetGenericArguments()[0]); }
            // Any value type passes, such as a struct without [Serializable]; Unity serializes a
            // custom struct only when it is marked [Serializable].
            return t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || (t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !typeof(IEnumerable).IsAssignableFrom(t));
        }

        static bool IsPlainSerializableClass(Type t) => t.IsClass && !typeof(Object).IsAssignableFrom(t) && t != typeof(string) && !t.IsArray && !typeof(IList).IsAssignableFrom(t);

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // Fills serialized fields that are still null, as Unity's serializer does on AddComponent.
        static void Fill(object target, int depth)
        {
            if (depth > MaxDepth) { return; }
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                object value = f.GetValue(target);
                Type t = f.FieldType;
                if (value == null)
                {
                    if (t == typeof(string)) { value = ""; }
                    else if (t.IsArray) { value = Array.CreateInstance(t.GetElementType(), 0); }
                    else if (typeof(IList).IsAssignableFrom(t)) { value = New(t); }
                    else if (IsPlainSerializableClass(t) && t.GetConstructor(Type.EmptyTypes) != null) { value = New(t); }
                    f.SetValue(target, value);
                }
                if (value != null && IsPlainSerializableClass(value.GetType())) { Fill(value, depth + 1); }
            }
        }

        static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
            {
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null || value is string || value.GetType().IsValueType) { return value; }
            if (value is Object o) { return map.TryGetValue(o, out object mapped) ? mapped : o; }
            if (depth > MaxDepth) { return null; }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) { copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i); }
                return copy;
            }
            if (value is IList list)
            {
                IList copy = (IList)New(value.GetType());
                foreach (object item in list) { copy.Add(CopyValue(item, map, depth + 1)); }
                return copy;
            }
            object instance = New(value.GetType());
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }

        // The main thread's SynchronizationContext: awaits come back to the frame, as in Unity.
        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue((d, state));
            public override void Send(SendOrPostCallback d, object state) => d(state);
            public override SynchronizationContext CreateCopy() => this;
            public void Clear() => posted.Clear();

            public void RunPosted()
            {
                for (int n = posted.Count; n > 0 && posted.TryDequeue(out var item); n--)
                {
                    Guard(() => item.Item1(item.Item2));
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float smoothDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            time += dt;
            // Equal to time here; in Unity fixedTime advances in fixedDeltaTime steps.
            fixedTime = time;
            deltaTime = dt;
            smoothDeltaTime = frameCount == 0 ? dt : smoothDeltaTime * 0.8f + dt * 0.2f;
            frameCount++;
        }

        internal static void Reset()
        {
            time = deltaTime = smoothDeltaTime = fixedTime = 0;
            frameCount = 0;
        }
    }

    public enum KeyCode { None, Return, LeftShift, LeftArrow, RightArrow, D, M, O }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { lock (Host.gate) { return Host.keys.Contains(key); } }
        /// <summary>
        /// Same as GetKeyDown, since Press holds a key for one frame only; in Unity GetKey is true
        /// every frame the key stays down.
        /// </summary>
        public static bool GetKey(KeyCode key) => GetKeyDown(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message ?? "Null");
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
