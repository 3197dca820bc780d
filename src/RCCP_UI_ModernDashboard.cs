using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Modern dashboard. Reads the active player vehicle from RCCPSceneManager.
/// activePlayerVehicle every frame. The RPM arc fills from the lower-left to the
/// lower-right around the top, and the gauge rotates like a clock hand. Speed,
/// gear, intervention indicators and the fuel/damage/NOS meters update the
/// same way. Bind everything from the inspector. The hud roots are hidden
/// while no player vehicle is available and the scene manager disables the UI
/// for that case.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/RCCP UI Modern Dashboard")]
public class RCCP_UI_ModernDashboard : RCCP_UIManager {

    #region GAUGE

    /// <summary>
    /// Available gauge styles of the dashboard.
    /// </summary>
    public enum GaugeStyle {

        /// <summary>
        /// Classic radial arc gauge.
        /// </summary>
        Radial,

        /// <summary>
        /// Analog needle gauge, ticks auto-generated on a round face.
        /// </summary>
        Analog,

        /// <summary>
        /// Minimal digital RPM bar with numeric readout.
        /// </summary>
        Digital,

        /// <summary>
        /// Compact gauge.
        /// </summary>
        Minimal

    }

    [Header("Gauge")]
    [Tooltip("Reads the gauge scale from the active vehicle's engine instead of the fixed fallback below.")]
    public bool autoMaxRPM = true;

    [Tooltip("Radial filled image of the RPM arc (Radial 360, origin Bottom, clockwise).")]
    public Image rpmFill;

    [Tooltip("Pivot rotated to keep the needle tick at the arc tip.")]
    public RectTransform needlePivot;

    [Tooltip("Tick labels of the radial gauge, ordered from the arc start to its end. " +
             "Leave empty to auto-discover the Tick_* children.")]
    public RectTransform[] radialTicks;

    [Tooltip("Tick labels of the analog gauge, ordered from the arc start to its end. " +
             "Leave empty to auto-discover the Tick_* children.")]
    public RectTransform[] analogTicks;

    [Tooltip("Maximum RPM represented by the full arc. Used when Auto Max RPM is off or the vehicle has no engine.")]
    [Min(1f)] public float maxRPM = 8000f;
    private float gaugeFullScale = 8000f;
    /// <summary>
    /// gaugeFullScale is rewritten by ResolveGaugeScale before each use. resolvedFromMaxRPM starts
    /// at -1 so the first resolve always runs, because every limit is at least 1.
    /// </summary>
    private float resolvedFromMaxRPM = -1f;

    [Header("Intervention Indicators")]
    [Tooltip("Graphics colored while ABS is actively engaged (dot + label).")]
    public Graphic[] absIndicator;

    [Tooltip("Graphics colored while ESP is actively engaged (dot + label).")]
    public Graphic[] espIndicator;

    [Tooltip("Graphics colored while TCS is actively engaged (dot + label).")]
    public Graphic[] tcsIndicator;

    [Tooltip("Color of an indicator while its system is intervening.")]
    public Color indicatorActiveColor = new Color(1f, 0.76f, 0.2f, 1f);

    [Tooltip("Color of an indicator while idle.")]
    public Color indicatorIdleColor = new Color(0.28f, 0.3f, 0.33f, 1f);

    [Tooltip("Blink frequency of an active indicator.")]
    [Min(0f)] public float indicatorBlinkSpeed = 6f;

    [Header("Signals & Lights")]
    [Tooltip("Left turn signal icon.")]
    public Image leftIndicatorImage;

    [Tooltip("Right turn signal icon.")]
    public Image rightIndicatorImage;

    [Tooltip("Low beam headlight icon.")]
    public Image headlightImage;

    [Tooltip("Icon color while the related system is on.")]
    public Color iconOnColor = Color.white;

    [Tooltip("Icon color while the related system is off.")]
    public Color iconOffColor = new Color(0.36f, 0.39f, 0.42f, 1f);

    [Header("Bars")]
    [Tooltip("Horizontal filled image showing overall damage ratio.")]
    public Image damageFill;

