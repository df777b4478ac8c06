// Stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject, Resources).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Object
{
    static int s_nextId;
    /// <summary>Every live (registered, not destroyed) Object by instance id.</summary>
    internal static readonly Dictionary<int, Object> s_live = new Dictionary<int, Object>();

    int m_instanceId;
    internal string m_name = "";
    internal bool m_destroyed;

    public Object() { Register(); }

    public string name
    {
        get => this is Component c ? (c.m_gameObject != null ? c.m_gameObject.m_name : "") : m_name;
        set
        {
            if (this is Component c) { if (c.m_gameObject != null) c.m_gameObject.m_name = value ?? ""; }
            else m_name = value ?? "";
        }
    }

    public int GetInstanceID() => m_instanceId;

    internal void Register()
    {
        m_instanceId = ++s_nextId;
        m_destroyed = false;
        s_live[m_instanceId] = this;
        OnRegister();
    }

    /// <summary>Called when the object enters the live set (constructed or cloned).</summary>
    internal virtual void OnRegister() { }

    /// <summary>Called on a fresh MemberwiseClone, to copy engine-owned arrays and collections.</summary>
    internal virtual void OnCloned() { }

    internal void MarkDestroyed()
    {
        if (m_destroyed) return;
        m_destroyed = true;
        s_live.Remove(m_instanceId);
    }

    static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

    public static bool operator ==(Object a, Object b)
    {
        bool an = ReferenceEquals(a, null), bn = ReferenceEquals(b, null);
        if (an && bn) return true;
        if (bn) return a.m_destroyed;
        if (an) return b.m_destroyed;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !IsNull(o);

    public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
    public override int GetHashCode() => m_instanceId;
    public override string ToString() => name;

    // ---- destruction ----

    public static void Destroy(Object obj)
    {
        if (IsNull(obj)) return;
        // Outside an engine frame this stub destroys the object at once. Unity always delays
        // Destroy until after the current Update loop.
        if (Engine.s_inFrame) Engine.DeferDestroy(obj);
        else DestroyImmediate(obj);
    }

    public static void DestroyImmediate(Object obj)
    {
        if (IsNull(obj)) return;
        switch (obj)
        {
            case GameObject go:
                Engine.DestroyGameObject(go);
                break;
            case Transform:
                Engine.LogError("Can't destroy Transform component of '" + obj.name + "'.");
                break;
            case Component c:
                Engine.DestroyComponent(c, detach: true);
                break;
            default:
                // A ScriptableObject gets only OnDestroy here. Unity also calls OnDisable on a
                // ScriptableObject when it is destroyed.
                if (obj is ScriptableObject) Engine.Invoke(obj, Engine.MagicOf(obj.GetType()).OnDestroy);
                obj.MarkDestroyed();
                break;
        }
    }

    // ---- instantiation ----

    public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, default, default);
    public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, default, default);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Cloner.Clone(original, null, true, position, rotation);
    public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Cloner.Clone(original, parent, true, position, rotation);
    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, default, default);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, default, default);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, true, position, rotation);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_components = new List<Component>();
    internal Transform m_transform;
    internal bool m_activeSelf = true;
    int m_layer;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        m_name = name ?? "";
        m_transform = new Transform { m_gameObject = this };
        m_components.Add(m_transform);
    }

    /// <summary>Raw object for the cloner: no transform, no components.</summary>
    internal GameObject(bool raw) { }

    public Transform transform => m_transform;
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

    public bool activeSelf => m_activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!go.m_activeSelf || go.m_destroyed) return false;
            }
            return true;
        }
    }

    public void SetActive(bool value)
    {
        if (m_activeSelf == value || m_destroyed) return;
        bool was = activeInHierarchy;
        m_activeSelf = value;
        bool now = activeInHierarchy;
        if (!was && now) Engine.Activate(this);
        else if (was && !now) Engine.Deactivate(this);
    }

    public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

    // ---- components ----

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        if (componentType == null) throw new ArgumentNullException(nameof(componentType));
        if (m_destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
        if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            throw new ArgumentException("AddComponent: '" + componentType.FullName + "' is not a concrete Component type");
        if (componentType == typeof(Transform)) return m_transform;
        var c = (Component)Activator.CreateInstance(componentType, nonPublic: true);
        c.m_gameObject = this;
        m_components.Add(c);
        c.OnAdded();
        if (activeInHierarchy) Engine.Wake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in m_components) if (c is T t) return t;
        return default;
    }

    public Component GetComponent(Type type)
    {
        foreach (Component c in m_components) if (type.IsInstanceOfType(c)) return c;
        return null;
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (Component c in m_components) if (c is T t) list.Add(t);
        return list.ToArray();
    }

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        return FindInChildren<T>(this, includeInactive);
    }

    static T FindInChildren<T>(GameObject go, bool includeInactive)
    {
        foreach (Component c in go.m_components) if (c is T t) return t;
        foreach (Transform child in go.m_transform.m_children)
        {
            if (!includeInactive && !child.m_gameObject.m_activeSelf) continue;
            T found = FindInChildren<T>(child.m_gameObject, includeInactive);
            if (found != null) return found;
        }
        return default;
    }

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive)
    {
        var list = new List<T>();
        if (includeInactive || activeInHierarchy) CollectInChildren(this, includeInactive, list);
        return list.ToArray();
    }

    static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
    {
        foreach (Component c in go.m_components) if (c is T t) list.Add(t);
        foreach (Transform child in go.m_transform.m_children)
        {
            if (!includeInactive && !child.m_gameObject.m_activeSelf) continue;
            CollectInChildren(child.m_gameObject, includeInactive, list);
        }
    }

    public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return default;
        for (Transform t = m_transform; t != null; t = t.m_parent)
        {
            foreach (Component c in t.m_gameObject.m_components) if (c is T found) return found;
        }
        return default;
    }

    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        if (!includeInactive && !activeInHierarchy) return list.ToArray();
        for (Transform t = m_transform; t != null; t = t.m_parent)
            foreach (Component c in t.m_gameObject.m_components) if (c is T found) list.Add(found);
        return list.ToArray();
    }
}

