using UnityEngine;

/// <summary>
/// Wheels of a vehicle: swaps the model of every wheel for a copy of the chosen wheel prefab, or puts
/// the vehicle's own models back. The choice is kept by index in the vehicle's
/// <see cref="RCCP_Customizer"/> loadout.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_VehicleUpgrade_WheelManager : RCCP_Component {

    /// <summary>
    /// The wheel model prefabs this vehicle can wear, by index.
    /// </summary>
    [Tooltip("The wheel model prefabs this vehicle can wear, by index.")]
    public GameObject[] wheels = new GameObject[0];

    /// <summary>
    /// The vehicle's own wheel models, indexed like its wheels; read on first use.
    /// </summary>
    private Transform[] originalModels;

    /// <summary>
    /// The fitted copies, indexed like the vehicle's wheels.
    /// </summary>
    private GameObject[] fittedModels;

    /// <summary>
    /// The index the fitted copies were made from; -1 while the own models are on.
    /// </summary>
    private int fittedIndex = -1;

    /// <summary>
    /// Fits the wheel of that index on every wheel, and saves. -1, or any index without a wheel, puts
    /// the vehicle's own wheel models back.
    /// </summary>
    /// <param name="index">Index in <see cref="wheels"/>, or -1 for the vehicle's own.</param>
    public void UpdateWheel(int index) {

        RCCP_Customizer customizer = CarController.Customizer;

        customizer.loadout.wheel = index >= 0 && index < wheels.Length ? index : -1;
        Initialize();
        customizer.Save();

    }

    /// <summary>
    /// Fits the wheel the loadout names, or the vehicle's own models when it names none.
    /// </summary>
    public void Initialize() {

        int index = CarController.Customizer.loadout.wheel;

        if (index < 0 || index >= wheels.Length || wheels[index] == null)
            index = -1;

        RCCP_WheelCollider[] wheelColliders = CarController.AllWheelColliders;

        if (originalModels == null) {

            originalModels = new Transform[wheelColliders.Length];
            fittedModels = new GameObject[wheelColliders.Length];

            for (int i = 0; i < wheelColliders.Length; i++)
                originalModels[i] = wheelColliders[i].wheelModel;

        }

        if (index == fittedIndex)
            return;

        for (int i = 0; i < wheelColliders.Length; i++) {

            if (fittedModels[i] != null)
                Destroy(fittedModels[i]);

            fittedModels[i] = null;

            if (index >= 0) {

                fittedModels[i] = Instantiate(wheels[index], wheelColliders[i].transform, false);
                wheelColliders[i].wheelModel = fittedModels[i].transform;

            } else {

                wheelColliders[i].wheelModel = originalModels[i];

            }

            if (originalModels[i] != null)
                originalModels[i].gameObject.SetActive(index < 0);

        }

        fittedIndex = index;

    }

}
