/*
 * Fades a panel's CanvasGroup alpha in each time the object is enabled, and fades it out before
 * disabling it. Both ramps use unscaled time, so they still run while Time.timeScale is zero.
 * Awake captures the authored alpha as the fade-in target. Each start stops the other coroutine,
 * and the fade-out begins from the current alpha, so closing during a fade-in continues without a
 * jump.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
[AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro/UI/RCCP UI Page Fader")]
public class RCCP_UI_PageFader : MonoBehaviour {

    private CanvasGroup canvasGroup;
    private float defAlpha;

    [Tooltip("Duration of the fade-in animation in seconds.")]
    [Range(0.05f, 1f)] public float duration = 0.2f;

    private void Awake() {

        TryGetComponent(out canvasGroup);
        // Captured only once, so the 0 alpha left by a fade-out does not replace it, and each
        // later fade-in still ends at the authored value.
        defAlpha = canvasGroup.alpha;

    }

    private void OnEnable() {

        if (canvasGroup == null)
            TryGetComponent(out canvasGroup);

        StopAllCoroutines();
        StartCoroutine(FadeIn());

    }

    private System.Collections.IEnumerator FadeIn() {

        canvasGroup.alpha = 0f;
        float elapsed = 0f;
        while (elapsed < duration) {
            elapsed += Time.unscaledDeltaTime;
            canvasGroup.alpha = Mathf.Lerp(0f, defAlpha, Mathf.Clamp01(elapsed / duration));
            yield return null;
        }

        // The ramp goes from 0 to the captured alpha, so a panel authored
        // below 1 ends at its own alpha without a jump.
        canvasGroup.alpha = defAlpha;

    }

    public void FadeOutAndDisable() {

        // An inactive object cannot run coroutines, so the panel is disabled at once.
        if (!gameObject.activeInHierarchy) {

            gameObject.SetActive(false);
            return;

        }

        if (canvasGroup == null)
            TryGetComponent(out canvasGroup);

        StopAllCoroutines();
        StartCoroutine(FadeOut());

    }

    private System.Collections.IEnumerator FadeOut() {

        float startAlpha = canvasGroup.alpha;
        float elapsed = 0f;

        while (elapsed < duration) {

            elapsed += Time.unscaledDeltaTime;

            canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, Mathf.Clamp01(elapsed / duration));
            yield return null;

        }

        canvasGroup.alpha = 0f;
        gameObject.SetActive(false);

    }

}
