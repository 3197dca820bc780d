// A stand-in for the game engine: Canvas and CanvasGroup, the root of a UI and a group's shared settings.
namespace UnityEngine
{
    /// <summary>How a canvas is placed.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    /// <summary>
    /// The root of a UI. A root canvas covers the screen: its RectTransform's rect is Screen.width x
    /// Screen.height (see RectTransform). Nothing is drawn.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        /// <summary>How the canvas is placed (an overlay on the screen by default).</summary>
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        /// <summary>The order among canvases; higher draws on top.</summary>
        public int sortingOrder { get; set; }
    }

    /// <summary>Settings shared by a UI object and its children: alpha, and whether they take input.</summary>
    public sealed class CanvasGroup : Behaviour
    {
        private float alphaValue = 1f;

        /// <summary>The opacity of the group, 0..1.</summary>
        public float alpha
        {
            get { return alphaValue; }
            set { alphaValue = Mathf.Clamp01(value); }
        }

        /// <summary>Whether the Selectables in the group can be used (see Selectable.IsInteractable).</summary>
        public bool interactable { get; set; } = true;

        /// <summary>Whether the group can be hit by the pointer; the host's pointer calls do not reach a group that blocks nothing.</summary>
        public bool blocksRaycasts { get; set; } = true;
    }
}
