// A stand-in for the game engine: MeshFilter, which holds the mesh that its renderer draws.
namespace UnityEngine
{
    /// <summary>Holds a mesh; reading mesh gives this filter its own copy of the shared mesh, as the engine does.</summary>
    public sealed class MeshFilter : Component
    {
        private Mesh sharedMeshValue;
        private bool ownsMesh;

        public Mesh sharedMesh
        {
            get { return sharedMeshValue; }
            set
            {
                sharedMeshValue = value;
                ownsMesh = false;
            }
        }

        public Mesh mesh
        {
            get
            {
                if (sharedMeshValue != null && !ownsMesh) {
                    Mesh copy = Instantiate(sharedMeshValue);
                    copy.name = sharedMeshValue.name + " Instance";
                    sharedMeshValue = copy;
                    ownsMesh = true;
                }
                return sharedMeshValue;
            }
            set { sharedMesh = value; }
        }
    }
}
