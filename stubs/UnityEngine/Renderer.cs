// A stand-in for the game engine: Renderer and its kinds. Nothing is drawn; they hold their values and bounds.
namespace UnityEngine
{
    /// <summary>Draws an object; the stand-in holds its materials and answers its world bounds.</summary>
    public class Renderer : Component
    {
        private bool enabledValue = true;

        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }

        /// <summary>The world-space box around the mesh of the MeshFilter beside it (a point at the position when none).</summary>
        public Bounds bounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                Mesh mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null)
                    return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(transform.TransformPoint(c), Vector3.zero);
                for (int i = 0; i < 8; i++) {
                    var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }
    }

    /// <summary>Draws the mesh of its MeshFilter.</summary>
    public class MeshRenderer : Renderer { }

    /// <summary>Draws a trail behind a moving object.</summary>
    public class TrailRenderer : Renderer { }

    /// <summary>Draws a particle system.</summary>
    public class ParticleSystemRenderer : Renderer { }
}
