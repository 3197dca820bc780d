using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// RCCP UI Mobile Layout Manager.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Mobile Layout Manager")]
[DisallowMultipleComponent]
public class RCCP_UI_MobileLayoutManager : RCCP_UIComponent {

    /// <summary>
    /// Parent rect of the mobile controls. Every direct child holding a touch input component is treated as a
    /// movable control.
    /// </summary>
    [Tooltip("Parent rect of the mobile controls. Every direct child holding a touch input component is treated as a movable control.")]
    public RectTransform controlsContainer;

    /// <summary>
    /// Overlay shown while the layout editor is open (hint text, restore and done buttons).
    /// </summary>
    [Tooltip("Overlay shown while the layout editor is open (hint text, restore and done buttons).")]
    public GameObject editorOverlay;

    /// <summary>
    /// Objects temporarily hidden while the layout editor is open, so their buttons can't be tapped by accident.
    /// </summary>
    [Tooltip("Objects temporarily hidden while the layout editor is open, so their buttons can't be tapped by accident.")]
    public GameObject[] hideWhileEditing;

    /// <summary>
    /// Minimum distance a control is kept away from a container edge when dragged or restored, in canvas units.
    /// </summary>
    [Tooltip("Minimum gap kept between a control and the container edge, in canvas units.")]
    [Min(0f)]
    public float edgePadding = 12f;

    /// <summary>
    /// Layout format version. Saved layouts with another version are discarded.
    /// </summary>
    public const int LayoutVersion = 1;

    const string prefPrefix = "RCCP_MobileLayout_";
    const string versionKey = "RCCP_MobileLayout_Version";

    readonly List<ControlEntry> controls = new List<ControlEntry>();
    readonly List<Behaviour> suspended = new List<Behaviour>();
    readonly List<RCCP_UI_DraggableControl> draggers = new List<RCCP_UI_DraggableControl>();

    /// <summary>
    /// Indexed like controls and sized when the editor opens. A slot whose rect was already
    /// destroyed keeps a default placement.
    /// </summary>
    Placement[] sessionSnapshot;
    /// <summary>
    /// Each control's activeSelf when the editor opened. EndEdit puts it back, hiding again the
    /// controls that were switched on only for editing.
    /// </summary>
    bool[] controlActiveOnEnter;
    /// <summary>
    /// Indexed like hideWhileEditing. Null slots stay false.
    /// </summary>
    bool[] hiddenPreviousState;
    /// <summary>
    /// Set only by CommitDrag. RestoreDefaults clears it, so closing the editor after a restore
    /// writes nothing.
    /// </summary>
    bool dirty;
    /// <summary>
    /// Stays zero until Start. A container that still measures zero there is loaded by Update once
    /// its size changes.
    /// </summary>
    Vector2 lastContainerSize = Vector2.zero;

    RCCP_CarController editedVehicle;
    bool restoreControlOnExit;
    /// <summary>
    /// Keeps EndEdit from running again inside itself while it switches objects on and off.
    /// </summary>
    bool endingEdit;

    /// <summary>
    /// True while any layout manager in the scene has its editor open.
    /// </summary>
    public static bool IsAnyEditing { get; private set; }

    /// <summary>
    /// True while this manager's editor is open.
    /// </summary>
    public bool IsEditing { get; private set; }

    /// <summary>
    /// id is the child's name and forms the PlayerPrefs keys. factory is the placement captured by
    /// CaptureControls.
    /// </summary>
    private struct ControlEntry {

        public RectTransform rect;
        public string id;
        public Placement factory;

    }

    /// <summary>
    /// Every RectTransform field needed to put a control back exactly, not only its position.
    /// </summary>
    private struct Placement {

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 anchoredPosition;
        public Vector2 pivot;
        public Vector2 sizeDelta;

    }

    private void Awake() {

        if (!controlsContainer) {

            RCCP_MobileInputs inputs = RCCP_MobileInputs.Instance;

            if (inputs && inputs.mobileCanvas)
                controlsContainer = inputs.mobileCanvas.transform as RectTransform;

        }

        if (!controlsContainer) {

            Debug.LogWarning("RCCP: '" + name + "' has no controls container assigned and none could be found. Mobile control layout editing is disabled.", this);
            return;

        }

        // Runs before Start's LoadLayout, so factory holds the placement authored in the scene,
        // not a saved one.
        CaptureControls();

        if (controls.Count == 0)
            Debug.LogWarning("RCCP: '" + name + "' found no movable mobile controls under '" + controlsContainer.name + "'. Movable controls must be direct children carrying RCCP_UIController, RCCP_UI_Joystick, or RCCP_UI_SteeringWheelController.", this);

        if (editorOverlay && editorOverlay.activeSelf)
            editorOverlay.SetActive(false);

    }

