using UnityEngine;

/// <summary>
/// Spoilers of a vehicle: the spoiler models it can wear, of which at most one is shown. The choice is kept
/// by index in the vehicle's <see cref="RCCP_Customizer"/> loadout.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_SpoilerManager : RCCP_Component {

    /// <summary>
    /// The spoiler models, hidden until chosen.
    /// </summary>
    [Tooltip("The spoiler models, hidden until chosen.")]
    public GameObject[] spoilers = new GameObject[0];

    /// <summary>
    /// Shows the spoiler of that index and hides the others, and saves. -1, or any index without a
    /// spoiler, hides them all.
    /// </summary>
    /// <param name="index">Index in <see cref="spoilers"/>, or -1 for none.</param>
    public void Upgrade(int index) {

        RCCP_Customizer customizer = CarController.Customizer;

        customizer.loadout.spoiler = index >= 0 && index < spoilers.Length ? index : -1;
        Initialize();
        customizer.Save();

    }

    /// <summary>
    /// Shows the spoiler the loadout names and hides the others.
    /// </summary>
    public void Initialize() {

        int index = CarController.Customizer.loadout.spoiler;

        for (int i = 0; i < spoilers.Length; i++) {

            if (spoilers[i] != null)
                spoilers[i].SetActive(i == index);

        }

    }

}
