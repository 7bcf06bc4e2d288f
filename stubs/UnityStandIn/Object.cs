// Plain stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform, MonoBehaviour): not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>How FindObjectsByType sorts its results.</summary>
    public enum FindObjectsSortMode { None, InstanceID }

    /// <summary>Whether the Find methods include inactive objects.</summary>
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>The base of every engine object: compares equal to null once destroyed.</summary>
    public class Object
    {
        private static int nextInstanceId = 1;
        [NonSerialized] internal int instanceId = nextInstanceId++;
        [NonSerialized] internal bool destroyed;

        /// <summary>The object's name.</summary>
        public virtual string name { get; set; } = "";

        // A unique id, in creation order.
        public int GetInstanceID() => instanceId;

        // False for null or destroyed objects.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        // Equal when both are the same object, or both are null or destroyed.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        // The negation of ==.
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Reference equality, with destroyed objects equal to null.
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        // The instance id.
        public override int GetHashCode() => instanceId;

        // The object's name.
        public override string ToString() => name;

        // Destroys a game object or component at the end of the frame.
        public static void Destroy(Object obj) => Engine.Destroy(obj);

        // Keeps a root object alive across single scene loads.
        public static void DontDestroyOnLoad(Object target) => Engine.DontDestroyOnLoad(target);

        // Clones an object with its hierarchy.
        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, null, null);

        // Clones an object at a position and rotation.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Instantiate(original, position, rotation, null);

        // Clones an object at a position and rotation under a parent.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Instantiate(original, position, rotation, parent);

        // Clones an object under a parent.
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Instantiate(original, null, null, parent);

        // The loaded objects of a type, active ones only.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) => Engine.FindObjects<T>(false).ToArray();

        // The loaded objects of a type.
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).ToArray();

        // Any loaded active object of a type.
        public static T FindAnyObjectByType<T>() => Engine.FindObjects<T>(false).FirstOrDefault();

        // Any loaded object of a type.
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();

        // The first loaded active object of a type.
        public static T FindFirstObjectByType<T>() => Engine.FindObjects<T>(false).FirstOrDefault();

        // The first loaded object of a type.
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) => Engine.FindObjects<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
    }

    /// <summary>An object in a scene: a name, a tag, an active state, a transform and components.</summary>
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal SceneData sceneData;
        [NonSerialized] internal bool activeSelfValue = true;

        /// <summary>The object's tag.</summary>
        public string tag { get; set; } = "Untagged";

        /// <summary>The object's transform.</summary>
        public Transform transform { get; private set; }

        /// <summary>This object.</summary>
        public GameObject gameObject => this;

        // Creates an object in the active scene (or the scene being built).
        public GameObject() : this("New Game Object") { }

        // Creates a named object, with the given components (RectTransform makes it a UI object).
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Register(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform)))
            {
                AddComponent(type);
            }
        }

        /// <summary>Whether this object itself is active.</summary>
        public bool activeSelf => activeSelfValue;

        /// <summary>Whether this object and all its parents are active.</summary>
        public bool activeInHierarchy => activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>The scene that holds this object.</summary>
        public SceneManagement.Scene scene => new SceneManagement.Scene(sceneData);

        // Activates or deactivates the object, sending Awake, OnEnable and OnDisable as Unity does.
        public void SetActive(bool value) => Engine.SetActive(this, value);

        // Whether the object has the tag.
        public bool CompareTag(string otherTag) => tag == otherTag;

        // Adds a component; it wakes at once when the object is active in a scene.
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Adds a component of a type.
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.ComponentAdded(component);
            return component;
        }

        // Links a component to this object.
        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // The first component of a type (or interface).
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // The first component of a type.
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        // The first component of a type on this object or its children, depth first.
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // The components of a type on this object and its children, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        // The first active object with a tag.
        public static GameObject FindGameObjectWithTag(string tag) => Engine.LoadedObjects(false).FirstOrDefault(o => o.tag == tag);

        // The first active object with a name.
        public static GameObject Find(string name) => Engine.LoadedObjects(false).FirstOrDefault(o => o.name == name);
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        [NonSerialized] private GameObject owner;

        /// <summary>The object this component is attached to.</summary>
        public GameObject gameObject { get => owner; internal set => owner = value; }

        /// <summary>The object's transform.</summary>
        public Transform transform => owner.transform;

        /// <summary>The object's tag.</summary>
        public string tag { get => owner.tag; set => owner.tag = value; }

        /// <summary>The object's name.</summary>
        public override string name { get => owner?.name ?? ""; set { if (owner is not null) { owner.name = value; } } }

        // Whether the object has the tag.
        public bool CompareTag(string otherTag) => owner.tag == otherTag;

        // The first component of a type on the object.
        public T GetComponent<T>() => owner.GetComponent<T>();

        // The first component of a type on the object or its children.
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

        // The components of a type on the object and its children.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    /// <summary>A component that can be enabled and disabled.</summary>
    public class Behaviour : Component
    {
        [NonSerialized] internal bool enabledValue = true;

        /// <summary>Whether the component gets its messages.</summary>
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                enabledValue = value;
                Engine.EnabledChanged(this);
            }
        }

        /// <summary>Whether the component is enabled on an active object.</summary>
        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }

    /// <summary>A script: gets the player loop's messages and runs coroutines.</summary>
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Starts a coroutine, running it to its first yield at once.
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        // Stops a coroutine.
        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null)
            {
                routine.stopped = true;
            }
        }

        // Stops every coroutine of this script.
        public void StopAllCoroutines()
        {
            foreach (Coroutine routine in coroutines)
            {
                routine.stopped = true;
            }
        }
    }

    /// <summary>A position, rotation and scale in a hierarchy; world positions add up the parents' positions.</summary>
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        /// <summary>The position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }

        /// <summary>The rotation.</summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        /// <summary>The scale.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>The world position.</summary>
        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue is null ? value : value - parentValue.position;
        }

        /// <summary>The parent, or null at the root.</summary>
        public Transform parent { get => parentValue; set => SetParent(value); }

        /// <summary>The number of children.</summary>
        public int childCount => children.Count;

        // The child at an index.
        public Transform GetChild(int index) => children[index];

        // Moves the transform.
        public void Translate(Vector3 translation) => localPosition += translation;

        // Reparents the transform, keeping its world position.
        public void SetParent(Transform newParent) => SetParent(newParent, true);

        // Reparents the transform.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            Engine.Reparented(gameObject);
        }

        // This transform and its descendants, depth first.
        internal IEnumerable<Transform> Walk()
        {
            yield return this;
            foreach (Transform child in children.ToArray())
            {
                foreach (Transform t in child.Walk())
                {
                    yield return t;
                }
            }
        }

        // The children.
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    /// <summary>A UI transform: a world position and a size, centred on the position.</summary>
    public class RectTransform : Transform
    {
        /// <summary>The size of the rectangle.</summary>
        public Vector2 sizeDelta { get; set; }

        /// <summary>The rectangle around the position.</summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);

        // Whether a point lies inside the rectangle in world space.
        internal bool Holds(Vector2 point) => new Rect(position.x - sizeDelta.x / 2, position.y - sizeDelta.y / 2, sizeDelta.x, sizeDelta.y).Contains(point);
    }

    /// <summary>A running coroutine.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal object waitingOn;
        internal float resumeTime;
        internal bool stopped;
        internal bool done;
    }

    /// <summary>The base of the coroutine yields.</summary>
    public class YieldInstruction { }

    /// <summary>Waits for scaled seconds.</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        // Waits this many scaled seconds.
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits for real seconds.</summary>
    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        // Waits this many real seconds.
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Waits for the end of the next fixed step.</summary>
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    /// <summary>Marks a private field as serialized.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    /// <summary>An inspector tooltip.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class TooltipAttribute : Attribute
    {
        // The tooltip text.
        public TooltipAttribute(string tooltip) { }
    }

    /// <summary>An inspector range.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute
    {
        // The range bounds.
        public RangeAttribute(float min, float max) { }
    }
}
