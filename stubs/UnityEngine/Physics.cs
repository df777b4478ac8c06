// Stand-in for the Unity engine: simple physics (rigid bodies that fall and stop, ray and sphere casts, colliders, layers).
using System;
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Keeps every registered collider and rigid body in static lists, and Cast scans those lists
/// linearly for the nearest hit on enabled, active colliders whose layer is in the mask. Raycast
/// and SphereCast both go through Cast, and Step uses it to sweep dynamic bodies against the scene.
/// Destroyed components only set a dirty flag, so the lists are pruned lazily before the next cast
/// or step. A collider is tested as an oriented box unless it overrides Raycast: spheres are tested
/// exactly, and meshes per triangle with a cached grid.
/// </summary>
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Transform transform => collider != null ? collider.transform : null;
}

public struct LayerMask
{
    /// <summary>
    /// Layer names come from a fixed table filled in the static constructor, while Unity reads them
    /// from the project's layer settings; any other name gives -1 here, and GetMask skips it.
    /// </summary>
    static readonly string[] s_names = new string[32];

    static LayerMask()
    {
        s_names[0] = "Default";
        s_names[9] = "character";
        s_names[10] = "piece";
        s_names[11] = "terrain";
        s_names[12] = "static_solid";
        s_names[13] = "item";
    }

    public int value { get; set; }

    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new LayerMask { value = value };

    public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);


    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
        {
            int layer = NameToLayer(n);
            if (layer >= 0) mask |= 1 << layer;
        }
        return mask;
    }
}

public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    /// <summary>
    /// This value is only stored. Step never applies it or rotates a body, and there is no mass or
    /// drag, unlike Unity's simulation.
    /// </summary>
    public Vector3 angularVelocity { get; set; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }

    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

    internal override void OnRegister() => Physics.s_bodies.Add(this);
    internal override void OnDestroyed() => Physics.s_bodiesDirty = true;
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }

    /// <summary>World-space axis-aligned bounds.</summary>
    public Bounds bounds => WorldBounds(LocalBounds());

    internal override void OnRegister() => Physics.s_colliders.Add(this);
    internal override void OnDestroyed() => Physics.s_collidersDirty = true;

    internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

    internal Bounds WorldBounds(Bounds local)
    {
        Transform t = transform;
        Vector3 c = local.center, e = local.extents;
        var b = new Bounds(t.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++)
        {
            var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            b.Encapsulate(t.TransformPoint(c + corner));
        }
        return b;
    }

    /// <summary>
    /// Ray test in world space; <paramref name="dir"/> is normalised. The default tests the local bounds as an
    /// oriented box; no hit when the origin is inside.
    /// </summary>
    internal virtual bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
    {
        return RaycastLocalBox(LocalBounds(), origin, dir, maxDistance, out distance, out normal);
    }

    internal bool RaycastLocalBox(Bounds box, Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        Transform t = transform;
        Vector3 o = t.InverseTransformPoint(origin);
        Vector3 d = t.InverseTransformVector(dir);
        if (box.Contains(o)) return false;
        if (!box.IntersectRay(o, d, maxDistance, out float tHit)) return false;
        Vector3 p = o + d * tHit;
        // The face hit is the one whose plane the entry point lies on most closely.
        Vector3 rel = p - box.center, e = box.extents;
        float bx = Math.Abs(Math.Abs(rel.x) - e.x), by = Math.Abs(Math.Abs(rel.y) - e.y), bz = Math.Abs(Math.Abs(rel.z) - e.z);
        Vector3 n = bx <= by && bx <= bz ? new Vector3(Math.Sign(rel.x), 0f, 0f)
            : by <= bz ? new Vector3(0f, Math.Sign(rel.y), 0f) : new Vector3(0f, 0f, Math.Sign(rel.z));
        distance = tHit;
        normal = t.TransformDirection(n).normalized;
        return true;
    }
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;

    internal override Bounds LocalBounds() => new Bounds(center, size);
}

public class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;

    internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));

    internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
    {
        distance = 0f;
        normal = Vector3.zero;
        Transform t = transform;
        Vector3 s = t.lossyScale;
        float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        Vector3 c = t.TransformPoint(center);
        Vector3 oc = origin - c;
        float b = Vector3.Dot(oc, dir), cc = oc.sqrMagnitude - r * r;
        if (cc <= 0f) return false;
        float disc = b * b - cc;
        if (disc < 0f) return false;
        float hit = -b - (float)Math.Sqrt(disc);
        if (hit < 0f || hit > maxDistance) return false;
        distance = hit;
        normal = (origin + dir * hit - c).normalized;
        return true;
    }
}

