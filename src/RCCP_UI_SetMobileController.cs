/*
 * Keeps a dropdown on this GameObject in step with the mobile controller setting. OnEnable shows
 * the setting as index 0 to 3, and SetMobileController turns a chosen index back into the setting.
 * Both use the order TouchScreen, Gyro, SteeringWheel, Joystick, which the dropdown's options must
 * follow.
 */
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// For mobile controller changes.
/// </summary>

[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/RCCP UI Set Mobile Controller")]
public class RCCP_UI_SetMobileController : RCCP_UIComponent
{

    private void OnEnable()
    {
        // Without a dropdown on this GameObject nothing is shown and the setting is left as it is.
        if (gameObject.TryGetComponent(out TMPro.TMP_Dropdown dropdown))
        {
            switch (RCCPSettings.mobileController)
            {
                case RCCP_Settings.MobileController.TouchScreen:
                    // SetValueWithoutNotify keeps onValueChanged silent, so showing the setting
                    // does not call SetMobileController and write it back.
                    dropdown.SetValueWithoutNotify(0);
                    break;

                case RCCP_Settings.MobileController.Gyro:
                    dropdown.SetValueWithoutNotify(1);
                    break;

                case RCCP_Settings.MobileController.SteeringWheel:
                    dropdown.SetValueWithoutNotify(2);
                    break;

                case RCCP_Settings.MobileController.Joystick:
                    dropdown.SetValueWithoutNotify(3);
                    break;
            }
        }
    }

    public void SetMobileController(int index)
    {
        // An index outside 0 to 3 leaves the setting unchanged.
        switch (index)
        {
            case 0:
                RCCP.SetMobileController(RCCP_Settings.MobileController.TouchScreen);
                break;

            case 1:
                RCCP.SetMobileController(RCCP_Settings.MobileController.Gyro);
                break;

            case 2:
                RCCP.SetMobileController(RCCP_Settings.MobileController.SteeringWheel);
                break;

            case 3:
                RCCP.SetMobileController(RCCP_Settings.MobileController.Joystick);
                break;
        }
    }

}
