using System.Collections;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    /// <summary>
    /// Particle effects for the battle screen: a small particle system drawn with UGUI.
    ///
    /// Set up on its own child under the battle canvas (see <see cref="Create"/>). Pooled <c>Image</c> particles
    /// move along their velocity every frame, grow / shrink / fade, orbit, wobble or spin, and each one has its own
    /// sprite, colour ramp, delay and lifetime. <see cref="Speed"/> scales every effect's run-time so a sped-up
    /// battle can be matched.
    ///
    /// Status colours stay consistent: Buff = red/orange; Poison = purple bubbles;
    /// Shield = blue rings and diamonds; Heal = green wash, bright dots and rising "+" marks.
    /// </summary>
    public sealed class FxSystem : MonoBehaviour
    {
        private static readonly Color White = new Color(1f, 1f, 1f, 0.95f);
        private static readonly Color Gold = Theme.Hex("#FFD66B");
        // Element aura colours.
        private static readonly Color FlameHot = Theme.Hex("#FFE08A");
        private static readonly Color FlameDeep = Theme.Hex("#E8402A");
        private static readonly Color AquaLight = Theme.Hex("#A8DEFF");
        private static readonly Color AquaDeep = Theme.Hex("#3A8FE8");
        private static readonly Color GaleLight = Theme.Hex("#B6FAD3");
        private static readonly Color GaleDeep = Theme.Hex("#2FB872");
        // Status colour families.
        private static readonly Color HealLight = Theme.Hex("#C9FFD9");
        private static readonly Color PoisonLight = Theme.Hex("#D9A8FF");
        private static readonly Color PoisonDeep = Theme.Hex("#7A3FB8");
        private static readonly Color ShieldBlue = Theme.Hex("#7CC4FF");
        // Buff family (red / orange), reserved for Attack Up — different from Heal's green.
        private static readonly Color BuffRed = Theme.Hex("#FF6A3D");
        private static readonly Color BuffOrange = Theme.Hex("#FFB547");

        private sealed class Slot
        {
            public RectTransform Rt;
            public Image Img;
            public FxParticle P;
            public float Age;
            public bool Visible;
            public float OrbitAngle;
            public float OrbitRadius;
            public float WobblePhase;
            public Vector2 BasePos;
        }

        private sealed class ShakeState
        {
            public RectTransform Target;
            public Vector2 Home;
            public float Time;
            public float Duration;
            public float Strength;
        }

        /// <summary>Pool size. Particles are never allocated per frame: idle pool Images are reused first, new ones are
        /// made up to <see cref="MaxParticles"/>, and after that the particle closest to the end of its life is taken
        /// over by the new one.</summary>
        public const int MaxParticles = 300;

        private readonly List<Slot> active = new List<Slot>(MaxParticles);
        private readonly Stack<Slot> free = new Stack<Slot>();
        private readonly List<ShakeState> shakes = new List<ShakeState>();
        private RectTransform rt;
        private int created;
        /// <summary>FX run-time scale: effects advance this many times faster, so when the battle is
        /// sped up the fx match it.</summary>
        public float Speed = 1f;

        public int ActiveCount => active.Count;
        public float LastEmitTime { get; private set; } = -1f;
        public RectTransform Rect => rt;

        public static FxSystem Create(Transform parent)
        {
            var root = UIKit.CreateRect("FxParticles", parent);
            UIKit.Stretch(root, 0f, 0f, 0f, 0f);
            // A nested Canvas with overrideSorting off still draws in its parent's order. It keeps
            // the particle redraws from rebuilding the parent canvas.
            root.gameObject.AddComponent<Canvas>().overrideSorting = false;
            var fx = root.gameObject.AddComponent<FxSystem>();
            fx.rt = root;
            return fx;
        }

        /// <summary>Position in <see cref="Rect"/>'s local space of a transform's rect-centre point — so a
        /// target being animated (a tile bouncing, a card turning) can be used as a launch source. <see cref="Vector2.zero"/> for a null
        /// transform.</summary>
        public Vector2 ToLocal(Transform t)
        {
            if (t == null) return Vector2.zero;
            // A RectTransform's pivot may not be its centre, so the rect centre is used. Other
            // transforms use their position.
            return rt.InverseTransformPoint(t is RectTransform rtf ? rtf.TransformPoint(rtf.rect.center) : t.position);
        }

        /// <summary>
        /// Frame time is capped at 0.1 s, so a hitch can't fling particles or skip a shake, and
        /// then scaled by Speed. Speed is floored at 0.1, so zero or a negative value still
        /// advances effects slowly instead of freezing or reversing them.
        /// </summary>
        private float Dt => Mathf.Min(Time.deltaTime, 0.1f) * Mathf.Max(0.1f, Speed);

        /// <summary>
        /// Fire-and-forget emitter. A particle without sprite and size is ignored; one without delay is placed at once.
        /// </summary>
        public void Emit(FxParticle p)
        {
            // Drops a particle with neither sprite nor size. A full-screen wash has no sprite but
            // does have a size, so it still passes this check.
            if (p.Sprite == null && p.Size == Vector2.zero) return;
            var slot = Acquire();
            if (slot == null) return;
            slot.P = p;
            slot.Age = 0f;
            // The Image stays hidden until the first Step, so a delayed particle never shows for
            // one frame at its default place and colour. A reused slot starts hidden for the same
            // reason.
            slot.Visible = false;
            slot.WobblePhase = UnityEngine.Random.value * Mathf.PI * 2f;
            slot.BasePos = p.Pos;
            // For an orbiting particle, Pos is only its starting point on the circle. Radius and
            // angle come from Pos relative to OrbitCenter, and BasePos moves to the centre, so
            // Velocity drifts the whole orbit.
            if (p.OrbitSpeed != 0f)
            {
                var d = p.Pos - p.OrbitCenter;
                slot.OrbitRadius = d.magnitude;
                slot.OrbitAngle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                slot.BasePos = p.OrbitCenter;
            }
            slot.Img.sprite = p.Sprite;
            slot.Img.enabled = false;
            // The newest particle draws on top of older ones. A slot taken over from a live
            // particle moves to the front too.
            slot.Rt.SetAsLastSibling();
            active.Add(slot);
            LastEmitTime = Time.time;
            // An undelayed particle is laid out now with zero time. Otherwise it would stay
            // invisible until the next Update, and a burst would lag a frame behind its trigger.
            if (p.Delay <= 0f) Step(slot, 0f);
        }

        /// <summary>Idle pool Image first (new ones are made up to <see cref="MaxParticles"/>); then take over the one closest to its end.</summary>
        private Slot Acquire()
        {
            if (free.Count > 0) return free.Pop();
            if (created < MaxParticles)
            {
                created++;
                var img = UIKit.CreateImage("P", rt, Color.white);
                img.raycastTarget = false;
                img.maskable = false;
                img.enabled = false;
                return new Slot { Rt = img.rectTransform, Img = img };
            }
            var oldest = -1;
            float oldestFrac = -1f;
            for (var i = 0; i < active.Count; i++)
            {
                var c = active[i];
                // Life is used as a divisor here and in Step. A particle with Life zero gives NaN
                // or infinity, so every recipe passes a positive life.
                var frac = c.Age / c.P.Life;
                // Takes the slot with the largest age fraction, the one nearest the end of its
                // life. A still-delayed particle has Age 0, so it is taken last.
                if (frac > oldestFrac) { oldestFrac = frac; oldest = i; }
            }
            // Reached only when every created image is idle in neither list. That can't happen
            // while Clear and Update return slots to free, but the caller copes by dropping the
            // particle.
            if (oldest < 0) return null;
            var stolen = active[oldest];
            active.RemoveAt(oldest);
            return stolen;
        }

        private void Update()
        {
            var dt = Dt;
            // Iterates backwards because finished slots are removed in place.
            for (var i = active.Count - 1; i >= 0; i--)
            {
                var s = active[i];
                if (!Step(s, dt))
                {
                    s.Img.enabled = false;
                    active.RemoveAt(i);
                    free.Push(s);
                }
            }
        }

        private bool Step(Slot s, float dt)
        {
            // A ref to the struct held in the slot, so changes to Delay, Velocity and Rotation
            // persist between frames. A copy would reset them every step.
            ref var p = ref s.P;
            if (p.Delay > 0f)
            {
                p.Delay -= dt;
                if (p.Delay > 0f) return true;
                // Delay is consumed in simulated time, so the overshoot past zero is the time the
                // particle has really lived. With dt 0.05 and 0.02 of delay left, Delay becomes
                // -0.03 and the particle ages 0.03 in this same step, so staggered bursts stay
                // evenly spaced at any frame rate.
                dt = -p.Delay;               // the rest of the step's run-time goes into this very life step
                p.Delay = 0f;
            }
            s.Age += dt;
            var t = s.Age / p.Life;
            // A finished particle is returned with its Image still enabled. The caller hides it
            // and returns it to the pool.
            if (t >= 1f) return false;

            p.Velocity.y -= p.Gravity * dt;
            // Drag is a per-step linear factor clamped at zero. A large Drag times dt stops the
            // particle dead rather than reversing it.
            if (p.Drag > 0f) p.Velocity *= Mathf.Max(0f, 1f - p.Drag * dt);
            s.BasePos += p.Velocity * dt;
            var pos = s.BasePos;

            if (p.OrbitSpeed != 0f)
            {
                s.OrbitAngle += p.OrbitSpeed * dt;
                s.OrbitRadius = Mathf.Max(0f, s.OrbitRadius + p.OrbitGrow * dt);
                var a = s.OrbitAngle * Mathf.Deg2Rad;
                pos += new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s.OrbitRadius;
            }
            if (p.WobbleAmp != 0f)
                pos.x += Mathf.Sin(s.WobblePhase + s.Age * p.WobbleFreq * Mathf.PI * 2f) * p.WobbleAmp;

            float rot;
            if (p.FaceVelocity)
            {
                Vector2 dir = p.Velocity;
                if (p.OrbitSpeed != 0f)
                {
                    // When orbiting, the facing follows the circle's tangent, 90° ahead in the
                    // spin direction, not Velocity, so streaks point along their swirl.
                    var a = (s.OrbitAngle + Mathf.Sign(p.OrbitSpeed) * 90f) * Mathf.Deg2Rad;
                    dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                }
                // A near-zero direction has no defined angle, so the last set Rotation is kept.
                rot = dir.sqrMagnitude > 0.0001f ? Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg : p.Rotation;
            }
            else { p.Rotation += p.Spin * dt; rot = p.Rotation; }

            var e = 1f - (1f - t) * (1f - t);   // ease-out so particles pop open before drifting
            var scale = Mathf.LerpUnclamped(p.StartScale, p.EndScale, e);
            // FadePower bends the colour ramp. A value of 2 holds the start colour longer and
            // fades late. Pow is skipped for the common linear case.
            var col = Color.LerpUnclamped(p.Color, p.EndColor, p.FadePower == 1f ? t : Mathf.Pow(t, p.FadePower));
            // FadeIn is a fraction of life. At 0.25, alpha ramps from 0 to full over the first
            // quarter.
            if (p.FadeIn > 0f && t < p.FadeIn) col.a *= t / p.FadeIn;

            var crt = s.Rt;
            crt.anchoredPosition = pos;
            crt.sizeDelta = p.Size;
            crt.localRotation = Quaternion.Euler(0f, 0f, rot);
            crt.localScale = new Vector3(scale, scale, 1f);
            s.Img.color = col;
            if (!s.Visible) { s.Visible = true; s.Img.enabled = true; }
            return true;
        }

        public void Clear()
        {
            // Slots go back to the pool without being stepped. Delayed particles are dropped too.
            foreach (var s in active) { s.Img.enabled = false; free.Push(s); }
            active.Clear();
        }

        // ---------------------------------------------------------------- screen shake

        /// <summary>Jolt a RectTransform's anchored position (alive during the effect only — a juice layer over the
        /// layout) from a strength decaying to zero over <paramref name="duration"/>. Overlapping shakes of the same target extend and re-strengthen
        /// each other instead of fighting.</summary>
        public void Shake(RectTransform target, float duration, float strength)
        {
            if (target == null || duration <= 0f) return;
            foreach (var s in shakes)
                if (s.Target == target)
                {
                    // A repeat shake on the same target merges into the running one, keeping its
                    // Home. A second entry would record the already-offset position as home and
                    // leave the target shifted.
                    var remaining = s.Duration - s.Time;                          // time still left on it
                    var decay = 1f - Mathf.Clamp01(s.Time / s.Duration);          // × where on that curve we are now
                    // The strength now felt is the old strength times the remaining fraction, so a
                    // weaker new hit never lowers a shake that is still strong. Example: strength
                    // 20 halfway through (decay 0.5) plus a new 8 keeps 10.
                    s.Strength = Mathf.Max(s.Strength * decay, strength);         // keep jolting at what it's being shaken with right now
                    s.Duration = Mathf.Max(remaining, duration);                  // unless the new shake is longer
                    s.Time = 0f;                                                  // restart the decay curve
                    return;
                }
            shakes.Add(new ShakeState { Target = target, Home = target.anchoredPosition, Duration = duration, Strength = strength });
        }

        private void LateUpdate()
        {
            // Flip sounds counted during this frame's Update are played once here, after all
            // scripts have run.
            FlushFlipSound();
            if (shakes.Count == 0) return;
            var dt = Dt;
            for (var i = shakes.Count - 1; i >= 0; i--)
            {
                var s = shakes[i];
                if (s.Target == null) { shakes.RemoveAt(i); continue; }
                s.Time += dt;
                // On expiry the exact home position is restored, so the random offsets leave no
                // drift.
                if (s.Time >= s.Duration) { s.Target.anchoredPosition = s.Home; shakes.RemoveAt(i); continue; }
                // Falls linearly from 1 to 0, and it is squared below, so the jolt dies off
                // quickly near the end.
                var falloff = 1f - s.Time / s.Duration;          // linear ease-out to 0
                var offset = new Vector2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)) * s.Strength * falloff * falloff;
                s.Target.anchoredPosition = s.Home + offset;
            }
        }

        /// <summary>
        /// Restores home positions so no target is left offset if this is disabled mid-shake.
        /// </summary>
        private void OnDisable()    // reset any shaking target so it can't be left offset (scene teardown / re-enable)
        {
            foreach (var s in shakes) if (s.Target != null) s.Target.anchoredPosition = s.Home;
            shakes.Clear();
        }

        // ---------------------------------------------------------------- coroutine helpers

        /// <summary>A curved comet flight between two points: a random bezier bulge with a glowing head
        /// and a trail of specks flying back, in the given colour.</summary>
        public void Launch(Vector2 from, Vector2 to, float flight, Color color, float size)
        {
            // StartCoroutine fails on an inactive object, so a launch while hidden is skipped.
            if (!isActiveAndEnabled) return;
            StartCoroutine(Fly(from, to, Mathf.Max(0.05f, flight), color, size));
        }

        private IEnumerator Fly(Vector2 from, Vector2 to, float flight, Color color, float size)
        {
            var d = to - from;
            var n = new Vector2(-d.y, d.x).normalized;
            // The bulge is 12–24% of the distance to one random side. A 500-unit flight bows
            // 60–120 units off the straight line.
            var bulge = d.magnitude * UnityEngine.Random.Range(0.12f, 0.24f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            var control = (from + to) * 0.5f + n * bulge;
            var t = 0f;
            var prev = from;
            while (t < flight)
            {
                t += Dt;
                var u = Mathf.Clamp01(t / flight);
                // Eases from 0 to 1 over the flight. At u = 0.5 it gives 0.33, so the comet starts
                // slow and speeds into the target.
                var e = u * u * (1.6f - 0.6f * u);                // ease-in, leaving a touch of travel after the peak
                var pos = Bezier(from, control, to, e);
                // Velocity is measured from the last position. It is used only for the head's
                // facing and the trail direction, and the floor avoids dividing by zero.
                var vel = (pos - prev) / Mathf.Max(0.0001f, Dt);
                prev = pos;

                // Head at the comet's own size: a colour glow, a white core, and elongated specks flying back.
                var glow = FxParticle.Make(FxSprites.Glow, pos, size * 1.6f, color, 0.07f);
                glow.EndColor = Theme.WithAlpha(color, 0.3f);
                Emit(glow);
                Emit(FxParticle.Make(FxSprites.Glow, pos, size * 0.7f, White, 0.06f));
                var head = FxParticle.Make(FxSprites.Spark, pos, size, Color.Lerp(color, Color.white, 0.5f), 0.08f);
                head.Size = new Vector2(size * 2.6f, size * 0.7f);
                head.Rotation = Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg;
                Emit(head);
                for (var k = 0; k < 2; k++)
                {
                    var s = FxParticle.Make(FxSprites.Dot, pos + UnityEngine.Random.insideUnitCircle * size * 0.25f, size * UnityEngine.Random.Range(0.35f, 0.6f), color, UnityEngine.Random.Range(0.2f, 0.34f));
                    s.Velocity = -vel.normalized * UnityEngine.Random.Range(20f, 60f) + UnityEngine.Random.insideUnitCircle * 30f;
                    s.EndScale = 0.2f; s.Drag = 2f;
                    Emit(s);
                }
                yield return null;
            }
        }

        private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, float t)
        {
            var u = 1f - t;
            return u * u * a + 2f * u * t * b + t * t * c;
        }

        private static float R(float a, float b) => UnityEngine.Random.Range(a, b);
        private static Vector2 Dir(float deg) => new Vector2(Mathf.Cos(deg * Mathf.Deg2Rad), Mathf.Sin(deg * Mathf.Deg2Rad));
        private static Vector2 RandomDir() => Dir(R(0f, 360f));
        /// <summary>
        /// Turns a delay in effect time into wall-clock seconds for sounds, which run outside this
        /// clock. At Speed 2 a 0.3 delay plays after 0.15 s and lines up with the particles. A
        /// negative delay counts as zero.
        /// </summary>
        private float RealDelay(float delay) => Mathf.Max(0f, delay) / Mathf.Max(0.1f, Speed); // simulated → real

        // ---------------------------------------------------------------- basic particle & ring recipes

        /// <summary>Expanding ring. Ring sprites scale via StartScale/EndScale over their lifetime.</summary>
        public void Ring(Vector2 pos, Color color, float size, float from, float to, float life, float delay = 0f, Sprite sprite = null, Vector2? stretch = null)
        {
            var p = FxParticle.Make(sprite != null ? sprite : FxSprites.SoftRing, pos, size, color, life);
            if (stretch.HasValue) p.Size = new Vector2(size * stretch.Value.x, size * stretch.Value.y);
            p.StartScale = from; p.EndScale = to; p.Delay = delay;
            Emit(p);
        }

        /// <summary>Soft glow blob blooming and fading.</summary>
        public void Flash(Vector2 pos, Color color, float size, float life, float delay = 0f, float from = 0.5f, float to = 1.2f)
        {
            var p = FxParticle.Make(FxSprites.Glow, pos, size, color, life);
            p.StartScale = from; p.EndScale = to; p.Delay = delay; p.FadePower = 1.5f;
            Emit(p);
        }

        /// <summary>Fast radial streak sparks (elongated along travel) that decelerate away.</summary>
        public void Sparks(Vector2 pos, Color color, int count, float speedMin, float speedMax, float length, float life, float delay = 0f, float gravity = 0f)
        {
            for (var i = 0; i < count; i++)
            {
                var dir = RandomDir();
                var p = FxParticle.Make(FxSprites.Spark, pos + dir * R(2f, 12f), length, color, life * R(0.7f, 1.2f));
                p.Size = new Vector2(length * R(0.7f, 1.3f), length * 0.24f);
                p.Velocity = dir * R(speedMin, speedMax);
                p.Drag = 3.5f; p.Gravity = gravity; p.FaceVelocity = true;
                p.EndScale = 0.25f; p.Delay = delay;
                Emit(p);
            }
        }

        // ---------------------------------------------------------------- round & turn events

        /// <summary>Full-screen colour wash (battle-canvas local).</summary>
        public void ScreenFlash(Color color, float alpha, float life)
        {
            // No sprite, so the Image fills its rect with flat colour. The size is large so the
            // wash covers the canvas around its centre.
            var p = FxParticle.Make(null, Vector2.zero, 1f, Theme.WithAlpha(color, alpha), life);
            p.Size = new Vector2(2600f, 1600f);
            p.FadePower = 1.4f;
            Emit(p);
        }

        // ---------------------------------------------------------------- compound board/status recipes

        /// <summary>A card being placed: a bright burst with rings, sparks and dots in the element colour.</summary>
        public void PlaceImpact(Vector2 pos, Color element, float delay)
        {
            var warm = Color.Lerp(element, Color.white, 0.45f);
            Sfx.Play(SfxId.Place, 1f, R(0.96f, 1.04f), RealDelay(delay));
            Flash(pos, Theme.WithAlpha(White, 0.8f), 110f, 0.2f, delay, 0.4f, 1.1f);
            Ring(pos, Theme.WithAlpha(element, 0.95f), 70f, 0.35f, 2.1f, 0.38f, delay);
            Ring(pos, Theme.WithAlpha(warm, 0.85f), 80f, 0.3f, 1.6f, 0.26f, delay, Sprites.Ring);
            Sparks(pos, warm, 14, 260f, 560f, 30f, 0.32f, delay);
            for (var i = 0; i < 6; i++)
            {
                var dir = RandomDir();
                var p = FxParticle.Make(FxSprites.Dot, pos + dir * 20f, R(8f, 14f), element, R(0.35f, 0.5f));
                p.Velocity = dir * R(80f, 180f); p.Drag = 3f; p.EndScale = 0.3f; p.Delay = delay;
                Emit(p);
            }
        }

        private int pendingFlips;
        private float pendingFlipDelay;

        /// <summary>A tile flipping: a star pop and flash at the tile, in the new side's colour. The burst appears
        /// immediately, but the flip sound is batched: every flip called in the same frame is counted, and at the end
        /// of the frame one <c>Sfx.PlayFlip</c> fires with the total, using the earliest delay.</summary>
        public void FlipSparkle(Vector2 pos, Color side, float delay)
        {
            // The first flip of a frame sets the delay and later ones keep the smallest, so the
            // batched sound starts with the earliest flip.
            if (pendingFlips == 0) pendingFlipDelay = delay; else pendingFlipDelay = Mathf.Min(pendingFlipDelay, delay);
            pendingFlips++;

            var p = FxParticle.Make(FxSprites.Star, pos, 58f, Color.Lerp(side, Color.white, 0.55f), 0.34f);
            p.StartScale = 0.2f; p.EndScale = 1.15f; p.Spin = R(-200f, 200f); p.Rotation = R(0f, 90f); p.FadePower = 2f; p.Delay = delay;
            Emit(p);
            Flash(pos, Theme.WithAlpha(side, 0.55f), 90f, 0.24f, delay, 0.5f, 1.1f);
            for (var i = 0; i < 4; i++)
            {
                var dir = RandomDir();
                var s = FxParticle.Make(i % 2 == 0 ? FxSprites.Star : FxSprites.Dot, pos + dir * R(8f, 24f), R(10f, 18f), Color.Lerp(side, Color.white, 0.3f), R(0.35f, 0.55f));
                s.Velocity = dir * R(50f, 140f) + new Vector2(0f, 40f); s.Gravity = -60f; s.Drag = 2f; s.Spin = R(-300f, 300f); s.EndScale = 0.3f; s.Delay = delay;
                Emit(s);
            }
        }

        /// <summary>
        /// One call carries the count of flips in the frame instead of one sound per flip.
        /// </summary>
        private void FlushFlipSound()
        {
            if (pendingFlips <= 0) return;
            Sfx.PlayFlip(pendingFlips, 1f, RealDelay(pendingFlipDelay));
            pendingFlips = 0;
        }

        /// <summary>An element's skill aura, by element: embers rising for fire, rings with bubbles for water,
        /// orbiting streaks with leaves for wind. Plays the skill sound; a combo adds a star and a higher pitch.</summary>
        public void Aura(Vector2 pos, Element element, bool combo)
        {
            var key = Theme.ElementColor(element);
            Sfx.Play(SfxId.Skill, 1f, combo ? 1.12f : 1f, 0f);
            var bloom = FxParticle.Make(FxSprites.Glow, pos, 170f, Theme.WithAlpha(key, 0.6f), 0.7f);
            bloom.FadeIn = 0.25f; bloom.StartScale = 0.6f; bloom.EndScale = 1.25f;
            Emit(bloom);
            switch (element)
            {
                case Element.Flame:
                    for (var i = 0; i < 18; i++)
                    {
                        var p = FxParticle.Make(FxSprites.Ember, pos + new Vector2(R(-42f, 42f), R(-38f, 6f)), R(16f, 30f), FlameHot, R(0.55f, 0.85f));
                        p.EndColor = Theme.WithAlpha(FlameDeep, 0f);
                        p.Velocity = new Vector2(R(-25f, 25f), R(90f, 200f));
                        p.Gravity = -180f; p.WobbleAmp = R(3f, 8f); p.WobbleFreq = R(1.5f, 3f);
                        p.StartScale = R(0.9f, 1.2f); p.EndScale = 0.35f; p.FadeIn = 0.1f; p.Delay = R(0f, 0.3f);
                        Emit(p);
                    }
                    Sparks(pos, FlameHot, 6, 120f, 260f, 22f, 0.4f, 0.05f, -200f);
                    break;
                case Element.Aqua:
                    for (var i = 0; i < 3; i++)
                        Ring(pos + new Vector2(0f, -10f), Theme.WithAlpha(AquaLight, 0.85f), 70f, 0.3f, 2f, 0.55f, i * 0.13f, null, new Vector2(1.35f, 0.75f));
                    for (var i = 0; i < 12; i++)
                    {
                        var p = FxParticle.Make(FxSprites.Bubble, pos + new Vector2(R(-40f, 40f), R(-36f, 10f)), R(12f, 28f), Theme.WithAlpha(AquaLight, 0.95f), R(0.65f, 1f));
                        p.EndColor = Theme.WithAlpha(AquaDeep, 0f);
                        p.Velocity = new Vector2(R(-15f, 15f), R(60f, 140f));
                        p.Gravity = -40f; p.WobbleAmp = R(4f, 9f); p.WobbleFreq = R(1f, 2f);
                        p.StartScale = 0.5f; p.EndScale = 1.15f; p.FadeIn = 0.15f; p.FadePower = 2f; p.Delay = R(0f, 0.35f);
                        Emit(p);
                    }
                    break;
                case Element.Gale:
                    for (var i = 0; i < 14; i++)
                    {
                        var a = R(0f, 360f);
                        var s = FxParticle.Make(FxSprites.Spark, pos + Dir(a) * R(18f, 46f), 36f, Theme.WithAlpha(GaleLight, 0.95f), R(0.5f, 0.75f));
                        s.Size = new Vector2(R(30f, 48f), 8f);
                        s.OrbitCenter = pos; s.OrbitSpeed = R(380f, 560f); s.OrbitGrow = R(30f, 70f);
                        s.Velocity = new Vector2(0f, R(20f, 60f));
                        s.FaceVelocity = true; s.EndColor = Theme.WithAlpha(GaleDeep, 0f); s.FadeIn = 0.15f; s.Delay = R(0f, 0.25f);
                        Emit(s);
                    }
                    for (var i = 0; i < 7; i++)
                    {
                        var a = R(0f, 360f);
                        var p = FxParticle.Make(FxSprites.Leaf, pos + Dir(a) * R(24f, 50f), R(14f, 22f), Color.Lerp(GaleDeep, GaleLight, R(0f, 0.6f)), R(0.6f, 0.9f));
                        p.Size = new Vector2(p.Size.x * 1.5f, p.Size.y);
                        p.OrbitCenter = pos; p.OrbitSpeed = R(260f, 420f); p.OrbitGrow = R(40f, 90f);
                        p.Velocity = new Vector2(0f, R(30f, 70f));
                        p.Spin = R(-420f, 420f); p.Rotation = R(0f, 360f); p.FadeIn = 0.1f; p.FadePower = 2f; p.Delay = R(0f, 0.3f);
                        Emit(p);
                    }
                    break;
            }
            if (combo)
            {
                var star = FxParticle.Make(FxSprites.Star, pos, 120f, Theme.WithAlpha(Color.Lerp(key, Color.white, 0.6f), 0.95f), 0.45f);
                star.StartScale = 0.2f; star.EndScale = 1.3f; star.Spin = 120f; star.FadePower = 2f;
                Emit(star);
            }
        }

        /// <summary>One beam between the two combo cards: a wide and a narrow spark stretched along the direction,
        /// dots travelling from one end to the other, and a colour flash at each end.</summary>
        public void ComboBeam(Vector2 from, Vector2 to, Color color)
        {
            var d = to - from;
            var length = d.magnitude;
            // Too short a beam has no usable direction for its angle, so nothing is drawn.
            if (length < 1f) return;
            var angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            var mid = (from + to) * 0.5f;
            var glow = FxParticle.Make(FxSprites.Spark, mid, 1f, Theme.WithAlpha(color, 0.45f), 0.5f);
            glow.Size = new Vector2(length + 120f, 70f);
            glow.Rotation = angle; glow.StartScale = 0.9f; glow.EndScale = 1.05f; glow.FadeIn = 0.15f; glow.FadePower = 1.5f;
            Emit(glow);
            var core = FxParticle.Make(FxSprites.Spark, mid, 1f, Theme.WithAlpha(Color.Lerp(color, Color.white, 0.55f), 1f), 0.42f);
            core.Size = new Vector2(length + 80f, 22f);
            core.Rotation = angle; core.FadeIn = 0.1f; core.FadePower = 2f;
            Emit(core);
            for (var i = 0; i < 9; i++)
            {
                var s = FxParticle.Make(FxSprites.Dot, from, R(12f, 20f), Color.Lerp(color, Color.white, 0.6f), 0.3f);
                // Moving distance over life means each dot travels from one end of the beam to the
                // other exactly within its 0.3 life, staggered by its delay.
                s.Velocity = d / 0.3f;                 // travels the whole distance in its own lifetime
                s.Delay = i * 0.025f;
                s.EndColor = Theme.WithAlpha(color, 0.2f);
                Emit(s);
            }
            Flash(from, Theme.WithAlpha(color, 0.8f), 110f, 0.3f, 0f, 0.5f, 1.2f);
            Flash(to, Theme.WithAlpha(color, 0.9f), 130f, 0.35f, 0.18f, 0.5f, 1.2f);
        }

        /// <summary>A card struck by an element: a flash, a ring, sparks and flying shards in the attack colour,
        /// stronger with <paramref name="power"/>; an advantage hit adds gold sparks and stars. Plays the damage sound,
        /// louder and deeper for a strong hit.</summary>
        public void Impact(Vector2 pos, Color color, float power, bool advantage)
        {
            // Power is clamped to 0..1 so every size, count and pitch below stays within its
            // designed range.
            power = Mathf.Clamp01(power);
            // Volume runs 0.7 to 1.0 and pitch 1.08 down to 0.88 with power. An advantage hit
            // raises pitch 5%.
            Sfx.Play(SfxId.Damage, 0.7f + 0.3f * power, Mathf.Lerp(1.08f, 0.88f, power) * (advantage ? 1.05f : 1f));
            ImpactVisual(pos, color, power, advantage);
        }

        /// <summary>Impact particles without the sound.</summary>
        private void ImpactVisual(Vector2 pos, Color color, float power, bool advantage)
        {
            var warm = Color.Lerp(color, Color.white, 0.4f);
            Flash(pos, White, 130f + 170f * power, 0.22f + 0.08f * power, 0f, 0.4f, 1.35f);
            Ring(pos, Theme.WithAlpha(warm, 0.95f), 90f + 70f * power, 0.3f, 2.2f, 0.36f + 0.1f * power, 0f);
            Sparks(pos, warm, 8 + Mathf.RoundToInt(8f * power), 300f, 650f + 300f * power, 34f + 16f * power, 0.32f);
            // The shard count grows with power: 8 at power 0, 22 at power 1.
            for (int i = 0, count = 8 + Mathf.RoundToInt(14f * power); i < count; i++)
            {
                var dir = RandomDir();
                var c = i % 3 == 0 ? Color.white : Color.Lerp(color, Color.white, R(0f, 0.5f));
                var p = FxParticle.Make(FxSprites.Shard, pos + dir * R(4f, 18f), R(10f, 20f) * (1f + 0.6f * power), c, R(0.45f, 0.75f));
                p.Size = new Vector2(p.Size.x, p.Size.y * R(0.5f, 1f));
                p.Velocity = dir * R(180f, 460f) * (0.7f + 0.6f * power) + new Vector2(0f, 120f); // outward, a touch of lift
                p.Gravity = 900f; p.Drag = 1f; p.Spin = R(-720f, 720f); p.Rotation = R(0f, 360f); p.FadePower = 2.5f;
                Emit(p);
            }

            if (advantage)
            {
                Sparks(pos, Gold, 10, 250f, 560f, 40f, 0.45f, 0.02f, 300f);
                for (var i = 0; i < 6; i++)
                {
                    var s = FxParticle.Make(FxSprites.Star, pos + RandomDir() * R(20f, 60f), R(20f, 34f), Gold, R(0.45f, 0.65f));
                    s.Velocity = new Vector2(R(-80f, 80f), R(60f, 200f)); s.Gravity = 260f; s.Spin = R(-240f, 240f); s.StartScale = 0.3f; s.FadePower = 2f; s.Delay = R(0f, 0.12f);
                    Emit(s);
                }
            }
        }

        /// <summary>Heal: a soft green wash with rising "+" marks and swaying bright dots.</summary>
        public void HealRise(Vector2 center)
        {
            Sfx.Play(SfxId.Heal, 1f, 1f);
            var wash = FxParticle.Make(FxSprites.Glow, center, 1f, Theme.WithAlpha(Theme.HealGreen, 0.4f), 0.7f);
            wash.Size = new Vector2(420f, 260f); wash.FadeIn = 0.3f;
            Emit(wash);
            for (var i = 0; i < 9; i++)
            {
                var p = FxParticle.Make(FxSprites.Cross, center + new Vector2(R(-160f, 160f), R(-70f, 10f)), R(20f, 36f), Theme.HealGreen, R(0.75f, 1.05f));
                p.EndColor = Theme.WithAlpha(HealLight, 0f);
                p.Velocity = new Vector2(R(-15f, 15f), R(70f, 150f));
                p.StartScale = 0.5f; p.FadeIn = 0.2f; p.FadePower = 2f; p.Delay = R(0f, 0.3f);
                Emit(p);
            }
            for (var i = 0; i < 16; i++)
            {
                var p = FxParticle.Make(FxSprites.Dot, center + new Vector2(R(-180f, 180f), R(-90f, 20f)), R(7f, 13f), Color.Lerp(HealLight, Color.white, R(0f, 0.5f)), R(0.6f, 1f));
                p.Velocity = new Vector2(0f, R(110f, 220f));
                p.WobbleAmp = R(3f, 8f); p.WobbleFreq = R(1f, 2.5f); p.FadeIn = 0.15f; p.Delay = R(0f, 0.35f);
                Emit(p);
            }
        }

        /// <summary>Poison: a purple wash and rising, swaying bubbles; a strong poison adds more bubbles and a light hit.</summary>
        public void PoisonBubbles(Vector2 center, bool strong)
        {
            Sfx.Play(SfxId.Poison, strong ? 1f : 0.85f, 1f);
            var wash = FxParticle.Make(FxSprites.Glow, center, 1f, Theme.WithAlpha(PoisonDeep, 0.45f), 0.8f);
            wash.Size = new Vector2(420f, 260f); wash.FadeIn = 0.3f;
            Emit(wash);
            var n = strong ? 18 : 12;
            for (var i = 0; i < n; i++)
            {
                var p = FxParticle.Make(FxSprites.Bubble, center + new Vector2(R(-170f, 170f), R(-90f, 10f)), R(14f, 32f), Theme.WithAlpha(PoisonLight, 0.95f), R(0.7f, 1.1f));
                p.EndColor = Theme.WithAlpha(PoisonDeep, 0f);
                p.Velocity = new Vector2(R(-10f, 10f), R(40f, 110f));
                p.WobbleAmp = R(4f, 10f); p.WobbleFreq = R(0.8f, 1.6f);
                p.StartScale = 0.4f; p.EndScale = 1.2f; p.FadeIn = 0.15f; p.FadePower = 2.5f; p.Delay = R(0f, 0.4f);
                Emit(p);
            }
            // A strong poison reuses the hit particles at power 0.1 without a second damage sound.
            if (strong) ImpactVisual(center, PoisonLight, 0.1f, false);
        }

        /// <summary>Shield: ring pulses + a blue wash with orbiting diamonds.</summary>
        public void ShieldPulse(Vector2 center)
        {
            Sfx.Play(SfxId.Shield, 1f, 1f);
            for (var i = 0; i < 3; i++)
                Ring(center, Theme.WithAlpha(ShieldBlue, 0.9f), 300f, 0.55f, 1.2f, 0.6f, i * 0.16f, null, new Vector2(1.3f, 1f));
            var wash = FxParticle.Make(FxSprites.Glow, center, 1f, Theme.WithAlpha(ShieldBlue, 0.35f), 0.8f);
            wash.Size = new Vector2(440f, 330f); wash.FadeIn = 0.3f;
            Emit(wash);
            for (var i = 0; i < 10; i++)
            {
                // Ten diamonds at 36° steps make an even circle. A negative OrbitGrow shrinks it
                // inward.
                float ang = i * 36f;
                var p = FxParticle.Make(FxSprites.Diamond, center + Dir(ang) * 150f, R(12f, 18f), Color.Lerp(ShieldBlue, Color.white, 0.4f), 0.8f);
                p.OrbitCenter = center; p.OrbitSpeed = 140f; p.OrbitGrow = -40f; p.FadeIn = 0.25f; p.FadePower = 2f;
                Emit(p);
            }
        }

        /// <summary>Attack Up: a red wash with rising red/orange chevrons and orange sparks.</summary>
        public void AttackUp(Vector2 center)
        {
            Sfx.Play(SfxId.Buff, 1f, 1f);
            var wash = FxParticle.Make(FxSprites.Glow, center, 1f, Theme.WithAlpha(BuffRed, 0.35f), 0.7f);
            wash.Size = new Vector2(420f, 260f); wash.FadeIn = 0.3f;
            Emit(wash);
            for (var i = 0; i < 11; i++)
            {
                var c = Color.Lerp(BuffRed, BuffOrange, R(0f, 1f));
                var p = FxParticle.Make(FxSprites.Chevron, center + new Vector2(R(-160f, 160f), R(-90f, 0f)), R(24f, 38f), c, R(0.6f, 0.85f));
                p.EndColor = Theme.WithAlpha(BuffOrange, 0f);
                p.Velocity = new Vector2(0f, R(150f, 240f)); p.Gravity = -120f; p.FadeIn = 0.15f; p.FadePower = 2f;
                p.Delay = R(0f, 0.3f);
                Emit(p);
            }
            Sparks(center, BuffOrange, 6, 100f, 220f, 26f, 0.4f, 0.05f, -300f);
        }

        /// <summary>Victory spectacle: a white flash, gold and white rings, sparks, a burst of stars and a gold
        /// screen flash.</summary>
        public void Victory(Vector2 center)
        {
            Flash(center, White, 340f, 0.6f, 0f, 0.3f, 2.4f);
            Ring(center, Theme.WithAlpha(Gold, 0.95f), 220f, 0.3f, 3.6f, 0.8f);
            Ring(center, Theme.WithAlpha(White, 0.8f), 200f, 0.3f, 2.8f, 0.65f, 0.12f, Sprites.Ring);
            Ring(center, Theme.WithAlpha(Gold, 0.7f), 220f, 0.3f, 4.4f, 0.9f, 0.25f);
            Sparks(center, Gold, 26, 380f, 900f, 54f, 0.7f, 0f, 200f);
            Sparks(center, Color.white, 12, 300f, 700f, 40f, 0.55f, 0.08f, 0f);
            for (var i = 0; i < 26; i++)
            {
                var dir = RandomDir();
                var p = FxParticle.Make(FxSprites.Star, center + dir * R(10f, 40f), R(22f, 46f), i % 3 == 0 ? Color.white : Gold, R(0.8f, 1.3f));
                p.Velocity = dir * R(200f, 520f); p.Drag = 2.2f; p.Gravity = 120f; p.Spin = R(-260f, 260f);
                p.StartScale = 0.3f; p.FadePower = 2.5f; p.Delay = R(0f, 0.25f);
                Emit(p);
            }
            ScreenFlash(Gold, 0.22f, 0.5f);
        }

        /// <summary>Board shatter: a danger-coloured bloom + a grid of shards flying off the board (centered at
        /// <paramref name="center"/>, the board rect size) and falling as they fade.</summary>
        public void Shatter(Vector2 center, Vector2 size)
        {
            Flash(center, Theme.WithAlpha(Theme.Danger, 0.7f), Mathf.Max(size.x, size.y) * 1.1f, 0.45f, 0f, 0.6f, 1.2f);
            for (var row = 0; row < 4; row++)
                for (var col = 0; col < 6; col++)
                {
                    // Each shard starts at the centre of its cell in a 6×4 grid, with offsets from
                    // -0.5 to 0.5. The same offset drives its outward speed, so edge shards fly
                    // farthest.
                    var off = new Vector2((col + 0.5f) / 6f - 0.5f, (row + 0.5f) / 4f - 0.5f);
                    var pos = center + Vector2.Scale(off, size) + UnityEngine.Random.insideUnitCircle * 14f;
                    // Cycles three colours diagonally across the grid.
                    var c = (col + row) % 3 == 0 ? Theme.PanelBorder : (col + row) % 3 == 1 ? Theme.PanelLight : Theme.Danger;
                    var p = FxParticle.Make(FxSprites.Shard, pos, R(44f, 72f), Theme.WithAlpha(c, 0.95f), R(0.95f, 1.35f));
                    p.EndColor = Theme.WithAlpha(c, 0f);
                    p.Velocity = off * R(500f, 900f) + new Vector2(R(-60f, 60f), R(120f, 320f));
                    p.Gravity = 1300f; p.Spin = R(-480f, 480f); p.Rotation = R(0f, 360f); p.FadePower = 3f; p.Delay = R(0f, 0.08f);
                    Emit(p);
                }
            Sparks(center, Theme.WithAlpha(White, 0.9f), 14, 300f, 700f, 40f, 0.4f);
        }
    }
}
