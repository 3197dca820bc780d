// A stand-in for the game engine: PointerInput, the host's mouse and keyboard on the UI (stand-in only).
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Stand-in only, host calls: the pointer and typing that the engine's input module would turn into UI events.
    /// The host names the object under the pointer (there is no raycast), and the events go out as the engine's
    /// input module sends them: enter and exit to each object of the hovered chain; down, click and drag to the
    /// nearest object from the target up that handles them, reaching every active and enabled handler on it.
    /// Nothing reaches an inactive target or one under an enabled CanvasGroup that does not block raycasts.
    /// Canvases count as overlays: pressEventCamera is null and screen points are world x and y.
    /// </summary>
    public static class PointerInput
    {
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject hoveredTarget;
        private static readonly Dictionary<GameObject, (PointerEventData data, Press press)> held = new Dictionary<GameObject, (PointerEventData, Press)>();

        /// <summary>
        /// Stand-in only, a host call: a left click on the target at its rect's centre. Sends pointer exit to what
        /// the pointer leaves and enter to what it moves onto, then down, up and click. A Button invokes onClick,
        /// a Toggle flips. False when the target cannot be reached.
        /// </summary>
        public static bool Click(GameObject target)
        {
            if (!Reachable(target))
                return false;
            PointerEventData data = NewData(target, ScreenPointOf(target));
            MoveOnto(target, data);
            Press press = Down(target, data);
            Up(target, data, press);
            return true;
        }

        /// <summary>
        /// Stand-in only, a host call: a left drag on the target. The pointer enters the target and is pressed
        /// at from; then it moves by delta, steps times: the first move sends begin drag, every move sends drag
        /// with PointerEventData.delta = delta and position moved on by it (the engine's drag threshold is not
        /// applied); then the release sends pointer up, end drag (and click, when the same object took the press
        /// and the drag, as in the engine). The drag goes to the nearest object from the target up with an
        /// IDragHandler; without one only down and up are sent. False when the target cannot be reached.
        /// </summary>
        public static bool Drag(GameObject target, Vector2 from, Vector2 delta, int steps)
        {
            if (!Reachable(target))
                return false;
            PointerEventData data = NewData(target, from);
            MoveOnto(target, data);
            Press press = Down(target, data);
            for (int i = 0; i < steps && press.drag != null; i++) {
                data.position += delta;
                data.delta = delta;
                if (!press.dragging) {
                    press.dragging = true;
                    EventDispatch.Execute<IBeginDragHandler>(press.drag, h => h.OnBeginDrag(data));
                }
                if (press.pressed != press.drag) {
                    EventDispatch.Execute<IPointerUpHandler>(press.pressed, h => h.OnPointerUp(data));
                    press.eligibleForClick = false;
                    press.pressed = null;
                }
                EventDispatch.Execute<IDragHandler>(press.drag, h => h.OnDrag(data));
            }
            data.delta = Vector2.zero;
            Up(target, data, press);
            return true;
        }

        /// <summary>Stand-in only, a host call: a drag as above, pressed at the target's centre (where a click goes).</summary>
        public static bool Drag(GameObject target, Vector2 delta, int steps)
        {
            return target != null && Drag(target, ScreenPointOf(target), delta, steps);
        }

        /// <summary>
        /// Stand-in only, a host call: the pointer enters the target and is pressed at its centre, and stays down
        /// (across frames) until <see cref="PointerUp"/>. False when the target cannot be reached or takes no press.
        /// </summary>
        public static bool PointerDown(GameObject target)
        {
            if (!Reachable(target) || held.ContainsKey(target))
                return false;
            PointerEventData data = NewData(target, ScreenPointOf(target));
            MoveOnto(target, data);
            Press press = Down(target, data);
            if (press.pressed == null)
                return false;
            held[target] = (data, press);
            return true;
        }

        /// <summary>
        /// Stand-in only, a host call: the pointer held down on the target by <see cref="PointerDown"/> is released:
        /// pointer up (and click, as a release on the pressed object is). False when no pointer is down on it.
        /// </summary>
        public static bool PointerUp(GameObject target)
        {
            if (target == null || !held.Remove(target, out (PointerEventData data, Press press) down))
                return false;
            Up(target, down.data, down.press);
            return true;
        }

        /// <summary>
        /// Stand-in only, a host call: an option picked from the list that the target's TMP_Dropdown opens: its
        /// value is set to the index (onValueChanged when it changes). False without an active, interactable
        /// dropdown, or for an index that is not one of its options.
        /// </summary>
        public static bool Pick(GameObject target, int index)
        {
            if (!Reachable(target))
                return false;
            TMP_Dropdown dropdown = target.GetComponent<TMP_Dropdown>();
            if (dropdown == null || !dropdown.IsInteractable() || index < 0 || index >= dropdown.options.Count)
                return false;
            dropdown.value = index;
            return true;
        }

        /// <summary>
        /// Stand-in only, a host call: text typed into the target's TMP_InputField, then Enter. The field is
        /// selected and activated, its text set (onValueChanged when it changes, cut to characterLimit), then
        /// onSubmit and onEndEdit are invoked with it. False without an active, interactable field.
        /// </summary>
        public static bool Type(GameObject target, string text)
        {
            if (!Reachable(target))
                return false;
            TMP_InputField field = target.GetComponent<TMP_InputField>();
            return field != null && field.TypeAndSubmit(text);
        }

        /// <summary>What a press started: the objects it went to and whether a drag is going on.</summary>
        private sealed class Press
        {
            internal GameObject pressed;
            internal GameObject click;
            internal GameObject drag;
            internal bool dragging;
            internal bool eligibleForClick = true;
        }

        private static Press Down(GameObject target, PointerEventData data)
        {
            EventSystem system = EventSystem.current;
            if (system != null && EventDispatch.GetEventHandler<ISelectHandler>(target) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null);
            var press = new Press();
            press.pressed = EventDispatch.ExecuteHierarchy<IPointerDownHandler>(target, h => h.OnPointerDown(data));
            press.click = EventDispatch.GetEventHandler<IPointerClickHandler>(target);
            if (press.pressed == null)
                press.pressed = press.click;
            press.drag = EventDispatch.GetEventHandler<IDragHandler>(target);
            return press;
        }

        private static void Up(GameObject target, PointerEventData data, Press press)
        {
            EventDispatch.Execute<IPointerUpHandler>(press.pressed, h => h.OnPointerUp(data));
            GameObject clickHandler = EventDispatch.GetEventHandler<IPointerClickHandler>(target);
            if (press.click != null && press.click == clickHandler && press.eligibleForClick)
                EventDispatch.Execute<IPointerClickHandler>(press.click, h => h.OnPointerClick(data));
            if (press.drag != null && press.dragging)
                EventDispatch.Execute<IEndDragHandler>(press.drag, h => h.OnEndDrag(data));
        }

        /// <summary>The pointer moves onto the target: exit for the objects left, enter for those newly under it.</summary>
        private static void MoveOnto(GameObject target, PointerEventData data)
        {
            hovered.RemoveAll(g => g == null);
            if (hoveredTarget == target && hovered.Count > 0)
                return;
            var chain = new List<GameObject>();
            for (Transform t = target.transform; t != null; t = t.parent)
                chain.Add(t.gameObject);
            foreach (GameObject left in hovered.ToArray()) {
                if (!chain.Contains(left)) {
                    EventDispatch.Execute<IPointerExitHandler>(left, h => h.OnPointerExit(data));
                    hovered.Remove(left);
                }
            }
            foreach (GameObject entered in chain) {
                if (hovered.Contains(entered))
                    break;
                EventDispatch.Execute<IPointerEnterHandler>(entered, h => h.OnPointerEnter(data));
                hovered.Add(entered);
            }
            hoveredTarget = target;
        }

        private static bool Reachable(GameObject target)
        {
            if (target == null || !target.activeInHierarchy)
                return false;
            for (Transform t = target.transform; t != null; t = t.parent) {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>()) {
                    if (group.enabled && !group.blocksRaycasts)
                        return false;
                }
            }
            return true;
        }

        private static PointerEventData NewData(GameObject target, Vector2 position)
        {
            var data = new PointerEventData(EventSystem.current);
            data.button = PointerEventData.InputButton.Left;
            data.position = position;
            data.pressEventCamera = null;
            return data;
        }

        /// <summary>
        /// Where the target is on the screen: its rect's centre, canvases being overlays (world units are
        /// pixels); a 3D object's position as the main camera sees it.
        /// </summary>
        private static Vector2 ScreenPointOf(GameObject target)
        {
            if (target.transform is RectTransform rt) {
                Rect r = rt.rect;
                return rt.TransformPoint(new Vector3(r.x + r.width * 0.5f, r.y + r.height * 0.5f, 0f));
            }
            Camera cam = Camera.main;
            return cam != null ? (Vector2)cam.WorldToScreenPoint(target.transform.position) : Vector2.zero;
        }
    }
}
