using UnityEngine;

/// <summary>
/// Marks a button whose label is highlighted by its own means, so the button transitions leave it alone.
/// </summary>
public class RCCP_UI_ButtonTextHighlighter : MonoBehaviour {

}