    [Tooltip("Horizontal filled image showing remaining fuel.")]
    public Image fuelFill;

    [Header("Extras")]
    [Tooltip("Horizontal filled image showing remaining NOS.")]
    public Image nosFill;

    [Tooltip("Indicator shown while the recorder is recording.")]
    public GameObject recordingIndicator;

    [Tooltip("Indicator shown while the recorder is replaying.")]
    public GameObject replayingIndicator;

    [Tooltip("Manual gear shift up button, shown only with manual transmission.")]
    public GameObject gearUpButton;

    [Tooltip("Manual gear shift down button, shown only with manual transmission.")]
    public GameObject gearDownButton;

    [Tooltip("Automatic DNRP gear selector, shown only with DNRP transmission.")]
    public GameObject dnrpSelector;

    [Header("Visibility")]
    [Tooltip("HUD widgets hidden while there is no active player vehicle. " +
             "List readouts only, never a panel root such as SettingsPanel.")]
    public GameObject[] hudRoots;

    [Header("Gauge Styles")]
    [Tooltip("Active gauge style. Runtime selection is stored in PlayerPrefs.")]
    public GaugeStyle gaugeStyle = GaugeStyle.Radial;

    [Tooltip("Root gameobjects of each gauge style, indexed by the GaugeStyle enum.")]
    public GameObject[] gaugeStyleRoots;

    [Tooltip("Needle pivot of the analog gauge style.")]
    public RectTransform analogNeedlePivot;

    [Tooltip("Horizontal RPM bar of the digital gauge style.")]
    public Image digitalRpmFill;

    [Tooltip("Numeric RPM readout of the digital gauge style.")]
    public TextMeshProUGUI digitalRpmText;

    [Tooltip("Optional settings dropdown displaying the current gauge style.")]
    public TMP_Dropdown gaugeStyleDropdown;

    private const string gaugeStylePrefKey = "RCCP_ModernGaugeStyle";

    // Arc layout of both gauges: the 360 degree radial image starts filling at
    // the bottom, so the visible arc is offset by half of 360 - sweep degrees.
    private const float arcSweep = 240f;
    /// <summary>
    /// This is half of the 120 degree gap at the bottom. At 0 RPM the fill is 60/360 ≈ 0.167, and
    /// at full scale it is 300/360 ≈ 0.833.
    /// </summary>
    private const float arcGapHalf = 60f;
    /// <summary>
    /// Needle Z rotation at 0 RPM. It turns clockwise to 120 - 240 = -120 at full scale.
    /// </summary>
    private const float needleStartZ = 120f;

    // An auto generated tick set spans the arc with ticks every step below.
    // The smallest step that keeps the tick count within the allowed range is
    // chosen, so an engine with a 5200 RPM limit gets 0..6000 with a 1000
    // RPM step (6 divisions). Each engine layout is computed only once per scale.
    private static readonly float[] tickSteps = { 250f, 500f, 1000f, 2000f, 2500f, 5000f };
    /// <summary>
    /// Floor on the division count. A 500 RPM limit picks step 250 with 2 divisions, which is
    /// raised to 4, so the scale reads 0..1000.
    /// </summary>
    private const int minTickDivisions = 4;
    private const int maxTickDivisions = 10;
    private List<RectTransform> radialTickPool;
    private List<RectTransform> analogTickPool;
    /// <summary>
    /// -1 means not measured yet. LayoutTicks does nothing while the radius is not positive.
    /// </summary>
    private float radialTickRadius = -1f;
    private float analogTickRadius = -1f;

    private bool hudHidden;
    /// <summary>
    /// Holds the activeSelf of each root at the moment of hiding, so roots that were already off
    /// stay off when the HUD returns.
    /// </summary>
    private bool[] hudCachedStates;

