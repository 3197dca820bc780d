// A stand-in for the game engine: Collision and ContactPoint, what a collision message carries.
namespace UnityEngine
{
    /// <summary>A point where two colliders touch.</summary>
    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }

        /// <summary>Points away from the other collider, toward this one.</summary>
        public Vector3 normal { get; internal set; }

        public Collider thisCollider { get; internal set; }

        public Collider otherCollider { get; internal set; }
    }

    /// <summary>A collision as one of the two objects sees it.</summary>
    public class Collision
    {
        private ContactPoint[] contactPoints;

        /// <summary>The other collider.</summary>
        public Collider collider { get; private set; }

        public GameObject gameObject { get { return collider.gameObject; } }

        public Transform transform { get { return collider.transform; } }

        public Rigidbody rigidbody { get { return collider.attachedRigidbody; } }

        /// <summary>The other object's velocity relative to this one.</summary>
        public Vector3 relativeVelocity { get; private set; }

        /// <summary>Mass times relative velocity: the impulse that would stop the hit.</summary>
        public Vector3 impulse { get; private set; }

        public int contactCount { get { return contactPoints.Length; } }

        public ContactPoint[] contacts { get { return (ContactPoint[])contactPoints.Clone(); } }

        public ContactPoint GetContact(int index) { return contactPoints[index]; }

        /// <summary>The collision that self sees with other: one contact at the point of other nearest to self's centre.</summary>
        internal static Collision Between(Collider self, Collider other)
        {
            Rigidbody mine = self.attachedRigidbody, theirs = other.attachedRigidbody;
            Vector3 selfCentre = self.bounds.center;
            Vector3 point = other.ClosestPoint(selfCentre);
            Vector3 relative = (theirs != null ? theirs.GetPointVelocity(point) : Vector3.zero) - (mine != null ? mine.GetPointVelocity(point) : Vector3.zero);
            Vector3 normal = selfCentre - point;
            if (normal.sqrMagnitude < 1e-8f)
                normal = relative.sqrMagnitude > 0f ? relative : Vector3.up;
            float mass = mine != null ? mine.mass : theirs.mass;
            return new Collision {
                collider = other,
                relativeVelocity = relative,
                impulse = relative * mass,
                contactPoints = new[] { new ContactPoint { point = point, normal = normal.normalized, thisCollider = self, otherCollider = other } }
            };
        }
    }
}
