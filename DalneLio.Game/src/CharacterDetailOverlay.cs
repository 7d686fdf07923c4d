/*
 * Builds a full-screen detail view for one card: on the left, a stage that either cycles through
 * pose images or shows a single floating portrait disc, and on the right, an info panel with
 * rarity, element, role, power, skills and optional flavor text. Show creates the root and calls
 * Build once. After that, Update drives everything from unscaled time: the open and close fade
 * through ApplyOpen, automatic pose rotation, the per-pose slide, zoom and bob in ApplyPoses, and
 * the fallback bob. In capture mode the overlay is built frozen: it opens fully at once, poses
 * hold a fixed mid-animation age, and Close finishes immediately.
 */
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// キャラ詳細：決めポーズが交代で現れ、絵へゆっくり寄るもの。
    /// 決めポーズが無い番号は単一の絵＋備考にフォールバックする。
    /// </summary>
    public sealed class CharacterDetailOverlay : MonoBehaviour
    {
        /// <summary>
        /// Set once in Build and never changed afterwards.
        /// </summary>
        public CardDefinition Card { get; private set; }
        /// <summary>
        /// Cleared in Finish before it is invoked, so the callback runs at most once.
        /// </summary>
        private System.Action onClosed;
        private CanvasGroup group;
        /// <summary>
        /// Both are moved by ApplyOpen, so Build must create them before its first ApplyOpen call.
        /// </summary>
        private RectTransform stage, info;
        /// <summary>
        /// Stays null when pose art is used, which turns ApplyFallback into a no-op.
        /// </summary>
        private RectTransform fallbackRoot;

        /// <summary>決めポーズ層：静止画＋LivePortrait。</summary>
        private sealed class PoseLayer
        {
            public RectTransform Rect;
            public Image Image;
            public float Alpha;
            /// <summary>
            /// While negative, ApplyPoses skips all position and scale updates for this layer.
            /// </summary>
            public float Age = -1f;    // 表示してからの経過。止まっていれば負
            /// <summary>
            /// Sign flips both the entry offset and the drift direction; even indices get 1 and odd
            /// indices get -1.
            /// </summary>
            public float Dir = 1f;     // 入場する向き（左右交互）
        }
        private readonly List<PoseLayer> poses = new List<PoseLayer>();
        /// <summary>
        /// Holds the inner Mark images, not the clickable dots, and is only filled when there are
        /// two or more poses.
        /// </summary>
        private readonly List<Image> dots = new List<Image>();
        private int current;
        /// <summary>
        /// Seconds the current pose has been shown; ShowPose resets it, so picking a dot by hand
        /// also restarts the rotation timer.
        /// </summary>
        private float shownTime;
        private float openTime;
        /// <summary>
        /// Stays at -1 until Close sets it to 0; Update only advances it while closing.
        /// </summary>
        private float closeTime = -1f;
        private bool closing, frozen;

        // 4.5秒ごとにポーズを替える。
        public const float PoseInterval = 4.5f;
        /// <summary>
        /// An incoming pose's alpha rises by dt / FadeTime per frame, so it takes 0.7 s to reach
        /// full opacity.
        /// </summary>
        public const float FadeTime = 0.7f;
        public const float OpenTime = 0.28f;
        public const float CloseTime = 0.18f;
        /// <summary>
        /// Used both as the pose entry offset in pixels and as the spacing between indicator dots.
        /// </summary>
        private const float SlideIn = 46f;
        private const float Drift = 9f;
        /// <summary>
        /// The zoom moves between these two values over the first 5.2 s of a pose's age.
        /// </summary>
        private const float ZoomFrom = 1.045f, ZoomTo = 1.095f;
        private static readonly Vector2 StageCenter = new Vector2(-330f, 22f);
        private static readonly Vector2 PoseSize = new Vector2(580f, 870f);       // 決めポーズ画像
        private static readonly Vector2 DotsCenter = new Vector2(-330f, -460f);
        private static readonly Vector2 InfoCenter = new Vector2(505f, -10f);
        private static readonly Vector2 InfoSize = new Vector2(770f, 860f);
        private const float FallbackDiameter = 620f;

        public int PoseCount => poses.Count;
        public int CurrentPose => current;
        public bool IsClosing => closing;

        /// <summary>
        /// Returns null if parent or card is null; forcePortrait skips pose art so the
        /// single-picture fallback is always built.
        /// </summary>
        public static CharacterDetailOverlay Show(Transform parent, CardDefinition card,
            System.Action onClosed = null, bool forcePortrait = false)
        {
            if (parent == null || card == null) return null;
            var root = UIKit.CreateRect("CharacterDetail", parent);
            UIKit.Stretch(root, 0, 0, 0, 0);
            var overlay = root.gameObject.AddComponent<CharacterDetailOverlay>();
            overlay.Build(card, onClosed, forcePortrait);
            return overlay;
        }

        private void Build(CardDefinition card, System.Action closed, bool forcePortrait)
        {
            Card = card;
            onClosed = closed;
            // Read only once here; a change to capture mode after the overlay is built has no
            // effect on it.
            frozen = GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode;
            var self = (RectTransform)transform;
            // Its alpha fades the whole overlay, and Close turns off its interactable flag to
            // block input during the fade.
            group = gameObject.AddComponent<CanvasGroup>();
            var col = Theme.ElementColor(card.Element);

            var dim = UIKit.CreateDimmer(self, 0.94f);
            dim.color = Theme.WithAlpha(Color.Lerp(Theme.Background, Color.black, 0.35f), 0.95f);

            var glow = UIKit.CreateImage("Glow", self, Theme.WithAlpha(col, 0.36f), Sprites.SoftCircle);
            UIKit.Place(glow.rectTransform, StageCenter + new Vector2(0f, 40f), new Vector2(1500f, 1500f));
            var glow2 = UIKit.CreateImage("Glow2", self, Theme.WithAlpha(col, 0.14f), Sprites.SoftCircle);
            UIKit.Place(glow2.rectTransform, InfoCenter + new Vector2(120f, 260f), new Vector2(1100f, 900f));

            // 背景の大文字はその人物の名前。
            var watermark = UIKit.CreateText("Watermark", self, card.Name, 190, Theme.WithAlpha(col, 0.09f),
                new Vector2(-120f, 330f), new Vector2(1700f, 230f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.BestFit(watermark, 90, 190);

            stage = UIKit.CreateRect("Stage", self);
            UIKit.Place(stage, StageCenter, PoseSize);
            // forcePortrait supplies an empty list, so the count check below picks the fallback.
            var sprites = forcePortrait ? new List<Sprite>() : PoseArt.All(card.Id);
            if (sprites.Count > 0) BuildPoses(sprites, col);
            else BuildFallback(card, col);

            info = UIKit.CreateRect("Info", self);
            UIKit.Place(info, InfoCenter, InfoSize);
            BuildInfo(card, col);

            var heading = UIKit.CreateText("Heading", self, "キャラ詳細", 26, Theme.Accent,
                new Vector2(-760f, 488f), new Vector2(360f, 44f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.AddShadow(heading, new Color(0, 0, 0, 0.5f), 2f);
            UIKit.CreateButton("CloseButton", self, "閉じる", new Vector2(820f, 482f),
                new Vector2(200f, 64f), Theme.Button, Close, 28);
            UIKit.CreateText("EscHint", self, "Esc でも閉じます", 17, Theme.SubText,
                new Vector2(820f, 436f), new Vector2(240f, 26f), TextAnchor.MiddleCenter).raycastTarget = false;

            // The first pose appears without a crossfade, so the opening fade is the only
            // transition.
            if (poses.Count > 0) ShowPose(0, true);
            // When frozen, openTime starts at OpenTime, so ApplyOpen gives a = Ease(1) = 1 and the
            // overlay is fully shown. Otherwise it starts at alpha 0 with the stage shifted 60 px
            // left.
            openTime = frozen ? OpenTime : 0f;
            ApplyOpen();
        }

        private void BuildPoses(List<Sprite> sprites, Color col)
        {
            var frame = UIKit.CreateImage("Shadow", stage, new Color(0, 0, 0, 0.55f), Sprites.RoundedRect, raycast: true);
            UIKit.Place(frame.rectTransform, new Vector2(10f, -14f), PoseSize + new Vector2(16f, 16f));
            var border = UIKit.CreateImage("Border", stage, Color.Lerp(col, Color.white, 0.25f), Sprites.RoundedRect, raycast: true);
            UIKit.Place(border.rectTransform, Vector2.zero, PoseSize + new Vector2(10f, 10f));
            var window = UIKit.CreateImage("Frame", stage, Theme.Panel);
            UIKit.Place(window.rectTransform, Vector2.zero, PoseSize);
            // Clips the pose images, which are scaled up to 1.095 and shifted sideways, to the
            // frame's bounds.
            window.gameObject.AddComponent<RectMask2D>();

            for (int i = 0; i < sprites.Count; i++)
            {
                var img = UIKit.CreateImage("Pose" + (i + 1), window.transform, new Color(1, 1, 1, 0), sprites[i]);
                UIKit.Place(img.rectTransform, Vector2.zero, PoseSize);
                img.preserveAspect = false;   // 箱に合わせて起こす（張り出しは箱でマスク）
                LivePortrait.Attach(img, null, 0.55f, false);
                // Layers start with Age -1 and alpha 0 and stay hidden until ShowPose picks them.
                poses.Add(new PoseLayer { Rect = img.rectTransform, Image = img, Dir = i % 2 == 0 ? 1f : -1f });
            }
            // 下側の黒溜まり
            UIKit.Place(UIKit.CreateImage("Vignette", window.transform, new Color(0, 0, 0, 0.35f),
                Sprites.SoftCircle).rectTransform, new Vector2(0f, -PoseSize.y * 0.62f),
                new Vector2(PoseSize.x * 1.8f, PoseSize.y * 0.6f));

            // A single pose gets no dots, and Update also never rotates it.
            if (sprites.Count < 2) return;
            float spacing = SlideIn;
            // Centers the row on DotsCenter: for 3 sprites, startX = -(2 × 46) / 2 = -46, so the
            // dots sit at -46, 0 and 46.
            float startX = -(sprites.Count - 1) * spacing / 2f;
            for (int i = 0; i < sprites.Count; i++)
            {
                // Copies the loop variable so each click handler keeps its own index rather than
                // sharing i.
                int index = i;
                // Parented to the overlay root rather than the stage, so ApplyOpen's stage scale
                // and slide do not move the dots.
                var dot = UIKit.CreateImage("Dot" + (i + 1), transform, new Color(0, 0, 0, 0), null, false, true);
                UIKit.Place(dot.rectTransform, DotsCenter + new Vector2(startX + i * spacing, 0f), new Vector2(44f, 44f));
                var btn = dot.gameObject.AddComponent<Button>();
                btn.transition = Selectable.Transition.None;
                btn.onClick.AddListener(() =>
                {
                    // Clicks are ignored while closing or when the dot's pose is already current.
                    if (closing || index == current) return;
                    Audio.Sfx.Play(Audio.SfxId.Button);
                    ShowPose(index, false);
                });
                var mark = UIKit.CreateImage("Mark", dot.transform, Color.white, Sprites.Circle);
                UIKit.Place(mark.rectTransform, Vector2.zero, new Vector2(18f, 18f));
                dots.Add(mark);
            }
        }

        private void ShowPose(int index, bool instant)
        {
            // Out-of-range indices are ignored, which also covers the case of no poses at all.
            if (index < 0 || index >= poses.Count) return;
            current = index;
            shownTime = 0f;
            var p = poses[index];
            p.Age = 0f;
            p.Alpha = instant ? 1f : 0f;
            // Raises the new pose above the others so it fades in over the previous one; the
            // vignette is then moved back to the very top.
            p.Rect.SetAsLastSibling();
            var vignette = p.Rect.parent.Find("Vignette");
            if (vignette != null) vignette.SetAsLastSibling();
            // An instant switch hides every other pose at once; otherwise the previous pose stays
            // visible until ApplyPoses sees the new one reach full opacity.
            if (instant) {
                for (int i = 0; i < poses.Count; i++) if (i != index) poses[i].Alpha = 0f;
            }
            for (int i = 0; i < dots.Count; i++)
            {
                bool active = i == index;
                dots[i].color = active ? Theme.Accent : Theme.WithAlpha(Color.white, 0.38f);
                dots[i].rectTransform.sizeDelta = active ? new Vector2(22f, 22f) : new Vector2(15f, 15f);
            }
            // Age 1.2 is past the 0.8 s slide, with zoomT = 1.2 / 5.2 ≈ 0.23.
            if (frozen) p.Age = 1.2f;   // 撮影時は動きの途中の姿で止める
            // A zero step applies alpha and transform right away without advancing any age.
            ApplyPoses(0f);
        }

        /// <summary>撮影検証用に、指定のポーズを即座に出す。</summary>
        internal void DebugShowPose(int index) => ShowPose(index, true);

        /// <summary>
        /// Crossfades by raising only the current pose's alpha, and zeroes all other poses once the
        /// current one is opaque, so two layers overlap only during a fade.
        /// </summary>
        private void ApplyPoses(float dt)
        {
            bool currentOpaque = true;
            if (current >= 0 && current < poses.Count)
            {
                var cur = poses[current];
                if (!frozen)
                    cur.Alpha = Mathf.MoveTowards(cur.Alpha, 1f, dt / FadeTime);
                else cur.Alpha = 1f;   // 撮影時は即座に表示
                currentOpaque = cur.Alpha >= 1f;
            }
            for (int i = 0; i < poses.Count; i++)
            {
                var p = poses[i];
                bool active = i == current;
                // Frozen mode hides non-current poses at once, since the current pose is forced to
                // alpha 1 above.
                if (!active && (frozen || currentOpaque)) p.Alpha = 0f;
                // Resetting Age means a pose that is shown again later restarts its slide and zoom
                // from the beginning.
                if (p.Alpha <= 0f && !active) p.Age = -1f;   // 見えなくなったら動きも止める
                p.Image.color = new Color(1f, 1f, 1f, p.Alpha);
                // Fully transparent images are disabled rather than drawn at zero alpha.
                p.Image.enabled = p.Alpha > 0.001f;
                if (p.Age < 0f) continue;
                if (!frozen) p.Age += dt;
                // slideT is 1 at age 0 and falls with an eased curve to 0 at 0.8 s.
                float slideT = 1f - Ease(Mathf.Clamp01(p.Age / 0.8f));
                float zoomT = Mathf.Clamp01(p.Age / 5.2f);
                // With Dir = 1, x is 46 + 9 = 55 at age 0; it settles at 9 once the slide ends and
                // reaches 9 × (1 − 2) = -9 by 5.2 s, so the image drifts from +9 to -9.
                float x = p.Dir * (SlideIn * slideT + Drift * (1f - 2f * zoomT));
                // Scale starts at 1.045 + 0.03 = 1.075, dips toward 1.045 as the slide ends, then
                // climbs to 1.095 at 5.2 s.
                float z = Mathf.Lerp(ZoomFrom, ZoomTo, zoomT) + 0.03f * slideT;
                // A vertical bob of ±3 px with a 3.2 s period; it keeps running after the zoom has
                // stopped.
                float y = 3f * Mathf.Sin(p.Age * Mathf.PI * 2f / 3.2f);
                p.Rect.anchoredPosition = new Vector2(x, y);
                p.Rect.localScale = new Vector3(z, z, 1f);
            }
        }

        /// <summary>
        /// Cubic ease-out: for example, k = 0.5 gives 1 − 0.5³ = 0.875.
        /// </summary>
        private static float Ease(float k) => 1f - (1f - k) * (1f - k) * (1f - k);

        // ---------------------------------------------------------------
        //  フォールバック（決めポーズが無い番号は単一の絵＋備考）
        // ---------------------------------------------------------------

        private void BuildFallback(CardDefinition card, Color col)
        {
            fallbackRoot = UIKit.CreateRect("Fallback", stage);
            UIKit.Place(fallbackRoot, new Vector2(0, 40f), new Vector2(FallbackDiameter, FallbackDiameter));
            UIKit.Place(UIKit.CreateImage("Shadow", fallbackRoot, new Color(0, 0, 0, 0.5f), Sprites.SoftCircle)
                .rectTransform, new Vector2(8f, -18f), Vector2.one * (FallbackDiameter * 1.12f));
            UIKit.Place(UIKit.CreateImage("Halo", fallbackRoot, Theme.WithAlpha(col, 0.55f), Sprites.SoftCircle)
                .rectTransform, Vector2.zero, Vector2.one * (FallbackDiameter * 1.35f));
            var disc = UIKit.CreateImage("Disc", fallbackRoot, col, Sprites.Circle);
            UIKit.Place(disc.rectTransform, Vector2.zero, Vector2.one * FallbackDiameter);
            // With no portrait sprite, the card's ShortName is drawn on the disc instead.
            var sprite = Portraits.Get(card.Id);
            if (sprite != null)
            {
                var image = UIKit.CreateImage("Picture", disc.transform, Color.white, sprite);
                UIKit.Stretch(image.rectTransform, 18f, 18f, 18f, 18f);
                image.preserveAspect = true;
                LivePortrait.Attach(image, card.Id);
            }
            else
            {
                var initial = UIKit.CreateText("Initial", disc.transform, card.ShortName, 150, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.Stretch(initial.rectTransform, 40f, 40f, 40f, 40f);
                UIKit.BestFit(initial, 60, 150);
                UIKit.AddShadow(initial, new Color(0, 0, 0, 0.5f), 3f);
            }
            var ring = UIKit.CreateImage("Ring", disc.transform, new Color(1, 1, 1, 0.9f), PieceSprites.ThinRing);
            UIKit.Stretch(ring.rectTransform, 0, 0, 0, 0);
            UIKit.CreateText("Note", stage, "決めポーズの絵は準備中です", 20, Theme.SubText,
                new Vector2(0f, -380f), new Vector2(520f, 32f), TextAnchor.MiddleCenter).raycastTarget = false;
        }

        private void ApplyFallback()
        {
            if (fallbackRoot == null) return;
            // When frozen, t is 0, so sin is 0 and the disc rests at its base height of 40.
            float t = frozen ? 0f : Time.unscaledTime;    // 撮影時は止める
            // Bobs ±10 px around y = 40 with a 3.6 s period, written fresh each frame from
            // absolute time.
            fallbackRoot.anchoredPosition = new Vector2(0f, 40f + 10f * Mathf.Sin(t * Mathf.PI * 2f / 3.6f));
        }

        // ---------------------------------------------------------------
        //  情報パネル
        // ---------------------------------------------------------------

        private void BuildInfo(CardDefinition card, Color col)
        {
            UIKit.CreatePanel("Border", info, Vector2.zero, InfoSize + new Vector2(8f, 8f),
                Theme.WithAlpha(Color.Lerp(Theme.PanelBorder, col, 0.35f), 0.95f));
            var panel = UIKit.CreatePanel("Panel", info, Vector2.zero, InfoSize, Theme.WithAlpha(Theme.Panel, 0.94f));

            // With InfoSize 770×860 this gives top = 430, width = 706 and left = -353, so content
            // keeps a 32 px inset on each side.
            float top = InfoSize.y / 2f, width = InfoSize.x - 64f, left = -InfoSize.x / 2f + 32f;
            var rarity = RarityStyle.CreateBadge(panel.transform, card.Rarity, new Vector2(left + 48f, top - 52f),
                new Vector2(96f, 42f), 24);
            // Each Chip call returns the left edge for the next chip: from -245, a 130 px chip
            // moves x to -245 + 130 + 12 = -103.
            float x = left + 108f;
            x = Chip(panel.transform, ElementRules.JapaneseName(card.Element) + "属性", col, Color.white, x, top - 52f, 130f);
            // Heal uses green, Support uses the accent color, and every other role uses the danger
            // color.
            Color typeColor = card.Role == Role.Heal ? Theme.HealGreen
                : card.Role == Role.Support ? Theme.Accent : Theme.Danger;
            x = Chip(panel.transform, RoleNames.JapaneseName(card.Role) + "タイプ", typeColor, Theme.Background, x, top - 52f, 150f);
            // The last chip's return value is not needed.
            if (card.Limited) Chip(panel.transform, "期間限定", Theme.Danger, Color.white, x, top - 52f, 130f);

            var name = UIKit.CreateText("Name", panel.transform, card.Name, 64, Theme.Text,
                new Vector2(0f, top - 128f), new Vector2(width, 86f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(name, 36, 64);
            UIKit.AddShadow(name, new Color(0, 0, 0, 0.55f), 3f);

            UIKit.CreateText("PowerLabel", panel.transform, card.Role == Role.Heal ? "回復力" : "攻撃力",
                24, Theme.SubText, new Vector2(left + 50f, top - 205f), new Vector2(100f, 40f),
                TextAnchor.MiddleLeft, FontStyle.Bold).raycastTarget = false;
            var power = UIKit.CreateText("Power", panel.transform, card.Power.ToString(), 46,
                card.Role == Role.Heal ? Theme.HealGreen : Theme.Text,
                new Vector2(left + 210f, top - 205f), new Vector2(200f, 56f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.AddShadow(power, new Color(0, 0, 0, 0.5f), 2f);

            UIKit.Place(UIKit.CreateImage("Line", panel.transform, Theme.WithAlpha(col, 0.6f)).rectTransform,
                new Vector2(0f, top - 246f), new Vector2(width, 3f));

            // flavorがあるときは本文の領域を縮める。
            bool hasFlavor = !string.IsNullOrEmpty(card.Flavor);
            float skillTop = top - 268f;
            // With top = 430, skillBottom is -280 when there is flavor text and -394 without it,
            // so the skill box is 442 or 556 px tall below skillTop = 162.
            float skillBottom = hasFlavor ? -top + 150f : -top + 36f;
            var skills = UIKit.CreateText("Skills", panel.transform, "", 28, Theme.Text,
                new Vector2(0f, (skillTop + skillBottom) / 2f), new Vector2(width, skillTop - skillBottom),
                TextAnchor.UpperLeft);
            skills.lineSpacing = 1.05f;
            UIKit.FitWrappedText(skills, CardView.SkillDescription(card, false), 18, 28);

            if (hasFlavor)
            {
                UIKit.Place(UIKit.CreateImage("FlavorLine", panel.transform, Theme.WithAlpha(Theme.SubText, 0.3f)).rectTransform,
                    new Vector2(0f, -top + 140f), new Vector2(width, 2f));
                var flavor = UIKit.CreateText("Flavor", panel.transform, "", 22, Theme.SubText,
                    new Vector2(0f, -top + 78f), new Vector2(width, 104f), TextAnchor.MiddleLeft, FontStyle.Italic);
                UIKit.FitWrappedText(flavor, card.Flavor, 16, 22);
            }
        }

        /// <summary>
        /// Places a fixed-height 42 px chip whose left edge is at left, and returns that edge plus
        /// its width plus a 12 px gap.
        /// </summary>
        private static float Chip(Transform parent, string text, Color bg, Color fg, float left, float y, float width)
        {
            var chip = UIKit.CreatePanel("Chip", parent, new Vector2(left + width / 2f, y), new Vector2(width, 42f), bg);
            var label = UIKit.CreateText("Label", chip.transform, text, 22, fg, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(label.rectTransform, 4f, 2f, 4f, 2f);
            return left + width + 12f;
        }

        // ---------------------------------------------------------------
        //  終了・開閉
        // ---------------------------------------------------------------

        public void Close()
        {
            // Repeated calls do nothing once a close has started.
            if (closing) return;
            closing = true;
            closeTime = 0f;
            group.interactable = false;
            // When frozen, Update's fade is skipped and the overlay is destroyed right away.
            if (frozen) Finish();   // 撮影時はフェードを待たずに閉じる
        }

        private void Finish()
        {
            // The callback is taken and cleared before Destroy, which Unity defers to the end of
            // the frame, so the callback still runs while the object exists.
            var done = onClosed;
            onClosed = null;
            Destroy(gameObject);
            done?.Invoke();
        }

        /// <summary>
        /// Opening uses the eased curve with scale going from 0.96 to 1; closing fades linearly
        /// with scale going from 0.97 to 1. The stage slides in from 60 px left and the panel from
        /// 60 px right.
        /// </summary>
        private void ApplyOpen()
        {
            float a;
            if (closing) a = 1f - Mathf.Clamp01(closeTime / CloseTime);
            else a = Ease(Mathf.Clamp01(openTime / OpenTime));
            group.alpha = a;
            float s = closing ? Mathf.Lerp(0.97f, 1f, a) : Mathf.Lerp(0.96f, 1f, a);
            stage.anchoredPosition = StageCenter + new Vector2(-60f * (1f - a), 0f);
            stage.localScale = new Vector3(s, s, 1f);
            info.anchoredPosition = InfoCenter + new Vector2(60f * (1f - a), 0f);
        }

        private void Update()
        {
            // Unscaled time keeps the overlay animating while the game's timescale is paused; the
            // 0.1 s cap keeps a frame hitch from skipping the animation forward.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (closing)
            {
                closeTime += dt;
                ApplyOpen();
                // Once the fade passes CloseTime (0.18 s), the object is destroyed and the
                // callback is invoked.
                if (closeTime >= CloseTime) Finish();
                // Returning here freezes pose rotation and Escape handling for the rest of the
                // close fade.
                return;
            }
            if (!frozen && openTime < OpenTime) { openTime += dt; ApplyOpen(); }

            // Escape only acts when this overlay is the last child of its parent, so stacked
            // overlays close one at a time from the top.
            if (Input.GetKeyDown(KeyCode.Escape) && transform.GetSiblingIndex() == transform.parent.childCount - 1)
            {
                Close();
                return;
            }
            if (poses.Count > 0)
            {
                if (!frozen && poses.Count > 1)
                {
                    shownTime += dt;
                    // Wraps around: with 3 poses, index 2 moves to 0.
                    if (shownTime >= PoseInterval) ShowPose((current + 1) % poses.Count, false);
                }
                ApplyPoses(frozen ? 0f : dt);
            }
            // Runs every frame but returns at once when pose art is used.
            ApplyFallback();
        }
    }
}