    private void RefreshHUDVisibility(RCCP_CarController car) {

        if (hudRoots == null || hudRoots.Length == 0)
            return;

        // Photo mode and mobile layout editing keep the HUD visible, restoring it if hidden.
        bool forceVisible = RCCP_PhotoMode.IsActive || RCCP_UI_MobileLayoutManager.IsAnyEditing;

        // Hiding needs both no drivable vehicle and the scene manager's
        // disableUIWhenNoPlayerVehicle flag. Without a scene manager the HUD never hides.
        bool noPlayer = !forceVisible && !(car && car.canControl && car.enabled && car.gameObject.activeInHierarchy) &&
                        (RCCPSceneManager ? RCCPSceneManager.disableUIWhenNoPlayerVehicle : false);

        if (noPlayer) {

            // Already hidden.
            if (hudHidden)
                return;

            // Reallocated when the roots array changes length, so the cached indices keep matching
            // the roots.
            if (hudCachedStates == null || hudCachedStates.Length != hudRoots.Length)
                hudCachedStates = new bool[hudRoots.Length];

            for (int i = 0; i < hudRoots.Length; i++) {

                if (!hudRoots[i])
                    continue;

                hudCachedStates[i] = hudRoots[i].activeSelf;

                if (hudCachedStates[i])
                    hudRoots[i].SetActive(false);

            }

            hudHidden = true;
            return;

        }

        // Already visible, leave hand edits untouched.
        if (!hudHidden)
            return;

        for (int i = 0; i < hudRoots.Length; i++) {

            if (!hudRoots[i])
                continue;

            // A root with no cached state is shown.
            bool state = hudCachedStates != null && i < hudCachedStates.Length ? hudCachedStates[i] : true;

            if (hudRoots[i].activeSelf != state)
                hudRoots[i].SetActive(state);

        }

        hudHidden = false;

    }

    /// <summary>
    /// Resolves the gauge scale and tick layout of the active vehicle. Runs only
    /// when the vehicle's maximum RPM changes, so it never allocates per frame.
    /// </summary>
    private void ResolveGaugeScale(RCCP_CarController car) {

        float limit = maxRPM;

        // An engine limit of 1 or less falls back to the fixed maxRPM.
        if (autoMaxRPM && car && car.maxEngineRPM > 1f)
            limit = car.maxEngineRPM;

        limit = Mathf.Max(1f, limit);

        // The scale follows the vehicle limit, relayouting on every RPM sample
        // would churn the layout every frame.
        if (Mathf.Approximately(limit, resolvedFromMaxRPM))
            return;

        resolvedFromMaxRPM = limit;

        // Smallest tick step that keeps the tick count readable.
        float step = tickSteps[tickSteps.Length - 1];
        // This is the fallback when no step fits: 5000 with as many divisions as needed. For
        // example, 60000 RPM gives 12 divisions, which is beyond maxTickDivisions.
        int divisions = Mathf.CeilToInt(limit / step);

        for (int i = 0; i < tickSteps.Length; i++) {

            // Steps are tried in ascending order, so the first fit is the finest one.
            int count = Mathf.CeilToInt(limit / tickSteps[i]);

            if (count <= maxTickDivisions) {

                step = tickSteps[i];
                divisions = count;
                break;

            }

        }

        divisions = Mathf.Max(divisions, minTickDivisions);
        // divisions * step never falls below the limit, so the arc end sits at or above the engine
        // limit. For example, 5200 RPM maps to 6000.
        gaugeFullScale = Mathf.Max(1f, divisions * step);
        // Style roots are indexed by GaugeStyle, so 0 is Radial and 1 is Analog. Their Tick_*
        // children are searched when no ticks are listed.
        GameObject radialRoot = gaugeStyleRoots != null && gaugeStyleRoots.Length > 0 ? gaugeStyleRoots[0] : null;
        GameObject analogRoot = gaugeStyleRoots != null && gaugeStyleRoots.Length > 1 ? gaugeStyleRoots[1] : null;

        // Both styles are laid out whether or not they are shown, so switching style needs no
        // relayout.
        LayoutTicks(ref radialTickPool, ref radialTickRadius, radialTicks, radialRoot, needlePivot, divisions, step);
        LayoutTicks(ref analogTickPool, ref analogTickRadius, analogTicks, analogRoot, analogNeedlePivot, divisions, step);

    }

