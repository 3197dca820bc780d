using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/RCCP UI Button Transition")]
[DisallowMultipleComponent]
public class RCCP_UI_ButtonTransition : RCCP_UIComponent
{

    #region UNITY EDITOR

    [Header("Scale")]
    [Tooltip("Local scale multiplier while the pointer hovers the selectable, or while it is selected.")]
    [Range(1.0f, 1.15f)]
    public float hoverScale = 1.02f;

    [Tooltip("Local scale multiplier while the selectable is held down.")]
    [Range(0.85f, 1.0f)]
    public float pressScale = 0.97f;

    [Tooltip("Approximate settle time in seconds. Uses unscaled time.")]
    [Range(0.02f, 0.4f)]
    public float duration = 0.08f;

    [Header("Label Tint")]
    [Tooltip("Tints the labels (TextMeshPro or legacy Text) found under the selectable. Buttons without a label are skipped.")]
    public bool tintLabels = true;

    public enum LabelTintMode
    {
        /// <summary>
        /// Scales the existing color. Keeps every label's own hue, so a blue label stays blue and a white one gets brighter, no configuration required.
        /// </summary>
        Brightness,

        /// <summary>
        /// Pulls the label towards a fixed accent color by the blend amount. Only use this when every tinted selectable shares one single color family.
        /// </summary>
        BlendToColor
    }

    [Tooltip("Brightness keeps the label's own hue. BlendToColor pulls it towards a fixed accent color.")]
    public LabelTintMode labelTintMode = LabelTintMode.Brightness;

    [Tooltip("Brightness multiplier of the label while hovered or selected. Brightness mode only.")]
    [Range(0.5f, 2.5f)]
    public float hoverLabelBrightness = 1.3f;

    [Tooltip("Brightness multiplier of the label while pressed. Brightness mode only.")]
    [Range(0.3f, 2.5f)]
    public float pressLabelBrightness = 0.75f;

    [Tooltip("Accent color the label is pulled towards while hovered or selected. BlendToColor mode only.")]
    public Color hoverLabelColor = Color.white;

    [Tooltip("How far the label is pulled towards the hover accent color. 0 keeps the original, 1 replaces it.")]
    [Range(0, 1)]
    public float hoverLabelBlend = 0.5f;

    [Tooltip("Accent color the label is pulled towards while pressed. BlendToColor mode only.")]
    public Color pressLabelColor = new Color(1.0f, 0.706f, 0.227f, 1.0f);

    [Tooltip("How far the label is pulled towards the press accent color. 0 keeps the original, 1 replaces it.")]
    [Range(0, 1)]
    public float pressLabelBlend = 0.6f;

    [Tooltip("Fades the label out while the selectable is not interactable, matching the faded target graphic.")]
    public bool dimLabelsWhenDisabled = true;

    [Tooltip("Alpha multiplier of the label while the selectable is not interactable.")]
    [Range(0.1f, 1.0f)]
    public float disabledLabelAlpha = 0.45f;

    [Header("Targets")]
    [Tooltip("Includes buttons.")]
    public bool includeButtons = true;

    [Tooltip("Includes toggles.")]
    public bool includeToggles = true;

    [Tooltip("Includes sliders, scrollbars, and dropdowns. Scaling those widgets usually looks wrong, so this is off by default.")]
    public bool includeOtherSelectables = false;

    [Header("Behaviour")]
    [Tooltip("Clears the event system selection after a pointer click, so a clicked button does not stay stuck in its selected color.")]
    public bool deselectOnPointerClick = true;

    [Tooltip("Rescans the hierarchy periodically so runtime spawned selectables get the same feedback.")]
    public bool autoRescan = true;

    [Tooltip("Seconds between two rescans.")]
    [Range(0.25f, 10.0f)]
    public float rescanInterval = 2.0f;

    /// <summary>
    /// This buffer is reused by every Refresh to avoid allocating.
    /// </summary>
    readonly List<Selectable> selectableBuffer = new List<Selectable>(256);
    /// <summary>
    /// Holds every wired handler. Destroyed entries are removed in Update.
    /// </summary>
    readonly List<RCCP_UI_ButtonTransitionHandler> allHandlers = new List<RCCP_UI_ButtonTransitionHandler>(160);
    /// <summary>
    /// Holds only the handlers still animating. Entries are added at most once.
    /// </summary>
    readonly List<RCCP_UI_ButtonTransitionHandler> activeHandlers = new List<RCCP_UI_ButtonTransitionHandler>(16);

    #endregion

    #region EXECUTION

    void Awake()
    {
        Refresh();
    }

