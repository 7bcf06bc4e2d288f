// Plain stand-in for Unity's player loop, scenes and object lifetime: not the real engine. The host (example/) registers the
// scenes' builders and calls Frame; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>A loaded scene's state.</summary>
    internal sealed class SceneData
    {
        internal string name;
        internal int buildIndex;
        internal int handle;
        internal bool isLoaded;
    }

    /// <summary>The stand-in's player loop: scenes, messages, coroutines, physics, async continuations and destruction.</summary>
    public static class Engine
    {
        private static readonly Dictionary<string, (int index, Action build)> builders = new Dictionary<string, (int, Action)>();
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<SceneData> scenes = new List<SceneData>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<(SceneData target, string name, LoadSceneMode mode, AsyncOperation operation, bool unload)> sceneRequests = new();
        private static readonly HashSet<Component> awoken = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly SceneData dontDestroyOnLoad = new SceneData { name = "DontDestroyOnLoad", buildIndex = -1, handle = -1, isLoaded = true };
        private static SceneData building;
        private static SceneData active;
        private static int nextHandle = 1;
        private static float fixedAccumulator;

        /// <summary>The loop's synchronisation context: async continuations run on the loop's thread, once a frame.</summary>
        public static LoopContext Context { get; private set; } = new LoopContext();

        /// <summary>True once Application.Quit was called.</summary>
        public static bool QuitRequested { get; internal set; }

        /// <summary>Registers the builder of a scene: it creates the scene's objects and sets their fields.</summary>
        public static void RegisterScene(string name, int buildIndex, Action build) => builders[name] = (buildIndex, build);

        /// <summary>Destroys every object (with OnDestroy, as when the game quits) and forgets the scenes and engine state.</summary>
        public static void Reset()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (GameObject o in objects.Where(o => o.transform.parent is null).ToArray())
            {
                DestroyNow(o);
            }
            objects.Clear();
            scenes.Clear();
            destroyQueue.Clear();
            sceneRequests.Clear();
            awoken.Clear();
            started.Clear();
            building = null;
            active = null;
            fixedAccumulator = 0;
            QuitRequested = false;
            Context = new LoopContext();
            SynchronizationContext.SetSynchronizationContext(Context);
            Time.Reset();
            Input.Reset();
            Cursor.Reset();
            Physics2D.Reset();
            SceneManager.ResetEvents();
        }

        /// <summary>Loads a scene by name at once (the host's first scene).</summary>
        public static void Boot(string sceneName)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            LoadNow(sceneName, LoadSceneMode.Single, null);
        }

        /// <summary>Creates an object that belongs to no scene: a prefab, never awake, never updated, never found.</summary>
        public static GameObject NewPrefab(string name, params Type[] components)
        {
            SceneData saved = building;
            building = null;
            prefabMode = true;
            try
            {
                return new GameObject(name, components);
            }
            finally
            {
                prefabMode = false;
                building = saved;
            }
        }

        private static bool prefabMode;

        /// <summary>Runs one frame of deltaTime real seconds.</summary>
        public static void Frame(float deltaTime)
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            // Frames longer than 0.1 seconds are cut to 0.1 here, a fixed limit, while Unity caps
            // a frame with the settable Time.maximumDeltaTime, a third of a second by default.
            Time.Advance(Math.Min(deltaTime, 0.1f));
            ProcessSceneRequests();
            RunStarts();
            fixedAccumulator += Time.deltaTime;
            while (fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Broadcast("FixedUpdate");
                Physics2D.Step(Time.fixedDeltaTime);
                RunCoroutines(true);
                Time.inFixedStep = false;
            }
            RunStarts();
            Broadcast("Update");
            RunCoroutines(false);
            Context.Pump();
            Broadcast("LateUpdate");
            ProcessDestroyQueue();
            Input.EndFrame();
        }

        // Adds a new object to the scene being built, or to the active scene.
        internal static void Register(GameObject gameObject)
        {
            gameObject.sceneData = prefabMode ? null : building ?? active;
            objects.Add(gameObject);
        }

        // The objects of the loaded scenes (and DontDestroyOnLoad), in creation order.
        internal static IEnumerable<GameObject> LoadedObjects(bool includeInactive) => objects.Where(o => !o.destroyed && o.sceneData is not null && o.sceneData.isLoaded && (includeInactive || o.activeInHierarchy));

        // The components of a type on the loaded objects.
        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) => LoadedObjects(includeInactive).SelectMany(o => o.components.OfType<T>()).Where(c => c is not Behaviour b || includeInactive || b.enabledValue);

        // Wakes a component added at run time.
        internal static void ComponentAdded(Component component)
        {
            GameObject owner = component.gameObject;
            if (owner.sceneData is not null && owner.sceneData != building && owner.sceneData.isLoaded && owner.activeInHierarchy)
            {
                Wake(component);
            }
        }

        // Moves a reparented object (and its children) into its new parent's scene.
        internal static void Reparented(GameObject gameObject)
        {
            if (gameObject.transform.parent is null)
            {
                return;
            }
            SceneData scene = gameObject.transform.parent.gameObject.sceneData;
            foreach (Transform t in gameObject.transform.Walk())
            {
                t.gameObject.sceneData = scene;
            }
        }

        // Sets an object's active state with Awake, OnEnable and OnDisable.
        internal static void SetActive(GameObject gameObject, bool value)
        {
            if (gameObject.activeSelfValue == value)
            {
                return;
            }
            bool wasActive = gameObject.activeInHierarchy;
            gameObject.activeSelfValue = value;
            bool live = gameObject.sceneData is not null && gameObject.sceneData != building && gameObject.sceneData.isLoaded;
            if (!live || wasActive == gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Transform t in gameObject.transform.Walk().Where(t => value ? t.gameObject.activeInHierarchy : t.gameObject.activeSelfValue).ToArray())
            {
                foreach (Component c in t.gameObject.components.ToArray())
                {
                    if (value)
                    {
                        Wake(c);
                    }
                    else if (awoken.Contains(c))
                    {
                        if (c is MonoBehaviour m)
                        {
                            m.StopAllCoroutines();
                        }
                        if (c is Behaviour b && b.enabledValue)
                        {
                            Send(c, "OnDisable");
                        }
                    }
                }
            }
        }

        // Sends OnEnable or OnDisable when a behaviour is switched on an active object.
        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!awoken.Contains(behaviour) || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            Send(behaviour, behaviour.enabledValue ? "OnEnable" : "OnDisable");
        }

        // Awake (once) and OnEnable for a component on an active object.
        private static void Wake(Component component)
        {
            if (component.destroyed)
            {
                return;
            }
            if (awoken.Add(component))
            {
                Send(component, "Awake");
            }
            if (component is Behaviour b && b.enabledValue && !component.destroyed && component.gameObject.activeInHierarchy)
            {
                Send(component, "OnEnable");
            }
        }

        // Start for every awake, enabled component that has not started.
        private static void RunStarts()
        {
            // In this stub, Start runs in instanceId order, and so do the frame messages sent by
            // Broadcast, so every run gives the same order; Unity sets no order across scripts
            // unless Script Execution Order is used.
            foreach (Component c in awoken.ToArray().OrderBy(c => c.instanceId))
            {
                if (!c.destroyed && c is Behaviour b && b.enabledValue && c.gameObject.activeInHierarchy && c.gameObject.sceneData is not null && c.gameObject.sceneData.isLoaded && started.Add(c))
                {
                    Send(c, "Start");
                }
            }
        }

        // Sends a message to every started, enabled behaviour on an active object.
        private static void Broadcast(string message)
        {
            foreach (Component c in started.ToArray().OrderBy(c => c.instanceId))
            {
                if (!c.destroyed && c is Behaviour b && b.enabledValue && c.gameObject.activeInHierarchy)
                {
                    Send(c, message);
                }
            }
        }

        /// <summary>Sends a message (found by name, at any access level, on the most derived class that declares it) to a component.</summary>
        public static void Send(Component component, string message, params object[] arguments)
        {
            // Only a method with exactly as many parameters as arguments is found. A parameterless
            // OnCollisionEnter2D() is therefore skipped when the collision is passed, unlike
            // Unity, which also calls such a message when its parameter is left out.
            MethodInfo method = FindMessage(component.GetType(), message, arguments.Length);
            if (method is null)
            {
                return;
            }
            try
            {
                method.Invoke(component, arguments);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        // The message method of a type, cached.
        private static MethodInfo FindMessage(Type type, string message, int parameterCount)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found))
            {
                return found;
            }
            for (Type t = type; t is not null && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == parameterCount);
                if (found is not null)
                {
                    break;
                }
            }
            messages[(type, message)] = found;
            return found;
        }

        // Sends a message to every component of an object, if it is active and awake.
        internal static void SendToObject(GameObject gameObject, string message, params object[] arguments)
        {
            if (gameObject.destroyed || !gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in gameObject.components.ToArray())
            {
                if (awoken.Contains(c) && !c.destroyed && (c is not Behaviour b || b.enabledValue))
                {
                    Send(c, message, arguments);
                }
            }
        }

        // Starts a coroutine and runs it to its first yield.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            owner.coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        // Resumes the coroutines whose wait is over.
        private static void RunCoroutines(bool fixedStep)
        {
            foreach (MonoBehaviour owner in awoken.OfType<MonoBehaviour>().Where(m => m.coroutines.Count > 0).OrderBy(c => c.instanceId).ToArray())
            {
                foreach (Coroutine coroutine in owner.coroutines.ToArray())
                {
                    if (coroutine.stopped || coroutine.done || owner.destroyed || !owner.gameObject.activeInHierarchy)
                    {
                        owner.coroutines.Remove(coroutine);
                        continue;
                    }
                    bool ready = coroutine.waitingOn switch
                    {
                        WaitForFixedUpdate => fixedStep,
                        WaitForSeconds => !fixedStep && Time.time >= coroutine.resumeTime,
                        WaitForSecondsRealtime => !fixedStep && Time.realtimeSinceStartup >= coroutine.resumeTime,
                        Coroutine other => !fixedStep && (other.done || other.stopped),
                        _ => !fixedStep,
                    };
                    if (ready)
                    {
                        Step(coroutine);
                    }
                }
            }
        }

        // Runs a coroutine until its next yield.
        private static void Step(Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0 && !coroutine.stopped)
            {
                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    coroutine.done = true;
                    return;
                }
                if (!more)
                {
                    coroutine.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                coroutine.waitingOn = current;
                coroutine.resumeTime = current switch
                {
                    WaitForSeconds w => Time.time + w.seconds,
                    WaitForSecondsRealtime r => Time.realtimeSinceStartup + r.seconds,
                    _ => 0,
                };
                return;
            }
            coroutine.done = true;
        }

        // Queues an object for destruction at the end of the frame.
        internal static void Destroy(Object obj)
        {
            if (obj is not null && !obj.destroyed && !destroyQueue.Contains(obj))
            {
                destroyQueue.Add(obj);
            }
        }

        // Destroys the queued objects, and those that their OnDestroy queues.
        private static void ProcessDestroyQueue()
        {
            while (destroyQueue.Count > 0)
            {
                Object obj = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        // Destroys an object or component now, with OnDestroy.
        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                Transform[] hierarchy = gameObject.transform.Walk().ToArray();
                foreach (Transform t in hierarchy)
                {
                    foreach (Component c in t.gameObject.components.ToArray())
                    {
                        DestroyComponent(c);
                    }
                }
                foreach (Transform t in hierarchy)
                {
                    t.gameObject.destroyed = true;
                    objects.Remove(t.gameObject);
                }
                gameObject.transform.parentValue?.children.Remove(gameObject.transform);
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject.components.Remove(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        // OnDestroy for a woken component, then marks it destroyed.
        private static void DestroyComponent(Component component)
        {
            if (component.destroyed)
            {
                return;
            }
            if (awoken.Contains(component))
            {
                // Only OnDestroy is sent here. Unity first sends OnDisable to an enabled behaviour
                // on an active object that is destroyed, including when a scene is unloaded.
                Send(component, "OnDestroy");
            }
            component.destroyed = true;
            awoken.Remove(component);
            started.Remove(component);
            Physics2D.Forget(component);
        }

        // Moves a root object into the DontDestroyOnLoad scene.
        internal static void DontDestroyOnLoad(Object target)
        {
            GameObject root = target is Component c ? c.gameObject : target as GameObject;
            if (root is null)
            {
                return;
            }
            // A child is handled by climbing to its root and moving the whole hierarchy. Unity
            // accepts only root objects, or components on them, and logs a warning for a child.
            while (root.transform.parent is not null)
            {
                root = root.transform.parent.gameObject;
            }
            foreach (Transform t in root.transform.Walk())
            {
                t.gameObject.sceneData = dontDestroyOnLoad;
            }
        }

        // Clones an object (or a component's object) as Unity does.
        internal static T Instantiate<T>(T original, Vector3? position, Quaternion? rotation, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : original as GameObject;
            if (source is null)
            {
                // Only game objects and components can be cloned in this stub, and anything else,
                // such as a Material or ScriptableObject, throws; Unity can instantiate any
                // Object.
                throw new ArgumentException("Only game objects and components can be instantiated.");
            }
            SceneData scene = parent is not null ? parent.gameObject.sceneData : active;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = CloneHierarchy(source, scene, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component from && pair.Value is Component to && from is not Transform)
                {
                    Serialization.Copy(from, to, map);
                }
            }
            clone.name = source.name + "(Clone)";
            if (parent is not null)
            {
                clone.transform.SetParent(parent, false);
            }
            clone.transform.position = position ?? (parent is not null ? parent.position + source.transform.localPosition : source.transform.position);
            clone.transform.rotation = rotation ?? source.transform.rotation;
            if (scene is not null && scene.isLoaded && scene != building)
            {
                foreach (Transform t in clone.transform.Walk().Where(t => t.gameObject.activeInHierarchy).ToArray())
                {
                    foreach (Component component in t.gameObject.components.ToArray())
                    {
                        Wake(component);
                    }
                }
            }
            return original is Component ? (T)map[original] : (T)(Object)clone;
        }

        // Creates the clone's objects and components, without waking them.
        private static GameObject CloneHierarchy(GameObject source, SceneData scene, Dictionary<Object, Object> map)
        {
            bool isRect = source.transform is RectTransform;
            GameObject clone = isRect ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            clone.sceneData = scene;
            clone.tag = source.tag;
            clone.activeSelfValue = source.activeSelfValue;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localScale = source.transform.localScale;
            clone.transform.rotation = source.transform.rotation;
            if (clone.transform is RectTransform rect)
            {
                // Of a RectTransform's settings, only sizeDelta is carried over by this stub;
                // Unity's clone keeps every RectTransform setting, such as the anchors and pivot.
                rect.sizeDelta = ((RectTransform)source.transform).sizeDelta;
            }
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (Component component in source.components.Where(c => c is not Transform))
            {
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childClone = CloneHierarchy(child.gameObject, scene, map);
                childClone.transform.parentValue = clone.transform;
                clone.transform.children.Add(childClone.transform);
            }
            return clone;
        }

        // Loads a scene now: Single removes the other scenes' objects (but DontDestroyOnLoad's); Awake, then sceneLoaded.
        private static void LoadNow(string name, LoadSceneMode mode, AsyncOperation operation)
        {
            if (!builders.TryGetValue(name, out (int index, Action build) entry))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                operation?.Complete();
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData old in scenes.ToArray())
                {
                    UnloadNow(old);
                }
            }
            SceneData scene = new SceneData { name = name, buildIndex = entry.index, handle = nextHandle++, isLoaded = true };
            scenes.Add(scene);
            building = scene;
            try
            {
                entry.build();
            }
            finally
            {
                building = null;
            }
            if (mode == LoadSceneMode.Single || active is null)
            {
                active = scene;
            }
            foreach (GameObject o in objects.Where(o => o.sceneData == scene).ToArray())
            {
                if (!o.activeInHierarchy)
                {
                    continue;
                }
                foreach (Component c in o.components.ToArray())
                {
                    Wake(c);
                }
            }
            SceneManager.RaiseSceneLoaded(new Scene(scene), mode);
            operation?.Complete();
        }

        // Unloads a scene and destroys its objects.
        private static void UnloadNow(SceneData scene)
        {
            foreach (GameObject o in objects.Where(o => o.sceneData == scene && o.transform.parent is null).ToArray())
            {
                DestroyNow(o);
            }
            scene.isLoaded = false;
            scenes.Remove(scene);
            if (active == scene)
            {
                active = scenes.LastOrDefault();
            }
        }

        // Loads and unloads the scenes asked for since the last frame.
        private static void ProcessSceneRequests()
        {
            // Each requested load or unload is done in full at the start of the next frame.
            // Unity's LoadSceneAsync can spread a load over several frames, reporting progress
            // along the way.
            while (sceneRequests.Count > 0)
            {
                var request = sceneRequests[0];
                sceneRequests.RemoveAt(0);
                if (request.unload)
                {
                    if (request.target is not null && request.target.isLoaded)
                    {
                        UnloadNow(request.target);
                    }
                    request.operation.Complete();
                }
                else
                {
                    LoadNow(request.name, request.mode, request.operation);
                }
            }
        }

        // Asks for a scene load at the start of the next frame.
        internal static AsyncOperation RequestLoad(string name, LoadSceneMode mode)
        {
            AsyncOperation operation = new AsyncOperation();
            sceneRequests.Add((null, name, mode, operation, false));
            return operation;
        }

        // Asks for a scene unload at the start of the next frame.
        internal static AsyncOperation RequestUnload(SceneData scene)
        {
            AsyncOperation operation = new AsyncOperation();
            sceneRequests.Add((scene, null, LoadSceneMode.Single, operation, true));
            return operation;
        }

        // The name registered for a build index.
        internal static string SceneNameOf(int buildIndex) => builders.FirstOrDefault(b => b.Value.index == buildIndex).Key;

        // The loaded scenes.
        internal static IReadOnlyList<SceneData> Scenes => scenes;

        // The active scene.
        internal static SceneData ActiveScene { get => active; set => active = value; }
    }

    /// <summary>A single-threaded synchronisation context whose posted work runs when the loop pumps it.</summary>
    public sealed class LoopContext : SynchronizationContext
    {
        private readonly Queue<(SendOrPostCallback callback, object state)> queue = new Queue<(SendOrPostCallback, object)>();
        private readonly object gate = new object();

        // Queues work for the next pump.
        public override void Post(SendOrPostCallback d, object state)
        {
            lock (gate)
            {
                queue.Enqueue((d, state));
            }
        }

        // Runs work at once.
        public override void Send(SendOrPostCallback d, object state) => d(state);

        // This context (async code never leaves the loop's thread).
        public override SynchronizationContext CreateCopy() => this;

        // Runs the work queued so far; an exception that escapes is logged and the game goes on.
        public void Pump()
        {
            int count;
            lock (gate)
            {
                count = queue.Count;
            }
            for (int i = 0; i < count; i++)
            {
                (SendOrPostCallback callback, object state) item;
                lock (gate)
                {
                    item = queue.Dequeue();
                }
                try
                {
                    item.callback(item.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
