// Stand-in for Unity's UI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// TextMeshPro (TMPro): UI objects under the pointer are found by their screen rects, and a click
// reaches the topmost click handler while the event system is enabled.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) { _listeners.Add(call); }
        public void Invoke() { foreach (Action a in _listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) onClick.Invoke();
        }
    }

    public class ScrollRect : MonoBehaviour { }
    public class InputField : Selectable { }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public Vector2 position;
        public InputButton button;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;

        void Awake() { current = this; }

        /// <summary>
        /// Every active UI object with a raycast target whose rect holds the point, the deepest
        /// (drawn last, so on top) first.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = Object.FindObjectsOfType(typeof(UnityEngine.UI.Graphic))
                .Cast<UnityEngine.UI.Graphic>()
                .Where(g => g.raycastTarget && g.transform is RectTransform && ((RectTransform)g.transform).ContainsScreenPoint(eventData.position))
                .Select(g => g.gameObject).Distinct()
                .OrderByDescending(Depth);
            foreach (GameObject go in hits) raycastResults.Add(new RaycastResult { gameObject = go });
        }

        static int Depth(GameObject go)
        {
            int d = 0;
            for (Transform t = go.transform; t.parent != null; t = t.parent) d++;
            return d;
        }

        /// <summary>A click this frame goes to the first click handler on or above the top hit.</summary>
        void Update()
        {
            int button = Input.GetMouseButtonDown(0) ? 0 : Input.GetMouseButtonDown(1) ? 1 : -1;
            if (button < 0) return;
            PointerEventData ev = new PointerEventData(this);
            ev.position = Input.mousePosition;
            ev.button = (PointerEventData.InputButton)button;
            List<RaycastResult> hits = new List<RaycastResult>();
            RaycastAll(ev, hits);
            if (hits.Count == 0) return;
            for (Transform t = hits[0].gameObject.transform; t != null; t = t.parent)
            {
                IPointerClickHandler handler = t.gameObject.GetComponent<IPointerClickHandler>();
                if (handler != null) { handler.OnPointerClick(ev); return; }
            }
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
