// A stand-in for the game engine: physics queries and the physics step (integration, contacts, trigger and collision messages).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Whether queries hit triggers.</summary>
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>What a ray hit.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }

        public Vector3 normal { get; internal set; }

        public float distance { get; internal set; }

        public Collider collider { get; internal set; }

        public Transform transform { get { return collider != null ? collider.transform : null; } }

        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
    }

    /// <summary>Physics queries and settings; the step runs from the frame loop after FixedUpdate.</summary>
    public static class Physics
    {
        private static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        private static readonly HashSet<(int, int)> ignoredLayers = new HashSet<(int, int)>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// Nothing in this stub reads this value because no solver runs, so setting it changes
        /// nothing, unlike Unity.
        /// </summary>
        public static int defaultSolverIterations { get; set; } = 6;

        /// <summary>Transforms are read directly by the stand-in, so there is nothing to sync.</summary>
        public static void SyncTransforms() { }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (ignore) {
                ignoredLayers.Add((layer1, layer2));
                ignoredLayers.Add((layer2, layer1));
            } else {
                ignoredLayers.Remove((layer1, layer2));
                ignoredLayers.Remove((layer2, layer1));
            }
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);
        }

        /// <summary>The nearest collider along the ray.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction)) {
                if (!found || hit.distance < hitInfo.distance)
                    hitInfo = hit;
                found = true;
            }
            return found;
        }

        /// <summary>Every collider along the ray, up to the buffer's length, in no order.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (RaycastHit hit in Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction)) {
                if (count == results.Length)
                    break;
                results[count++] = hit;
            }
            return count;
        }

        /// <summary>Whether any collider lies on the line between two points.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d.normalized, d.magnitude, layerMask, queryTriggerInteraction);
        }

        private static IEnumerable<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            if (direction.sqrMagnitude < 1e-12f)
                yield break;
            direction = direction.normalized;
            foreach (Collider c in Colliders()) {
                // The default mask of -1 lets colliders on the Ignore Raycast layer be hit here,
                // unlike Unity, whose default raycast mask leaves that layer out.
                if (((1 << c.gameObject.layer) & layerMask) == 0 || c.isTrigger && q == QueryTriggerInteraction.Ignore)
                    continue;
                if (c.Intersect(origin, direction, maxDistance, out float distance, out Vector3 normal))
                    yield return new RaycastHit { point = origin + direction * distance, normal = normal, distance = distance, collider = c };
            }
        }

        private static List<Collider> Colliders()
        {
            var list = new List<Collider>();
            foreach (GameObject go in EngineHost.SceneObjects()) {
                foreach (Component c in go.components) {
                    if (c is Collider col && col.Live)
                        list.Add(col);
                }
            }
            return list;
        }

        /// <summary>One physics step: wheels, integration, then the contacts that began or ended.</summary>
        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            var bodies = EngineHost.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<Rigidbody>()).ToList();
            // The wheels' rays see the solid colliders, with their bodies and boxes, as the step began.
            var grounds = Colliders().Where(c => !c.isTrigger).Select(c => (c, c.attachedRigidbody, c.bounds)).ToList();
            foreach (WheelCollider w in EngineHost.SceneObjects().Where(g => g.activeInHierarchy).SelectMany(g => g.GetComponents<WheelCollider>()).ToList())
                w.Simulate(dt, grounds);
            // Bodies are only moved by their own velocities here, so solid colliders that overlap
            // pass through each other, unlike Unity, whose solver pushes them apart.
            foreach (Rigidbody body in bodies)
                body.Integrate(dt);
            Contacts();
        }

        internal static void Reset()
        {
            touching.Clear();
            ignoredLayers.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
        }

        private static void Contacts()
        {
            List<Collider> all = Colliders();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < all.Count; i++) {
                for (int j = i + 1; j < all.Count; j++) {
                    Collider a = all[i], b = all[j];
                    Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
                    if (ra == null && rb == null || ra == rb || ignoredLayers.Contains((a.gameObject.layer, b.gameObject.layer)))
                        continue;
                    if (!a.bounds.Intersects(b.bounds) || !Overlap(a, b))
                        continue;
                    now.Add((a, b));
                    if (!touching.Contains((a, b)))
                        Begin(a, b, ra, rb);
                }
            }
            foreach ((Collider a, Collider b) in touching) {
                if (now.Contains((a, b)) || !a || !b)
                    continue;
                // When a contact ends, only trigger pairs get a message in this stub, unlike
                // Unity, which also sends OnCollisionExit to solid pairs. Neither the Stay
                // messages nor OnCollisionStay are sent here.
                if (a.isTrigger || b.isTrigger) {
                    Deliver(a, "OnTriggerExit", b);
                    Deliver(b, "OnTriggerExit", a);
                }
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        private static void Begin(Collider a, Collider b, Rigidbody ra, Rigidbody rb)
        {
            if (a.isTrigger || b.isTrigger) {
                Deliver(a, "OnTriggerEnter", b);
                Deliver(b, "OnTriggerEnter", a);
                return;
            }
            // The pair only needs one non-null body, so a kinematic body meeting a static or
            // kinematic collider gets OnCollisionEnter here, unlike Unity, which needs a
            // non-kinematic body for collision messages.
            Deliver(a, "OnCollisionEnter", Collision.Between(a, b));
            Deliver(b, "OnCollisionEnter", Collision.Between(b, a));
        }

        /// <summary>Sends a message to the collider's object and its body's object; disabled scripts get it too.</summary>
        private static void Deliver(Collider to, string message, object argument)
        {
            var targets = new List<GameObject> { to.gameObject };
            Rigidbody body = to.attachedRigidbody;
            if (body != null && body.gameObject != to.gameObject)
                targets.Add(body.gameObject);
            foreach (GameObject go in targets) {
                foreach (Component c in go.components.ToArray()) {
                    if (c is MonoBehaviour && !c.destroyed)
                        Messages.Send(c, message, argument);
                }
            }
        }

        /// <summary>Separating-axis test between two boxes or spheres.</summary>
        private static bool Overlap(Collider a, Collider b)
        {
            a.Shape(out Vector3 ca, out Vector3 ha, out Quaternion qa, out bool sa);
            b.Shape(out Vector3 cb, out Vector3 hb, out Quaternion qb, out bool sb);
            if (sa && sb)
                return (ca - cb).magnitude <= ha.x + hb.x;
            if (sa || sb) {
                Collider box = sa ? b : a;
                Vector3 centre = sa ? ca : cb;
                float radius = sa ? ha.x : hb.x;
                return (box.ClosestPoint(centre) - centre).magnitude <= radius;
            }
            Vector3[] axesA = { qa * Vector3.right, qa * Vector3.up, qa * Vector3.forward };
            Vector3[] axesB = { qb * Vector3.right, qb * Vector3.up, qb * Vector3.forward };
            var axes = new List<Vector3>(axesA);
            axes.AddRange(axesB);
            foreach (Vector3 x in axesA)
                foreach (Vector3 y in axesB) {
                    Vector3 c = Vector3.Cross(x, y);
                    if (c.sqrMagnitude > 1e-6f)
                        axes.Add(c.normalized);
                }
            Vector3 d = cb - ca;
            foreach (Vector3 axis in axes) {
                float ra = Mathf.Abs(Vector3.Dot(axesA[0], axis)) * ha.x + Mathf.Abs(Vector3.Dot(axesA[1], axis)) * ha.y + Mathf.Abs(Vector3.Dot(axesA[2], axis)) * ha.z;
                float rb = Mathf.Abs(Vector3.Dot(axesB[0], axis)) * hb.x + Mathf.Abs(Vector3.Dot(axesB[1], axis)) * hb.y + Mathf.Abs(Vector3.Dot(axesB[2], axis)) * hb.z;
                if (Mathf.Abs(Vector3.Dot(d, axis)) > ra + rb)
                    return false;
            }
            return true;
        }
    }
}
