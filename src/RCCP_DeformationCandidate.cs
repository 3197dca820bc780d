/// <summary>
/// One vehicle as the deformation budget sees it when it hands out tiers.
/// </summary>
public struct RCCP_DeformationCandidate {

    public int awakeParticles;
    public RCCP_DeformationTier currentTier;
    public float secondsAtCurrentTier;
    public bool exempt;
    public bool onScreen;
    public float score;

}
