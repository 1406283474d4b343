// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform): only the members the scripts and the example call.
// The scene itself, the frame loop and the messages live in Host.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) { return aNull && bNull; }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Compares references only, so a destroyed object does not equal null here, unlike Unity,
        /// where Equals treats a destroyed object as equal to null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static T Instantiate<T>(T original) where T : Object => Host.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Host.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Host.Clone(original, null);
            Transform t = clone is GameObject g ? g.transform : ((Component)(Object)clone).transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }

        public static void Destroy(Object obj) => Host.Destroy(obj);
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object => Host.SceneComponents().Where(c => c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isPrefab;
        bool active = true;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            // Every new object gets a RectTransform here, unlike Unity, which gives an object
            // created with new GameObject a plain Transform.
            transform = new RectTransform();
            transform.gameObject = this;
            components.Add(transform);
            Host.Register(this, transform);
        }

        internal void SetActiveFlag(bool value) => active = value;
        public void SetActive(bool value) => Host.SetActive(this, value);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Host.AddComponent(this, type);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>()
        {
            if (!activeInHierarchy) { return new T[0]; }
            List<T> found = components.OfType<T>().ToList();
            foreach (Transform child in transform)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>());
            }
            return found.ToArray();
        }

        public void SendMessage(string methodName)
        {
            if (!activeInHierarchy) { return; }
            foreach (Component c in components.ToList())
            {
                Host.Send(c, methodName);
            }
        }

        public static GameObject Find(string name)
        {
            return Host.SceneObjects().FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: setting it calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Host.StartCoroutine(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal AsyncOperation waitingFor;
    }

    public class AsyncOperation
    {
        public virtual bool isDone => true;
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal float angle;

        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;

        public Vector3 position
        {
            // World position is the parent's position plus the local offset, so the parent's
            // rotation and scale are ignored here, unlike Unity.
            get => parentTransform is null ? localPosition : parentTransform.position + localPosition;
            set => localPosition = parentTransform is null ? value : value - parentTransform.position;
        }

        public Quaternion rotation
        {
            get => Quaternion.Euler(0, 0, angle);
            // Only the angle about z is kept, so any x or y part of the rotation is lost here,
            // unlike Unity.
            set => angle = 2f * Mathf.Atan2(value.z, value.w) * Mathf.Rad2Deg;
        }

        public Vector3 up => new Vector3(-Mathf.Sin(angle * Mathf.Deg2Rad), Mathf.Cos(angle * Mathf.Deg2Rad), 0);
        public Vector3 right => new Vector3(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad), 0);

        /// <summary>
        /// Keeps localPosition, so the world position changes with the new parent, unlike Unity's
        /// SetParent(parent), which keeps the world position.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            lock (Host.gate)
            {
                parentTransform?.children.Remove(this);
                parentTransform = newParent;
                newParent?.children.Add(this);
            }
        }

        public Transform GetChild(int index) => children[index];
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform is null) { return; }
            List<Transform> siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal virtual void CopyFrom(Transform t)
        {
            localPosition = t.localPosition;
            localScale = t.localScale;
            angle = t.angle;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin, anchorMax, pivot, offsetMin, offsetMax;

        /// <summary>
        /// Always starts at 0,0 with sizeDelta as its size in this stub, unlike Unity, which
        /// offsets the rect by the pivot and sizes it from the anchors as well.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);

        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r)
            {
                sizeDelta = r.sizeDelta;
                anchorMin = r.anchorMin;
                anchorMax = r.anchorMax;
                pivot = r.pivot;
                offsetMin = r.offsetMin;
                offsetMax = r.offsetMax;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public static class Resources
    {
        public static Object Load(string path) => Host.resources.TryGetValue(path, out Object o) ? o : null;
    }
}