    private void Start() {

        // Does nothing while the container still measures zero. Start then records that size, and
        // Update reloads once the layout pass gives a real size.
        LoadLayout();

        if (controlsContainer)
            lastContainerSize = controlsContainer.rect.size;

    }

    private void Update() {

        if (!controlsContainer)
            return;

        // Container resized, for example the game view resizing, so keep the controls inside it.
        Vector2 size = controlsContainer.rect.size;

        if (IsEditing) {

            // Follows a change of the player vehicle while editing, so the new one is released too.
            RCCP_CarController current = RCCPSceneManager ? RCCPSceneManager.activePlayerVehicle : null;

            if (current != editedVehicle) {

                ReleaseVehicle();
                AcquireVehicle(current);

            }

            // Re-applies each control's current spot instead of loading the saved layout, so
            // unsaved drags survive the resize.
            if (size != lastContainerSize) {

                lastContainerSize = size;

                for (int i = 0; i < controls.Count; i++) {

                    if (controls[i].rect)
                        ApplyNormalized(controls[i].rect, GetNormalized(controls[i].rect));

                }

            }

        } else {

            if (size != lastContainerSize) {

                lastContainerSize = size;
                // Outside the editor the saved layout is the source of truth, so it is read again
                // at the new size.
                LoadLayout();

            }

        }

    }

    private void OnDisable() {

        // Disabling the manager counts as closing the editor, not cancelling, so changes are
        // saved.
        if (IsEditing)
            EndEdit(true);

    }

    /// <summary>
    /// Captures the factory placement of every movable control under the container. Called on awake and whenever
    /// the controls should be re-scanned.
    /// </summary>
    public void CaptureControls() {

        controls.Clear();

        if (!controlsContainer)
            return;

        // On a duplicate name the first child wins and later ones are left unmanaged.
        HashSet<string> seenNames = new HashSet<string>();

        for (int i = 0; i < controlsContainer.childCount; i++) {

            RectTransform child = controlsContainer.GetChild(i) as RectTransform;

            if (!child)
                continue;

            if (!IsMovableControl(child))
                continue;

            // Controls are saved by name, two children with one name would share one saved position.
            if (!seenNames.Add(child.name)) {

                Debug.LogWarning("RCCP: two mobile controls under '" + controlsContainer.name + "' are both named '" + child.name + "'. Layout is stored per name, so they would share one saved position. Rename one of them.", child);
                continue;

            }

            ControlEntry entry;

            entry.rect = child;
            entry.id = child.name;
            entry.factory = Capture(child);

            controls.Add(entry);

        }

    }

    private static Placement Capture(RectTransform rect) {

        Placement placement;

        placement.anchorMin = rect.anchorMin;
        placement.anchorMax = rect.anchorMax;
        placement.anchoredPosition = rect.anchoredPosition;
        placement.pivot = rect.pivot;
        placement.sizeDelta = rect.sizeDelta;

        return placement;

    }

    private static void Restore(RectTransform rect, Placement placement) {

        rect.anchorMin = placement.anchorMin;
        rect.anchorMax = placement.anchorMax;
        rect.pivot = placement.pivot;
        rect.sizeDelta = placement.sizeDelta;
        // Assigned last, after the anchors, pivot and size it is measured against.
        rect.anchoredPosition = placement.anchoredPosition;

    }

    /// <summary>
    /// Only direct children of the container carrying one of these three components count.
    /// </summary>
    private static bool IsMovableControl(RectTransform child) {

        if (child.GetComponent<RCCP_UIController>())
            return true;

        if (child.GetComponent<RCCP_UI_Joystick>())
            return true;

        if (child.GetComponent<RCCP_UI_SteeringWheelController>())
            return true;

        return false;

    }

