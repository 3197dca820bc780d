using UnityEngine;

/// <summary>
/// One lamp of a vehicle. Drives the Light on the same GameObject: its intensity is the configured
/// intensity while the lamp is lit (headlights with the low beams, brake lights while braking, and so on), else 0.
/// </summary>
public class RCCP_Light : RCCP_Component {

    /// <summary>
    /// Kinds of lamps.
    /// </summary>
    public enum LightType { Headlight, Headlight_HighBeam, Brakelight, Taillight, Reverselight, IndicatorLeftLight, IndicatorRightLight }

    /// <summary>
    /// What this lamp is.
    /// </summary>
    [Tooltip("What this lamp is.")]
    public LightType lightType = LightType.Headlight;

    /// <summary>
    /// Intensity of the lit lamp.
    /// </summary>
    [Tooltip("Intensity of the lit lamp.")]
    public float intensity = 1f;

    private Light lightSource;

    public override void Awake() {

        base.Awake();
        lightSource = GetComponent<Light>();

    }

    private void Update() {

        if (lightSource == null)
            lightSource = GetComponent<Light>();

        if (lightSource == null)
            return;

        lightSource.intensity = IsLit() ? intensity : 0f;

    }

    private bool IsLit() {

        RCCP_CarController car = CarController;

        if (car == null)
            return false;

        RCCP_Lights lights = car.Lights;

        switch (lightType) {

            case LightType.Headlight:
                return lights != null && lights.lowBeamHeadlights;

            case LightType.Headlight_HighBeam:
                return lights != null && lights.highBeamHeadlights;

            case LightType.Brakelight:
                return car.brakeInput_V > 0.1f;

            case LightType.Taillight:
                return lights != null && lights.lowBeamHeadlights;

            case LightType.Reverselight:
                return car.direction == -1;

            case LightType.IndicatorLeftLight:
                return lights != null && lights.indicatorsLeft && lights.IndicatorBlinkOn;

            case LightType.IndicatorRightLight:
                return lights != null && lights.indicatorsRight && lights.IndicatorBlinkOn;

            default:
                return false;

        }

    }

}
