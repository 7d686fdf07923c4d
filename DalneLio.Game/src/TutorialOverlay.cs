/*
 * Draws an in-game tutorial layer: a speech bubble that types out the current beat's lines, and
 * four dimming panels laid around a target rect so that only the target stays bright. The caller
 * feeds beats through SetBeat and then calls Tick every frame with the resolved target and a ready
 * flag. Tick decides visibility, advances typing, and places the dims, the pulsing frame, the
 * bubble and the pointer. Clicks on the dims advance lines and finish Read beats through the
 * callback. TutorialTargets is a static name-to-rect registry the caller can use to find the
 * target and the ready predicate it passes in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalneLio.Core;
using DalneLio.Game.Story;
using UnityEngine;
using UnityEngine.UI;

/// ゲーム中のチュートリアル表示。
///
/// 四枚の暗幕を目標の周囲に敷くことで「そこだけ明るく見える」穴を作る。
///
/// 操作はすべてイベントの形で返し、状態は呼び出し側が持つ。
namespace DalneLio.Game {
    public sealed class TutorialOverlay : MonoBehaviour {
        public const float CharsPerSecond = 32f;
        /// <summary>
        /// Tip beats use the lighter dim alpha; the pad grows the hole by 12 units on every side,
        /// so a 100×50 target leaves a 124×74 gap.
        /// </summary>
        const float DimAlpha = 0.62f, TipDimAlpha = 0.35f, HolePad = 12f;
        const float BubbleW = 860f, BubbleH = 176f, PortraitSize = 168f;
        /// <summary>
        /// Far is the half-extent used for panels that must cover the whole canvas whatever its
        /// size.
        /// </summary>
        const float Gap = 86f, Far = 3000f;

        readonly Image[] dims = new Image[4];
        readonly Image[] edges = new Image[4];
        RectTransform rt, content, pointer;
        Text pointerText, pointerLabel;
        RectTransform bubbleRoot;
        Image bubble, namePlate;
        Text bubbleText, nextMark, nameText;
        RectTransform portrait;
        Image readCatcher;
        Button skipButton;

        TutorialBeat beat;
        IReadOnlyList<StoryLine> lines = Array.Empty<StoryLine>();
        int lineIndex;
        /// <summary>
        /// wrapped holds the bubble text after line wrapping, visibleTotal counts its non-newline
        /// characters, and shown is a fractional count of characters revealed so far.
        /// </summary>
        string wrapped = "";
        int visibleTotal;
        float shown;
        Action onRead;
        bool tip;
        /// <summary>
        /// NaN never compares equal, so this forces the next Tick to reposition the bubble.
        /// </summary>
        Vector2 lastBubblePos = new Vector2(float.NaN, float.NaN);
        float time;

        public bool IsShowing => content != null && content.gameObject.activeSelf;
        public int LineIndex => lineIndex;

        public static TutorialOverlay Create(RectTransform parent, Action onSkip) {
            var raw = UIKit.CreateRect("TutorialOverlay", parent);
            UIKit.Stretch(raw, 0, 0, 0, 0);
            var o = raw.gameObject.AddComponent<TutorialOverlay>();
            o.rt = raw;
            o.Build(onSkip);
            // Content stays hidden until the first Tick decides the overlay should show.
            o.content.gameObject.SetActive(false);
            return o;
        }

        void Build(Action onSkip) {
            content = UIKit.CreateRect("Content", rt);
            UIKit.Stretch(content, 0, 0, 0, 0);

            for (int i = 0; i < 4; i++) {
                // Each dim is a click area, so tapping the darkened region advances the dialogue
                // instead of reaching the game.
                dims[i] = UIKit.CreateImage("Dim" + i, content, new Color(0, 0, 0, DimAlpha), null, false, true);
                var r = dims[i].rectTransform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
                StoryClickArea.Attach(dims[i], OnDimClicked);
            }
            // The catcher extends Far beyond each edge and is enabled only by Tick; being
            // transparent, it adds no darkness.
            readCatcher = UIKit.CreateImage("ReadCatcher", content, new Color(0, 0, 0, 0), null, false, true);
            UIKit.Stretch(readCatcher.rectTransform, -Far, -Far, -Far, -Far);
            StoryClickArea.Attach(readCatcher, OnDimClicked);

            for (int i = 0; i < 4; i++) {
                edges[i] = UIKit.CreateImage("Edge" + i, content, Theme.Accent, null, false, false);
                var r = edges[i].rectTransform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(0.5f, 0.5f);
            }

            pointer = UIKit.CreateRect("Pointer", content);
            UIKit.Place(pointer, Vector2.zero, new Vector2(160, 80));
            pointerText = UIKit.CreateText("Arrow", pointer, "▼", 54, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Place(pointerText.rectTransform, Vector2.zero, new Vector2(80, 70));
            UIKit.AddShadow(pointerText, new Color(0, 0, 0, 0.6f), 3);
            pointerLabel = UIKit.CreateText("Label", pointer, "", 22, Theme.Text, TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.Place(pointerLabel.rectTransform, new Vector2(110, 0), new Vector2(140, 40));
            UIKit.AddShadow(pointerLabel, new Color(0, 0, 0, 0.7f), 2);

            bubbleRoot = UIKit.CreateRect("Bubble", content);
            // Root width is 860 + 168 + 30 = 1058, so the box centre sits at 529 − 430 = 99 and
            // the portrait centre at −529 + 84 = −445, placing them side by side.
            float rootW = BubbleW + PortraitSize + 30;
            UIKit.Place(bubbleRoot, Vector2.zero, new Vector2(rootW, Mathf.Max(BubbleH, PortraitSize) + 40));
            float boxX = rootW / 2f - BubbleW / 2f;
            float boxY = 0;
            float px = -rootW / 2f + PortraitSize / 2f;
            bubble = UIKit.CreatePanel("Box", bubbleRoot, new Vector2(boxX, boxY), new Vector2(BubbleW, BubbleH), Theme.WithAlpha(Theme.Accent, 0.85f), false);
            var fill = UIKit.CreateImage("Fill", bubble.transform, Theme.WithAlpha(Theme.Panel, 0.97f), Sprites.RoundedRect, true, false);
            UIKit.Stretch(fill.rectTransform, 3, 3, 3, 3);
            bubbleText = UIKit.CreateText("Text", bubble.transform, "", 30, Theme.Text, TextAnchor.MiddleLeft);
            bubbleText.supportRichText = true;
            bubbleText.lineSpacing = 1.2f;
            UIKit.Stretch(bubbleText.rectTransform, 36f, 22f, 56f, 22f);
            nextMark = UIKit.CreateText("Next", bubble.transform, "▼", 24, Theme.Accent, TextAnchor.MiddleCenter);
            UIKit.Place(nextMark.rectTransform, new Vector2(BubbleW / 2f - 32, -BubbleH / 2f + 26), new Vector2(30, 30));

            portrait = StoryWidgets.CreatePortrait(bubbleRoot, "Guide", "f_rin", new Vector2(px, 10), PortraitSize, false);
            // Portrait graphics ignore raycasts so they never swallow clicks meant for the dims or
            // the game.
            foreach (var g in portrait.GetComponentsInChildren<Graphic>()) g.raycastTarget = false;
            // If the card lookup fails, the name plate falls back to the button colour and a fixed
            // name.
            CardDatabase.TryGet("f_rin", out var rin);
            namePlate = UIKit.CreatePanel("NamePlate", bubbleRoot, new Vector2(px, -90), new Vector2(150, 40), rin != null ? Theme.ElementColor(rin.Element) : Theme.Button, false);
            nameText = UIKit.CreateText("Name", namePlate.transform, rin != null ? rin.ShortName : "リン", 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(nameText.rectTransform, 0, 0, 0, 0);
            UIKit.AddShadow(nameText, new Color(0, 0, 0, 0.5f), 2);

            skipButton = UIKit.CreateButton("Skip", bubbleRoot, "スキップ", new Vector2(boxX + BubbleW / 2f - 90, 0), new Vector2(150, 46), Theme.WithAlpha(Theme.Button, 0.97f), onSkip, 22);
            UIKit.AddOutline(skipButton.targetGraphic, Theme.WithAlpha(Theme.Text, 0.6f), 2);
        }

        /// <summary>
        /// Replaces all per-beat state; lines stay empty when showLines is false or the beat is
        /// null, which hides the bubble. The read callback is held until a click finishes a Read
        /// beat.
        /// </summary>
        public void SetBeat(TutorialBeat b, bool showLines, bool allowSkip, Action onReadDone, bool tipMode = false) {
            beat = b;
            tip = tipMode;
            onRead = onReadDone;
            lines = b != null && showLines ? b.Lines : Array.Empty<StoryLine>();
            lineIndex = 0;
            skipButton.gameObject.SetActive(allowSkip);
            foreach (var d in dims) d.color = new Color(0, 0, 0, tip ? TipDimAlpha : DimAlpha);
            lastBubblePos = new Vector2(float.NaN, float.NaN);
            ShowLine(false);
        }

        public void CompleteLine() {
            // Jumps the reveal counter to the end; Render then writes the full wrapped text.
            shown = visibleTotal;
            Render();
        }

        void ShowLine(bool complete) {
            bool show = lineIndex < lines.Count;
            bubbleRoot.gameObject.SetActive(show);
            if (!show) { wrapped = ""; visibleTotal = 0; shown = 0; return; }
            UIKit.SetWrappedText(bubbleText, lines[lineIndex].Text);
            // Reading the text back takes the wrapped form, so the reveal counts the same
            // characters that are displayed.
            wrapped = bubbleText.text ?? "";
            visibleTotal = 0;
            // Newlines are skipped so the typing speed is measured in visible characters only.
            foreach (var ch in wrapped) if (ch != '\n') visibleTotal++;
            shown = complete ? visibleTotal : 0;
            Render();
        }

        /// <summary>
        /// True while the current line still has unrevealed characters; false once every line is
        /// shown.
        /// </summary>
        bool IsTyping => lineIndex < lines.Count && shown < visibleTotal;

        void OnDimClicked() {
            if (beat == null) return;
            // A click first completes the typing line, then advances to the next line, and only on
            // the last line of a Read beat fires the callback.
            if (IsTyping) { CompleteLine(); return; }
            if (lineIndex + 1 < lines.Count) { lineIndex++; ShowLine(false); return; }
            // The callback is cleared before it is invoked, so it fires at most once per SetBeat
            // even if it re-enters.
            if (beat.Kind == TutorialBeatKind.Read) { var cb = onRead; onRead = null; cb?.Invoke(); }
        }

        /// target はゲーム画面側の押させたい要素の rect。
        /// ready が偽の間は表示しない。
        public void Tick(RectTransform target, bool ready) {
            // Only Press and LongPress beats with a named target require one; other beats may show
            // without a hole.
            bool wantsTarget = beat != null && !string.IsNullOrEmpty(beat.Target)
                && (beat.Kind == TutorialBeatKind.Press || beat.Kind == TutorialBeatKind.LongPress);
            // Wait beats, a false ready flag, or a missing required target hide the whole overlay,
            // and nothing else runs this frame.
            bool want = beat != null && beat.Kind != TutorialBeatKind.Wait && ready && (!wantsTarget || target != null);
            if (content.gameObject.activeSelf != want) content.gameObject.SetActive(want);
            if (!want) return;

            // Unscaled time keeps typing and animation running when the game's time scale is zero.
            float dt = Time.unscaledDeltaTime;
            time += dt;
            // At 32 characters per second, a 20-frame burst at 1/60 s reveals about 10.7, which
            // Render floors to 10.
            if (IsTyping) { shown = Mathf.Min(visibleTotal, shown + CharsPerSecond * dt); Render(); }
            // The transparent full-screen catcher only exists for Read beats so that a click
            // anywhere advances; otherwise clicks inside the hole reach the game.
            readCatcher.gameObject.SetActive(beat.Kind == TutorialBeatKind.Read);

            var hole = new Rect();
            bool hasHole = target != null && TryGetRect(target, out hole);
            // The padded hole feeds both the dims and the frame, so the two stay aligned.
            if (hasHole) hole = new Rect(hole.xMin - HolePad, hole.yMin - HolePad, hole.width + HolePad * 2, hole.height + HolePad * 2);
            LayoutDims(hole, hasHole);

            // pulse swings between 0.1 and 1.0, giving the frame an alpha between 0.55 and 1.0.
            float pulse = 0.55f + 0.45f * Mathf.Sin(time * 4f);
            for (int i = 0; i < 4; i++) {
                edges[i].gameObject.SetActive(hasHole);
                edges[i].color = Theme.WithAlpha(Theme.Accent, 0.5f + 0.5f * pulse);
            }
            if (hasHole) LayoutEdges(hole);

            // With these constants boxH is max(176, 168) + 40 = 216, so the clamp keeps the bubble
            // centre within ±422.
            float boxH = Mathf.Max(BubbleH, PortraitSize) + 40f;
            Vector2 pos;
            bool below;
            if (!hasHole) { pos = new Vector2(0, -330); below = false; }
            else {
                // A hole in the lower half puts the bubble above it (below is true), and one in
                // the upper half puts it beneath, so the bubble never covers the target.
                below = hole.center.y < 0;
                float y = below ? hole.yMax + Gap + boxH / 2 : hole.yMin - Gap - boxH / 2;
                y = Mathf.Clamp(y, -540f + boxH / 2 + 10, 540f - boxH / 2 - 10);
                pos = new Vector2(0, y);
            }
            // Position writes are skipped while the bubble stays put; the skip button moves 92
            // units toward the side facing away from the hole.
            if (pos != lastBubblePos) {
                bubbleRoot.anchoredPosition = pos; lastBubblePos = pos;
                var skip = (RectTransform)skipButton.transform;
                skip.anchoredPosition = new Vector2(skip.anchoredPosition.x, (below ? 1 : -1) * 92f);
            }

            bool showAim = hasHole && beat.Kind != TutorialBeatKind.Read;
            pointer.gameObject.SetActive(showAim);
            if (showAim) {
                float bob = Mathf.Abs(Mathf.Sin(time * 5f)) * 14f;
                // The pointer sits on the same side as the bubble and points toward the hole: ▼
                // above it, ▲ below it, bobbing up to 14 units away.
                bool above = below;
                float aimY = above ? hole.yMax + 40 + bob : hole.yMin - 40 - bob;
                // The horizontal clamp keeps the 160-wide pointer and its label from running
                // off-screen for targets near the edge.
                pointer.anchoredPosition = new Vector2(Mathf.Clamp(hole.center.x, -880f, 880f), aimY);
                pointerText.text = above ? "▼" : "▲";
                pointerLabel.text = beat.Kind == TutorialBeatKind.LongPress ? "長押し" : "タップ";
            }

            bool atLast = lineIndex + 1 >= lines.Count;
            // The next mark shows between lines, and also on the last line of a Read beat,
            // where a click finishes the beat.
            bool markNext = !IsTyping && (beat.Kind == TutorialBeatKind.Read || !atLast);
            nextMark.gameObject.SetActive(markNext && (Mathf.Repeat(time, 1f) < 0.65f));
        }

        /// キャンバス座標の矩形を求める。
        bool TryGetRect(RectTransform target, out Rect r) {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var c in corners) {
                var lp = rt.InverseTransformPoint(c);
                x0 = Mathf.Min(x0, lp.x); y0 = Mathf.Min(y0, lp.y);
                x1 = Mathf.Max(x1, lp.x); y1 = Mathf.Max(y1, lp.y);
            }
            r = Rect.MinMaxRect(x0, y0, x1, y1);
            // A rect one unit or smaller is treated as no hole, and Tick then dims the whole
            // screen.
            return r.width > 1 && r.height > 1;
        }

        void LayoutDims(Rect hole, bool hasHole) {
            // Without a hole, a single panel covers everything and the other three are hidden.
            if (!hasHole) {
                SetRect(dims[0], Rect.MinMaxRect(-Far, -Far, Far, Far));
                for (int i = 1; i < 4; i++) dims[i].gameObject.SetActive(false);
                dims[0].gameObject.SetActive(true);
                return;
            }
            for (int i = 0; i < 4; i++) dims[i].gameObject.SetActive(true);
            // The top and bottom panels span the full width, while the left and right ones span
            // only the hole's height, so the four never overlap and never double the dim.
            SetRect(dims[0], Rect.MinMaxRect(-Far, hole.yMax, Far, Far));   // 上
            SetRect(dims[1], Rect.MinMaxRect(-Far, -Far, Far, hole.yMin));  // 下
            SetRect(dims[2], Rect.MinMaxRect(-Far, hole.yMin, hole.xMin, hole.yMax)); // 左
            SetRect(dims[3], Rect.MinMaxRect(hole.xMax, hole.yMin, Far, hole.yMax));  // 右
        }

        void LayoutEdges(Rect hole) {
            // The frame is 5 units thick outside the hole; the top and bottom strips reach 5 past
            // each side to fill the corners.
            SetRect(edges[0], Rect.MinMaxRect(hole.xMin - 5, hole.yMax, hole.xMax + 5, hole.yMax + 5));
            SetRect(edges[1], Rect.MinMaxRect(hole.xMin - 5, hole.yMin - 5, hole.xMax + 5, hole.yMin));
            SetRect(edges[2], Rect.MinMaxRect(hole.xMin - 5, hole.yMin, hole.xMin, hole.yMax));
            SetRect(edges[3], Rect.MinMaxRect(hole.xMax, hole.yMin, hole.xMax + 5, hole.yMax));
        }

        static void SetRect(Graphic g, Rect r) {
            var rr = g.rectTransform;
            rr.anchoredPosition = r.center;
            // Negative sizes are clamped to zero, so a hole reaching past Far only collapses a
            // panel.
            rr.sizeDelta = new Vector2(Mathf.Max(0, r.width), Mathf.Max(0, r.height));
        }

        void Render() {
            // Example: with wrapped "ab\ncd" and shown 2.7, n is 2; the loop keeps "ab\n", stops
            // at 'c', and the rest is appended in a transparent colour.
            int n = Mathf.FloorToInt(shown);
            if (n >= visibleTotal) { bubbleText.text = wrapped; return; }
            var sb = new StringBuilder(wrapped.Length + 32);
            int taken = 0, i = 0;
            for (; i < wrapped.Length; i++) {
                char c = wrapped[i];
                if (c != '\n') { if (taken >= n) break; taken++; }
                sb.Append(c);
            }
            // The hidden tail stays in the string, so wrapping and layout do not shift as
            // characters appear.
            if (i < wrapped.Length) sb.Append("<color=#00000000>").Append(wrapped, i, wrapped.Length - i).Append("</color>");
            bubbleText.text = sb.ToString();
        }
    }

    /// ゲーム側の画面要素を名前で引けるようにするもの。
    /// 参照が切れたら空を返す。
    public static class TutorialTargets {
        /// <summary>
        /// The owner is checked with Unity's null test, so an entry dies with its destroyed owner.
        /// </summary>
        struct Entry { public UnityEngine.Object Owner; public Func<RectTransform> Get; }

        static readonly Dictionary<string, Entry> Map = new Dictionary<string, Entry>();
        static UnityEngine.Object readyOwner;
        static Func<bool> ready;

        public static void Register(UnityEngine.Object owner, string name, Func<RectTransform> get) {
            if (owner == null || string.IsNullOrEmpty(name) || get == null) return;
            // A second registration under the same name replaces the first.
            Map[name] = new Entry { Owner = owner, Get = get };
        }

        public static void Register(UnityEngine.Object owner, string name, Component c) {
            if (c == null) return;
            var rt = (RectTransform)c.transform;
            // The RectTransform is captured once, so later lookups return that same object.
            Register(owner, name, () => rt);
        }

        /// <summary>
        /// Only one ready predicate exists at a time; each call replaces the previous owner and
        /// predicate.
        /// </summary>
        public static void SetReady(UnityEngine.Object owner, Func<bool> isReady) {
            readyOwner = owner;
            ready = isReady;
        }

        public static RectTransform Resolve(string name) {
            // Null is returned for unknown names, destroyed owners, throwing getters, null
            // results, or targets inactive in the hierarchy; Tick then hides the overlay for beats
            // that need a target.
            if (string.IsNullOrEmpty(name) || !Map.TryGetValue(name, out var e)) return null;
            if (e.Owner == null) return null;
            RectTransform rt;
            try { rt = e.Get(); } catch (Exception ex) { Debug.LogException(ex); return null; }
            if (rt == null || !rt.gameObject.activeInHierarchy) return null;
            return rt;
        }

        public static bool IsReady {
            get {
                // Readiness defaults to true when no predicate is set or its owner is gone, and a
                // throwing predicate counts as not ready.
                if (ready == null || readyOwner == null) return true;
                try { return ready(); } catch (Exception ex) { Debug.LogException(ex); return false; }
            }
        }

        public static void Clear() {
            // Drops every registered target together with the ready predicate.
            Map.Clear();
            readyOwner = null;
            ready = null;
        }
    }
}
