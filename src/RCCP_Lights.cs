using UnityEngine;

/// <summary>
/// The light switches of a vehicle: low and high beams and the indicators. Each RCCP_Light of the
/// vehicle reads them, and the brake and reverse state, to light its lamp.
/// </summary>
[DisallowMultipleComponent]
public class RCCP_Lights : RCCP_Component {

    /// <summary>
    /// Low beam headlights (and tail lights) on.
    /// </summary>
    [Tooltip("Low beam headlights (and tail lights) on.")]
    public bool lowBeamHeadlights = false;

    /// <summary>
    /// High beam headlights on.
    /// </summary>
    [Tooltip("High beam headlights on.")]
    public bool highBeamHeadlights = false;

    /// <summary>
    /// Left indicators blinking.
    /// </summary>
    [Tooltip("Left indicators blinking.")]
    public bool indicatorsLeft = false;

    /// <summary>
    /// Right indicators blinking.
    /// </summary>
    [Tooltip("Right indicators blinking.")]
    public bool indicatorsRight = false;

    [Tooltip("Seconds of one blink of the indicators (on, then off).")]
    [SerializeField] private float indicatorPeriod = 1f;

    private float indicatorTimer = 0f;

    /// <summary>
    /// True in the lit half of the indicators' blink.
    /// </summary>
    public bool IndicatorBlinkOn {

        get {

            return indicatorTimer < indicatorPeriod * 0.5f;

        }

    }

    private void Update() {

        if (indicatorsLeft || indicatorsRight) {

            indicatorTimer += Time.deltaTime;

            if (indicatorTimer >= indicatorPeriod)
                indicatorTimer -= indicatorPeriod;

        } else {

            indicatorTimer = 0f;

        }

    }

}
