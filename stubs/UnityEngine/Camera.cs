// A stand-in for the game engine: Camera with its perspective projection, and GeometryUtility's frustum tests.
using System;

namespace UnityEngine
{
    /// <summary>Which extra textures a camera renders for shaders to read.</summary>
    [Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1
    }

    /// <summary>
    /// A perspective camera looking along its transform's forward axis. Nothing is drawn; it answers
    /// its projection onto the screen (the whole screen is its viewport).
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private float fieldOfViewValue = 60f;
        private float aspectValue;
        private bool aspectSet;

        /// <summary>The first enabled camera on an active object tagged "MainCamera", or null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)) {
                    if (cam.isActiveAndEnabled && cam.CompareTag("MainCamera"))
                        return cam;
                }
                return null;
            }
        }

        /// <summary>The number of enabled cameras on active objects.</summary>
        public static int allCamerasCount
        {
            get
            {
                int count = 0;
                foreach (Camera cam in FindObjectsByType<Camera>()) {
                    if (cam.isActiveAndEnabled)
                        count++;
                }
                return count;
            }
        }

        /// <summary>The vertical field of view in degrees (60 by default), kept between 0.00001 and 179.</summary>
        public float fieldOfView
        {
            get { return fieldOfViewValue; }
            set { fieldOfViewValue = Mathf.Clamp(value, 1e-5f, 179f); }
        }

        /// <summary>The near clipping distance (0.3 by default).</summary>
        public float nearClipPlane { get; set; } = 0.3f;

        /// <summary>The far clipping distance (1000 by default).</summary>
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>Width divided by height: the screen's unless a script has set it.</summary>
        public float aspect
        {
            get { return aspectSet ? aspectValue : (float)pixelWidth / pixelHeight; }
            set
            {
                aspectValue = value;
                aspectSet = true;
            }
        }

        /// <summary>The width of the camera's viewport in pixels: the screen's.</summary>
        public int pixelWidth { get { return Screen.width; } }

        /// <summary>The height of the camera's viewport in pixels: the screen's.</summary>
        public int pixelHeight { get { return Screen.height; } }

        /// <summary>Which extra textures the camera renders (none by default).</summary>
        public DepthTextureMode depthTextureMode { get; set; }

        /// <summary>
        /// Projects a world point to the screen: x and y in pixels from the bottom-left corner, z the distance
        /// in front of the camera along its forward axis (negative behind it, where x and y come out mirrored,
        /// as in the engine).
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 view = ToView(position);
            float w = view.z;
            if (Mathf.Abs(w) < 1e-7f)
                return new Vector3(0f, 0f, w);
            float f = 1f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float ndcX = view.x * f / aspect / w;
            float ndcY = view.y * f / w;
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, w);
        }

        /// <summary>The point in the camera's own frame: x right, y up, z forward (scale ignored).</summary>
        private Vector3 ToView(Vector3 world)
        {
            return Quaternion.Inverse(transform.rotation) * (world - transform.position);
        }
    }

    /// <summary>Tests of boxes against a camera's view frustum.</summary>
    public static class GeometryUtility
    {
        /// <summary>
        /// Fills the six planes of the camera's frustum, normals pointing inward, in the engine's order:
        /// left, right, bottom, top, near, far.
        /// </summary>
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null)
                throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6)
                throw new ArgumentException("Planes array must be of length 6.", nameof(planes));

            Transform t = camera.transform;
            Quaternion rotation = t.rotation;
            Vector3 origin = t.position;
            Vector3 forward = rotation * Vector3.forward;
            float tanV = (float)Math.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * camera.aspect;

            planes[0] = new Plane(rotation * new Vector3(1f, 0f, tanH), origin);
            planes[1] = new Plane(rotation * new Vector3(-1f, 0f, tanH), origin);
            planes[2] = new Plane(rotation * new Vector3(0f, 1f, tanV), origin);
            planes[3] = new Plane(rotation * new Vector3(0f, -1f, tanV), origin);
            planes[4] = new Plane(forward, origin + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, origin + forward * camera.farClipPlane);
        }

        /// <summary>True unless the box lies wholly behind one of the planes.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes) {
                Vector3 n = plane.normal;
                // The corner furthest along the normal: if even it is behind, the whole box is.
                var farthest = new Vector3(c.x + (n.x >= 0f ? e.x : -e.x), c.y + (n.y >= 0f ? e.y : -e.y), c.z + (n.z >= 0f ? e.z : -e.z));
                if (plane.GetDistanceToPoint(farthest) < 0f)
                    return false;
            }
            return true;
        }
    }
}
