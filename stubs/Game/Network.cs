// Stand-in for the game: networking on one machine (ZDO, ZNetView, ZNetScene, routed RPCs), the stable string hash, animation values.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the string's characters (32-bit FNV-1a), the same in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h ^= c;
                h *= 16777619;
            }
            return (int)h;
        }
    }
}

/// <summary>A networked object's data: ints and floats by hash, an owner peer, position and rotation.</summary>
public class ZDO
{
    /// <summary>The peer id of this machine; remote views made by the host use other ids.</summary>
    public const long LocalPeerId = 1L;

    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();

    public ZDO(long owner) { m_owner = owner; }


    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;

    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner) => m_ints[hash] = value;
    public void Set(int hash, float value) => m_floats[hash] = value;

    public Vector3 GetPosition() => m_position;
}

public static class ZDOVars
{
    /// <summary>Key of the equipped utility item (stable hash of the item prefab's name; 0 for none).</summary>
    public static readonly int s_utilityItem = "utility_item".GetStableHashCode();
}

/// <summary>
/// Binds an object to a ZDO. Awake creates a ZDO owned by this machine, unless the host bound the
/// view to an existing ZDO first (a view of that object as another client sees it). The owner's
/// view writes its transform into the ZDO each frame; other views copy it from there.
/// </summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO s_bindZdo;
    internal static long s_bindPeer;

    ZDO m_zdo;
    long m_peer = ZDO.LocalPeerId;

    private void Awake()
    {
        if (s_bindZdo != null)
        {
            m_zdo = s_bindZdo;
            m_peer = s_bindPeer;
            s_bindZdo = null;
        }
        else
        {
            m_peer = ZDO.LocalPeerId;
            m_zdo = new ZDO(m_peer) { m_position = transform.position, m_rotation = transform.rotation };
        }
    }

    private void LateUpdate()
    {
        if (m_zdo == null) return;
        if (IsOwner())
        {
            m_zdo.m_position = transform.position;
            m_zdo.m_rotation = transform.rotation;
        }
        else
        {
            transform.position = m_zdo.m_position;
            transform.rotation = m_zdo.m_rotation;
        }
    }

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == m_peer;
    public ZDO GetZDO() => m_zdo;

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.m_owner = m_peer;
    }
}

/// <summary>The networked prefabs by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name)
    {
        if (m_prefabs == null) return null;
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name == name) return go;
        return null;
    }
}

/// <summary>Routed RPCs on one machine: an invoke calls every handler registered under the name, with this machine as sender.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    readonly Dictionary<string, List<Delegate>> m_handlers = new Dictionary<string, List<Delegate>>();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f);

    void Add(string name, Delegate f)
    {
        if (!m_handlers.TryGetValue(name, out var list)) m_handlers[name] = list = new List<Delegate>();
        list.Add(f);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_handlers.TryGetValue(methodName, out var list)) return;
        var args = new object[(parameters?.Length ?? 0) + 1];
        args[0] = ZDO.LocalPeerId;
        parameters?.CopyTo(args, 1);
        foreach (Delegate d in list.ToArray())
        {
            try { d.DynamicInvoke(args); }
            catch (TargetInvocationException e) when (e.InnerException != null) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }
}

/// <summary>Keeps the animator values set, by hash.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    // Made in Awake: field initialisers would be shared by a prefab and its copies.
    Dictionary<int, float> m_floats;
    Dictionary<int, bool> m_bools;

    private void Awake()
    {
        m_floats = new Dictionary<int, float>();
        m_bools = new Dictionary<int, bool>();
    }

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float value) { if (m_floats == null) Awake(); m_floats[hash] = value; }
    public void SetBool(int hash, bool value) { if (m_bools == null) Awake(); m_bools[hash] = value; }
    public float GetFloat(int hash) => m_floats != null && m_floats.TryGetValue(hash, out float v) ? v : 0f;
}