    /// <summary>
    /// Grows the tick pool as far as needed, shows the ticks used by the
    /// current scale and places them along the arc from 0 RPM at the arc
    /// start to the gauge full scale at its end (clock layout, the shape the
    /// needle uses).
    /// </summary>
    private void LayoutTicks(ref List<RectTransform> pool, ref float radius, RectTransform[] authored,
                             GameObject styleRoot, RectTransform pivot, int divisions, float step) {

        // Without a pivot there is no center for the arc.
        if (!pivot || divisions <= 0)
            return;

        if (pool == null) {

            pool = new List<RectTransform>();

            // Explicit tick list takes precedence, with the first entry as the
            // clone source.
            if (authored != null && authored.Length > 0) {

                for (int i = 0; i < authored.Length; i++)
                    if (authored[i])
                        pool.Add(authored[i]);

            } else if (styleRoot) {

                // Discovery stops at the first missing index, so Tick_0, Tick_1 and onward must be
                // contiguous. At most 64 ticks are taken.
                for (int i = 0; i < 64; i++) {

                    Transform found = styleRoot.transform.Find("Tick_" + i);

                    if (!found)
                        break;

                    pool.Add(found as RectTransform);

                }

            }

            // An empty pool stays allocated, so discovery is never retried for this style.
            if (pool.Count == 0 || !pool[0])
                return;

            // Measured once, from the first tick to the pivot, and reused for every later layout
            // and clone.
            radius = (pool[0].anchoredPosition - pivot.anchoredPosition).magnitude;

        }

        if (pool.Count == 0 || radius <= 0f)
            return;

        int needed = divisions + 1;

        // Grow the pool by cloning the template, existing ticks stay put.
        while (pool.Count < needed) {

            // Clones keep the template's local layout and label. The label text is rewritten
            // below.
            RectTransform clone = Object.Instantiate(pool[0], pool[0].parent, false);
            clone.name = "Tick_" + pool.Count;
            pool.Add(clone);

        }

        Vector2 center = pivot.anchoredPosition;

        for (int i = 0; i < pool.Count; i++) {

            RectTransform tick = pool[i];

            if (!tick)
                continue;

            // The pool never shrinks. Ticks beyond the current scale are hidden and reused when
            // the scale grows.
            bool active = i < needed;

            if (tick.gameObject.activeSelf != active)
                tick.gameObject.SetActive(active);

            if (!active)
                continue;

            // Tick fraction along the arc: 0 at the arc start, 1 at the arc
            // end, mapped with the same sweep as the needle.
            float angle = (210f - i / (float)divisions * arcSweep) * Mathf.Deg2Rad;
            // 210 is 90 + needleStartZ, so tick 0 meets a needle drawn pointing up at zero
            // rotation. The last tick lands at 210 - 240 = -30 degrees.
            tick.anchoredPosition = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;

            TMP_Text label = tick.GetComponent<TMP_Text>();

            if (!label)
                label = tick.GetComponentInChildren<TMP_Text>(true);

            // Labels are in thousands: step 500 at tick 3 reads 1.5, and step 1000 at tick 6 reads
            // 6.
            if (label)
                label.text = (i * step / 1000f).ToString("0.#");

        }

    }

    #endregion

