// Stand-in for the engine player's loop (not an engine type): object registry, messages found by
// name, Awake/Start/Update/LateUpdate and coroutines in the engine's order, the Destroy queue,
// Instantiate's hierarchy clone and scene loading from builders. Step(dt) runs one frame; Run()
// runs frames in real time until Application.Quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        internal static bool buildingAssets;
        static int deferDepth;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<Tuple<Type, string, int>, MethodInfo> messageCache = new Dictionary<Tuple<Type, string, int>, MethodInfo>();
        static string pendingScene;
        static AsyncOperation pendingOperation;
        static int pendingFrame;

        public static string activeScene = string.Empty;
        /// <summary>Raised at the start and the end of every frame (input, network queues).</summary>
        public static event Action FrameStarted;
        public static event Action FrameEnded;

        /// <summary>Objects made inside this scope are assets (prefabs): never in the scene, never woken.</summary>
        public static IDisposable BuildingAssets()
        {
            buildingAssets = true;
            return new Scope(() => buildingAssets = false);
        }
        class Scope : IDisposable
        {
            readonly Action end;
            public Scope(Action end) { this.end = end; }
            public void Dispose() { end(); }
        }

        public static void RegisterScene(string name, Action builder) { scenes[name] = builder; }

        internal static void RequestScene(string name, AsyncOperation operation)
        {
            if (!scenes.ContainsKey(name)) throw new ArgumentException("Scene '" + name + "' is not in the build");
            pendingScene = name;
            pendingOperation = operation;
            pendingFrame = Time.frameCount;
        }

        internal static void Register(GameObject go)
        {
            if (!go.isAsset) objects.Add(go);
        }
        internal static List<GameObject> SceneObjects()
        {
            return objects.FindAll(go => !go.destroyed);
        }
        internal static bool Deferred(GameObject go) { return go.isAsset || deferDepth > 0; }

        internal static Component Create(Type type, GameObject go)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.attachedTo = go;
            go.components.Add(c);
            FillSerialized(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && !go.isAsset) behaviours.Add(mb);
            return c;
        }

        /// <summary>Public fields of serializable class types are never null, as after deserialization.</summary>
        static void FillSerialized(Component c)
        {
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (f.GetValue(c) != null || f.IsInitOnly) continue;
                Type t = f.FieldType;
                if (t == typeof(string)) f.SetValue(c, string.Empty);
                else if (t.IsArray) f.SetValue(c, Array.CreateInstance(t.GetElementType(), 0));
                else if (typeof(UnityEngine.Events.UnityEventBase).IsAssignableFrom(t) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                    f.SetValue(c, Activator.CreateInstance(t));
            }
        }

        internal static void Wake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
            if (!c.destroyed) c.OnActivated();
        }

        internal static void Activated(GameObject go)
        {
            if (go.isAsset || go.destroyed || Deferred(go)) return;
            foreach (Component c in go.components.ToArray())
            {
                if (c.awoken) c.OnActivated(); else Wake(c);
            }
            foreach (Transform child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) Activated(child.gameObject);
            }
        }

        /// <summary>Calls the named method of a script, public or private, logging its exception.</summary>
        internal static void Send(Component c, string message, params object[] args)
        {
            if (!(c is MonoBehaviour) || c.destroyed) return;
            MethodInfo m = FindMessage(c.GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                m.Invoke(c, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static MethodInfo FindMessage(Type type, string message, int argCount)
        {
            Tuple<Type, string, int> key = Tuple.Create(type, message, argCount);
            MethodInfo found;
            if (messageCache.TryGetValue(key, out found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name == message && m.GetParameters().Length == argCount) { found = m; break; }
                }
            }
            messageCache[key] = found;
            return found;
        }

        /// <summary>Sends a message to every script on the object.</summary>
        internal static void SendToObject(GameObject go, string message, params object[] args)
        {
            foreach (Component c in go.components.ToArray()) Send(c, message, args);
        }

        /// <summary>One frame: physics, Start, Update, coroutines, LateUpdate, the Destroy queue, a scene load.</summary>
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            FrameStarted?.Invoke();
            // Physics.Simulate runs exactly once per Step with the frame's own delta, and scripts
            // get no FixedUpdate message; Unity instead runs physics and FixedUpdate on a fixed
            // timestep, zero or more times per frame.
            Physics.Simulate(Time.deltaTime);

            MonoBehaviour[] current = behaviours.ToArray();
            foreach (MonoBehaviour b in current)
            {
                if (!b.started && b.awoken && !b.destroyed && b.isActiveAndEnabled)
                {
                    b.started = true;
                    // A Start declared as IEnumerator only returns an iterator, which is dropped
                    // here, so its body never runs; Unity runs such a Start as a coroutine.
                    Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in current)
            {
                if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "Update");
            }
            RunCoroutines();
            foreach (MonoBehaviour b in current)
            {
                if (b.started && !b.destroyed && b.isActiveAndEnabled) Send(b, "LateUpdate");
            }

            while (destroyQueue.Count > 0)
            {
                Object[] queued = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in queued) DestroyNow(o);
            }
            if (pendingScene != null && (pendingOperation == null || Time.frameCount > pendingFrame)) LoadPendingScene();
            behaviours.RemoveAll(b => b.destroyed);
            objects.RemoveAll(go => go.destroyed);
            FrameEnded?.Invoke();
        }

        /// <summary>Runs frames in real time, about 60 a second, until Application.Quit.</summary>
        public static void Run(Action beforeFrame)
        {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0;
            while (!Application.quitRequested)
            {
                beforeFrame?.Invoke();
                double now = clock.Elapsed.TotalSeconds;
                Step((float)Math.Min(0.1, Math.Max(now - last, 0.001)));
                last = now;
                int sleep = (int)(1000.0 / 60 - (clock.Elapsed.TotalSeconds - now) * 1000);
                if (sleep > 0) System.Threading.Thread.Sleep(sleep);
            }
        }

        static void LoadPendingScene()
        {
            string name = pendingScene;
            AsyncOperation operation = pendingOperation;
            pendingScene = null;
            pendingOperation = null;
            foreach (GameObject go in SceneObjects())
            {
                if (go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);
            }
            activeScene = name;
            int first = objects.Count;
            deferDepth++;
            try
            {
                scenes[name]();
            }
            finally
            {
                deferDepth--;
            }
            foreach (GameObject go in objects.GetRange(first, objects.Count - first))
            {
                if (go.transform.parent == null && go.activeInHierarchy) Activated(go);
            }
            if (operation != null) operation.isDone = true;
        }

        /// <summary>Destroys every object, kept or not, and forgets queued work: a fresh engine for a test.</summary>
        public static void Reset()
        {
            foreach (GameObject go in SceneObjects())
            {
                if (go.transform.parent == null) DestroyNow(go);
            }
            objects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            destroyQueue.Clear();
            pendingScene = null;
            pendingOperation = null;
            activeScene = string.Empty;
            Time.Reset();
            Application.quitRequested = false;
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj) destroyQueue.Add(obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.destroyed = true;
                if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
                return;
            }
            Component component = obj as Component;
            if (component == null) obj.destroyed = true; // an asset, such as a material
            else if (component is Transform) DestroyNow(component.gameObject);
            else
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
        }

        internal static Object Clone(Object original, Tuple<Vector3, Quaternion> placement)
        {
            GameObject source = original as GameObject ?? ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            bool assets = buildingAssets;
            buildingAssets = false;
            deferDepth++;
            GameObject root;
            try
            {
                root = CloneTree(source, null, map);
                foreach (KeyValuePair<Object, Object> pair in map)
                {
                    if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);
                }
            }
            finally
            {
                deferDepth--;
                buildingAssets = assets;
            }
            root.name = source.name + "(Clone)";
            root.transform.localPosition = placement != null ? placement.Item1 : source.transform.position;
            root.transform.localRotation = placement != null ? placement.Item2 : source.transform.rotation;
            if (root.activeInHierarchy) Activated(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject go = new GameObject(source.name);
            go.tag = source.tag;
            go.layer = source.layer;
            go.self = source.self;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            if (parent != null)
            {
                go.transform.parentTransform = parent;
                parent.children.Add(go.transform);
            }
            foreach (Component c in source.components)
            {
                if (!(c is Transform) && !c.destroyed) map[c] = Create(c.GetType(), go);
            }
            foreach (Transform child in source.transform.children) CloneTree(child.gameObject, go.transform, map);
            return go;
        }

        /// <summary>Copies what the engine would serialize: public (or [SerializeField]) fields of plain,
        /// engine and Object types, lists and arrays of them; references into the hierarchy are remapped.
        /// The stand-in's own components copy all their state.</summary>
        static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                bool own = t.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!own && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    object value;
                    if (TryCopy(f.FieldType, f.GetValue(source), map, out value)) f.SetValue(target, value);
                }
            }
        }

        static bool TryCopy(Type type, object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || (type.IsValueType && type.Namespace == "UnityEngine")) return true;
            if (typeof(Object).IsAssignableFrom(type))
            {
                Object mapped;
                if (value != null && map.TryGetValue((Object)value, out mapped)) copy = mapped;
                return true;
            }
            // A field of a plain class or struct type outside UnityEngine, other than a list or
            // array, returns false here, and so does a list or array of them. The clone then keeps
            // what FillSerialized left, null or a fresh empty instance. Unity's Instantiate copies
            // serializable classes and structs field by field.
            if (value == null) return false;
            Type element = type.IsArray ? type.GetElementType() : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;
            if (element == null) return false;
            IList source = (IList)value;
            IList list = type.IsArray ? (IList)Array.CreateInstance(element, source.Count) : (IList)Activator.CreateInstance(type);
            for (int i = 0; i < source.Count; i++)
            {
                object item;
                if (!TryCopy(element, source[i], map, out item)) return false;
                if (type.IsArray) list[i] = item; else list.Add(item);
            }
            copy = list;
            return true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (!co.owner || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (co.waitUntil()) Advance(co);
            }
            coroutines.RemoveAll(co => co.done);
        }

        static void Advance(Coroutine co)
        {
            while (true)
            {
                if (!co.owner || !co.owner.gameObject.activeInHierarchy)
                {
                    co.done = true;
                    return;
                }
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.done = true;
                    return;
                }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        co.done = true;
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                IEnumerator nested = yielded as IEnumerator;
                if (nested != null)
                {
                    co.stack.Push(nested);
                    continue;
                }
                int frame = Time.frameCount;
                WaitForSeconds wait = yielded as WaitForSeconds;
                Coroutine other = yielded as Coroutine;
                AsyncOperation operation = yielded as AsyncOperation;
                if (wait != null)
                {
                    float until = Time.time + wait.seconds;
                    co.waitUntil = () => Time.time >= until;
                }
                else if (other != null) co.waitUntil = () => other.done;
                else if (operation != null) co.waitUntil = () => operation.isDone;
                else co.waitUntil = () => Time.frameCount > frame;
                return;
            }
        }
    }
}
