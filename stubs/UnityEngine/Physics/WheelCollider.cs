// A stand-in for the game engine: WheelCollider, a ray-cast suspension with a plain tyre model that pushes its Rigidbody.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A spring with a damper.</summary>
    [System.Serializable]
    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    /// <summary>Where a wheel touches the ground.</summary>
    public struct WheelHit
    {
        public Vector3 point;
        public Vector3 normal;
        public Vector3 forwardDir;
        public Vector3 sidewaysDir;
        public float force;
        public float forwardSlip;
        public float sidewaysSlip;
        public Collider collider;
    }

    /// <summary>
    /// A wheel: each physics step it casts down from its position, pushes its Rigidbody up with a spring and damper,
    /// and along the ground with its motor and brake torques, while the tyre holds the car against sliding sideways.
    /// Forces are limited by friction times the load.
    /// </summary>
    public sealed class WheelCollider : Collider
    {
        private const float Friction = 1.1f;
        private bool grounded;
        private WheelHit lastHit;
        private float compression;
        private float spinAngle;

        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float mass { get; set; } = 20f;

        public float suspensionDistance { get; set; } = 0.3f;

        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };

        public float motorTorque { get; set; }

        public float brakeTorque { get; set; }

        /// <summary>Steer angle in degrees around the car's up axis.</summary>
        public float steerAngle { get; set; }

        /// <summary>Wheel speed in revolutions per minute.</summary>
        public float rpm { get; private set; }

        public bool isGrounded { get { return grounded; } }

        public bool GetGroundHit(out WheelHit hit)
        {
            hit = lastHit;
            return grounded;
        }

        /// <summary>The wheel's centre on its suspension and its steered, spinning rotation.</summary>
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            Rigidbody body = attachedRigidbody;
            Transform frame = body != null ? body.transform : transform;
            pos = transform.TransformPoint(center) - frame.up * (suspensionDistance - compression);
            quat = frame.rotation * Quaternion.Euler(spinAngle, steerAngle, 0f);
        }

        /// <summary>One physics step of the suspension and tyre.</summary>
        internal void Simulate(float dt, List<(Collider, Rigidbody, Bounds)> grounds)
        {
            Rigidbody body = attachedRigidbody;
            if (!enabled || body == null || body.isKinematic) {
                grounded = false;
                return;
            }
            Vector3 up = body.transform.up;
            Vector3 top = transform.TransformPoint(center);
            float length = suspensionDistance + radius;
            float nearest = float.MaxValue;
            Collider ground = null;
            Vector3 normal = up;
            var reach = new Bounds(top, Vector3.zero);
            reach.Encapsulate(top - up * length);
            foreach ((Collider col, Rigidbody colBody, Bounds box) in grounds) {
                if (colBody != body && box.Intersects(reach)
                    && col.Intersect(top, -up, length, out float distance, out Vector3 n) && distance < nearest) {
                    nearest = distance;
                    ground = col;
                    normal = n;
                }
            }
            if (ground == null) {
                grounded = false;
                compression = 0f;
                spinAngle += rpm * 6f * dt;
                return;
            }
            grounded = true;
            float newCompression = Mathf.Clamp(length - nearest, 0f, suspensionDistance);
            float load = Mathf.Max(0f, suspensionSpring.spring * newCompression + suspensionSpring.damper * (newCompression - compression) / dt);
            compression = newCompression;

            Vector3 point = top - up * nearest;
            Vector3 forward = Vector3.ProjectOnPlane(Quaternion.AngleAxis(steerAngle, up) * body.transform.forward, normal).normalized;
            Vector3 side = Vector3.Cross(normal, forward);
            Vector3 velocity = body.GetPointVelocity(point);
            float vx = Vector3.Dot(velocity, forward), vy = Vector3.Dot(velocity, side);
            int wheels = body.GetComponentsInChildren<WheelCollider>().Count(w => w.grounded || w == this);
            float massShare = body.mass / Mathf.Max(1, wheels);
            float grip = Friction * load;

            float brake = Mathf.Min(brakeTorque / radius, Mathf.Abs(vx) * massShare / dt) * -Mathf.Sign(vx);
            float drive = motorTorque / radius + brake;
            float fx = Mathf.Clamp(drive, -grip, grip);
            float fy = Mathf.Clamp(-vy * massShare / dt * 0.5f, -grip, grip);

            body.AddForceAtPosition(up * load, top);
            Vector3 atMassHeight = point + up * Vector3.Dot(body.worldCenterOfMass - point, up);
            body.AddForceAtPosition(forward * fx + side * fy, atMassHeight);

            rpm = vx / (2f * Mathf.PI * radius) * 60f;
            spinAngle += rpm * 6f * dt;
            lastHit = new WheelHit {
                point = point, normal = normal, forwardDir = forward, sidewaysDir = side, force = load, collider = ground,
                forwardSlip = grip > 0f ? (drive - fx) / grip : 0f,
                sidewaysSlip = Mathf.Atan2(vy, Mathf.Abs(vx) + 1f)
            };
        }
    }
}