public class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = 0.5f;
    public float height { get; set; } = 2f;
    /// <summary>0 = x, 1 = y, 2 = z.</summary>
    public int direction { get; set; } = 1;

    /// <summary>
    /// Ray tests use these bounds as an oriented box through the base Raycast, so the rounded ends
    /// are hit as square corners, unlike Unity's capsule shape.
    /// </summary>
    internal override Bounds LocalBounds()
    {
        float d = radius * 2f, h = Math.Max(height, d);
        Vector3 size = direction == 0 ? new Vector3(h, d, d) : direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
        return new Bounds(center, size);
    }
}

public class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// Raycast never reads this flag, so a convex MeshCollider still hits its own triangles, while
    /// Unity tests the convex hull.
    /// </summary>
    public bool convex { get; set; }

    internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);

    /// <summary>
    /// Tests the mesh triangles (both sides; the normal faces the ray) after a world-bounds check. Larger meshes get a
    /// grid over their local x/z extent so that a short or steep ray only tests the triangles near it.
    /// </summary>
    internal override bool Raycast(Vector3 origin, Vector3 dir, float maxDistance, out float distance, out Vector3 normal)
    {
        // Both faces of every triangle can be hit here, whereas Unity's queries skip back faces by
        // default.
        distance = 0f;
        normal = Vector3.zero;
        Mesh mesh = sharedMesh;
        if (mesh == null || mesh.m_triangles.Length == 0) return false;
        Bounds local = mesh.bounds;
        local.extents += Vector3.one * 1E-3f;
        if (!WorldBounds(local).IntersectRay(origin, dir, maxDistance, out _)) return false;

        // The ray goes to local space unnormalised, so its parameter stays the world distance.
        Transform t = transform;
        Vector3 o = t.InverseTransformPoint(origin);
        Vector3 d = t.InverseTransformVector(dir);
        if (!local.IntersectRay(o, d, maxDistance, out float tIn, out float tOut)) return false;

        Vector3[] v = mesh.m_vertices;
        int[] tri = mesh.m_triangles;
        float best = maxDistance;
        int bestIndex = -1;
        TriangleGrid grid = tri.Length >= 3 * 64 ? TriangleGrid.For(this, mesh) : null;
        if (grid == null || !grid.Query(o + d * tIn, o + d * tOut, o, d, v, tri, ref best, ref bestIndex))
        {
            for (int i = 0; i < tri.Length; i += 3) TestTriangle(o, d, v, tri, i, ref best, ref bestIndex);
        }
        if (bestIndex < 0) return false;
        Vector3 ta = t.TransformPoint(v[tri[bestIndex]]);
        Vector3 n = Vector3.Cross(t.TransformPoint(v[tri[bestIndex + 1]]) - ta, t.TransformPoint(v[tri[bestIndex + 2]]) - ta).normalized;
        if (Vector3.Dot(n, dir) > 0f) n = -n;
        distance = best;
        normal = n;
        return true;
    }

    /// <summary>Moller-Trumbore, both sides; keeps the nearest hit.</summary>
    static void TestTriangle(Vector3 o, Vector3 d, Vector3[] v, int[] tri, int i, ref float best, ref int bestIndex)
    {
        Vector3 a = v[tri[i]];
        Vector3 e1 = v[tri[i + 1]] - a, e2 = v[tri[i + 2]] - a;
        Vector3 p = Vector3.Cross(d, e2);
        float det = Vector3.Dot(e1, p);
        if (det > -1E-12f && det < 1E-12f) return;
        float inv = 1f / det;
        Vector3 s = o - a;
        float u = Vector3.Dot(s, p) * inv;
        if (u < 0f || u > 1f) return;
        Vector3 q = Vector3.Cross(s, e1);
        float w = Vector3.Dot(d, q) * inv;
        if (w < 0f || u + w > 1f) return;
        float hit = Vector3.Dot(e2, q) * inv;
        if (hit < 0f || hit > best) return;
        best = hit;
        bestIndex = i;
    }

    TriangleGrid m_grid;

    internal override void OnCloned() => m_grid = null;

    /// <summary>Triangle indices bucketed by cell over the mesh's local x/z bounds; rebuilt when the mesh changes.</summary>
    sealed class TriangleGrid
    {
        Mesh m_mesh;
        int m_version;
        float m_minX, m_minZ, m_cellX, m_cellZ;
        int m_nx, m_nz;
        int[][] m_cells;
        int[] m_stamp;
        int m_stampValue;

        internal static TriangleGrid For(MeshCollider owner, Mesh mesh)
        {
            TriangleGrid g = owner.m_grid;
            if (g == null || !ReferenceEquals(g.m_mesh, mesh) || g.m_version != mesh.m_version)
                owner.m_grid = g = new TriangleGrid(mesh);
            return g;
        }

        TriangleGrid(Mesh mesh)
        {
            m_mesh = mesh;
            m_version = mesh.m_version;
            Vector3[] v = mesh.m_vertices;
            int[] tri = mesh.m_triangles;
            int count = tri.Length / 3;
            Bounds b = mesh.bounds;
            int side = Math.Max(1, (int)Math.Sqrt(count / 2.0));
            m_nx = m_nz = side;
            m_minX = b.min.x;
            m_minZ = b.min.z;
            m_cellX = Math.Max(b.size.x / side, 1E-4f);
            m_cellZ = Math.Max(b.size.z / side, 1E-4f);
            var lists = new List<int>[m_nx * m_nz];
            for (int i = 0; i < tri.Length; i += 3)
            {
                Vector3 a = v[tri[i]], c1 = v[tri[i + 1]], c2 = v[tri[i + 2]];
                int x0 = CellX(Math.Min(a.x, Math.Min(c1.x, c2.x))), x1 = CellX(Math.Max(a.x, Math.Max(c1.x, c2.x)));
                int z0 = CellZ(Math.Min(a.z, Math.Min(c1.z, c2.z))), z1 = CellZ(Math.Max(a.z, Math.Max(c1.z, c2.z)));
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        (lists[z * m_nx + x] ??= new List<int>()).Add(i);
            }
            m_cells = new int[lists.Length][];
            for (int i = 0; i < lists.Length; i++) m_cells[i] = lists[i]?.ToArray() ?? Array.Empty<int>();
            m_stamp = new int[count];
        }

        int CellX(float x) => Math.Clamp((int)Math.Floor((x - m_minX) / m_cellX), 0, m_nx - 1);
        int CellZ(float z) => Math.Clamp((int)Math.Floor((z - m_minZ) / m_cellZ), 0, m_nz - 1);

        /// <summary>Tests the triangles in the cells the segment p0-p1 spans; false when that is most of the grid.</summary>
        internal bool Query(Vector3 p0, Vector3 p1, Vector3 o, Vector3 d, Vector3[] v, int[] tri, ref float best, ref int bestIndex)
        {
            int x0 = CellX(Math.Min(p0.x, p1.x)), x1 = CellX(Math.Max(p0.x, p1.x));
            int z0 = CellZ(Math.Min(p0.z, p1.z)), z1 = CellZ(Math.Max(p0.z, p1.z));
            if ((x1 - x0 + 1) * (z1 - z0 + 1) * 2 > m_cells.Length) return false;
            if (++m_stampValue == int.MaxValue) { Array.Clear(m_stamp); m_stampValue = 1; }
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    foreach (int i in m_cells[z * m_nx + x])
                    {
                        if (m_stamp[i / 3] == m_stampValue) continue;
                        m_stamp[i / 3] = m_stampValue;
                        TestTriangle(o, d, v, tri, i, ref best, ref bestIndex);
                    }
            return true;
        }
    }
}

