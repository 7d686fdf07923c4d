/*
 * Makes a card portrait Image look alive by rebuilding its quad as a subdivided mesh that sways
 * and breathes, and by swapping in a blink sprite now and then. Attach or AttachTo adds or reuses
 * the component and calls Init, which seeds a random phase and blink timer. Update advances time,
 * runs the blink timer, and marks the vertices dirty every frame, so Unity UI calls ModifyMesh to
 * rebuild the grid. Apply picks which mood sprite to show and sets it only when that choice
 * changes. Capture mode freezes the animation at phase 0 with no blinking.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// カードの絵に息づかいのような揺れと瞬きを足して、キャラクターが画面の中にいる感じにする。
    /// <para>
    /// 絵を格子に分けて頂点を動かす（上ほど大きく上下・左右に揺れ、下は息に合わせて少し横に広がる）。
    /// </para>
    /// </summary>
    [RequireComponent(typeof(Image))]
    public sealed class LivePortrait : BaseMeshEffect
    {
        /// <summary>
        /// Null until Init runs. Update and Apply do nothing until then.
        /// </summary>
        private Image image;
        private string cardId;
        private PortraitMood mood;
        /// <summary>
        /// The -1 sentinel matches no mood, so the first Apply always sets a sprite.
        /// </summary>
        private PortraitMood shown = (PortraitMood)(-1);

        /// <summary>揺れの強さ。0 で止める。</summary>
        public float Sway = 1f;

        /// <summary>時間の進み方の倍率（全部の絵が同じリズムだと揃って見えるので、出す場所で変える）。</summary>
        public float TimeScale = 1f;

        public PortraitMood Mood
        {
            get => mood;
            set
            {
                if (mood == value)
                {
                    return;
                }

                mood = value;
                // Blink timing keeps running through mood changes. Apply decides whether the blink
                // sprite shows.
                Apply();
            }
        }

        /// <summary>
        /// Cells per side. 10 gives an 11 × 11 vertex grid, which is 121 vertices and 200
        /// triangles.
        /// </summary>
        private const int Grid = 10;
        // 目を閉じている時間。短いと数フレームしか見えず瞬きに見えない。
        private const float BlinkTime = 0.13f;

        private bool canBlink;
        private float blinkWait;
        private float blinkLeft;
        private float phase;
        private float time;

        private bool frozen;   // 撮影モードでは止めた絵を映す

        /// <summary>絵に揺れと瞬きを足す。図がないカードは何もしない。</summary>
        public static LivePortrait Attach(Image image, string cardId, float sway = 1f, bool blink = true)
        {
            if (image == null)
            {
                return null;
            }

            var portrait = image.GetComponent<LivePortrait>();
            if (portrait == null)
            {
                portrait = image.gameObject.AddComponent<LivePortrait>();
            }
            // Same image and card: phase, time and blink timers are kept, so a rebuilt UI does not
            // restart the motion.
            if (portrait.image == image && portrait.cardId == cardId)
            {
                // 同じカード（作り直し）ならリズムは続ける — 強さだけ変える
                portrait.Sway = sway;
                portrait.Apply();
                return portrait;
            }

            portrait.Init(image, cardId, sway, blink);
            return portrait;
        }

        /// <summary>子の "Picture" から絵を探して足す。</summary>
        public static LivePortrait AttachTo(Transform root, string cardId, float sway = 1f, bool blink = true)
        {
            Transform picture = root != null ? root.Find("Picture") : null;
            if (picture == null)
            {
                return null;
            }

            return Attach(picture.GetComponent<Image>(), cardId, sway, blink);
        }

        private void Init(Image img, string id, float sway, bool blink)
        {
            image = img;
            cardId = id;
            Sway = sway;
            frozen = GameRoot.Instance != null && GameRoot.Instance.IsCaptureMode;
            // Blinking needs a Blink sprite for the card, and is turned off in capture mode.
            canBlink = blink && !frozen && Portraits.HasMood(id, PortraitMood.Blink);

            // 位相をずらして、同じカードが並んでいても揃って見えないようにする（止めた絵は 0）
            phase = frozen ? 0f : UnityEngine.Random.Range(0f, 10f);
            time = 0f;
            // The first blink comes sooner (1.2–3.5 s) than later ones (2.2–5.5 s).
            blinkWait = UnityEngine.Random.Range(1.2f, 3.5f);
            blinkLeft = 0f;
            // Reset so Apply sets the sprite for the new card even if the mood is unchanged.
            shown = (PortraitMood)(-1);
            Apply();
            if (graphic != null)
            {
                // 頂点を作り直させて ModifyMesh を呼ばせる
                graphic.SetVerticesDirty();
            }
        }

        private void Apply()
        {
            if (image == null || string.IsNullOrEmpty(cardId))
            {
                return;
            }

            // Blink only replaces Base; other moods are shown as they are during a blink.
            PortraitMood target = mood == PortraitMood.Base && blinkLeft > 0f
                ? PortraitMood.Blink
                : mood;
            // shown is recorded even when no sprite is found, so a missing sprite is not looked up
            // again until the target changes.
            if (target == shown)
            {
                return;
            }

            shown = target;
            Sprite sprite = Portraits.Get(cardId, target);
            if (sprite != null)
            {
                image.sprite = sprite;
            }
        }

        private void Update()
        {
            if (image == null || frozen)
            {
                return;
            }

            // The frame step is capped at 0.1 s and TimeScale is floored at 0.1. For example, a
            // 0.5 s hitch at TimeScale 2 advances time by 0.2 s.
            float dt = Mathf.Min(Time.deltaTime, 0.1f) * Mathf.Max(0.1f, TimeScale);
            time += dt;

            if (canBlink)
            {
                if (blinkLeft > 0f)
                {
                    blinkLeft -= dt;
                    if (blinkLeft <= 0f)
                    {
                        // A 20% chance of a second blink after only 0.18 s.
                        bool doubleBlink = UnityEngine.Random.value < 0.2f;
                        blinkWait = doubleBlink ? 0.18f : UnityEngine.Random.Range(2.2f, 5.5f);
                        Apply();
                    }
                }
                else if (mood == PortraitMood.Base)
                {
                    // The wait counts down only while the mood is Base, so other moods postpone
                    // the next blink.
                    blinkWait -= dt;
                    if (blinkWait <= 0f)
                    {
                        blinkLeft = BlinkTime;
                        Apply();
                    }
                }
            }

            // 毎フレーム頂点を作り直して揺らす
            if (Sway > 0f && graphic != null)
            {
                graphic.SetVerticesDirty();
            }
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // Only a single quad is reshaped. Meshes with any other vertex count are left
            // unchanged.
            if (!IsActive() || Sway <= 0f || vh.currentVertCount != 4)
            {
                return;
            }

            UIVertex vertex = default;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector2 uvMin = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 uvMax = new Vector2(float.MinValue, float.MinValue);
            Color32 color = default;
            for (int i = 0; i < 4; i++)
            {
                vh.PopulateUIVertex(ref vertex, i);
                min = Vector2.Min(min, vertex.position);
                max = Vector2.Max(max, vertex.position);
                uvMin = Vector2.Min(uvMin, vertex.uv0);
                uvMax = Vector2.Max(uvMax, vertex.uv0);
                // The color is taken from the last of the four vertices and applied to the whole
                // grid.
                color = vertex.color;
            }

            Vector2 size = max - min;
            if (size.x <= 0f || size.y <= 0f)
            {
                return;
            }

            float t = time + phase;

            // 息づかいの周期（上下）と、横揺れ・上下の振れ幅
            float cycle = 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI * 2f / 2.6f);
            // Peak vertical lift is 2.2% of the height at the top row, scaled by Sway.
            float bob = 0.022f * Sway * size.y;
            float drift = 0.02f * Sway * size.x;

            vh.Clear();
            for (int y = 0; y <= Grid; y++)
            {
                float v01 = y / (float)Grid;   // 0 下 … 1 上
                for (int x = 0; x <= Grid; x++)
                {
                    float u01 = x / (float)Grid; // 0 左 … 1 右

                    // 円形の外側は動かさない（縁がクリップに噛まないように）
                    float r = Mathf.Sqrt((u01 - 0.5f) * (u01 - 0.5f) + (v01 - 0.5f) * (v01 - 0.5f));
                    // Distance from the center in UV space. fade is 1 up to r = 0.33 and 0 from r
                    // = 0.48, smoothstepped in between. The corners (r ≈ 0.71) never move.
                    float fade = Mathf.Clamp01((0.48f - r) / 0.15f);
                    fade = fade * fade * (3f - 2f * fade);

                    // 横揺れは上ほど大きく（2 乗）、上下も上ほど大きい
                    Vector2 wave = new Vector2(drift * Mathf.Sin(t * Mathf.PI * 2f / 3.4f - v01 * 1.2f) * (v01 * v01), bob * cycle * v01) * fade;

                    // 下のほうは息に合わせて中心から左右に少し広がる
                    wave.x += (u01 - 0.5f) * 0.018f * Sway * size.x * cycle * (1f - v01) * fade;

                    vertex.position = new Vector3(min.x + u01 * size.x + wave.x, min.y + v01 * size.y + wave.y, 0f);
                    // UVs are interpolated across the original rectangle so the texture stays
                    // mapped while positions move.
                    vertex.uv0 = new Vector4(Mathf.Lerp(uvMin.x, uvMax.x, u01), Mathf.Lerp(uvMin.y, uvMax.y, v01), 0f, 0f);
                    vertex.color = color;
                    vh.AddVert(vertex);
                }
            }

            int w = Grid + 1;
            for (int y = 0; y < Grid; y++)
            {
                for (int x = 0; x < Grid; x++)
                {
                    int i = y * w + x;
                    // i is the lower-left vertex of a cell and i + w is the one above it. Two
                    // triangles cover each cell.
                    vh.AddTriangle(i, i + w, i + w + 1);
                    vh.AddTriangle(i, i + w + 1, i + 1);
                }
            }
        }
    }
}
