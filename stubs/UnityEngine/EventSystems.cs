// Stand-in for the Unity engine: event system, pointer events and the pointer dispatcher
// (raycast to the topmost target, bubbling to the nearest handler, as Unity's input module does).
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Pointer events run through the static PointerInput each frame. A raycast over all graphics
    /// picks the topmost target, enter and exit events follow changes in hover, and a press keeps
    /// its down and click handlers until release decides whether to click. Unlike Unity's input
    /// module, only enter, exit, down, up and click are sent here; there are no drag, scroll,
    /// select or submit events and no click count.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class PointerEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        /// <summary>
        /// Unity's PointerEventData has public setters for button and position and many more
        /// fields, such as delta, clickCount and pointerEnter; here these setters are internal.
        /// </summary>
        public InputButton button { get; internal set; }
        public Vector2 position { get; internal set; }

        // What the input module tracks between press and release.
        internal bool eligibleForClick;
        internal GameObject pointerPress;
        internal GameObject pointerClick;
    }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> systems = new List<EventSystem>();
        private GameObject selected;

        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        internal GameObject currentSelectedGameObject => selected == null ? null : selected;

        internal override void EngineEnable() { if (!systems.Contains(this)) systems.Add(this); }
        internal override void EngineDisable() => systems.Remove(this);

        /// <summary>A focused input field that loses the selection ends its edit.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            // Unlike Unity, which sends OnDeselect to the old object and OnSelect to the new one,
            // this stub sends no selection events; it only ends the edit of a focused InputField.
            if (this.selected == selected) return;
            var old = this.selected;
            this.selected = selected;
            if (old != null)
            {
                var field = old.GetComponent<InputField>();
                if (field != null && field.isFocused) field.DeactivateInputField();
            }
        }

    }

    public abstract class BaseInputModule : UIBehaviour { }

    /// <summary>
    /// Empty here, unlike Unity's StandaloneInputModule, which does the pointer processing; in this
    /// stub PointerInput does that work.
    /// </summary>
    public class StandaloneInputModule : BaseInputModule { }

    /// <summary>Unity's ExecuteEvents rules: only active and enabled components receive events.</summary>
    internal static class ExecuteEvents
    {
        private static bool Receives(Component c) => !(c is Behaviour b) || b.isActiveAndEnabled;

        internal static bool CanHandle<T>(GameObject go)
        {
            if (go == null) return false;
            foreach (var c in go.m_Components) if (c is T && Receives(c)) return true;
            return false;
        }

        internal static GameObject GetEventHandler<T>(GameObject go)
        {
            for (var t = go == null ? null : go.transform; t != null; t = t.m_Parent)
                if (CanHandle<T>(t.m_GameObject)) return t.m_GameObject;
            return null;
        }

        internal static bool Execute<T>(GameObject go, Action<T> f)
        {
            if (go == null) return false;
            bool any = false;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is T h) || !Receives(c)) continue;
                any = true;
                try { f(h); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject go, Action<T> f)
        {
            var h = GetEventHandler<T>(go);
            if (h != null) Execute(h, f);
            return h;
        }
    }

    /// <summary>Pointer processing each frame from <see cref="Input"/>: enter/exit, down, up, click.</summary>
    internal static class PointerInput
    {
        private static readonly PointerEventData[] presses = new PointerEventData[3];
        private static readonly List<GameObject> hovered = new List<GameObject>();
        private static GameObject currentEnter;

        /// <summary>Raycast targets under a screen point, topmost first.</summary>
        internal static List<Graphic> Raycast(Vector2 screen)
        {
            var hits = new List<Graphic>();
            foreach (var go in Engine.AllGameObjects(false))
            {
                foreach (var c in go.m_Components)
                {
                    if (!(c is Graphic g) || !g.raycastTarget || !g.isActiveAndEnabled) continue;
                    if (!HasRaycaster(go)) continue;
                    if (!g.rectTransform.ContainsScreenPoint(screen)) continue;
                    if (!PassesFilters(go, screen)) continue;
                    hits.Add(g);
                }
            }
            hits.Reverse();
            return hits;
        }

        private static bool HasRaycaster(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.m_Parent)
            {
                var canvas = t.m_GameObject.GetComponent<Canvas>();
                if (canvas == null || !canvas.isActiveAndEnabled) continue;
                var r = t.m_GameObject.GetComponent<GraphicRaycaster>();
                return r != null && r.isActiveAndEnabled;
            }
            return false;
        }

        /// <summary>CanvasGroup.blocksRaycasts and masks (Mask, RectMask2D) on the way up.</summary>
        internal static bool PassesFilters(GameObject go, Vector2 screen)
        {
            for (var t = go.transform; t != null; t = t.m_Parent)
            {
                foreach (var c in t.m_GameObject.m_Components)
                {
                    // Unlike Unity, the walk upward does not stop at a group with
                    // ignoreParentGroups set, since this stub's CanvasGroup has no such property.
                    if (c is CanvasGroup cg && cg.isActiveAndEnabled && !cg.blocksRaycasts) return false;
                    else if ((c is Mask || c is RectMask2D) && ((Behaviour)c).isActiveAndEnabled && t is RectTransform rt)
                    {
                        if (!rt.ContainsScreenPoint(screen)) return false;
                    }
                }
            }
            return true;
        }

        internal static GameObject Over(Vector2 screen)
        {
            var hits = Raycast(screen);
            return hits.Count > 0 ? hits[0].gameObject : null;
        }

        internal static void Process()
        {
            InputField.ProcessKeys();
            if (!Input.PointerPresent) return;
            Vector2 pos = Input.mousePosition;
            var over = Over(pos);
            UpdateHover(over, pos);
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b)) Press(b, over, pos);
                if (Input.GetMouseButtonUp(b)) Release(b, over, pos);
            }
        }

        private static PointerEventData NewData(int button, Vector2 pos) => new PointerEventData
        {
            button = (PointerEventData.InputButton)button, position = pos,
        };

        private static void UpdateHover(GameObject over, Vector2 pos)
        {
            if (!ReferenceEquals(currentEnter, null) && Object.IsNull(currentEnter)) { currentEnter = null; hovered.RemoveAll(Object.IsNull); }
            if (ReferenceEquals(currentEnter, over)) return;
            var data = NewData(0, pos);
            if (over == null || currentEnter == null)
            {
                foreach (var h in hovered.ToArray())
                    if (!Object.IsNull(h)) ExecuteEvents.Execute<IPointerExitHandler>(h, x => x.OnPointerExit(data));
                hovered.Clear();
                currentEnter = null;
                if (over == null) return;
            }
            Transform common = null;
            if (currentEnter != null)
            {
                for (var t = currentEnter.transform; t != null && common == null; t = t.m_Parent)
                    if (over.transform.IsChildOf(t)) common = t;
                for (var t = currentEnter.transform; t != null && t != common; t = t.m_Parent)
                {
                    var g = t.m_GameObject;
                    ExecuteEvents.Execute<IPointerExitHandler>(g, x => x.OnPointerExit(data));
                    hovered.Remove(g);
                }
            }
            hovered.RemoveAll(Object.IsNull);
            currentEnter = over;
            for (var t = over.transform; t != null && t != common; t = t.m_Parent)
            {
                var g = t.m_GameObject;
                ExecuteEvents.Execute<IPointerEnterHandler>(g, x => x.OnPointerEnter(data));
                hovered.Add(g);
            }
        }

        private static void Press(int button, GameObject over, Vector2 pos)
        {
            var data = NewData(button, pos);
            data.eligibleForClick = true;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null && es.currentSelectedGameObject != over
                && (over == null || !over.transform.IsChildOf(es.currentSelectedGameObject.transform)))
                es.SetSelectedGameObject(null);
            var pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(over, x => x.OnPointerDown(data));
            var click = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            data.pointerPress = pressed ?? click;
            data.pointerClick = click;
            presses[button] = data;
        }

        private static void Release(int button, GameObject over, Vector2 pos)
        {
            var data = presses[button];
            presses[button] = null;
            if (data == null) return;
            data.position = pos;
            if (data.pointerPress != null && !Object.IsNull(data.pointerPress))
                ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, x => x.OnPointerUp(data));
            var upClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (data.pointerClick != null && !Object.IsNull(data.pointerClick) && data.pointerClick == upClick && data.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(data.pointerClick, x => x.OnPointerClick(data));
        }
    }
}
