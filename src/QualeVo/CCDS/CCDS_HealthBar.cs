using QualeVo.CCDS;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// World-space health bar rendered over a vehicle. Each frame the bar tracks the parent vehicle's
/// position (plus <see cref="positionOffset"/>) and turns to face the main camera so the player always
/// reads the value head-on, and hides its slider when no vehicle is found.
/// </summary>
namespace QualeVo.CCDS
{
    [AddComponentMenu("BoneCracker Games/CCDS/Misc/CCDS Health Bar")]
    public class CCDS_HealthBar : ACCDS_Component
    {
        [Tooltip("World-space offset applied above the parent vehicle so the health bar floats over the roof rather than at the pivot.")]
        public Vector3 positionOffset = new Vector3(0, 1.5f, 0);

        private ACCDS_Vehicle vehicle;
        private ACCDS_Vehicle Vehicle
        {
            get
            {
                if (vehicle == null)
                {
                    vehicle = GetComponentInParent<ACCDS_Vehicle>();
                }

                return vehicle;
            }
        }

        private Slider damageSlider;
        public Slider DamageSlider
        {
            get
            {
                if (damageSlider == null)
                {
                    damageSlider = GetComponentInChildren<Slider>();
                }

                return damageSlider;
            }
        }

        void Update()
        {
            // The Vehicle getter searches the parents again each frame while none is found, and a
            // destroyed vehicle counts as missing.
            if (!Vehicle)
            {
                if (DamageSlider.gameObject.activeSelf)
                {
                    // The value is cleared without firing onValueChanged, and the bar is hidden
                    // only once rather than every frame.
                    DamageSlider.SetValueWithoutNotify(0f);
                    DamageSlider.gameObject.SetActive(false);
                }

                return;
            }

            if (!DamageSlider.gameObject.activeSelf)
            {
                DamageSlider.gameObject.SetActive(true);
            }

            if (DamageSlider.gameObject.activeSelf)
            {
                // InverseLerp clamps, so health 75 shows 0.75, anything above 100 shows full and
                // anything below 0 shows empty.
                DamageSlider.SetValueWithoutNotify(Mathf.InverseLerp(0f, 100f, Vehicle.health));
            }
            else
            {
                DamageSlider.SetValueWithoutNotify(0f);
            }

            transform.position = Vehicle.transform.position;
            // The offset is in world space, so the bar stays above the vehicle even when it rolls
            // or flips.
            transform.position += positionOffset;
            // Without a main camera the bar keeps the vehicle's rotation; otherwise the camera's
            // rotation replaces it below.
            transform.rotation = Vehicle.transform.rotation;

            if (Camera.main)
            {
                transform.rotation = Camera.main.transform.rotation;
            }
        }
    }
}
