// Stand-in for the Unity engine: the frame loop (host-only class Engine), magic-method dispatch, Time and Screen.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    static double s_time;

    public static float time => (float)s_time;
    public static float deltaTime => fixedDeltaTime;
    public static float fixedDeltaTime { get; set; } = 0.02f;
    public static int frameCount { get; internal set; }

    internal static void Advance(float dt) => s_time += dt;

    internal static void Reset()
    {
        s_time = 0.0;
        frameCount = 0;
        fixedDeltaTime = 0.02f;
    }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

/// <summary>The magic methods a script type declares (null when absent), found once per type.</summary>
sealed class Magic
{
    public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;

    public Magic(Type type)
    {
        Awake = Find(type, "Awake");
        OnEnable = Find(type, "OnEnable");
        Start = Find(type, "Start");
        FixedUpdate = Find(type, "FixedUpdate");
        Update = Find(type, "Update");
        LateUpdate = Find(type, "LateUpdate");
        OnGUI = Find(type, "OnGUI");
        OnDisable = Find(type, "OnDisable");
        OnDestroy = Find(type, "OnDestroy");
    }

    static MethodInfo Find(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t.Assembly != typeof(Magic).Assembly; t = t.BaseType)
        {
            MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (m != null) return m;
        }
        return null;
    }
}

/// <summary>
/// The host's handle on the engine loop (stand-in only; the real engine drives itself).
/// Each frame: pending Start calls, FixedUpdate, the physics step, Update, LateUpdate, OnGUI;
/// then time advances, deferred destroys run and the input snapshot is taken.
/// </summary>
public static class Engine
{
    internal static bool s_inFrame;
    static readonly Dictionary<Type, Magic> s_magic = new Dictionary<Type, Magic>();
    /// <summary>Woken MonoBehaviours in wake order; destroyed ones are dropped at the next frame.</summary>
    static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
    static readonly List<Object> s_pendingDestroy = new List<Object>();
    static readonly List<Exception> s_exceptions = new List<Exception>();

    /// <summary>Exceptions thrown by script callbacks since the last Reset (each is also printed to stderr, as the engine logs and carries on).</summary>
    public static IReadOnlyList<Exception> Exceptions => s_exceptions;

    /// <summary>Runs frames of Time.fixedDeltaTime until at least <paramref name="seconds"/> of game time has passed (at least one frame).</summary>
    public static void Step(float seconds)
    {
        float dt = Time.fixedDeltaTime;
        int frames = Math.Max(1, (int)Math.Ceiling(seconds / dt - 1E-4));
        for (int i = 0; i < frames; i++) Frame();
    }

    /// <summary>Runs exactly one frame.</summary>
    public static void Frame()
    {
        if (s_inFrame) throw new InvalidOperationException("Engine.Frame called from inside a frame");
        s_inFrame = true;
        try
        {
            Time.frameCount++;
            s_behaviours.RemoveAll(b => b.m_destroyed);

            for (int i = 0; i < s_behaviours.Count; i++)
            {
                MonoBehaviour b = s_behaviours[i];
                if (b.m_started || !IsRunnable(b)) continue;
                b.m_started = true;
                Invoke(b, b.m_magic.Start);
            }

            RunPhase(m => m.FixedUpdate);
            Physics.Step(Time.fixedDeltaTime);
            RunPhase(m => m.Update);
            RunPhase(m => m.LateUpdate);

            GUI.BeginPass();
            RunPhase(m => m.OnGUI);
            GUI.EndPass();

            Time.Advance(Time.fixedDeltaTime);

            for (int i = 0; i < s_pendingDestroy.Count; i++) Object.DestroyImmediate(s_pendingDestroy[i]);
            s_pendingDestroy.Clear();
        }
        finally
        {
            s_inFrame = false;
        }
        Input.EndFrame();
    }

    /// <summary>Destroys every GameObject (OnDestroy runs), forgets every other object, clears input, time, GUI, gravity and exceptions.</summary>
    public static void Reset()
    {
        s_inFrame = false;
        s_pendingDestroy.Clear();
        var roots = new List<GameObject>();
        foreach (Object o in Object.s_live.Values)
            if (o is GameObject go && go.m_transform.m_parent == null) roots.Add(go);
        roots.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
        foreach (GameObject go in roots) Object.DestroyImmediate(go);
        Object.s_live.Clear();
        s_behaviours.Clear();
        Physics.Reset();
        Input.Clear();
        Time.Reset();
        GUI.Reset();
        s_exceptions.Clear();
    }

