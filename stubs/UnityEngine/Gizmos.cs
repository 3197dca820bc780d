// A stand-in for the game engine: Gizmos, the editor's scene-view drawing; holds its colour and matrix, nothing is drawn.
namespace UnityEngine
{
    /// <summary>Draws helpers in the editor's scene view; the stand-in draws nothing.</summary>
    public static class Gizmos
    {
        /// <summary>Colour of what is drawn next.</summary>
        public static Color color { get; set; } = Color.white;

        /// <summary>Transform of what is drawn next.</summary>
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }

        public static void DrawCube(Vector3 center, Vector3 size)
        {
        }
    }
}
