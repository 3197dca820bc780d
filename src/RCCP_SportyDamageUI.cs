/*
 * Drives a damage HUD for the scene's active player vehicle, reading its damage, wheel and engine
 * state every frame. Update first decides whether the widget is shown at all, then, in Show On
 * Collision mode, raises a shared visibility timer on fresh damage, new flat tires or fire
 * starting, alongside the collision event handler, which feeds the same timer. The timer and
 * IsInCriticalState together set a target alpha that the canvas group fades toward. Zone glows,
 * flat-tire icons, the heat gauge and the fire indicators are then refreshed from the same vehicle
 * reference in that pass.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Sporty damage HUD: draws zone glows (Front/Rear/Left/Right) using color gradients, plus flat-tire warning icons,
/// engine heat slider, and engine-on-fire indicator from RCCP damage mechanics.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/RCCP Sporty Damage UI")]
public class RCCP_SportyDamageUI : RCCP_UIComponent
{

    /// <summary>
    /// AlwaysOn pins the target alpha at 1; ShowOnCollision keeps the HUD at 0 until a trigger
    /// restarts the visibility timer or a critical state holds it up.
    /// </summary>
    public enum DisplayMode { AlwaysOn, ShowOnCollision }

    [Header("Display Options")]
    [Tooltip("Always On = HUD is always visible. Show On Collision = HUD fades in only when damage occurs or a collision happens, then fades out.")]
    public DisplayMode displayMode = DisplayMode.ShowOnCollision;

    [Tooltip("How long (in seconds) the HUD remains visible after a collision or state change.")]
    public float visibilityDuration = 5f;

    [Tooltip("Fade speed for appearing and disappearing.")]
    public float fadeSpeed = 3f;

    [Tooltip("Minimum collision relative velocity magnitude to trigger HUD fade-in.")]
    public float minCollisionForce = 2.5f;

    [Tooltip("Show On Collision only: keeps the HUD visible for as long as the vehicle stays in a critical state (engine on fire, radiator overheating, or a deflated tire) instead of fading out after the visibility duration.")]
    public bool holdWhileCritical = true;

    [Tooltip("Normalized engine heat (0-1) at or above which the vehicle counts as critical and the HUD is held visible.")]
    [Range(0f, 1f)]
    public float criticalHeatThreshold = 0.5f;

    /// <summary>
    /// Alpha the canvas group fades toward each frame, recomputed in Update as either 0 or 1.
    /// </summary>
    private float targetAlpha = 1f;

    [Header("Core References")]
    [Tooltip("CanvasGroup to handle visibility (hides widget when no active vehicle is found).")]
    public CanvasGroup canvasGroup;

    [Header("Zone Overlay Images")]
    [Tooltip("Overlay image that highlights the Front damage zone.")]
    public Image frontZoneGlow;

    [Tooltip("Overlay image that highlights the Rear damage zone.")]
    public Image rearZoneGlow;

    [Tooltip("Overlay image that highlights the Left damage zone.")]
    public Image leftZoneGlow;

    [Tooltip("Overlay image that highlights the Right damage zone.")]
    public Image rightZoneGlow;

    [Header("Wheel Indicators")]
    [Tooltip("Warning icons for the 4 wheels. Indexed as: Front-Left (0), Front-Right (1), Rear-Left (2), Rear-Right (3).")]
    public Image[] wheelFlatIcons;

    [Header("Engine Status Indicators")]
    [Tooltip("Slider displaying radiator/engine heat (0-1).")]
    public Slider tempSlider;

    [Tooltip("Fill image of the radiator heat slider, color-graded to red on overheating.")]
    public Image tempGaugeFill;

    [Tooltip("Flashing alert object activated when the engine catches fire.")]
    public GameObject fireWarningBadge;

    [Tooltip("Slider displaying the countdown intensity of fire until engine death.")]
    public Slider fireIntensitySlider;

    [Header("Color Gradients")]
    [Tooltip("Color of the zone glows when they are not damaged (intact).")]
    public Color normalColor = Color.white;

    [Tooltip("Color gradient evaluated from intact (green) to fully damaged (red) to drive zone glow colors.")]
    public Gradient healthGradient;

    /// <summary>
    /// Seconds of visibility left, counted down with unscaled time so the HUD still fades while the
    /// game's time scale is zero.
    /// </summary>
    private float visibilityTimer = 0f;
    /// <summary>
    /// Previous-frame snapshots used to spot rising edges, so a condition that stays on only
    /// triggers the HUD once.
    /// </summary>
    private float lastDamageRatio = 0f;
    private bool[] lastFlatStates;
    private bool lastOnFireState = false;

    private void Start()
    {
        // Unity serializes an empty Gradient field as a valid non-null object with zero color
        // keys, so an "if (healthGradient == null)" check never fires for an unconfigured field;
        // it must check for missing keys instead, otherwise Evaluate() would throw at runtime.
        if (healthGradient == null || healthGradient.colorKeys.Length <= 1)
        {
            // Fallback keys map health 0 to red, 0.5 to yellow and 1 to cyan, so a fully wrecked
            // zone glows red.
            healthGradient = new Gradient();
            healthGradient.SetKeys(
                new GradientColorKey[] {
                new GradientColorKey(Color.red, 0f),
                new GradientColorKey(Color.yellow, 0.5f),
                new GradientColorKey(Color.cyan, 1f)
                },
                new GradientAlphaKey[] {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f)
                }
            );
        }

        // Start hidden for ShowOnCollision mode
        if (displayMode == DisplayMode.ShowOnCollision && canvasGroup != null)
        {
            // Only the starting alpha is set here; AlwaysOn keeps whatever alpha the canvas group
            // already had until Update fades it to 1.
            canvasGroup.alpha = 0f;
        }
    }

    private void OnEnable()
    {
        // Subscribed only while enabled and removed in OnDisable, so a disabled HUD receives no
        // collision callbacks.
        RCCP_Events.OnRCCPCollision += RCCP_Events_OnRCCPCollision;
    }

    private void OnDisable()
    {
        RCCP_Events.OnRCCPCollision -= RCCP_Events_OnRCCPCollision;
    }

    private void RCCP_Events_OnRCCPCollision(RCCP_CarController rccp, Collision collision)
    {
        if (displayMode != DisplayMode.ShowOnCollision)
            return;

        RCCP_CarController activeVehicle = RCCPSceneManager != null ? RCCPSceneManager.activePlayerVehicle : null;
        // If no vehicle is active and the event reports none, the first check passes and the null
        // check below returns instead.
        if (rccp != activeVehicle) return;
        if (activeVehicle == null) return;

        // Example: with minCollisionForce 2.5, an impact at relative speed 3 restarts the timer,
        // while a 2 m/s scrape does not.
        if (collision.relativeVelocity.magnitude >= minCollisionForce)
        {
            visibilityTimer = visibilityDuration;
        }
    }

    private void Update()
    {
        // Determine active vehicle
        RCCP_CarController vehicle = RCCPSceneManager != null ? RCCPSceneManager.activePlayerVehicle : null;
        // Photo mode always hides the widget; the scene manager flag adds hiding when there is no
        // controllable, enabled, active player vehicle.
        bool shouldHide = RCCP_PhotoMode.IsActive ||
                          (RCCPSceneManager != null && RCCPSceneManager.disableUIWhenNoPlayerVehicle &&
                           (vehicle == null || !vehicle.canControl || !vehicle.enabled || !vehicle.gameObject.activeInHierarchy));

        if (vehicle == null || vehicle.Damage == null || !vehicle.Damage.enabled)
        {
            shouldHide = true;
        }

        if (shouldHide)
        {
            if (canvasGroup != null && canvasGroup.gameObject.activeSelf)
            {
                // Hiding deactivates the canvas group's object and returns before any widget is
                // touched, so no gauge reads a missing vehicle.
                canvasGroup.gameObject.SetActive(false);
            }
            return;
        }

        if (canvasGroup != null && !canvasGroup.gameObject.activeSelf)
        {
            canvasGroup.gameObject.SetActive(true);
        }

        // Handle collision detection in Update loop via vehicle damage ratio monitoring
        if (displayMode == DisplayMode.ShowOnCollision)
        {
            // Check for overall damage ratio increases
            float currentDamage = vehicle.Damage.GetOverallDamageRatio();
            // The 0.005 margin compares against last frame's ratio, so a jump from 0.100 to 0.110
            // triggers, while 0.100 to 0.104 does not; a ratio that climbs by less than the margin
            // every frame never triggers.
            if (currentDamage > lastDamageRatio + 0.005f)
            {
                visibilityTimer = visibilityDuration;
            }
            lastDamageRatio = currentDamage;

            // Check for new flat tires
            RCCP_WheelCollider[] wheels = vehicle.AllWheelColliders;
            if (wheels != null)
            {
                if (lastFlatStates == null || lastFlatStates.Length != wheels.Length)
                {
                    // Reallocated when the wheel count changes and seeded with the current
                    // deflated states, so tires that are already flat on a newly active vehicle
                    // are not treated as new flats.
                    lastFlatStates = new bool[wheels.Length];
                    for (int i = 0; i < wheels.Length; i++)
                    {
                        if (wheels[i] != null)
                        {
                            lastFlatStates[i] = wheels[i].deflated;
                        }
                    }
                }

                bool hasNewFlat = false;
                for (int i = 0; i < wheels.Length; i++)
                {
                    if (wheels[i] != null)
                    {
                        bool isFlat = wheels[i].deflated;
                        if (isFlat && !lastFlatStates[i])
                        {
                            hasNewFlat = true;
                        }
                        lastFlatStates[i] = isFlat;
                    }
                }

                if (hasNewFlat)
                {
                    visibilityTimer = visibilityDuration;
                }
            }

            // Check for fire starting
            if (vehicle.DamageMechanics != null)
            {
                bool isOnFire = vehicle.DamageMechanics.IsOnFire;
                if (isOnFire && !lastOnFireState)
                {
                    visibilityTimer = visibilityDuration;
                }
                lastOnFireState = isOnFire;
            }
        }

        // Fade visibility
        if (displayMode == DisplayMode.AlwaysOn)
        {
            targetAlpha = 1f;
        }
        else
        {
            // Evaluated every frame; with holding enabled the HUD stays fully visible during a
            // critical state even after the timer has run out.
            bool critical = holdWhileCritical && IsInCriticalState(vehicle);
            if (visibilityTimer > 0f)
            {
                visibilityTimer -= Time.unscaledDeltaTime;
            }
            // Example: 5 s after the last trigger with nothing critical, the timer drops to 0 and
            // the target becomes 0, starting the fade out.
            targetAlpha = (critical || visibilityTimer > 0f) ? 1f : 0f;
        }

        if (canvasGroup != null)
        {
            // MoveTowards changes alpha by at most fadeSpeed per unscaled second; at 3, a full
            // fade in or out takes about a third of a second.
            canvasGroup.alpha = Mathf.MoveTowards(canvasGroup.alpha, targetAlpha, Time.unscaledDeltaTime * fadeSpeed);
        }

        // Update zone glow colors using color gradients
        UpdateZoneGlow(frontZoneGlow, vehicle.Damage.GetZoneHealth(RCCP_DamageZone.Front));
        UpdateZoneGlow(rearZoneGlow, vehicle.Damage.GetZoneHealth(RCCP_DamageZone.Rear));
        UpdateZoneGlow(leftZoneGlow, vehicle.Damage.GetZoneHealth(RCCP_DamageZone.Left));
        UpdateZoneGlow(rightZoneGlow, vehicle.Damage.GetZoneHealth(RCCP_DamageZone.Right));

        // Update wheel deflated status icons (Front-Left, Front-Right, Rear-Left, Rear-Right)
        RCCP_WheelCollider[] allWheels = vehicle.AllWheelColliders;
        if (allWheels != null)
        {
            for (int i = 0; i < allWheels.Length; i++)
            {
                // Icons are matched to wheels purely by array position, so the order of
                // AllWheelColliders decides which icon lights up; wheels past the icon count are
                // ignored.
                if (i < wheelFlatIcons.Length && wheelFlatIcons[i] != null)
                {
                    bool isFlat = allWheels[i] != null && allWheels[i].deflated;
                    if (wheelFlatIcons[i].gameObject.activeSelf != isFlat)
                    {
                        wheelFlatIcons[i].gameObject.SetActive(isFlat);
                    }

                    // Subtly flash the icon
                    if (isFlat)
                    {
                        // PingPong with time times 4 sweeps 0 to 1 and back every half second,
                        // cycling the icon between red and yellow.
                        float flash = Mathf.PingPong(Time.unscaledTime * 4f, 1f);
                        wheelFlatIcons[i].color = Color.Lerp(Color.red, Color.yellow, flash);
                    }
                }
            }
        }

        // Update engine status gauges
        RCCP_DamageMechanics mech = vehicle.DamageMechanics;
        if (mech != null && mech.enabled)
        {
            // Heat gauge
            if (tempSlider != null)
            {
                if (!tempSlider.gameObject.activeSelf)
                {
                    tempSlider.gameObject.SetActive(true);
                }

                // Written every frame, even while the canvas group is fully faded out.
                tempSlider.value = mech.EngineHeat01;

                // Tint the heat gauge from yellow to red
                if (tempGaugeFill != null)
                {
                    // Color.Lerp clamps its factor, so heat 0 shows yellow, 1 shows red, and 0.5
                    // an orange midway between.
                    tempGaugeFill.color = Color.Lerp(Color.yellow, Color.red, mech.EngineHeat01);
                }
            }

            // Fire warning badge
            bool isFire = mech.IsOnFire;
            if (fireWarningBadge != null)
            {
                if (fireWarningBadge.activeSelf != isFire)
                {
                    fireWarningBadge.SetActive(isFire);
                }

                // Flash badge
                if (isFire)
                {
                    // This pulse runs at 3, so the badge alpha completes a full cycle every two
                    // thirds of a second; only the alpha of the badge's own Image is changed.
                    float flash = Mathf.PingPong(Time.unscaledTime * 3f, 1f);
                    if (fireWarningBadge.TryGetComponent(out Image badgeImage))
                    {
                        Color c = badgeImage.color;
                        c.a = flash;
                        badgeImage.color = c;
                    }
                }
            }

            // Fire intensity bar
            if (fireIntensitySlider != null)
            {
                if (fireIntensitySlider.gameObject.activeSelf != isFire)
                {
                    fireIntensitySlider.gameObject.SetActive(isFire);
                }

                if (isFire)
                {
                    // Only refreshed while burning; when the fire ends the slider is hidden with
                    // its last value kept.
                    fireIntensitySlider.value = mech.FireIntensity01;
                }
            }
        }
        else
        {
            // Without enabled damage mechanics no heat or fire data exists, so all three engine
            // widgets are hidden.
            if (tempSlider != null && tempSlider.gameObject.activeSelf)
            {
                tempSlider.gameObject.SetActive(false);
            }
            if (fireWarningBadge != null && fireWarningBadge.activeSelf)
            {
                fireWarningBadge.SetActive(false);
            }
            if (fireIntensitySlider != null && fireIntensitySlider.gameObject.activeSelf)
            {
                fireIntensitySlider.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Reports true for fire, heat at or above criticalHeatThreshold, or any deflated tire; the
    /// engine checks are skipped when damage mechanics are missing or disabled, leaving only the
    /// tire check.
    /// </summary>
    private bool IsInCriticalState(RCCP_CarController car)
    {
        if (car == null) return false;

        RCCP_DamageMechanics mech = car.DamageMechanics;
        if (mech != null && mech.enabled)
        {
            if (mech.IsOnFire) return true;
            // Example: with the default threshold 0.5, heat 0.6 counts as critical while 0.45 does
            // not.
            if (mech.EngineHeat01 >= criticalHeatThreshold) return true;
        }

        RCCP_WheelCollider[] wheels = car.AllWheelColliders;
        if (wheels != null)
        {
            for (int i = 0; i < wheels.Length; i++)
            {
                if (wheels[i] != null && wheels[i].deflated) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A zone counts as intact at 0.99 health or above and shows normalColor; an intact zone's glow
    /// is hidden when normalColor is fully transparent.
    /// </summary>
    private void UpdateZoneGlow(Image zoneGlow, float health01)
    {
        if (zoneGlow == null) return;

        // Use gradient evaluate health to map color
        if (health01 >= 0.99f)
        {
            zoneGlow.color = normalColor;
            if (normalColor.a <= 0f)
            {
                if (zoneGlow.gameObject.activeSelf) zoneGlow.gameObject.SetActive(false);
            }
            else
            {
                if (!zoneGlow.gameObject.activeSelf) zoneGlow.gameObject.SetActive(true);
            }
        }
        else
        {
            if (!zoneGlow.gameObject.activeSelf) zoneGlow.gameObject.SetActive(true);
            Color c = healthGradient.Evaluate(health01);
            // Alpha grows as health falls: health 0.5 gives 0.5, health 0 gives 0.85, and health
            // just under 0.99 gives about 0.16, so light damage stays faint.
            c.a = Mathf.Lerp(0.85f, 0.15f, health01);
            zoneGlow.color = c;
        }
    }

}
