using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// 盤の石 1 つ。持ち主の色の円盤に、キャラクターの紋（顔絵、なければ略称）と属性色の細い輪を載せる。
    /// めくる途中は <see cref="SetTilt"/> で傾け、石の厚み（横腹）を見せる。
    /// </summary>
    public sealed class PieceVisual
    {
        /// <summary>直径に対する石の厚み。真横を向いたとき、この幅の帯になる。</summary>
        const float Thickness = 0.18f;

        public RectTransform Root { get; private set; }
        public int Owner { get; private set; }
        /// <summary>載っているキャラクター。null なら紋のない石。</summary>
        public string CardId { get; private set; }

        float size;
        RectTransform spin, squash, face, crest, band;
        RectTransform nearBody, farBody, nearCap, farCap;
        Image edge, disc, ring, picture;
        Image nearBodyImage, farBodyImage, nearCapImage, farCapImage;
        Text initial;
        LivePortrait live;
        PortraitMood mood = PortraitMood.Base;

        /// <summary>紋の表情（突進中は攻撃の顔、ふだんは Base）。</summary>
        public PortraitMood Mood
        {
            get => mood;
            set
            {
                if (mood == value) return;
                mood = value;
                // Only the live portrait follows at once; the still sprite is fetched with the new
                // mood on the next Set.
                if (live != null) live.Mood = value;
            }
        }

        public static PieceVisual Create(Transform parent, Vector2 center, float size, string name)
        {
            // Build must run before Set, because Set recolors the images Build creates. A new
            // stone has owner Disc.White and no crest.
            var v = new PieceVisual { size = size, Root = UIKit.CreateRect(name, parent) };
            UIKit.Place(v.Root, center, new Vector2(size, size));
            v.Build();
            v.Set(Disc.White, null);
            return v;
        }

        void Build()
        {
            // 傾きの軸に合わせて回した枠。この枠の縦（y）方向に石がつぶれ、横腹が伸びる。
            spin = UIKit.CreateRect("Spin", Root);
            UIKit.Place(spin, Vector2.zero, new Vector2(size, size));

            // 横腹：奥半分（向こうの面の側）を先に、手前半分を後に描き、中央の境で色が分かれる。
            band = UIKit.CreateRect("Side", spin);
            UIKit.Place(band, Vector2.zero, new Vector2(size, size));
            farCapImage = UIKit.CreateImage("FarCap", band, Color.white, Sprites.Circle);
            farCap = farCapImage.rectTransform;
            farBodyImage = UIKit.CreateImage("FarBody", band, Color.white);
            farBody = farBodyImage.rectTransform;
            nearCapImage = UIKit.CreateImage("NearCap", band, Color.white, Sprites.Circle);
            nearCap = nearCapImage.rectTransform;
            nearBodyImage = UIKit.CreateImage("NearBody", band, Color.white);
            nearBody = nearBodyImage.rectTransform;
            UIKit.Place(farCap, Vector2.zero, new Vector2(size, size));
            UIKit.Place(nearCap, Vector2.zero, new Vector2(size, size));
            // Hidden until SetTilt finds a visible thickness.
            band.gameObject.SetActive(false);

            // Created after the band, so the face draws over the side.
            squash = UIKit.CreateRect("Squash", spin);
            UIKit.Place(squash, Vector2.zero, new Vector2(size, size));
            // 面の中身は軸の回転を打ち消して、平らなときに絵が正立するようにする。
            face = UIKit.CreateRect("Face", squash);
            UIKit.Place(face, Vector2.zero, new Vector2(size, size));

            edge = UIKit.CreateImage("Edge", face, Color.white, Sprites.Circle);
            UIKit.Place(edge.rectTransform, Vector2.zero, Vector2.one * size);
            disc = UIKit.CreateImage("Disc", face, Color.white, Sprites.Circle);
            // At 94% of the edge, a rim of 3% per side shows the edge color: 3 units on a 100-unit
            // stone.
            UIKit.Place(disc.rectTransform, Vector2.zero, Vector2.one * size * 0.94f);

            crest = UIKit.CreateRect("Crest", face);
            UIKit.Place(crest, Vector2.zero, new Vector2(size, size));
            picture = UIKit.CreateImage("Picture", crest, Color.white);
            UIKit.Place(picture.rectTransform, Vector2.zero, Vector2.one * size * 0.78f);
            picture.preserveAspect = true;
            initial = UIKit.CreateText("Initial", crest, "", Mathf.RoundToInt(size * 0.22f), Color.white,
                Vector2.zero, Vector2.one * size * 0.78f, TextAnchor.MiddleCenter, FontStyle.Bold);
            ring = UIKit.CreateImage("Ring", crest, Color.white, PieceSprites.ThinRing);
            // At 86%, the ring sits just outside the 78% picture and frames it.
            UIKit.Place(ring.rectTransform, Vector2.zero, Vector2.one * size * 0.86f);
        }

        /// <summary>持ち主とキャラクターで塗り直す。cardId が null なら紋を出さない。</summary>
        public void Set(int owner, string cardId)
        {
            Owner = owner;
            CardId = cardId;
            edge.color = Theme.EdgeColor(owner);
            disc.color = Theme.DiscColor(owner);

            CardDatabase.TryGet(cardId, out var card);
            // Edge and disc are recolored even without a card; only the crest hides.
            crest.gameObject.SetActive(card != null);
            if (card == null) return;

            ring.color = Theme.ElementColor(card.Element);
            var art = Portraits.Get(card.Id, mood);
            picture.sprite = art;
            picture.gameObject.SetActive(art != null);
            initial.gameObject.SetActive(art == null);
            initial.text = card.ShortName;
            initial.color = Theme.DiscTextColor(owner);
            if (art != null)
            {
                // 顔絵は盤の上でも息づかいと瞬きで動かす。
                live = LivePortrait.Attach(picture, card.Id);
                live.Mood = mood;
            }
        }

        /// <summary>
        /// めくりの姿勢。angleRad は 0（伏せたまま）〜π（裏返し終わり）。axisDegrees の線を軸に倒れ、
        /// 軸と直交する向きにつぶれて、その分だけ横腹の帯が見える。帯の奥半分は farFaceOwner の色。
        /// π/2 を越えたら見えている面は裏側なので、帯は反対側に出る（面の入れ替えは呼び手が Set でする）。
        /// </summary>
        public void SetTilt(float angleRad, int farFaceOwner, float axisDegrees)
        {
            // s is taken as absolute so the thickness stays non-negative past π/2. squeeze is 1
            // when flat and 0 edge-on.
            float c = Mathf.Cos(angleRad), s = Mathf.Abs(Mathf.Sin(angleRad));
            float squeeze = Mathf.Abs(c);
            spin.localRotation = Quaternion.Euler(0f, 0f, axisDegrees);
            face.localRotation = Quaternion.Euler(0f, 0f, -axisDegrees);

            // 厚みの帯の長さ。面は帯の片端、向こうの面は反対の端にあり、石の中心は動かない。
            float h = size * Thickness * s;
            // Flips when cos turns negative past π/2, so the band moves to the other side.
            float dir = c >= 0f ? -1f : 1f;
            squash.localScale = new Vector3(1f, squeeze, 1f);
            // Example: size 100 at π/3 gives squeeze 0.5 and h ≈ 15.6. The face shifts +7.8 and
            // the far cap sits at −7.8, so the center stays put.
            squash.anchoredPosition = new Vector2(0f, -dir * h * 0.5f);

            // The threshold hides the band at 0 and π, where float sin is only near zero.
            bool tilted = h > 0.01f;
            band.gameObject.SetActive(tilted);
            if (!tilted) return;

            // Uses the current Owner, so colors follow once the caller swaps faces with Set.
            Color near = Theme.SideColor(Owner), far = Theme.SideColor(farFaceOwner);
            nearCapImage.color = nearBodyImage.color = near;
            farCapImage.color = farBodyImage.color = far;
            nearCap.localScale = farCap.localScale = new Vector3(1f, squeeze, 1f);
            nearCap.anchoredPosition = Vector2.zero;
            farCap.anchoredPosition = new Vector2(0f, dir * h * 0.5f);
            // Near body runs from the face end to the center; far body runs from the center to the
            // far end.
            UIKit.Place(nearBody, new Vector2(0f, -dir * h * 0.25f), new Vector2(size, h * 0.5f));
            UIKit.Place(farBody, new Vector2(0f, dir * h * 0.25f), new Vector2(size, h * 0.5f));
        }
    }
}
