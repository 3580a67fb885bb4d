// Stand-in for the Unity engine's object model (UnityEngine.CoreModule): objects, game objects,
// components and transforms, kept in memory and driven frame by frame by Engine.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() { Live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }
        public int GetInstanceID() { return id; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && destroyed); }
        public override int GetHashCode() { return id; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// Unity can clone any Object, and a component comes with a copy of its whole game object;
        /// this stub throws for everything but a GameObject.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject go = original as GameObject;
            if (go == null) throw new NotSupportedException("only GameObjects are cloned here");
            var map = new Dictionary<object, object>();
            GameObject clone = go.CloneTree(map);
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Component) CopyFields((Component)pair.Key, (Component)pair.Value, map);
            clone.name = go.name + "(Clone)";
            clone.transform.SetParent(parent);
            clone.AwakeTree();
            return (T)(object)clone;
        }

        // Fields are copied as serialisation would: arrays and lists are new copies, references
        // into the cloned tree point at their clones.
        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            // Every instance field of the component's own classes is copied here, private ones
            // included, and any other object is shared by reference; Unity copies only serialised
            // fields and gives serialisable class instances copies of their own.
            for (Type t = from.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Transform)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            object mapped;
            if (map.TryGetValue(value, out mapped)) return mapped;
            Array array = value as Array;
            if (array != null)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList && value.GetType().IsGenericType)
            {
                IList list = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in (IList)value) list.Add(Remap(item, map));
                return list;
            }
            return value;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FindObjectsOfType<T>().FirstOrDefault();
        }

        // Only objects on active game objects are found, as in Unity.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => !(o is Component) || ((Component)(object)o).gameObject.activeInHierarchy).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public HideFlags hideFlags;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { owner = this });
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Only Awake is run here, once per component; Unity also sends OnEnable or OnDisable when
        /// the active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy) AwakeTree();
        }

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) c.RunAwake();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            if (c is Transform)
            {
                // A RectTransform takes the place of the plain transform.
                var old = transform;
                var rect = (Transform)c;
                rect.TakeOver(old);
                components[0] = rect;
                old.DestroyNow();
                return rect;
            }
            components.Add(c);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        internal GameObject CloneTree(Dictionary<object, object> map)
        {
            var clone = new GameObject(name) { active = active, hideFlags = hideFlags };
            map[this] = clone;
            foreach (Component c in components)
            {
                Component copy = c is Transform && c.GetType() == typeof(Transform) ? clone.transform : clone.AddComponentQuiet(c.GetType());
                map[c] = copy;
            }
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localScale = transform.localScale;
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(clone.transform);
            return clone;
        }

        Component AddComponentQuiet(Type type)
        {
            bool was = active;
            active = false;
            Component c = AddComponent(type);
            active = was;
            return c;
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        bool awoken;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }
        public override string name { get { return owner.name; } set { owner.name = value; } }

        public T GetComponent<T>() { return owner.GetComponent<T>(); }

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
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        internal void RunAwake()
        {
            if (awoken || destroyed) return;
            awoken = true;
            Engine.Call(this, "Awake");
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            if (owner != null) owner.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field in the stub; in Unity enabled is a property, and changing it runs
        /// OnEnable or OnDisable on scripts.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        /// <summary>
        /// The local position is kept as it is; Unity's one-argument SetParent keeps the world
        /// position instead and recomputes the local one.
        /// </summary>
        public void SetParent(Transform value)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = value;
            if (value != null) value.children.Add(this);
        }

        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }

        /// <summary>
        /// An object with no parent is left where it is and GetSiblingIndex gives it 0, whereas
        /// Unity orders root objects within the scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
        }

        // World position: the parent's world position plus the local one (no rotation or scale).
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        internal void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localScale = old.localScale;
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            foreach (Transform child in old.children) { child.parentTransform = this; children.Add(child); }
            old.children.Clear();
            old.parentTransform = null;
        }
    }

    // Anchors are taken at the parent's pivot, so anchoredPosition is the local x and y.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition
        {
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public sealed class CanvasRenderer : Component
    {
        float alpha = 1f;
        public void SetAlpha(float value) { alpha = value; }
        public float GetAlpha() { return alpha; }
    }

    public sealed class Sprite : Object
    {
        // A blank placeholder named after what it shows.
        public static Sprite Blank(string name) { return new Sprite { name = name }; }
    }

    public sealed class Material : Object { }
}