public class Component : Object
{
    internal GameObject m_gameObject;
    internal bool m_awake;

    public GameObject gameObject => m_gameObject;
    public Transform transform => m_gameObject?.m_transform;

    /// <summary>Called right after AddComponent put the component on its GameObject.</summary>
    internal virtual void OnAdded() { }

    /// <summary>Called after the component was marked destroyed.</summary>
    internal virtual void OnDestroyed() { }

    public T GetComponent<T>() => m_gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
    public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
    public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);
}

public class Behaviour : Component
{
    internal bool m_enabled = true;
    /// <summary>True between OnEnable and OnDisable.</summary>
    internal bool m_enabledCalled;

    public bool enabled
    {
        get => m_enabled;
        set
        {
            if (m_enabled == value) return;
            m_enabled = value;
            if (!m_awake || m_destroyed || !m_gameObject.activeInHierarchy) return;
            if (value) Engine.CallOnEnable(this);
            else Engine.CallOnDisable(this);
        }
    }

    public bool isActiveAndEnabled => m_enabled && m_awake && !m_destroyed && m_gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool m_started;
    internal Magic m_magic;
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

    public static ScriptableObject CreateInstance(Type type)
    {
        var so = (ScriptableObject)Activator.CreateInstance(type, nonPublic: true);
        Magic magic = Engine.MagicOf(type);
        Engine.Invoke(so, magic.Awake);
        Engine.Invoke(so, magic.OnEnable);
        return so;
    }
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
        Object.s_live.Values.OfType<T>().Where(o => !o.m_destroyed).OrderBy(o => o.GetInstanceID()).ToArray();

    public static Object[] FindObjectsOfTypeAll(Type type) =>
        Object.s_live.Values.Where(o => type.IsInstanceOfType(o) && !o.m_destroyed).OrderBy(o => o.GetInstanceID()).ToArray();
}

/// <summary>Instantiate: copies a GameObject tree and remaps references into it.</summary>
static class Cloner
{
    static readonly Func<object, object> s_memberwiseClone = (Func<object, object>)Delegate.CreateDelegate(
        typeof(Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));
    static readonly Dictionary<Type, FieldInfo[]> s_componentFields = new Dictionary<Type, FieldInfo[]>();
    static readonly Dictionary<Type, FieldInfo[]> s_dataFields = new Dictionary<Type, FieldInfo[]>();
    static readonly Assembly s_engineAssembly = typeof(Object).Assembly;
    static readonly Assembly s_coreAssembly = typeof(object).Assembly;

    internal static object RawClone(object o) => s_memberwiseClone(o);

    internal static Object Clone(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
    {
        if (ReferenceEquals(original, null) || original.m_destroyed)
            throw new ArgumentException("The Object you want to instantiate is null.");
        switch (original)
        {
            case GameObject go:
                return CloneGameObject(go, parent, hasPose, position, rotation, out _);
            case Component comp:
                CloneGameObject(comp.m_gameObject, parent, hasPose, position, rotation, out var map);
                return (Object)map[comp];
            default:
                var copy = (Object)RawClone(original);
                copy.Register();
                copy.m_name = original.m_name + "(Clone)";
                copy.OnCloned();
                RemapFields(copy, s_dataFields, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), DataFieldsOf);
                if (copy is ScriptableObject)
                {
                    Magic magic = Engine.MagicOf(copy.GetType());
                    Engine.Invoke(copy, magic.Awake);
                    Engine.Invoke(copy, magic.OnEnable);
                }
                return copy;
        }
    }

