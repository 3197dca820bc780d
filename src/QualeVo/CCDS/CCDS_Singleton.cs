using UnityEngine;

namespace QualeVo.CCDS
{
    /// <summary>
    /// A component with one instance in the scene.
    /// </summary>
    public abstract class CCDS_Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;

        /// <summary>
        /// The instance in the scene (an inactive one too), or null when there is none.
        /// </summary>
        public static T Instance
        {
            get
            {
                if (instance == null)
                    instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);

                return instance;
            }
        }
    }
}
