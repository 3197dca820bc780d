/*
 * Writes a fixed credits string into the TextMeshPro UI text on the same object each time this
 * component is enabled.
 */
using TMPro;
using UnityEngine;

[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/RCCP UI Credits Text")]
public class RCCP_UI_CreditsText : RCCP_UIComponent
{

    TextMeshProUGUI text;

    void OnEnable()
    {
        // The text reference is cached, so the component lookup runs again only while no text has
        // been found yet.
        if (text == null)
            TryGetComponent(out text);

        // Without a TextMeshProUGUI on this object, enabling changes nothing.
        if (text == null)
            return;

        text.text = "Realistic Car Controller Pro V3.3.0\nValvoLor Games | Alex Example";
    }

}