    /// <summary>
    /// True once the container has been laid out with a measurable size, a stretching container reports zero until
    /// the canvas layout pass so saving then would store identical normalized positions at every size.
    /// </summary>
    private bool ContainerIsMeasurable() {

        return controlsContainer && controlsContainer.rect.width > 0f && controlsContainer.rect.height > 0f;

    }

    /// <summary>
    /// Toggles the edit mode.
    /// </summary>
    public void ToggleEditMode() {

        if (IsEditing)
            ExitEditMode();
        else
            EnterEditMode();

    }

    /// <summary>
    /// Opens the editor, the vehicle is released for the session.
    /// </summary>
    public void EnterEditMode() {

        if (IsEditing || !controlsContainer || controls.Count == 0)
            return;

        if (!isActiveAndEnabled) {

            Debug.LogWarning("RCCP: cannot open the mobile control layout editor while '" + name + "' is inactive or disabled.", this);
            return;

        }

        IsEditing = true;
        IsAnyEditing = true;
        dirty = false;

        // The container is switched on so the controls can be dragged. EndEdit does not switch it
        // back off.
        if (!controlsContainer.gameObject.activeSelf)
            controlsContainer.gameObject.SetActive(true);

        AcquireVehicle(RCCPSceneManager ? RCCPSceneManager.activePlayerVehicle : null);

        RCCP_MobileInputs mobileInputs = RCCP_MobileInputs.Instance;

        if (mobileInputs) {

            // Zeroed before the component is disabled, so no throttle, steering or brake stays
            // held while editing.
            mobileInputs.throttleInput = 0f;
            mobileInputs.steerInput = 0f;
            mobileInputs.brakeInput = 0f;
            mobileInputs.ebrakeInput = 0f;
            mobileInputs.nosInput = 0f;

            Suspend(mobileInputs);

        }

        sessionSnapshot = new Placement[controls.Count];
        controlActiveOnEnter = new bool[controls.Count];

        for (int i = 0; i < controls.Count; i++) {

            RectTransform rect = controls[i].rect;

            if (!rect)
                continue;

            sessionSnapshot[i] = Capture(rect);

            controlActiveOnEnter[i] = rect.gameObject.activeSelf;

            // Inactive controls are switched on so they can be placed. The call after the loop
            // hides the steering controls that don't belong to the current mode.
            if (!rect.gameObject.activeSelf)
                rect.gameObject.SetActive(true);
            // Input components and EventTrigger are disabled so a touch drags the control instead
            // of driving. Suspend records only the ones it turned off.
            Suspend(rect.GetComponent<RCCP_UIController>());
            Suspend(rect.GetComponent<RCCP_UI_Joystick>());
            Suspend(rect.GetComponent<RCCP_UI_SteeringWheelController>());
            Suspend(rect.GetComponent<UnityEngine.EventSystems.EventTrigger>());

            RCCP_UI_DraggableControl dragger = rect.GetComponent<RCCP_UI_DraggableControl>();

            // Added on first use and then kept. On exit it is only disabled and is reused next
            // time.
            if (!dragger)
                dragger = rect.gameObject.AddComponent<RCCP_UI_DraggableControl>();

            dragger.Initialize(this);
            dragger.enabled = true;

            if (!draggers.Contains(dragger))
                draggers.Add(dragger);

        }

        ApplySteeringVisibilityForCurrentMode(mobileInputs);

        if (hideWhileEditing != null && hideWhileEditing.Length > 0) {

            hiddenPreviousState = new bool[hideWhileEditing.Length];

            for (int i = 0; i < hideWhileEditing.Length; i++) {

                if (!hideWhileEditing[i])
                    continue;

                // Remembered before hiding, so EndEdit restores exactly what was visible.
                hiddenPreviousState[i] = hideWhileEditing[i].activeSelf;
                hideWhileEditing[i].SetActive(false);

            }

        }

        if (editorOverlay)
            editorOverlay.SetActive(true);

    }

