using UnityEngine;

/// <summary>
/// Waypoint of the AI Drive Through.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/AI/RCCP Waypoint")]
public class RCCP_Waypoint : RCCP_GenericComponent
{
}
