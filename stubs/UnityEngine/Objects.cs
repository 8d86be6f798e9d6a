// Stand-in of the Unity engine: a plain object, component and hierarchy model with the engine's
// messages and one frame of its loop, written from what src/ calls. It is not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly MethodInfo s_memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public virtual string name { get; set; }

        // Copies as the engine's serializer does: plain classes, lists and arrays become new
        // objects, references to engine Objects stay shared.
        public static T Instantiate<T>(T original) where T : Object
        {
            // All fields are copied, private ones included. A component copy is added to no
            // GameObject. Unity's Instantiate leaves non-serialized fields at their defaults and
            // clones a component's whole GameObject.
            T copy = (T)s_memberwiseClone.Invoke(original, null);
            CopyFields(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static object CopyValue(object value)
        {
            if (value == null || value is Object || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            object copy = s_memberwiseClone.Invoke(value, null);
            Array array = copy as Array;
            if (array == null)
            {
                CopyFields(copy);
            }
            else
            {
                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(CopyValue(array.GetValue(i)), i);
                }
            }
            return copy;
        }

        private static void CopyFields(object target)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(target, CopyValue(f.GetValue(target)));
                }
            }
        }

        /// <summary>
        /// Removal happens at once here, while Unity's Destroy waits until after the current Update
        /// loop. An Object that is neither Component nor GameObject, such as a ScriptableObject, is
        /// left alone here, whereas Unity destroys it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Component component = obj as Component;
            if (component != null)
            {
                component.gameObject.RemoveComponent(component);
            }
            else if (obj is GameObject)
            {
                ((GameObject)obj).DestroyTree();
            }
        }

        // The live components of type T on objects that are active in the hierarchy.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (go.activeInHierarchy)
                {
                    found.AddRange(go.GetComponents<T>());
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // Looks at this object first, then its parents.
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default(T);
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awake;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled != value)
                {
                    m_enabled = value;
                    if (m_awake && gameObject.activeInHierarchy)
                    {
                        SendMessage(value ? "OnEnable" : "OnDisable");
                    }
                }
            }
        }

        internal void Activate()
        {
            if (!m_awake)
            {
                m_awake = true;
                SendMessage("Awake");
            }
            if (m_enabled)
            {
                SendMessage("OnEnable");
            }
        }

        // Calls the most derived declaration of the message, public or private, if any.
        internal void SendMessage(string message)
        {
            for (Type t = GetType(); t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_scene.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        // On an inactive object the new component's Awake waits for SetActive(true).
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            m_components.Add(component);
            Behaviour behaviour = component as Behaviour;
            if (behaviour != null && activeInHierarchy)
            {
                behaviour.Activate();
            }
            return component;
        }

        public T GetComponent<T>()
        {
            T[] found = GetComponents<T>();
            return found.Length > 0 ? found[0] : default(T);
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T)
                {
                    found.Add((T)(object)c);
                }
            }
            return found.ToArray();
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            if (wasActive != activeInHierarchy)
            {
                HierarchyActiveChanged(value);
            }
        }

        private void HierarchyActiveChanged(bool active)
        {
            foreach (Behaviour b in GetComponents<Behaviour>())
            {
                if (active)
                {
                    b.Activate();
                }
                else if (b.m_awake && b.enabled)
                {
                    b.SendMessage("OnDisable");
                }
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf)
                {
                    child.gameObject.HierarchyActiveChanged(active);
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            Behaviour b = component as Behaviour;
            if (b != null && b.m_awake)
            {
                if (b.enabled && activeInHierarchy)
                {
                    b.SendMessage("OnDisable");
                }
                b.SendMessage("OnDestroy");
            }
            m_components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component c in m_components.ToArray())
            {
                RemoveComponent(c);
            }
            transform.SetParent(null);
            s_scene.Remove(this);
        }
    }

    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 localEulerAngles;

        public Transform parent { get { return m_parent; } }

        public Vector3 position
        {
            // Only offsets are added here, ignoring parent rotation and scale, unlike Unity's
            // Transform.
            get { return m_parent == null ? localPosition : m_parent.position + localPosition; }
            set { localPosition = m_parent == null ? value : value - m_parent.position; }
        }

        // Keeps the local position, so a child snaps to its new parent.
        public void SetParent(Transform newParent)
        {
            // Unity's SetParent(parent) keeps the world position by default.
            if (m_parent != null)
            {
                m_parent.m_children.Remove(this);
            }
            m_parent = newParent;
            if (newParent != null)
            {
                newParent.m_children.Add(this);
            }
        }

        // True for this transform itself and for any of its ancestors.
        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    // What the engine's player loop does for the host program.
    public static class Engine
    {
        // One frame: Update, then LateUpdate, of every active, enabled behaviour; then playing
        // AudioSources advance by the frame's step.
        public static void RunFrame(float deltaTime = 1f / 90f)
        {
            // No Start or FixedUpdate is sent here, unlike Unity's loop, which calls Start before
            // a behaviour's first Update.
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (Behaviour b in Object.FindObjectsOfType<Behaviour>())
                {
                    if (b.m_awake && b.enabled && b.gameObject.activeInHierarchy)
                    {
                        b.SendMessage(message);
                    }
                }
            }
            foreach (AudioSource source in Object.FindObjectsOfType<AudioSource>())
            {
                if (source.isPlaying)
                {
                    source.time += deltaTime;
                }
            }
        }

        // Unloads everything, as loading an empty scene does.
        public static void LoadEmptyScene()
        {
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyTree();
                }
            }
        }
    }
}
