// A stand-in for the game engine: Rigidbody, moved by its velocities each fixed step (forces, gravity, damping); no solver response.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a force is applied.</summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    /// <summary>A body that the physics step moves by its linear and angular velocity.</summary>
    public sealed class Rigidbody : Component
    {
        private Vector3 force;
        private Vector3 torque;
        private Vector3? centerOfMassValue;
        private float massBoxTime = -1f;
        private Vector3 massCentre, massSize;
        private Vector3? inertiaTensorValue;

        public float mass { get; set; } = 1f;

        public Vector3 linearVelocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public bool useGravity { get; set; } = true;

        public bool isKinematic { get; set; }

        public float linearDamping { get; set; }

        public float angularDamping { get; set; } = 0.05f;

        public float maxAngularVelocity { get; set; } = 50f;

        /// <summary>The centre of mass in local space: the centre of the body's colliders unless set.</summary>
        public Vector3 centerOfMass
        {
            get
            {
                if (centerOfMassValue.HasValue)
                    return centerOfMassValue.Value;
                MassBox(out Vector3 centre, out Vector3 _);
                return centre;
            }
            set { centerOfMassValue = value; }
        }

        public Vector3 worldCenterOfMass { get { return transform.TransformPoint(centerOfMass); } }

        /// <summary>The principal moments of inertia, from the box around the colliders unless set.</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                if (inertiaTensorValue.HasValue)
                    return inertiaTensorValue.Value;
                MassBox(out Vector3 _, out Vector3 s);
                return new Vector3(mass / 12f * (s.y * s.y + s.z * s.z), mass / 12f * (s.x * s.x + s.z * s.z), mass / 12f * (s.x * s.x + s.y * s.y));
            }
            set { inertiaTensorValue = value; }
        }

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }

        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        /// <summary>Recomputes the inertia from the colliders.</summary>
        public void ResetInertiaTensor() { inertiaTensorValue = null; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
                return;
            switch (mode) {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) { AddForce(transform.TransformDirection(force), mode); }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
                return;
            switch (mode) {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: angularVelocity += torque * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: angularVelocity += ApplyInverseInertia(torque); break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { AddTorque(transform.TransformDirection(torque), mode); }

        /// <summary>The velocity of a world point moving with the body.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) { return linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass); }

        public void MovePosition(Vector3 position) { transform.position = position; }

        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

        /// <summary>One fixed step: forces and gravity into velocity, damping, then velocity into the pose.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic) {
                force = torque = Vector3.zero;
                return;
            }
            Vector3 acceleration = force / mass + (useGravity ? Physics.gravity : Vector3.zero);
            linearVelocity = (linearVelocity + acceleration * dt) / (1f + dt * linearDamping);
            Vector3 w = (angularVelocity + ApplyInverseInertia(torque) * dt) / (1f + dt * angularDamping);
            angularVelocity = w.magnitude > maxAngularVelocity ? w.normalized * maxAngularVelocity : w;
            force = torque = Vector3.zero;

            Vector3 com = worldCenterOfMass;
            Vector3 offset = transform.position - com;
            Quaternion turn = Quaternion.identity;
            float angle = angularVelocity.magnitude * dt * Mathf.Rad2Deg;
            if (angle > 0f)
                turn = Quaternion.AngleAxis(angle, angularVelocity.normalized);
            transform.rotation = turn * transform.rotation;
            transform.position = com + linearVelocity * dt + turn * offset;
        }

        private Vector3 ApplyInverseInertia(Vector3 worldTorque)
        {
            Quaternion r = transform.rotation;
            Vector3 local = Quaternion.Inverse(r) * worldTorque;
            Vector3 i = inertiaTensor;
            return r * new Vector3(i.x > 0f ? local.x / i.x : 0f, i.y > 0f ? local.y / i.y : 0f, i.z > 0f ? local.z / i.z : 0f);
        }

        /// <summary>
        /// The colliders' centre (local) and size in the body's axes. Kept through one physics step: the engine
        /// recomputes them when the colliders change, not at each force.
        /// </summary>
        private void MassBox(out Vector3 centre, out Vector3 size)
        {
            if (!Time.inFixedTimeStep || massBoxTime != Time.fixedTime) {
                massCentre = ColliderBounds(out Bounds b) ? transform.InverseTransformPoint(b.center) : Vector3.zero;
                massSize = ColliderBounds(out Bounds local, true) ? local.size : Vector3.one;
                massBoxTime = Time.inFixedTimeStep ? Time.fixedTime : -1f;
            }
            centre = massCentre;
            size = massSize;
        }

        /// <summary>The box around this body's solid colliders, in world space, or local sizes when unrotated.</summary>
        private bool ColliderBounds(out Bounds bounds, bool localSize = false)
        {
            bounds = new Bounds();
            bool found = false;
            foreach (Collider c in GetComponentsInChildren<Collider>()) {
                if (c.isTrigger || c.attachedRigidbody != this || c is WheelCollider)
                    continue;
                Bounds b = localSize ? c.LocalBoundsInBody(this) : c.bounds;
                if (!found)
                    bounds = b;
                else
                    bounds.Encapsulate(b);
                found = true;
            }
            return found;
        }
    }
}
