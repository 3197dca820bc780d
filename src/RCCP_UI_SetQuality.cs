/*
 * Mirrors Unity's quality level in a dropdown on enable and applies the dropdown's chosen index as
 * the level, so the options must follow the quality level order.
 */
using UnityEngine;

/// <summary>
/// For quality changes.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/RCCP UI Set Quality")]
public class RCCP_UI_SetQuality : RCCP_UIComponent
{

    private TMPro.TMP_Dropdown dropdown;

    private void OnEnable()
    {
        if (!dropdown)
            TryGetComponent(out dropdown);

        int quality = QualitySettings.GetQualityLevel();
        dropdown.SetValueWithoutNotify(quality);
    }

    public void SetQualityLevel(TMPro.TMP_Dropdown dropdown)
    {
        QualitySettings.SetQualityLevel(dropdown.value, true);
    }

}