    private void ApplySteeringVisibilityForCurrentMode(RCCP_MobileInputs mobileInputs) {

        if (!mobileInputs || RCCPSettings == null)
            return;

        RCCP_Settings.MobileController controllerInput = RCCPSettings.mobileController;

        bool touchScreen = controllerInput == RCCP_Settings.MobileController.TouchScreen;
        bool steeringWheel = controllerInput == RCCP_Settings.MobileController.SteeringWheel;
        bool joystick = controllerInput == RCCP_Settings.MobileController.Joystick;

        if (mobileInputs.left)
            mobileInputs.left.gameObject.SetActive(touchScreen);

        if (mobileInputs.right)
            mobileInputs.right.gameObject.SetActive(touchScreen);

        if (mobileInputs.steeringWheel)
            mobileInputs.steeringWheel.gameObject.SetActive(steeringWheel);

        if (mobileInputs.joystick)
            mobileInputs.joystick.gameObject.SetActive(joystick);

    }

    /// <summary>
    /// Closes the editor, saving unless the last action was a restore to defaults.
    /// </summary>
    public void ExitEditMode() {

        EndEdit(true);

    }

    /// <summary>
    /// Closes the editor and reverts every control to what it was when the editor opened, no disk write happens.
    /// </summary>
    public void CancelEditMode() {

        if (!IsEditing)
            return;

        // Positions are reverted first. EndEdit(false) then skips saving.
        if (sessionSnapshot != null) {

            for (int i = 0; i < controls.Count && i < sessionSnapshot.Length; i++) {

                if (controls[i].rect)
                    Restore(controls[i].rect, sessionSnapshot[i]);

            }

        }

        EndEdit(false);

    }

    private void EndEdit(bool save) {

        if (!IsEditing || endingEdit)
            return;

        endingEdit = true;
        // Cleared up front, so an OnDisable fired by the SetActive calls below returns at once.
        IsEditing = false;
        IsAnyEditing = false;

        // Never overwrite a saved layout with a half-laid-out container.
        if (save && dirty && ContainerIsMeasurable())
            SaveLayout();

        // Disables the draggers before the suspended behaviours come back.
        for (int i = 0; i < draggers.Count; i++) {

            if (draggers[i])
                draggers[i].enabled = false;

        }

        for (int i = 0; i < suspended.Count; i++) {

            if (suspended[i])
                suspended[i].enabled = true;

        }

        // Emptied so the next session only re-enables what it suspends itself.
        suspended.Clear();

        if (controlActiveOnEnter != null) {

            for (int i = 0; i < controls.Count && i < controlActiveOnEnter.Length; i++) {

                if (controls[i].rect)
                    controls[i].rect.gameObject.SetActive(controlActiveOnEnter[i]);

            }

        }

        if (hideWhileEditing != null && hiddenPreviousState != null) {

            for (int i = 0; i < hideWhileEditing.Length && i < hiddenPreviousState.Length; i++) {

                if (hideWhileEditing[i])
                    hideWhileEditing[i].SetActive(hiddenPreviousState[i]);

            }

        }

        hiddenPreviousState = null;
        controlActiveOnEnter = null;
        sessionSnapshot = null;

        if (editorOverlay)
            editorOverlay.SetActive(false);

        // Done last, after the inputs are back on, so the vehicle regains control with its input
        // components already enabled.
        ReleaseVehicle();

        dirty = false;
        endingEdit = false;

    }

    /// <summary>
    /// Releases the local vehicle so the virtual inputs running during editing do not drive it around.
    /// </summary>
    private void AcquireVehicle(RCCP_CarController vehicle) {

        // Stored even when null, so Update can tell when the player vehicle changes.
        editedVehicle = vehicle;

        // Only restore control if it was actually released, a vehicle can already be uncontrolled.
        restoreControlOnExit = vehicle && vehicle.canControl;

        if (restoreControlOnExit)
            RCCP.SetControl(vehicle, false);

    }

    private void ReleaseVehicle() {

        // Gives control back only if this manager took it and it is still off.
        if (restoreControlOnExit && editedVehicle && !editedVehicle.canControl)
            RCCP.SetControl(editedVehicle, true);

        editedVehicle = null;
        restoreControlOnExit = false;

    }

    private void Suspend(Behaviour behaviour) {

        if (!behaviour)
            return;

        // Already-disabled behaviours are not recorded, so EndEdit never enables something that
        // was off before editing.
        if (!behaviour.enabled)
            return;

        behaviour.enabled = false;
        suspended.Add(behaviour);

    }

