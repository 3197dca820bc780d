/// <summary>
/// How much deformation work a vehicle gets each physics frame, from the full solver down to none.
/// </summary>
public enum RCCP_DeformationTier {

    Full = 0,
    Softened = 1,
    Legacy = 2,
    Dormant = 3

}