public static class Physics
{
    public const int AllLayers = -1;

    static readonly Vector3 s_defaultGravity = new Vector3(0f, -9.81f, 0f);
    internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();
    internal static readonly List<Collider> s_colliders = new List<Collider>();
    internal static bool s_bodiesDirty, s_collidersDirty;
    const float Skin = 0.02f;

    public static Vector3 gravity { get; set; } = s_defaultGravity;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
        Raycast(origin, direction, out hitInfo, maxDistance, AllLayers, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
        Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
        QueryTriggerInteraction queryTriggerInteraction) =>
        Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

    /// <summary>
    /// Approximation: a centre ray and four rays offset by half the radius, each reaching maxDistance + radius;
    /// the reported distance is the nearest ray hit less the radius (the travel of the sphere's centre).
    /// </summary>
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
        int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero) return false;
        Vector3 side = Vector3.Cross(dir, Math.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
        Vector3 side2 = Vector3.Cross(dir, side);
        float reach = maxDistance + radius, offset = radius * 0.5f;
        bool found = false;
        float best = float.MaxValue;
        for (int i = 0; i < 5; i++)
        {
            Vector3 o = origin;
            if (i == 1) o += side * offset;
            else if (i == 2) o -= side * offset;
            else if (i == 3) o += side2 * offset;
            else if (i == 4) o -= side2 * offset;
            if (!Cast(o, dir, reach, layerMask, queryTriggerInteraction, null, out RaycastHit h)) continue;
            if (h.distance >= best) continue;
            best = h.distance;
            hitInfo = h;
            found = true;
        }
        // Unlike Unity's sweep, a collider that the sphere already overlaps at its origin can be
        // reported here, with its distance clamped to 0.
        if (found) hitInfo.distance = Math.Max(0f, hitInfo.distance - radius);
        return found;
    }

    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
        SphereCast(origin, radius, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

    /// <summary>Nearest hit over every enabled collider active in hierarchy, on a layer in the mask, not under <paramref name="ignoreRoot"/>.</summary>
    static bool Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers,
        Transform ignoreRoot, out RaycastHit hitInfo)
    {
        hitInfo = default;
        Vector3 dir = direction.normalized;
        if (dir == Vector3.zero || !(maxDistance > 0f)) return false;
        if (float.IsInfinity(maxDistance)) maxDistance = 1E+7f;
        Compact();
        float best = maxDistance;
        bool found = false;
        for (int i = 0; i < s_colliders.Count; i++)
        {
            Collider c = s_colliders[i];
            if (c.m_destroyed || !c.enabled || c.m_gameObject == null) continue;
            // UseGlobal is treated like Collide, since there is no global trigger setting to
            // consult; Unity's setting defaults to hitting triggers, so the results match that
            // default.
            if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
            GameObject go = c.m_gameObject;
            if ((layerMask & (1 << go.layer)) == 0 || !go.activeInHierarchy) continue;
            if (ignoreRoot != null && go.m_transform.IsChildOf(ignoreRoot)) continue;
            if (!c.Raycast(origin, dir, best, out float d, out Vector3 n) || d > best) continue;
            best = d;
            found = true;
            hitInfo = new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c };
        }
        return found;
    }

    static void Compact()
    {
        if (!s_collidersDirty) return;
        s_colliders.RemoveAll(c => c.m_destroyed);
        s_collidersDirty = false;
    }

    /// <summary>
    /// Integrates every dynamic body (not kinematic, active): gravity, then its displacement. The horizontal part is
    /// swept from half a metre above the body's position, the vertical part downwards from half a metre above where
    /// it goes, against colliders outside the body's own hierarchy. On a hit it stops at the contact less a skin and
    /// loses the velocity component into the surface.
    /// </summary>
    internal static void Step(float dt)
    {
        if (s_bodiesDirty) { s_bodies.RemoveAll(b => b.m_destroyed); s_bodiesDirty = false; }
        for (int i = 0; i < s_bodies.Count; i++)
        {
            Rigidbody body = s_bodies[i];
            // Bodies move only by these ray sweeps, with no rotation, friction, bounce or
            // body-to-body contact, unlike Unity's solver.
            if (body.m_destroyed || body.isKinematic || body.m_gameObject == null || !body.m_gameObject.activeInHierarchy) continue;
            Vector3 v = body.linearVelocity;
            if (body.useGravity) v += gravity * dt;
            if (v.sqrMagnitude == 0f) continue;
            Transform t = body.transform;
            Vector3 pos = t.position;
            Vector3 move = v * dt;

            var flat = new Vector3(move.x, 0f, move.z);
            float flatLength = flat.magnitude;
            if (flatLength > 1E-7f)
            {
                Vector3 dir = flat / flatLength;
                if (Cast(pos + Vector3.up * 0.5f, dir, flatLength + Skin, AllLayers, QueryTriggerInteraction.Ignore, t, out RaycastHit wall))
                {
                    flat = dir * Math.Max(0f, wall.distance - Skin);
                    float into = Vector3.Dot(v, wall.normal);
                    if (into < 0f) v -= wall.normal * into;
                }
            }

            Vector3 next = pos + flat + Vector3.up * move.y;
            Vector3 probe = pos + flat + Vector3.up * 0.5f;
            float reach = probe.y - next.y + Skin;
            if (reach > 0f && Cast(probe, Vector3.down, reach, AllLayers, QueryTriggerInteraction.Ignore, t, out RaycastHit ground))
            {
                next.y = ground.point.y + Skin;
                float into = Vector3.Dot(v, ground.normal);
                if (into < 0f) v -= ground.normal * into;
            }
            t.position = next;
            body.linearVelocity = v;
        }
    }

    internal static void Reset()
    {
        s_bodies.Clear();
        s_colliders.Clear();
        gravity = s_defaultGravity;
    }
}
