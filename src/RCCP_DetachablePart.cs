using UnityEngine;

/// <summary>
/// A body part that can come off its vehicle (a bumper, a door, a hood). Its MeshFilter
/// children are part of the vehicle's body until it detaches; then it falls away on its own
/// and the vehicle's parts hear of it through <see cref="RCCP_Events.OnRCCPPartDetached"/>.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_DetachablePart : RCCP_Component {

    /// <summary>
    /// Takes the part off its vehicle: it keeps the vehicle's motion, falls on its own, and the
    /// detach is announced. Does nothing once the part is off.
    /// </summary>
    public void Detach() {

        RCCP_CarController carController = CarController;

        if (carController == null || !transform.IsChildOf(carController.transform))
            return;

        Vector3 velocity = carController.Rigid != null ? carController.Rigid.GetPointVelocity(transform.position) : Vector3.zero;

        transform.SetParent(null, true);

        Rigidbody rigid = GetComponent<Rigidbody>();

        if (rigid == null)
            rigid = gameObject.AddComponent<Rigidbody>();

        rigid.linearVelocity = velocity;

        RCCP_Events.Event_OnRCCPPartDetached(carController, this);

    }

}
