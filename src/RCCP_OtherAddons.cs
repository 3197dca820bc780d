using UnityEngine;

/// <summary>
/// Holds the add-ons of a vehicle found under it: the fuel tank, the nitrous, the recorder and the AI.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_OtherAddons : RCCP_Component {

    private RCCP_FuelTank fuelTank;
    private RCCP_Nos nos;
    private RCCP_Recorder recorder;
    private RCCP_AI ai;

    /// <summary>
    /// The fuel tank, or null.
    /// </summary>
    public RCCP_FuelTank FuelTank {

        get {

            if (fuelTank == null)
                fuelTank = GetComponentInChildren<RCCP_FuelTank>(true);

            return fuelTank;

        }

    }

    /// <summary>
    /// The nitrous, or null.
    /// </summary>
    public RCCP_Nos Nos {

        get {

            if (nos == null)
                nos = GetComponentInChildren<RCCP_Nos>(true);

            return nos;

        }

    }

    /// <summary>
    /// The AI driver, or null.
    /// </summary>
    public RCCP_AI AI {

        get {

            if (ai == null)
                ai = CarController != null ? CarController.GetComponentInChildren<RCCP_AI>(true) : GetComponentInChildren<RCCP_AI>(true);

            return ai;

        }

    }

    /// <summary>
    /// The recorder, or null.
    /// </summary>
    public RCCP_Recorder Recorder {

        get {

            if (recorder == null)
                recorder = GetComponentInChildren<RCCP_Recorder>(true);

            return recorder;

        }

    }

}
