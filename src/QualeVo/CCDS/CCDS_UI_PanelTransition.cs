/*
 * Animates a UI panel into view each time it is enabled, and can fade it back out and deactivate
 * it after a delay. Awake records the RectTransform's scale and anchored position and, for fade
 * types, the CanvasGroup alpha. These originals are both the end point of every entry animation
 * and the values restored on disable. OnEnable resets to the originals and starts PlayTransition,
 * which places the panel at its start pose and eases it toward the originals over the set
 * duration. Once that finishes, AutoFadeOutRoutine may wait, run FadeOut and deactivate the
 * object, which runs OnDisable and restores the originals again.
 */
using System.Collections;
using UnityEngine;

namespace QualeVo.CCDS
{

    /// <summary>
    /// UI panel transition component with fade, scale, and slide animations.
    /// Supports smooth zoom in/out effects when panels are enabled or disabled.
    /// Includes optional auto fade out functionality.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/CCDS/UI/Animations/CCDS UI Panel Transition")]
    public class CCDS_UI_PanelTransition : ACCDS_Component
    {

        /// <summary>
        /// Open the first tab instead of remembering the last opened tab.
        /// Automatically resets to false after first use.
        /// </summary>
        [Tooltip("When enabled, editor will always open the first tab instead of remembering last selection. Auto-resets to false after first use.")]
        public bool firstTimeUsed = true;

        #region Enums

        /// <summary>
        /// Transition animation types.
        /// </summary>
        public enum TransitionType
        {
            None,       // No transition
            Fade,       // Alpha fade in
            Scale,      // Scale zoom in
            Slide,      // Slide animation
            FadeScale,  // Fade + Scale combined
            FadeSlide,  // Fade + Slide combined
            ScaleSlide, // Scale + Slide combined
            All         // Fade + Scale + Slide combined
        }

        /// <summary>
        /// Scale animation modes.
        /// </summary>
        public enum ScaleMode
        {
            ZoomIn,     // Zoom from 0 to 1
            Pop,        // Pop effect with overshoot (1.2 -> 1.0)
            Custom      // Custom start and target scale values
        }

        /// <summary>
        /// Direction for slide transition.
        /// </summary>
        public enum SlideDirection
        {
            Top,        // Slide from top
            Bottom,     // Slide from bottom
            Left,       // Slide from left
            Right       // Slide from right
        }

        #endregion

        #region Inspector Fields

        /// <summary>
        /// Selects which of fade, scale and slide are animated; NeedsFade, NeedsScale and
        /// NeedsSlide decode it. Awake reads it to decide whether a CanvasGroup is fetched or
        /// added, so switching to a fade type at runtime leaves canvasGroup null and the fade steps
        /// are skipped.
        /// </summary>
        [Tooltip("Type of transition effect to play.")]
        public TransitionType transitionType = TransitionType.Fade;

        /// <summary>
        /// Used by both the entry animation and FadeOut. At 0 the animation loops never run and the
        /// final values are applied at once, so no division by zero takes place.
        /// </summary>
        [Tooltip("Duration of the transition animation in seconds.")]
        public float duration = 0.3f;

        [Header("Fade Settings")]
        [Tooltip("Enable fade in effect. CanvasGroup will be auto-added if needed.")]
        public bool useFade = true;

        [Header("Scale Settings")]
        [Tooltip("Scale animation mode.")]
        public ScaleMode scaleMode = ScaleMode.Pop;

        /// <summary>
        /// In Custom mode both ends multiply originalScale. For example, 0.8 and 1 on a (2,2,2)
        /// panel animate from (1.6,1.6,1.6) to (2,2,2).
        /// </summary>
        [Tooltip("Custom start scale value (only used with Custom mode).")]
        public float customStartScale = 0.8f;

        [Tooltip("Custom target scale value (only used with Custom mode).")]
        public float customTargetScale = 1f;

        [Header("Slide Settings")]
        [Tooltip("Direction to slide from.")]
        public SlideDirection slideDirection = SlideDirection.Top;

        /// <summary>
        /// This is an offset in anchoredPosition units. The panel starts this far out on the chosen
        /// side and moves back to rest, so Top with 100 starts 100 units above.
        /// </summary>
        [Tooltip("Distance to slide in pixels.")]
        public float slideDistance = 100f;

        /// <summary>
        /// Takes effect only when Awake set up a CanvasGroup, that is for a fade type; otherwise
        /// PlayTransition never starts the fade-out.
        /// </summary>
        [Header("Auto Fade Out Settings")]
        [Tooltip("Auto fade out delay in seconds. Set to 0 to disable auto fade out.")]
        [Range(0f, 30f)]
        public float autoFadeOutDelay = 0f;

