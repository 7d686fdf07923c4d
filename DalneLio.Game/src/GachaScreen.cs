/*
 * Builds and runs the gacha screen entirely in code: a banner drawn from the current
 * GachaBannerFeed entry, free, single and ten pull buttons, a paged shard exchange list and a
 * rates overlay. Init stores the root and profile and calls Build, which creates every element and
 * ends with Refresh; Refresh rewrites counters, button states and the message line, then rebuilds
 * the exchange page. A pull or exchange goes through GachaSystem, saves the profile and passes the
 * resulting GachaPull list to BeginReveal, whose coroutine deals, charges and flips one RevealSlot
 * per card and then adds a summary. Update polls once a second and rebuilds the whole screen when
 * the banner version changes while no result overlay is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>ガチャ画面。バナー、カードをめくる演出、かけらの交換所、提供割合</summary>
    public sealed class GachaScreen : MonoBehaviour
    {
        private GameRoot root;
        private PlayerProfile profile;
        /// <summary>
        /// Banner that every label, cost, rate and pull on this screen was built from. Only Build
        /// replaces it, so Pull and FreePull use the same banner whose rates the player sees, and
        /// CheckBannerBeforePull compares it with the feed before each pull.
        /// </summary>
        private GachaBanner banner;

        private Text coinText;
        private Text shardText;
        private Text pityText;
        private Text messageText;
        private Button singleButton;
        private Button freeButton;
        /// <summary>
        /// freeShownDay, freeShownRevision and freeShownCampaign record the inputs RefreshFree last
        /// displayed; Update compares them with live values to decide whether to call Refresh.
        /// Starting at -1 makes the day and revision differ from any real value until RefreshFree
        /// has run once.
        /// </summary>
        private int freeShownDay = -1;
        private int freeShownRevision = -1;
        /// <summary>
        /// Unscaled time before which Update skips its checks; each check moves it one second
        /// ahead.
        /// </summary>
        private float nextFreeCheck;
        /// <summary>
        /// Set once the banner's end time has been seen to pass, so Update calls live.Refresh(true)
        /// only once per built banner; Build clears it for the next banner.
        /// </summary>
        private bool endRefreshed;
        private CampaignState freeShownCampaign;
        private Button tenButton;
        /// <summary>
        /// Container of the twelve banner rays, rotated every frame by Update.
        /// </summary>
        private RectTransform bannerRays;

        // 演出
        private readonly List<RevealSlot> slots = new List<RevealSlot>();
        /// <summary>
        /// Root of the result overlay. It is non-null from BeginReveal until CloseReveal or a
        /// rebuild, and Update holds back a banner rebuild while it exists.
        /// </summary>
        private RectTransform revealRoot;
        /// <summary>
        /// Handle to the running RevealRoutine, kept so CloseReveal can stop it; the routine clears
        /// it itself when it finishes.
        /// </summary>
        private Coroutine revealRoutine;
        /// <summary>
        /// Read by every wait loop in RevealRoutine; setting it makes the loops exit and the
        /// routine jump to the final state.
        /// </summary>
        private bool skipRequested;
        /// <summary>
        /// True while the reveal coroutine runs; Refresh, RefreshFree and BuildExchangeRow use it
        /// to disable the pull, free and exchange buttons, and the pull methods refuse to start a
        /// second pull.
        /// </summary>
        public bool IsRevealing { get; private set; }
        /// <summary>
        /// Becomes true only when RevealRoutine reaches its end, and false again on BeginReveal or
        /// CloseReveal.
        /// </summary>
        public bool IsRevealDone { get; private set; }

        // 交換所
        private RectTransform exchangeList;
        private Text exchangePageText;
        private Button exchangePrev;
        private Button exchangeNext;
        /// <summary>
        /// Zero-based page of the exchange list. The arrow buttons change it with no bounds check,
        /// and RebuildExchange clamps it to the pages that exist.
        /// </summary>
        private int exchangePage;

        /// <summary>
        /// Entry point that must run before the screen is used: it keeps root for the back button,
        /// reads the saved profile, asks the live client to refresh if one exists, and builds
        /// everything.
        /// </summary>
        public void Init(GameRoot root)
        {
            this.root = root;
            profile = SaveStore.Profile;
            // The null-conditional call lets the screen build without a live client; the day and
            // revision checks then read as 0.
            LiveOpsClient.Instance?.Refresh(true);
            Build();
        }

        private void Build()
        {
            // Reads the banner fresh on every build, so a rebuild shows whatever the feed reports
            // at that moment.
            banner = GachaBannerFeed.Current();
            // Each newly built banner gets its own one-time end-of-banner refresh in Update.
            endRefreshed = false;
            RectTransform rt = transform as RectTransform;
            exchangePage = 0;
            // Order matters: BuildHeader, BuildPullArea and BuildExchange create the texts and
            // buttons that Refresh writes to, so Refresh must come last.
            BuildHeader(rt);
            BuildBanner(rt);
            BuildPullArea(rt);
            BuildExchange(rt);
            Refresh();
        }

        /// <summary>
        /// バナーの光を回し、1 秒毎に日付・配信内容・バナーの変化を確かめる
        /// </summary>
        private void Update()
        {
            if (bannerRays != null)
            {
                // Six degrees per second of unscaled time is one full turn per minute, and the
                // rays keep turning while Time.timeScale is zero.
                bannerRays.localRotation = Quaternion.Euler(0f, 0f, Time.unscaledTime * 6f);
            }

            // Everything below runs at most once per second of unscaled time.
            if (Time.unscaledTime < nextFreeCheck)
            {
                return;
            }
            nextFreeCheck = Time.unscaledTime + 1f;

            LiveOpsClient live = LiveOpsClient.Instance;
            // Without a live client both the day and the revision read as 0, which RefreshFree
            // shows as the waiting state.
            int gameDay = live != null ? live.GameDayNow : 0;
            int revision = live != null ? live.Revision : 0;

            // 終了をまたいだらもう一度確かめ、終わったバナーを基準にしない
            if (live != null && live.HasServerTime && banner.EndsAtMs != 0L
                && live.ServerNowMs >= banner.EndsAtMs && !endRefreshed)
            {
                endRefreshed = true;
                live.Refresh(true);
            }

            // 引いた結果を読んでいる間に変わったら変えない。閉じたあと取れば反映される
            if (revealRoot == null && !WaitingForServerTime() && !BannerStillCurrent())
            {
                RebuildForNewBanner();
                // Returning here skips the free-pull check, because Build has just called Refresh.
                return;
            }

            // ReferenceEquals compares object identity, so a new campaign state object triggers
            // Refresh even if its values match the old one.
            if (gameDay != freeShownDay || revision != freeShownRevision
                || !ReferenceEquals(CampaignFeed.State(), freeShownCampaign))
            {
                Refresh();
            }
        }

        /// <summary>
        /// 終了時刻のあるバナーで、時刻がまだ届いていない状態かどうか。
        /// 期限のないバナーや組み込みのバナーは時刻を要らない
        /// </summary>
        private bool WaitingForServerTime()
        {
            LiveOpsClient live = LiveOpsClient.Instance;
            // Example: a feed banner with a nonzero EndsAtMs returns true while there is no client
            // or it has no server time; a built-in banner, or any banner with EndsAtMs 0, returns
            // false whatever the client state.
            return !banner.IsBuiltIn && banner.EndsAtMs != 0L
                && (live == null || !live.HasServerTime);
        }

        private int OwnedReleased()
        {
            // Counts owned cards among CardDatabase.Released only, for the message line and the
            // reveal summary; owned cards outside that list are not counted.
            int owned = 0;
            foreach (CardDefinition card in CardDatabase.Released)
            {
                if (profile.Owns(card.Id)) owned++;
            }
            return owned;
        }

        /// <summary>いま表示しているバナーがまだ最新かどうか</summary>
        private bool BannerStillCurrent()
        {
            // Only Version is compared; no other field of the two banners is looked at.
            return GachaBannerFeed.Current().Version == banner.Version;
        }

        /// <summary>
        /// 引くボタンを押したとき、表示中のバナーを確かめる。
        /// 時刻がまだ届いていないのに中身を当てに引かせない
        /// </summary>
        private bool CheckBannerBeforePull()
        {
            // The server-time check comes first, so a press never pulls from a timed banner whose
            // expiry cannot yet be judged, and the press is refused instead of queued.
            if (WaitingForServerTime())
            {
                messageText.text = "<color=#EF5466>サーバーの時刻を確かめています。少し待ってから引いてください</color>";
                // Refresh(false) is called here, and the player has to press again once time has
                // arrived.
                LiveOpsClient.Instance?.Refresh(false);
                return false;
            }
            if (!BannerStillCurrent())
            {
                // A changed banner is rebuilt and the press is dropped, so the player sees the new
                // rates and costs before any coins are spent on it.
                RebuildForNewBanner();
                return false;
            }
            return true;
        }

        /// <summary>引いていない間に変わった新しいバナーで作り直す</summary>
        private void RebuildForNewBanner()
        {
            // 古い子要素をすべて消してから作り直す
            for (int i = transform.childCount - 1; i >= 0; i--)
            {
                // Removes everything under the screen, including any open rates overlay, before
                // Build creates it anew.
                Destroy(transform.GetChild(i).gameObject);
            }
            // Destroy in Unity only takes effect at the end of the frame, so slots and revealRoot
            // are cleared at once to keep other code from touching the dying objects.
            slots.Clear();
            revealRoot = null;
            Build();
            // This message is set after Build because Build ends in Refresh, which writes its own
            // text into messageText.
            messageText.text = "<color=#F2C14E>ガチャの内容が更新されました。提供割合を確かめてから引いてください</color>";
        }

        private void BuildHeader(RectTransform rt)
        {
            // The back button signals the tutorial step before leaving the screen through root.
            Button back = UIKit.CreateButton(
                "BackButton", rt, "← 戻る", new Vector2(-835f, 482f),
                new Vector2(190f, 66f), Theme.Button,
                () =>
                {
                    TutorialDirector.Signal("gacha.back");
                    root.ShowTitle();
                },
                26);
            // The target is resolved by callback each time it is asked for, so it follows the
            // overlay; while the overlay is open but BuildSummary has not yet added its Close
            // button, it returns null.
            TutorialTargets.Register(this, "gacha.back", () =>
            {
                // 結果を見ている間は、示すべき動作が結果を閉じることに変わる
                if (revealRoot != null)
                {
                    Transform close = revealRoot.Find("Close");
                    return close != null ? close as RectTransform : null;
                }
                return back.transform as RectTransform;
            });
            // The tutorial treats the screen as ready only while no reveal animation is running.
            TutorialTargets.SetReady(this, () => !IsRevealing);

            UIKit.AddShadow(UIKit.CreateText("Title", rt, "ガチャ", 50, Theme.Accent,
                new Vector2(-610f, 482f), new Vector2(260f, 70f),
                TextAnchor.MiddleLeft, FontStyle.Bold), new Color(0, 0, 0, 0.5f), 3f);
            UIKit.CreateText("Note", rt, "コインは対戦とログインボーナスで手に入ります", 20, Theme.SubText,
                new Vector2(-220f, 482f), new Vector2(520f, 40f), TextAnchor.MiddleLeft);

            // These counter texts are kept in fields and rewritten by Refresh after every pull or
            // exchange.
            coinText = RarityStyle.CreateCounter(rt, "Coins", true, new Vector2(470f, 482f), new Vector2(250f, 58f));
            shardText = RarityStyle.CreateCounter(rt, "Shards", false, new Vector2(760f, 482f), new Vector2(250f, 58f));
            UIKit.CreateText("CoinLabel", rt, "コイン", 16, Theme.SubText, new Vector2(470f, 442f), new Vector2(250f, 22f), TextAnchor.MiddleCenter);
            UIKit.CreateText("ShardLabel", rt, "かけら", 16, Theme.SubText, new Vector2(760f, 442f), new Vector2(250f, 22f), TextAnchor.MiddleCenter);
        }

        private void BuildBanner(RectTransform rt)
        {
            // Every child built below is placed relative to this banner centre, not the screen.
            Vector2 center = new Vector2(-250f, 112f);
            Vector2 size = new Vector2(1300f, 620f);

            // バナー
            RarityStyle.Shimmer(
                UIKit.CreatePanel("BannerBorder", rt, center, size + new Vector2(10f, 10f), RarityStyle.SSR),
                0.45f);
            Image back = UIKit.CreatePanel("Banner", rt, center, size, Theme.Hex("#21173F"));
            // The Mask clips the glows, rays and stars to the banner rectangle, and
            // showMaskGraphic keeps the dark panel itself visible.
            back.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            RectTransform inner = back.rectTransform;

            Image glowA = UIKit.CreateImage("GlowA", inner, Theme.WithAlpha(Theme.Hex("#7B4FE0"), 0.55f), Sprites.SoftCircle);
            UIKit.Place(glowA.rectTransform, new Vector2(-380f, 80f), new Vector2(1100f, 900f));
            Image glowB = UIKit.CreateImage("GlowB", inner, Theme.WithAlpha(RarityStyle.SSR, 0.3f), Sprites.SoftCircle);
            UIKit.Place(glowB.rectTransform, new Vector2(250f, -40f), new Vector2(1000f, 800f));

            bannerRays = UIKit.CreateRect("Rays", inner);
            // The ray container sits at the same point as GlowB, so the rays turn around the
            // glow's centre.
            UIKit.Place(bannerRays, new Vector2(250f, -40f), new Vector2(10f, 10f));
            for (int i = 0; i < 12; i++)
            {
                Image ray = UIKit.CreateImage("Ray" + i, bannerRays, new Color(1f, 0.93f, 0.7f, 0.07f));
                // A bottom pivot makes each ray start at the container's centre and reach outward;
                // twelve rays at 30 degree steps cover the full circle.
                ray.rectTransform.pivot = new Vector2(0.5f, 0f);
                ray.rectTransform.anchorMin = ray.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                ray.rectTransform.anchoredPosition = Vector2.zero;
                ray.rectTransform.sizeDelta = new Vector2(70f, 1100f);
                ray.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 30f);
            }

            // The fixed seed 77 places the 26 stars the same way on every build: sizes 10 to 32,
            // alpha 0.25 to 0.70, x from -630 to 630 and y from -290 to 290, inside the 1300 by
            // 620 banner.
            var rand = new System.Random(77);
            for (int i = 0; i < 26; i++)
            {
                float s = 10f + (float)rand.NextDouble() * 22f;
                Image star = UIKit.CreateImage("Star" + i, inner,
                    new Color(1f, 0.95f, 0.8f, 0.25f + (float)rand.NextDouble() * 0.45f), Battle.FxSprites.Star);
                UIKit.Place(star.rectTransform,
                    new Vector2((float)rand.NextDouble() * 1260f - 630f, (float)rand.NextDouble() * 580f - 290f),
                    new Vector2(s, s));
            }

            // タグの文字が無いバナーでは飾りを付けない
            if (banner.Tag.Length > 0)
            {
                Image tag = UIKit.CreatePanel("Tag", inner, new Vector2(-512f, 254f), new Vector2(240f, 42f), RarityStyle.SSR);
                Text tagText = UIKit.CreateText("Text", tag.transform, "", 22, Theme.Background, TextAnchor.MiddleCenter, FontStyle.Bold);
                tagText.supportRichText = false;
                UIKit.Stretch(tagText.rectTransform, 8f, 2f, 8f, 2f);
                UIKit.FitWrappedText(tagText, banner.Tag, 13, 22);
            }

            Text nameText = UIKit.CreateText("BannerName", inner, "", 64, Theme.Text, new Vector2(-400f, 184f), new Vector2(480f, 84f), TextAnchor.MiddleLeft, FontStyle.Bold);
            nameText.supportRichText = false;  // 配信された文字をそのまま表示する
            UIKit.FitWrappedText(nameText, banner.Name, 36, 64);
            UIKit.AddOutline(nameText, Theme.WithAlpha(RarityStyle.SSR, 0.9f), 3f);
            UIKit.AddShadow(nameText, new Color(0, 0, 0, 0.6f), 5f);

            Text sub = UIKit.CreateText("BannerSub", inner, "", 26, RarityStyle.SSR, new Vector2(-400f, 124f), new Vector2(480f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            sub.supportRichText = false;
            UIKit.FitWrappedText(sub, banner.Subtitle, 18, 26);
            // The end line is shown only when the banner has an end time.
            if (banner.EndsAtMs != 0L)
            {
                // 届いた時刻を日本の時刻へ直して、終了日を読める文にする
                DateTime end = DateTimeOffset
                    .FromUnixTimeMilliseconds(banner.EndsAtMs + GameDay.JstOffsetMs).UtcDateTime;
                // Hour, month and day are not padded but minutes are, so a banner ending at 9:05
                // on 7 March reads "3/7 9:05 まで", with "期間限定" in front when HasLimited is set.
                UIKit.CreateText("BannerEnd", inner,
                    (banner.HasLimited ? "期間限定　" : "") + end.Month + "/" + end.Day + " "
                    + end.Hour + ":" + end.Minute.ToString("00") + " まで",
                    22, Theme.Text, new Vector2(-400f, 84f), new Vector2(480f, 32f), TextAnchor.MiddleLeft, FontStyle.Bold);
            }

            // ピックアップの最初の 3 体を中央に大きく、残りを上の列に小さく並べる
            float[] slotX = { 20f, 250f, 480f };
            Vector2[] centerPos = { new Vector2(-40f, -70f), new Vector2(250f, -50f), new Vector2(530f, -70f) };
            float[] centerSize = { 220f, 290f, 220f };

            IReadOnlyList<string> featured = banner.Featured;
            var centerIds = new List<string>();
            var topRowIds = new List<string>();
            // The first three featured ids go to the centre group and any further ones to the top
            // row, in feed order.
            for (int i = 0; i < featured.Count; i++)
            {
                (i < 3 ? centerIds : topRowIds).Add(featured[i]);
            }
            // This maps the centre group onto the three positions left, middle and right. Three
            // ids use all of them, two use left and right, and one uses the middle. With no
            // featured ids, centerIds is empty and the map is never read.
            int[] order = centerIds.Count == 3 ? new[] { 0, 1, 2 }
                : centerIds.Count == 2 ? new[] { 0, 2 }
                : new[] { 1 };

            // All glows are built before any portrait, so in Unity's sibling order every glow lies
            // behind every portrait.
            for (int i = 0; i < topRowIds.Count; i++)
            {
                // Top-row entries take the slotX positions in order at y 188 with size 160.
                BuildFeaturedGlow(inner, topRowIds[i], new Vector2(slotX[i], 188f), 160f, false);
            }
            for (int i = 0; i < centerIds.Count; i++)
            {
                // Positions and sizes are read through order: two ids land left at (-40,-70) and
                // right at (530,-70) with size 220, and a lone id takes the middle (250,-50) with
                // size 290.
                BuildFeaturedGlow(inner, centerIds[i], centerPos[order[i]], centerSize[order[i]], true);
            }
            for (int i = 0; i < topRowIds.Count; i++)
            {
                BuildFeatured(inner, topRowIds[i], new Vector2(slotX[i], 188f), 160f, false);
            }
            // まず外側を描き、その上に中央を重ねる
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < centerIds.Count; i++)
                {
                    // Pass 0 builds only entries whose position is not the middle and pass 1 only
                    // the middle one, so the larger middle portrait is the later sibling and draws
                    // over both neighbours.
                    if ((order[i] == 1) != (pass == 1)) continue;
                    BuildFeatured(inner, centerIds[i], centerPos[order[i]], centerSize[order[i]], true);
                }
            }

            // ── 提供割合 ──
            UIKit.Place(UIKit.CreateImage("Strip", inner, Theme.WithAlpha(Theme.Background, 0.75f)).rectTransform,
                new Vector2(0f, -282f), new Vector2(1300f, 56f));
            var rateText = new System.Text.StringBuilder();
            // Rates are listed from SSR down to N, separated by full-width spaces, before the pity
            // rules are appended.
            foreach (Rarity r in new[] { Rarity.SSR, Rarity.SR, Rarity.R, Rarity.N })
            {
                if (rateText.Length > 0) rateText.Append("　");
                rateText.Append(RarityStyle.Colored(r)).Append(' ').Append(FormatPercent(banner.RatePercent(r)));
            }
            // The pity count comes from banner.PityLimit, so the strip follows the banner's own
            // limit.
            rateText.Append("　｜　10 回で SR 以上 1 枚保証　｜　").Append(banner.PityLimit).Append(" 回で SSR 確定");
            UIKit.CreateText("Rates", inner, rateText.ToString(), 24, Theme.Text,
                new Vector2(0f, -282f), new Vector2(1260f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        private static void BuildFeaturedGlow(RectTransform parent, string cardId, Vector2 center, float size, bool front)
        {
            // An id not found in CardDatabase yields no glow; BuildFeatured skips the same id, so
            // the banner just has a gap.
            if (!CardDatabase.TryGet(cardId, out CardDefinition card)) return;
            Color element = Theme.ElementColor(card.Element);
            // The glow is 1.7 times the portrait size, e.g. 290 gives 493, and front glows are
            // stronger at alpha 0.6 against 0.4.
            UIKit.Place(UIKit.CreateImage("Glow_" + cardId, parent,
                Theme.WithAlpha(element, front ? 0.6f : 0.4f), Sprites.SoftCircle).rectTransform,
                center, new Vector2(size * 1.7f, size * 1.7f));
        }

        private static void BuildFeatured(RectTransform parent, string cardId, Vector2 center, float size, bool front)
        {
            // Builds one featured portrait: an SSR-coloured ring, an element-coloured disc with
            // the portrait or the short name, and, for front entries, a rarity and name plate
            // under it.
            if (!CardDatabase.TryGet(cardId, out CardDefinition card)) return;
            Color element = Theme.ElementColor(card.Element);
            Image ring = UIKit.CreateImage("Ring_" + cardId, parent, RarityStyle.SSR, Sprites.Circle);
            UIKit.Place(ring.rectTransform, center, new Vector2(size, size));
            if (front) RarityStyle.Shimmer(ring, 0.5f);
            Image inner = UIKit.CreateImage("Face_" + cardId, ring.transform, element, Sprites.Circle);
            // Insetting by 4% of the size leaves the ring showing as a border, e.g. 11.6 units on
            // each side for size 290.
            UIKit.Stretch(inner.rectTransform, size * 0.04f, size * 0.04f, size * 0.04f, size * 0.04f);
            Sprite art = Portraits.Get(cardId);
            if (art != null)
            {
                Image pic = UIKit.CreateImage("Picture", inner.transform,
                    front ? Color.white : new Color(0.86f, 0.86f, 0.92f), art);
                UIKit.Stretch(pic.rectTransform, 0f, 0f, 0f, 0f);
                pic.preserveAspect = true;
                if (front) LivePortrait.Attach(pic, cardId, 1f, true);
            }
            else
            {
                // 画像の届かない環境でも名前で見分けが付くように
                UIKit.Stretch(UIKit.CreateText("Initial", inner.transform, card.ShortName,
                    Mathf.RoundToInt(size * 0.2f), Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform,
                    0f, 0f, 0f, 0f);
            }
            // Top-row portraits end here without a plate.
            if (!front) return;
            // 大きく出すキャラには、レアと名前のプレートを付けてひと目に分かるようにする
            Image plate = UIKit.CreatePanel("Plate_" + cardId, parent,
                center + new Vector2(0f, -size / 2f - 6f), new Vector2(Mathf.Max(200f, size * 0.9f), 46f),
                Theme.WithAlpha(Theme.Background, 0.88f));
            UIKit.AddOutline(plate, Theme.WithAlpha(RarityStyle.SSR, 0.8f), 2f);
            // The badge sits 36 units inside the plate's left edge, e.g. at -94.5 for a 261-wide
            // plate.
            RarityStyle.CreateBadge(plate.transform, card.Rarity,
                new Vector2(-plate.rectTransform.sizeDelta.x / 2f + 36f, 0f),
                new Vector2(56f, 28f), 17);
            // The name is 70 units narrower than the plate and shifted 22 right, so it clears the
            // badge.
            UIKit.CreateText("Name", plate.transform, card.ShortName, 26, Theme.Text,
                new Vector2(22f, 0f), new Vector2(plate.rectTransform.sizeDelta.x - 70f, 40f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        private void BuildPullArea(RectTransform rt)
        {
            // 保障
            Image pityBg = UIKit.CreatePanel("PityBg", rt,
                new Vector2(-250f, -244f), new Vector2(620f, 48f), Theme.WithAlpha(Theme.Panel, 0.9f));
            // pityText fills this panel and is filled in by Refresh.
            UIKit.AddOutline(pityBg, Theme.WithAlpha(RarityStyle.SSR, 0.45f), 2f);
            pityText = UIKit.CreateText("Pity", pityBg.transform, "", 24, Theme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(pityText.rectTransform, 0f, 0f, 0f, 0f);

            // 毎日の無料
            freeButton = UIKit.CreateButton(
                "Free", rt, "", new Vector2(-735f, -244f), new Vector2(310f, 56f),
                Theme.HealGreen, StartFreePull, 22);
            Image freeBadge = UIKit.CreatePanel("FreeBadge", freeButton.transform,
                new Vector2(118f, 30f), new Vector2(110f, 26f), Theme.Danger);
            UIKit.Stretch(UIKit.CreateText("Text", freeBadge.transform, "かけら3倍", 15,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);

            // 引くボタン
            singleButton = CreatePullButton(rt, "Single", "1 回引く", banner.SingleCost,
                new Vector2(-640f, -350f), new Vector2(380f, 116f), Theme.Button, () => StartPull(1));
            tenButton = CreatePullButton(rt, "Ten", "10 回引く", banner.TenCost,
                new Vector2(-180f, -350f), new Vector2(460f, 116f), Theme.ButtonPrimary, () => StartPull(GachaSystem.TenCount));
            UIKit.AddOutline(tenButton.targetGraphic, Theme.WithAlpha(RarityStyle.SSR, 0.9f), 3f);
            // The ten pull button is the tutorial target "gacha.ten", and Pull signals the same
            // key after a ten pull.
            TutorialTargets.Register(this, "gacha.ten", tenButton);

            Image bonus = UIKit.CreatePanel("TenBonus", tenButton.transform,
                new Vector2(150f, 62f), new Vector2(150f, 30f), Theme.Danger);
            UIKit.Stretch(UIKit.CreateText("Text", bonus.transform, "SR以上 保証", 17,
                Color.white, TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);

            // レート表示
            UIKit.CreateButton(
                "RatesButton", rt, "提供割合・ルール", new Vector2(220f, -350f),
                new Vector2(280f, 80f), Theme.Button, ShowRates, 24);

            // messageText must exist before Refresh runs; Refresh, the pull failures and the
            // exchange failures all write to it.
            messageText = UIKit.CreateText("Message", rt, "", 22, Theme.SubText,
                new Vector2(-250f, -450f), new Vector2(1200f, 36f), TextAnchor.MiddleCenter);
        }

        private static Button CreatePullButton(RectTransform parent, string name, string label, int cost,
            Vector2 center, Vector2 size, Color color, Action onClick)
        {
            // Creates the button, then raises its label 18 units so the coin icon and the cost fit
            // below it.
            Button button = UIKit.CreateButton(name, parent, label, center, size, color, onClick, 36);
            UIKit.Place(UIKit.GetButtonLabel(button).rectTransform, new Vector2(0f, 18f), new Vector2(size.x - 20f, 50f));
            RarityStyle.CreateCoinIcon(button.transform, new Vector2(-46f, -28f), 30f);
            UIKit.AddShadow(UIKit.CreateText("Cost", button.transform, RarityStyle.Number(cost), 26,
                Theme.Text, new Vector2(22f, -28f), new Vector2(120f, 36f), TextAnchor.MiddleLeft, FontStyle.Bold),
                new Color(0, 0, 0, 0.4f), 1.5f);
            return button;
        }

        // ------------------------------------------------------------------
        // 表示
        // ------------------------------------------------------------------

        private void Refresh()
        {
            // Recomputes every changing part from profile and banner; it runs after each build,
            // pull, exchange, reveal start, reveal end and close, and from Update when free-pull
            // inputs change.
            coinText.text = RarityStyle.Number(profile.Coins);
            shardText.text = RarityStyle.Number(profile.Shards);

            int pity = GachaSystem.PullsUntilPity(profile, banner);
            // A result of 0 or less means the next pull is a guaranteed SSR; for example 5 shows
            // "あと 5 回".
            pityText.text = pity <= 0
                ? "<color=#F2C14E>次は SSR 確定！</color>"
                : "SSR 確定まであと <color=#F2C14E>" + pity + "</color> 回";

            bool canSingle = GachaSystem.CanPull(profile, 1, banner);
            bool canTen = GachaSystem.CanPull(profile, GachaSystem.TenCount, banner);
            // Buttons stay disabled during a reveal even when the player can afford the pull.
            singleButton.interactable = canSingle && !IsRevealing;
            tenButton.interactable = canTen && !IsRevealing;

            RefreshFree();

            // The message picks the first case that applies: not enough for one pull, then not
            // enough for ten (showing the ten cost), and otherwise the owned count.
            if (!canSingle)
            {
                messageText.text = "<color=#EF5466>コインが足りません。</color>対戦で勝つとコインがもらえます";
            }
            else if (!canTen)
            {
                messageText.text = "10 回引くには " + RarityStyle.Number(banner.TenCost) + " コイン必要です";
            }
            else
            {
                messageText.text = "所持 " + OwnedReleased() + " / " + CardDatabase.Released.Count + " 体";
            }

            // The exchange list is rebuilt on every Refresh, so costs, affordability and owned
            // cards follow the latest shards and pulls.
            RebuildExchange();
        }

        private void RefreshFree()
        {
            // Refresh can run before BuildPullArea has made the button, and this returns early in
            // that case.
            if (freeButton == null) return;
            LiveOpsClient live = LiveOpsClient.Instance;
            int gameDay = live != null ? live.GameDayNow : 0;
            // The displayed day, revision and campaign are recorded here for Update to compare
            // against.
            freeShownDay = gameDay;
            freeShownRevision = live != null ? live.Revision : 0;
            Text label = UIKit.GetButtonLabel(freeButton);
            freeShownCampaign = CampaignFeed.State();
            int limit = freeShownCampaign.FreePullsPerDay;
            int left = GachaSystem.FreePullsLeft(profile, gameDay, limit);
            // Day 0 never allows a free pull, whatever FreePullsLeft returns.
            bool canFree = gameDay != 0 && GachaSystem.CanPullFree(profile, gameDay, limit);
            if (gameDay == 0)
            {
                label.text = "無料 1 回（通信待ち）";
            }
            else if (canFree)
            {
                // With a daily limit above one the remaining count is shown, e.g. "あと 2 回" for
                // limit 3 with one used; a limit of one shows a fixed text.
                label.text = limit > 1 ? "今日の無料 あと " + left + " 回" : "今日の無料 1 回";
            }
            else
            {
                label.text = "今日の無料は引きました";
            }
            freeButton.interactable = canFree && !IsRevealing;
            UIKit.SetButtonColor(freeButton, canFree ? Theme.HealGreen : Theme.ButtonDisabled);
            label.color = canFree ? Theme.Background : Theme.SubText;
        }

        private void StartFreePull()
        {
            // XORs the tick count with a Unity random int; Random.Range with ints excludes the
            // upper bound, so that value lies from 1 to int.MaxValue - 1.
            FreePull(Environment.TickCount ^ UnityEngine.Random.Range(1, int.MaxValue), false);
        }

        private bool FreePull(int seed, bool skip)
        {
            // The reveal check comes before the banner check, so a press during an animation never
            // triggers a banner rebuild.
            if (IsRevealing) return false;
            if (!CheckBannerBeforePull()) return false;
            LiveOpsClient live = LiveOpsClient.Instance;
            int gameDay = live != null ? live.GameDayNow : 0;
            // The daily limit comes from the current campaign state, the same value RefreshFree
            // displays.
            GachaResult result = GachaSystem.PullDaily(
                profile, gameDay, new Rng(seed), banner, CampaignFeed.State().FreePullsPerDay);
            if (!result.Success)
            {
                messageText.text = "<color=#EF5466>" + result.Error + "</color>";
                // On failure only the free button is refreshed, so its label and state match what
                // PullDaily reported.
                RefreshFree();
                return false;
            }
            // The profile is saved before the reveal starts, so the outcome does not depend on the
            // animation finishing.
            SaveStore.Save();
            MetricsClient.Track("gacha_pull", "free", "", 0, 0, 1);
            Refresh();
            // Count 0 hides the "again" button in the summary, as it does for exchanges.
            BeginReveal(result.Pulls, "今日の無料ガチャ", 0, skip);
            return true;
        }

        /// <summary>無料ガチャの検証用</summary>
        public bool DebugFreePull(int seed, bool skip)
        {
            // Runs the free pull with a seed and skip flag of the caller's choosing instead of the
            // time-based seed.
            return FreePull(seed, skip);
        }

        public void DebugCloseReveal()
        {
            // Lets a caller close the result overlay without pressing its button.
            CloseReveal();
        }

        private void StartPull(int count)
        {
            // Uses the same time-based seed as the free pull.
            Pull(count, Environment.TickCount ^ UnityEngine.Random.Range(1, int.MaxValue), false);
        }

        private bool Pull(int count, int seed, bool skip)
        {
            if (IsRevealing) return false;
            if (!CheckBannerBeforePull()) return false;
            // GachaSystem.Pull takes the banner shown on screen; CheckBannerBeforePull has just
            // confirmed it is still current.
            GachaResult result = GachaSystem.Pull(profile, count, new Rng(seed), banner);
            if (!result.Success)
            {
                messageText.text = "<color=#EF5466>" + result.Error + "</color>";
                return false;
            }
            SaveStore.Save();
            MetricsClient.Track("gacha_pull", "", "", 0, 0, count);
            Refresh();
            // A count of one gets the single header and every other count the ten header.
            BeginReveal(result.Pulls, count == 1 ? "ガチャの結果" : "10 回の結果", count, skip);
            // The tutorial signal comes after the overlay exists, so a step waiting on "gacha.ten"
            // finds the reveal already open.
            if (count == GachaSystem.TenCount) TutorialDirector.Signal("gacha.ten");
            return true;
        }

        /// <summary>検証用。結果を見る画面まで引く</summary>
        public bool DebugPull(int count, int seed, bool skip)
        {
            // Same as StartPull but with a caller-chosen seed and skip flag.
            return Pull(count, seed, skip);
        }

        // ------------------------------------------------------------------
        // 演出
        // ------------------------------------------------------------------

        private void BeginReveal(List<GachaPull> pulls, string header, int count, bool skip)
        {
            // Closing first stops any running routine and removes an older overlay before the new
            // one is made.
            CloseReveal();
            IsRevealing = true;
            IsRevealDone = false;
            skipRequested = skip;
            // IsRevealing is set before this Refresh, so every pull and exchange button is
            // disabled for the whole animation.
            Refresh();

            // Created as the last child of the screen, the overlay draws over everything, and its
            // dimmer at 0.86 darkens the screen below.
            revealRoot = UIKit.CreateRect("Reveal", transform);
            UIKit.Stretch(revealRoot, 0f, 0f, 0f, 0f);
            UIKit.CreateDimmer(revealRoot, 0.86f);

            // The loop compares Rarity values, so best ends as the greatest rarity among the pulls
            // and tints the back glow.
            Rarity best = Rarity.N;
            foreach (GachaPull pull in pulls)
            {
                if (pull.Rarity > best) best = pull.Rarity;
            }
            UIKit.Place(UIKit.CreateImage("BackGlow", revealRoot,
                Theme.WithAlpha(RarityStyle.Color(best), 0.18f), Sprites.SoftCircle).rectTransform,
                new Vector2(0f, 20f), new Vector2(1900f, 1100f));

            UIKit.AddShadow(UIKit.CreateText("Header", revealRoot, header, 44, Theme.Accent,
                new Vector2(0, 470), new Vector2(800, 64), TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0, 0, 0, 0.6f), 3f);

            slots.Clear();
            // A single pull is centred at (0,40) at scale 1.35; otherwise slots run five per row
            // at x -480, -240, 0, 240, 480, the first five at y 175 and the rest at -150, at scale
            // 0.92.
            bool single = pulls.Count == 1;
            float slotWidth = 240f;
            float scale = single ? 1.35f : 0.92f;

            for (int i = 0; i < pulls.Count; i++)
            {
                Vector2 pos = single
                    ? new Vector2(0f, 40f)
                    : new Vector2(-slotWidth * 2f + (i % 5) * slotWidth, i < 5 ? 175f : -150f);
                slots.Add(CreateSlot(revealRoot, pulls[i], pos, scale));
            }

            // The skip button only sets a flag, and the routine reacts to it on its next frame.
            Button skipButton = UIKit.CreateButton("Skip", revealRoot, "スキップ ▶▶", new Vector2(790f, 470f),
                new Vector2(220f, 64f), Theme.Button, () => skipRequested = true, 24);
            // The handle is kept so CloseReveal or another BeginReveal can stop the routine
            // partway.
            revealRoutine = StartCoroutine(RevealRoutine(pulls, count, skipButton.gameObject));
        }

        /// <summary>
        /// Builds one slot as a stack of siblings under Root: rays, glow, the flipper holding face
        /// and back, then the burst, so the burst flash draws over the card.
        /// </summary>
        private RevealSlot CreateSlot(RectTransform parent, GachaPull pull, Vector2 pos, float scale)
        {
            var slot = new RevealSlot { Pull = pull, Scale = scale };
            slot.Root = UIKit.CreateRect("Slot", parent);
            UIKit.Place(slot.Root, pos, new Vector2(210f, 250f));
            // Scale is stored on the slot because the routine animates localScale and needs the
            // resting value to return to.
            slot.Root.localScale = Vector3.one * scale;

            Color rarityColor = RarityStyle.Color(pull.Rarity);
            slot.Rays = UIKit.CreateRect("Rays", slot.Root);
            UIKit.Place(slot.Rays, Vector2.zero, new Vector2(10, 10));
            for (int i = 0; i < 8; i++)
            {
                // Eight spark rays at 45 degree steps, offset 22.5 degrees, with a left pivot so
                // each one extends 260 units from the centre; they stay hidden unless the card is
                // SSR.
                Image ray = UIKit.CreateImage("Ray", slot.Rays,
                    Theme.WithAlpha(rarityColor, 0.35f), Battle.FxSprites.Spark);
                ray.rectTransform.pivot = new Vector2(0f, 0.5f);
                ray.rectTransform.anchorMin = ray.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                ray.rectTransform.anchoredPosition = Vector2.zero;
                ray.rectTransform.sizeDelta = new Vector2(260f, 46f);
                ray.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i * 45f + 22.5f);
            }
            slot.Rays.gameObject.SetActive(false);

            // The glow starts fully transparent and larger than the 210 by 250 slot; SetGlow
            // raises its alpha to the rarity's maximum.
            slot.Glow = UIKit.CreateImage("Glow", slot.Root, Theme.WithAlpha(rarityColor, 0f), Sprites.SoftCircle);
            UIKit.Place(slot.Glow.rectTransform, Vector2.zero, new Vector2(399f, 437.5f));

            // Scaling the flipper's x axis produces the flip, since both faces are its children.
            slot.Flipper = UIKit.CreateRect("Flipper", slot.Root);
            UIKit.Stretch(slot.Flipper, 0f, 0f, 0f, 0f);
            // 表は先に作って隠しておき、めくったときに出す
            slot.Face = CardView.Create(slot.Flipper, Vector2.zero, 1f);
            // The face is filled now but hidden, so ShowFace only has to switch objects.
            slot.Face.SetCard(pull.Card, false);
            slot.Face.gameObject.SetActive(false);

            // The card back is built from rounded rectangles inset 0, 6, 16 and 19 units, with a
            // ring and a 45 degree gem in the middle.
            RectTransform back = UIKit.CreateRect("Back", slot.Flipper);
            UIKit.Stretch(back, 0f, 0f, 0f, 0f);
            // BackEdge is kept so SetGlow can tint the back's border toward the rarity colour
            // before the flip.
            slot.BackEdge = UIKit.CreateImage("Edge", back, Theme.Hex("#5A6796"), Sprites.RoundedRect, true);
            UIKit.Stretch(slot.BackEdge.rectTransform, 0, 0, 0, 0);
            UIKit.Stretch(UIKit.CreateImage("Body", back, Theme.Hex("#1A2140"), Sprites.RoundedRect, true).rectTransform,
                6, 6, 6, 6);
            UIKit.Stretch(UIKit.CreateImage("Inner", back, Theme.WithAlpha(Theme.Accent, 0.25f), Sprites.RoundedRect, true).rectTransform,
                16, 16, 16, 16);
            UIKit.Stretch(UIKit.CreateImage("InnerFill", back, Theme.Hex("#202A52"), Sprites.RoundedRect, true).rectTransform,
                19, 19, 19, 19);
            UIKit.Place(UIKit.CreateImage("Ring", back, Theme.WithAlpha(Theme.Accent, 0.7f), Sprites.Ring).rectTransform,
                Vector2.zero, new Vector2(118, 118));
            Image gem = UIKit.CreateImage("Gem", back, Theme.Accent);
            UIKit.Place(gem.rectTransform, Vector2.zero, new Vector2(52, 52));
            gem.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image gemIn = UIKit.CreateImage("GemIn", back, Theme.Hex("#202A52"));
            UIKit.Place(gemIn.rectTransform, Vector2.zero, new Vector2(30, 30));
            gemIn.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            slot.Back = back.gameObject;

            // The white burst starts at alpha 0 and flashes only while the card opens.
            slot.Burst = UIKit.CreateImage("Burst", slot.Root, new Color(1, 1, 1, 0f), Sprites.SoftCircle);
            UIKit.Place(slot.Burst.rectTransform, Vector2.zero, new Vector2(336f, 336f));
            return slot;
        }

        /// <summary>
        /// Runs four phases in order: dealing the cards in, charging their glows, flipping each
        /// card, and a final pass that puts every slot in its end state. Each wait loop stops as
        /// soon as skipRequested is set, and the final pass then brings every slot to the same end
        /// state.
        /// </summary>
        private IEnumerator RevealRoutine(List<GachaPull> pulls, int count, GameObject skipButton)
        {
            // カードを配る
            foreach (RevealSlot slot in slots) slot.Root.localScale = Vector3.zero;
            float t = 0f;
            // Each slot starts 0.05 s after the previous and grows for 0.25 s, so ten slots need
            // 0.25 + 0.5 = 0.75 s and the last one, starting at 0.45 s, finishes at 0.70 s.
            float dealTime = 0.25f + 0.05f * slots.Count;
            while (t < dealTime && !skipRequested)
            {
                t += Time.unscaledDeltaTime;
                for (int i = 0; i < slots.Count; i++)
                {
                    float local = Mathf.Clamp01((t - i * 0.05f) / 0.25f);
                    // Quadratic ease-out: at local 0.5, ease is 0.75, so the slot is at 0.3 + 0.7
                    // × 0.75 = 0.825 of its scale and tilted 3 degrees.
                    float ease = 1f - (1f - local) * (1f - local);
                    slots[i].Root.localScale = Vector3.one * (slots[i].Scale * Mathf.Lerp(0.3f, 1f, ease));
                    slots[i].Root.localRotation = Quaternion.Euler(0f, 0f, (1f - ease) * 12f);
                }
                yield return null;
            }
            // Snaps every slot to rest, which also covers a skip part way through the deal.
            foreach (RevealSlot slot in slots)
            {
                slot.Root.localScale = Vector3.one * slot.Scale;
                slot.Root.localRotation = Quaternion.identity;
            }

            // いちばん高いレアに合わせて音を鳴らし、光を溜める
            if (!skipRequested)
            {
                Rarity best = Rarity.N;
                foreach (GachaPull pull in pulls)
                {
                    if (pull.Rarity > best) best = pull.Rarity;
                }
                Audio.Sfx.PlayGacha((int)best, 0f);
                t = 0f;
                while (t < 0.7f && !skipRequested)
                {
                    t += Time.unscaledDeltaTime;
                    for (int i = 0; i < slots.Count; i++)
                    {
                        // Slots start charging 0.03 s apart and reach full glow in 0.4 s, so the
                        // tenth, starting at 0.27 s, is full by 0.67 s, within the 0.7 s phase.
                        float local = Mathf.Clamp01((t - i * 0.03f) / 0.4f);
                        SetGlow(slots[i], local);
                    }
                    yield return null;
                }
            }

            // カードを捲る
            for (int i = 0; i < slots.Count && !skipRequested; i++)
            {
                RevealSlot slot = slots[i];
                // An SSR gets a 0.7 s lead-in before its flip: its own sound, spinning rays and a
                // rising glow.
                if (slot.Pull.Rarity == Rarity.SSR)
                {
                    Audio.Sfx.Play(Audio.SfxId.GachaSSR, 1f, 1f, 0f);
                    float lead = 0f;
                    slot.Rays.gameObject.SetActive(true);
                    while (lead < 0.7f && !skipRequested)
                    {
                        lead += Time.unscaledDeltaTime;
                        float lp = Mathf.Clamp01(lead / 0.7f);
                        // The sine runs two full cycles over the lead-in, making the slot pulse by
                        // up to 6% of its scale.
                        slot.Root.localScale = Vector3.one * slot.Scale * (1f + 0.06f * Mathf.Sin(lp * Mathf.PI * 4f));
                        slot.Rays.localRotation = Quaternion.Euler(0f, 0f, lead * 80f);
                        // The rays turn at 80 degrees per second and grow from 0.3 to 1.1 of their
                        // size.
                        slot.Rays.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.1f, lp);
                        slot.Glow.color = Theme.WithAlpha(Color.Lerp(RarityStyle.SSR, Color.white, lp * 0.4f), 0.6f + 0.4f * lp);
                        yield return null;
                    }
                    slot.Root.localScale = Vector3.one * slot.Scale;
                }
                else if (slot.Pull.Rarity == Rarity.SR)
                {
                    Audio.Sfx.Play(Audio.SfxId.GachaSR, 1f, 1f, 0f);
                }

                float squash = 0f;
                while (squash < 0.12f && !skipRequested)
                {
                    squash += Time.unscaledDeltaTime;
                    // The first half squeezes the card to 2% width over 0.12 s; the floor of 0.02
                    // keeps the scale from reaching zero.
                    slot.Flipper.localScale = new Vector3(Mathf.Max(0.02f, 1f - squash / 0.12f), 1f, 1f);
                    yield return null;
                }
                // A skip during the squeeze leaves this card unrevealed; the final pass below
                // shows its face.
                if (skipRequested) break;
                // The face is swapped in while the card is at its narrowest, then the second half
                // widens it back over 0.12 s.
                ShowFace(slot);
                Audio.Sfx.Play(Audio.SfxId.CardFlip, 1f, 1f, 0f);

                squash = 0f;
                while (squash < 0.12f && !skipRequested)
                {
                    squash += Time.unscaledDeltaTime;
                    float local = Mathf.Clamp01(squash / 0.12f);
                    slot.Flipper.localScale = new Vector3(Mathf.Max(0.02f, local), 1f, 1f);
                    // The burst fades out as the card opens, starting at alpha 0.85 for SR and
                    // above and 0.4 otherwise.
                    slot.Burst.color = new Color(1, 1, 1, (1f - local) * (slot.Pull.Rarity >= Rarity.SR ? 0.85f : 0.4f));
                    yield return null;
                }
                slot.Flipper.localScale = Vector3.one;
                slot.Burst.color = new Color(1, 1, 1, 0f);

                // Pause after each card: 0.5 s for SSR, 0.18 s for SR and 0.06 s for lower
                // rarities.
                float wait = slot.Pull.Rarity == Rarity.SSR ? 0.5f : slot.Pull.Rarity == Rarity.SR ? 0.18f : 0.06f;
                float hold = 0f;
                while (hold < wait && !skipRequested)
                {
                    hold += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            // スキップ時はまだ表にしていないものもここで出す
            foreach (RevealSlot slot in slots)
            {
                // ShowFace runs only for slots not yet revealed, so no card gets a second badge.
                if (!slot.Revealed) ShowFace(slot);
                slot.Flipper.localScale = Vector3.one;
                slot.Root.localScale = Vector3.one * slot.Scale;
                slot.Root.localRotation = Quaternion.identity;
                slot.Burst.color = new Color(1, 1, 1, 0f);
                SetGlow(slot, 1f);
                // Every SSR ends with visible rays turned by an added RevealSpinner at Speed 30.
                if (slot.Pull.Rarity == Rarity.SSR)
                {
                    slot.Rays.gameObject.SetActive(true);
                    slot.Rays.localScale = Vector3.one;
                    slot.Rays.gameObject.AddComponent<RevealSpinner>().Speed = 30f;
                }
            }
            // The skip button goes away once the animation is over; the summary brings its own
            // buttons.
            if (skipButton != null) Destroy(skipButton);
            // The summary is built before the flags are cleared, so the Close button exists when
            // the tutorial sees the screen as ready again.
            BuildSummary(pulls, count);

            IsRevealing = false;
            IsRevealDone = true;
            revealRoutine = null;
            // This Refresh re-enables the buttons now that IsRevealing is false.
            Refresh();
            TutorialDirector.Signal("gacha.done");
        }

        /// <summary>レアの色で光らせる。k は 0〜1 の強さ</summary>
        private static void SetGlow(RevealSlot s, float k)
        {
            // k scales the glow's alpha against a per-rarity maximum; for example SR at k 0.5
            // gives alpha 0.375 and a glow scale of 1.075, while N only reaches 0.22 and never
            // grows.
            Color rarityColor = RarityStyle.Color(s.Pull.Rarity);
            float max;
            switch (s.Pull.Rarity)
            {
                case Rarity.SSR: max = 0.95f; break;
                case Rarity.SR: max = 0.75f; break;
                case Rarity.R: max = 0.5f; break;
                default: max = 0.22f; break;
            }
            s.Glow.color = Theme.WithAlpha(rarityColor, max * k);
            float scale = s.Pull.Rarity >= Rarity.SR ? 1f + 0.15f * k : 1f;
            s.Glow.rectTransform.localScale = Vector3.one * scale;
            // めくる前は裏の縁もレアの色へ寄せる
            if (!s.Revealed)
            {
                // Only the back of an unrevealed card is tinted; once ShowFace has run, the back
                // is hidden and left alone.
                s.BackEdge.color = Color.Lerp(Theme.Hex("#5A6796"), rarityColor, k);
            }
            if (s.Pull.Rarity == Rarity.SSR && k >= 1f)
            {
                // The shimmer is added only for SSR at full strength, with its alpha set to the
                // SSR maximum.
                RarityStyle.Shimmer(s.Glow, 0.6f).Alpha = max;
            }
        }

        private void ShowFace(RevealSlot s)
        {
            // Marks the slot and swaps the back for the face; the routine and SetGlow read
            // Revealed afterwards.
            s.Revealed = true;
            s.Back.SetActive(false);
            s.Face.gameObject.SetActive(true);
            // A slot that already has its tag gets no second badge.
            if (s.Tag != null) return;

            // A new card gets a NEW badge above it; a duplicate gets a shard line below it showing
            // the shards it gave.
            if (s.Pull.IsNew)
            {
                Image badge = UIKit.CreatePanel("New", s.Root,
                    new Vector2(-62f, 129f), new Vector2(92f, 36f), Theme.Danger);
                UIKit.AddOutline(badge, new Color(1, 1, 1, 0.8f), 2f);
                UIKit.Stretch(UIKit.CreateText("Text", badge.transform, "NEW", 24, Color.white,
                    TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);
                s.Tag = badge.gameObject;
            }
            else
            {
                Image shard = UIKit.CreatePanel("Shards", s.Root,
                    new Vector2(0f, -151f), new Vector2(170f, 38f), Theme.WithAlpha(Theme.Background, 0.92f));
                UIKit.AddOutline(shard, Theme.WithAlpha(RarityStyle.Shard, 0.7f), 2f);
                RarityStyle.CreateShardIcon(shard.transform, new Vector2(-58f, 0f), 28f);
                UIKit.CreateText("Text", shard.transform, "かけら +" + s.Pull.Shards, 21, RarityStyle.Shard,
                    new Vector2(14f, 0f), new Vector2(130f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                s.Tag = shard.gameObject;
            }
        }

        private void BuildSummary(List<GachaPull> pulls, int count)
        {
            // Example: ten pulls with three new cards and seven duplicates show "NEW 3 体" followed
            // by the shards from the seven.
            int newly = 0;
            int shardTotal = 0;
            foreach (GachaPull pull in pulls)
            {
                if (pull.IsNew) newly++;
                shardTotal += pull.Shards;
            }

            var summary = UIKit.CreatePanel("Summary", revealRoot, new Vector2(0f, -400f),
                new Vector2(1000f, 64f), Theme.WithAlpha(Theme.Panel, 0.95f));
            UIKit.AddOutline(summary, Theme.PanelBorder, 2f);
            var text = new System.Text.StringBuilder();
            text.Append("NEW <color=#F2C14E>").Append(newly).Append("</color> 体");
            // The shard part is left out when the pulls gave no shards.
            if (shardTotal > 0) text.Append("　　かけら <color=#8FE3F2>+").Append(shardTotal).Append("</color>");
            text.Append("　　所持 ").Append(OwnedReleased()).Append(" / ").Append(CardDatabase.Released.Count);
            UIKit.Stretch(UIKit.CreateText("Text", summary.transform, text.ToString(), 26, Theme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform, 0f, 0f, 0f, 0f);

            // 「もう一回」は同じ回数で引く。交換（回数 0）では出さない
            UIKit.CreateButton("Close", revealRoot, "閉じる", new Vector2(count > 0 ? -170f : 0f, -484f),
                new Vector2(300f, 76f), Theme.Button, CloseReveal, 30);
            if (count > 0)
            {
                Button again = UIKit.CreateButton("Again", revealRoot, count == 1 ? "もう 1 回" : "もう 10 回",
                    new Vector2(170f, -484f), new Vector2(300f, 76f), Theme.ButtonPrimary,
                    () =>
                    {
                        // The guard stops a second press while a new reveal is already running.
                        if (IsRevealing) return;
                        CloseReveal();
                        StartPull(count);
                    }, 30);
                // Affordability is checked once when the summary is built, after the cost of this
                // pull was already taken.
                again.interactable = GachaSystem.CanPull(profile, count, banner);
            }
        }

        private void CloseReveal()
        {
            // Safe to call with nothing open; each step checks its own state, and it is used both
            // by the Close button and by BeginReveal.
            if (revealRoutine != null)
            {
                StopCoroutine(revealRoutine);
                revealRoutine = null;
            }
            if (revealRoot != null) Destroy(revealRoot.gameObject);
            revealRoot = null;
            slots.Clear();
            IsRevealing = false;
            IsRevealDone = false;
            // Refresh needs the built UI, and singleButton is null before BuildPullArea runs.
            if (singleButton != null) Refresh();
        }

        // ------------------------------------------------------------------
        // 交換所
        // ------------------------------------------------------------------

        private const int ExchangeRowsPerPage = 7;

        private void BuildExchange(RectTransform rt)
        {
            // The exchange panel stands to the right of the banner, from y -476 to 404.
            Vector2 center = new Vector2(700f, -36f);
            Vector2 size = new Vector2(440f, 880f);
            UIKit.CreatePanel("ExchangeBorder", rt, center, size + new Vector2(8f, 8f), Theme.PanelBorder);
            RectTransform panel = UIKit.CreatePanel("Exchange", rt, center, size, Theme.Panel).rectTransform;
            UIKit.AddShadow(UIKit.CreateText("Title", panel, "交換所", 34, Theme.Accent,
                new Vector2(0f, 400f), new Vector2(400f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold), new Color(0, 0, 0, 0.5f), 2f);
            UIKit.CreateText("Sub", panel, "かけらで、まだ持っていないキャラと交換", 19, Theme.SubText,
                new Vector2(0f, 360f), new Vector2(410f, 30f), TextAnchor.MiddleCenter);

            exchangeList = UIKit.CreateRect("List", panel);
            UIKit.Place(exchangeList, new Vector2(0f, -10f), new Vector2(420f, 700f));

            // The arrows change the page freely and rely on RebuildExchange to clamp it and
            // disable the ends.
            exchangePrev = UIKit.CreateButton("Prev", panel, "◀", new Vector2(-130f, -400f),
                new Vector2(80f, 52f), Theme.Button, () => { exchangePage--; RebuildExchange(); }, 26);
            exchangeNext = UIKit.CreateButton("Next", panel, "▶", new Vector2(130f, -400f),
                new Vector2(80f, 52f), Theme.Button, () => { exchangePage++; RebuildExchange(); }, 26);
            exchangePageText = UIKit.CreateText("Page", panel, "", 24, Theme.Text,
                new Vector2(0f, -400f), new Vector2(160f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
        }

        private void RebuildExchange()
        {
            // Refresh can run before BuildExchange has created the list, and this returns early in
            // that case.
            if (exchangeList == null) return;
            // All rows are destroyed and rebuilt for the current page on every call.
            UIKit.DestroyChildren(exchangeList);

            // まだ持っていない常設のキャラだけを並べる
            var unowned = new List<CardDefinition>();
            foreach (CardDefinition def in CardDatabase.Permanent)
            {
                if (profile.Owns(def.Id)) continue;
                unowned.Add(def);
            }
            // 高いレアを上にして見つけやすくする。同じレアは属性でまとめる
            unowned.Sort((a, b) =>
            {
                // Rarities are compared in reverse so higher values come first; within a rarity,
                // elements go in ascending order.
                int byRarity = b.Rarity.CompareTo(a.Rarity);
                return byRarity != 0 ? byRarity : a.Element.CompareTo(b.Element);
            });

            // Integer ceiling division with at least one page: 15 unowned cards give (15 + 6) / 7
            // = 3 pages, and none still gives one.
            int pages = Mathf.Max(1, (unowned.Count + ExchangeRowsPerPage - 1) / ExchangeRowsPerPage);
            // Clamping here keeps the page valid after cards are exchanged away or the arrows push
            // it past either end.
            exchangePage = Mathf.Clamp(exchangePage, 0, pages - 1);
            exchangePageText.text = (exchangePage + 1) + " / " + pages;
            exchangePrev.interactable = exchangePage > 0;
            exchangeNext.interactable = exchangePage < pages - 1;

            // With nothing left to exchange, the page shows "1 / 1", both arrows are disabled, and
            // a message replaces the rows.
            if (unowned.Count == 0)
            {
                UIKit.CreateText("AllOwned", exchangeList, "すべてのキャラを\n持っています！", 30, Theme.Accent,
                    new Vector2(0f, 100f), new Vector2(400f, 100f), TextAnchor.MiddleCenter, FontStyle.Bold);
                return;
            }

            for (int row = 0; row < ExchangeRowsPerPage; row++)
            {
                // Row y runs from 302 down in steps of 100; on page 2 of 3 with 15 cards, rows
                // show indices 7 to 13.
                int index = exchangePage * ExchangeRowsPerPage + row;
                if (index >= unowned.Count) break;
                BuildExchangeRow(unowned[index], new Vector2(0f, 302f - row * 100f), 96f);
            }
        }

        private void BuildExchangeRow(CardDefinition card, Vector2 center, float rowH)
        {
            // 地の色には属性の色をわずかに混ぜる
            Color rowColor = Color.Lerp(Theme.PanelLight, Theme.ElementColor(card.Element), 0.10f);
            // The row's outline takes the rarity colour, and the tint below mixes in 10% of the
            // element colour.
            Image row = UIKit.CreatePanel("Row_" + card.Id, exchangeList, center, new Vector2(416f, rowH), rowColor);
            UIKit.AddOutline(row, Theme.WithAlpha(RarityStyle.Color(card.Rarity), 0.7f), 2f);
            RectTransform rt = row.rectTransform;

            Image badgeBg = UIKit.CreateImage("Face", rt, RarityStyle.Color(card.Rarity), Sprites.Circle);
            UIKit.Place(badgeBg.rectTransform, new Vector2(-160f, 0f), new Vector2(74, 74));
            Image badge = UIKit.CreateImage("Inner", badgeBg.transform, Theme.ElementColor(card.Element), Sprites.Circle);
            UIKit.Stretch(badge.rectTransform, 4f, 4f, 4f, 4f);
            Sprite art = Portraits.Get(card.Id);
            if (art != null)
            {
                Image pic = UIKit.CreateImage("Picture", badge.transform, Color.white, art);
                UIKit.Stretch(pic.rectTransform, 0f, 0f, 0f, 0f);
                pic.preserveAspect = true;
            }
            RarityStyle.CreateBadge(rt, card.Rarity, new Vector2(-82f, 22f), new Vector2(54f, 24f), 16);
            UIKit.CreateText("Element", rt, ElementRules.JapaneseName(card.Element), 18,
                Theme.ElementColor(card.Element), new Vector2(-38f, 22f), new Vector2(30f, 26f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.BestFit(UIKit.CreateText("Name", rt, card.Name, 21, Theme.Text,
                    new Vector2(-30, -16f), new Vector2(160f, 30f), TextAnchor.MiddleLeft, FontStyle.Bold),
                14, 21);

            // Affordability sets the colour of the cost text, the colour of the button and whether
            // it can be pressed.
            int cost = GachaSystem.ExchangeCost(card.Rarity);
            bool affordable = profile.Shards >= cost;
            RarityStyle.CreateShardIcon(rt, new Vector2(86f, 22f), 24f);
            UIKit.CreateText("Cost", rt, cost.ToString(), 20, affordable ? RarityStyle.Shard : Theme.Danger,
                new Vector2(128f, 22f), new Vector2(60f, 26f), TextAnchor.MiddleLeft, FontStyle.Bold);

            Button swap = UIKit.CreateButton("Trade", rt, "交換", new Vector2(140f, -18f), new Vector2(104f, 44f),
                affordable ? Theme.ButtonPrimary : Theme.ButtonDisabled,
                () => ConfirmExchange(card), 22);
            // Exchange is also blocked during a reveal, like the pull buttons.
            swap.interactable = affordable && !IsRevealing;
        }

        private void ConfirmExchange(CardDefinition card)
        {
            // The dialog shows the cost; the callback runs only on confirm, and TryExchange
            // decides again whether the trade is allowed.
            int cost = GachaSystem.ExchangeCost(card.Rarity);
            DalneLio.Game.Battle.ConfirmDialog.Show(transform,
                "かけら " + cost + " で\n「" + card.Name + "」と交換しますか？",
                "交換する", "やめる",
                () =>
                {
                    if (!GachaSystem.TryExchange(profile, card.Id, out string error))
                    {
                        // On failure the error goes to the message line and nothing is saved.
                        messageText.text = "<color=#EF5466>" + error + "</color>";
                        return;
                    }
                    SaveStore.Save();
                    // Refresh runs before the reveal so the exchanged card has already left the
                    // exchange list.
                    Refresh();
                    // 交換したキャラを演出付きで見せる
                    var result = new GachaPull { CardId = card.Id, Rarity = card.Rarity, IsNew = true };
                    var one = new List<GachaPull> { result };
                    // Count 0 leaves out the "again" button.
                    BeginReveal(one, "交換しました", 0, false);
                },
                null, Theme.ButtonPrimary);
        }

        // ------------------------------------------------------------------
        // 提供割合
        // ------------------------------------------------------------------

        /// <summary>検証用に提供割合の欄だけ開く</summary>
        public void DebugShowRates()
        {
            // Opens the rates overlay directly, without a button press.
            ShowRates();
        }

        private void ShowRates()
        {
            // 下のバナーが見えたままだと、どこを読んでいるのか分かりにくい
            RectTransform overlay = UIKit.CreateRect("Rates", transform);
            UIKit.Stretch(overlay, 0f, 0f, 0f, 0f);
            // The dimmer is kept so a click on it can close the overlay too.
            Image dim = UIKit.CreateDimmer(overlay, 0.75f);
            GameObject overlayObject = overlay.gameObject;

            Image panel = UIKit.CreatePanel("Panel", overlay, Vector2.zero, new Vector2(1400f, 900f), Theme.Panel, true);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            RectTransform rt = panel.rectTransform;
            UIKit.CreateText("Title", rt, "提供割合とルール", 40, Theme.Accent,
                new Vector2(0f, 400f), new Vector2(800f, 56f), TextAnchor.MiddleCenter, FontStyle.Bold);

            // Costs and the pity limit are read from the banner shown, so the rules match what a
            // pull would use.
            string[] rules =
            {
                "・1 回 " + banner.SingleCost + " コイン、10 回 " + banner.TenCost + " コイン",
                "・10 回引くと SR 以上が 1 枚以上出ます",
                "・SSR が出ないまま " + banner.PityLimit + " 回引くと、次は SSR 確定",
                "・SSR が出ると確定までの回数は 0 に戻ります",
                "・持っているキャラが出たら、かけらに変わります",
                "・かけらは交換所で未所持のキャラと交換できます"
            };
            for (int i = 0; i < rules.Length; i++)
            {
                UIKit.CreateText("Rule" + i, rt, rules[i], 22, Theme.Text,
                    new Vector2(-330f, 336f - i * 36f), new Vector2(660f, 34f), TextAnchor.MiddleLeft);
            }

            // ── レア度ごとの内訳 ──
            string[] heads = { "レア度", "出現率", "重複のかけら", "交換に必要" };
            // Column centres for rarity, rate, shards per duplicate and exchange cost, on the
            // panel's right half next to the rules.
            float[] xs = { 220f, 360f, 500f, 630f };
            for (int i = 0; i < heads.Length; i++)
            {
                UIKit.CreateText("Head" + i, rt, heads[i], 20, Theme.SubText,
                    new Vector2(xs[i], 336f), new Vector2(140f, 30f), TextAnchor.MiddleCenter, FontStyle.Bold);
            }
            Rarity[] rarities = { Rarity.SSR, Rarity.SR, Rarity.R, Rarity.N };
            for (int i = 0; i < rarities.Length; i++)
            {
                Rarity r = rarities[i];
                float y = 296f - i * 40f;
                RarityStyle.CreateBadge(rt, r, new Vector2(xs[0], y), new Vector2(64f, 28f), 18);
                // Each row shows the rate of the whole rarity on this banner, plus the GachaSystem
                // shard values for that rarity.
                UIKit.CreateText("Rate" + i, rt, FormatPercent(banner.RatePercent(r)), 22, Theme.Text,
                    new Vector2(xs[1], y), new Vector2(140f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.CreateText("Dup" + i, rt, "+" + GachaSystem.ShardsForDuplicate(r), 22,
                    RarityStyle.Shard, new Vector2(xs[2], y), new Vector2(140f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
                UIKit.CreateText("Ex" + i, rt, GachaSystem.ExchangeCost(r).ToString(), 22,
                    RarityStyle.Shard, new Vector2(xs[3], y), new Vector2(140f, 34f), TextAnchor.MiddleCenter, FontStyle.Bold);
            }

            // ── レア度ごとのキャラ一覧 ──
            UIKit.Place(UIKit.CreateImage("Line", rt, Theme.PanelBorder).rectTransform,
                new Vector2(0f, 112f), new Vector2(1320f, 2f));

            int maxCount = 0;
            foreach (Rarity r in rarities)
            {
                // The tallest rarity column sets how tall the scrolling content must be.
                maxCount = Mathf.Max(maxCount, banner.Pool(r).Count);
            }
            // 体数が増えても省略せず、スクロールで見せる
            Image viewport = UIKit.CreateImage("CardViewport", rt,
                new Color(0f, 0f, 0f, 0.12f), Sprites.RoundedRect, true, true);
            UIKit.Place(viewport.rectTransform, new Vector2(0f, -142f), new Vector2(1340f, 400f));
            // RectMask2D clips the list to the 1340 by 400 viewport.
            viewport.gameObject.AddComponent<RectMask2D>();

            RectTransform content = UIKit.CreateRect("Content", viewport.transform);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Each name takes 32 units plus 16 of padding, with at least the viewport's 400; for
            // example 20 cards in the longest column give 656.
            content.sizeDelta = new Vector2(0f, Mathf.Max(400f, 16f + maxCount * 32f));

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewport.rectTransform;
            scroll.horizontal = false;
            // Vertical scrolling only, clamped so the list cannot be dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            UIKit.AddScrollHint(content, rt, new Vector2(470f, -358f), new Vector2(400f, 26f),
                "▼ スクロールで続きを見られます");

            for (int i = 0; i < rarities.Length; i++)
            {
                Rarity r = rarities[i];
                IReadOnlyList<CardDefinition> pool = banner.Pool(r);
                // Four columns, one per rarity, centred at x -495, -165, 165 and 495, each 310
                // wide.
                float x = -495f + i * 330f;

                // 重みがすべて同じなら 1 体あたりの割合を、そうでなければ合計を見出しに出す
                bool equal = true;
                foreach (CardDefinition entry in pool)
                {
                    // The column counts as equal only if every card weighs 1; an empty pool stays
                    // equal but the header then shows the total, because of the pool.Count check.
                    if (banner.Weight(entry.Id) != 1) equal = false;
                }
                // Equal weights show the first card's rate as the per-card rate; otherwise the
                // rarity's total is shown and each card gets its own rate.
                string total = equal && pool.Count > 0
                    ? "　<size=18><color=#A9B2CC>1 体あたり " + FormatPercent(banner.CardRatePercent(pool[0].Id))
                        + "</color></size>"
                    : "　<size=18><color=#A9B2CC>計 " + FormatPercent(banner.RatePercent(r)) + "</color></size>";
                UIKit.CreateText("ColHead" + i, rt,
                    RarityStyle.Colored(r) + total, 24, Theme.Text,
                    new Vector2(x, 80f), new Vector2(310f, 36f), TextAnchor.MiddleLeft, FontStyle.Bold);

                for (int j = 0; j < pool.Count; j++)
                {
                    CardDefinition card = pool[j];
                    // With a rate column the name shrinks from 310 to 246, leaving 64 units for
                    // the rate.
                    float nameWidth = equal ? 310f : 246f;
                    // Unowned cards are marked in full form, or in the short form when space is
                    // tight; "UP" marks a pickup and "限定" a limited card.
                    string state = profile.Owns(card.Id) ? "" :
                        (equal ? "<color=#F2C14E>　未所持</color>" : "<color=#F2C14E> 未</color>");
                    string limited = (banner.IsPickup(card.Id) ? "<color=#EF5466>UP</color> " : "") +
                                     (card.Limited ? "<color=#F2C14E>限定</color> " : "");
                    Text entryText = UIKit.CreateText(
                        "C" + i + "_" + j, content,
                        "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.ElementColor(card.Element)) + ">●</color> " + limited + card.Name + state,
                        equal ? 19 : 18, Theme.Text,
                        TextAnchor.MiddleLeft, FontStyle.Normal);
                    entryText.horizontalOverflow = HorizontalWrapMode.Overflow;
                    entryText.rectTransform.anchorMin = entryText.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                    entryText.rectTransform.pivot = new Vector2(0.5f, 1f);
                    // 割合を右に出すときは、名前の幅をそのぶん縮める
                    entryText.rectTransform.anchoredPosition = new Vector2(
                        x - (310f - nameWidth) / 2f, -8f - j * 32f);
                    entryText.rectTransform.sizeDelta = new Vector2(nameWidth, 30f);
                    // 重みが違うときは、その体だけの提供割合を付ける
                    if (!equal)
                    {
                        Text chance = UIKit.CreateText(
                            "P" + i + "_" + j, content,
                            FormatPercent(banner.CardRatePercent(card.Id)),
                            17, banner.IsPickup(card.Id) ? Theme.Accent : Theme.SubText,
                            TextAnchor.MiddleRight, FontStyle.Normal);
                        chance.rectTransform.anchorMin = chance.rectTransform.anchorMax = new Vector2(0.5f, 1f);
                        chance.rectTransform.pivot = new Vector2(0.5f, 1f);
                        chance.rectTransform.anchoredPosition = new Vector2(
                            x + 155f - 32f, -8f - j * 32f);
                        chance.rectTransform.sizeDelta = new Vector2(64f, 30f);
                    }
                }
            }

            UIKit.CreateButton("Close", rt, "閉じる", new Vector2(0f, -400f), new Vector2(260f, 70f),
                Theme.Button, () => Destroy(overlayObject), 28);

            // Making the dimmer a button with no transition lets a click outside the panel close
            // the overlay.
            Button click = dim.gameObject.AddComponent<Button>();
            click.transition = Selectable.Transition.None;
            click.onClick.AddListener(() => Destroy(overlayObject));
        }

        private static string FormatPercent(double v)
        {
            // Zero or negative rates print as "0%". Below 0.01 four decimals are allowed: 0.004
            // prints "0.004%", 12.5 prints "12.5%", 3.333 prints "3.33%", and 0.00003 rounds to
            // "0" and shows "0.0001% 未満".
            if (v <= 0) return "0%";
            // 出にくいものはあえて切り捨てて 0% にしない
            string s = v.ToString(v < 0.01 ? "0.####" : "0.##");
            return s == "0" ? "0.0001% 未満" : s + "%";
        }

        // ------------------------------------------------------------------
        // 演出用のスロット
        // ------------------------------------------------------------------

        private sealed class RevealSlot
        {
            /// <summary>
            /// Per-card state of one reveal, shared by CreateSlot, RevealRoutine, SetGlow and
            /// ShowFace.
            /// </summary>
            public GachaPull Pull;
            public RectTransform Root;
            public RectTransform Flipper;
            public Image Glow;
            public Image Burst;
            public RectTransform Rays;
            public GameObject Back;
            public Image BackEdge;
            public CardView Face;
            /// <summary>
            /// The NEW or shard badge; once set, ShowFace adds no further badge.
            /// </summary>
            public GameObject Tag;
            /// <summary>
            /// Set by ShowFace; keeps SetGlow from tinting the hidden back and the final pass from
            /// showing the face twice.
            /// </summary>
            public bool Revealed;
            /// <summary>
            /// Resting scale, 1.35 for a single pull and 0.92 otherwise, that every animation
            /// returns the slot to.
            /// </summary>
            public float Scale;
        }
    }
}
