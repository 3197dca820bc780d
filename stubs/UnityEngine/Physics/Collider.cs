// A stand-in for the game engine: colliders, as oriented boxes and spheres (a MeshCollider is its mesh's box).
using System;

namespace UnityEngine
{
    /// <summary>A shape for physics queries and contacts.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody this collider moves with: the nearest one on it or a parent.</summary>
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(true); } }

        /// <summary>The world-space box around the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere);
                Vector3 e = sphere ? h : new Vector3(Extent(r, h, Vector3.right), Extent(r, h, Vector3.up), Extent(r, h, Vector3.forward));
                return new Bounds(c, e * 2f);
            }
        }

        /// <summary>The point on (or in) the collider nearest to a world point.</summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere);
            if (sphere) {
                Vector3 d = position - c;
                return d.magnitude <= h.x ? position : c + d.normalized * h.x;
            }
            Vector3 local = Quaternion.Inverse(r) * (position - c);
            local = new Vector3(Mathf.Clamp(local.x, -h.x, h.x), Mathf.Clamp(local.y, -h.y, h.y), Mathf.Clamp(local.z, -h.z, h.z));
            return c + r * local;
        }

        /// <summary>The shape in world space: centre, half extents (a sphere's radius in x), rotation.</summary>
        internal virtual void Shape(out Vector3 center, out Vector3 halfExtents, out Quaternion rotation, out bool sphere)
        {
            center = transform.position;
            halfExtents = Vector3.zero;
            rotation = transform.rotation;
            sphere = false;
        }

        /// <summary>Whether the collider takes part in queries and contacts now.</summary>
        internal bool Live { get { return enabled && !destroyed && gameObjectValue.activeInHierarchy && !(this is WheelCollider); } }

        /// <summary>The collider's box in the body's axes, for its inertia.</summary>
        internal Bounds LocalBoundsInBody(Rigidbody body)
        {
            Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere);
            Quaternion toBody = Quaternion.Inverse(body.transform.rotation) * r;
            Vector3 e = sphere ? h : new Vector3(Extent(toBody, h, Vector3.right), Extent(toBody, h, Vector3.up), Extent(toBody, h, Vector3.forward));
            return new Bounds(Quaternion.Inverse(body.transform.rotation) * (c - body.transform.position), e * 2f);
        }

        /// <summary>The distance along a ray to the collider's surface, if the ray hits it within maxDistance.</summary>
        internal bool Intersect(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere);
            distance = 0f;
            normal = Vector3.zero;
            if (sphere) {
                Vector3 m = origin - c;
                float b = Vector3.Dot(m, direction);
                float q = Vector3.Dot(m, m) - h.x * h.x;
                // As in the engine, a ray that starts inside a collider does not hit it.
                if (q > 0f && b > 0f || q <= 0f)
                    return false;
                float disc = b * b - q;
                if (disc < 0f)
                    return false;
                distance = Mathf.Max(0f, -b - Mathf.Sqrt(disc));
                normal = (origin + direction * distance - c).normalized;
                return distance <= maxDistance - 1e-3f;
            }
            Quaternion inv = Quaternion.Inverse(r);
            Vector3 o = inv * (origin - c), d = inv * direction;
            float tMin = 0f, tMax = maxDistance;
            int axis = -1;
            float sign = 0f;
            for (int i = 0; i < 3; i++) {
                if (Mathf.Abs(d[i]) < 1e-8f) {
                    if (o[i] < -h[i] || o[i] > h[i])
                        return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;
                }
                if (t1 > tMin) {
                    tMin = t1;
                    axis = i;
                    sign = s;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                    return false;
            }
            // A ray that ends on the surface (a contact point), or starts inside, does not hit it.
            if (tMin > maxDistance - 1e-3f || axis < 0)
                return false;
            distance = tMin;
            Vector3 n = Vector3.zero;
            if (axis >= 0)
                n[axis] = sign;
            else
                n = -d;
            normal = (r * n).normalized;
            return true;
        }

        private static float Extent(Quaternion r, Vector3 h, Vector3 worldAxis)
        {
            Vector3 a = Quaternion.Inverse(r) * worldAxis;
            return Mathf.Abs(a.x) * h.x + Mathf.Abs(a.y) * h.y + Mathf.Abs(a.z) * h.z;
        }

        protected static Vector3 Abs(Vector3 v) { return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z)); }
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere)
        {
            c = transform.TransformPoint(center);
            h = Vector3.Scale(Abs(transform.lossyScale), size) * 0.5f;
            r = transform.rotation;
            sphere = false;
        }
    }

    /// <summary>A sphere collider.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere)
        {
            Vector3 s = Abs(transform.lossyScale);
            c = transform.TransformPoint(center);
            h = Vector3.one * radius * Mathf.Max(s.x, Mathf.Max(s.y, s.z));
            r = transform.rotation;
            sphere = true;
        }
    }

    /// <summary>A mesh collider, taken as the box around its mesh.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override void Shape(out Vector3 c, out Vector3 h, out Quaternion r, out bool sphere)
        {
            Bounds b = sharedMesh != null ? sharedMesh.bounds : new Bounds();
            c = transform.TransformPoint(b.center);
            h = Vector3.Scale(Abs(transform.lossyScale), b.extents);
            r = transform.rotation;
            sphere = false;
        }
    }
}
