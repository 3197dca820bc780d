using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Shows a loading panel while the demo's vehicle warm-up pass runs, and exposes the pass's
/// progress so it can drive a progress bar and label.
///
/// This component only observes RCCP_CarSelectionExample's onWarmUpCompleted event and reads
/// its public warm-up state and progress properties.
///
/// Setup (one-time, in either selection scene):
///   1. Assign an Image whose Image Type is 'Filled' to 'progressFill'.
///   2. Optionally assign a TMP label to 'progressLabel'.
///   3. Add this component to the panel; it finds 'RCCP_CarSelectionExample' automatically, or
///      assign 'carSelection' explicitly.
/// </summary>
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/Misc/RCCP Vehicle Selection Loading")]
public class RCCP_UI_VehicleSelectionLoading : RCCP_GenericComponent {

    [Tooltip("Selection manager to observe. Found automatically in the scene when left empty.")]
    public RCCP_CarSelectionExample carSelection;

    [Tooltip("Panel shown during the warm-up and hidden when it completes.")]
    public GameObject loadingPanel;

    [Tooltip("Progress bar fill Image. Its Image Type must be 'Filled' for fillAmount to have any effect.")]
    public Image progressFill;

    [Tooltip("Optional progress label.")]
    public TextMeshProUGUI progressLabel;

    [Tooltip("Label format string. {0} is replaced with the whole-number percentage.")]
    public string labelFormat = "Preparing vehicles...  {0}%";

    [Tooltip("Raised once the warm-up completes and the panel has been hidden.")]
    public UnityEvent onLoadingFinished = new UnityEvent();

    bool subscribed = false;

    void OnEnable() {

        // The scene lookup runs on each enable while the field is empty; an assigned manager is
        // kept as is.
        if (carSelection == null)
            carSelection = FindAnyObjectByType<RCCP_CarSelectionExample>();

        if (carSelection == null) {
            Debug.LogWarning("RCCP_UI_VehicleSelectionLoading on '" + name + "' found no RCCP_CarSelectionExample in the scene. The loading panel will stay hidden.");
            return;
        }

        // The listener is added only when the event exists, and the flag records it so OnDisable
        // removes only what was added here.
        if (carSelection.onWarmUpCompleted != null) {
            carSelection.onWarmUpCompleted.AddListener(HandleWarmUpCompleted);
            subscribed = true;
        }

    }

    void OnDisable() {

        if (subscribed && carSelection != null && carSelection.onWarmUpCompleted != null)
            carSelection.onWarmUpCompleted.RemoveListener(HandleWarmUpCompleted);

        subscribed = false;

    }

    void Update() {

        if (carSelection == null)
            return;

        bool warmingUp = carSelection.IsWarmingUp;

        // Visibility is driven by the selection manager's warm-up state every frame, so the
        // panel stays hidden outside the warm-up phase.
        if (loadingPanel != null && loadingPanel.activeSelf != warmingUp)
            loadingPanel.SetActive(warmingUp);

        if (!warmingUp)
            return;

        // Progress is used directly as the fill fraction; for the label, 0.456 shows "46%", and
        // RoundToInt rounds halves to even, so 0.125 shows "12%".
        float value = carSelection.WarmUpProgress;

        if (progressFill != null)
            progressFill.fillAmount = value;

        if (progressLabel != null)
            progressLabel.text = string.Format(labelFormat, Mathf.RoundToInt(value * 100f));

    }

    /// <summary>
    /// The panel is hidden as soon as the event fires, without waiting for the next Update;
    /// afterwards Update still sets visibility from IsWarmingUp.
    /// </summary>
    void HandleWarmUpCompleted() {

        if (loadingPanel != null)
            loadingPanel.SetActive(false);

        // Listeners run after the panel is hidden, so they see it already closed.
        if (onLoadingFinished != null)
            onLoadingFinished.Invoke();

    }

}
