using System.Collections;
using QualeVo.CCDS;
using TMPro;
using UnityEngine;

namespace QualeVo.CCDS
{

    [AddComponentMenu("ValvoLor Games/CCDS/UI/Animations/CCDS UI Panel Enabler On Text Change")]
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class CCDS_UI_PanelEnablerOnTextChange : ACCDS_Component
    {
        [Header("Target & Watched Texts")]
        [Tooltip("CanvasGroup to fade in (alpha 1) and pop-scale whenever any of the watched text components changes. Faded back out when no change is detected.")]
        public CanvasGroup targetPanel;

        [Tooltip("Text components to watch. If left empty, child TextMeshProUGUI components are auto-collected on first update.")]
        public TextMeshProUGUI[] text;

        [Tooltip("Cache of the previous frame's text values used to detect changes. Sized automatically to match the watched text array; not for manual editing.")]
        public string[] oldText;

        private Vector3 defaultScale = Vector3.zero;
        private float timer;

        [Header("--- DO NOT TOUCH THIS! ---")]
        [Tooltip("Runtime flag — true while the pop animation coroutine is active. Used internally to avoid restarting the animation; do not edit manually.")]
        public bool interacting = false;

        private void OnEnable()
        {
            timer = 0;
            interacting = false;
        }

        private void OnDisable()
        {
            timer = 0;
            interacting = false;
        }

        private void LateUpdate()
        {
            if (text.Length < 1)
                text = GetComponentsInChildren<TextMeshProUGUI>();

            if (text.Length < 1)
                return;

            if (oldText.Length < 1)
                oldText = new string[text.Length];

            if (defaultScale == Vector3.zero)
            {
                defaultScale = targetPanel.transform.localScale;
            }

            for (int i = 0; i < text.Length; i++)
            {
                if (text[i].text != oldText[i])
                {
                    timer = 1f;
                }

                oldText[i] = text[i].text;
            }

            if (timer > 0)
            {
                timer -= Time.unscaledDeltaTime * 3f;

                if (!interacting)
                {
                    StartCoroutine(Pop());
                }
            }
            else
            {
                timer = 0;
                targetPanel.alpha = Mathf.Lerp(targetPanel.alpha, 0f, Time.unscaledDeltaTime * 5f);
            }
        }

        private IEnumerator Pop()
        {
            interacting = true;

            targetPanel.transform.localScale *= 1.2f;
            targetPanel.alpha = 0f;

            var time = 1f;
            while (time > 0)
            {
                time -= Time.unscaledDeltaTime;
                targetPanel.transform.localScale = Vector3.Lerp(targetPanel.transform.localScale, defaultScale, (Time.unscaledDeltaTime * 5f));
                targetPanel.alpha = Mathf.Lerp(targetPanel.alpha, 1f, Time.unscaledDeltaTime * 5f);
                yield return null;
            }

            targetPanel.transform.localScale = defaultScale;
            targetPanel.alpha = 1f;
            interacting = false;
        }
    }
}