        /// <summary>
        /// Time.deltaTime is zero while Time.timeScale is zero, so with scaled time a paused game
        /// would freeze the animation. Unscaled time keeps it running during a pause.
        /// </summary>
        [Header("Timing Settings")]
        [Tooltip("Use unscaled time for animation. If true, animation will ignore Time.timeScale.")]
        public bool useUnscaledTime = true;

        #endregion

        #region Private Variables

        private CanvasGroup canvasGroup;
        private RectTransform rectTransform;
        private Vector3 originalScale;
        private Vector2 originalPosition;
        /// <summary>
        /// Stays 1 when no CanvasGroup is used.
        /// </summary>
        private float originalAlpha = 1f;
        private Coroutine transitionCoroutine;
        private Coroutine autoFadeOutCoroutine;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// The originals are captured only here, so scale or position changes made later by other
        /// code are overwritten on each enable and disable.
        /// </summary>
        void Awake()
        {
            rectTransform = GetComponent<RectTransform>();

            if (rectTransform != null)
            {
                originalScale = rectTransform.localScale;
                originalPosition = rectTransform.anchoredPosition;
            }

            // Setup canvas group for fade
            if (NeedsFade())
            {
                canvasGroup = GetComponent<CanvasGroup>();

                if (canvasGroup == null)
                {
                    canvasGroup = gameObject.AddComponent<CanvasGroup>();
                    CCDS.DebugLog("CanvasGroup component added to " + gameObject.name);
                }

                // A panel authored at 0.5 alpha fades in to 0.5, not to 1.
                originalAlpha = canvasGroup.alpha;
            }
        }

        void OnEnable()
        {
            // Stop any existing transition
            if (transitionCoroutine != null)
            {
                StopCoroutine(transitionCoroutine);
            }

            // Restores the resting pose first, so a None type still shows the originals and every
            // transition starts from consistent values.
            ResetToOriginalValues();

            if (transitionType != TransitionType.None)
            {
                transitionCoroutine = StartCoroutine(PlayTransition());
            }
        }

        void OnDisable()
        {
            // Stop transition when disabled
            if (transitionCoroutine != null)
            {
                StopCoroutine(transitionCoroutine);
                transitionCoroutine = null;
            }

            // Stop auto fade out
            if (autoFadeOutCoroutine != null)
            {
                StopCoroutine(autoFadeOutCoroutine);
                autoFadeOutCoroutine = null;
            }

            // Undoes any half-played pose and the zero alpha left by the auto fade-out, so the
            // next OnEnable starts from the originals.
            ResetToOriginalValues();
        }

        #endregion

        #region Transition Logic

        /// <summary>
        /// Touches only the components found in Awake; when the RectTransform or CanvasGroup is
        /// absent, the matching step is skipped.
        /// </summary>
        void ResetToOriginalValues()
        {
            if (rectTransform != null)
            {
                rectTransform.localScale = originalScale;
                rectTransform.anchoredPosition = originalPosition;
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = originalAlpha;
            }
        }

        bool NeedsFade()
        {
            return transitionType == TransitionType.Fade ||
                   transitionType == TransitionType.FadeScale ||
                   transitionType == TransitionType.FadeSlide ||
                   transitionType == TransitionType.All;
        }

        bool NeedsScale()
        {
            return transitionType == TransitionType.Scale ||
                   transitionType == TransitionType.FadeScale ||
                   transitionType == TransitionType.ScaleSlide ||
                   transitionType == TransitionType.All;
        }

        bool NeedsSlide()
        {
            return transitionType == TransitionType.Slide ||
                   transitionType == TransitionType.FadeSlide ||
                   transitionType == TransitionType.ScaleSlide ||
                   transitionType == TransitionType.All;
        }