    /// <summary>
    /// Collects every eligible selectable under this component and wires up a handler on each.
    /// </summary>
    public void Refresh()
    {
        selectableBuffer.Clear();
        // Includes inactive children, so hidden panels are wired before they are shown.
        GetComponentsInChildren(true, selectableBuffer);

        for (int i = 0; i < selectableBuffer.Count; i++)
        {
            Selectable selectable = selectableBuffer[i];

            // Also skips components that have been destroyed.
            if (selectable == null)
                continue;

            if (!IsTargeted(selectable))
                continue;

            if (selectable.GetComponent<RCCP_UI_ButtonTransitionHandler>() != null)
                continue;

            RCCP_UI_ButtonTransitionHandler handler = selectable.gameObject.AddComponent<RCCP_UI_ButtonTransitionHandler>();
            // The handler is never written into scenes or prefabs, so it is re-added every run.
            // The check above keeps repeated rescans from adding a second one.
            handler.hideFlags = HideFlags.DontSave | HideFlags.HideInInspector;
            handler.Initialize(this, selectable);
            allHandlers.Add(handler);
        }

        // The next rescan is always counted from the last Refresh, including Awake and manual
        // calls.
        nextRescanTime = Time.unscaledTime + rescanInterval;
    }

    /// <summary>
    /// Recaptures every handler's label rest colors, for labels whose color was changed after they were wired up.
    /// </summary>
    public void ResampleLabelColors()
    {
        for (int i = 0; i < allHandlers.Count; i++)
        {
            if (allHandlers[i] != null)
                allHandlers[i].ResampleLabelColors();
        }
    }

    bool IsTargeted(Selectable selectable)
    {
        // A selectable set to no transition has opted out of visual feedback.
        if (selectable.transition == Selectable.Transition.None)
            return false;

        // Selectables with their own text highlighter already animate their label, so skip them.
        if (selectable.GetComponent<RCCP_UI_ButtonTextHighlighter>() != null)
            return false;

        // Subclasses of Button count as buttons. Toggle is checked separately.
        if (selectable is Button)
            return includeButtons;

        if (selectable is Toggle)
            return includeToggles;

        return includeOtherSelectables;
    }

    float nextRescanTime = 0.0f;

    #endregion

    #region UPDATE

    /// <summary>
    /// The handler calls this when it starts a transition, so the component ticks it until it settles.
    /// </summary>
    public void Register(RCCP_UI_ButtonTransitionHandler handler)
    {
        if (handler == null)
            return;

        if (activeHandlers.Contains(handler))
            return;

        activeHandlers.Add(handler);
    }

    /// <summary>
    /// The handler calls this on disable, so a pulsing button that gets hidden mid-animation does not keep this component busy forever.
    /// </summary>
    public void Unregister(RCCP_UI_ButtonTransitionHandler handler)
    {
        if (handler == null)
            return;

        activeHandlers.Remove(handler);
    }

    void Update()
    {
        // Reverse order keeps RemoveAt from skipping an entry. Every handler is polled here each
        // frame, not just the animating ones.
        for (int i = allHandlers.Count - 1; i >= 0; i--)
        {
            RCCP_UI_ButtonTransitionHandler handler = allHandlers[i];

            if (handler == null)
            {
                allHandlers.RemoveAt(i);
                continue;
            }

            handler.WatchInteractable();
        }

        // Unscaled time keeps menus animating while the game's time scale is 0.
        float deltaTime = Time.unscaledDeltaTime;

        for (int i = activeHandlers.Count - 1; i >= 0; i--)
        {
            RCCP_UI_ButtonTransitionHandler handler = activeHandlers[i];

            if (handler == null)
            {
                activeHandlers.RemoveAt(i);
                continue;
            }

            if (!handler.Tick(deltaTime))
            {
                // Guard against the list changing during Tick, which would shift it under this index.
                if (i < activeHandlers.Count && activeHandlers[i] == handler)
                    activeHandlers.RemoveAt(i);
            }
        }

        if (!autoRescan)
            return;

        if (Time.unscaledTime < nextRescanTime)
            return;

        Refresh();
    }

    void OnEnable()
    {
        // Handlers snapped to rest on disable tween back to the look their current state calls for.
        for (int i = 0; i < allHandlers.Count; i++)
            Register(allHandlers[i]);
    }

    void OnDisable()
    {
        // Every handler is snapped, since an idle one may still rest in a hovered or selected look. ForceSettle
        // also clears their registered flag, so they can register again after the list is cleared.
        for (int i = 0; i < allHandlers.Count; i++)
        {
            if (allHandlers[i] == null)
                continue;

            allHandlers[i].ForceSettle();
        }

        activeHandlers.Clear();
    }