    protected override void LateUpdate() {

        // Read again every frame, so a vehicle switch needs no event.
        carController = RCCPSceneManager ? RCCPSceneManager.activePlayerVehicle : null;
        RCCP_CarController car = carController;

        RefreshMobileDependentButtons();
        // Runs before the null check so the HUD can hide when no vehicle exists.
        RefreshHUDVisibility(car);

        if (!car)
            return;

        // Cheap per frame, because the relayout happens only when the limit changes.
        ResolveGaugeScale(car);

        // RPM past full scale pins the arc and needle at the end.
        float fractionRpm = Mathf.Clamp01(car.engineRPM / gaugeFullScale);

        if (rpmFill)
            rpmFill.fillAmount = (arcGapHalf + fractionRpm * arcSweep) / 360f;

        if (needlePivot)
            needlePivot.localEulerAngles = new Vector3(0f, 0f, needleStartZ - fractionRpm * arcSweep);

        if (analogNeedlePivot)
            analogNeedlePivot.localEulerAngles = new Vector3(0f, 0f, needleStartZ - fractionRpm * arcSweep);

        if (digitalRpmFill)
            digitalRpmFill.fillAmount = fractionRpm;

        if (digitalRpmText)
            digitalRpmText.text = car.engineRPM.ToString("F0");

        // absoluteSpeed is in km/h and 0.621371 converts it, so 100 km/h shows 62 MPH.
        if (speedText)
            speedText.text = RCCPSettings.useMPH ? (car.absoluteSpeed * 0.621371f).ToString("F0") : car.absoluteSpeed.ToString("F0");

        if (speedUnitText)
            speedUnitText.text = RCCPSettings.useMPH ? "MPH" : "KM/H";

        // gear label
        if (gearText) {

            // currentGear is zero-based, so gear 0 shows D1. N is shown only when direction is 1.
            // Any other direction shows R.
            if (car.direction == 1)
                gearText.text = car.NGearNow ? "N" : "D" + ((car.currentGear + 1).ToString("F0"));
            else
                gearText.text = "R";

        }

        // intervention systems (ABS/ESP/TCS)
        if (car.Stability) {

            SetIndicator(absIndicator, car.Stability.ABSEngaged);
            SetIndicator(espIndicator, car.Stability.ESPIndicatorEngaged);
            SetIndicator(tcsIndicator, car.Stability.TCSEngaged);

        }

        if (car.Lights) {

            if (leftIndicatorImage)
                leftIndicatorImage.color = car.Lights.indicatorsLeft ? iconOnColor : iconOffColor;

            if (rightIndicatorImage)
                rightIndicatorImage.color = car.Lights.indicatorsRight ? iconOnColor : iconOffColor;

            if (headlightImage)
                headlightImage.color = car.Lights.lowBeamHeadlights ? iconOnColor : iconOffColor;

        }

        // meters
        if (damageFill)
            damageFill.fillAmount = car.Damage && car.Damage.enabled ? car.Damage.GetOverallDamageRatio() : 0f;

        // A missing fuel tank or NOS addon shows an empty bar, the same as missing or disabled
        // damage.
        if (fuelFill)
            fuelFill.fillAmount = car.OtherAddonsManager && car.OtherAddonsManager.FuelTank ? car.OtherAddonsManager.FuelTank.fuelTankFillAmount : 0f;

        if (nosFill)
            nosFill.fillAmount = car.OtherAddonsManager && car.OtherAddonsManager.Nos ? car.OtherAddonsManager.Nos.amount : 0f;

        // recorder
        if (car.OtherAddonsManager && car.OtherAddonsManager.Recorder) {

            bool recording = car.OtherAddonsManager.Recorder.mode == RCCP_Recorder.RecorderMode.Record;
            bool playing = car.OtherAddonsManager.Recorder.mode == RCCP_Recorder.RecorderMode.Play;

            if (recordingIndicator && recordingIndicator.activeSelf != recording)
                recordingIndicator.SetActive(recording);

            if (replayingIndicator && replayingIndicator.activeSelf != playing)
                replayingIndicator.SetActive(playing);

        } else {

            // Without a recorder both indicators are forced off.
            if (recordingIndicator && recordingIndicator.activeSelf)
                recordingIndicator.SetActive(false);

            if (replayingIndicator && replayingIndicator.activeSelf)
                replayingIndicator.SetActive(false);

        }

        // gearbox conditional buttons
        if (car.Gearbox) {

            bool manual = car.Gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Manual;
            bool dnrp = car.Gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Automatic_DNRP;

            if (gearUpButton && gearUpButton.activeSelf != manual)
                gearUpButton.SetActive(manual);

            if (gearDownButton && gearDownButton.activeSelf != manual)
                gearDownButton.SetActive(manual);

            if (dnrpSelector && dnrpSelector.activeSelf != dnrp)
                dnrpSelector.SetActive(dnrp);

        } else {

            // Without a gearbox all shift controls are hidden.
            if (gearUpButton && gearUpButton.activeSelf)
                gearUpButton.SetActive(false);

            if (gearDownButton && gearDownButton.activeSelf)
                gearDownButton.SetActive(false);

            if (dnrpSelector && dnrpSelector.activeSelf)
                dnrpSelector.SetActive(false);

        }

    }

