using UnityEngine;

/// <summary>
/// Neon under a vehicle: a renderer under the body that shows the neon material put on it and is hidden
/// while it has none. The choice is kept by material name in the vehicle's <see cref="RCCP_Customizer"/>
/// loadout; a saved name is found again among <see cref="materials"/>.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_NeonManager : RCCP_Component {

    /// <summary>
    /// The neon renderer under the vehicle.
    /// </summary>
    [Tooltip("The neon renderer under the vehicle.")]
    public Renderer neon;

    /// <summary>
    /// The neon materials this vehicle can wear; a saved neon is found here by its name.
    /// </summary>
    [Tooltip("The neon materials this vehicle can wear; a saved neon is found here by its name.")]
    public Material[] materials = new Material[0];

    /// <summary>
    /// Puts the material on the neon (null removes the neon) and saves.
    /// </summary>
    /// <param name="material">The neon's material, or null for none.</param>
    public void Upgrade(Material material) {

        RCCP_Customizer customizer = CarController.Customizer;

        customizer.loadout.neon = material != null ? material.name : "";
        Initialize();
        customizer.Save();

    }

    /// <summary>
    /// Shows the neon the loadout names, or hides the neon when it names none.
    /// </summary>
    public void Initialize() {

        if (neon == null)
            return;

        string materialName = CarController.Customizer.loadout.neon;
        Material material = null;

        for (int i = 0; i < materials.Length; i++) {

            if (materials[i] != null && !string.IsNullOrEmpty(materialName) && materials[i].name == materialName)
                material = materials[i];

        }

        neon.sharedMaterial = material;
        neon.gameObject.SetActive(material != null);

    }

}
