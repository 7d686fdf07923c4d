/*
 * Builds and runs the title screen, where the player picks a trial or saved deck, a difficulty and
 * a first-player option before starting a CPU battle or moving to story, online, gacha, deck
 * editing and other screens. Init builds every part of the screen once, then restores the choices
 * of the last CPU battle from GameRoot.LastCpuSetup. All selection state sits in fields: each
 * click changes one field and calls RefreshSelection, which repaints the tabs, panels, toggles,
 * start button and footer. Update animates the floating discs, the logo and the fading notice. It
 * also polls sync status, the update band, art download text, the news badge and the campaign
 * card, and each of these is rebuilt only when a revision number, a timer or a compared value says
 * something changed. Init must run before the first Update, because the refresh methods read root
 * and the UI fields it creates.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Game.Account;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
    /// <summary>
    /// タイトル画面。ロゴ、漂う駒の背景、横並びのミニデッキカード、難易度・先攻などの選択、開始ボタンを並べる。
    /// </summary>
    public sealed class TitleScreen : MonoBehaviour
    {
        // おためし / マイデッキの2タブ
        private static readonly string[] TabLabels = { "おためし", "マイデッキ" };
        /// <summary>
        /// Trial preset panels, in the same order as DeckPresets.All, so list index i is lit when
        /// selectedDeck equals i.
        /// </summary>
        private readonly List<TitleDeckPanel> deckPanels = new List<TitleDeckPanel>();
        /// <summary>
        /// One entry per my-deck slot, with null for slots shown as empty, so the list index always
        /// equals the slot number.
        /// </summary>
        private readonly List<TitleDeckPanel> myPanels = new List<TitleDeckPanel>();
        /// <summary>
        /// Runs parallel to myPanels: true only for slots whose deck passed DeckRules.Validate when
        /// the panels were built; empty slots are false.
        /// </summary>
        private readonly List<bool> myValid = new List<bool>();
        private readonly List<Button> tabButtons = new List<Button>();
        /// <summary>
        /// Compared with AutoUpdater.Revision; starts at -1, the same value used when there is no
        /// updater, so without an updater and without a notice the band is never built.
        /// </summary>
        private int updateRevision = -1;
        /// <summary>
        /// Starts at -2 so it differs from the -1 reported when LiveOpsClient.Instance is missing,
        /// so an unforced first check cannot match by accident.
        /// </summary>
        private int newsLiveRevision = -2;
        private int newsReadRevision = -1;
        /// <summary>
        /// Last seen value of root.CampaignClaimRevision; a change forces the campaign card to be
        /// rebuilt so its claimable dot is current.
        /// </summary>
        private int campaignClaimRevision = -1;
        /// <summary>
        /// Marker for "nothing drawn yet": as long as CloudSaveSync.Status reports a different
        /// value, the next RefreshSync repaints the line.
        /// </summary>
        private CloudSaveStatus shownSync = (CloudSaveStatus)(-1);
        /// <summary>
        /// -1 means no my-deck slot is chosen; the start button stays disabled on the my-deck tab
        /// until a valid slot is chosen.
        /// </summary>
        private int selectedMySlot = -1;

        private static readonly Color StoryButtonColor = Theme.Hex("#1F7F7A");
        private static readonly Color OnlineButtonColor = Theme.Hex("#2E62C4");
        private readonly List<Button> difficultyButtons = new List<Button>();
        private readonly List<Button> firstPlayerButtons = new List<Button>();
        private readonly List<FloatingDisc> discs = new List<FloatingDisc>();
        private Difficulty selectedDifficulty = Difficulty.Normal;
        private int selectedFirst = -1; // -1 はランダム

        private GameRoot root;
        private RectTransform trialRoot;
        private RectTransform myRoot;
        private Text tabHint;
        private Text footer;
        private Button startButton;
        private Text coinText;
        private RectTransform noticeRoot;
        /// <summary>
        /// Seconds since the current notice appeared; Update uses it to fade the notice in and out,
        /// and ShowNotice resets it.
        /// </summary>
        private float noticeTime;
        private RectTransform updateBand;
        private GameObject newsBadge;
        private Text newsBadgeText;
        /// <summary>
        /// Counts down in unscaled time; when it runs out, the unread count is recomputed even if
        /// no revision changed.
        /// </summary>
        private float newsCheckTimer;
        private RectTransform campaignCard;
        private CampaignState campaignShown;
        /// <summary>
        /// One-second countdown between campaign state checks, kept in unscaled time.
        /// </summary>
        private float campaignCheckTimer;
        /// <summary>
        /// Remembers whether the band was hidden for a notice, so the band is rebuilt when the
        /// notice appears or goes away.
        /// </summary>
        private bool updateBandHidden;
        private Text artStatus;
        /// <summary>
        /// Throttle for RefreshArtStatus; while it is above zero the download text is not read.
        /// </summary>
        private float artStatusTimer;
        private Button accountButton;
        private Text syncText;
        /// <summary>
        /// Paired with shownSync so that logging in or out repaints the sync line even when the
        /// status is unchanged.
        /// </summary>
        private bool shownLoggedIn;
        private LiveOpsClient liveOps;
        private Text accountLabel;
        private Image accountDot;

        /// <summary>
        /// 0 is the trial tab and 1 is the my-deck tab, used as an index into TabLabels.
        /// </summary>
        private int selectedTab;

        private const string FooterDefault = "手札から駒を選び、盤に置いて相手の駒を挟もう。相手のHPを0にすれば勝ち！";
        /// <summary>
        /// Index into DeckPresets.All for the trial tab; StartBattle reads the preset id from it.
        /// </summary>
        private int selectedDeck;
        private RectTransform logoRoot;
        /// <summary>
        /// Seconds since the screen was created; the disc spin and the logo bob are computed from
        /// it directly, not added up frame by frame.
        /// </summary>
        private float time;

        // カードを大きくした分、横に広げて1行3枚で並べる。パネル寸法と並びの定数はここを正本にする。
        private const float PanelW = 420f;
        /// <summary>
        /// All deck panels, filled or empty, share this 420×400 size and the vertical center
        /// PanelY.
        /// </summary>
        private const float PanelH = 400f;
        /// <summary>
        /// The layout loops step 460 per panel, which equals PanelW + PanelGap, so three panels sit
        /// at -460, 0 and 460 with 40 between them; PanelGap is also used as the y offset of the
        /// "no cards" text.
        /// </summary>
        private const float PanelGap = 40f;
        private const float PanelY = 14f;

        public void Init(GameRoot root)
        {
            this.root = root;
            // With no earlier CPU battle, a fresh BattleSetup supplies the default deck id,
            // difficulty and first player.
            var setup = root.LastCpuSetup ?? new BattleSetup();
            // IndexOfDeck returns 0 for an unknown id, so a preset that no longer exists falls
            // back to the first trial deck.
            selectedDeck = Mathf.Max(0, IndexOfDeck(setup.PlayerDeckId));
            selectedDifficulty = setup.Difficulty;
            selectedFirst = setup.FirstPlayer;

            var parent = (RectTransform)transform;
            // Build order matters: in UGUI later siblings draw on top, so the background comes
            // first. BuildDeckSelection fills myValid before the slot restore below, and
            // BuildButtons creates startButton before RefreshSelection enables or disables it.
            BuildBackground(parent);
            BuildLogo(parent);
            BuildDeckSelection(parent);
            BuildOptions(parent);
            BuildButtons(parent);
            BuildCoins(parent);
            BuildNewsButton(parent);
            BuildAccountButton(parent);
            // Forced so the campaign card shows at once instead of after the first one-second
            // check.
            RefreshCampaignCard(true);
            // Static event subscription; OnDestroy removes it, otherwise the event would keep
            // calling into a destroyed screen.
            DalneLio.Game.Account.AccountClient.WelcomeGranted += OnWelcomeGranted;
            liveOps = LiveOpsClient.Instance;
            // The instance is kept in a field so OnDestroy unsubscribes from the same object it
            // subscribed to.
            if (liveOps != null) { liveOps.Changed += RefreshAccount; }
            // The my-deck tab is restored only if the saved slot still exists and is still valid;
            // otherwise the trial tab stays and the first valid slot is preselected, or -1 if
            // there is none.
            if (setup.MyDeckSlot >= 0 && setup.MyDeckSlot < myValid.Count && myValid[setup.MyDeckSlot])
            {
                selectedTab = 1;
                selectedMySlot = setup.MyDeckSlot;
            }
            else
            {
                selectedMySlot = myValid.IndexOf(true);
            }
            RefreshSelection();

            // A notice string handed over by GameRoot, if there is one, is shown as the fading
            // notice once the layout exists.
            string note = root.ConsumeNotice();
            if (!string.IsNullOrEmpty(note)) { ShowNotice(parent, note); }
        }

        /// <summary>コインの表示だけを更新する（タイトル全体をつくり直さずに済ませる）。</summary>
        public void RefreshCoins()
        {
            // coinText exists only after BuildCoins, so calls made before that do nothing.
            if (coinText != null) { coinText.text = RarityStyle.Number(SaveStore.Profile.Coins); }
        }

        /// <summary>
        /// Undoes both subscriptions made in Init.
        /// </summary>
        private void OnDestroy()
        {
            DalneLio.Game.Account.AccountClient.WelcomeGranted -= OnWelcomeGranted;
            if (liveOps != null) { liveOps.Changed -= RefreshAccount; }
        }

        private void OnWelcomeGranted(int coins)
        {
            // Unity's bool conversion is false for a destroyed object, so an event arriving after
            // destruction is ignored.
            if (!this) { return; }
            RefreshCoins();
            // The bonus notice is skipped when nothing was granted or when the account sheet is
            // open.
            if (coins > 0 && AccountSheet.Current == null)
            {
                ShowNoticeNow("登録ボーナス +" + coins + " コインを受け取りました");
            }
        }

        private void BuildAccountButton(RectTransform parent)
        {
            // Sits top-left. Both callbacks given to AccountSheet.Show run RefreshAccount, so the
            // label is current however the sheet closes.
            accountButton = UIKit.CreateButton("AccountButton", parent, "",
                new Vector2(-770f, 344f), new Vector2(320f, 52f), Theme.Button,
                () => AccountSheet.Show(root.OverlayRoot, AccountReason.None,
                    () => RefreshAccount(), () => RefreshAccount()), 22);
            accountLabel = UIKit.GetButtonLabel(accountButton);
            accountLabel.supportRichText = false;  // サーバーからの名前を重ねて書けないようにする
            // Red dot at the right end of the button; RefreshAccount decides its visibility
            // through AccountPrompt.ShowTitleBadge.
            accountDot = UIKit.CreateImage("Dot", accountButton.transform, Theme.Danger, Sprites.Circle, false, false);
            UIKit.Place(accountDot.rectTransform, new Vector2(150f, 18f), new Vector2(18f, 18f));
            UIKit.AddOutline(accountDot, Theme.WithAlpha(Color.white, 0.85f), 2f);
            syncText = UIKit.CreateText("SyncStatus", parent, "",
                17, Theme.SubText, new Vector2(-770f, 304f), new Vector2(320f, 26f),
                TextAnchor.MiddleCenter, FontStyle.Normal);
            // Lets clicks pass through the status text.
            syncText.raycastTarget = false;
            // First paint of the label, dot, sync line and coins.
            RefreshAccount();
        }

        /// <summary>もどってくるたびに呼ばれる。サインインの手続きがそのまま画面へ戻ってきたとき、
        /// 画面が古い状態を見せ続けないように作り直す。</summary>
        public void RefreshAccount()
        {
            // Unity's == null is true for a destroyed object, and accountButton is null until
            // BuildAccountButton runs; both can happen because this is also called from
            // LiveOpsClient.Changed and sheet callbacks.
            if (this == null || accountButton == null) { return; }
            var session = AccountStore.Current;
            bool loggedIn = session != null;
            // The button is hidden only when logged out and AccountClient.CanRegister is false,
            // unless capture mode forces it visible.
            accountButton.gameObject.SetActive(loggedIn || AccountClient.CanRegister || root.IsCaptureMode);
            string label;
            if (loggedIn)
            {
                // The server-supplied name is passed through NetText.SanitizeName with
                // MaxNameLength before display.
                label = "アカウント: " + DalneLio.Core.Net.NetText.SanitizeName(session.name, DalneLio.Core.Net.NetText.MaxNameLength);
            }
            else
            {
                // If WelcomeBonusAmount returns, say, 300, the label reads "登録して +300 コイン"; at 0
                // or below the plain register/login label is used.
                int bonus = AccountSheet.WelcomeBonusAmount();
                label = bonus > 0 ? "登録して +" + bonus + " コイン" : "アカウント登録・ログイン";
            }
            accountLabel.text = label;
            // Logged-out text uses the SSR rarity color, logged-in text uses the normal text
            // color.
            accountLabel.color = loggedIn ? Theme.Text : RarityStyle.SSR;
            accountDot.gameObject.SetActive(AccountPrompt.ShowTitleBadge(loggedIn));
            shownSync = (CloudSaveStatus)(-1);  // 送信状態でも赤の印を使っているので、つくり直したときは描き直す
            RefreshSync();
            // Coins are repainted as well, since login can change them, for example through the
            // welcome grant.
            RefreshCoins();
        }

        /// <summary>
        /// Called every frame from Update; cheap because it returns early unless the status or the
        /// login state changed.
        /// </summary>
        private void RefreshSync()
        {
            if (syncText == null) { return; }
            CloudSaveStatus status = CloudSaveSync.Status;
            bool loggedIn = AccountStore.IsLoggedIn;
            if (status == shownSync && loggedIn == shownLoggedIn) { return; }
            shownSync = status;
            shownLoggedIn = loggedIn;
            string label;
            // ログインしていない人には状態を知らせる場面がない。
            switch (status)
            {
                case CloudSaveStatus.Synced:
                    label = "セーブ: 同期済み";
                    break;
                case CloudSaveStatus.Syncing:
                // Syncing and Unsent show the same text.
                case CloudSaveStatus.Unsent:
                    label = "セーブ: 同期しています…";
                    break;
                case CloudSaveStatus.Offline:
                    label = "セーブ: オフライン（あとで送ります）";
                    break;
                case CloudSaveStatus.Conflict:
                    label = "セーブ: どちらを使うか未選択";
                    break;
                case CloudSaveStatus.Blocked:
                    label = "セーブ: 送信を止めています";
                    break;
                // Any other value, including the -1 marker, gives an empty label.
                default:
                    label = "";
                    break;
            }
            // Logged-out players always see an empty line, whatever the status.
            syncText.text = loggedIn ? label : "";
            // 赤は読み込みの選択待ちと「送っていない」だけ。よく出る「同期しています」まで赤にすると、
            // ふだん遊んでいるあいだじゅう危険そうに見えてしまう。
            syncText.color = status == CloudSaveStatus.Synced ? Theme.HealGreen
                : status == CloudSaveStatus.Offline || status == CloudSaveStatus.Conflict || status == CloudSaveStatus.Blocked ? Theme.Danger
                : Theme.SubText;
        }

        /// <summary>しらせを見せている最中かどうか（更新お知らせと場所を取り合うのを避けるため）。</summary>
        public bool HasNotice => noticeRoot != null;

        /// <summary>しらせを今すぐ見せる。</summary>
        public void ShowNoticeNow(string message)
        {
            // An empty message is ignored and leaves any current notice in place.
            if (string.IsNullOrEmpty(message)) { return; }
            // Only one notice exists at a time: the old one is destroyed, and ShowNotice restarts
            // the fade timer for the new one.
            if (noticeRoot != null) { Destroy(noticeRoot.gameObject); noticeRoot = null; }
            ShowNotice((RectTransform)transform, message);
        }

        /// <summary>指定したタブへ切り替える。範囲外の番号は端のタブに丸める。</summary>
        public void DebugSelectTab(int tab)
        {
            // Clamped to the two tabs, so 5 becomes 1 and -3 becomes 0.
            selectedTab = Mathf.Clamp(tab, 0, TabLabels.Length - 1);
            // Entering the my-deck tab with no chosen slot picks the first valid one; if none is
            // valid the slot stays -1 and RefreshSelection disables the start button.
            if (selectedTab == 1 && selectedMySlot < 0) { selectedMySlot = myValid.IndexOf(true); }
            RefreshSelection();
        }

        private static int IndexOfDeck(string id)
        {
            // Linear search over the presets; returns 0 when nothing matches, including for a null
            // id.
            for (int i = 0; i < DeckPresets.All.Count; i++)
            {
                if (DeckPresets.All[i].Id == id) { return i; }
            }
            return 0;
        }

        /// <summary>タイトルの背景演出：画面いっぱいに駒をゆったり漂わせる。
        /// 上へ抜けたら下からふたたび現れ、ときどき静かにひるがえる。</summary>
        private void BuildBackground(RectTransform parent)
        {
            var field = UIKit.CreateRect("FloatingDiscs", parent);
            UIKit.Stretch(field);
            // The fixed seed gives the same positions, sizes, speeds, colors and card picks every
            // time the title is built; later flip delays come from UnityEngine.Random and vary.
            var rng = new System.Random(20261108);
            var released = CardDatabase.Released;
            // 18 discs in total.
            for (int i = 0; i < 18; i++)
            {
                // Diameter between 50 and 120.
                float size = 50f + (float)rng.NextDouble() * 70f;
                var rect = UIKit.CreateRect("Disc" + i, field);
                // Start point with x in [-1000, 1000) and y in [-600, 600) around the screen
                // center.
                UIKit.Place(rect,
                    new Vector2((float)rng.NextDouble() * 2000f - 1000f,
                                (float)rng.NextDouble() * 1200f - 600f),
                    new Vector2(size, size));
                // The CanvasGroup dims each disc to 26% opacity and keeps it from catching input,
                // so it never blocks the buttons above it.
                var g = rect.gameObject.AddComponent<CanvasGroup>();
                g.alpha = 0.26f;
                g.blocksRaycasts = false;
                g.interactable = false;

                bool white = rng.Next(2) == 0;
                // 絵柄は発売済みのカードから選ぶ（発売前のカードをお知らせ以外で見せない方針にそろえる）。
                string cardId = released.Count > 0 && rng.Next(4) != 0
                    ? released[rng.Next(released.Count)].Id : null;
                var piece = PieceVisual.Create(rect, Vector2.zero, size, "Piece");
                // Owner 0 is drawn for white discs and 1 otherwise; the flip in Update toggles
                // between them.
                piece.Set(white ? 0 : 1, cardId);

                // Horizontal drift of -12 to 12 and upward speed of 10 to 32 units per second,
                // first flip after 1.5 to 7.5 seconds, spin of -10 to 10 degrees per second.
                discs.Add(new FloatingDisc
                {
                    Rect = rect, Visual = piece, CardId = cardId, Size = size,
                    White = white,
                    Velocity = new Vector2((float)rng.NextDouble() * 24f - 12f,
                                           10f + (float)rng.NextDouble() * 22f),   // 上へゆっくり昇っていく
                    FlipTimer = 1.5f + (float)rng.NextDouble() * 6f,
                    Spin = (float)rng.NextDouble() * 20f - 10f,                    // ときどきゆっくり回る
                });
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            time += dt;
            // The sync line is checked every frame; RefreshSync returns early unless something
            // changed.
            RefreshSync();
            foreach (var d in discs)
            {
                // Simple Euler step: position plus velocity times the frame time.
                var p = d.Rect.anchoredPosition + d.Velocity * dt;
                // 画面の上へ抜けたら、下の画面外から出直す。横に抜けたら反対の横へ。
                if (p.y > 620f) { p = new Vector2(p.x, -620f); }
                // The wrap limits of ±620 and ±1040 lie just outside the spawn ranges of ±600 and
                // ±1000; only the top edge is checked vertically because the y velocity is always
                // positive.
                if (p.x > 1040f) { p.x = -1040f; }
                if (p.x < -1040f) { p.x = 1040f; }
                d.Rect.anchoredPosition = p;
                // The angle is set from total time times Spin, so a disc with Spin 10 is at 50
                // degrees after 5 seconds.
                d.Rect.localRotation = Quaternion.Euler(0f, 0f, time * d.Spin);

                // Flip state machine: FlipProgress below zero means waiting while FlipTimer counts
                // down; setting it to 0 starts a flip.
                if (d.FlipProgress < 0f)
                {
                    d.FlipTimer -= dt;
                    if (d.FlipTimer <= 0f) { d.FlipProgress = 0f; }
                    d.Rect.localScale = Vector3.one;
                }
                else
                {
                    float before = d.FlipProgress;
                    // A full flip takes 0.6 seconds.
                    d.FlipProgress += dt / 0.6f;
                    // The color swaps exactly once, on the frame the progress crosses 0.5, which
                    // is when the disc is at its thinnest.
                    if (before < 0.5f && d.FlipProgress >= 0.5f)
                    {
                        d.White = !d.White;
                        d.Visual.Set(d.White ? 0 : 1, d.CardId);
                    }
                    // The width follows |cos(progress·π)|: 1 at the start, 0 at the halfway point,
                    // 1 again at the end; at progress 0.25 the scale is about 0.71.
                    float width = Mathf.Abs(Mathf.Cos(Mathf.Clamp01(d.FlipProgress) * Mathf.PI));
                    // The floor of 0.02 keeps the x scale from reaching zero at the midpoint.
                    d.Rect.localScale = new Vector3(Mathf.Max(0.02f, width), 1f, 1f);
                    if (d.FlipProgress >= 1f)
                    {
                        // Back to waiting, with the next flip 3 to 9 seconds later.
                        d.FlipProgress = -1f;
                        d.FlipTimer = 3f + UnityEngine.Random.value * 6f;
                    }
                }
            }
            if (logoRoot != null)
            {
                // The logo moves ±4 units around y = 408 with a period of about 5.2 seconds (2π /
                // 1.2).
                logoRoot.anchoredPosition = new Vector2(0f, 408f + Mathf.Sin(time * 1.2f) * 4f);
            }
            if (noticeRoot != null)
            {
                noticeTime += dt;
                var g = noticeRoot.GetComponent<CanvasGroup>();
                // Fades in over the first 0.25 seconds and out over the last 0.6 before 4.5; for
                // example at 4.2 seconds the alpha is min(1, 0.3 / 0.6) = 0.5.
                g.alpha = Mathf.Clamp01(noticeTime / 0.25f) * Mathf.Clamp01((4.5f - noticeTime) / 0.6f);
                // After 4.5 seconds the notice is removed and HasNotice turns false again.
                if (noticeTime > 4.5f) { Destroy(noticeRoot.gameObject); noticeRoot = null; }
            }
            // Runs after the notice step, so the update band can come back on the same frame the
            // notice is removed.
            RefreshUpdateBand();
            RefreshArtStatus(dt);
            RefreshNewsBadge(false);
            RefreshCampaignCard(false);
        }

        /// <summary>タイトル下端の更新帯。アプリの新しい版の準備が進むあいだは、
        /// ダウンロード・再起動を決めるボタンを持つ帯として見せる。
        /// しらせを出しているあいだは帯をしまう。</summary>
        private void RefreshUpdateBand()
        {
            // The band is destroyed and built again whenever the updater revision or the hidden
            // flag changes; it is never edited in place.
            var updater = AutoUpdater.Instance;
            bool hide = noticeRoot != null;
            int revision = updater != null ? updater.Revision : -1;
            if (revision == updateRevision && hide == updateBandHidden) { return; }
            updateRevision = revision;
            updateBandHidden = hide;
            if (updateBand != null) { Destroy(updateBand.gameObject); updateBand = null; }
            // Nothing is shown while a notice is visible, when there is no updater, or when the
            // band kind is None.
            if (hide || updater == null || updater.BandKind == UpdateBandKind.None) { return; }
            BuildUpdateBand((RectTransform)transform, updater);
        }

        private void BuildUpdateBand(RectTransform parent, AutoUpdater updater)
        {
            // Version text for every message, e.g. BandVersion "1.2.0" gives "v1.2.0".
            string version = "v" + updater.BandVersion;
            string message;
            string actionLabel = null;
            Action onClick = null;
            switch (updater.BandKind)
            {
                case UpdateBandKind.Downloading:
                    // The percentage is frozen in the text, so it only advances when the updater's
                    // revision changes and the band is rebuilt.
                    message = version + " をダウンロードしています（" + updater.ProgressPercent + "%）";
                    break;
                case UpdateBandKind.Ready:
                    message = version + " に更新できます";
                    actionLabel = "再起動して更新";
                    onClick = updater.ApplyAndRestart;
                    break;
                case UpdateBandKind.Installing:
                    // When the version is unknown, a generic "updating" message is shown without
                    // it.
                    message = string.IsNullOrEmpty(updater.BandVersion)
                        ? "更新しています…" : version + " に更新しています…";
                    break;
                case UpdateBandKind.Done:
                    message = version + " に更新しました";
                    break;
                default:  // Failed
                    message = updater.BandMessage;
                    // The Failed band gets an action button only when the updater has a download
                    // page to open.
                    if (updater.HasDownloadPage)
                    {
                        actionLabel = "ダウンロードページ";
                        onClick = updater.OpenDownloadPage;
                    }
                    break;
            }

            // < > が文章に混じると見てくれが壊れるので取り除く。
            message = (message ?? "").Replace("<", "").Replace(">", "");

            updateBand = UIKit.CreateRect("UpdateBand", parent);
            // The band uses the same spot as the notice, (0, -325), which is why RefreshUpdateBand
            // hides it while a notice is visible.
            UIKit.Place(updateBand, new Vector2(0f, -325f), new Vector2(1000f, 48f));
            var bg = UIKit.CreateImage("Bg", updateBand, Theme.WithAlpha(Theme.Background, 0.92f), Sprites.RoundedRect, true, false);
            UIKit.Stretch(bg.rectTransform);
            UIKit.AddOutline(bg, Theme.WithAlpha(Theme.Accent, 0.7f), 2f);
            bool hasAction = actionLabel != null;
            // When there is a button, the text narrows to 720 and moves 120 left to leave room for
            // the button at x 375; otherwise it spans 960.
            var label = UIKit.CreateText("Text", updateBand.transform, "",
                22, Theme.Text, hasAction ? new Vector2(-120f, 0f) : Vector2.zero,
                hasAction ? new Vector2(720f, 44f) : new Vector2(960f, 44f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            // The message is wrapped into the label with the size range 15–22.
            UIKit.FitWrappedText(label, message, 15, 22);

            if (hasAction)
            {
                // Declared before assignment so the click lambda can refer to the button it
                // belongs to.
                Button button = null;
                bool primary = updater.BandKind == UpdateBandKind.Ready;
                button = UIKit.CreateButton("UpdateButton", updateBand, actionLabel, new Vector2(375f, 0f), new Vector2(230f, 40f),
                    primary ? Theme.ButtonPrimary : Theme.Button, () =>
                    {
                        // Only the Ready ("restart and update") button disables itself on click;
                        // the download-page button stays usable.
                        if (primary && button != null) { button.interactable = false; }
                        onClick();
                    }, 22);
            }
        }

        private void BuildLogo(RectTransform parent)
        {
            logoRoot = UIKit.CreateRect("Logo", parent);
            // Update sets this position again every frame for the bob, so only the size set here
            // lasts.
            UIKit.Place(logoRoot, new Vector2(0f, 408f), new Vector2(1200f, 220f));

            // The halo is added first so it draws behind every other logo part.
            var halo = UIKit.CreateImage("Halo", logoRoot, Theme.WithAlpha(Theme.Accent, 0.16f), Sprites.SoftCircle, false, false);
            UIKit.Place(halo.rectTransform, new Vector2(0f, 10f), new Vector2(1100f, 300f));

            var latin = UIKit.CreateText("Latin", logoRoot, "F L I P   C R E S T", 26,
                Theme.WithAlpha(Theme.Accent, 0.9f), new Vector2(0f, 82f), new Vector2(900f, 36f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddShadow(latin, new Color(0f, 0f, 0f, 0.5f), 2f);

            // One disc per side, owner 0 glowing in the Flame color and owner 1 in the Aqua color.
            BuildLogoDisc(logoRoot, new Vector2(-520f, 10f), 0, Element.Flame);
            BuildLogoDisc(logoRoot, new Vector2(520f, 10f), 1, Element.Aqua);

            // The title is added after the discs and draws above them.
            var title = UIKit.CreateText("Title", logoRoot, "フリップ・クレスト", 104,
                Theme.Text, new Vector2(0f, 10f), new Vector2(1000f, 130f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddOutline(title, Theme.WithAlpha(Theme.Accent, 0.85f), 3f);
            UIKit.AddShadow(title, new Color(0f, 0f, 0f, 0.6f), 6f);

            // 装飾ライン（短い線＋金色ひし形）で高級感を出す。
            var lineL = UIKit.CreateImage("LineL", logoRoot, Theme.WithAlpha(Theme.Accent, 0.8f), null, false, false);
            UIKit.Place(lineL.rectTransform, new Vector2(-250f, -62f), new Vector2(380f, 3f));
            var lineR = UIKit.CreateImage("LineR", logoRoot, Theme.WithAlpha(Theme.Accent, 0.8f), null, false, false);
            UIKit.Place(lineR.rectTransform, new Vector2(250f, -62f), new Vector2(380f, 3f));
            var gem = UIKit.CreateImage("Gem", logoRoot, Theme.Accent, null, false, false);
            UIKit.Place(gem.rectTransform, new Vector2(0f, -62f), new Vector2(18f, 18f));
            // A square turned 45 degrees, which draws as a diamond between the two lines.
            gem.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);

            var subtitle = UIKit.CreateText("Subtitle", logoRoot, "リバーシ × キャラクターバトル", 32,
                Theme.SubText, new Vector2(0f, -98f), new Vector2(900f, 44f),
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.AddShadow(subtitle, new Color(0f, 0f, 0f, 0.5f), 2f);
        }

        private static void BuildLogoDisc(RectTransform parent, Vector2 center, int owner, Element element)
        {
            // Three stacked layers: a 170-unit soft glow, a 104-unit dark circle offset by (4, -6)
            // as a shadow, and a 104-unit piece with no card art on top.
            var glow = UIKit.CreateImage("DiscGlow", parent,
                Theme.WithAlpha(Theme.ElementColor(element), 0.45f), Sprites.SoftCircle, false, false);
            UIKit.Place(glow.rectTransform, center, new Vector2(170f, 170f));
            var shadow = UIKit.CreateImage("DiscShadow", parent, new Color(0f, 0f, 0f, 0.45f), Sprites.Circle, false, false);
            UIKit.Place(shadow.rectTransform, center + new Vector2(4f, -6f), new Vector2(104f, 104f));
            PieceVisual.Create(parent, center, 104f, "Disc").Set(owner, null);
        }

        /// <summary>おためし / マイデッキ をタブで切り替えて、横並びのミニデッキカードから選ぶ。
        /// マイデッキが1つもなければ誘導カードを出す（タイトルからマイデッキを組めるようにする）。</summary>
        private void BuildDeckSelection(RectTransform parent)
        {
            var label = UIKit.CreateText("DeckLabel", parent, "デッキを選ぶ", 30,
                Theme.Accent, new Vector2(-400f, 262f), new Vector2(260f, 44f),
                TextAnchor.MiddleRight, FontStyle.Bold);
            UIKit.AddShadow(label, new Color(0f, 0f, 0f, 0.5f), 2f);

            for (int t = 0; t < TabLabels.Length; t++)
            {
                // The loop variable is copied because a C# for-loop variable captured by a lambda
                // is shared between iterations; without the copy every tab would select the last
                // index.
                int index = t;
                var tab = UIKit.CreateButton("Tab" + t, parent, TabLabels[t],
                    new Vector2(-150f + t * 230f, 262f), new Vector2(214f, 54f), Theme.Button,
                    () => { selectedTab = index; RefreshSelection(); }, 26);
                tabButtons.Add(tab);
            }
            tabHint = UIKit.CreateText("TabHint", parent, "", 20, Theme.SubText,
                new Vector2(560f, 262f), new Vector2(560f, 40f), TextAnchor.MiddleLeft, FontStyle.Normal);

            // Both roots stretch over the whole screen; RefreshSelection makes only the current
            // tab's root active.
            trialRoot = UIKit.CreateRect("TrialDecks", parent);
            UIKit.Stretch(trialRoot);
            myRoot = UIKit.CreateRect("MyDecks", parent);
            UIKit.Stretch(myRoot);

            var decks = DeckPresets.All;
            float step = 460f;
            // Centers the row: with 3 decks the start is -460, giving -460, 0 and 460.
            float startX = -(decks.Count - 1) * step / 2f;
            for (int i = 0; i < decks.Count; i++)
            {
                int index = i;
                var panel = CreateDeckPanel(trialRoot, "Deck_" + decks[i].Id,
                    new Vector2(startX + i * step, PanelY), () => { selectedDeck = index; RefreshSelection(); });
                // Trial panels show the preset's own description in the sub-text color.
                FillDeckPanel(panel, decks[i], decks[i].Description, Theme.SubText);
                deckPanels.Add(panel);
            }

            // Fills myPanels and myValid, which Init reads right after this builds.
            BuildMyDeckPanels();
        }

        /// <summary>マイデッキ（最大3）の枠を並べる。空いた枠には作成の誘導を出す。</summary>
        private void BuildMyDeckPanels()
        {
            var profile = SaveStore.Profile;
            // The number of slots is always MaxMyDecks, however many decks are saved.
            int slots = PlayerProfile.MaxMyDecks;
            float step = 460f;
            float startX = -(slots - 1) * step / 2f;
            for (int slot = 0; slot < slots; slot++)
            {
                Vector2 center = new Vector2(startX + slot * step, PanelY);
                // Only the first empty slot, the one whose index equals the number of saved decks,
                // gets a create button; with 1 saved deck and 3 slots, slot 1 can be created and
                // slot 2 cannot.
                if (profile.Decks == null || slot >= profile.Decks.Count)
                {
                    BuildEmptySlot(myRoot, center, slot, slot == (profile.Decks == null ? 0 : profile.Decks.Count));
                    // null and false keep both lists aligned with slot numbers for the empty slot.
                    myPanels.Add(null);
                    myValid.Add(false);
                    continue;
                }
                MyDeck deck = profile.Decks[slot];
                // Validation happens only here, so myValid reflects the profile as it was when the
                // screen was built.
                DeckValidation check = DeckRules.Validate(deck, profile);
                bool valid = check.IsValid;
                // The first message is captured for the click handler of this slot.
                string reason = check.FirstMessage;
                int index = slot;
                var panel = CreateDeckPanel(myRoot, "MyDeck" + slot, center, () =>
                {
                    // Clicking an unusable deck shows its reason in the footer and leaves the
                    // selection as it was.
                    if (!myValid[index]) { ShowFooter("<color=#EF5466>このデッキは使えません：" + reason + "</color>"); return; }
                    selectedMySlot = index;
                    RefreshSelection();
                });
                // The empty-slot hint and the footer still write the deck size as 16 in their text.
                string status = valid
                    ? "<color=#4ADE80>● 対戦に使えます</color>　" + deck.Cards.Count + " / " + DeckRules.DeckSize + "枚"
                    : "<color=#EF5466>● 対戦に使えません</color>\n" + check.FirstMessage;
                // A deck with cards gets the full preview built through ToDeckDefinition with that
                // slot's id; a deck without cards gets only its name band, a "no cards" line and
                // the status text.
                if (deck.Cards != null && deck.Cards.Count > 0)
                {
                    FillDeckPanel(panel, DeckRules.ToDeckDefinition(deck, DeckRules.MyDeckId(slot)), status, Theme.Text);
                }
                else
                {
                    // An unnamed deck falls back to the label "マイデッキ".
                    SetPanelBand(panel, string.IsNullOrEmpty(deck.Name) ? "マイデッキ" : deck.Name, Theme.PanelBorder);
                    UIKit.CreateText("Empty", panel.Content, "カードが入っていません", 24, Theme.SubText,
                        new Vector2(0f, PanelGap), new Vector2(380f, 60f), TextAnchor.MiddleCenter, FontStyle.Bold);
                    UIKit.CreateText("Status", panel.Content, status, 19, Theme.Text,
                        new Vector2(0f, -126f), new Vector2(384f, 56f), TextAnchor.UpperLeft, FontStyle.Normal);
                }
                // The dim overlay is added after the preview so it covers it, but before the edit
                // button, which stays on top and bright.
                if (!valid)
                {
                    var dim = UIKit.CreateImage("Dim", panel.Content, Theme.WithAlpha(Theme.Background, 0.45f), Sprites.RoundedRect, true, false);
                    UIKit.Stretch(dim.rectTransform);
                }
                // Opens the deck editor on this slot, usable or not.
                UIKit.CreateButton("Edit", panel.Content, "編集", new Vector2(150f, -172f),
                    new Vector2(96f, 40f), Theme.Button, () => root.ShowDeckEdit(index), 20);
                myPanels.Add(panel);
                myValid.Add(valid);
            }
        }

        private void BuildEmptySlot(RectTransform parent, Vector2 center, int slot, bool creatable)
        {
            // Plain panel rather than a TitleDeckPanel, so empty slots cannot be selected; that is
            // why myPanels holds null for them.
            var card = UIKit.CreatePanel("EmptySlot" + slot, parent, center, new Vector2(PanelW, PanelH),
                Theme.WithAlpha(Theme.Panel, 0.55f), false);
            UIKit.AddOutline(card, Theme.WithAlpha(Theme.PanelBorder, 0.9f), 2f);
            UIKit.CreateText("Label", card.transform, "空きスロット", 28,
                Theme.SubText, new Vector2(0f, 70f), new Vector2(380f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.CreateText("Hint", card.transform, "持っているキャラで\n16枚のデッキを組もう", 22,
                Theme.SubText, new Vector2(0f, 0f), new Vector2(360f, 80f), TextAnchor.MiddleCenter, FontStyle.Normal);
            if (creatable)
            {
                UIKit.CreateButton("Create", card.transform, "＋ デッキを作る", new Vector2(0f, -100f),
                    new Vector2(260f, 66f), Theme.ButtonPrimary, () => root.ShowDeckEdit(slot), 26);
            }
        }

        /// <summary>
        /// タイトルのデッキ選択枠を作る。選択中は枠（Frame）と「選択中」の札を出し、
        /// 中身（Content）を少し持ち上げる（SetPanelSelected）。
        /// </summary>
        private TitleDeckPanel CreateDeckPanel(RectTransform parent, string name, Vector2 center, Action onClick)
        {
            // Layout is card → Content → Frame, Body and badge; SetPanelSelected moves Content, so
            // the frame, body and badge rise together.
            var card = UIKit.CreateRect(name, parent);
            UIKit.Place(card, center, new Vector2(PanelW, PanelH));
            var panel = card.gameObject.AddComponent<TitleDeckPanel>();
            // The handler is stored on the panel so FillDeckPanel can give the same action to the
            // card preview.
            panel.OnClick = onClick;

            panel.Content = UIKit.CreateRect("Content", card);
            UIKit.Stretch(panel.Content);

            // The frame extends 6 units past every edge and is created before Body, so Body covers
            // its middle and only a border ring shows when the frame is enabled.
            panel.Frame = UIKit.CreateImage("Frame", panel.Content, Theme.Accent, Sprites.RoundedRect, true, false);
            UIKit.Stretch(panel.Frame.rectTransform, -6f, -6f, -6f, -6f);
            panel.Body = UIKit.CreateImage("Body", panel.Content, Theme.Panel, Sprites.RoundedRect, true, true);
            UIKit.Stretch(panel.Body.rectTransform);

            // 「選択中」の看板（こっちは枠あり/なしを動かさず、点灯させるだけ）
            var badge = UIKit.CreatePanel("SelectedBadge", panel.Content, new Vector2(156f, 206f), new Vector2(92f, 30f), Theme.Accent, false);
            var badgeText = UIKit.CreateText("Text", badge.transform, "選択中", 18, Theme.Background,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(badgeText.rectTransform);
            // SetPanelSelected shows and hides this object; SetPanelBand and FillDeckPanel move it
            // to the front after adding their layers.
            panel.CheckMark = badge.gameObject;
            return panel;
        }

        /// <summary>デッキ名の帯を枠の上端に置く。</summary>
        private static void SetPanelBand(TitleDeckPanel panel, string title, Color color)
        {
            var band = UIKit.CreateImage("Band", panel.Content, color, Sprites.RoundedRect, true, false);
            // Name band near the top edge, 404 wide inside the 420-wide panel.
            UIKit.Place(band.rectTransform, new Vector2(0f, 168f), new Vector2(404f, 52f));
            var label = UIKit.CreateText("Name", band.transform, title, 30, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(label.rectTransform, 10f, 0f, 10f, 0f);
            UIKit.AddShadow(label, new Color(0f, 0f, 0f, 0.45f), 2f);
            panel.CheckMark.transform.SetAsLastSibling(); // 「選択中」は帯より手前に出す
        }

        /// <summary>デッキ枠に、ミニデッキのカード・帯・説明・構成の棒グラフを重ねる。</summary>
        private static void FillDeckPanel(TitleDeckPanel panel, DeckDefinition deck, string description, Color descColor)
        {
            var leader = deck.Leader;
            // The band color comes from the leader card's element.
            SetPanelBand(panel, deck.Name, Theme.ElementColor(leader.Element));

            // Leader card preview at 82% scale on the left; clicks on it run the panel's own
            // handler.
            var preview = CardView.Create(panel.Content, new Vector2(-98f, 34f), 0.82f);
            preview.SetCard(leader, true);
            preview.OnClick = panel.OnClick;

            UIKit.CreateText("LeaderLabel", panel.Content, "旗印スキル", 18, Theme.Accent,
                new Vector2(102f, 116f), new Vector2(190f, 26f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(UIKit.CreateText("LeaderName", panel.Content, leader.Name, 20, Theme.Text,
                new Vector2(102f, 88f), new Vector2(190f, 28f), TextAnchor.MiddleLeft, FontStyle.Bold), 14, 20);
            UIKit.FitWrappedText(UIKit.CreateText("LeaderSkill", panel.Content, "", 18,
                Theme.Text, new Vector2(102f, 32f), new Vector2(190f, 82f), TextAnchor.UpperLeft, FontStyle.Normal),
                leader.LeaderSkill != null ? leader.LeaderSkill.Describe() : "なし", 14, 18);

            BuildElementBar(panel.Content, deck, new Vector2(102f, -42f), new Vector2(190f, 46f));
            UIKit.FitWrappedText(UIKit.CreateText("Description", panel.Content, "", 19, descColor,
                new Vector2(0f, -150f), new Vector2(384f, 64f), TextAnchor.UpperLeft, FontStyle.Normal), description, 15, 19);
            panel.CheckMark.transform.SetAsLastSibling(); // 「選択中」を上にする
        }

        private static void BuildElementBar(RectTransform parent, DeckDefinition deck, Vector2 center, Vector2 size)
        {
            // Counts are indexed by the element cast to int; the loop below draws only the values
            // 0 to 2.
            var counts = new int[3];
            foreach (var id in deck.Cards) { counts[(int)CardDatabase.Get(id).Element]++; }
            // At least 1, so an empty deck cannot divide by zero.
            int total = Mathf.Max(1, deck.Cards.Count);
            var bar = UIKit.CreateRect("ElementBar", parent);
            UIKit.Place(bar, center, size);
            UIKit.CreateText("Label", bar, "属性の構成", 16, Theme.SubText,
                new Vector2(0f, 14f), new Vector2(size.x, 20f), TextAnchor.MiddleLeft, FontStyle.Bold);
            var track = UIKit.CreateImage("BarBg", bar, Theme.Background, Sprites.RoundedRect, true, false);
            UIKit.Place(track.rectTransform, new Vector2(0f, -4f), new Vector2(size.x, 12f));
            // x starts at the bar's left edge and moves right by each segment's width.
            float x = -size.x / 2f;
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                if (counts[i] == 0) { continue; }
                // With a 190-wide bar and 16 cards split 8/5/3, the segments are 95, 59.375 and
                // 35.625 wide.
                float segment = size.x * counts[i] / total;
                var seg = UIKit.CreateImage("Seg" + i, bar, Theme.ElementColor((Element)i), null, false, false);
                // Each segment is drawn 2 units shorter to leave a gap, but never narrower than 2.
                UIKit.Place(seg.rectTransform, new Vector2(x + segment / 2f, -4f), new Vector2(Mathf.Max(2f, segment - 2f), 10f));
                x += segment;
                // Elements with zero cards are missing from both the bar and the legend; the
                // remaining legend items are colored name+count pairs separated by two spaces.
                if (sb.Length > 0) { sb.Append("  "); }
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(Theme.ElementColor((Element)i)))
                  .Append(">").Append(ElementRules.JapaneseName((Element)i)).Append(counts[i]).Append("</color>");
            }
            UIKit.CreateText("Counts", bar, sb.ToString(), 17, Theme.Text,
                new Vector2(0f, -24f), new Vector2(size.x, 22f), TextAnchor.MiddleLeft, FontStyle.Bold);
        }

        private void BuildOptions(RectTransform parent)
        {
            // Button index i is cast to Difficulty, and RefreshSelection lights the button whose
            // index equals (int)selectedDifficulty, so the label order here must match the enum's
            // numbering.
            BuildOptionGroup(parent, "難易度",
                new Vector2(-420f, -250f), new[] { DifficultyNames.JapaneseName(Difficulty.Easy), DifficultyNames.JapaneseName(Difficulty.Normal), DifficultyNames.JapaneseName(Difficulty.Hard) },
                difficultyButtons, i => { selectedDifficulty = (Difficulty)i; RefreshSelection(); });
            BuildOptionGroup(parent, "手番",
                new Vector2(420f, -250f), FirstPlayerLabels, firstPlayerButtons, i => { selectedFirst = FirstPlayerValues[i]; RefreshSelection(); });
        }

        /// <summary>
        /// Parallel to FirstPlayerLabels: button i stores FirstPlayerValues[i] in selectedFirst,
        /// and RefreshSelection lights the button whose value matches.
        /// </summary>
        private static readonly int[] FirstPlayerValues = { 0, 1, -1 };
        private static readonly string[] FirstPlayerLabels = { "先攻", "後攻", "ランダム" };

        /// <summary>
        /// Buttons sit at x = -95 + 170·i, so three options land at -95, 75 and 245 inside the
        /// 700-wide group.
        /// </summary>
        private static void BuildOptionGroup(RectTransform parent, string label, Vector2 center,
            string[] options, List<Button> buttons, Action<int> onSelect)
        {
            var group = UIKit.CreatePanel("Group_" + label, parent, center, new Vector2(700f, 92f),
                Theme.WithAlpha(Theme.Panel, 0.9f), false);
            UIKit.CreateText("Label", group.transform, label, 26, Theme.Accent,
                new Vector2(-270f, 0f), new Vector2(130f, 60f), TextAnchor.MiddleCenter, FontStyle.Bold);
            // Each button reports only its index; the caller's onSelect turns it into a value.
            for (int i = 0; i < options.Length; i++)
            {
                int index = i;
                var b = UIKit.CreateButton("Option" + i, group.transform, options[i],
                    new Vector2(-95f + i * 170f, 0f), new Vector2(158f, 62f), Theme.Button,
                    () => onSelect(index), 26);
                buttons.Add(b);
            }
        }

        private void BuildButtons(RectTransform parent)
        {
            UIKit.CreateButton("RulesButton", parent, "ルール", new Vector2(-850f, 486f),
                new Vector2(160f, 62f), Theme.Button, () => RulesOverlay.Show(root.OverlayRoot), 26);
            UIKit.CreateButton("GalleryButton", parent, "駒図鑑", new Vector2(-680f, 486f),
                new Vector2(160f, 62f), Theme.Button, () => root.ShowGallery(), 26);
            UIKit.CreateButton("SettingsButton", parent, "設定", new Vector2(-850f, 414f),
                new Vector2(160f, 56f), Theme.Button, () => SettingsOverlay.Show(root.OverlayRoot), 24);
            UIKit.CreateButton("FeedbackButton", parent, "要望", new Vector2(-685f, 414f),
                new Vector2(150f, 56f), Theme.Button, () => FeedbackOverlay.Show(root.OverlayRoot), 24);

            // 真ん中下＝メインの対戦開始。左右にストーリー・オンライン・ガチャ・デッキ編集を並べる。
            var story = UIKit.CreateButton("StoryButton", parent, "ストーリー", new Vector2(-700f, -405f),
                new Vector2(220f, 80f), StoryButtonColor, () => { TutorialDirector.Signal("title.story"); root.ShowStory(null); }, 28);
            UIKit.AddOutline(story.targetGraphic, Theme.WithAlpha(Theme.Accent, 0.55f), 2f);
            var online = UIKit.CreateButton("OnlineButton", parent, "オンライン", new Vector2(-450f, -405f),
                new Vector2(220f, 80f), OnlineButtonColor, () => root.ShowOnline(), 28);
            UIKit.AddOutline(online.targetGraphic, Theme.WithAlpha(Theme.CpuEdge, 0.8f), 2f);
            // チュートリアル対戦が待っているときは「はじめる」と表示する。
            bool tutorial = TutorialDirector.WantsTutorialBattle;
            // The label is chosen once at build time from WantsTutorialBattle; StartBattle checks
            // the flag again on click.
            startButton = UIKit.CreateButton("StartButton", parent, tutorial ? "はじめる" : "対戦開始",
                new Vector2(0f, -405f), new Vector2(400f, 104f), Theme.ButtonPrimary, StartBattle, 42);
            UIKit.AddOutline(startButton.targetGraphic, Theme.WithAlpha(Theme.Accent, 0.9f), 3f);
            var gacha = UIKit.CreateButton("GachaButton", parent, "ガチャ", new Vector2(450f, -405f),
                new Vector2(220f, 80f), Theme.Hex("#7A4FC2"), () => { TutorialDirector.Signal("title.gacha"); root.ShowGacha(); }, 30);
            UIKit.AddOutline(gacha.targetGraphic, Theme.WithAlpha(RarityStyle.SSR, 0.8f), 2f);
            var deckButton = UIKit.CreateButton("DeckEditButton", parent, "デッキ編集", new Vector2(700f, -405f),
                new Vector2(220f, 80f), Theme.Button, () => { TutorialDirector.Signal("title.deck"); root.ShowDeckEdit(selectedTab == 1 ? selectedMySlot : -1); }, 28);
            // Registers the four main buttons under string keys, with this screen as owner, so the
            // tutorial can find them.
            TutorialTargets.Register(this, "title.start", startButton);
            TutorialTargets.Register(this, "title.story", story);
            TutorialTargets.Register(this, "title.gacha", gacha);
            TutorialTargets.Register(this, "title.deck", deckButton);

            // 補足は1行に収める
            footer = UIKit.CreateText("Footer", parent, FooterDefault,
                20, Theme.SubText, new Vector2(0f, -500f), new Vector2(1400f, 30f), TextAnchor.MiddleCenter, FontStyle.Normal);
            // バージョン番号（右下）。お客様が「どれで遊んでいるか」を伝えやすいように。
            UIKit.CreateText("Version", parent, BuildInfo.Label,
                18, Theme.WithAlpha(Theme.SubText, 0.75f), new Vector2(850f, -515f), new Vector2(200f, 26f),
                TextAnchor.MiddleRight, FontStyle.Normal).raycastTarget = false;
            artStatus = UIKit.CreateText("ArtStatus", parent, "",
                16, Theme.WithAlpha(Theme.SubText, 0.75f), new Vector2(760f, -490f), new Vector2(380f, 24f),
                TextAnchor.MiddleRight, FontStyle.Normal);
            // The art status text does not catch clicks.
            artStatus.raycastTarget = false;
            // Passing 1 second takes the timer below zero so the first text is shown at once.
            RefreshArtStatus(1f);
        }

        /// <summary>ダウンロード中の絵の数をバージョン表記の横に添える。届き終わると消えている。</summary>
        private void RefreshArtStatus(float dt)
        {
            // Reads the downloader's text at most four times a second.
            if (artStatus == null) { return; }
            artStatusTimer -= dt;
            if (artStatusTimer > 0f) { return; }
            artStatusTimer = 0.25f;
            string text = ArtDownloader.Instance != null ? ArtDownloader.Instance.StatusText : "";
            // The text is assigned only when it changed.
            if (artStatus.text != text) { artStatus.text = text; }
        }

        private void ShowFooter(string message)
        {
            if (footer != null)
            {
                // A null or empty message restores the default hint, which also clears an earlier
                // red warning.
                footer.text = string.IsNullOrEmpty(message) ? FooterDefault : message;
            }
        }

        private void BuildCoins(RectTransform parent)
        {
            // Coin counter in the top-right; RefreshCoins updates only its text.
            coinText = RarityStyle.CreateCounter(parent, "Coins", true, new Vector2(790f, 490f), new Vector2(260f, 60f));
            coinText.text = RarityStyle.Number(SaveStore.Profile.Coins);
            UIKit.CreateText("CoinLabel", parent, "所持コイン", 18, Theme.SubText,
                new Vector2(790f, 446f), new Vector2(260f, 26f), TextAnchor.MiddleCenter, FontStyle.Normal);
        }

        /// <summary>「おしらせ」ボタンと、未読の数を示す小さな赤い丸。</summary>
        private void BuildNewsButton(RectTransform parent)
        {
            UIKit.CreateButton("NewsButton", parent, "おしらせ",
                new Vector2(790f, 376f), new Vector2(220f, 60f), Theme.Button,
                () => OpenNews(null), 26);
            // Badge at (892, 402), over the top-right corner of the button, whose right edge is at
            // x 900 and top at y 406.
            var badge = UIKit.CreateImage("NewsBadge", parent, Theme.Danger, Sprites.Circle, false, false);
            UIKit.Place(badge.rectTransform, new Vector2(892f, 402f), new Vector2(36f, 36f));
            UIKit.AddOutline(badge, Theme.WithAlpha(Color.white, 0.85f), 2f);
            newsBadgeText = UIKit.CreateText("Count", badge.transform, "", 20,
                Color.white, Vector2.zero, new Vector2(36f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
            newsBadge = badge.gameObject;
            newsBadge.SetActive(false); // 未読のお知らせが無いあいだは出さない
            // Forced so the badge is correct as soon as the screen appears.
            RefreshNewsBadge(true);
        }

        /// <summary>おしらせボタンの下の「開催中」キャンペーンカード。1秒ごとに状態を確かめ、
        /// 変わったときだけ作り直す。</summary>
        private void RefreshCampaignCard(bool force)
        {
            // Unscaled time keeps the check running when time scale is zero; a forced call ignores
            // the timer and still resets it to 1.
            campaignCheckTimer -= Time.unscaledDeltaTime;
            if (!force && campaignCheckTimer > 0f) { return; }
            campaignCheckTimer = 1f;
            CampaignState state = CampaignFeed.State();
            int claimRevision = root.CampaignClaimRevision;
            // Rebuilt only when CampaignState's == comparison says the state differs from the one
            // shown, or the claim revision moved.
            if (!force && state == campaignShown && claimRevision == campaignClaimRevision) { return; }
            campaignShown = state;
            campaignClaimRevision = claimRevision;
            // The old card is removed before the state is checked for active campaigns, so an
            // ended campaign takes its card with it.
            if (campaignCard != null) { Destroy(campaignCard.gameObject); campaignCard = null; }
            if (state.Active.Count == 0) { return; } // 開催中が無ければカードも出さない
            var parent = (RectTransform)transform;
            var card = UIKit.CreatePanel("CampaignCard", parent, new Vector2(775f, 298f), new Vector2(320f, 62f),
                Theme.Hex("#5B2A86"), true);
            UIKit.AddOutline(card, Theme.WithAlpha(RarityStyle.SSR, 0.8f), 2f);
            campaignCard = card.rectTransform;
            // The whole card acts as a button and plays the button sound before opening the
            // campaign window.
            var button = card.gameObject.AddComponent<Button>();
            button.targetGraphic = card;
            button.onClick.AddListener(() => { Audio.Sfx.Play(Audio.SfxId.Button); OpenCampaigns(); });
            var tag = UIKit.CreatePanel("Tag", card.transform, new Vector2(-112f, 0f), new Vector2(80f, 30f), RarityStyle.SSR, false);
            tag.raycastTarget = false;
            UIKit.Stretch(UIKit.CreateText("Text", tag.transform, "開催中", 17, Theme.Background,
                TextAnchor.MiddleCenter, FontStyle.Bold).rectTransform);
            var shown = state.Active[0];
            // With 3 active campaigns the first title is followed by "（ほか 2 件）".
            string extra = state.Active.Count > 1 ? "（ほか " + (state.Active.Count - 1) + " 件）" : "";
            var name = UIKit.CreateText("Name", card.transform, "", 20,
                Theme.Text, new Vector2(40f, 0f), new Vector2(214f, 54f), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Rich text is off so tags inside campaign titles are shown as plain characters.
            name.supportRichText = false;
            UIKit.FitWrappedText(name, shown.title + extra, 13, 20);
            bool claimable = false;
            // The red dot appears if at least one active campaign can be claimed by the current
            // profile.
            foreach (var item in state.Active)
            {
                if (Campaigns.CanClaim(SaveStore.Profile, state, item.id)) { claimable = true; }
            }
            if (claimable)
            {
                var dot = UIKit.CreateImage("Claimable", card.transform, Theme.Danger, Sprites.Circle, false, false);
                UIKit.Place(dot.rectTransform, new Vector2(152f, 24f), new Vector2(22f, 22f));
                UIKit.AddOutline(dot, Theme.WithAlpha(Color.white, 0.85f), 2f);
            }
        }

        /// <summary>開催中のキャンペーンの窓を開く（カードとおしらせの両方から呼ぶ）。</summary>
        public GameObject OpenCampaigns()
        {
            // Claims go through root.ClaimCampaign; a changed CampaignClaimRevision then rebuilds
            // the card within one second.
            return CampaignOverlay.Show(root.OverlayRoot, CampaignFeed.State(), id => root.ClaimCampaign(id));
        }

        /// <summary>おしらせの一覧を開く。</summary>
        public GameObject OpenNews(string selectId)
        {
            var live = LiveOpsClient.Instance;
            // Message for an empty list: no live-ops client, live ops off, or data already loaded
            // gives "no news"; Loading gives "loading"; any other state asks the player to
            // connect.
            string empty = live == null || live.State == LiveOpsState.Off || live.Data != null
                ? "いまはおしらせがありません"
                : live.State == LiveOpsState.Loading ? "読み込んでいます…"
                : "サーバーにつながると、おしらせを読めます";
            var window = NewsOverlay.Show(root.OverlayRoot, NewsFeed.Current(), empty, !root.IsCaptureMode, selectId);
            RefreshNewsBadge(true); // 一覧を開いただけで既読になり、バッジが消える
            return window;
        }

        private void RefreshNewsBadge(bool force)
        {
            if (newsBadge == null) { return; }
            var live = LiveOpsClient.Instance;
            // -1 stands for a missing LiveOpsClient.
            int liveRevision = live != null ? live.Revision : -1;
            newsCheckTimer -= Time.unscaledDeltaTime;
            // Skips only when neither revision changed and the one-second timer is still running,
            // so the unread count is recomputed at least once a second.
            if (!force && liveRevision == newsLiveRevision && NewsFeed.ReadRevision == newsReadRevision
                && newsCheckTimer > 0f) { return; } // 動きの変化がなければ調べ直さない
            newsLiveRevision = liveRevision;
            newsReadRevision = NewsFeed.ReadRevision;
            newsCheckTimer = 1f;
            int unread = NewsFeed.UnreadCount(NewsFeed.Current());
            newsBadge.SetActive(unread > 0);
            // Counts above 9 show as "9+", e.g. 12 unread gives "9+".
            newsBadgeText.text = unread > 9 ? "9+" : unread.ToString();
        }

        private void ShowNotice(RectTransform parent, string message)
        {
            // Same spot as the update band at (0, -325); RefreshUpdateBand hides the band while
            // this exists.
            noticeRoot = UIKit.CreateRect("Notice", parent);
            UIKit.Place(noticeRoot, new Vector2(0f, -325f), new Vector2(760f, 44f));
            var group = noticeRoot.gameObject.AddComponent<CanvasGroup>();
            // Starts invisible so Update can fade it in; it never catches clicks.
            group.alpha = 0f; group.blocksRaycasts = false;
            var bg = UIKit.CreateImage("Bg", noticeRoot, Theme.WithAlpha(Theme.Background, 0.92f), Sprites.RoundedRect, true, false);
            UIKit.Stretch(bg.rectTransform);
            UIKit.AddOutline(bg, Theme.WithAlpha(Theme.Accent, 0.7f), 2f);
            var text = UIKit.CreateText("Text", noticeRoot, message, 24, Theme.Text,
                TextAnchor.MiddleCenter, FontStyle.Bold);
            // 12 units of side padding keep the text off the rounded edges.
            UIKit.Stretch(text.rectTransform, 12f, 0f, 12f, 0f);
            noticeTime = 0f;
        }

        private void StartBattle()
        {
            // A pending tutorial battle skips all deck and option choices.
            if (TutorialDirector.WantsTutorialBattle)
            {
                TutorialDirector.Signal("title.start");
                root.StartTutorialBattle(false);
                return;
            }
            // Works on a Clone() of the last setup, or a fresh one, so the object held by root is
            // not edited directly.
            BattleSetup setup = root.LastCpuSetup != null ? root.LastCpuSetup.Clone() : new BattleSetup();
            // Clears everything tied to story, online, custom CPU decks or tutorials that the last
            // battle may have set, so the result is a plain CPU battle.
            setup.PlayerDeck = null;
            setup.MyDeckSlot = -1;
            setup.StoryStageId = null;
            setup.CpuDeck = null;
            setup.CpuName = null;
            setup.CpuHpPercent = 100;
            setup.Online = null;
            setup.Tutorial = false;
            setup.TutorialReplay = false;
            if (selectedTab == 1)
            {
                var profile = SaveStore.Profile;
                // The slot is checked again at start time; if no usable deck can be built from the
                // profile, a warning goes to the footer and no battle starts.
                if (selectedMySlot < 0 || profile.Decks == null || selectedMySlot >= profile.Decks.Count
                    || !DeckRules.TryBuildFromProfile(profile, selectedMySlot, out DeckDefinition mine, out _))
                { ShowFooter("<color=#EF5466>使えるマイデッキを選んでください</color>"); return; }
                setup.PlayerDeck = mine;
                setup.MyDeckSlot = selectedMySlot;
                setup.PlayerDeckId = mine.Id;
            }
            else
            {
                // Trial battles pass only the preset id; PlayerDeck stays null.
                setup.PlayerDeckId = DeckPresets.All[selectedDeck].Id;
            }
            setup.CpuDeckId = null; // ランダム出題
            setup.Difficulty = selectedDifficulty;
            setup.FirstPlayer = selectedFirst;
            setup.Seed = 0; // 毎回ちがう乱数で始める
            setup.PlayerIsAI = false;
            // Normal battle speed with the player in control.
            setup.Speed = 1f;
            root.StartBattle(setup);
        }

        private void RefreshSelection()
        {
            // The one place that paints selection state; every selection change ends here.
            trialRoot.gameObject.SetActive(selectedTab == 0);
            myRoot.gameObject.SetActive(selectedTab == 1);
            for (int i = 0; i < tabButtons.Count; i++) { SetToggle(tabButtons[i], i == selectedTab); }

            for (int i = 0; i < deckPanels.Count; i++) { SetPanelSelected(deckPanels[i], i == selectedDeck); }
            for (int i = 0; i < myPanels.Count; i++)
            {
                // Empty slots have null entries and are skipped.
                if (myPanels[i] != null) { SetPanelSelected(myPanels[i], i == selectedMySlot); }
            }

            // The trial tab can always start; the my-deck tab needs a chosen slot inside myValid
            // that is marked valid.
            bool canStart = selectedTab == 0 || (selectedMySlot >= 0 && selectedMySlot < myValid.Count && myValid[selectedMySlot]);
            if (startButton != null) { startButton.interactable = canStart; }
            if (selectedTab == 0)
            {
                tabHint.text = "いつでも使えるお試し用のデッキ";
            }
            else
            {
                int mine = SaveStore.Profile.Decks == null ? 0 : SaveStore.Profile.Decks.Count;
                // With 2 saved decks and 3 slots the hint reads "自分で組んだデッキ（2 / 3）".
                tabHint.text = mine == 0 ? "まだマイデッキがありません" : "自分で組んだデッキ（" + mine + " / " + PlayerProfile.MaxMyDecks + "）";
            }
            // The red warning shows only on the my-deck tab when nothing can start; in every other
            // case the default hint returns, replacing any earlier error.
            ShowFooter(selectedTab == 1 && !canStart ? "<color=#EF5466>使えるマイデッキがありません。デッキ編集で16枚そろえよう</color>" : null);

            for (int i = 0; i < difficultyButtons.Count; i++)
            {
                SetToggle(difficultyButtons[i], i == (int)selectedDifficulty);
            }
            for (int i = 0; i < firstPlayerButtons.Count; i++)
            {
                // The random button (value -1) is lit when selectedFirst is -1.
                SetToggle(firstPlayerButtons[i], FirstPlayerValues[i] == selectedFirst);
            }
        }

        private static void SetPanelSelected(TitleDeckPanel p, bool sel)
        {
            // 選択中は枠と「選択中」の札を出す
            p.Frame.enabled = sel;
            // The badge is shown or hidden together with the frame.
            p.CheckMark.SetActive(sel);
            p.Body.color = sel ? Theme.PanelLight : Theme.Panel; // 浮いた分、背板を少しだけ明るく
            // 少しだけ持ち上げて、中身と縁を手前に見せる
            p.Content.anchoredPosition = sel ? new Vector2(0f, 10f) : Vector2.zero;
        }

        private static void SetToggle(Button b, bool on)
        {
            // An active toggle gets the accent background with background-colored text, an
            // inactive one the normal button colors.
            UIKit.SetButtonColor(b, on ? Theme.Accent : Theme.Button);
            var t = UIKit.GetButtonLabel(b);
            if (t != null) { t.color = on ? Theme.Background : Theme.Text; }
        }

        // 背景で漂っている駒の実体。
        private sealed class FloatingDisc
        {
            public RectTransform Rect;
            public PieceVisual Visual;
            public string CardId;
            public Vector2 Velocity;
            public float Size;
            public float FlipTimer;  // 次のめくりまでの時間
            public float FlipProgress = -1f; // -1 待機中 / 0..1 めくり中（端が細くなる）
            public bool White;
            public float Spin;       // ゆっくり回る速さ
        }
    }
}
