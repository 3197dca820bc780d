using UnityEngine;

/// <summary>
/// Holds the axles of a vehicle, found under it.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Axles : RCCP_Component {

    private RCCP_Axle[] axles;

    /// <summary>
    /// The axles under this object.
    /// </summary>
    public RCCP_Axle[] Axles {

        get {

            if (axles == null || axles.Length == 0)
                axles = GetComponentsInChildren<RCCP_Axle>(true);

            return axles;

        }

    }

    /// <summary>
    /// The frontmost axle (the one furthest along the vehicle's forward axis), or null.
    /// </summary>
    public RCCP_Axle FrontAxle {

        get {

            RCCP_Axle front = null;

            foreach (RCCP_Axle axle in Axles) {

                if (axle != null && (front == null || axle.LocalZ > front.LocalZ))
                    front = axle;

            }

            return front;

        }

    }

}
