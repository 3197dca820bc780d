using UnityEngine;

/// <summary>
/// Sirens of a vehicle: the siren models it can wear, of which at most one is shown. The choice is kept
/// by index in the vehicle's <see cref="RCCP_Customizer"/> loadout.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_SirenManager : RCCP_Component {

    /// <summary>
    /// The siren models, hidden until chosen.
    /// </summary>
    [Tooltip("The siren models, hidden until chosen.")]
    public GameObject[] sirens = new GameObject[0];

    /// <summary>
    /// Shows the siren of that index and hides the others, and saves. -1, or any index without a
    /// siren, hides them all.
    /// </summary>
    /// <param name="index">Index in <see cref="sirens"/>, or -1 for none.</param>
    public void Upgrade(int index) {

        RCCP_Customizer customizer = CarController.Customizer;

        customizer.loadout.siren = index >= 0 && index < sirens.Length ? index : -1;
        Initialize();
        customizer.Save();

    }

    /// <summary>
    /// Shows the siren the loadout names and hides the others.
    /// </summary>
    public void Initialize() {

        int index = CarController.Customizer.loadout.siren;

        for (int i = 0; i < sirens.Length; i++) {

            if (sirens[i] != null)
                sirens[i].SetActive(i == index);

        }

    }

}
