using UnityEngine;
using UnityEngine.UI;
using DalneLio.Core;

namespace DalneLio.Game.Battle
{
    /// <summary>Compact panel for one side: portrait badge, name, HP bar, status. Accent tint shows whose turn it is.</summary>
    public sealed class PlayerPanel : MonoBehaviour
    {
        public static readonly Vector2 Size = new Vector2(400f, 300f);
        const float BarWidth = 360f;
        const float BreathPeriod = 2.4f, BreathAmp = 0.025f, BreathAmpActive = 0.04f;
        const float RecoilDuration = 0.5f, HopDuration = 0.36f, CelebrateHop = 0.36f;
        const float SlumpDuration = 0.7f, LeaderSize = 92f;
        static readonly float[] CelebrateHeights = { 30f, 24f, 17f };
        enum Reaction { None, Recoil, Hop, Celebrate }

        RectTransform rt;
        Image turnFrame;
        Text nameText;
        PieceVisual discIcon;
        RectTransform barFill, barTrail;
        Image leaderPortrait, barFillImage;
        RectTransform leaderRt;
        Vector2 leaderHome;
        int maxHp = 1;
        LivePortrait leaderLive;
        Image leaderPicture, leaderRing, leaderGlow, leaderFlash;
        Text leaderInitial, leaderName, leaderSkill, hpText, statusText, countText;
        int owner;
        Image timerPill;
        Text timerText;
        bool timerUrgent;
        float timerPulse;
        Color leaderBaseColor = Color.white;
        float shownHp, trailHp, targetHp, trailDelay;
        bool active;
        float pulse;
        Vector2 home;
        float breath, activeBlend, reactT, reactSpeed = 1f, reactPower;
        Reaction reaction;
        Color reactColor;
        float slumpT = -1f, slumpSpeed = 1f;
        public float Speed = 1f;

        /// <summary>Where a floating popup should appear (at the bust's level).</summary>
        public Vector2 PopupAnchor => home + new Vector2(0f, -30f);

        public static PlayerPanel Create(Transform parent, Vector2 center, int owner)
        {
            var bg = UIKit.CreatePanel("PlayerPanel" + owner, parent, center, Size, Theme.Panel, false);
            var p = bg.gameObject.AddComponent<PlayerPanel>();
            p.rt = bg.rectTransform;
            p.home = center;
            p.Build(bg, owner);
            return p;
        }