    #endregion

}

/// <summary>
/// Per selectable scale, label color and label alpha tween. Added to a Button or Toggle by RCCP_UI_ButtonTransition at runtime, hidden from the inspector and never saved, and tagged with AddComponentMenu(""), so it never appears in a component menu.
/// </summary>
[AddComponentMenu("")]
[DisallowMultipleComponent]
public class RCCP_UI_ButtonTransitionHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, ISelectHandler, IDeselectHandler
{

    RCCP_UI_ButtonTransition owner;
    Selectable selectable;
    Graphic[] labels;
    Color[] labelBaseColors;
    Color[] labelCurrentColors;

    Vector3 baseScale = Vector3.one;
    float currentMultiplier = 1.0f;
    float targetMultiplier = 1.0f;
    bool hovering = false;
    bool pressing = false;
    bool selected = false;
    bool registered = false;
    bool lastInteractable = true;

    const float snapThreshold = 0.002f;

    public void Initialize(RCCP_UI_ButtonTransition newOwner, Selectable newSelectable)
    {
        owner = newOwner;
        selectable = newSelectable;
        // Captured once when wired. Any later change to localScale is overwritten whenever the
        // tween writes the scale.
        baseScale = transform.localScale;
        currentMultiplier = 1.0f;
        targetMultiplier = 1.0f;
        // Seeds the last seen state, so the first WatchInteractable does not report a flip.
        lastInteractable = selectable != null && selectable.IsInteractable();

        CollectLabels();
        Evaluate();
    }

    /// <summary>
    /// Collects the labels directly owned by this selectable. Labels added afterwards are not captured here.
    /// </summary>
    void CollectLabels()
    {
        // Two passes, count then fill, so the three parallel arrays are sized exactly and share
        // one index.
        Graphic[] all = GetComponentsInChildren<Graphic>(true);
        int count = 0;

        for (int i = 0; i < all.Length; i++)
        {
            if (IsOwnLabel(all[i]))
                count++;
        }

        labels = new Graphic[count];
        labelBaseColors = new Color[count];
        labelCurrentColors = new Color[count];

        int index = 0;

        for (int i = 0; i < all.Length; i++)
        {
            if (!IsOwnLabel(all[i]))
                continue;

            labels[index] = all[i];
            labelBaseColors[index] = all[i].color;
            labelCurrentColors[index] = all[i].color;
            index++;
        }
    }

    /// <summary>
    /// A label has to be a text graphic that is not this selectable's own graphic and belongs to this selectable directly. The last check stops a nested selectable's label from being tinted by its parent as well, when the whole tree sits under one component.
    /// </summary>
    bool IsOwnLabel(Graphic graphic)
    {
        if (graphic == null)
            return false;

        if (!(graphic is TMPro.TMP_Text) && !(graphic is Text))
            return false;

        // The target graphic is left to the Selectable's own transition.
        if (selectable != null && selectable.targetGraphic == graphic)
            return false;

        // The nearest Selectable upwards, which may be this one. A label under a nested selectable
        // resolves to that one and is skipped.
        if (graphic.GetComponentInParent<Selectable>(true) != selectable)
            return false;

        return true;
    }

    /// <summary>
    /// Recaptures a label's rest color from its current color, for labels whose color was changed after they were collected.
    /// </summary>
    public void ResampleLabelColors()
    {
        if (labels == null)
            return;

        for (int i = 0; i < labels.Length; i++)
        {
            if (labels[i] == null)
                continue;

            // A color still matching the last written tween value was not changed elsewhere, so its rest color stays.
            if (labels[i].color == labelCurrentColors[i])
                continue;

            labelBaseColors[i] = labels[i].color;
            labelCurrentColors[i] = labels[i].color;
        }

        Evaluate();
    }

    /// <summary>
    /// Catches interactability flips from the host panel or code, so the scale and labels follow even when no pointer event comes after the flip.
    /// </summary>
    public void WatchInteractable()
    {
        if (selectable == null)
            return;

        if (!isActiveAndEnabled)
            return;

        bool interactable = selectable.IsInteractable();

        // Reacts only to a change, not to the steady state.
        if (interactable == lastInteractable)
            return;

        lastInteractable = interactable;

        // A selectable that just turned off should not keep chasing its pressed look while disabled.
        if (!interactable)
        {
            // Hover is cleared too, so a button enabled again under a still pointer rests until
            // the next pointer enter.
            hovering = false;
            pressing = false;
        }

        Evaluate();
    }

