// Stand-in for the Unity engine: colliders, layers and Physics.Raycast against the triangles of MeshColliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        [field: SerializeField] public bool enabled { get; set; } = true;
    }

    public class MeshCollider : Collider
    {
        [field: SerializeField] public Mesh sharedMesh { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    public static class LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "BimLayer" };

        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        const int DefaultRaycastLayers = ~(1 << 2);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            return Raycast(ray, out hitInfo, float.PositiveInfinity, DefaultRaycastLayers);
        }

        // Nearest hit over the triangles of active, enabled MeshColliders on the layers of the mask.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            float best = maxDistance;
            bool found = false;
            Vector3 o = ray.origin;
            Vector3 d = ray.direction;
            // Only MeshColliders are tested in this stub, so box, sphere, capsule and other
            // collider types are never hit, unlike Unity, which raycasts against every enabled
            // collider type.
            foreach (MeshCollider mc in Colliders())
            {
                Mesh mesh = mc.sharedMesh;
                if (!mc.enabled || mesh == null || (layerMask & (1 << mc.gameObject.layer)) == 0)
                {
                    continue;
                }
                Matrix4x4 m = mc.transform.localToWorldMatrix;
                if (!HitsBox(m, mesh.boundsMin, mesh.boundsMax, o, d, best))
                {
                    continue;
                }
                Vector3[] v = mesh.vertexArray;
                int[] tri = mesh.triangles;
                Vector3[] w = new Vector3[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    w[i] = m.MultiplyPoint3x4(v[i]);
                }
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    Vector3 a = w[tri[i]];
                    Vector3 b = w[tri[i + 1]];
                    Vector3 c = w[tri[i + 2]];
                    if (HitsTriangle(o, d, a, b, c, out float t) && t <= best)
                    {
                        Vector3 n = Vector3.Normalize(Vector3.Cross(b - a, c - a));
                        // A triangle is hit from either side, and its normal is turned to face
                        // back along the ray, unlike Unity, whose mesh colliders by default are
                        // not hit from their back faces (Physics.queriesHitBackfaces is false).
                        if (Vector3.Dot(n, d) > 0)
                        {
                            n = -n;
                        }
                        best = t;
                        found = true;
                        hitInfo = new RaycastHit { point = o + d * t, normal = n, distance = t, collider = mc };
                    }
                }
            }
            return found;
        }

        static IEnumerable<MeshCollider> Colliders()
        {
            Stack<GameObject> stack = new Stack<GameObject>(Lifecycle.roots);
            while (stack.Count > 0)
            {
                GameObject go = stack.Pop();
                if (!go.activeSelf || go.destroyed)
                {
                    continue;
                }
                foreach (Component c in go.components)
                {
                    if (c is MeshCollider mc)
                    {
                        yield return mc;
                    }
                }
                foreach (Transform child in go.transform.children)
                {
                    stack.Push(child.gameObject);
                }
            }
        }

        // Moeller-Trumbore, both faces.
        static bool HitsTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0 || u + v > 1)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0;
        }

        // Slab test against the world box around the mesh's local bounds.
        static bool HitsBox(Matrix4x4 m, Vector3 min, Vector3 max, Vector3 o, Vector3 d, float maxDistance)
        {
            float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue };
            float[] hi = { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                float[] pc = { p.x, p.y, p.z };
                for (int k = 0; k < 3; k++)
                {
                    lo[k] = Math.Min(lo[k], pc[k]);
                    hi[k] = Math.Max(hi[k], pc[k]);
                }
            }
            float[] oc = { o.x, o.y, o.z };
            float[] dc = { d.x, d.y, d.z };
            float tmin = 0;
            float tmax = maxDistance;
            for (int k = 0; k < 3; k++)
            {
                const float eps = 1e-4f;
                if (Math.Abs(dc[k]) < 1e-12f)
                {
                    if (oc[k] < lo[k] - eps || oc[k] > hi[k] + eps)
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[k] - eps - oc[k]) / dc[k];
                float t2 = (hi[k] + eps - oc[k]) / dc[k];
                tmin = Math.Max(tmin, Math.Min(t1, t2));
                tmax = Math.Min(tmax, Math.Max(t1, t2));
                if (tmin > tmax)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
