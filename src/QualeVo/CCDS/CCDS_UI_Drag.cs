using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.CCDS
{
    /// <summary>
    /// Manages drag input for joystick controls when using drag-type mobile input.
    /// Attach to joystick visual components to capture and apply drag input.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/CCDS UI Drag")]
    [RequireComponent(typeof(Image))]
    public class CCDS_UI_Drag : ACCDS_Component, IDragHandler
    {
        /// <summary>
        /// Current drag input offset (clamped elsewhere)
        /// </summary>
        public static Vector2 dragInput = Vector2.zero;

        /// <summary>
        /// One static value is shared by every instance, so enabling or disabling any of them
        /// zeroes the input for all.
        /// </summary>
        private void OnEnable()
        {
            ResetInputs();
        }

        private void OnDisable()
        {
            ResetInputs();
        }

        /// <summary>
        /// Called by UnityEngine EventSystem when the drag event occurs
        /// </summary>
        public void OnDrag(PointerEventData pointerData)
        {
            // Scale drag to joystick range (50px = 1.0 input)
            dragInput.x += pointerData.delta.x * 0.02f;
            // Deltas accumulate across drag events rather than replace each other. Upward movement
            // lowers y, so a 50 px upward drag subtracts 1.0.
            dragInput.y -= pointerData.delta.y * 0.02f;
        }

        /// <summary>
        /// Reset drag input to zero
        /// </summary>
        public static void ResetInputs()
        {
            dragInput = Vector2.zero;
        }
    }
}
