using UnityEngine;

/// <summary>
/// A scene singleton of the traffic system: the one instance in the scene, or null when the scene has none.
/// </summary>
public class RTC_Singleton<T> : MonoBehaviour where T : MonoBehaviour {

    private static T instance;

    /// <summary>
    /// The instance in the scene, or null.
    /// </summary>
    public static T Instance {

        get {

            if (instance == null)
                instance = FindAnyObjectByType<T>(FindObjectsInactive.Include);

            return instance;

        }

    }

}
