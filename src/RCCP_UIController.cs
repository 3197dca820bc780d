using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

/// <summary>
/// Mobile UI Controller. Handles input on the UI Buttons for mobile devices.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Controller")]
public class RCCP_UIController : RCCP_UIComponent, IPointerDownHandler, IPointerUpHandler
{

    private Button button;

	[Tooltip("How fast the input ramps up while the button is held down.")]
    [Min(0f)] public float sensitivity = 5f;               //	 Sensitivity of the UI Controller. Getting a "float" value from 0 to 1 from "int" 0 or 1.

	[Tooltip("How fast the input falls back to zero when the button is released.")]
    [Min(0f)] public float gravity = 5f;					//	 Bringing back the value.

	[Tooltip("Current normalized input value output by this controller (0 to 1).")]
    [Range(0f, 1f)] public float input;					//	 Inputs that sent to vehicles.

    [Tooltip("Whether the player is currently pressing this UI button.")]
    public bool isPressing = false;							//	 Button Pressing?

    void Awake()
    {
        // A Button is optional. Without one, the interactable check in Update is skipped.
        TryGetComponent(out button);
    }

    void OnEnable()
    {
        // Resetting on enable and disable means a button hidden mid-press does not come back with
        // input still held.
        input = 0f;
        isPressing = false;
    }

    public void OnPointerDown(PointerEventData eventData) { isPressing = true; }

    public void OnPointerUp(PointerEventData eventData) { isPressing = false; }

    void Update()
    {
        // A non-interactable button drops input to zero at once, without easing down by gravity.
        if (button && !button.interactable)
        {
            isPressing = false;
            input = 0f;
            return;
        }

        // With the default of 5, input takes 0.2 s to go from 0 to 1. It uses scaled time, so the
        // value freezes while timeScale is 0.
        if (isPressing)
            input += Time.deltaTime * sensitivity;
        else
            input -= Time.deltaTime * gravity;

        if (input < 0f)
            input = 0f;

        if (input > 1f)
            input = 1f;
    }

    void OnDisable()
    {
        input = 0f;
        isPressing = false;
    }

}
