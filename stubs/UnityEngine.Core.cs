// Stand-in for Unity's object model: UnityEngine.Object (with Unity's null rule), GameObject,
// Component, Transform, Behaviour, MonoBehaviour, ScriptableObject, Resources and Time, plus the
// scene bookkeeping the host uses to load a scene (everything not kept with DontDestroyOnLoad goes).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every live object, scene objects and assets alike, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;
        private string _name = "";

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            // The object goes at once, unlike Unity, which destroys it only after the current
            // Update loop. No OnDestroy message reaches its behaviours here either.
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy()
        {
            Destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Components of T on active objects in the scene; no assets.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : o is GameObject g && g.activeInHierarchy).ToArray();

        // Unity's null rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.Destroyed, bn = b is null || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Unity's Equals treats a destroyed object as equal to null. Here Equals compares
        /// references only, so only == and != follow the null rule.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        /// <summary>Every live object of T, assets and inactive objects too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Kept;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        /// <summary>
        /// Only the flag changes. Unlike Unity, no OnEnable or OnDisable messages are sent to the
        /// object's behaviours or to those of its children.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>
        /// Unlike Unity, adding a MonoBehaviour here calls neither Awake nor OnEnable. The
        /// component is only constructed and attached.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.Attach(this);
            return c;
        }

        public T GetComponent<T>() where T : class => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : class => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal override void OnDestroy()
        {
            foreach (Transform child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.parent?.Children.Remove(transform);
            foreach (Component c in Components.ToArray()) c.OnDestroy();
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        private GameObject _go;

        internal void Attach(GameObject go)
        {
            _go = go;
            go.Components.Add(this);
        }

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; } }
        public T GetComponent<T>() where T : class => _go.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => _go.GetComponentInParent<T>();

        internal override void OnDestroy()
        {
            _go?.Components.Remove(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.localToWorldMatrix.inverse.MultiplyPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);

        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x._parent)
                if (x == t) return true;
            return false;
        }

        /// <summary>
        /// With worldPositionStays, only position and rotation are kept. Unlike Unity, localScale
        /// is left as it was rather than adjusted to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }

        /// <summary>The host's frame step.</summary>
        internal static void Advance(float dt)
        {
            // The step is whatever the host passes, and no time scale is applied. In Unity,
            // deltaTime is the measured frame time multiplied by Time.timeScale.
            deltaTime = dt;
            unscaledTime += dt;
            frameCount++;
        }
    }
}
