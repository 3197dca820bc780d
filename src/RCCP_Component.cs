using UnityEngine;

/// <summary>
/// Base of every part of a vehicle. Finds the vehicle's car controller in its parents.
/// </summary>
public class RCCP_Component : MonoBehaviour {

    private RCCP_CarController carController;

    /// <summary>
    /// The car controller this part belongs to, looked up in the parents on first use.
    /// </summary>
    public RCCP_CarController CarController {

        get {

            if (carController == null)
                carController = GetComponentInParent<RCCP_CarController>(true);

            return carController;

        }

    }

    public virtual void Awake() { }

    public virtual void Start() { }

    public virtual void OnEnable() { }

    public virtual void OnDisable() { }

}