    /// <summary>
    /// Recomputes the multiplier target and registers with the owner when a pulse is needed.
    /// </summary>
    void Evaluate()
    {
        if (owner == null)
        {
            targetMultiplier = 1.0f;
            return;
        }

        // A non-interactable selectable always rests at scale 1.
        if (selectable == null || !selectable.IsInteractable())
        {
            targetMultiplier = 1.0f;
        }
        else if (pressing)
        {
            targetMultiplier = owner.pressScale;
        }
        else if (hovering || selected)
        {
            targetMultiplier = owner.hoverScale;
        }
        else
        {
            targetMultiplier = 1.0f;
        }

        // While registered, the owner keeps calling Tick, which reads the new target, so there is
        // no need to register again.
        if (registered)
            return;

        // Already settled, so there is nothing to tick.
        if (IsSettled())
            return;

        registered = true;
        owner.Register(this);
    }

    /// <summary>
    /// Resolves the color a label should currently settle at, from its base color and the current state.
    /// </summary>
    Color ResolveLabelColor(Color baseColor)
    {
        if (owner == null || !owner.tintLabels)
            return baseColor;

        if (selectable == null || !selectable.IsInteractable())
        {
            if (!owner.dimLabelsWhenDisabled)
                return baseColor;

            // With alpha 1 and 0.45, the label drops to 0.45 alpha. Hue is kept.
            return new Color(baseColor.r, baseColor.g, baseColor.b, baseColor.a * owner.disabledLabelAlpha);
        }

        if (!pressing && !hovering && !selected)
            return baseColor;

        // Brightness keeps the label's own hue, so a blue label stays blue and a white one gets brighter, with nothing to configure.
        if (owner.labelTintMode == RCCP_UI_ButtonTransition.LabelTintMode.Brightness)
        {
            float brightness = pressing ? owner.pressLabelBrightness : owner.hoverLabelBrightness;
            // A base of (0.2, 0.4, 0.9) at 1.3 becomes (0.26, 0.52, 1.0), with blue clamped from
            // 1.17. Alpha stays unchanged.
            return new Color(Mathf.Clamp01(baseColor.r * brightness), Mathf.Clamp01(baseColor.g * brightness), Mathf.Clamp01(baseColor.b * brightness), baseColor.a);
        }

        Color accent = pressing ? owner.pressLabelColor : owner.hoverLabelColor;
        float blend = Mathf.Clamp01(pressing ? owner.pressLabelBlend : owner.hoverLabelBlend);
        // A base red of 0.2 blended halfway to white gives 0.6. Alpha is kept, so the accent's
        // alpha never applies.
        return new Color(Mathf.Lerp(baseColor.r, accent.r, blend), Mathf.Lerp(baseColor.g, accent.g, blend), Mathf.Lerp(baseColor.b, accent.b, blend), baseColor.a);
    }

    /// <summary>
    /// True when every animated value is within the snap threshold of its resolved target.
    /// </summary>
    bool IsSettled()
    {
        // The multiplier is compared with Mathf.Approximately, which works because Tick snaps it
        // exactly. Colors use the looser snapThreshold.
        if (!Mathf.Approximately(currentMultiplier, targetMultiplier))
            return false;

        if (labels == null)
            return true;

        for (int i = 0; i < labels.Length; i++)
        {
            if (labels[i] == null)
                continue;

            // Targets are recomputed from the current state and owner settings. Settings changed
            // while idle show only after the next Evaluate.
            Color target = ResolveLabelColor(labelBaseColors[i]);
            Color current = labelCurrentColors[i];

            if (Mathf.Abs(target.r - current.r) > snapThreshold)
                return false;

            if (Mathf.Abs(target.g - current.g) > snapThreshold)
                return false;

            if (Mathf.Abs(target.b - current.b) > snapThreshold)
                return false;

            if (Mathf.Abs(target.a - current.a) > snapThreshold)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Advances the scale and every label color one frame. Returns false when everything is settled, so the owner can stop polling this handler.
    /// </summary>
    public bool Tick(float deltaTime)
    {
        // Returning false makes the owner drop this handler. Clearing the flag lets the next
        // Evaluate register it again.
        if (owner == null || !isActiveAndEnabled)
        {
            registered = false;
            return false;
        }

        // Exponential approach that lands in roughly three time constants of the duration setting.
        float timeConstant = Mathf.Max(0.0001f, owner.duration * 0.35f);
        // Frame-rate independent smoothing. With duration 0.08 the time constant is 0.028 s, so a
        // 60 fps frame (0.0167 s) gives a factor of 1 - e^-0.595 ≈ 0.45, and about 95% of the gap
        // closes in 0.084 s. The Max guard keeps a zero duration from dividing by zero.
        float lerpFactor = 1.0f - Mathf.Exp(-deltaTime / timeConstant);

        currentMultiplier = Mathf.Lerp(currentMultiplier, targetMultiplier, lerpFactor);

        // Snaps the last 0.0005, so the multiplier reaches its target exactly and IsSettled's
        // Mathf.Approximately check can pass within a few frames.
        if (Mathf.Abs(currentMultiplier - targetMultiplier) < 0.0005f)
            currentMultiplier = targetMultiplier;

        // At rest the authored scale is written back as is, so no float error builds up on it.
        transform.localScale = Mathf.Approximately(currentMultiplier, 1.0f) ? baseScale : baseScale * currentMultiplier;

        if (labels != null)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                Graphic label = labels[i];

                if (label == null)
                    continue;

                Color target = ResolveLabelColor(labelBaseColors[i]);
                Color current = Color.Lerp(labelCurrentColors[i], target, lerpFactor);

                // Snap the last bit, so Color.Lerp does not asymptote forever and the handler actually settles.
                if (Mathf.Abs(target.r - current.r) < snapThreshold && Mathf.Abs(target.g - current.g) < snapThreshold && Mathf.Abs(target.b - current.b) < snapThreshold && Mathf.Abs(target.a - current.a) < snapThreshold)
                    current = target;

                labelCurrentColors[i] = current;
                label.color = current;
            }
        }

        bool settled = IsSettled();

        if (settled)
            registered = false;

        return !settled;
    }