        void Build(Image bg, int owner)
        {
            this.owner = owner;
            turnFrame = UIKit.CreateImage("TurnFrame", transform, Theme.Accent, Sprites.RoundedRect, true);
            UIKit.Stretch(turnFrame.rectTransform, -6, -6, -6, -6);
            // The frame goes first so it draws behind everything; the inner surface at index 1
            // covers all but its 6-unit margin, leaving a ring.
            turnFrame.transform.SetAsFirstSibling();
            turnFrame.enabled = false;

            // Inner surface
            var inner = UIKit.CreateImage("Inner", transform, bg.color, Sprites.RoundedRect, true);
            UIKit.Stretch(inner.rectTransform, 0, 0, 0, 0);
            inner.transform.SetSiblingIndex(1);

            float w = Size.x, h = Size.y;

            // The owner's actual stone, just left of the name
            var disc = UIKit.CreateImage("DiscShadow", transform, new Color(0, 0, 0, 0.5f), Sprites.SoftCircle);
            UIKit.Place(disc.rectTransform, new Vector2(-w / 2f + 36, h / 2f - 38), new Vector2(50, 50));
            discIcon = PieceVisual.Create(transform, new Vector2(-w / 2f + 34f, h / 2f - 34f), 46f, "Disc");
            discIcon.Set(owner, null);

            nameText = UIKit.CreateText("Name", transform, "", 28, Theme.OwnerTextColor(owner),
                new Vector2(26, h / 2f - 34), new Vector2(w - 100, 40), TextAnchor.MiddleLeft, FontStyle.Bold);

            // Leader plate — the hero of the panel, bigger than the piece row below so it can't be mistaken for a stone.
            leaderGlow = UIKit.CreateImage("LeaderGlow", transform, new Color(1, 1, 1, 0), Sprites.SoftCircle);
            UIKit.Place(leaderGlow.rectTransform, new Vector2(-w / 2f + 62, 36), Vector2.one * LeaderSize * 1.7f);
            leaderPortrait = UIKit.CreateImage("Leader", transform, Theme.Flame, Sprites.Circle);
            leaderHome = new Vector2(-w / 2f + 62, 36);
            UIKit.Place(leaderPortrait.rectTransform, leaderHome, new Vector2(LeaderSize, LeaderSize));
            leaderRt = leaderPortrait.rectTransform;
            leaderPicture = UIKit.CreateImage("Picture", leaderPortrait.transform, Color.white, null);
            UIKit.Stretch(leaderPicture.rectTransform, 8f, 8f, 8f, 8f);
            leaderPicture.preserveAspect = true;
            leaderPicture.gameObject.SetActive(false);
            leaderRing = UIKit.CreateImage("Ring", leaderPortrait.transform, new Color(1f, 1f, 1f, 0.85f), Sprites.Ring);
            UIKit.Stretch(leaderRing.rectTransform, 0f, 0f, 0f, 0f);
            leaderInitial = UIKit.CreateText("Initial", leaderPortrait.transform, "", 22, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(leaderInitial.rectTransform, 4, 4, 4, 4);
            UIKit.BestFit(leaderInitial, 12, 24);
            UIKit.AddShadow(leaderInitial, new Color(0, 0, 0, .5f), 1.5f);
            // A flash that runs over the picture so a hit is read on the portrait itself.
            leaderFlash = UIKit.CreateImage("Flash", leaderPortrait.transform, new Color(1, 1, 1, 0), Sprites.Circle);
            UIKit.Stretch(leaderFlash.rectTransform, 4, 4, 4, 4);
            leaderName = UIKit.CreateText("LeaderName", transform, "", 19, Theme.Accent,
                new Vector2(58, 64), new Vector2(260, 30), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(leaderName, 12, 19);
            leaderSkill = UIKit.CreateText("LeaderSkill", transform, "", 16, Theme.SubText,
                new Vector2(58, 22), new Vector2(260, 54), TextAnchor.UpperLeft);

            // The health bar: an empty track, a trail that drains before the fill, the fill itself, and the
            // number drawn on top — no separate border or lozenge, just bar and text.
            var barBg = UIKit.CreateImage("HpBarBg", transform, Theme.Hex("#0D1220"), Sprites.RoundedRect, true);
            UIKit.Place(barBg.rectTransform, new Vector2(0, -42), new Vector2(BarWidth + 8f, 38));
            barTrail = UIKit.CreateImage("Trail", barBg.transform,
                new Color(1f, 0.95f, 0.85f, 0.85f), Sprites.RoundedRect, true).rectTransform;
            SetupBar(barTrail);
            barFillImage = UIKit.CreateImage("Fill", barBg.transform, Theme.HealGreen, Sprites.RoundedRect, true);
            barFill = barFillImage.rectTransform;
            SetupBar(barFill);
            hpText = UIKit.CreateText("Hp", barBg.transform, "", 22, Color.white,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(hpText.rectTransform, 0, 0, 0, 0);
            UIKit.AddOutline(hpText, new Color(0, 0, 0, .7f), 1.5f);

            // Status + counts
            statusText = UIKit.CreateText("Status", transform, "", 17, Theme.SubText,
                new Vector2(0, -88), new Vector2(w - 30, 48), TextAnchor.MiddleLeft);
            UIKit.BestFit(statusText, 11, 17);
            countText = UIKit.CreateText("Counts", transform, "", 19, Theme.Text,
                new Vector2(0, -126), new Vector2(w - 30, 30), TextAnchor.MiddleLeft);

            // Action timer. Hidden until there's a clock worth showing, tucked in the top-right corner
            // where it can't overlap the name or the HP bar however long the label gets.
            timerPill = UIKit.CreateImage("TimerPill", transform, Theme.PanelLight, Sprites.RoundedRect, true);
            UIKit.Place(timerPill.rectTransform, new Vector2(w / 2f - 62, h / 2f - 34), new Vector2(112, 42));
            timerPill.raycastTarget = false;
            timerText = UIKit.CreateText("Timer", timerPill.transform, "", 22, Theme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(timerText.rectTransform, 4, 0, 4, 0);
            timerText.raycastTarget = false;
            timerPill.gameObject.SetActive(false);
        }

        public void SetTimer(string text, bool urgent)
        {
            bool shown = !string.IsNullOrEmpty(text);
            // Only a change in visibility moves the name, so calling this every frame with the
            // same state does no layout work.
            if (timerPill.gameObject.activeSelf != shown)
            {
                timerPill.gameObject.SetActive(shown);
                // Pull the name in clear of the pill rather than letting it run underneath.
                float w = Size.x, hh = Size.y;
                UIKit.Place(nameText.rectTransform,
                    shown ? new Vector2(-24f, hh / 2f - 34) : new Vector2(26, hh / 2f - 34),
                    shown ? new Vector2(w - 200, 40) : new Vector2(w - 100, 40));
            }
            if (!shown) return;
            timerText.text = text;
            // When urgency toggles, the pulse restarts and scale resets, so a pill leaving urgent
            // mode does not stay swollen.
            if (timerUrgent != urgent)
            {
                timerUrgent = urgent;
                timerPulse = 0f;
                timerPill.rectTransform.localScale = Vector3.one;
            }
            // Update overwrites this colour with a pulsing alpha while urgent; this sets the base
            // for the calm state.
            timerPill.color = urgent ? Theme.Danger : Theme.PanelLight;
            timerText.color = urgent ? Color.white : Theme.Text;
        }

        public void FitName(int minSize = 16)
        {
            UIKit.BestFit(nameText, minSize, 28);
        }

        static void SetupBar(RectTransform r)
        {
            r.anchorMin = new Vector2(0, 0);
            r.anchorMax = new Vector2(1, 1);
            r.pivot = new Vector2(0f, 0.5f);
            r.offsetMin = new Vector2(4, 4);
            r.offsetMax = new Vector2(-4, -4);
        }

        public void SetStatic(PlayerState p, string displayName)
        {
            nameText.text = displayName;
            var lead = p.Leader;
            leaderPortrait.color = leaderBaseColor = Theme.ElementColor(lead.Element);
            leaderInitial.text = lead.ShortName;
            var art = Portraits.Get(lead.Id);
            bool hasArt = art != null;
            leaderPicture.sprite = art;
            leaderPicture.gameObject.SetActive(hasArt);
            // Pose/blink are drawn by a live animation here too, the same way they are on the piece
            // avatars.
            leaderLive = LivePortrait.Attach(leaderPicture, hasArt ? lead.Id : null, 1.3f, true);
            leaderInitial.gameObject.SetActive(!hasArt);
            // A thin ring over artwork, the full ring around the plain initial.
            leaderRing.sprite = hasArt ? PieceSprites.ThinRing : Sprites.Ring;
            leaderName.text = "リーダー：" + lead.Name;
            UIKit.FitWrappedText(leaderSkill,
                lead.LeaderSkill != null ? lead.LeaderSkill.Describe() : "旗印スキルなし", 11, 16);
            // Max HP is floored at 1 for the bar's division; current HP is taken as given.
            maxHp = Mathf.Max(1, p.MaxHp);
            // All three HP values are set together so a fresh setup shows no drain or trail.
            shownHp = trailHp = targetHp = p.Hp;
            ApplyBar();
        }

        public void AnimateHp(int hp)
        {
            // Only a drop restarts the delay; a heal sets the target with no pause.
            if (hp < targetHp) trailDelay = 0.35f; // damage: let the fill land, THEN the trail drains
            targetHp = hp;
        }

        public void SetHpImmediate(int hp, int max)
        {
            maxHp = Mathf.Max(1, max);
            shownHp = trailHp = targetHp = hp;
            ApplyBar();
        }

        public void SetStatus(PlayerState p)
        {
            var bits = new System.Collections.Generic.List<string>();
            if (p.AttackBuffMoves > 0)
                bits.Add("<color=#F2C14E>攻撃UP +" + p.AttackBuffPercent + "%（残り" + p.AttackBuffMoves + "手）</color>");
            if (p.ShieldPercent > 0)
                bits.Add("<color=#7FD4FF>防御 -" + p.ShieldPercent + "%</color>");
            if (p.PoisonTurns > 0)
                bits.Add("<color=#C98BFF>毒 " + p.PoisonDamage + "×" + p.PoisonTurns + "</color>");
            statusText.text = bits.Count > 0 ? string.Join("  ", bits) : "状態：通常";
        }

        public void SetCounts(int pieces, int deck, int hand, bool showHand)
        {
            string name = owner == 0 ? "白石" : "黒石";
            string hex = UnityEngine.ColorUtility.ToHtmlStringRGB(Theme.OwnerTextColor(owner));
            countText.text = "<color=#" + hex + ">" + Theme.OwnerMark(owner) + " " + name + " <b>" + pieces + "</b></color>　"
                           + "山札 <b>" + deck + "</b>" + (showHand ? "　手札 <b>" + hand + "</b>" : "");
        }

        public void SetActiveTurn(bool on)
        {
            active = on;
            turnFrame.enabled = on;
        }

        public System.Collections.IEnumerator Shake(float duration, float strength)
        {
            float t = 0f;
            // A zero or negative duration skips the loop and only resets the position.
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = 1f - Mathf.Clamp01(t / duration);
                // The jitter shrinks linearly to zero over the duration, and the panel is put back
                // exactly at home afterwards.
                rt.anchoredPosition = home + new Vector2(Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * strength * k;
                yield return null;
            }
            rt.anchoredPosition = home;
        }

        // ===========================================================
        // Reactions. The damage FIGURE is drawn by the caller (DamagePopup); this class animates the BUST
        // — the leader — which is what the player actually watches.
        // ===========================================================

        /// <summary>
        /// Take a hit: the bust is flicked AWAY (it was pushed, not knocked down — damage keeps the leader up
        /// until 0), recoils, and flashes. <paramref name="power"/> 0 is a light hit, 1 a heavy one; light hits
        /// get a light reaction.
        /// </summary>
        public void Recoil(float power, float speed, Color? tint = null)
        {
            // Power is clamped to 0..1; the recoil scales between 60% and 100% of full strength
            // from it.
            StartReaction(Reaction.Recoil, speed, Mathf.Clamp01(power), tint ?? Theme.Danger);
        }

        /// <summary>A small positive hop — used when the opponent is hurt, so damage dealt and damage taken have different faces.</summary>
        public void Hop(Color color, float speed)
        {
            // The rule is ONE readable reaction, so damage taken wins a collision rather than being stacked on.
            if (reaction == Reaction.Recoil || reaction == Reaction.Celebrate) return;
            StartReaction(Reaction.Hop, speed, 0f, color);
        }

        /// <summary>A small celebratory glow when OUR hit lands — the counterpart to the recoil on a received hit.</summary>
        public void Celebrate(float speed)
        {
            StartReaction(Reaction.Celebrate, speed, 0f, Theme.Accent);
        }

        /// <summary>Defeat: the bust keels over — slumps sideways, the picture pales, the sprite droops.</summary>
        public void Slump(float speed)
        {
            slumpT = 0f;
            // Speed is floored at 0.1 so the slump always finishes; the same floor applies to
            // reactions.
            slumpSpeed = Mathf.Max(.1f, speed);
        }

        void StartReaction(Reaction r, float speed, float power, Color color)
        {
            reaction = r;
            reactT = 0f;
            reactSpeed = Mathf.Max(.1f, speed);
            reactPower = power;
            reactColor = color;
        }

        /// <summary>A bob with recoverable scale; it always returns to home and beginning scale.</summary>
        static void HopPose(float k, float height, out float y, out float sx, out float sy)
        {
            // The body: a little squash as it gathers, then a HOP — up and back down with a slight stretch at the
            // top, then a squash as it lands (the squash-and-stretch that makes it read as alive).
            if (k < 0.18f)
            {
                float sq = Mathf.Sin(k / 0.18f * Mathf.PI * .5f);          // wind-up dip
                y = 0f; sx = 1f + .08f * sq; sy = 1f - .10f * sq;
                return;
            }
            if (k < 0.8f)
            {
                // The flight phase takes the middle 62% of the hop, from k = 0.18 to 0.8.
                float fly = (k - .18f) / .62f;
                y = height * Mathf.Sin(fly * Mathf.PI);
                float arc = Mathf.Sin(fly * Mathf.PI);                 // 1 at apex, 0 at both ends
                // Stretch peaks early in the flight and is zero at both ends, so the hop is tall
                // going up and round coming down.
                float stretch = (1f - fly) * arc;                      // tall near the top of the hop
                sx = 1f - .08f * stretch; sy = 1f + .12f * stretch;
                return;
            }
            // The landing squash rises and falls back to 1 by k = 1, so chained celebration hops
            // start from rest.
            float land = Mathf.Sin((k - .8f) / .2f * Mathf.PI);        // landing squash
            y = 0f; sx = 1f + .09f * land; sy = 1f - .09f * land;
        }

        void UpdateLeaderMotion()
        {
            if (leaderRt == null) return;
            // Frame time is capped at 0.1 s so a hitch cannot jump the breath, reactions or slump
            // far ahead in one frame.
            float d = Mathf.Min(Time.deltaTime, .1f);

            activeBlend = Mathf.MoveTowards(activeBlend, active ? 1 : 0, d * 3f);
            // OutBack overshoots past 1 before settling, so the slump briefly over-tilts; the
            // Clamp01 on the breath amplitude keeps that overshoot from driving breathing
            // negative.
            float slump = slumpT >= 0 ? MotionEase.OutBack(slumpT / SlumpDuration, 1.2f) : 0f;

            breath += d * Mathf.PI * 2f / BreathPeriod;
            float inhale = .5f - .5f * Mathf.Cos(breath);
            // Breathing grows with the turn blend and is cut to 40% once fully slumped, so a
            // defeated leader barely moves.
            float amp = Mathf.Lerp(BreathAmp, BreathAmpActive, activeBlend) * (1f - .6f * Mathf.Clamp01(slump));
            var scale = new Vector2(1f + amp * inhale * .7f, 1f + amp * inhale);
            var offset = new Vector2(0f, 1.5f * inhale);
            // The idle sway uses half the breath frequency and shows only on the active side.
            float rot = 1.6f * activeBlend * Mathf.Sin(breath * .5f);
            float flash = 0f;

            if (reaction != Reaction.None)
            {
                reactT += d * reactSpeed;

                if (reaction == Reaction.Recoil)
                {
                    // Pushed AWAY: jump up-left and swing back like a head knocked back (a leader is hurt, not
                    // knocked down — damage must not read as losing the game), then ring once.
                    float u = reactT / RecoilDuration;
                    if (u >= 1f) { reaction = Reaction.None; }
                    else
                    {
                        float p = .6f + .4f * reactPower;                 // lighter hit → smaller reaction
                        // The first 8% of the recoil is a quick rise to 1; after that a damped
                        // cosine swings past zero and back, giving the ring-out. At u = 0.5 the
                        // envelope is about e^-2.1, roughly 0.12.
                        float v = u < .08f
                            ? MotionEase.OutQuad(u / .08f)
                            : Mathf.Exp(-5f * (u - .08f)) * Mathf.Cos((u - .08f) * Mathf.PI * 2f * 1.3f);
                        rot += 18f * p * v;                              // swing impulse
                        offset += new Vector2(-12f, 7f) * p * v;
                        // Squash follows only the positive part of the swing, so the rebound never
                        // inverts the scale.
                        float lift = Mathf.Max(0f, v);
                        scale.x *= 1f + .10f * p * lift;
                        scale.y *= 1f - .08f * p * lift;
                        offset.x += Mathf.Sin(reactT * 90f) * 3f * p * (1f - u) * (1f - u);
                        flash = .75f * (1f - u) * (1f - u);
                    }
                }
                else
                {
                    // A HOP. Hop and Celebrate share this motion; Celebrate repeats it, each hop lower than
                    // the last and with an alternating twist.
                    bool celebrate = reaction == Reaction.Celebrate;
                    float dur = HopDuration;
                    int hops = celebrate ? CelebrateHeights.Length : 1;
                    // Each hop lasts HopDuration of reaction time, so the hop index comes from
                    // elapsed time. Celebrate runs one hop per CelebrateHeights entry, three with
                    // the current table.
                    int idx = Mathf.FloorToInt(reactT / dur);
                    if (idx >= hops) { reaction = Reaction.None; }
                    else
                    {
                        float k = (reactT - idx * dur) / dur;           // 0..1 within this hop
                        float height = celebrate ? CelebrateHeights[idx] : 16f;  // lower each time; damage hop stays low
                        HopPose(k, height, out var y, out var sx, out var sy);
                        // Adding half the height change keeps the bottom edge planted while the
                        // portrait squashes around its centre pivot.
                        offset.y += y + (sy - 1f) * LeaderSize * .5f;
                        scale.x *= sx; scale.y *= sy;
                        if (celebrate) rot += (idx % 2 == 0 ? 7f : -7f) * Mathf.Sin(Mathf.Clamp01((k - .18f) / .62f) * Mathf.PI);
                        // The flash fades linearly over the whole reaction, across all hops, not
                        // per hop.
                        flash = (celebrate ? .45f : .5f) * (1f - reactT / (dur * hops));
                    }
                }
            }

            if (slumpT >= 0)
            {
                // The slump timer stops at SlumpDuration and never resets here, so a defeated pose
                // holds until Slump is called again.
                if (slumpT < SlumpDuration) slumpT = Mathf.Min(SlumpDuration, slumpT + d * slumpSpeed);
                rot += -17f * slump;                       // goes down toward the tilted side
                offset += new Vector2(5f, -14f) * slump;   // topples forward, not straight down
                scale.x *= 1f - .05f * slump; scale.y *= 1f - .07f * slump;
                float grey = .55f * Mathf.Clamp01(slumpT / SlumpDuration);
                Color bust = new Color(1f - grey, 1f - grey, 1f - grey * .9f);
                leaderPicture.color = bust;
                // The disc and label drain out with it.
                leaderPortrait.color = leaderBaseColor * bust;
                leaderRing.color = new Color(bust.r, bust.g, bust.b, .85f);
                leaderInitial.color = bust;
            }

            // A living bust: the portrait's pose/blink run off this, and its mood follows the reaction.
            if (leaderLive != null)
            {
                leaderLive.TimeScale = Mathf.Max(1f, Speed);
                // Slump outranks every reaction, so a defeated leader keeps the hurt mood even if
                // a hop starts.
                leaderLive.Mood = slumpT >= 0 ? PortraitMood.Hurt
                    : reaction == Reaction.Recoil ? PortraitMood.Hurt
                    : reaction == Reaction.Hop || reaction == Reaction.Celebrate ? PortraitMood.Joy : PortraitMood.Base;
            }

            leaderRt.anchoredPosition = leaderHome + offset;
            leaderRt.localScale = new Vector3(scale.x, scale.y, 1f);
            leaderRt.localRotation = Quaternion.Euler(0, 0, rot);

            // A flash that actually reads at a glance: more opaque, and it blooms behind the bust.
            leaderFlash.color = Theme.WithAlpha(reactColor, flash * SlumpDuration);
            leaderGlow.color = Theme.WithAlpha(reactColor, flash * .8f);
            leaderGlow.rectTransform.anchoredPosition = leaderHome + offset;
            leaderGlow.rectTransform.localScale = Vector3.one * (.85f + .35f * flash);
        }

        void Update()
        {
            UpdateLeaderMotion();

            // HP animation follows the Speed multiplier, floored at 0.1, while the leader motion
            // above uses raw frame time.
            float dt = Time.deltaTime * Mathf.Max(0.1f, Speed);
            // The fill moves at least 90% of max HP per second, or four times the remaining gap if
            // that is faster, so a big hit still lands in about a quarter second. With max 100 and
            // a 60-point drop, the rate is max(90, 240) = 240 per second.
            float rate = Mathf.Max(maxHp * 0.9f, Mathf.Abs(targetHp - shownHp) * 4f);
            shownHp = Mathf.MoveTowards(shownHp, targetHp, rate * dt);
            // While the delay counts down after damage the trail holds still; afterwards it drains
            // toward the fill at 60% of max HP per second, slower than the fill itself.
            if (trailDelay > 0f) trailDelay -= dt;
            else trailHp = Mathf.MoveTowards(trailHp, shownHp, maxHp * 0.6f * dt);
            // On healing the fill rises past the trail; snapping the trail up keeps it from ever
            // showing below the fill.
            if (trailHp < shownHp) trailHp = shownHp;
            ApplyBar();

            if (active)
            {
                pulse += Time.deltaTime * 3f;
                turnFrame.color = Theme.WithAlpha(Theme.Accent, 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(pulse)));
            }

            if (timerUrgent && timerPill.gameObject.activeSelf)
            {
                // The urgent pulse uses unscaled time so it keeps beating even when the game time
                // scale is slowed or paused.
                timerPulse += Time.unscaledDeltaTime * 6f;
                float k = 0.5f + 0.5f * Mathf.Sin(timerPulse);
                timerPill.color = Theme.WithAlpha(Theme.Danger, 0.7f + 0.3f * k);
                timerPill.rectTransform.localScale = Vector3.one * (1f + 0.07f * k);
            }
        }

        void ApplyBar()
        {
            // maxHp is held at 1 or more in both setters, so this division never divides by zero.
            float frac = Mathf.Clamp01(shownHp / maxHp);
            float trail = Mathf.Clamp01(trailHp / maxHp);
            barFill.anchorMax = new Vector2(frac, 1f);
            // Below half a percent the fill is hidden so a sliver of the rounded sprite is not
            // drawn.
            barFill.gameObject.SetActive(frac > 0.005f);
            barTrail.anchorMax = new Vector2(trail, 1f);
            barTrail.gameObject.SetActive(trail > 0.005f);

            // Color carries amount only.
            barFillImage.color = frac > 0.5f ? Theme.HealGreen : frac > 0.25f ? Theme.Accent : Theme.Danger;
            hpText.text = Mathf.RoundToInt(shownHp) + " / " + maxHp;
        }
    }
}
