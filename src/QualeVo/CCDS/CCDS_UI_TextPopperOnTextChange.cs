using System.Collections;
using TMPro;
using UnityEngine;

namespace QualeVo.CCDS
{

    /// <summary>
    /// Runtime-only text-pop VFX: attach to a TMP label to briefly “pop” scale when text changes (e.g. credits, UI feedback).
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    [AddComponentMenu("ValvoLor Games/CCDS/UI/Animations/CCDS UI Text Popper On Text Change")]
    public class CCDS_UI_TextPopperOnTextChange : ACCDS_Component
    {

        private TextMeshProUGUI text;

        private float timer;

        /// <summary>
        /// Cache of the previous frame's text value used to detect changes. Updated automatically; not for manual editing.
        /// </summary>
        [Tooltip("Cache of the previous frame's text value used to detect changes. Updated automatically; not for manual editing.")]
        public string oldText = "";

        private Vector3 defaultScale = Vector3.zero;

        /// <summary>
        /// Runtime flag — true while the pop scale animation coroutine is active. Used internally to avoid restarting the animation; do not edit manually.
        /// </summary>
        [Tooltip("Runtime flag — true while the pop scale animation coroutine is active. Used internally to avoid restarting the animation; do not edit manually.")]
        public bool interacting = false;

        private void OnEnable()
        {

            timer = 0f;
            interacting = false;

        }

        private void OnDisable()
        {

            timer = 0f;
            interacting = false;

        }

        void LateUpdate()
        {

            if (!text)
                text = GetComponent<TextMeshProUGUI>();

            if (!text)
                return;

            if (defaultScale == Vector3.zero)
                defaultScale = text.transform.localScale;

            if (text.text != oldText)
                timer = 1f;

            oldText = text.text;

            if (timer > 0f)
            {

                timer -= Time.unscaledDeltaTime * 3f;

                if (!interacting)
                    StartCoroutine(Pop());

            }
            else
            {

                timer = 0f;

                text.transform.localScale = Vector3.Lerp(text.transform.localScale, defaultScale, Time.unscaledDeltaTime * 5f);

            }

        }

        IEnumerator Pop()
        {

            interacting = true;

            text.transform.localScale *= 1.2f;

            float time = 1f;

            while (time > 0f)
            {

                time -= Time.unscaledDeltaTime;
                text.transform.localScale = Vector3.Lerp(text.transform.localScale, defaultScale, Time.unscaledDeltaTime * 5f);

                yield return null;

            }

            text.transform.localScale = defaultScale;
            interacting = false;

        }

    }

}
