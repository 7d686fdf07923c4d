// Stand-in for the Unity engine: UnityEngine.UI components. Presentation values are stored;
// input state, text metrics, scrolling and the one layout group the game uses are modelled.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Stands in for Unity's UI components: most properties only store their values, while text
    /// measurement, pointer selection, Enter ending an edit, vertical scroll position, one vertical
    /// layout group with size fitters, and mesh-effect calls are worked out. CanvasUpdate.Run is
    /// the per-frame pass. It refreshes input field labels, rebuilds layout from each outermost
    /// active layout group or fitter, then hands each dirty graphic's quad to that object's enabled
    /// mesh effects.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        internal static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        private Color m_Color = Color.white;

        /// <summary>
        /// The setter only stores the colour, unlike Unity, where a changed colour also marks the
        /// vertices dirty, so here a new colour does not re-run mesh effects.
        /// </summary>
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.m_Parent)
                {
                    var c = t.m_GameObject.GetComponent<Canvas>();
                    if (c != null && c.isActiveAndEnabled) return c;
                }
                return null;
            }
        }

        /// <summary>The mesh is rebuilt (mesh effects run) before the frame ends.</summary>
        public void SetVerticesDirty() { if (!m_Destroyed) dirty.Add(this); }

        internal override void EngineEnable() => SetVerticesDirty();
        internal override void EngineDestroy() => dirty.Remove(this);
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        private string m_Text = "";
        private readonly TextGenerator layoutGenerator = new TextGenerator();

        public Text() { color = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f); }

        /// <summary>
        /// Null becomes "" as in Unity, but nothing is marked dirty here, unlike Unity, which marks
        /// the vertices and layout dirty when the text changes.
        /// </summary>
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;

        public TextGenerator cachedTextGeneratorForLayout => layoutGenerator;

        /// <summary>Dynamic fonts render at the canvas scale.</summary>
        public float pixelsPerUnit
        {
            get
            {
                var c = canvas;
                return c == null ? 1f : c.scaleFactor;
            }
        }

        /// <summary>
        /// Only these fields are filled, so font, fontStyle, alignment and colour stay at their
        /// defaults, unlike Unity, which copies all of the component's text settings.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            fontSize = fontSize, lineSpacing = lineSpacing, richText = supportRichText, scaleFactor = pixelsPerUnit,
            horizontalOverflow = horizontalOverflow, generationExtents = extents,
        };

        /// <summary>
        /// The size comes from TextMetrics using only the string, fontSize and the rich-text flag;
        /// font and fontStyle are ignored, unlike Unity, which measures with the font's glyphs.
        /// </summary>
        public float preferredWidth => TextMetrics.Width(m_Text, fontSize, supportRichText);

        public float preferredHeight
        {
            get
            {
                float wrap = horizontalOverflow == HorizontalWrapMode.Wrap ? Math.Max(0.0001f, rectTransform.rect.width) : 0f;
                return TextMetrics.Height(m_Text, fontSize, supportRichText, wrap, lineSpacing);
            }
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None = 0, ColorTint = 1 }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;

        /// <summary>Its own flag and every CanvasGroup above it.</summary>
        internal bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.m_Parent)
                foreach (var c in t.m_GameObject.m_Components)
                    if (c is CanvasGroup g && g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable())
                EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// These handlers are empty and the ColorBlock is never applied, unlike Unity, where
        /// ColorTint tints targetGraphic on hover, press and disable.
        /// </summary>
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }

        internal override void EngineAwake()
        {
            if (targetGraphic == null) targetGraphic = GetComponent<Graphic>();
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    /// <summary>
    /// Nothing typed reaches this field; text changes only through text or SetTextWithoutNotify,
    /// unlike Unity, whose field edits its text from keyboard input while focused.
    /// </summary>
    public class InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard = 0, EmailAddress = 6, Password = 7 }
        public enum LineType { SingleLine = 0, MultiLineNewline = 2 }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        internal static readonly HashSet<InputField> all = new HashSet<InputField>();
        private string m_Text = "";
        private int m_CharacterLimit;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;
        public TouchScreenKeyboardType keyboardType { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public char asteriskChar { get; set; } = '*';
        internal bool isFocused { get; private set; }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text, true); }
        }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            string v = value ?? "";
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && v.Length > m_CharacterLimit) v = v.Substring(0, m_CharacterLimit);
            if (v == m_Text) return;
            m_Text = v;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }

        /// <summary>The text as the field shows it (asterisks for passwords).</summary>
        internal string DisplayText => contentType == ContentType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;

        internal void UpdateLabel()
        {
            if (textComponent != null && textComponent.text != DisplayText) textComponent.text = DisplayText;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ForceLabelUpdate() => UpdateLabel();

        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            isFocused = true;
            EventSystem.current?.SetSelectedGameObject(gameObject);
        }

        internal void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        internal override void EngineEnable() { all.Add(this); UpdateLabel(); }
        internal override void EngineDisable() { all.Remove(this); isFocused = false; }

        /// <summary>Enter on the selected single-line field ends the edit (onEndEdit).</summary>
        internal static void ProcessKeys()
        {
            if (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)) return;
            var es = EventSystem.current;
            var go = es != null ? es.currentSelectedGameObject : null;
            var field = go != null ? go.GetComponent<InputField>() : null;
            if (field == null || !field.isActiveAndEnabled || field.lineType == LineType.MultiLineNewline) return;
            field.isFocused = false;
            field.onEndEdit.Invoke(field.m_Text);
        }
    }

    /// <summary>
    /// There is no dragging, wheel scrolling, inertia or elastic motion here: velocity, inertia,
    /// movementType and scrollSensitivity are only stored, and content moves only when
    /// verticalNormalizedPosition is set, unlike Unity's ScrollRect.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic = 1, Clamped = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }

        private RectTransform ViewRect => viewport != null ? viewport : (RectTransform)transform;

        /// <summary>Content and view bounds in the view's space.</summary>
        private bool Bounds(out Rect view, out Rect contentBounds)
        {
            view = ViewRect.rect;
            contentBounds = default;
            if (content == null) return false;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var vr = ViewRect;
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var c in corners)
            {
                var p = vr.InverseTransformPoint(c);
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            contentBounds = Rect.MinMaxRect(x0, y0, x1, y1);
            return true;
        }

        private float GetNormalized(int axis)
        {
            if (!Bounds(out var view, out var cb)) return 0f;
            float cs = cb.size[axis], vs = view.size[axis], cmin = cb.min[axis], vmin = view.min[axis];
            if (cs - vs <= 0.001f) return vmin > cmin ? 1f : 0f;
            return (vmin - cmin) / (cs - vs);
        }

        private void SetNormalized(float value, int axis)
        {
            if (!Bounds(out var view, out var cb)) return;
            float hidden = cb.size[axis] - view.size[axis];
            float contentMin = view.min[axis] - value * hidden;
            float delta = contentMin - cb.min[axis];
            if (Math.Abs(delta) <= 0.01f) return;
            var p = content.anchoredPosition;
            p[axis] += delta;
            content.anchoredPosition = p;
        }

        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }
    }

    /// <summary>
    /// This component does no clipping, unlike Unity, whose Mask hides child graphics outside its
    /// graphic.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    /// <summary>
    /// This component does no clipping, unlike Unity, whose RectMask2D clips children to its
    /// rectangle.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour { }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1 }

        private ScaleMode m_Mode = ScaleMode.ConstantPixelSize;
        private Vector2 m_Reference = new Vector2(800f, 600f);
        private ScreenMatchMode m_Match = ScreenMatchMode.MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_Mode; set { m_Mode = value; Engine.Touch(); } }
        public Vector2 referenceResolution { get => m_Reference; set { m_Reference = value; Engine.Touch(); } }
        public ScreenMatchMode screenMatchMode { get => m_Match; set { m_Match = value; Engine.Touch(); } }

        /// <summary>Expand fits the reference resolution inside the screen; MatchWidthOrHeight (weight 0) follows the width.</summary>
        internal float ComputeScale()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return 1f;
            float rw = referenceResolution.x > 0 ? referenceResolution.x : 1f, rh = referenceResolution.y > 0 ? referenceResolution.y : 1f;
            float sw = Screen.width / rw, sh = Screen.height / rh;
            return screenMatchMode == ScreenMatchMode.Expand ? Math.Min(sw, sh) : sw;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        internal static readonly HashSet<UIBehaviour> active = new HashSet<UIBehaviour>();

        public RectOffset padding { get; set; } = new RectOffset();

        internal override void EngineEnable() => active.Add(this);
        internal override void EngineDisable() => active.Remove(this);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        internal abstract int MainAxis { get; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;

        internal override void EngineEnable() => LayoutGroup.active.Add(this);
        internal override void EngineDisable() => LayoutGroup.active.Remove(this);
    }

    /// <summary>Layout for layout groups and size fitters: widths first, then heights, as Unity does.</summary>
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            for (int axis = 0; axis < 2; axis++) Apply(layoutRoot, axis);
        }

        private static void Apply(Transform t, int axis)
        {
            var go = t.m_GameObject;
            if (!go.activeInHierarchy || !(t is RectTransform rt)) return;
            var fitter = go.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.isActiveAndEnabled)
            {
                var fit = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(axis, Preferred(rt, axis));
            }
            var group = go.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.isActiveAndEnabled) Arrange(rt, group, axis);
            foreach (var c in t.m_Children.ToArray()) Apply(c, axis);
        }

        private static List<RectTransform> Children(RectTransform rt)
        {
            var list = new List<RectTransform>();
            foreach (var c in rt.m_Children) if (c is RectTransform r && c.m_GameObject.activeInHierarchy) list.Add(r);
            return list;
        }

        internal static float Preferred(RectTransform rt, int axis)
        {
            var group = rt.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null && group.isActiveAndEnabled)
            {
                var kids = Children(rt);
                float pad = axis == 0 ? group.padding.horizontal : group.padding.vertical;
                float sum = 0f, max = 0f;
                bool control = axis == 0 ? group.childControlWidth : group.childControlHeight;
                foreach (var k in kids)
                {
                    float p = control ? Preferred(k, axis) : k.rect.size[axis];
                    sum += p;
                    max = Math.Max(max, p);
                }
                if (axis == group.MainAxis) return pad + sum + group.spacing * Math.Max(0, kids.Count - 1);
                return pad + max;
            }
            float best = 0f;
            // An Image adds its full sprite size whatever its type, unlike Unity, where a Sliced
            // image's preferred size comes from its sprite borders.
            foreach (var c in rt.m_GameObject.m_Components)
            {
                if (c is Text txt && txt.isActiveAndEnabled) best = Math.Max(best, axis == 0 ? txt.preferredWidth : txt.preferredHeight);
                else if (c is Image img && img.isActiveAndEnabled && img.sprite != null)
                    best = Math.Max(best, img.sprite.rect.size[axis] / (img.sprite.pixelsPerUnit / 100f));
            }
            return best;
        }

        private static void Arrange(RectTransform rt, HorizontalOrVerticalLayoutGroup g, int axis)
        {
            var kids = Children(rt);
            float size = rt.rect.size[axis];
            float padStart = axis == 0 ? g.padding.left : g.padding.top;
            float inner = size - (axis == 0 ? g.padding.horizontal : g.padding.vertical);
            bool control = axis == 0 ? g.childControlWidth : g.childControlHeight;
            bool expand = axis == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
            // Children are aligned to the upper left (childAlignment's default).
            if (axis != g.MainAxis)
            {
                foreach (var k in kids)
                {
                    float s = control ? (expand ? inner : Math.Min(inner, Preferred(k, axis))) : k.rect.size[axis];
                    SetChild(k, axis, padStart, s);
                }
                return;
            }
            var sizes = new float[kids.Count];
            float total = 0f;
            for (int i = 0; i < kids.Count; i++)
            {
                sizes[i] = control ? Preferred(kids[i], axis) : kids[i].rect.size[axis];
                total += sizes[i];
            }
            total += g.spacing * Math.Max(0, kids.Count - 1);
            float extra = inner - total;
            if (extra > 0f && expand && control && kids.Count > 0)
            {
                for (int i = 0; i < sizes.Length; i++) sizes[i] += extra / kids.Count;
                extra = 0f;
            }
            float pos = padStart;
            for (int i = 0; i < kids.Count; i++)
            {
                SetChild(kids[i], axis, pos, sizes[i]);
                pos += sizes[i] + g.spacing;
            }
        }

        /// <summary>Unity's SetChildAlongAxis: anchors at the top-left, position measured from the top/left edge.</summary>
        private static void SetChild(RectTransform k, int axis, float pos, float size)
        {
            k.anchorMin = new Vector2(0f, 1f);
            k.anchorMax = new Vector2(0f, 1f);
            var sd = k.sizeDelta;
            sd[axis] = size;
            k.sizeDelta = sd;
            var ap = k.anchoredPosition;
            ap[axis] = axis == 0 ? pos + size * k.pivot.x : -pos - size * (1f - k.pivot.y);
            k.anchoredPosition = ap;
        }
    }

    public sealed class VertexHelper
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;

        public void Clear() { verts.Clear(); indices.Clear(); }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = verts[i];
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);

        internal override void EngineEnable() => graphic?.SetVerticesDirty();
        internal override void EngineDisable() => graphic?.SetVerticesDirty();
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        /// <summary>
        /// The body is empty, so the mesh is left as it is, unlike Unity's Shadow, which adds a
        /// copy of the vertices in effectColor offset by effectDistance.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    /// <summary>
    /// This inherits Shadow's empty ModifyMesh, unlike Unity's Outline, which adds four offset
    /// copies around the graphic.
    /// </summary>
    public class Outline : Shadow { }

    /// <summary>What the canvas does before drawing: input field labels, layout, and mesh effects on changed graphics.</summary>
    internal static class CanvasUpdate
    {
        internal static void Run()
        {
            foreach (var f in new List<InputField>(InputField.all)) if (!f.m_Destroyed) f.UpdateLabel();

            if (LayoutGroup.active.Count > 0)
            {
                var roots = new List<RectTransform>();
                foreach (var b in LayoutGroup.active)
                {
                    if (b.m_Destroyed || !b.isActiveAndEnabled) continue;
                    var rt = (RectTransform)b.transform;
                    bool nested = false;
                    for (var p = rt.m_Parent; p != null && !nested; p = p.m_Parent)
                        foreach (var o in LayoutGroup.active) if (o.transform == p) { nested = true; break; }
                    if (!nested && !roots.Contains(rt)) roots.Add(rt);
                }
                foreach (var r in roots) LayoutRebuilder.ForceRebuildLayoutImmediate(r);
            }

            if (Graphic.dirty.Count == 0) return;
            var list = new List<Graphic>(Graphic.dirty);
            Graphic.dirty.Clear();
            var vh = new VertexHelper();
            foreach (var g in list)
            {
                if (g.m_Destroyed || !g.isActiveAndEnabled) continue;
                var effects = new List<BaseMeshEffect>();
                foreach (var c in g.m_GameObject.m_Components)
                    if (c is BaseMeshEffect e && e.isActiveAndEnabled) effects.Add(e);
                if (effects.Count == 0) continue;
                vh.Clear();
                // Each effect is given one quad covering the rect in the graphic's colour rather
                // than the graphic's real mesh (glyph quads for Text), and the modified mesh is
                // then dropped and not drawn, unlike Unity, which renders it.
                var r = g.rectTransform.rect;
                Color32 col = g.color;
                vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMin, 0f), color = col, uv0 = new Vector4(0f, 0f, 0f, 0f) });
                vh.AddVert(new UIVertex { position = new Vector3(r.xMin, r.yMax, 0f), color = col, uv0 = new Vector4(0f, 1f, 0f, 0f) });
                vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMax, 0f), color = col, uv0 = new Vector4(1f, 1f, 0f, 0f) });
                vh.AddVert(new UIVertex { position = new Vector3(r.xMax, r.yMin, 0f), color = col, uv0 = new Vector4(1f, 0f, 0f, 0f) });
                vh.AddTriangle(0, 1, 2);
                vh.AddTriangle(2, 3, 0);
                foreach (var e in effects)
                {
                    if (!e.isActiveAndEnabled) continue;
                    try { e.ModifyMesh(vh); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }
    }
}
