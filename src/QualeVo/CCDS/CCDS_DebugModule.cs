/*
 * Provides the shared lifecycle and runtime UI-building helpers for the tabs of a debug panel. The
 * owning CCDS_DebugPanel calls Initialize, which stores the panel, hides the content and then runs
 * the OnInitialize hook. After that, OnTabChanged shows or hides the content and fires the
 * activation or deactivation hook. Update forwards to OnModuleUpdate only while the tab is
 * selected and the panel is visible, so subclasses put per-frame work there. CreateButton,
 * CreateLabel and CreateSlider build plain UI objects under a given parent with fixed sizes and
 * colors.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Base class for all debug panel modules.
    /// Each module represents a tab/section in the debug panel.
    /// Provides standard UI creation helpers and lifecycle methods.
    /// </summary>
    public abstract class CCDS_DebugModule : MonoBehaviour
    {

        /// <summary>
        /// Name displayed in the tab button.
        /// </summary>
        [Tooltip("Name displayed in the tab button.")]
        public string moduleName = "Module";
        /// <summary>
        /// Optional icon for the module tab.
        /// </summary>
        [Tooltip("Optional icon for the module tab.")]
        public Sprite moduleIcon;
        /// <summary>
        /// GameObject containing all UI elements for this module.
        /// </summary>
        [Tooltip("GameObject containing all UI elements for this module.")]
        public GameObject contentPanel;

        /// <summary>
        /// Reference to the main debug panel that owns this module. Assigned automatically during Initialize.
        /// </summary>
        [Tooltip("Reference to the main debug panel that owns this module. Assigned automatically during Initialize.")]
        public CCDS_DebugPanel debugPanel;
        /// <summary>
        /// Set only by OnTabChanged; Update uses it so that an unselected tab does no per-frame
        /// work.
        /// </summary>
        protected bool isActive = false;

        /// <summary>
        /// Content starts hidden whatever its scene state, so a module shows only once
        /// OnTabChanged(true) selects it.
        /// </summary>
        public virtual void Initialize(CCDS_DebugPanel panel)
        {
            debugPanel = panel;

            // Hide content panel initially
            if (contentPanel != null)
                contentPanel.SetActive(false);

            // The panel is already stored when this hook runs, so subclass setup can use
            // debugPanel.
            OnInitialize();
        }

        protected virtual void OnInitialize()
        {

        }

        public virtual void OnVisibilityChanged(bool visible)
        {

        }

        public virtual void OnTabChanged(bool selected)
        {
            isActive = selected;

            if (contentPanel != null)
                contentPanel.SetActive(selected);

            // These hooks run after the content panel has been toggled, so an activation hook
            // finds its UI already active.
            if (selected)
                OnModuleActivated();
            else
                OnModuleDeactivated();
        }

        protected virtual void OnModuleActivated()
        {

        }

        protected virtual void OnModuleDeactivated()
        {

        }

        protected virtual void Update()
        {
            // All three conditions must hold; a null debugPanel, as before Initialize, blocks
            // updates entirely.
            if (isActive && debugPanel != null && debugPanel.isVisible)
            {
                OnModuleUpdate();
            }
        }

        protected virtual void OnModuleUpdate()
        {

        }

        /// <summary>
        /// Adding Image turns the new object's Transform into a RectTransform, since Image requires
        /// one. That is why GetComponent&lt;RectTransform&gt; below finds it. A null action leaves
        /// the button with no listener.
        /// </summary>
        protected Button CreateButton(Transform parent, string text, System.Action action)
        {
            GameObject btnObj = new GameObject(text + "_Button");
            btnObj.transform.SetParent(parent);

            var btn = btnObj.AddComponent<Button>();
            var image = btnObj.AddComponent<Image>();

            image.color = new Color(0.2f, 0.2f, 0.2f, 1f);

            GameObject textObj = new GameObject("Text");
            textObj.transform.SetParent(btnObj.transform);

            var text_comp = textObj.AddComponent<TextMeshProUGUI>();

            text_comp.text = text;
            text_comp.fontSize = 14;
            text_comp.alignment = TextAlignmentOptions.Center;

            var rect = btnObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(150, 30);

            var textRect = textObj.GetComponent<RectTransform>();
            // Anchors of 0 to 1 with a zero sizeDelta and position stretch the text to exactly
            // fill the 150 by 30 button.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.sizeDelta = Vector2.zero;
            textRect.anchoredPosition = Vector2.zero;

            if (action != null)
                btn.onClick.AddListener(() => action());

            return btn;
        }

        /// <summary>
        /// The object is named from the text plus "_Label", and the label is white, 20 high and 200
        /// wide.
        /// </summary>
        protected TextMeshProUGUI CreateLabel(Transform parent, string text)
        {
            GameObject labelObj = new GameObject(text + "_Label");
            labelObj.transform.SetParent(parent);

            var label = labelObj.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 12;
            label.color = Color.white;

            var rect = labelObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(200, 20);

            return label;
        }

        protected Slider CreateSlider(Transform parent, float minValue, float maxValue, float currentValue, System.Action<float> onValueChanged)
        {
            GameObject sliderObj = new GameObject("Slider");
            sliderObj.transform.SetParent(parent);

            var slider = sliderObj.AddComponent<Slider>();

            // Slider clamps value into its range, so min and max must be set first. With the
            // default 0 to 1 range still in place, a currentValue of 5 would clamp to 1 and stay
            // there after max became 10.
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.value = currentValue;

            // Background
            GameObject background = new GameObject("Background");
            background.transform.SetParent(sliderObj.transform);

            var _background = background.AddComponent<Image>();

            _background.color = new Color(0.1f, 0.1f, 0.1f, 1f);

            // Fill Area
            GameObject fillArea = new GameObject("Fill Area");
            fillArea.transform.SetParent(sliderObj.transform);

            GameObject fill = new GameObject("Fill");
            fill.transform.SetParent(fillArea.transform);

            var _fill = fill.AddComponent<Image>();
            _fill.color = new Color(0.3f, 0.6f, 1f, 1f);

            // Handle Slide Area
            GameObject handleArea = new GameObject("Handle Slide Area");
            handleArea.transform.SetParent(sliderObj.transform);

            GameObject handle = new GameObject("Handle");
            handle.transform.SetParent(handleArea.transform);

            var _handle = handle.AddComponent<Image>();
            _handle.color = Color.white;

            // The handle image is the target graphic, so the slider's color transitions tint the
            // handle and not the background.
            slider.targetGraphic = _handle;

            var fillRect = fill.GetComponent<RectTransform>();
            slider.fillRect = fillRect;

            var handleRect = handle.GetComponent<RectTransform>();
            slider.handleRect = handleRect;

            var rect = sliderObj.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(200, 20);

            // A null callback leaves the slider with no listener; otherwise the callback receives
            // each new value.
            if (onValueChanged != null)
                slider.onValueChanged.AddListener((value) => onValueChanged(value));

            return slider;
        }
    }
}
