/*
 * Plays a staggered pop-in on every direct child of this object each time it is enabled. The first
 * OnEnable caches the children and their current scales, and every enable then starts one Pop
 * coroutine per child. OnDisable snaps each cached child back to its stored scale, so the next pop
 * starts from that scale.
 */
using System.Collections;
using QualeVo.CCDS;
using UnityEngine;

namespace QualeVo.CCDS
{

    [AddComponentMenu("ValvoLor Games/CCDS/UI/Animations/CCDS UI Layout Group Element Popper")]
    public class CCDS_UI_LayoutGroupElementPopper : ACCDS_Component
    {
        /// <summary>
        /// Set on the first enable so children and scales are cached only once; children added
        /// later are not animated.
        /// </summary>
        private bool initialized = false;
        private Transform[] elements;
        private Vector3[] defaultScale;

        private void OnEnable()
        {
            if (!initialized)
            {
                initialized = true;
                elements = new Transform[transform.childCount];
                for (int c = 0; c < elements.Length; c++)
                    elements[c] = transform.GetChild(c);
                defaultScale = new Vector3[elements.Length];

                if (elements.Length < 1)
                    return;

                for (int i = 0; i < elements.Length; i++)
                {
                    if (elements[i] != null)
                    {
                        // The array was just allocated, so each entry is zero here and takes the
                        // child's scale at first enable.
                        if (defaultScale[i] == Vector3.zero)
                        {
                            defaultScale[i] = elements[i].localScale;
                        }

                        StartCoroutine(Pop(elements[i], i, defaultScale[i]));
                    }
                }
            }
            else
            {
                // Resetting first means each pop grows from the stored scale rather than from a
                // value left mid-animation.
                if (elements.Length < 1)
                    return;

                for (int i = 0; i < elements.Length; i++)
                {
                    if (elements[i] != null)
                    {
                        elements[i].localScale = defaultScale[i];
                        StartCoroutine(Pop(elements[i], i, defaultScale[i]));
                    }
                }
            }
        }

        /// <summary>
        /// index is a float, so index / 25 keeps its fraction: child 3 waits 0.12s and child 10
        /// waits 0.4s. This wait follows Time.timeScale, while the shrink loop uses unscaled time.
        /// </summary>
        public IEnumerator Pop(Transform element, float index, Vector3 scale)
        {
            yield return new WaitForSeconds(index / 25);

            element.localScale *= 1.1f;

            var time = 1.5f;
            while (time > 0)
            {
                time -= Time.unscaledDeltaTime;
                // Each frame closes a share of the gap equal to unscaledDeltaTime * 5, about 8% at
                // 60 fps, so the 10% enlargement eases back over the 1.5s loop and is then set
                // exactly.
                element.localScale = Vector3.Lerp(element.localScale, scale, (Time.unscaledDeltaTime * 5f));
                yield return null;
            }

            element.localScale = scale;
        }

        private void OnDisable()
        {
            if (initialized)
            {
                if (elements.Length < 1)
                    return;

                for (int i = 0; i < elements.Length; i++)
                {
                    if (elements[i] != null)
                    {
                        elements[i].localScale = defaultScale[i];
                    }
                }
            }
        }
    }
}
