using UnityEngine;

/// <summary>
/// Decals of a vehicle: one slot renderer for each location (0 front, 1 back, 2 left, 3 right). A slot
/// shows the decal material put on it and is hidden while it has none. The choice is kept by material
/// name in the vehicle's <see cref="RCCP_Customizer"/> loadout; a saved name is found again among
/// <see cref="materials"/>.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_DecalManager : RCCP_Component {

    /// <summary>
    /// The decal slots by location: 0 front, 1 back, 2 left, 3 right.
    /// </summary>
    [Tooltip("The decal slots by location: 0 front, 1 back, 2 left, 3 right.")]
    public Renderer[] decals = new Renderer[0];

    /// <summary>
    /// The decal materials this vehicle can wear; a saved decal is found here by its name.
    /// </summary>
    [Tooltip("The decal materials this vehicle can wear; a saved decal is found here by its name.")]
    public Material[] materials = new Material[0];

    /// <summary>
    /// Puts the material on the decal slot at the location (null removes the decal) and saves.
    /// </summary>
    /// <param name="location">0 front, 1 back, 2 left, 3 right.</param>
    /// <param name="material">The decal's material, or null for none.</param>
    public void Upgrade(int location, Material material) {

        RCCP_Customizer customizer = CarController.Customizer;

        if (location < 0 || location >= customizer.loadout.decals.Length)
            return;

        customizer.loadout.decals[location] = material != null ? material.name : "";
        Initialize();
        customizer.Save();

    }

    /// <summary>
    /// Shows on each slot the decal the loadout names, and hides the slots without one.
    /// </summary>
    public void Initialize() {

        string[] names = CarController.Customizer.loadout.decals;

        for (int i = 0; i < decals.Length; i++) {

            if (decals[i] == null)
                continue;

            Material material = i < names.Length ? Find(names[i]) : null;

            decals[i].sharedMaterial = material;
            decals[i].gameObject.SetActive(material != null);

        }

    }

    /// <summary>
    /// The material of that name among <see cref="materials"/>, or null.
    /// </summary>
    private Material Find(string materialName) {

        if (string.IsNullOrEmpty(materialName))
            return null;

        for (int i = 0; i < materials.Length; i++) {

            if (materials[i] != null && materials[i].name == materialName)
                return materials[i];

        }

        return null;

    }

}