    static bool IsRunnable(MonoBehaviour b) => !b.m_destroyed && b.m_enabled && b.m_gameObject.activeInHierarchy;

    static void RunPhase(Func<Magic, MethodInfo> pick)
    {
        for (int i = 0; i < s_behaviours.Count; i++)
        {
            MonoBehaviour b = s_behaviours[i];
            MethodInfo m = pick(b.m_magic);
            if (m == null || !b.m_started || !IsRunnable(b)) continue;
            Invoke(b, m);
        }
    }

    internal static Magic MagicOf(Type type)
    {
        if (!s_magic.TryGetValue(type, out Magic m)) s_magic[type] = m = new Magic(type);
        return m;
    }

    internal static void Invoke(object target, MethodInfo method)
    {
        if (method == null) return;
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ReportException(e.InnerException, target, method);
        }
    }

    static void ReportException(Exception e, object target, MethodInfo method)
    {
        s_exceptions.Add(e);
        Console.Error.WriteLine("[Exception] " + target.GetType().Name + "." + method.Name + ": " + e);
    }

    internal static void LogError(string message) => Console.Error.WriteLine("[Error] " + message);

    internal static void DeferDestroy(Object o)
    {
        if (!s_pendingDestroy.Contains(o)) s_pendingDestroy.Add(o);
    }

    // ---- activation ----

    /// <summary>Wakes a GameObject that is now active in hierarchy: its components in order, then its active children.</summary>
    internal static void Activate(GameObject go)
    {
        for (int i = 0; i < go.m_components.Count; i++)
        {
            if (!go.activeInHierarchy) return;
            Wake(go.m_components[i]);
        }
        var children = go.m_transform.m_children.ToArray();
        foreach (Transform child in children)
            if (child.m_gameObject.m_activeSelf && child.m_parent == go.m_transform && go.activeInHierarchy) Activate(child.m_gameObject);
    }

    /// <summary>Awake (once) and OnEnable for a component whose GameObject is active in hierarchy.</summary>
    internal static void Wake(Component c)
    {
        if (c.m_destroyed) return;
        if (!c.m_awake)
        {
            c.m_awake = true;
            if (c is MonoBehaviour mb)
            {
                mb.m_magic = MagicOf(mb.GetType());
                s_behaviours.Add(mb);
                Invoke(mb, mb.m_magic.Awake);
            }
        }
        if (c is Behaviour b && b.m_enabled && !b.m_destroyed && b.m_gameObject.activeInHierarchy) CallOnEnable(b);
    }

    internal static void Deactivate(GameObject go)
    {
        foreach (Component c in go.m_components.ToArray())
            if (c is Behaviour b) CallOnDisable(b);
        foreach (Transform child in go.m_transform.m_children.ToArray())
            if (child.m_gameObject.m_activeSelf) Deactivate(child.m_gameObject);
    }

    internal static void CallOnEnable(Behaviour b)
    {
        if (b.m_enabledCalled) return;
        b.m_enabledCalled = true;
        if (b is MonoBehaviour mb) Invoke(mb, mb.m_magic.OnEnable);
    }

    internal static void CallOnDisable(Behaviour b)
    {
        if (!b.m_enabledCalled) return;
        b.m_enabledCalled = false;
        if (b is MonoBehaviour mb) Invoke(mb, mb.m_magic.OnDisable);
    }

    // ---- destruction ----

    internal static void DestroyGameObject(GameObject go)
    {
        if (go.m_destroyed) return;
        if (go.activeInHierarchy) Deactivate(go);
        DestroyTree(go);
        go.m_transform.m_parent?.m_children.Remove(go.m_transform);
        go.m_transform.m_parent = null;
    }

    static void DestroyTree(GameObject go)
    {
        if (go.m_destroyed) return;
        foreach (Component c in go.m_components.ToArray()) DestroyComponent(c, detach: false);
        foreach (Transform child in go.m_transform.m_children.ToArray()) DestroyTree(child.m_gameObject);
        go.MarkDestroyed();
    }

    internal static void DestroyComponent(Component c, bool detach)
    {
        if (c.m_destroyed) return;
        if (c is Behaviour b) CallOnDisable(b);
        if (c is MonoBehaviour mb && mb.m_awake) Invoke(mb, mb.m_magic.OnDestroy);
        c.MarkDestroyed();
        c.OnDestroyed();
        if (detach) c.m_gameObject.m_components.Remove(c);
    }
}
