using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Stops a full-screen UI layer from drawing under the phone notch, Dynamic Island and home-indicator.
///
/// The rect is anchored to the screen's safe area while keeping the offsets authored in the inspector. When no
/// safe area is reported, the full screen is used.
/// </summary>
[AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro/UI/Mobile/RCCP UI Mobile Safe Area")]
[RequireComponent(typeof(RectTransform))]
[DisallowMultipleComponent]
public class RCCP_UI_MobileSafeArea : MonoBehaviour {

    /// <summary>
    /// Apply the left / right safe area insets. Disable to keep the full screen width.
    /// </summary>
    [Tooltip("Apply the left / right safe area insets. Disable to keep the full screen width.")]
    public bool applyHorizontal = true;

    /// <summary>
    /// Apply the top / bottom safe area insets. Disable to keep the full screen height.
    /// </summary>
    [Tooltip("Apply the top / bottom safe area insets. Disable to keep the full screen height.")]
    public bool applyVertical = true;

    /// <summary>
    /// Additional inset applied to every edge, in screen pixels, on top of the reported safe area.
    /// </summary>
    [Tooltip("Additional inset applied to every edge, in screen pixels, on top of the reported safe area.")]
    [Min(0f)]
    public float extraPadding = 0f;

    Rect lastSafeArea = Rect.zero;
    Vector2Int lastScreenSize = Vector2Int.zero;
    ScreenOrientation lastOrientation = ScreenOrientation.AutoRotation;

    RectTransform rectTransformCached;

    Vector2 authoredOffsetMin;
    Vector2 authoredOffsetMax;
    bool authoredCaptured = false;
    bool applied = false;

    private void Awake() {

        rectTransformCached = transform as RectTransform;

        if (rectTransformCached && !authoredCaptured) {

            // The inspector-authored offsets, kept on top of the safe area anchors.
            authoredOffsetMin = rectTransformCached.offsetMin;
            // Captured once, before any apply changes the rect, so later applies keep the authored
            // values.
            authoredOffsetMax = rectTransformCached.offsetMax;
            authoredCaptured = true;

        }

    }

    private void OnEnable() {

        Apply(true);

    }

    private void Update() {

        Apply(false);

    }

    /// <summary>
    /// Applies the current safe area. Unless forced, nothing is done while the safe area, screen size and
    /// orientation are unchanged since the last apply.
    /// </summary>
    public void Apply(bool force) {

        if (!rectTransformCached)
            rectTransformCached = transform as RectTransform;

        if (!rectTransformCached)
            return;

        if (!authoredCaptured) {

            authoredOffsetMin = rectTransformCached.offsetMin;
            authoredOffsetMax = rectTransformCached.offsetMax;
            authoredCaptured = true;

        }

        Rect safeArea = Screen.safeArea;
        Vector2Int screenSize = new Vector2Int(Screen.width, Screen.height);

        // Cheap per-frame check. Only a change in safe area, screen size or orientation re-anchors
        // the rect.
        if (!force && applied && safeArea == lastSafeArea && screenSize == lastScreenSize && Screen.orientation == lastOrientation)
            return;

        // Guards the divisions below.
        if (screenSize.x <= 0 || screenSize.y <= 0)
            return;

        // No safe area reported, so the full screen is used.
        if (safeArea.width <= 0f || safeArea.height <= 0f)
            safeArea = new Rect(0f, 0f, screenSize.x, screenSize.y);

        if (extraPadding > 0f) {

            // Padding is capped so at least one pixel remains. With height 100 and padding 60 the
            // inset is (100 - 1) / 2 = 49.5, leaving 1 pixel.
            float insetLeftRight = Mathf.Min(extraPadding, Mathf.Max(0f, (safeArea.width - 1f) * 0.5f));
            float insetBottomTop = Mathf.Min(extraPadding, Mathf.Max(0f, (safeArea.height - 1f) * 0.5f));

            safeArea = new Rect(safeArea.x + insetLeftRight, safeArea.y + insetBottomTop, safeArea.width - (insetLeftRight * 2f), safeArea.height - (insetBottomTop * 2f));

        }

        // Anchors are screen fractions. A 2400-wide screen with safe x from 132 to 2268 gives
        // 0.055 to 0.945.
        Vector2 fractionMin = new Vector2(safeArea.xMin / screenSize.x, safeArea.yMin / screenSize.y);
        Vector2 fractionMax = new Vector2(safeArea.xMax / screenSize.x, safeArea.yMax / screenSize.y);

        if (!applyHorizontal) {

            fractionMin.x = 0f;
            fractionMax.x = 1f;

        }

        if (!applyVertical) {

            fractionMin.y = 0f;
            fractionMax.y = 1f;

        }

        fractionMin.x = Mathf.Clamp01(fractionMin.x);
        fractionMin.y = Mathf.Clamp01(fractionMin.y);
        fractionMax.x = Mathf.Clamp01(fractionMax.x);
        fractionMax.y = Mathf.Clamp01(fractionMax.y);

        // A collapsed or inverted area is skipped, and the previous anchors stay.
        if (fractionMin.x >= fractionMax.x || fractionMin.y >= fractionMax.y)
            return;

        rectTransformCached.anchorMin = fractionMin;
        rectTransformCached.anchorMax = fractionMax;
        // Reset to the authored values, so each apply starts from them instead of adding to the
        // last result.
        rectTransformCached.offsetMin = authoredOffsetMin;
        rectTransformCached.offsetMax = authoredOffsetMax;

        // The raw Screen.safeArea is stored, not the padded one, so the check near the top matches
        // on the next frame.
        lastSafeArea = Screen.safeArea;
        lastScreenSize = screenSize;
        lastOrientation = Screen.orientation;
        applied = true;

    }

}
