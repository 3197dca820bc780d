// A stand-in for the game engine: RectTransformUtility, screen points mapped into RectTransforms.
using System;

namespace UnityEngine
{
    /// <summary>Maps screen points into the plane of a RectTransform.</summary>
    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point in the rect's local space (origin at its pivot). With no camera (an overlay canvas)
        /// the point is cast straight along +z, as the engine does; with a camera, along the camera's ray.
        /// False when the ray misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
                return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        /// <summary>Whether the screen point falls inside the rect; also gives the point in the rect's local space.</summary>
        internal static bool RectangleContains(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out localPoint))
                return false;
            Rect r = rect.rect;
            return localPoint.x >= r.xMin && localPoint.x <= r.xMax && localPoint.y >= r.yMin && localPoint.y <= r.yMax;
        }

        private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            Vector3 origin;
            Vector3 direction;
            if (cam == null) {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                direction = Vector3.forward;
            } else {
                ScreenRay(cam, screenPoint, out origin, out direction);
            }
            Vector3 normal = rect.rotation * Vector3.back;
            float facing = Vector3.Dot(direction, normal);
            if (Mathf.Abs(facing) < 1e-7f)
                return false;
            float distance = Vector3.Dot(rect.position - origin, normal) / facing;
            if (distance <= 0f)
                return false;
            worldPoint = origin + direction * distance;
            return true;
        }

        /// <summary>The ray from a perspective camera through a screen point (the inverse of its WorldToScreenPoint).</summary>
        private static void ScreenRay(Camera cam, Vector2 screenPoint, out Vector3 origin, out Vector3 direction)
        {
            float ndcX = screenPoint.x / cam.pixelWidth * 2f - 1f;
            float ndcY = screenPoint.y / cam.pixelHeight * 2f - 1f;
            float tanHalf = (float)Math.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 view = new Vector3(ndcX * tanHalf * cam.aspect, ndcY * tanHalf, 1f);
            origin = cam.transform.position;
            direction = (cam.transform.rotation * view).normalized;
        }
    }
}