    static GameObject CloneGameObject(GameObject original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation,
        out Dictionary<object, object> map)
    {
        map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var created = new List<Component>();
        GameObject root = CopyTree(original, map, created);
        root.m_name = original.m_name + "(Clone)";
        Transform rt = root.m_transform;

        foreach (Component c in created)
        {
            if (c.GetType().Assembly == s_engineAssembly) continue;
            RemapFields(c, s_componentFields, map, ComponentFieldsOf);
        }

        if (hasPose || parent == null)
        {
            Vector3 p = hasPose ? position : original.m_transform.position;
            Quaternion r = hasPose ? rotation : original.m_transform.rotation;
            if (parent != null) rt.AttachTo(parent);
            rt.position = p;
            rt.rotation = r;
        }
        else
        {
            rt.AttachTo(parent);
        }

        if (root.activeInHierarchy) Engine.Activate(root);
        return root;
    }

    static GameObject CopyTree(GameObject source, Dictionary<object, object> map, List<Component> created)
    {
        var go = new GameObject(raw: true)
        {
            m_name = source.m_name,
            m_activeSelf = source.m_activeSelf,
            layer = source.layer,
        };
        map[source] = go;
        foreach (Component c in source.m_components)
        {
            // MemberwiseClone copies every field of the component, private and non-serialised ones
            // included. Unity's Instantiate copies only serialised fields, so the other fields of
            // a Unity clone start from their defaults.
            var nc = (Component)RawClone(c);
            nc.m_gameObject = go;
            nc.m_awake = false;
            if (nc is Behaviour b) b.m_enabledCalled = false;
            if (nc is MonoBehaviour mb) { mb.m_started = false; mb.m_magic = null; }
            nc.Register();
            nc.OnCloned();
            go.m_components.Add(nc);
            if (nc is Transform t) go.m_transform = t;
            map[c] = nc;
            created.Add(nc);
        }
        foreach (Transform child in source.m_transform.m_children)
        {
            GameObject cc = CopyTree(child.m_gameObject, map, created);
            cc.m_transform.m_parent = go.m_transform;
            go.m_transform.m_children.Add(cc.m_transform);
        }
        return go;
    }

    static void RemapFields(object target, Dictionary<Type, FieldInfo[]> cache, Dictionary<object, object> map,
        Func<Type, FieldInfo[]> fieldsOf)
    {
        Type type = target.GetType();
        if (!cache.TryGetValue(type, out FieldInfo[] fields)) cache[type] = fields = fieldsOf(type);
        foreach (FieldInfo f in fields)
        {
            object v = f.GetValue(target);
            object nv = Remap(v, map);
            if (!ReferenceEquals(v, nv)) f.SetValue(target, nv);
        }
    }

    /// <summary>Declared fields of a behaviour, down to (not into) the engine's own classes.</summary>
    static FieldInfo[] ComponentFieldsOf(Type type)
    {
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && t.Assembly != s_engineAssembly && t != typeof(object); t = t.BaseType)
            AddReferenceFields(t, list);
        return list.ToArray();
    }

    static FieldInfo[] DataFieldsOf(Type type)
    {
        var list = new List<FieldInfo>();
        for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            if (t.Assembly != s_engineAssembly || !typeof(Object).IsAssignableFrom(t)) AddReferenceFields(t, list);
        return list.ToArray();
    }

    static void AddReferenceFields(Type t, List<FieldInfo> list)
    {
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            Type ft = f.FieldType;
            if (ft.IsValueType || ft == typeof(string) || typeof(Delegate).IsAssignableFrom(ft) || ft.IsPointer) continue;
            list.Add(f);
        }
    }

    static object Remap(object value, Dictionary<object, object> map)
    {
        if (value == null) return null;
        if (map.TryGetValue(value, out object mapped)) return mapped;
        if (value is Object) return value;
        Type t = value.GetType();
        if (t.IsArray)
        {
            var array = (Array)value;
            var copy = (Array)array.Clone();
            map[value] = copy;
            Type et = t.GetElementType();
            if (!et.IsValueType && et != typeof(string))
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
            return copy;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)value;
            var copy = (IList)Activator.CreateInstance(t, list.Count);
            map[value] = copy;
            foreach (object item in list) copy.Add(Remap(item, map));
            return copy;
        }
        if (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != s_coreAssembly && t.Assembly != s_engineAssembly
            && !typeof(Delegate).IsAssignableFrom(t))
        {
            object copy = RawClone(value);
            map[value] = copy;
            RemapFields(copy, s_dataFields, map, DataFieldsOf);
            return copy;
        }
        return value;
    }
}
