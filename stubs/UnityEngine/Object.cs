// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, Resources, HideFlags.
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public partial class Object : Il2CppObjectBase
    {
        // Every live object in creation order (assets included), for FindObjectsOfType and Resources.
        internal static readonly List<Object> s_live = new List<Object>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static int s_nextId;

        private string m_name = "";
        private int m_id;
        internal bool m_destroyed;

        public Object()
        {
            Register();
        }

        internal void Register()
        {
            m_id = ++s_nextId;
            m_destroyed = false;
            WasCollected = false;
            lock (s_live)
            {
                s_live.Add(this);
            }
        }

        // A snapshot; textures may be made off the main thread.
        internal static Object[] LiveObjects()
        {
            lock (s_live)
            {
                return s_live.ToArray();
            }
        }

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        /// <summary>
        /// Unlike Unity, this stub only stores hideFlags and nothing here reads it. In Unity the
        /// flags control whether an object shows in the hierarchy or inspector, whether it is
        /// saved, and whether unused-asset unloading may remove it.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        // Unity's null: a destroyed object compares equal to null and converts to false.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_destroyed;
            bool yNull = y is null || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && m_destroyed);

        public override int GetHashCode() => m_id;

        public override string ToString() => m_name + " (" + GetType().FullName + ")";

        // Deferred to the end of the frame, as in Unity.
        public static void Destroy(Object obj)
        {
            if (!obj || !CanDestroy(obj)) return;
            if (!s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!obj || !CanDestroy(obj)) return;
            obj.DestroyNow();
        }

        private static bool CanDestroy(Object obj)
        {
            if (obj is Transform t && t.gameObject)
            {
                Debug.LogError("Can't destroy Transform component of '" + t.gameObject.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                return false;
            }
            return true;
        }

        // Runs OnDisable/OnDestroy where due, then the object (and what it owns) reads as null.
        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            WasCollected = true;
            lock (s_live)
            {
                s_live.Remove(this);
            }
        }

        internal static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object obj = s_pendingDestroy[0];
                s_pendingDestroy.RemoveAt(0);
                if (obj) obj.DestroyNow();
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For an object that is not a root, this stub flags its hierarchy root, so the whole
            // tree is marked to survive scene loads. Unity instead logs a warning that
            // DontDestroyOnLoad only works for root GameObjects or components on them, and keeps
            // nothing.
            if (go) go.transform.root.gameObject.m_dontDestroyOnLoad = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in LiveObjects())
            {
                if (o is T t && IsActiveObject(o)) result.Add(t);
            }
            return result.ToArray();
        }

        internal static bool IsActiveObject(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.gameObject && c.gameObject.activeInHierarchy;
            // Objects that are neither a GameObject nor a Component, such as meshes or materials,
            // count as active here, so FindObjectsOfType returns them. Unity's FindObjectsOfType
            // returns no assets.
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return (T)InstantiateObject(original, parent, instantiateInWorldSpace);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        public static Object Instantiate(Object original) => InstantiateObject(original, null, false);

        public static Object Instantiate(Object original, Transform parent) => InstantiateObject(original, parent, false);

        private static Object InstantiateObject(Object original, Transform parent, bool worldSpace)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneHierarchy(sourceGo, map);
            root.name = sourceGo.name + "(Clone)";
            root.transform.SetParent(parent, worldSpace);
            GameObject.Remap(map);
            root.Activate();
            return map[original];
        }

        // A shallow copy registered as a new live object.
        internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.Register();
            return copy;
        }
    }

    public partial class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroyOnLoad;
        private int m_layer;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            AttachComponent(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        private GameObject(bool bare)
        {
        }

        public Transform transform => m_components.Count > 0 ? m_components[0] as Transform : null;
        public GameObject gameObject => this;

        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_layer = value;
            }
        }

        /// <summary>
        /// This stub accepts any string as a tag, and CompareTag just compares strings. Unity
        /// throws when a tag that is not defined in the tag manager is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_destroyed || !m_activeSelf) return false;
                Transform parent = transform?.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        [Obsolete("GameObject.active is obsolete. Use GameObject.SetActive(), GameObject.activeSelf or GameObject.activeInHierarchy.")]
        public bool active
        {
            get => activeInHierarchy;
            set => SetActive(value);
        }

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value) return;
            if (!value)
            {
                bool wasActive = activeInHierarchy;
                m_activeSelf = false;
                if (wasActive) Deactivate();
            }
            else
            {
                m_activeSelf = true;
                Activate();
            }
        }

        // Behaviours in this hierarchy that just became active get Awake (the first time) and OnEnable.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb && !m_destroyed) mb.OnBecameActive();
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                child.gameObject.Activate();
            }
        }

        internal void Deactivate()
        {
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.OnBecameInactive();
            }
            foreach (Transform child in transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf) child.gameObject.Deactivate();
            }
        }

        internal void AttachComponent(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type");
                return null;
            }
            if (componentType == typeof(Transform)) return null;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                return ReplaceTransform();
            }
            // This stub ignores [RequireComponent] and [DisallowMultipleComponent]. Unity adds the
            // required components along with the new one, and will not add a second component of a
            // type that disallows multiples.
            var component = (Component)Activator.CreateInstance(componentType, true);
            AttachComponent(component);
            if (component is MonoBehaviour mb && activeInHierarchy) mb.OnBecameActive();
            return component;
        }

        private RectTransform ReplaceTransform()
        {
            Transform old = transform;
            var rt = new RectTransform();
            rt.m_gameObject = this;
            rt.m_localPosition = old.m_localPosition;
            rt.m_localRotation = old.m_localRotation;
            rt.m_localScale = old.m_localScale;
            rt.m_parent = old.m_parent;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            if (old.m_parent != null)
            {
                int i = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[i] = rt;
            }
            m_components[0] = rt;
            old.MarkDestroyed();
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
            {
                if (c is T t && c) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (type.IsInstanceOfType(c) && c) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_components)
            {
                if (c is T t && c) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.m_children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        private void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.CollectInChildren(list, includeInactive);
            }
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // Active objects only; "a/b/c" walks children from an object named "a" ("/a/b" from a root).
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rootOnly = name.StartsWith("/");
            string[] parts = name.TrimStart('/').Split('/');
            foreach (Object o in LiveObjects())
            {
                if (!(o is GameObject go) || go.name != parts[0] || !go.activeInHierarchy) continue;
                if (rootOnly && go.transform.parent != null) continue;
                Transform t = go.transform;
                for (int i = 1; i < parts.Length && t != null; i++)
                {
                    t = t.FindDirect(parts[i]);
                    if (t != null && !t.gameObject.activeInHierarchy) t = null;
                }
                if (t != null) return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.CreatePrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // This stub gives every primitive a BoxCollider sized to its mesh bounds. Unity gives
            // a sphere a SphereCollider, a capsule or cylinder a CapsuleCollider, a plane or quad
            // a MeshCollider, and only a cube a BoxCollider.
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
            return go;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy) Deactivate();
            DestroyTree();
            Transform t = transform;
            if (t.m_parent != null)
            {
                t.m_parent.m_children.Remove(t);
                t.m_parent = null;
            }
        }

        private void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.SendDestroy();
            }
            foreach (Component c in m_components) c.MarkDestroyed();
            MarkDestroyed();
        }

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            copy.Register();
            copy.m_components = new List<Component>();
            copy.m_dontDestroyOnLoad = false;
            map[source] = copy;
            foreach (Component c in source.m_components)
            {
                Component cc = c.CloneComponent();
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            Transform ct = copy.transform;
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, map);
                childCopy.transform.m_parent = ct;
                ct.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        // References between copied objects point to the copies, as Unity's Instantiate does.
        internal static void Remap(Dictionary<Object, Object> map)
        {
            foreach (Object copy in map.Values)
            {
                if (!(copy is Component) || copy is Transform) continue;
                for (Type t = copy.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Only fields whose declared type is an Object are redirected to the
                        // copies. Unity's Instantiate also redirects references inside arrays,
                        // lists and serializable nested classes.
                        if (!typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                        if (f.GetValue(copy) is Object value && map.TryGetValue(value, out Object mapped) && f.FieldType.IsInstanceOfType(mapped))
                        {
                            f.SetValue(copy, mapped);
                        }
                    }
                }
            }
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;

        public override string name
        {
            get => m_gameObject != null ? m_gameObject.name : base.name;
            set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get => m_gameObject.tag;
            set => m_gameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_gameObject.tag == tag;

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual Component CloneComponent()
        {
            // MemberwiseClone copies every field, serialized or not, and the copy shares any
            // referenced arrays and lists with the source. Unity's Instantiate copies only
            // serialized fields and gives the copy its own collections.
            var copy = (Component)MemberwiseClone();
            copy.Register();
            return copy;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is MonoBehaviour mb)
            {
                mb.OnBecameInactive();
                mb.SendDestroy();
            }
            m_gameObject?.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public partial class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb)
                {
                    if (value) mb.OnBecameActive();
                    else mb.OnBecameInactive();
                }
            }
        }

        public bool isActiveAndEnabled => m_enabled && gameObject && gameObject.activeInHierarchy;
    }

    // Messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) are found by name, as Unity does.
    public partial class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal bool m_awoken;
        internal bool m_enableSent;
        internal bool m_started;

        internal override Component CloneComponent()
        {
            var copy = (MonoBehaviour)base.CloneComponent();
            copy.m_awoken = false;
            copy.m_enableSent = false;
            copy.m_started = false;
            return copy;
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out MethodInfo found)) return found;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_messages[(type, name)] = found;
                return found;
            }
        }

        internal bool HasMessage(string name) => FindMessage(GetType(), name) != null;

        // Exceptions are logged as Unity logs them, and the caller goes on.
        internal void RunMessage(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                EngineHost.LogException(e.InnerException ?? e);
            }
        }

        internal void OnBecameActive()
        {
            if (m_destroyed || !gameObject || !gameObject.activeInHierarchy) return;
            if (!m_awoken)
            {
                m_awoken = true;
                RunMessage("Awake");
                if (m_destroyed) return;
            }
            if (enabled && !m_enableSent && gameObject.activeInHierarchy)
            {
                m_enableSent = true;
                RunMessage("OnEnable");
            }
        }

        internal void OnBecameInactive()
        {
            if (!m_enableSent) return;
            m_enableSent = false;
            RunMessage("OnDisable");
        }

        internal void SendDestroy()
        {
            if (!m_awoken) return;
            OnBecameInactive();
            RunMessage("OnDestroy");
        }

        internal bool IsRunning => !m_destroyed && enabled && m_awoken && gameObject && gameObject.activeInHierarchy;
    }

    public static partial class Resources
    {
        // Every live object of the type, inactive ones and assets created with new included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var result = new List<T>();
            foreach (Object o in Object.LiveObjects())
            {
                if (o is T t) result.Add(t);
            }
            return result.ToArray();
        }
    }
}