    /// <summary>
    /// Normalized position of the control's pivot inside the container, 0..1 on both axes.
    /// </summary>
    public Vector2 GetNormalized(RectTransform rect) {

        if (!rect || !controlsContainer)
            return new Vector2(0.5f, 0.5f);

        Rect containerRect = controlsContainer.rect;
        // localPosition is the pivot in the parent's space, which matches the container because
        // controls are its direct children. With xMin -960, width 1920 and local.x 480, x is (480
        // + 960) / 1920 = 0.75.
        Vector2 local = rect.localPosition;

        return new Vector2(
            containerRect.width > 0f ? (local.x - containerRect.xMin) / containerRect.width : 0.5f,
            containerRect.height > 0f ? (local.y - containerRect.yMin) / containerRect.height : 0.5f);

    }

    /// <summary>
    /// Clamps a normalized position so the control stays fully inside the container with at least edgePadding
    /// between its rect and every edge. When the control is larger than the container, it is centered instead.
    /// </summary>
    public Vector2 ClampNormalized(RectTransform rect, Vector2 normalized) {

        if (!rect || !controlsContainer)
            return normalized;

        Rect containerRect = controlsContainer.rect;

        // Abs keeps a mirrored control from flipping the bounds.
        Vector2 scale = new Vector2(Mathf.Abs(rect.localScale.x), Mathf.Abs(rect.localScale.y));
        Vector2 size = new Vector2(rect.rect.width * scale.x, rect.rect.height * scale.y);
        Vector2 pivot = rect.pivot;

        if (containerRect.width > 0f) {

            // A 200-wide control with pivot 0.5, padding 12, in a 1920-wide container gives minX
            // (12 + 100) / 1920 ≈ 0.058 and maxX ≈ 0.942.
            float minX = (edgePadding + pivot.x * size.x) / containerRect.width;
            float maxX = 1f - (edgePadding + (1f - pivot.x) * size.x) / containerRect.width;

            // If the control plus padding is wider than the container, minX exceeds maxX and it is
            // centered between them.
            normalized.x = minX <= maxX ? Mathf.Clamp(normalized.x, minX, maxX) : (minX + maxX) * 0.5f;

        }

        if (containerRect.height > 0f) {

            float minY = (edgePadding + pivot.y * size.y) / containerRect.height;
            float maxY = 1f - (edgePadding + (1f - pivot.y) * size.y) / containerRect.height;

            normalized.y = minY <= maxY ? Mathf.Clamp(normalized.y, minY, maxY) : (minY + maxY) * 0.5f;

        }

        return normalized;

    }

    /// <summary>
    /// Anchor placement for a normalized position, pinned to the nearest edge, center strip or corner of the
    /// container so the control keeps its corner after the container resizes.
    /// </summary>
    public static Vector2 AnchorForNormalized(Vector2 normalized) {

        // Thirds: x 0.2 anchors left, 0.5 center, 0.8 right.
        float x = normalized.x < 1f / 3f ? 0f : normalized.x > 2f / 3f ? 1f : 0.5f;
        float y = normalized.y < 1f / 3f ? 0f : normalized.y > 2f / 3f ? 1f : 0.5f;

        return new Vector2(x, y);

    }

    /// <summary>
    /// Positions the control at a normalized spot, clamped to stay inside the container.
    /// </summary>
    public void ApplyNormalized(RectTransform rect, Vector2 normalized) {

        if (!rect || !controlsContainer)
            return;

        // Read before the anchors change. With anchorMin equal to anchorMax, sizeDelta becomes the
        // real size, so a stretched control keeps its size.
        Vector2 size = rect.rect.size;

        Rect containerRect = controlsContainer.rect;

        normalized = ClampNormalized(rect, normalized);

        Vector2 anchor = AnchorForNormalized(normalized);

        rect.anchorMin = anchor;
        rect.anchorMax = anchor;
        rect.sizeDelta = size;
        // An offset from the single anchor point. Normalized 0.8 with anchor 1 in a 1920-wide
        // container gives -384, i.e. 384 units left of the right edge.
        rect.anchoredPosition = new Vector2((normalized.x - anchor.x) * containerRect.width, (normalized.y - anchor.y) * containerRect.height);

    }

