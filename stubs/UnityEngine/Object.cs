// Stand-in for Unity's object model (UnityEngine.CoreModule): objects that equal null once
// destroyed, game objects with components and a transform hierarchy, Instantiate, and the
// Awake / OnDestroy messages. Only what the plug-in, the game's stand-in and the host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool m_destroyed;

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Copies the object with its components and children, and wakes the copy.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false)
        {
            // The copy keeps the original's name and local position and rotation, whatever
            // worldPositionStays says; Unity appends (Clone) to the name and keeps the world
            // placement when the flag is true.
            GameObject copy = Copy(original, parent);
            copy.Awaken();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.Awaken();
            return copy;
        }

        private static GameObject Copy(GameObject original, Transform parent)
        {
            var copy = new GameObject(original.name, original.m_active);
            foreach (Component component in original.m_components)
            {
                // A shallow copy, so fields that point at the original's components or children
                // still point there, and lists and arrays held in fields are shared with the
                // original; Unity redirects such references to the matching parts of the copy.
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                clone.m_awake = false;
                copy.m_components.Add(clone);
            }
            copy.transform.m_children = new List<Transform>();
            copy.transform.m_parent = null;
            copy.transform.SetParent(parent, false);
            foreach (Transform child in original.transform.m_children)
            {
                Copy(child.gameObject, copy.transform);
            }
            return copy;
        }

        // Destroyed at once; Unity waits for the end of the frame.
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.Kill();
            }
            else if (obj is Component component)
            {
                // Any component is removed here, a Transform included; Unity refuses to destroy a
                // Transform.
                component.gameObject.m_components.Remove(component);
                component.Kill();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool m_awake;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public void GetComponentsInChildren<T>(List<T> results) => results.AddRange(GetComponentsInChildren<T>());

        /// <summary>Calls the named method of this component, as Unity calls Awake or Update.</summary>
        public void SendMessage(string methodName)
        {
            // Only this component's own method runs, the first found up its type chain, and a
            // missing method is silently ignored; Unity's SendMessage reaches every MonoBehaviour
            // on the game object and by default logs an error when none handles it.
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }

        internal void Kill()
        {
            if (m_awake) SendMessage("OnDestroy");
            m_destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name, params Type[] components) : this(name, true)
        {
            Type transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            m_components.Add((Component)Activator.CreateInstance(transformType));
            m_components[0].gameObject = this;
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            m_active = active;
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeSelf => m_active;

        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Activation only runs Awake on components not yet woken; Unity also calls OnEnable
            // and OnDisable as objects become active or inactive.
            m_active = value;
            Awaken();
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            Awaken();
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !m_active) return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }

        public void SendMessage(string methodName)
        {
            foreach (Component component in m_components.ToArray()) component.SendMessage(methodName);
        }

        /// <summary>Runs Awake once on each component that has become active in the hierarchy.</summary>
        internal void Awaken()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in m_components.ToArray())
            {
                if (component.m_awake) continue;
                component.m_awake = true;
                component.SendMessage("Awake");
            }
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Awaken();
        }

        internal void Kill()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Kill();
            foreach (Component component in m_components) component.Kill();
            m_destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;

        public int childCount => m_children.Count;

        public Transform GetChild(int index) => m_children[index];

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.m_children.FirstOrDefault(c => c.gameObject.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            // With worldPositionStays only position and rotation are kept; Unity also adjusts
            // localScale so that the world scale stays as close as it can.
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
            }
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
    }

    /// <summary>A transform with a size and a pivot; layout is not computed.</summary>
    public class RectTransform : Transform
    {
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta;

        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }
}