        /// <summary>
        /// Each start value defaults to its original, so channels that are not animated stay at
        /// rest. Because the coroutine runs up to its first yield inside OnEnable, the enabled
        /// channels reach their start pose before the panel is drawn.
        /// </summary>
        IEnumerator PlayTransition()
        {
            // Determine initial and target values
            Vector3 startScale = originalScale;
            Vector3 targetScale = originalScale;
            Vector2 startPosition = originalPosition;
            Vector2 targetPosition = originalPosition;
            float startAlpha = originalAlpha;
            float targetAlpha = originalAlpha;

            // Setup initial values based on transition type
            if (NeedsFade())
            {
                if (canvasGroup != null)
                {
                    startAlpha = 0f;
                    targetAlpha = originalAlpha;
                    canvasGroup.alpha = startAlpha;
                }
            }

            if (NeedsScale())
            {
                if (rectTransform != null)
                {
                    // Set scale based on scale mode
                    switch (scaleMode)
                    {
                        case ScaleMode.ZoomIn:
                            startScale = Vector3.zero;
                            break;
                        case ScaleMode.Pop:
                            // Pop starts larger and shrinks back. With duration 0.3 and unit
                            // scale, at 0.15 s the ease is 0.875 and the scale is 1.2 + (1 - 1.2)
                            // * 0.875 = 1.025.
                            startScale = originalScale * 1.2f;
                            break;
                        case ScaleMode.Custom:
                            startScale = originalScale * customStartScale;
                            targetScale = originalScale * customTargetScale;
                            break;
                    }

                    rectTransform.localScale = startScale;
                }
            }

            if (NeedsSlide())
            {
                if (rectTransform != null)
                {
                    // Set position based on direction
                    switch (slideDirection)
                    {
                        case SlideDirection.Top:
                            startPosition = originalPosition + Vector2.up * slideDistance;
                            break;
                        case SlideDirection.Bottom:
                            startPosition = originalPosition + Vector2.down * slideDistance;
                            break;
                        case SlideDirection.Left:
                            startPosition = originalPosition + Vector2.left * slideDistance;
                            break;
                        case SlideDirection.Right:
                            startPosition = originalPosition + Vector2.right * slideDistance;
                            break;
                    }

                    rectTransform.anchoredPosition = startPosition;
                }
            }

            // Animate transition
            float elapsed = 0f;

            // Progress is clamped because the last frame's step can push elapsed past duration;
            // clamping makes the final step land exactly on 1.
            while (elapsed < duration)
            {
                // Update elapsed time based on which time scale to use
                elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;

                // Calculate progress (0 to 1)
                float progress = Mathf.Clamp01(elapsed / duration);

                // Ease out cubic for smooth animation
                float easeValue = EaseOutCubic(progress);

                // Apply fade
                if (NeedsFade() && canvasGroup != null)
                {
                    canvasGroup.alpha = Mathf.Lerp(startAlpha, targetAlpha, easeValue);
                }

                // Apply scale
                if (NeedsScale() && rectTransform != null)
                {
                    rectTransform.localScale = Vector3.Lerp(startScale, targetScale, easeValue);
                }

                // Apply slide
                if (NeedsSlide() && rectTransform != null)
                {
                    rectTransform.anchoredPosition = Vector2.Lerp(startPosition, targetPosition, easeValue);
                }

                yield return null;
            }

            // Ensure final values are set
            if (canvasGroup != null)
            {
                // This block covers duration 0, where the loop never runs. Channels that were not
                // animated get their original values, which they already hold.
                canvasGroup.alpha = targetAlpha;
            }

            if (rectTransform != null)
            {
                rectTransform.localScale = targetScale;
                rectTransform.anchoredPosition = targetPosition;
            }

            // Cleared so that OnEnable and OnDisable do not try to stop a coroutine that has
            // already finished.
            transitionCoroutine = null;

            // Start auto fade out if enabled
            if (autoFadeOutDelay > 0f && canvasGroup != null)
            {
                // Starts only after the entry animation completes, so the delay counts from the
                // moment the panel is fully shown.
                autoFadeOutCoroutine = StartCoroutine(AutoFadeOutRoutine());
            }
        }

        /// <summary>
        /// Moves fast at first and slows toward the end; t = 0.5 gives 1 - 0.5^3 = 0.875.
        /// </summary>
        float EaseOutCubic(float t)
        {
            return 1f - Mathf.Pow(1f - t, 3f);
        }

        IEnumerator AutoFadeOutRoutine()
        {
            // Wait for delay
            if (useUnscaledTime)
            {
                // Realtime waiting matches the unscaled animation clock, so a zero timeScale does
                // not stretch the delay.
                yield return new WaitForSecondsRealtime(autoFadeOutDelay);
            }
            else
            {
                yield return new WaitForSeconds(autoFadeOutDelay);
            }

            // Perform fade out transition
            yield return StartCoroutine(FadeOut());

            // Disable the gameobject after fade out
            gameObject.SetActive(false);
            // The deactivation above has already run OnDisable, which stops both coroutines and
            // resets scale, position and alpha to the originals.
            autoFadeOutCoroutine = null;
        }

        IEnumerator FadeOut()
        {
            if (canvasGroup == null)
            {
                yield break;
            }

            float elapsed = 0f;
            // Starts from the current alpha, normally originalAlpha once the entry animation has
            // finished, so the fade does not jump.
            float startAlpha = canvasGroup.alpha;

            while (elapsed < duration)
            {
                elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                float easeValue = EaseOutCubic(progress);

                canvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, easeValue);

                yield return null;
            }

            // Guarantees full transparency even when duration is 0, before the caller deactivates
            // the object.
            canvasGroup.alpha = 0f;
        }

        #endregion

    }

}