    /// <summary>
    /// Moves an in-flight drag so the control's pivot sits at localPoint, clamped to the container.
    /// </summary>
    public void DragTo(RectTransform rect, Vector2 localPoint) {

        if (!rect || !controlsContainer)
            return;

        Rect containerRect = controlsContainer.rect;

        if (containerRect.width <= 0f || containerRect.height <= 0f)
            return;

        Vector2 normalized = new Vector2((localPoint.x - containerRect.xMin) / containerRect.width, (localPoint.y - containerRect.yMin) / containerRect.height);

        normalized = ClampNormalized(rect, normalized);

        // The point anchoredPosition is measured from when the anchors differ. The current anchors
        // are kept mid-drag, and CommitDrag re-anchors on release.
        Vector2 anchorOrigin = new Vector2(rect.anchorMin.x + rect.pivot.x * (rect.anchorMax.x - rect.anchorMin.x), rect.anchorMin.y + rect.pivot.y * (rect.anchorMax.y - rect.anchorMin.y));

        rect.anchoredPosition = new Vector2((normalized.x - anchorOrigin.x) * containerRect.width, (normalized.y - anchorOrigin.y) * containerRect.height);

    }

    /// <summary>
    /// Ends an in-flight drag, pins the anchors to the dropped position and flags the layout unsaved.
    /// </summary>
    public void CommitDrag(RectTransform rect) {

        if (!rect)
            return;

        ApplyNormalized(rect, GetNormalized(rect));
        // Only this marks the layout for saving on exit.
        dirty = true;

    }

    /// <summary>
    /// Writes every control's normalized position into PlayerPrefs.
    /// </summary>
    public void SaveLayout() {

        // A zero-size container would store the same normalized spot at every size.
        if (!ContainerIsMeasurable())
            return;

        for (int i = 0; i < controls.Count; i++) {

            RectTransform rect = controls[i].rect;

            if (!rect)
                continue;

            Vector2 normalized = GetNormalized(rect);

            PlayerPrefs.SetFloat(prefPrefix + controls[i].id + "_x", normalized.x);
            PlayerPrefs.SetFloat(prefPrefix + controls[i].id + "_y", normalized.y);

        }

        // The version key is written after the positions. LoadLayout treats its absence as no
        // saved layout.
        PlayerPrefs.SetInt(versionKey, LayoutVersion);
        PlayerPrefs.Save();

    }

    /// <summary>
    /// Applies the saved layout, falling back to the factory positions for anything missing.
    /// </summary>
    public void LoadLayout() {

        if (!ContainerIsMeasurable())
            return;

        // With nothing saved, the controls keep their current placement.
        if (!PlayerPrefs.HasKey(versionKey))
            return;

        if (PlayerPrefs.GetInt(versionKey, 0) != LayoutVersion) {

            // A layout saved with another version is wiped rather than read.
            ClearSaved();
            return;

        }

        for (int i = 0; i < controls.Count; i++) {

            RectTransform rect = controls[i].rect;

            if (!rect)
                continue;

            string keyX = prefPrefix + controls[i].id + "_x";
            string keyY = prefPrefix + controls[i].id + "_y";

            // A control is moved only when both axes were saved.
            if (PlayerPrefs.HasKey(keyX) && PlayerPrefs.HasKey(keyY))
                ApplyNormalized(rect, new Vector2(PlayerPrefs.GetFloat(keyX), PlayerPrefs.GetFloat(keyY)));

        }

    }

    /// <summary>
    /// Puts every control back to its factory position and forgets the saved layout.
    /// </summary>
    public void RestoreDefaults() {

        for (int i = 0; i < controls.Count; i++) {

            if (controls[i].rect)
                Restore(controls[i].rect, controls[i].factory);

        }

        // Writes to disk at once. A later cancel reverts to defaults, and the old saved layout is
        // already gone.
        ClearSaved();
        dirty = false;

        // Refreshes the session snapshot, a later cancel then reverts to defaults rather than before them.
        if (sessionSnapshot != null) {

            for (int i = 0; i < controls.Count && i < sessionSnapshot.Length; i++)
                sessionSnapshot[i] = controls[i].factory;

        }

    }

    private void ClearSaved() {

        for (int i = 0; i < controls.Count; i++) {

            PlayerPrefs.DeleteKey(prefPrefix + controls[i].id + "_x");
            PlayerPrefs.DeleteKey(prefPrefix + controls[i].id + "_y");

        }

        PlayerPrefs.DeleteKey(versionKey);
        PlayerPrefs.Save();

    }

}
