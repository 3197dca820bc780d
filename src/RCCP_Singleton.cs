using UnityEngine;

/// <summary>
/// A scene singleton: the one instance in the scene, created on a new GameObject when there is none.
/// </summary>
public class RCCP_Singleton<T> : MonoBehaviour where T : MonoBehaviour {

    private static T instance;

    /// <summary>
    /// The instance in the scene; found, or created when missing.
    /// </summary>
    public static T Instance {

        get {

            if (instance == null) {

                instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);

                if (instance == null)
                    instance = new GameObject(typeof(T).Name).AddComponent<T>();

            }

            return instance;

        }

    }

}
