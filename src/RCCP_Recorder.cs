using UnityEngine;

/// <summary>
/// The vehicle's recorder add-on: whether it is recording the vehicle, playing a recording back, or idle.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Recorder : RCCP_Component {

    /// <summary>
    /// What a recorder can be doing.
    /// </summary>
    public enum RecorderMode { Neutral, Record, Play }

    [Tooltip("What the recorder is doing: idle, recording or playing back.")]
    public RecorderMode mode = RecorderMode.Neutral;

}
