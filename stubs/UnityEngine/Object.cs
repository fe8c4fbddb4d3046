// Stand-in for the Unity engine (UnityEngine): objects, game objects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        static bool Dead(Object o) => o is null || o.destroyed;

        /// <summary>
        /// A destroyed object equals null, as in the engine.
        /// </summary>
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies one object, without its children: each component's fields shallowly, but not the link to its
        /// object nor the engine's own state of a MonoBehaviour (Awake and Start run anew).
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var component = original as Component;
            var source = component?.gameObject ?? original as GameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.activeSelf = source.activeSelf;
            var from = (RectTransform)source.transform;
            var to = (RectTransform)copy.transform;
            (to.sizeDelta, to.anchoredPosition) = (from.sizeDelta, from.anchoredPosition);
            foreach (var c in source.components.Skip(1))
            {
                var n = copy.Add(c.GetType());
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    if (t != typeof(MonoBehaviour))
                        foreach (var f in t.GetFields(EngineHost.Declared))
                            f.SetValue(n, f.GetValue(c));
            }
            // Awake runs on the copies once all their fields are set.
            copy.SetActive(copy.activeSelf);
            return (T)(component is null ? copy : (Object)copy.components[source.components.IndexOf(component)]);
        }

        /// <summary>
        /// Immediate here; the engine would wait for the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.transform.SetParent(null);
                Kill(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
        }

        static void Kill(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components) c.destroyed = true;
            foreach (var child in go.transform.children) Kill(child.gameObject);
        }

        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).Root.kept = true;

        /// <summary>
        /// Only components are searched here, so FindObjectsOfType&lt;GameObject&gt; gives an empty
        /// array; Unity also returns game objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineHost.components.Where(c => !c.destroyed && c.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here, so the casts in Instantiate always succeed;
            // in Unity a new GameObject gets a plain Transform.
            transform = (Transform)Add(typeof(RectTransform));
        }

        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(Root.kept ? "DontDestroyOnLoad" : EngineHost.SceneName);

        internal GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;

        internal Component Add(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            EngineHost.components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Add(type);
            if (c is MonoBehaviour b && activeInHierarchy) EngineHost.Awake(b);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Behaviours added while the object was inactive get their Awake when it becomes active.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value && activeInHierarchy)
                foreach (var b in transform.GetComponentsInChildren<MonoBehaviour>(false)) EngineHost.Awake(b);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;

        public void SetParent(Transform parent) => SetParent(parent, true);

        /// <summary>
        /// worldPositionStays is ignored and only the child lists change; Unity, given true,
        /// adjusts the local position, rotation and scale to keep the world pose.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root object gives 0 here; Unity gives its index among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            var siblings = parentTransform.children;
            siblings.Remove(this);
            siblings.Insert(Math.Min(index, siblings.Count), this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// The rect always starts at 0,0 and takes its size from sizeDelta alone; in Unity its
        /// position follows the pivot and its size also the anchors.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }
}
