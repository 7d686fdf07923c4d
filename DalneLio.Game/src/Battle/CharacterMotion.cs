/*
 * Drives short, self-destroying animations on a Unity UI canvas: the base MonoBehaviour owns the
 * clock, and each subclass supplies the visuals. Each subclass's static Create builds its objects
 * and then calls Begin, which runs Step(-1, 0) so the first pose is drawn before any Update. Every
 * Update advances elapsed by the capped frame time times speed and calls Step(prev, now).
 * Subclasses fire one-shot effects with Crossed when a time mark falls in (prev, now]. When
 * elapsed reaches Duration the object destroys itself, Hold freezes it at a chosen time, and
 * SkillCutIn keeps its newest instance in a static field so that a new one hurries the old one
 * out.
 */
using System;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    // ------------------------------------------------------------------
    // CharacterMotion — キャラクターが盤面へ飛び出す／カットインする演出。
    //
    //   PiecePopOut   配置した瞬間、対応する盤セルから現れる
    //   SkillCutIn    スキルを発動したとき中央を横切る
    //
    // Hold で経過時間を止めると、演出の途中のまま一時停止できる。
    // ------------------------------------------------------------------
    public abstract class CharacterMotion : MonoBehaviour
    {
        /// <summary>これ以上の倍速では省略した演出になる。</summary>
        public const float CompactSpeed = 3.5f;

        /// <summary>
        /// Effect system given to Begin. PiecePopOut emits its puff and scatter through it and
        /// checks it for null first.
        /// </summary>
        protected FxSystem fx;
        protected RectTransform rt;
        /// <summary>
        /// Time multiplier used in Update. Begin floors it at 0.1, so a zero or negative scale can
        /// neither stop nor reverse the clock.
        /// </summary>
        protected float speed = 1f;

        /// <summary>
        /// Animation time in seconds, on the same scale as Duration and HoldPoint. Update and
        /// SkipTo only move it forward, but Hold can set it anywhere in [0, Duration - 0.001].
        /// </summary>
        private float elapsed;
        /// <summary>
        /// While this is set, Update returns at once: the clock stops, Step is not called, and the
        /// object is not destroyed until Release.
        /// </summary>
        private bool held;

        public abstract float Duration { get; }

        /// <summary>一時停止すると、この位置で止まる。</summary>
        public abstract float HoldPoint { get; }

        public float Elapsed => elapsed;

        /// <summary>
        /// Draws the pose for time now. prev is the previously drawn time, or -1 on the first call,
        /// so an implementation can build the pose from now alone and still detect marks passed
        /// since the last frame.
        /// </summary>
        protected abstract void Step(float prev, float now);

        /// <summary>
        /// Create must call this last, after every field that Step reads exists, because it runs
        /// Step(-1, 0) immediately. The cast assumes the object was made as a RectTransform, which
        /// both Create methods do.
        /// </summary>
        protected void Begin(FxSystem fxSystem, float speedScale)
        {
            fx = fxSystem;
            speed = Mathf.Max(0.1f, speedScale);
            rt = (RectTransform)transform;
            Step(-1f, 0f);
        }

        /// <summary>指定した時刻へ移って止まる。</summary>
        public void Hold(float at)
        {
            float earlier = elapsed;
            // Clamped just below Duration so a hold never lands on the time at which Update
            // destroys the object. Example: with Duration 0.8, Hold(2) gives 0.799.
            elapsed = Mathf.Clamp(at, 0f, Duration - 0.001f);
            // prev is the smaller of the old and new times. Moving forward, marks in between still
            // fire. Moving back, prev equals now and nothing fires. Example: a PopOut held from
            // 0.1 to its apex of 0.2 crosses 0.15 and emits its scatter.
            Step(Mathf.Min(earlier, elapsed), elapsed);
            held = true;
        }

        public void Release()
        {
            // Clears only the flag; time resumes from the held value on the next Update.
            held = false;
        }

        /// <summary>経過時間だけを先へ進める（戻しはしない）。</summary>
        protected void SkipTo(float t)
        {
            // No Step runs here, so any mark between the old and new times is passed without
            // firing, and the pose jumps on the next Update.
            if (t > elapsed) elapsed = t;
        }

        private void Update()
        {
            if (held) return;

            float prev = elapsed;
            // Frame time is capped at 0.1 s before scaling, so a half-second stall advances only
            // 0.1 × speed. At speed 2, a 0.016 s frame adds 0.032.
            elapsed += Mathf.Min(Time.deltaTime, 0.1f) * speed;
            // Destruction is checked before Step, so a pose at or past Duration is never drawn;
            // the last drawn pose is from the frame before.
            if (elapsed >= Duration)
            {
                Destroy(gameObject);
                return;
            }
            Step(prev, elapsed);
        }

        /// <summary>
        /// prev must be strictly before the mark and now at or past it, so each forward pass fires
        /// a mark once. Begin's Step(-1, 0) counts as crossing any mark in (-1, 0].
        /// </summary>
        protected static bool Crossed(float prev, float now, float at) =>
            prev < at && now >= at;

        /// <summary>
        /// Handles to a built face: Root to move or scale it, and Flash, the top white disc whose
        /// alpha each Step drives.
        /// </summary>
        protected sealed class Face
        {
            public RectTransform Root;
            public Image Flash;
        }

        /// <summary>
        /// 二つの演出が共通で使う丸い顔。持ち主の縁取り・属性色のリム・立ち絵（なければ略称）を重ねる。
        /// </summary>
        protected static Face CreateFace(Transform parent, CardDefinition card, int owner, float size,
            PortraitMood mood = PortraitMood.Base)
        {
            var face = new Face { Root = UIKit.CreateRect("Face", parent) };
            UIKit.Place(face.Root, Vector2.zero, new Vector2(size, size));

            // Without a card, the rim and the inner tint fall back to the panel border colour.
            Color element = card != null ? Theme.ElementColor(card.Element) : Theme.PanelBorder;
            // Only owner 1 maps to the second colour set; every other value, including 0 and
            // negatives, uses the first.
            int side = owner == 1 ? 1 : 0;

            // 立体感は後ろにだけ落ちる影で出し、その上に縁・リム・内側を重ねる。
            UIKit.Place(UIKit.CreateImage("Shadow", face.Root, new Color(0, 0, 0, 0.45f),
                Sprites.SoftCircle).rectTransform, new Vector2(size * 0.03f, -size * 0.06f),
                Vector2.one * size * 1.12f);
            // Layers draw in creation order and each is smaller than the last (edge 100%, disc
            // 96.5%, rim 90%, inner 82%), so each leaves a visible band of the layer below.
            UIKit.Place(UIKit.CreateImage("OwnerEdge", face.Root, Theme.EdgeColor(side), Sprites.Circle).rectTransform,
                Vector2.zero, Vector2.one * size);
            UIKit.Place(UIKit.CreateImage("OwnerDisc", face.Root, Theme.DiscColor(side), Sprites.Circle).rectTransform,
                Vector2.zero, Vector2.one * size * 0.965f);
            UIKit.Place(UIKit.CreateImage("Rim", face.Root, element, Sprites.Circle).rectTransform,
                Vector2.zero, Vector2.one * size * 0.9f);
            UIKit.Place(UIKit.CreateImage("Inner", face.Root, Color.Lerp(Theme.Panel, element, 0.35f),
                Sprites.Circle).rectTransform, Vector2.zero, Vector2.one * size * 0.82f);

            // With no card no lookup is made, and neither a picture nor an initial is drawn,
            // leaving a plain inner disc.
            var art = card != null ? Portraits.Get(card.Id, mood) : null;
            if (art != null)
            {
                var picture = UIKit.CreateImage("Picture", face.Root, Color.white, art);
                UIKit.Place(picture.rectTransform, Vector2.zero, Vector2.one * size * 0.82f);
                // Keeps the portrait's proportions inside the 82% square instead of stretching it.
                picture.preserveAspect = true;
            }
            else if (card != null)
            {
                // Font size follows the face size: 22% of it, e.g. 170 × 0.22 = 37.4, rounded to
                // 37.
                var initial = UIKit.CreateText("Initial", face.Root, card.ShortName, Mathf.RoundToInt(size * 0.22f),
                    Color.white, Vector2.zero, Vector2.one * size * 0.78f, TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.AddShadow(initial, new Color(0, 0, 0, 0.5f), 1.5f);
            }

            // Added after the picture or initial so the ring sits on top of them.
            UIKit.Place(UIKit.CreateImage("Ring", face.Root, new Color(1, 1, 1, 0.75f), PieceSprites.ThinRing).rectTransform,
                Vector2.zero, Vector2.one * size * 0.9f);

            // Created last so it covers every other layer. It starts fully transparent.
            face.Flash = UIKit.CreateImage("Flash", face.Root, new Color(1, 1, 1, 0), Sprites.Circle);
            UIKit.Place(face.Flash.rectTransform, Vector2.zero, Vector2.one * size * 0.9f);
            return face;
        }

        /// <summary>演出中の表情。通常の役割は攻撃の表情、それ以外は笑い絵にする。</summary>
        protected static PortraitMood ActionMood(CardDefinition card) =>
            card == null || card.Role == Role.Attack ? PortraitMood.Attack : PortraitMood.Joy;

        /// <summary>
        /// Uses Unity's float overload, where both bounds can be returned. Integer arguments such
        /// as R(9, 17) are converted to float.
        /// </summary>
        protected static float R(float a, float b) => UnityEngine.Random.Range(a, b);

        /// <summary>
        /// Unit vector for an angle in degrees, counter-clockwise from +x; 90 gives (0, 1).
        /// </summary>
        protected static Vector2 Dir(float deg) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
    }

    /// <summary>
    /// ピースを置いた瞬間、置いたセルからキャラクターが跳び上がり、はずんでセルへ戻る。
    /// </summary>
    public sealed class PiecePopOut : CharacterMotion
    {
        /// <summary>置いたピースが収まるまでの時間。</summary>
        public const float PlaceDuration = 0.24f;
        /// <summary>そのうち着地の衝撃が来る割合。</summary>
        public const float PlaceImpactFrac = 0.65f;

        /// <summary>上端との余白と、体の大きさに対する頭上の余裕。</summary>
        private const float TopMargin = 8f;
        /// <summary>
        /// Part of size counted above the body's centre when checking the ceiling: rise + size ×
        /// 0.57 must fit below the top.
        /// </summary>
        private const float HeadRoom = 0.57f;

        private float duration;
        /// <summary>
        /// Exposed through Lead and used to derive land; Step itself reads land, not lead.
        /// </summary>
        private float lead;
        /// <summary>
        /// End of the rising phase in seconds, and also the point where Hold stops the pop-out.
        /// </summary>
        private float apex;
        private float land;
        /// <summary>
        /// Peak height in pixels above the cell; Step also divides by it to get heightFrac.
        /// </summary>
        private float rise;
        private float size;
        /// <summary>
        /// -1 for owner 1 and +1 otherwise; it mirrors the in-air sway and tilt.
        /// </summary>
        private float swayDir;
        /// <summary>
        /// Creation position in the parent, where the puff and scatter are emitted.
        /// </summary>
        private Vector2 cell;
        private Color element;
        private RectTransform body;
        private Image ground;
        private CanvasGroup group;
        private Face face;

        public override float Duration => duration;
        public override float HoldPoint => apex;

        /// <summary>着地時刻の起点となる間。</summary>
        public float Lead => lead;

        /// <summary>着地する瞬間の時刻。</summary>
        public float LandTime => land;

        public static PiecePopOut Create(RectTransform parent, FxSystem fx, Vector2 pos,
            CardDefinition card, int owner, float speed)
        {
            // At 3.5× or faster, the smaller and shorter variant is used for size, rise and every
            // timing.
            bool compact = speed >= CompactSpeed;
            var go = UIKit.CreateRect("PopOut", parent);
            // The root is only 10 px square; body and shadow are its children and are sized on
            // their own.
            UIKit.Place(go, pos, Vector2.one * 10f);
            var popOut = go.gameObject.AddComponent<PiecePopOut>();
            popOut.cell = pos;
            popOut.element = card != null ? Theme.ElementColor(card.Element) : Theme.Accent;

            popOut.size = compact ? 140f : 170f;
            popOut.rise = compact ? 64f : 110f;

            // 上端を越えないよう、天井に合わせて高さと大きさを縮める。
            float top = parent.rect.height > 1f ? parent.rect.height * 0.5f : 540f;
            // Space from the cell up to the top minus the margin. top is half the parent's height,
            // or 540 while the rect is 1 px or less.
            float ceiling = top - TopMargin - pos.y;
            // Example with a 1080-tall parent, not compact: pos.y 400 gives ceiling 132. Since 110
            // + 96.9 exceeds it, rise becomes 35.1 and size stays 170. pos.y 450 gives ceiling 82,
            // so rise drops to the floor of 34 and size becomes (82 - 34) / 0.57 ≈ 84.2, which is
            // then clamped up to small.
            if (popOut.rise + popOut.size * HeadRoom > ceiling)
            {
                float floor = compact ? 24f : 34f;
                float small = 99.26401f;
                // Height is cut first, down to floor. Only the remaining shortfall comes out of
                // size, which is never enlarged and never goes below small.
                popOut.rise = Mathf.Max(floor, ceiling - popOut.size * HeadRoom);
                popOut.size = Mathf.Clamp((ceiling - popOut.rise) / HeadRoom, small, popOut.size);
            }

            // 上昇はササッと、着地はその余韻をていねいに。
            popOut.lead = compact ? 0.12f : 0.22f;
            popOut.apex = compact ? 0.11f : 0.20f;
            // Not compact: 0.22 + 0.24 × 0.65 = 0.376 s; compact: 0.276 s. The phases are rise (0
            // to apex), fall (apex to land) and settle (land to duration).
            popOut.land = popOut.lead + PlaceDuration * PlaceImpactFrac;
            popOut.duration = compact ? 0.4f : 0.55f;

            popOut.swayDir = owner == 1 ? -1f : 1f;
            // Build must run before Begin, because Begin's first Step reads body, face and group.
            popOut.Build(card, owner);
            popOut.Begin(fx, speed);
            return popOut;
        }

        private void Build(CardDefinition card, int owner)
        {
            // Lets Step fade everything at once. With raycasts off, the pop-out never catches
            // clicks meant for the board beneath it.
            group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            // 足元の影を先に置き、その上にキャラクターを重ねる。
            ground = UIKit.CreateImage("Ground", transform, new Color(0, 0, 0, 0.4f), Sprites.SoftCircle);
            // Shadow is flattened to 62% × 20% of size and placed a fifth of size below the body's
            // centre.
            UIKit.Place(ground.rectTransform, new Vector2(0f, -size * 0.2f), new Vector2(size * 0.62f, size * 0.2f));

            body = UIKit.CreateRect("Body", transform);
            UIKit.Place(body, Vector2.zero, Vector2.one * size);
            // The face is built at full size inside body, so body.localScale alone sets its
            // on-screen size.
            face = CreateFace(body, card, owner, size, ActionMood(card));
        }

        protected override void Step(float prev, float t)
        {
            // size × offBoardScale is always 82.72, so the start and end sizes look the same
            // whether size is 170, 140 or shrunk.
            float offBoardScale = 82.72f / size;
            float y, scale;
            float squashX = 1f, squashY = 1f, alpha = 1f, flash = 0f;

            if (t < apex)
            {
                float p = t / apex;
                y = rise * MotionEase.OutCubic(p);
                // LerpUnclamped lets an OutBack overshoot carry scale past 1 before it returns.
                scale = Mathf.LerpUnclamped(offBoardScale, 1f, MotionEase.OutBack(p, 2.4f));

                // 土台の下から離れる最初の一瞬だけ、置いたときの縦はずみを残す。
                float placeBounce = (1f - p) * (1f - p);
                // At p = 0 the body is 1.24 tall and 0.86 wide; the squared falloff brings both
                // back to 1 by the apex.
                squashY = 1f + 0.24f * placeBounce;
                squashX = 1f - 0.14f * placeBounce;
                // Flash starts at 0.7 and is scaled toward 0 over the first 60% of the rise.
                flash = 0.7f * (1f - MotionEase.Range(t, 0f, apex * 0.6f));
            }
            else if (t < land)
            {
                // InQuad makes the drop start slowly and speed up into the landing.
                float p = MotionEase.InQuad((t - apex) / (land - apex));
                y = rise * (1f - p);
                // Mathf.Lerp clamps p, so at land the scale is exactly 1.05 × offBoardScale, the
                // value the settle phase holds.
                scale = Mathf.Lerp(1f, offBoardScale * 1.05f, p);

                // 落下にあわせて少し伸びる。
                squashY = 1f + 0.14f * p;
                squashX = 1f - 0.09f * p;
            }
            else
            {
                // p runs from 0 to 1 over the remaining time; the 0.01 floor avoids dividing by
                // zero if land reaches duration.
                float p = (t - land) / Mathf.Max(0.01f, duration - land);
                y = 0f;
                scale = offBoardScale * 1.05f;

                // A single bump: settle goes from 0 up to 1 at p ≈ 0.31 and back to 0 at p =
                // 0.625, then stays 0. At the peak the body is 0.72 tall and 1.30 wide.
                float settle = Mathf.Sin(Mathf.Min(1f, p * 1.6f) * Mathf.PI);
                squashY = 1f - 0.28f * settle;
                squashX = 1f + 0.30f * settle;
                alpha = 1f - MotionEase.OutQuad(p);
                flash = 0.5f * (1f - p);
            }

            // 飛んでいるあいだだけ左右に振りながら回って、重さを感じさせる。
            float heightFrac = Mathf.Clamp01(y / rise);
            // The wave has a 0.27 s period. Multiplying by heightFrac makes sway and tilt zero on
            // the ground and largest at the top.
            float wave = Mathf.Sin(t / 0.27f * Mathf.PI * 2f);
            float angle = -swayDir * 11f * wave * heightFrac;
            float sway = swayDir * 7f * wave * heightFrac;

            // 地上での伸び縮みは足元を基準にする。
            float restHeight = size * scale;
            // The extra term is half the added height, weighted toward the ground by (1 -
            // heightFrac), so a landing squash or stretch grows from the body's lower edge rather
            // than its middle.
            body.anchoredPosition = new Vector2(sway, y + (squashY - 1f) * restHeight * 0.5f * (1f - heightFrac));
            body.localScale = new Vector3(scale * squashX, scale * squashY, 1f);
            body.localRotation = Quaternion.Euler(0f, 0f, angle);

            face.Flash.color = new Color(1f, 1f, 1f, flash);
            group.alpha = alpha;

            // Mathf.Lerp clamps scale to [0, 1] here, so above full size the shadow factor stays
            // 1.15. At peak height the shadow shrinks by 40%.
            ground.rectTransform.localScale = Vector3.one * (1f - 0.40f * heightFrac)
                * Mathf.Lerp(0.8f, 1.15f, scale);
            // Shadow alpha goes from 0.4 on the ground down to 0.18 at full height.
            ground.color = new Color(0f, 0f, 0f, 0.4f * (1f - 0.55f * heightFrac));

            // Only Begin's first call passes a negative prev, so the puff appears once, at the
            // start.
            if (prev < 0f) Puff();
            // Fires at 75% of the rise, at the body's current height. A Hold that jumps past this
            // mark also fires it.
            if (Crossed(prev, t, apex * 0.75f)) Scatter(y);
        }

        /// <summary>飛び出す瞬間、足元に輪と閃きを出す。</summary>
        private void Puff()
        {
            if (fx == null) return;
            fx.Ring(cell, Theme.WithAlpha(Color.Lerp(element, Color.white, 0.3f), 0.85f),
                70f, 0.40f, 1.7f, 0.26f);
            fx.Flash(cell, Theme.WithAlpha(element, 0.6f), 120f, 0.22f, 0f, 0.5f, 1.2f);
        }

        /// <summary>体の位置から小さな星と火花を散らす。</summary>
        private void Scatter(float height)
        {
            if (fx == null) return;
            // The scatter starts from the body's height above the cell, not from the cell itself.
            var origin = cell + new Vector2(0f, height);
            var tint = Color.Lerp(element, Color.white, 0.45f);
            fx.Sparks(origin, tint, 8, 160f, 360f, 22f, 0.30f, 0f, 0f);

            const int count = 12;
            for (int i = 0; i < count; i++)
            {
                // Odd indices add 180°, so half the bits fly into the upper arc (10°–170°) and
                // half into the lower arc (190°–350°).
                var dir = Dir(R(10f, 170f) + (i % 2 == 0 ? 0f : 180f));
                // Indices 0, 4 and 8 are white. Indices 0, 3, 6 and 9 use the star sprite.
                var color = i % 4 == 0 ? Color.white : tint;
                var p = FxParticle.Make(i % 3 == 0 ? FxSprites.Star : FxSprites.Dot,
                    origin + dir * size * R(0.30f, 0.45f), R(9, 17), color, R(0.40f, 0.60f));
                // A fixed upward 140 is added on top of the outward speed, and gravity of 900 then
                // pulls the particles down.
                p.Velocity = dir * R(120, 300) + new Vector2(0, 140);
                p.Gravity = 900f;
                p.Drag = 0.8f;
                p.Spin = R(-360f, 360f);
                p.EndScale = 0.35f;
                p.FadePower = 2f;
                fx.Emit(p);
            }
        }
    }

    /// <summary>
    /// スキル発動時に画面を横切る帯。
    /// 発動したキャラクターの顔とスキル名・説明を帯へ重ね、背景には細い光の筋を流す。
    /// 新しい帯が出ると、前の帯はすぐ退場に移る。
    /// </summary>
    public sealed class SkillCutIn : CharacterMotion
    {
        public const float TotalDuration = 0.80f;

        /// <summary>
        /// The face has finished sliding in by this time.
        /// </summary>
        private const float EnterEnd = 0.30f;
        /// <summary>
        /// Band, face and text begin leaving here; it is also the time Hurry jumps to.
        /// </summary>
        private const float ExitStart = 0.58f;

        /// <summary>この時刻に中央へ来る。</summary>
        public const float Center = 0.40f;

        /// <summary>
        /// Band width; the light streaks wrap within it.
        /// </summary>
        private const float BandW = 2600f;
        private const float BandH = 220f;
        private const float FaceSize = 260f;
        private const int LineCount = 16;

        /// <summary>
        /// Newest cut-in still alive, shared by all instances. Create hurries it, and OnDestroy
        /// clears it.
        /// </summary>
        private static SkillCutIn current;

        /// <summary>
        /// +1 for actor 1 and -1 otherwise. It puts the face on that side (x = side × 420) and
        /// drives every mirrored motion.
        /// </summary>
        private float side;
        private Color element;
        private RectTransform band;
        private CanvasGroup group;
        private Image flash;
        private RectTransform faceRt;
        /// <summary>
        /// Each streak's transform, its speed in px/s and its start x, filled once with random
        /// values in Build.
        /// </summary>
        private readonly RectTransform[] lines = new RectTransform[LineCount];
        private readonly float[] lineSpeed = new float[LineCount];
        private readonly float[] lineStart = new float[LineCount];
        private Face face;
        private RectTransform textRoot;
        private CanvasGroup textGroup;
        private Vector2 faceHome;
        /// <summary>
        /// The cut-in's own effect system, created under its transform in Build; Arrive emits
        /// through it rather than through fx.
        /// </summary>
        private FxSystem sparks;

        public override float Duration => TotalDuration;
        public override float HoldPoint => Center;

        public static SkillCutIn Create(RectTransform parent, FxSystem fx, Vector2 center,
            CardDefinition card, int actor, bool combo, string description, Color labelColor, float speed)
        {
            // The old band jumps to ExitStart and leaves over its last 0.22 s while the new one
            // enters.
            if (current != null) current.Hurry();  // 重なったときは古いほうを譲る

            var go = UIKit.CreateRect("CutIn", parent);
            UIKit.Place(go, center, new Vector2(BandW, BandH));
            var cutIn = go.gameObject.AddComponent<SkillCutIn>();
            cutIn.side = actor == 1 ? 1f : -1f;
            cutIn.element = card != null ? Theme.ElementColor(card.Element) : Theme.Accent;
            // Tilted 7°, leaning the opposite way for actor 1 than for others.
            go.localRotation = Quaternion.Euler(0f, 0f, actor == 1 ? -7f : 7f);
            cutIn.Build(card, actor, combo, description, labelColor);
            // Has to follow Build, which creates sparks. Like the base speed, it is floored at
            // 0.1.
            cutIn.sparks.Speed = Mathf.Max(0.1f, speed);
            // Set before Begin so this instance is current from its very first frame.
            current = cutIn;
            cutIn.Begin(fx, speed);
            return cutIn;
        }

        /// <summary>残った帯をすぐ退場に移す。</summary>
        public void Hurry()
        {
            // Does nothing once elapsed is already past ExitStart, because SkipTo never goes back.
            // An Arrive at 0.25 that was not yet reached is skipped.
            SkipTo(ExitStart);
        }

        private void OnDestroy()
        {
            // Clears the static only if no newer cut-in has already replaced this one.
            if (current == this) current = null;
        }

        private void Build(CardDefinition card, int actor, bool combo, string description, Color labelColor)
        {
            group = gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            // Dark and light versions of the element colour, for the band fill and its edges.
            var fill = Color.Lerp(element, Color.black, 0.55f);
            var edge = Color.Lerp(element, Color.white, 0.55f);

            // 暗い下地の上に属性色の帯と光を重ねる。
            band = UIKit.CreateRect("Band", transform);
            UIKit.Stretch(band, 0, 0, 0, 0);
            // The backing is 24 px taller than the fill, leaving a dark 12 px margin above and
            // below.
            UIKit.Place(UIKit.CreateImage("Back", band, new Color(0.03f, 0.04f, 0.08f, 0.86f)).rectTransform,
                Vector2.zero, new Vector2(BandW, BandH + 24f));
            UIKit.Place(UIKit.CreateImage("Fill", band, Theme.WithAlpha(fill, 0.94f)).rectTransform,
                Vector2.zero, new Vector2(BandW, BandH));
            UIKit.Place(UIKit.CreateImage("Glow", band, Theme.WithAlpha(element, 0.7f), FxSprites.Spark).rectTransform,
                Vector2.zero, new Vector2(BandW * 0.8f, BandH * 0.95f));

            for (int edgeIndex = 0; edgeIndex < 2; edgeIndex++)
            {
                var edgeBar = UIKit.CreateImage(edgeIndex == 0 ? "EdgeTop" : "EdgeBottom", band, Theme.WithAlpha(edge, 0.95f));
                // 6 px bars centred 3 px inside the top and bottom, so their outer edges meet the
                // band's edges.
                UIKit.Place(edgeBar.rectTransform, new Vector2(0f, (edgeIndex == 0 ? 1f : -1f) * (BandH * 0.5f - 3f)), new Vector2(BandW, 6f));
            }

            for (int i = 0; i < LineCount; i++)
            {
                var line = UIKit.CreateImage("Line", band, new Color(1, 1, 1, R(0.22f, 0.55f)), FxSprites.Spark);
                UIKit.Place(line.rectTransform, new Vector2(0f, R(-BandH * 0.42f, BandH * 0.42f)),
                    new Vector2(R(140f, 380f), R(3f, 8f)));
                lines[i] = line.rectTransform;
                lineSpeed[i] = R(1500f, 2700f);
                lineStart[i] = R(-BandW * 0.5f, BandW * 0.5f);
            }

            // 顔は画面の外から駆け込み、中央寄りの定位置に収まる。
            faceHome = new Vector2(side * 420f, 0f);
            // A child of the root rather than of band, so band's vertical scaling never squashes
            // the face.
            faceRt = UIKit.CreateRect("Speaker", base.transform);
            UIKit.Place(faceRt, faceHome, Vector2.one * FaceSize);
            UIKit.Place(UIKit.CreateImage("Halo", faceRt, Theme.WithAlpha(edge, 0.5f),
                Sprites.SoftCircle).rectTransform, Vector2.zero, Vector2.one * FaceSize * 1.5f);
            face = CreateFace(faceRt, card, actor, FaceSize, ActionMood(card));

            textRoot = UIKit.CreateRect("Texts", transform);
            // The text block sits 110 px toward the side opposite the face.
            UIKit.Place(textRoot, new Vector2(-side * 110f, 0f), new Vector2(720f, BandH));
            textGroup = textRoot.gameObject.AddComponent<CanvasGroup>();
            textGroup.blocksRaycasts = false;

            // 文字の揃えは顔のいる側で決める。
            var anchor = side < 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            // The x of the text edge on the face's side of the 720-wide block; together with the
            // anchor, text aligns toward the face.
            float offset = side < 0 ? -360f : 360f;

            var comboText = combo ? "共鳴スキル発動！" : "スキル発動！";

            var label = UIKit.CreateImage("Label", textRoot, labelColor, Sprites.RoundedRect, true);
            // Example with side -1: x = -360 + 125 = -235, so the 250-wide label spans -360 to
            // -110, flush with the text edge.
            UIKit.Place(label.rectTransform, new Vector2(offset - side * 250f / 2f, 66f), new Vector2(250f, 42f));
            UIKit.Stretch(UIKit.CreateText("Text", label.transform, comboText, 24,
                Theme.Hex("#141A2C"), TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 6, 0, 6, 0);

            // 名前は帯に収まるよう 30〜52 の大きさで合わせる。
            var name = UIKit.CreateText("Name", textRoot, card != null ? card.Name : "", 52,
                Color.white, new Vector2(0f, 14f), new Vector2(720f, 64f), anchor, FontStyle.Bold);
            UIKit.BestFit(name, 30, 52);
            UIKit.AddOutline(name, new Color(0, 0, 0, 0.75f), 2.5f);
            UIKit.AddShadow(name, Theme.WithAlpha(fill, 0.9f), 4f);

            // 説明は枠に収まるよう 16〜24 の大きさで合わせる。
            var desc = UIKit.CreateText("Desc", textRoot, "", 24, Theme.Hex("#F4F1E8"),
                new Vector2(0f, -60f), new Vector2(720f, 76f), anchor, FontStyle.Normal);
            UIKit.AddOutline(desc, new Color(0, 0, 0, 0.7f), 1.5f);
            // A null description is shown as empty text.
            UIKit.FitWrappedText(desc, description ?? "", 16, 24);

            // Made inside band after the streaks, so it covers the band but stays under the face
            // and text, which are later siblings of band.
            flash = UIKit.CreateImage("Flash", band, new Color(1, 1, 1, 0));
            UIKit.Place(flash.rectTransform, Vector2.zero, new Vector2(BandW, BandH));

            sparks = FxSystem.Create(transform);
        }

        protected override void Step(float prev, float t)
        {
            float bandScaleY, bandAlpha, bandX;

            if (t < ExitStart)
            {
                float open = MotionEase.Range(t, 0f, 0.14f);
                // OutBack lets the band's height briefly overshoot full before settling.
                bandScaleY = MotionEase.OutBack(open, 2.2f);
                bandAlpha = MotionEase.Range(t, 0f, 0.07f);
                // Starts 180 px out on the face's side and slides to 0 by 0.14 s, while also
                // drifting 50 px toward the other side by ExitStart. It ends at -50 × side, the
                // same value the exit branch starts from, so there is no jump.
                bandX = side * (180f * (1f - MotionEase.OutCubic(open)) - 50f * MotionEase.Range(t, 0.14f, ExitStart));
            }
            else
            {
                float close = MotionEase.Range(t, ExitStart, TotalDuration);
                bandScaleY = 1f - MotionEase.InQuad(close);
                // Alpha stays at 1 for 0.08 s after ExitStart and then fades to 0 at the end.
                bandAlpha = 1f - MotionEase.InQuad(MotionEase.Range(t, ExitStart + 0.08f, TotalDuration));
                bandX = side * (-50f - 320f * MotionEase.InQuad(close));
            }

            band.anchoredPosition = new Vector2(bandX, 0f);
            // The 0.001 floor keeps the scale from reaching zero at the end of the close.
            band.localScale = new Vector3(1f, Mathf.Max(0.001f, bandScaleY), 1f);
            group.alpha = bandAlpha;

            // 流れる光の筋は帯の幅で折り返す。
            for (int i = 0; i < LineCount; i++)
            {
                float x = lineStart[i] - side * lineSpeed[i] * t;
                // Wraps x into [-1300, 1300). Example: start 1200, side -1, speed 2000, t 0.1
                // gives 1400, and Repeat(2700, 2600) - 1300 = -1200.
                x = Mathf.Repeat(x + BandW * 0.5f, BandW) - BandW * 0.5f;
                var p = lines[i].anchoredPosition;
                lines[i].anchoredPosition = new Vector2(x, p.y);
            }

            float faceX, faceY = 0f, scaleX = 1f, scaleY = 1f, angle;

            if (t < ExitStart)
            {
                float slide = MotionEase.Range(t, 0.04f, EnterEnd);
                float settle = MotionEase.OutBack(slide, 1.5f);
                // Starts 900 px beyond its home on its own side; OutBack 1.5 overshoots home
                // briefly before settling.
                faceX = faceHome.x + side * 900f * (1f - settle);
                // At the start of the slide the face is 1.28 wide and 0.86 tall, tilted 14° toward
                // its side, and all three ease back to neutral by EnterEnd.
                var squash = (1f - slide) * (1f - slide);
                scaleX = 1f + 0.28f * squash;
                scaleY = 1f - 0.14f * squash;
                angle = side * 14f * squash;

                // 駆け込んできた反動で小さくひと震えする。
                var kick = Mathf.Sin(MotionEase.Range(t, EnterEnd - 0.08f, EnterEnd + 0.06f) * Mathf.PI);
                scaleX *= 1f - 0.10f * kick;
                scaleY *= 1f + 0.10f * kick;

                // 定位置に収まったあとは、上下のゆれと傾きでゆっくり呼吸させる。
                float breathe = MotionEase.Range(t, EnterEnd, Center);
                // The bob is 6 px with a 0.5 s period and the tilt is 2.5° with a 0.6 s period.
                // Both are faded in by breathe between EnterEnd and Center.
                faceY = 6f * Mathf.Sin((t - EnterEnd) * Mathf.PI * 2f / 0.5f) * breathe;
                angle += -side * 2.5f * Mathf.Sin((t - EnterEnd) * Mathf.PI * 2f / 0.6f) * breathe;
            }
            else
            {
                float close = MotionEase.InQuad(MotionEase.Range(t, ExitStart, TotalDuration));
                // Leaves toward the opposite side, reaching 1100 px past home as it widens to 1.3.
                faceX = faceHome.x - side * 1100f * close;
                scaleX = 1f + 0.3f * close;
                scaleY = 1f - 0.12f * close;
                angle = -side * 10f * close;
            }

            faceRt.anchoredPosition = new Vector2(faceX, faceY);
            faceRt.localScale = new Vector3(scaleX, scaleY, 1f);
            faceRt.localRotation = Quaternion.Euler(0f, 0f, angle);
            // The face flash rises from 0.20 to 0.26 s, peaks at 0.75 and fades out by 0.42 s.
            face.Flash.color = new Color(1, 1, 1, 0.75f
                * (1f - MotionEase.Range(t, 0.26f, 0.42f)) * MotionEase.Range(t, 0.20f, 0.26f));

            float textIn = MotionEase.Range(t, 0.1f, 0.32f);
            // Text starts 140 px farther from the face and slides into place by 0.32 s, fading in
            // over 0.1 to 0.22 s.
            float textX = -side * 110f - side * 140f * (1f - MotionEase.OutCubic(textIn));
            if (t >= ExitStart)
                textX += side * 200f * MotionEase.InQuad(MotionEase.Range(t, ExitStart, TotalDuration));
            textRoot.anchoredPosition = new Vector2(textX, 0f);
            textGroup.alpha = MotionEase.Range(t, 0.1f, 0.22f);

            // The band flash is shorter and fainter: up over 0.24 to 0.27 s, peak 0.45, gone by
            // 0.42 s.
            flash.color = new Color(1, 1, 1, 0.45f
                * (1f - MotionEase.Range(t, 0.27f, 0.42f)) * MotionEase.Range(t, 0.24f, 0.27f));

            // 顔が定位置に着く頃、顔の位置に火花と輪を出す。
            if (Crossed(prev, t, 0.25f)) Arrive();
        }

        private void Arrive()
        {
            if (sparks == null || faceRt == null) return;
            // Read after this frame's face pose is set, so the effects appear where the face is on
            // the frame that crosses 0.25.
            var at = faceRt.anchoredPosition;
            var tint = Color.Lerp(element, Color.white, 0.45f);
            sparks.Sparks(at, tint, 12, 320f, 720f, 34f, 0.32f, 0f, 0f);
            sparks.Ring(at, Theme.WithAlpha(tint, 0.9f), FaceSize * 0.8f, 0.6f, 1.5f, EnterEnd, 0f, Sprites.Ring);
        }
    }
}
