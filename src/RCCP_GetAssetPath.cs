using UnityEngine;

/// <summary>
/// Extensions.
/// </summary>
public class RCCP_GetAssetPath {

    /// <summary>
    /// Gets asset path.
    /// </summary>
    /// <param name="pathObject"></param>
    /// <returns></returns>
    public static string GetAssetPath(UnityEngine.Object pathObject){

        // The same empty string is returned for every argument, null included.
        return "";

    }

}