    /// <summary>
    /// Snaps back to rest immediately, used when this component is disabled.
    /// </summary>
    public void ForceSettle()
    {
        // Selection is cleared too, and labels go back to their base colors, dropping any disabled
        // dimming.
        hovering = false;
        pressing = false;
        selected = false;
        currentMultiplier = 1.0f;
        targetMultiplier = 1.0f;
        registered = false;
        transform.localScale = baseScale;

        if (labels != null)
        {
            for (int i = 0; i < labels.Length; i++)
            {
                if (labels[i] == null)
                    continue;

                labelCurrentColors[i] = labelBaseColors[i];
                labels[i].color = labelBaseColors[i];
            }
        }
    }

    void OnEnable()
    {
        // AddComponent on an active object runs OnEnable before Initialize, while owner is still
        // null. That first pass only sets the target to 1. Later enables reseed the interactable
        // state so WatchInteractable sees no false flip.
        lastInteractable = selectable != null && selectable.IsInteractable();
        SnapToCurrentState();
        Evaluate();
    }

    /// <summary>
    /// Lands straight on the settled look the current state calls for, with no lerp and no tick registration.
    /// </summary>
    void SnapToCurrentState()
    {
        if (owner == null)
            return;

        // OnDisable's ForceSettle left the target at 1 and cleared hover, press and select, so a
        // re-enabled button lands at rest scale. Its labels still get dimmed if it is not
        // interactable.
        currentMultiplier = targetMultiplier;
        transform.localScale = Mathf.Approximately(currentMultiplier, 1.0f) ? baseScale : baseScale * currentMultiplier;

        if (labels == null)
            return;

        for (int i = 0; i < labels.Length; i++)
        {
            if (labels[i] == null)
                continue;

            Color target = ResolveLabelColor(labelBaseColors[i]);
            labelCurrentColors[i] = target;
            labels[i].color = target;
        }
    }

    void OnDisable()
    {
        // Unregistering first stops the owner from ticking this handler after it is disabled.
        if (owner != null)
            owner.Unregister(this);

        ForceSettle();
    }

    #region POINTER AND SELECT EVENTS

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
        Evaluate();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
        // Leaving the button drops the pressed look even while the button is still held.
        pressing = false;
        Evaluate();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // A null event counts as a left click. Other mouse buttons never show the pressed look.
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            return;

        pressing = true;
        Evaluate();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            return;

        pressing = false;
        Evaluate();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (owner == null || !owner.deselectOnPointerClick)
            return;

        if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            return;

        // Only drop the selection for buttons and toggles, so sliders and input fields keep theirs.
        if (!(selectable is Button) && !(selectable is Toggle))
            return;

        // Clear the selection, so a clicked or tapped selectable does not stay stuck in its selected look.
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            EventSystem.current.SetSelectedGameObject(null);
    }

    public void OnSelect(BaseEventData eventData)
    {
        selected = true;
        Evaluate();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        selected = false;
        Evaluate();
    }

    #endregion

}