    private void SetIndicator(Graphic[] targets, bool engaged) {

        if (targets == null)
            return;

        // The blend factor swings between 0.4 and 1, so an engaged indicator never fades fully to
        // idle. At speed 6, one up-and-down cycle takes 2/6 ≈ 0.33 s, and speed 0 holds the factor
        // at 0.4. Unscaled time keeps it blinking while paused.
        Color color = engaged ? Color.Lerp(indicatorIdleColor, indicatorActiveColor, Mathf.PingPong(Time.unscaledTime * indicatorBlinkSpeed, 1f) * 0.6f + 0.4f) : indicatorIdleColor;

        for (int i = 0; i < targets.Length; i++)
            if (targets[i])
                targets[i].color = color;

    }

    #region BUTTONS

    public void QuitGame() {
        Application.Quit();
    }

    public void RestartScene() {
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }

    public void CloseSettings() {

        if (!settings)
            return;

        RCCP_UI_PageFader pageFader;

        if (settings.TryGetComponent(out pageFader)) {

            // The fader disables the panel itself once the fade ends.
            pageFader.FadeOutAndDisable();
            return;

        }

        settings.SetActive(false);

    }

    public void OpenCustomization() {

        // Closing settings first keeps the two panels from staying open together.
        CloseSettings();

        if (customization)
            customization.SetActive(true);

    }

    public void CloseCustomization() {

        if (!customization)
            return;

        RCCP_UI_PageFader pageFader;

        if (customization.TryGetComponent(out pageFader)) {

            pageFader.FadeOutAndDisable();
            return;

        }

        customization.SetActive(false);

    }

    public void ToggleSettings() {

        if (!settings)
            return;

        // Ignored while the mobile layout is being edited.
        if (RCCP_UI_MobileLayoutManager.IsAnyEditing)
            return;

        if (!settings.activeSelf) {

            // Opening uses plain SetActive. A PageFader on the panel fades it in from its
            // OnEnable.
            settings.SetActive(true);

        } else {

            CloseSettings();

        }

    }

    protected override void RCCP_InputManager_OnOptions() {

        ToggleSettings();

    }

    /// <summary>
    /// Switches the gauge visual in place. No other panel or component reference
    /// changes.
    /// </summary>
    public void SetGaugeStyle(int styleIndex) {

        // Clamped to the four GaugeStyle values before saving.
        gaugeStyle = (GaugeStyle)Mathf.Clamp(styleIndex, 0, 3);
        PlayerPrefs.SetInt(gaugeStylePrefKey, (int)gaugeStyle);
        ApplyGaugeStyle();

    }

    /// <summary>
    /// Activates only the root of the current gauge style. Kept public so a
    /// dropdown can call it and later scripts can force-refresh it after
    /// replacing the visual.
    /// </summary>
    public void ApplyGaugeStyle() {

        if (gaugeStyleRoots == null)
            return;

        // Only the root at the gaugeStyle index stays active.
        for (int i = 0; i < gaugeStyleRoots.Length; i++)
            if (gaugeStyleRoots[i] && gaugeStyleRoots[i].activeSelf != (i == (int)gaugeStyle))
                gaugeStyleRoots[i].SetActive(i == (int)gaugeStyle);

        // keep dropdown sync without firing callback loops
        if (gaugeStyleDropdown)
            gaugeStyleDropdown.SetValueWithoutNotify((int)gaugeStyle);

    }

    #endregion

    protected override void OnDisable() {

        base.OnDisable();

    }

    protected override void OnEnable() {

        base.OnEnable();

        // The saved style overrides the inspector value each time the dashboard is enabled.
        if (PlayerPrefs.HasKey(gaugeStylePrefKey))
            gaugeStyle = (GaugeStyle)PlayerPrefs.GetInt(gaugeStylePrefKey, (int)gaugeStyle);

        ApplyGaugeStyle();

    }

}
