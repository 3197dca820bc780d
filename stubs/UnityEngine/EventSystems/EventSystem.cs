// A stand-in for the game engine: EventSystem, which keeps the selected UI object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Keeps the selected object. The first enabled EventSystem is the current one. Pointer events come from
    /// the host through PointerInput, which works with or without an EventSystem in the scene.
    /// </summary>
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();

        [System.NonSerialized] private GameObject selected;
        [System.NonSerialized] private bool selecting;

        /// <summary>The EventSystem in use: the first one enabled, or null.</summary>
        public static EventSystem current
        {
            get { return systems.Count > 0 ? systems[0] : null; }
        }

        /// <summary>The object that has the selection, or null.</summary>
        public GameObject currentSelectedGameObject { get { return selected; } }

        /// <summary>
        /// Moves the selection: the old object gets OnDeselect, then the new one OnSelect. Nothing happens when
        /// the object already has it; a selection made from a select or deselect handler is refused with an error.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selecting) {
                Debug.LogError("Attempting to select " + (selected != null ? selected.name : "null") + " while already selecting an object.");
                return;
            }
            if (selected == this.selected)
                return;
            selecting = true;
            var data = new BaseEventData(this);
            EventDispatch.Execute<IDeselectHandler>(this.selected, h => h.OnDeselect(data));
            this.selected = selected;
            EventDispatch.Execute<ISelectHandler>(selected, h => h.OnSelect(data));
            selecting = false;
        }

        /// <summary>Whether a select or deselect is being sent now.</summary>
        internal bool alreadySelecting { get { return selecting; } }

        private void OnEnable()
        {
            systems.Add(this);
        }

        private void OnDisable()
        {
            systems.Remove(this);
        }
    }
}
