// Stand-in for the Unity engine: Transform (hierarchy, local and world position, rotation and scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public enum Space { World, Self }

public class Transform : Component, IEnumerable
{
    internal Vector3 m_localPosition;
    internal Quaternion m_localRotation = Quaternion.identity;
    internal Vector3 m_localScale = Vector3.one;
    internal Transform m_parent;
    internal List<Transform> m_children = new List<Transform>();

    internal Transform() { }

    internal override void OnCloned()
    {
        m_parent = null;
        m_children = new List<Transform>();
    }

    // ---- hierarchy ----

    public Transform parent
    {
        get => m_parent;
        set => SetParent(value, true);
    }

    public Transform root
    {
        get
        {
            Transform t = this;
            while (t.m_parent != null) t = t.m_parent;
            return t;
        }
    }

    public int childCount => m_children.Count;

    public Transform GetChild(int index) => m_children[index];

    /// <summary>Finds a child by name; a path "a/b" descends.</summary>
    public Transform Find(string n)
    {
        if (n == null) return null;
        Transform current = this;
        foreach (string part in n.Split('/'))
        {
            if (part.Length == 0) continue;
            Transform next = null;
            foreach (Transform c in current.m_children)
                if (c.m_gameObject.m_name == part) { next = c; break; }
            if (next == null) return null;
            current = next;
        }
        return current;
    }

    public bool IsChildOf(Transform other)
    {
        for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, other)) return true;
        return false;
    }

    public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();

    public void SetParent(Transform p) => SetParent(p, true);

    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, m_parent)) return;
        if (p != null && p.IsChildOf(this))
        {
            Engine.LogError("SetParent: '" + name + "' can't be parented under its own descendant.");
            return;
        }
        GameObject go = m_gameObject;
        bool was = go.activeInHierarchy;
        Vector3 wp = position;
        Quaternion wr = rotation;
        Vector3 ws = lossyScale;
        AttachTo(p);
        if (worldPositionStays)
        {
            position = wp;
            rotation = wr;
            if (p == null) m_localScale = ws;
            else
            {
                Vector3 ps = p.lossyScale;
                m_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
        }
        bool now = go.activeInHierarchy;
        if (!was && now) Engine.Activate(go);
        else if (was && !now) Engine.Deactivate(go);
    }

    static float Div(float a, float b) => b == 0f ? a : a / b;

    /// <summary>Moves this transform under p (null: scene root), keeping the local values.</summary>
    internal void AttachTo(Transform p)
    {
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }

    // ---- local values ----

    public Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
    public Quaternion localRotation { get => m_localRotation; set => m_localRotation = Quaternion.Normalize(value); }
    public Vector3 localScale { get => m_localScale; set => m_localScale = value; }

    // ---- world values ----

    public Vector3 position
    {
        get => m_parent == null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
        set => m_localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
        set => m_localRotation = Quaternion.Normalize(m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value);
    }

    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

    /// <summary>
    /// Unlike Unity, which derives lossyScale from the full world matrix, this stub multiplies
    /// parent and local scale component by component and ignores rotation, so the two differ when a
    /// rotated child sits under non-uniform scale.
    /// </summary>
    public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 up => rotation * Vector3.up;

    // ---- conversions ----

    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
        return m_parent == null ? v : m_parent.TransformPoint(v);
    }

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_parent != null) p = m_parent.InverseTransformPoint(p);
        Vector3 v = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
        return new Vector3(Div(v.x, m_localScale.x), Div(v.y, m_localScale.y), Div(v.z, m_localScale.z));
    }

    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    internal Vector3 InverseTransformVector(Vector3 v)
    {
        if (m_parent != null) v = m_parent.InverseTransformVector(v);
        Vector3 r = Quaternion.Inverse(m_localRotation) * v;
        return new Vector3(Div(r.x, m_localScale.x), Div(r.y, m_localScale.y), Div(r.z, m_localScale.z));
    }

    // ---- motion ----

    public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
    {
        if (relativeTo == Space.Self) localRotation = m_localRotation * Quaternion.AngleAxis(angle, axis);
        else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
    }
}
