/*
 * Runs the online lobby screen, which builds its whole UI in code and keeps it in step with an
 * IOnlineService. Init must run first: it stores the root and service, builds the panels,
 * subscribes to the service events and starts connecting. Refresh is the central redraw; it reads
 * the connection, profile, queue and version-gate state every time. BuildDeckGrid and BuildList
 * throw away their children and rebuild them from the saved deck choice and the cached follow
 * lists. Update polls the notice and waiting timers, the periodic list refresh and the version
 * revisions. The shared flags busy, leaving and the open-dialog fields keep actions from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Battle;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Online
{
    /// <summary>
    /// Every UI field stays null until Init runs, which is why Refresh and Update return early
    /// while service is null.
    /// </summary>
    public sealed class OnlineScreen : MonoBehaviour
    {
        /// <summary>
        /// Horizontal centres of the left column (profile, deck, queue) and the right column
        /// (follow lists), in parent-rect units.
        /// </summary>
        private const float LeftX = -480f;
        private const float RightX = 470f;
        /// <summary>
        /// RefreshAll sets nextRefreshAt this many unscaled seconds ahead, and Update calls
        /// RefreshAll again once that time is reached, so the lists refresh about every 15 seconds
        /// while online.
        /// </summary>
        private const float ListRefreshSeconds = 15f;
        /// <summary>
        /// Seconds a waiting dialog may stay open before Update closes it and shows a notice. The
        /// invite wait gets 45 s, and the wait for the match to start after an accept gets 15 s.
        /// </summary>
        private const float InviteWaitGiveUp = 45f;
        private const float StartWaitGiveUp = 15f;
        /// <summary>
        /// Vertical step between list rows. Each row panel is RowHeight - 10 tall, which leaves a
        /// 10-unit gap between rows.
        /// </summary>
        private const int RowHeight = 112;

        private GameRoot root;
        private IOnlineService service;
        private RectTransform rt;
        /// <summary>
        /// Guards against double subscription, and lets Unsubscribe run safely more than once (from
        /// OnMatchStarted and then OnDestroy).
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Set by Back and OnMatchStarted and never cleared here. Once it is true, Update stops and
        /// the queue, invite and incoming-invite paths refuse to act.
        /// </summary>
        private bool leaving;

        // -------- UI refs --------
        // 接続状態の表示
        private Image pill;
        private Text pillText;
        private Text noticeText;
        /// <summary>
        /// Unscaled time after which Update clears the notice text. ShowNotice sets it 5 seconds
        /// ahead.
        /// </summary>
        private float noticeUntil;

        // プロフィール
        private Text nameText;
        private Text codeText;
        private Text recordText;
        private Button renameButton;
        private Button copyButton;

        // デッキ
        private int deckTab; // 0=プリセット, 1=マイデッキ
        /// <summary>
        /// Button order matches deckTab values, so index i is highlighted when deckTab == i.
        /// </summary>
        private readonly List<Button> deckTabs = new List<Button>();
        private RectTransform deckGrid;
        private Text deckNote;

        // ランダム対戦
        private Transform queuePanel;
        private Button queueButton;
        private Text queueText;
        private Text queueNote;

        // 更新ガード
        private CatalogGateKind gateKind = CatalogGateKind.Unknown;
        /// <summary>
        /// Revisions of the live-ops client and the updater that were seen at the last gate
        /// evaluation. CheckVersionGate skips work while both are unchanged. They start at
        /// int.MinValue, which never equals the -1 used when an instance is missing.
        /// </summary>
        private int gateLiveOpsRevision = int.MinValue;
        private int gateUpdaterRevision = int.MinValue;
        /// <summary>
        /// Exists only while VersionBlocked. CheckVersionGate destroys it and rebuilds it on every
        /// evaluation.
        /// </summary>
        private RectTransform versionBand;

        // フォロー中／フォロワー
        private Text listBlockedText;
        /// <summary>
        /// 0 shows the following list and 1 shows the followers list. The order matches listTabs.
        /// </summary>
        private int listTab;
        private readonly List<Button> listTabs = new List<Button>();
        private RectTransform listContent;
        private ScrollRect listScroll;
        private Text listEmpty;
        private Button refreshButton;
        private InputField followField;
        private Text followMessage;
        private Button followButton;
        /// <summary>
        /// Replaced as a whole by each successful server response. Follow and unfollow also edit it
        /// locally so the rows update before the refetch returns.
        /// </summary>
        private List<UserDto> following = new List<UserDto>();
        private List<UserDto> followers = new List<UserDto>();
        /// <summary>
        /// True while a request is in flight. RefreshAll skips sending a second request, and
        /// BuildList shows "loading" for an empty tab.
        /// </summary>
        private bool loadingFollowing;
        private bool loadingFollowers;
        private float nextRefreshAt;
        /// <summary>
        /// Allows only one follow, unfollow or rename request at a time. It is cleared in each
        /// response callback.
        /// </summary>
        private bool busy;

        // 失敗ダイアログ
        private GameObject failedOverlay;

        // 状態ダイアログ
        private WaitingDialog waiting;
        /// <summary>
        /// Unscaled time the current waiting dialog opened. OnInviteResult resets it when an invite
        /// is accepted.
        /// </summary>
        private float waitingSince;
        private float waitingGiveUp;
        /// <summary>
        /// The dialog for an incoming invite. While it is open and unanswered, further incoming
        /// invites are declined automatically.
        /// </summary>
        private InviteDialog inviteDialog;
        /// <summary>
        /// Non-null while the rename or unfollow dialog is open, so a second copy cannot be opened.
        /// </summary>
        private GameObject nameDialog;
        private GameObject confirmDialog;

        public IOnlineService Service
        {
            get { return service; }
        }

        /// <summary>
        /// Resolves the deck the same way a queue or invite would, building a new DeckDto on each
        /// read.
        /// </summary>
        public string SelectedDeckName
        {
            get { return SelectedDeck().name; }
        }

        // ================ 組み立て ================
        public void Init(GameRoot root, IOnlineService service)
        {
            this.root = root;
            this.service = service;
            // The cast requires this component to sit on a RectTransform. Every panel and dialog
            // is parented to it.
            rt = (RectTransform)transform;
            // 前回選んだマイデッキが使えるなら、マイデッキのタブから始める。
            OnlineSaveData save = OnlineAccountStore.Data;
            // Starts on the my-deck tab only when the saved slot still points to a playable deck.
            // Otherwise it starts on the presets tab, which matches what SelectedDeck will send.
            deckTab = save.deckSlot >= 0 && IsMyDeckPlayable(save.deckSlot) ? 1 : 0;

            // Build runs before Subscribe and Connect so that event handlers, which write to the
            // UI fields, find them already created.
            Build();
            Subscribe();
            service.Connect();

            // マスタのバージョンガードはオンライン操作の前にも効くので、起動ごとに確かめる。
            LiveOpsClient.Instance?.Refresh(true);
            // Forced so the gate is evaluated once even when the revisions equal the stored ones.
            // With force set, it skips its own list and Refresh calls, because Refresh follows
            // right away.
            CheckVersionGate(true);

            Refresh();
            // If the service is already online, no ConnectionChanged may arrive, so the lists are
            // fetched here. Otherwise OnConnectionChanged fetches them on connect.
            if (service.Connection == OnlineConnection.Online)
            {
                RefreshAll();
            }
        }

        /// <summary>
        /// Builds the header (back button, title, notice line, connection pill) and then the four
        /// panels. The pill text is filled in later by Refresh.
        /// </summary>
        private void Build()
        {
            // -------- ヘッダー --------
            UIKit.CreateButton("BackButton", rt, "← 戻る", new Vector2(-835f, 482f),
                new Vector2(190f, 66f), Theme.Button, Back, 26);
            UIKit.AddShadow(UIKit.CreateText("Title", rt, "オンライン対戦", 50, Theme.Accent, new Vector2(-560f, 482f),
                new Vector2(360f, 70f), TextAnchor.MiddleLeft, FontStyle.Bold), new Color(0f, 0f, 0f, 0.5f), 3f);
            noticeText = UIKit.CreateText("Notice", rt, "", 24, Theme.Accent, new Vector2(170f, 482f),
                new Vector2(880f, 44f), TextAnchor.MiddleCenter, FontStyle.Bold);
            pill = UIKit.CreatePanel("Connection", rt, new Vector2(790f, 482f), new Vector2(300f, 56f), Theme.Panel);
            UIKit.AddOutline(pill, Theme.PanelBorder, 2f);
            pillText = UIKit.CreateText("Text", pill.transform, "", 24, Theme.Text, TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.Stretch(pillText.rectTransform, 10f, 0f, 10f, 0f);

            BuildProfile();
            BuildDeck();
            BuildQueue();
            BuildLists();
        }

        private void BuildProfile()
        {
            // Name, code and record stay empty here; Refresh fills them from service.Me.
            Image panel = UIKit.CreatePanel("Profile", rt, new Vector2(LeftX, 305f), new Vector2(860f, 210f), Theme.Panel);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            Transform p = panel.transform;
            UIKit.CreateText("Label", p, "あなた", 22, Theme.SubText, new Vector2(-300f, 72f), new Vector2(220f, 30f), TextAnchor.MiddleLeft);
            nameText = UIKit.CreateText("Name", p, "", 38, Theme.Text, new Vector2(-160f, 28f), new Vector2(500f, 52f), TextAnchor.MiddleLeft, FontStyle.Bold);
            renameButton = UIKit.CreateButton("Rename", p, "名前を変える", new Vector2(310f, 28f), new Vector2(200f, 58f), Theme.Button, OpenRename, 24);
            codeText = UIKit.CreateText("Code", p, "", 26, Theme.Accent, new Vector2(-160f, -36f), new Vector2(500f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            copyButton = UIKit.CreateButton("Copy", p, "コピー", new Vector2(310f, -36f), new Vector2(200f, 52f), Theme.Button, CopyCode, 24);
            recordText = UIKit.CreateText("Record", p, "", 22, Theme.SubText, new Vector2(-160f, -80f), new Vector2(500f, 30f), TextAnchor.MiddleLeft);
        }

        private void BuildDeck()
        {
            Image panel = UIKit.CreatePanel("Deck", rt, new Vector2(LeftX, 10f), new Vector2(860f, 350f), Theme.Panel);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            Transform p = panel.transform;

            UIKit.CreateText("Label", p, "使うデッキ", 26, Theme.Text, new Vector2(-300f, 140f), new Vector2(220f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            // The array index becomes the tab number passed to SetDeckTab: 0 for presets, 1 for my
            // decks.
            string[] tabs = new[] { "おためし", "マイデッキ" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copies the loop variable so each button's lambda keeps its own tab number.
                int tab = i;
                deckTabs.Add(UIKit.CreateButton("DeckTab" + i, p, tabs[i], new Vector2(90f + i * 200f, 140f),
                    new Vector2(184f, 52f), Theme.Button, () => SetDeckTab(tab), 24));
            }

            // Container that BuildDeckGrid clears and refills. DeckButton parents every tile to
            // it.
            deckGrid = UIKit.CreateRect("Grid", p);
            UIKit.Place(deckGrid, new Vector2(0f, -12f), new Vector2(820f, 230f));
            deckNote = UIKit.CreateText("Note", p, "", 20, Theme.SubText, new Vector2(0f, -150f), new Vector2(820f, 30f), TextAnchor.MiddleCenter);
            // Fills the grid for the tab chosen in Init.
            BuildDeckGrid();
        }

        private void BuildQueue()
        {
            Image panel = UIKit.CreatePanel("Queue", rt, new Vector2(LeftX, -330f), new Vector2(860f, 290f), Theme.Panel);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            Transform p = panel.transform;
            // Kept so BuildVersionBand can lay the update notice over this panel.
            queuePanel = p;
            UIKit.CreateText("Label", p, "ランダム対戦", 26, Theme.Text, new Vector2(-300f, 110f), new Vector2(220f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            queueNote = UIKit.CreateText("Note", p, "", 20, Theme.SubText, new Vector2(0f, 62f), new Vector2(800f, 56f), TextAnchor.MiddleCenter);
            // The reward figure is computed once at build time with fixed arguments, so it does
            // not change while the screen stays open.
            UIKit.FitWrappedText(queueNote,
                "だれかと対戦します。勝つと " + RarityStyle.Number(Rewards.OnlineReward(true, false, 99, false, CampaignFeed.State().CoinPercent)) + " コイン（5 手以上で）。",
                16, 20);
            queueText = UIKit.CreateText("Status", p, "", 26, Theme.Accent, new Vector2(0f, 8f), new Vector2(800f, 40f), TextAnchor.MiddleCenter, FontStyle.Bold);
            queueButton = UIKit.CreateButton("QueueButton", p, "相手を探す", new Vector2(0f, -75f), new Vector2(400f, 100f),
                Theme.ButtonPrimary, ToggleQueue, 36);
        }

        private void BuildLists()
        {
            // Right-hand panel holding the list tabs, the scrollable rows and the follow-by-code
            // form.
            Image panel = UIKit.CreatePanel("Friends", rt, new Vector2(RightX, -40f), new Vector2(920f, 920f), Theme.Panel);
            UIKit.AddOutline(panel, Theme.PanelBorder, 2f);
            Transform p = panel.transform;

            string[] tabs = new[] { "フォロー中", "フォロワー" };
            for (int i = 0; i < tabs.Length; i++)
            {
                int tab = i;
                listTabs.Add(UIKit.CreateButton("ListTab" + i, p, tabs[i], new Vector2(-330f + i * 210f, 410f),
                    new Vector2(196f, 60f), Theme.Button, () => SetListTab(tab), 26));
            }
            // Calls RefreshAll directly. Refresh disables this button when not online.
            refreshButton = UIKit.CreateButton("Refresh", p, "更新", new Vector2(370f, 410f), new Vector2(140f, 56f), Theme.Button, RefreshAll, 24);

            // Shares the tab row with the tabs. Refresh fills it when the version gate blocks, or
            // when a newer version exists.
            listBlockedText = UIKit.CreateText("VersionBlocked", p, "", 20, Theme.Accent, new Vector2(140f, 410f), new Vector2(290f, 52f), TextAnchor.MiddleCenter, FontStyle.Bold);

            Image viewport = UIKit.CreateImage("Viewport", p, Theme.WithAlpha(Theme.Background, 0.5f), Sprites.RoundedRect, true, true);
            UIKit.Place(viewport.rectTransform, new Vector2(0f, 25f), new Vector2(880f, 680f));
            // RectMask2D clips rows that scroll outside the 880×680 viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            // Content is anchored to the top edge and stretched across the width. BuildList sets
            // only its height, so rows stack downward from the top.
            listContent = UIKit.CreateRect("Content", viewport.transform);
            listContent.anchorMin = new Vector2(0f, 1f);
            listContent.anchorMax = new Vector2(1f, 1f);
            listContent.pivot = new Vector2(0.5f, 1f);
            listContent.anchoredPosition = Vector2.zero;
            listContent.sizeDelta = new Vector2(0f, 0f);
            listScroll = viewport.gameObject.AddComponent<ScrollRect>();
            listScroll.content = listContent;
            listScroll.viewport = viewport.rectTransform;
            listScroll.horizontal = false;
            listScroll.vertical = true;
            // Clamped movement keeps the list from scrolling past its ends.
            listScroll.movementType = ScrollRect.MovementType.Clamped;
            listScroll.scrollSensitivity = 40f;
            listEmpty = UIKit.CreateText("Empty", viewport.transform, "", 24, Theme.SubText, Vector2.zero,
                new Vector2(760f, 200f), TextAnchor.MiddleCenter);

            // コードで探してフォローする
            UIKit.CreateText("FollowLabel", p, "コードでフォロー", 22, Theme.SubText, new Vector2(-290f, -350f), new Vector2(300f, 30f), TextAnchor.MiddleLeft);
            // Free-text entry; FollowByCode normalises and validates what is typed before any
            // request is sent.
            followField = OnlineDialogs.CreateInputField(p, new Vector2(-110f, -395f), new Vector2(640f, 62f),
                "FC-XXXXXXXX", 16, 26);
            followButton = UIKit.CreateButton("Follow", p, "フォローする", new Vector2(320f, -395f), new Vector2(200f, 62f), Theme.ButtonPrimary, FollowByCode, 24);
            followMessage = UIKit.CreateText("FollowMessage", p, "", 20, Theme.SubText, new Vector2(0f, -441f), new Vector2(860f, 28f), TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Checks that the slot is in range, that the slot is not null, and that DeckRules accepts
        /// it. For example, slot 3 with only 3 saved decks returns false.
        /// </summary>
        private static bool IsMyDeckPlayable(int slot)
        {
            List<MyDeck> decks = SaveStore.Profile.Decks;
            return slot >= 0 && slot < decks.Count && decks[slot] != null
                && DeckRules.IsPlayable(decks[slot], SaveStore.Profile);
        }

        /// <summary>
        /// Resolves the deck in priority order: a playable saved my-deck slot, then the saved
        /// preset id, then the first preset. It assumes DeckPresets.All is not empty.
        /// </summary>
        private DeckDto SelectedDeck()
        {
            OnlineSaveData save = OnlineAccountStore.Data;
            if (save.deckSlot >= 0 && IsMyDeckPlayable(save.deckSlot))
            {
                return NetDeck.FromMyDeck(SaveStore.Profile.Decks[save.deckSlot]);
            }
            // An empty or unknown preset id gives null here, which falls back to the first preset.
            DeckDefinition preset = !string.IsNullOrEmpty(save.deckId) ? DeckPresets.Get(save.deckId) : null;
            if (preset == null)
            {
                preset = DeckPresets.All[0];
            }
            return NetDeck.FromDefinition(preset);
        }

        /// <summary>
        /// Uses the same resolution as SelectedDeck, so the highlighted preset is the one that
        /// would actually be sent. It returns false for every preset while a playable my deck is
        /// chosen.
        /// </summary>
        private bool IsSelectedPreset(DeckDefinition d)
        {
            OnlineSaveData save = OnlineAccountStore.Data;
            if (save.deckSlot >= 0 && IsMyDeckPlayable(save.deckSlot))
            {
                return false;
            }
            DeckDefinition preset = !string.IsNullOrEmpty(save.deckId) ? DeckPresets.Get(save.deckId) : null;
            if (preset == null)
            {
                preset = DeckPresets.All[0];
            }
            return preset.Id == d.Id;
        }

        // -------- デッキの選択 --------
        private void SetDeckTab(int tab)
        {
            // Changes only which tab is shown. The saved deck choice changes only when a tile is
            // clicked.
            deckTab = tab;
            BuildDeckGrid();
        }

        /// <summary>
        /// Rebuilds the tab highlights and all deck tiles from scratch. While the service is
        /// queued, every tile is made non-interactive.
        /// </summary>
        private void BuildDeckGrid()
        {
            UIKit.DestroyChildren(deckGrid);
            for (int i = 0; i < deckTabs.Count; i++)
            {
                SetToggle(deckTabs[i], i == deckTab);
            }
            bool locked = service != null && service.InQueue;

            if (deckTab == 0)
            {
                IReadOnlyList<DeckDefinition> presets = DeckPresets.All;
                for (int i = 0; i < presets.Count; i++)
                {
                    DeckDefinition d = presets[i];
                    // Presets go four to a row, 204 units apart and 116 units between rows. For
                    // example, index 5 gives col 1, row 1, so its centre is (-102, -60).
                    int col = i % 4;
                    int row = i / 4;
                    Vector2 pos = new Vector2(-306f + col * 204f, 56f - row * 116f);
                    CardDefinition leader = d.Leader;
                    Color c = leader != null ? Theme.ElementColor(leader.Element) : Theme.Button;
                    // A leaderless preset gets an empty subtitle and the plain button colour.
                    DeckButton(i, d.Name, leader != null ? leader.Name : "", pos, new Vector2(192f, 104f),
                        IsSelectedPreset(d), c, () => SelectPresetId(d.Id)).interactable = !locked;
                }
                deckNote.text = locked ? "相手を探している間はデッキを変えられません" : "おためしデッキはだれでも使えます";
                return;
            }

            List<MyDeck> decks = SaveStore.Profile.Decks;
            int selected = OnlineAccountStore.Data.deckSlot;
            // Shows one tile per my-deck slot up to PlayerProfile.MaxMyDecks, 272 units apart
            // starting at x = -272. For example, slot 2 sits at x = 272.
            for (int slot = 0; slot < PlayerProfile.MaxMyDecks; slot++)
            {
                // Copies the slot number for the click lambda.
                int i = slot;
                Vector2 pos = new Vector2(-272f + slot * 272f, 0f);
                // Missing or null slots get a plain panel, not a button, so they cannot be
                // selected.
                if (slot >= decks.Count || decks[slot] == null)
                {
                    Image empty = UIKit.CreatePanel("Empty" + slot, deckGrid, pos, new Vector2(256f, 200f), Theme.PanelLight);
                    UIKit.Stretch(UIKit.CreateText("Text", empty.transform, "（空き）", 24, Theme.SubText).rectTransform, 0f, 0f, 0f, 0f);
                    continue;
                }
                MyDeck d = decks[slot];
                bool playable = DeckRules.IsPlayable(d, SaveStore.Profile);
                string name = NetText.SanitizeName(d.Name, NetDeck.MaxDeckNameLength);
                // A name that is empty after sanitising falls back to a numbered label counting
                // from 1, so slot 0 shows "マイデッキ1".
                if (name.Length == 0)
                {
                    name = "マイデッキ" + (slot + 1);
                }
                CardDefinition leader = CardDatabase.Get(d.LeaderId);
                string sub = playable ? (leader != null ? leader.Name : "") : "未完成";
                Color c = leader != null ? Theme.ElementColor(leader.Element) : Theme.Button;
                // A tile is highlighted only when it is playable and is the saved slot. Unplayable
                // tiles are greyed out and, like all tiles while queued, not clickable.
                DeckButton(slot, name, sub, pos, new Vector2(256f, 200f), playable && selected == i,
                    playable ? c : Theme.ButtonDisabled, () => SelectMyDeck(i)).interactable = playable && !locked;
            }

            // The queue lock message takes priority, then the hint for having no decks, then the
            // rule about complete decks.
            if (locked) deckNote.text = "相手を探している間はデッキを変えられません";
            else if (decks.Count == 0) deckNote.text = "マイデッキはタイトルの「デッキ編集」で作れます";
            else deckNote.text = "16 枚そろったデッキだけ使えます";
        }

        private Button DeckButton(int index, string name, string sub, Vector2 center, Vector2 size,
                                  bool selected, Color color, Action onClick)
        {
            // The button is created with an empty label that is cleared again, then filled with
            // its own band, name and subtitle texts.
            Button b = UIKit.CreateButton("Deck" + index, deckGrid, "", center, size, Theme.PanelLight, onClick, 22);
            Text label = UIKit.GetButtonLabel(b);
            if (label != null)
            {
                label.text = "";
            }
            Image band = UIKit.CreateImage("Band", b.transform, color, Sprites.RoundedRect, true, false);
            // Puts a thin colour band just inside the top edge. For a 104-tall tile the band sits
            // at y = 42.
            UIKit.Place(band.rectTransform, new Vector2(0f, size.y / 2f - 10f), new Vector2(size.x - 16f, 8f));
            // On a selected tile the background becomes the accent colour, so the text switches to
            // the background colour to stay readable.
            Text nameText = UIKit.CreateText("Name", b.transform, name, 24, selected ? Theme.Background : Theme.Text,
                new Vector2(0f, 8f), new Vector2(size.x - 16f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.BestFit(nameText, 14, 24);
            Text subText = UIKit.CreateText("Sub", b.transform, sub, 18, selected ? Theme.Background : Theme.SubText,
                new Vector2(0f, -26f), new Vector2(size.x - 16f, 28f), TextAnchor.MiddleCenter);
            UIKit.BestFit(subText, 12, 18);
            UIKit.SetButtonColor(b, selected ? Theme.Accent : Theme.PanelLight);
            return b;
        }

        private void SelectPresetId(string id)
        {
            // Deck changes are refused while queued, because the queued deck has already been
            // sent.
            if (service.InQueue)
            {
                return;
            }
            // Saving slot -1 drops any my-deck choice, so SelectedDeck falls through to this
            // preset id.
            OnlineAccountStore.SetDeckChoice(id, -1);
            BuildDeckGrid();
        }

        private void SelectMyDeck(int slot)
        {
            // Checks playability again, because the tile may have been built before the deck
            // became unplayable.
            if (service.InQueue || !IsMyDeckPlayable(slot))
            {
                return;
            }
            // Saves an empty preset id together with the slot. SelectedDeck prefers the slot while
            // it stays playable.
            OnlineAccountStore.SetDeckChoice("", slot);
            BuildDeckGrid();
        }

        /// <summary>
        /// 番号でおためしデッキを選ぶ（範囲外の番号は一覧の数で折り返す）。
        /// </summary>
        public void SelectPreset(int index)
        {
            IReadOnlyList<DeckDefinition> presets = DeckPresets.All;
            if (presets.Count == 0)
            {
                return;
            }
            // Double modulo so negative numbers wrap as well. With 4 presets, index -1 gives 3 and
            // index 9 gives 1.
            int i = ((index % presets.Count) + presets.Count) % presets.Count;
            deckTab = 0;
            SelectPresetId(presets[i].Id);
        }

        // -------- ランダム対戦 --------
        private void ToggleQueue()
        {
            // Pressing the button while queued cancels instead. The redraw turns the label back
            // and unlocks the deck tiles.
            if (service.InQueue)
            {
                service.CancelQueue();
                Refresh();
                BuildDeckGrid();
                return;
            }
            StartRandomMatch();
        }

        /// <summary>ランダム対戦を開始する（ボタンと自動テストから呼ぶ）。</summary>
        public bool StartRandomMatch()
        {
            // The checks run in order: leaving or already queued, version gate, connection, deck
            // validity, then sending. The method returns true only when the service accepted the
            // queue request.
            if (leaving || service.InQueue)
            {
                return false;
            }
            if (VersionBlocked)
            {
                ShowNotice(BlockedNotice());
                return false;
            }
            if (service.Connection != OnlineConnection.Online)
            {
                ShowNotice("サーバーにつながってから押してください");
                return false;
            }
            DeckDto deck = SelectedDeck();
            DeckValidation check = NetDeck.Validate(deck);
            if (!check.IsValid)
            {
                ShowNotice("このデッキは使えません：" + check.FirstMessage);
                return false;
            }
            if (!service.Queue(deck))
            {
                ShowNotice("送れませんでした。もう一度押してください");
                return false;
            }
            // Switches the button to its cancel state and locks the deck tiles.
            Refresh();
            BuildDeckGrid();
            return true;
        }

        // -------- フォロー中／フォロワー --------
        private void SetListTab(int tab)
        {
            listTab = tab;
            // In a ScrollRect, 1 is the top, so each tab switch starts at the first row.
            listScroll.verticalNormalizedPosition = 1f;
            BuildList();
        }

        /// <summary>
        /// サーバーから自分の情報とフォロー中・フォロワーを取り直し、
        /// 開いている画面へ反映する。つながっていないときは何もしません。
        /// </summary>
        private void RefreshAll()
        {
            // Does nothing while offline. BuildList then shows the "connect to see" message
            // instead.
            if (service.Connection != OnlineConnection.Online)
            {
                return;
            }
            // Moves the next periodic refresh 15 seconds ahead before sending, so Update does not
            // trigger another one in the meantime.
            nextRefreshAt = Time.unscaledTime + ListRefreshSeconds;
            // The result of this call is ignored here.
            service.RefreshMe(_ => { });
            // Skipped while an earlier request is still pending, so periodic and manual refreshes
            // never overlap.
            if (!loadingFollowing)
            {
                loadingFollowing = true;
                service.GetFollowing(delegate(OnlineResult<List<UserDto>> r)
                {
                    // The flag is cleared before the destroyed check so it never stays stuck.
                    // `this == null` is Unity's check for a destroyed component, so a reply that
                    // comes after leaving the screen changes nothing visible.
                    loadingFollowing = false;
                    if (this == null)
                    {
                        return;
                    }
                    // A success with a null value keeps the old list. Only failures of the
                    // following request show a notice.
                    if (r.Ok && r.Value != null)
                    {
                        following = r.Value;
                    }
                    else if (!r.Ok)
                    {
                        ShowNotice(r.Message);
                    }
                    BuildList();
                });
            }
            if (!loadingFollowers)
            {
                loadingFollowers = true;
                service.GetFollowers(delegate(OnlineResult<List<UserDto>> r)
                {
                    loadingFollowers = false;
                    if (this == null)
                    {
                        return;
                    }
                    // A failed followers request keeps the old list without any notice.
                    if (r.Ok && r.Value != null)
                    {
                        followers = r.Value;
                    }
                    BuildList();
                });
            }
            // Redraws right away so an empty tab shows the loading message while the requests run.
            BuildList();
        }

        /// <summary>
        /// Linear search by userId, skipping null entries.
        /// </summary>
        private bool IsFollowing(string userId)
        {
            foreach (UserDto u in following)
            {
                if (u != null && u.userId == userId) return true;
            }
            return false;
        }

        private void BuildList()
        {
            // Returns early if the list UI has not been built yet.
            if (listContent == null)
            {
                return;
            }
            for (int i = 0; i < listTabs.Count; i++)
            {
                SetToggle(listTabs[i], i == listTab);
            }
            UIKit.DestroyChildren(listContent);

            // Null entries are skipped and not counted, so row positions stay contiguous.
            List<UserDto> shown = listTab == 0 ? following : followers;
            bool loading = listTab == 0 ? loadingFollowing : loadingFollowers;
            int count = 0;
            foreach (UserDto u in shown)
            {
                if (u == null) continue;
                BuildRow(u, count);
                count++;
            }
            // Content height covers every row plus the top margin. For example, 3 rows give 3 ×
            // 112 + 8 = 344, and the last row ends at -8 - 224 - 102 = -334.
            listContent.sizeDelta = new Vector2(0f, count * RowHeight + 8f);

            if (count > 0)
            {
                listEmpty.text = "";
                return;
            }
            // With no rows, the empty message is chosen in this order: not connected, then still
            // loading, then a hint for the current tab.
            if (service.Connection != OnlineConnection.Online)
            {
                UIKit.FitWrappedText(listEmpty, "サーバーにつながると表示されます", 18, 24);
            }
            else if (loading)
            {
                UIKit.FitWrappedText(listEmpty, "読み込み中…", 18, 24);
            }
            else if (listTab == 0)
            {
                UIKit.FitWrappedText(listEmpty, "まだだれもフォローしていません。\n下の欄に相手のコードを入れてフォローすると、対戦を申し込めます。", 18, 24);
            }
            else
            {
                UIKit.FitWrappedText(listEmpty, "まだフォロワーはいません。\nあなたのコードを相手に教えましょう。", 18, 24);
            }
        }

        private void BuildRow(UserDto u, int index)
        {
            // Each row is anchored to the top centre of the content and placed at -8 - index ×
            // RowHeight. For example, index 2 sits at y = -232.
            Image row = UIKit.CreatePanel("Row" + index, listContent, Vector2.zero,
                new Vector2(860f, RowHeight - 10f), Theme.PanelLight);
            RectTransform rr = row.rectTransform;
            rr.anchorMin = new Vector2(0.5f, 1f);
            rr.anchorMax = new Vector2(0.5f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            rr.anchoredPosition = new Vector2(0f, -8f - index * RowHeight);
            Transform p = row.transform;

            // Known statuses are "online", "in_match" and "offline". Any other non-empty value
            // gets a grey filled dot and no text, while an empty status gets a ring like offline.
            string status = u.status ?? "";
            Color dotColor = status == "online" ? Theme.HealGreen
                : status == "in_match" ? Theme.Accent : Theme.WithAlpha(Theme.SubText, 0.5f);
            string statusText = status == "online" ? "オンライン"
                : status == "in_match" ? "対戦中"
                : status == "offline" ? "オフライン" : "";
            Image dot = UIKit.CreateImage("Dot", p, dotColor,
                status == "offline" || status == "" ? Sprites.Ring : Sprites.Circle, false, false);
            UIKit.Place(dot.rectTransform, new Vector2(-398f, 22f), new Vector2(24f, 24f));
            UIKit.CreateText("Status", p, statusText, 18, status == "offline" ? Theme.SubText : dotColor,
                new Vector2(-356f, -20f), new Vector2(120f, 26f), TextAnchor.MiddleCenter);

            string name = NetText.SanitizeName(u.name, NetText.MaxNameLength);
            if (name.Length == 0)
            {
                name = "（名前なし）";
            }
            Text nameLabel = UIKit.CreateText("Name", p, name, 30, Theme.Text, new Vector2(-130f, 18f),
                new Vector2(330f, 42f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(nameLabel, 18, 30);
            // The code is cut to 16 characters before the win and loss counts are appended.
            UIKit.CreateText("Code", p, NetText.SanitizeName(u.code, 16) + "　" + u.wins + "勝 " + u.losses + "敗",
                20, Theme.SubText, new Vector2(-130f, -22f), new Vector2(330f, 30f), TextAnchor.MiddleLeft);

            string userId = u.userId;
            if (listTab == 0)
            {
                // Inviting needs the friend to be online, the service to be online, no queue and
                // no version block. Otherwise the button is shown but disabled.
                bool inviting = status == "online" && service.Connection == OnlineConnection.Online && !service.InQueue && !VersionBlocked;
                Button invite = UIKit.CreateButton("Invite", p, "対戦を申し込む", new Vector2(190f, 0f),
                    new Vector2(240f, 66f), inviting ? Theme.ButtonPrimary : Theme.ButtonDisabled, () => InviteUser(u), 24);
                invite.interactable = inviting;
                UIKit.CreateButton("Unfollow", p, "解除", new Vector2(370f, 0f), new Vector2(100f, 66f), Theme.Button, () => ConfirmUnfollow(u), 24);
            }
            else
            {
                // On the followers tab, a row shows a follow-back button unless that user is
                // already in the following list.
                if (IsFollowing(userId))
                {
                    UIKit.CreateText("Already", p, "フォロー中", 22, Theme.SubText, new Vector2(300f, 0f), new Vector2(220f, 40f), TextAnchor.MiddleCenter);
                }
                else
                {
                    UIKit.CreateButton("FollowBack", p, "フォローする", new Vector2(300f, 0f), new Vector2(220f, 66f), Theme.ButtonPrimary, () => Follow(u.code), 24);
                }
            }
        }

        private void FollowByCode()
        {
            // Validation runs on the normalised code, so the self-follow check below compares that
            // same form with Me.code.
            string code = NetText.NormalizeUserCode(followField.text);
            if (!NetText.IsValidUserCode(code))
            {
                SetFollowMessage("コードは FC- で始まる 11 文字です", true);
                return;
            }
            if (service.Me != null && service.Me.code == code)
            {
                SetFollowMessage("自分はフォローできません", true);
                return;
            }
            Follow(code);
        }

        /// <summary>
        /// Requires being online and no other request in flight. The follow message line reports
        /// each stage.
        /// </summary>
        private void Follow(string code)
        {
            if (busy)
            {
                return;
            }
            if (service.Connection != OnlineConnection.Online)
            {
                SetFollowMessage("サーバーにつながりません", true);
                return;
            }
            busy = true;
            SetFollowMessage("フォローしています…", false);
            service.Follow(code, delegate(OnlineResult<UserDto> r)
            {
                busy = false;
                if (this == null)
                {
                    return;
                }
                if (r.Ok)
                {
                    string name = r.Value != null ? NetText.SanitizeName(r.Value.name, NetText.MaxNameLength) : "";
                    SetFollowMessage((name.Length > 0 ? name : "相手") + " をフォローしました", false);
                    followField.text = "";
                    // Adds the user locally so the followers tab shows them as followed right
                    // away. RefreshAll then replaces the list with the server's version.
                    if (r.Value != null && !IsFollowing(r.Value.userId))
                    {
                        following.Add(r.Value);
                    }
                    RefreshAll();
                }
                else
                {
                    SetFollowMessage(r.Message, true);
                }
            });
        }

        private void ConfirmUnfollow(UserDto u)
        {
            // Ignored while a request is running or a confirmation is already open.
            if (busy || confirmDialog != null)
            {
                return;
            }
            string name = NetText.SanitizeName(u.name, NetText.MaxNameLength);
            confirmDialog = ConfirmDialog.Show(rt,
                (name.Length > 0 ? name : "この人") + " のフォローを解除しますか？",
                "解除する", "やめる",
                delegate
                {
                    confirmDialog = null;
                    // Checks busy again on confirm, because another request may have started while
                    // the dialog was open.
                    if (busy)
                    {
                        return;
                    }
                    busy = true;
                    service.Unfollow(u.userId, delegate(OnlineResult<bool> r)
                    {
                        busy = false;
                        if (this == null)
                        {
                            return;
                        }
                        if (r.Ok)
                        {
                            // Removes every local entry with that userId before the refetch, so
                            // the row disappears at once.
                            following.RemoveAll(x => x != null && x.userId == u.userId);
                            SetFollowMessage("フォローを解除しました", false);
                            RefreshAll();
                        }
                        else
                        {
                            SetFollowMessage(r.Message, true);
                        }
                    });
                },
                delegate { confirmDialog = null; });
        }

        private void SetFollowMessage(string message, bool error)
        {
            // Both the text and the colour change. The text is passed through SanitizeName with a
            // limit of 60 characters.
            followMessage.text = NetText.SanitizeName(message, 60);
            followMessage.color = error ? Theme.Danger : Theme.SubText;
        }

        // -------- 状態ダイアログ --------
        /// <summary>
        /// フォローしている相手へ対戦を申し込みます。返事を待っている間は出られない画面にする
        /// ので、届かなかったときに備えて時間で片づける。
        /// </summary>
        private void InviteUser(UserDto u)
        {
            // Refuses while leaving, while already waiting on an invite or start, or while queued.
            // Only one outgoing invite can be tracked at a time.
            if (leaving || waiting != null || service.InQueue)
            {
                return;
            }
            if (VersionBlocked)
            {
                ShowNotice(BlockedNotice());
                return;
            }
            DeckDto deck = SelectedDeck();
            DeckValidation check = NetDeck.Validate(deck);
            if (!check.IsValid)
            {
                ShowNotice("このデッキは使えません：" + check.FirstMessage);
                return;
            }
            // A false return means the invite was not sent, so no waiting dialog opens.
            if (!service.Invite(u.userId, deck))
            {
                ShowNotice("サーバーにつながりません");
                return;
            }
            string name = NetText.SanitizeName(u.name, NetText.MaxNameLength);
            OpenWaiting((name.Length > 0 ? name : "相手") + " の返事を待っています…", InviteWaitGiveUp);
        }

        /// <summary>
        /// Closes any earlier waiting dialog first, so at most one exists, and starts its give-up
        /// timer from now.
        /// </summary>
        private void OpenWaiting(string message, float giveUp)
        {
            CloseWaiting();
            waiting = OnlineDialogs.ShowWaiting(rt, message);
            waitingSince = Time.unscaledTime;
            waitingGiveUp = giveUp;
        }

        /// <summary>
        /// Safe to call when nothing is open. It always leaves waiting null.
        /// </summary>
        private void CloseWaiting()
        {
            if (waiting != null)
            {
                waiting.Close();
            }
            waiting = null;
        }

        private void OnInviteReceived(InviteReceivedMsg m)
        {
            if (m == null || leaving)
            {
                return;
            }
            // An incoming invite is declined automatically while an outgoing invite or start is
            // pending, while queued, or while another invite dialog is still unanswered.
            if (waiting != null || service.InQueue || (inviteDialog != null && !inviteDialog.IsAnswered))
            {
                service.ReplyInvite(m.inviteId, false, null);
                return;
            }
            if (VersionBlocked)
            {
                // 受けても対戦になれないので、出る前にことわる（相手には届く）。
                service.ReplyInvite(m.inviteId, false, null);
                ShowNotice(BlockedInviteNotice());
                return;
            }
            // The dialog shows the deck name at the moment it opens. The accept callback reads and
            // validates the deck again, because the choice or the version gate may change while
            // the dialog is open.
            DeckDto currentDeck = SelectedDeck();
            string id = m.inviteId;
            inviteDialog = OnlineDialogs.ShowInvite(rt, m, currentDeck.name, delegate
            {
                inviteDialog = null;
                if (VersionBlocked)
                {
                    service.ReplyInvite(id, false, null);
                    ShowNotice(BlockedInviteNotice());
                    return;
                }
                DeckDto deck = SelectedDeck();
                DeckValidation check = NetDeck.Validate(deck);
                if (!check.IsValid)
                {
                    service.ReplyInvite(id, false, null);
                    ShowNotice("このデッキは使えないので、ことわりました：" + check.FirstMessage);
                    return;
                }
                // A false return means the accept was not sent, so no waiting dialog opens.
                if (!service.ReplyInvite(id, true, deck))
                {
                    ShowNotice("サーバーにつながりません");
                    return;
                }
                // 受けると返事をされるまで対戦が始まらないので、結果（または開始）を待つ。
                OpenWaiting("対戦の準備をしています…", StartWaitGiveUp);
            }, delegate
            {
                inviteDialog = null;
                service.ReplyInvite(id, false, null);
            });
        }

        /// <summary>
        /// An accepted result keeps the waiting dialog but restarts its timer with the shorter
        /// start limit. Any other result closes both dialogs, shows the reason and refetches the
        /// lists.
        /// </summary>
        private void OnInviteResult(InviteResultMsg m)
        {
            if (m == null)
            {
                return;
            }
            if (m.accepted)
            {
                // 受けてもらえたので match_start を待つ。
                if (waiting != null)
                {
                    waiting.SetMessage("受けてもらえました。対戦を始めます…");
                }
                waitingSince = Time.unscaledTime;
                waitingGiveUp = StartWaitGiveUp;
                return;
            }
            // An incoming-invite dialog is closed only if its id matches this result.
            if (inviteDialog != null && inviteDialog.InviteId == m.inviteId)
            {
                inviteDialog.Close();
                inviteDialog = null;
            }
            CloseWaiting();
            ShowNotice(InviteReasonText(m.reason));
            RefreshAll();
        }

        /// <summary>申し込みの結果の理由を文にする（結果ダイアログ・自動テストの共通）。</summary>
        public static string InviteReasonText(string reason)
        {
            switch (reason)
            {
                case "declined": return "申し込みをことわられました";
                case "timeout": return "返事がなかったので取り消しました";
                case "offline": return "相手はオフラインです";
                case "busy": return "相手は今ほかの対戦中です";
                case "not_following": return "フォローしている相手にだけ申し込めます";
                case "bad_deck": return "デッキが使えないため取り消しました";
                case "catalog_mismatch": return "相手のアプリの版が違うため、対戦できませんでした。おたがいに最新の版にすると遊べます";
                default: return "申し込みは取り消されました";
            }
        }

        // -------- 名前とコード --------
        private void OpenRename()
        {
            // Needs a known profile, no dialog already open, no request in flight, and an online
            // connection.
            if (busy || nameDialog != null || service.Me == null)
            {
                return;
            }
            if (service.Connection != OnlineConnection.Online)
            {
                ShowNotice("サーバーにつながりません");
                return;
            }
            nameDialog = OnlineDialogs.ShowNameDialog(rt, service.Me.name, delegate(string n)
            {
                nameDialog = null;
                if (busy)
                {
                    return;
                }
                busy = true;
                service.Rename(n, delegate(OnlineResult<UserDto> r)
                {
                    busy = false;
                    if (this == null)
                    {
                        return;
                    }
                    // On failure the server's message is shown. Refresh runs either way, so the
                    // name and button state are redrawn.
                    ShowNotice(r.Ok ? "名前を変えました" : r.Message);
                    Refresh();
                });
            });
        }

        private void CopyCode()
        {
            if (service.Me == null || string.IsNullOrEmpty(service.Me.code))
            {
                return;
            }
            // Puts the code on the system clipboard through Unity's GUIUtility.
            GUIUtility.systemCopyBuffer = service.Me.code;
            ShowNotice("コードをコピーしました");
        }

        // -------- 更新 --------
        private void Refresh()
        {
            if (service == null)
            {
                return;
            }
            OnlineConnection conn = service.Connection;
            string text;
            Color color;
            switch (conn)
            {
                case OnlineConnection.Online: text = "● オンライン"; color = Theme.HealGreen; break;
                case OnlineConnection.Connecting: text = "つないでいます…"; color = Theme.Accent; break;
                case OnlineConnection.Reconnecting: text = "つなぎ直しています…"; color = Theme.Accent; break;
                case OnlineConnection.Failed: text = "× つながりません"; color = Theme.Danger; break;
                default: text = "オフライン"; color = Theme.SubText; break;
            }
            pillText.text = text;
            pillText.color = color;
            UIKit.BestFit(pillText, 16, 24);

            UserDto me = service.Me;
            string name = me != null ? NetText.SanitizeName(me.name, NetText.MaxNameLength) : "";
            // A missing name shows a dash after a failed connection and "loading" otherwise.
            nameText.text = name.Length > 0 ? name : (conn == OnlineConnection.Failed ? "—" : "読み込み中…");
            UIKit.BestFit(nameText, 22, 38);
            codeText.text = me != null && !string.IsNullOrEmpty(me.code)
                ? "コード " + NetText.SanitizeName(me.code, 16)
                : "コード —";
            recordText.text = me != null ? "オンライン " + me.wins + "勝 " + me.losses + "敗" : "";

            bool online = conn == OnlineConnection.Online;
            SetEnabled(renameButton, online && me != null && !busy, Theme.Button);
            SetEnabled(copyButton, me != null && !string.IsNullOrEmpty(me.code), Theme.Button);
            SetEnabled(followButton, online && !busy, Theme.ButtonPrimary);
            SetEnabled(refreshButton, online, Theme.Button);

            if (service.InQueue)
            {
                queueText.text = "相手を探しています… " + Mathf.FloorToInt(service.QueueSeconds) + " 秒";
                UIKit.GetButtonLabel(queueButton).text = "やめる";
                SetEnabled(queueButton, true, Theme.Button);
            }
            else
            {
                queueText.text = online ? "デッキ：" + NetText.SanitizeName(SelectedDeck().name, NetDeck.MaxDeckNameLength) : "";
                UIKit.GetButtonLabel(queueButton).text = "相手を探す";
                // Starting a queue is disabled while a waiting dialog is open or the version gate
                // blocks.
                SetEnabled(queueButton, online && waiting == null && !VersionBlocked, Theme.ButtonPrimary);
            }

            // 版が合わないときは、対戦の欄の説明を出さずに更新のお知らせに切り替える。
            bool blocked = VersionBlocked && !service.InQueue;
            if (queueNote != null) queueNote.gameObject.SetActive(!blocked);
            if (queueText != null) queueText.gameObject.SetActive(!blocked);
            if (versionBand != null) versionBand.gameObject.SetActive(blocked);
            if (listBlockedText != null)
            {
                // A newer version that does not block is shown in the softer subtext colour.
                bool newerExists = gateKind == CatalogGateKind.NewerAvailable;
                listBlockedText.color = newerExists ? Theme.SubText : Theme.Accent;
                UIKit.FitWrappedText(listBlockedText, VersionBlocked ? "更新するまで申し込めません" : newerExists ? "新しい版があります" : "", 14, 20);
            }

            // The overlay follows the connection state, so it appears on Failed and goes away on
            // any other state.
            if (conn == OnlineConnection.Failed)
            {
                ShowFailed();
            }
            else
            {
                HideFailed();
            }
        }

        /// <summary>
        /// Null-safe. A disabled button also gets the disabled colour, so the two never disagree.
        /// </summary>
        private static void SetEnabled(Button b, bool on, Color color)
        {
            if (b == null)
            {
                return;
            }
            b.interactable = on;
            UIKit.SetButtonColor(b, on ? color : Theme.ButtonDisabled);
        }

        /// <summary>
        /// Highlights the active tab and switches its label colour to the background colour so it
        /// stays readable.
        /// </summary>
        private static void SetToggle(Button b, bool on)
        {
            UIKit.SetButtonColor(b, on ? Theme.Accent : Theme.Button);
            Text label = UIKit.GetButtonLabel(b);
            if (label != null)
            {
                label.color = on ? Theme.Background : Theme.Text;
            }
        }

        private void ShowNotice(string message)
        {
            // Empty messages are ignored, so a failed result with an empty message shows no
            // notice.
            if (noticeText == null || string.IsNullOrEmpty(message))
            {
                return;
            }
            noticeText.text = NetText.SanitizeName(message, 60);
            UIKit.BestFit(noticeText, 16, 24);
            noticeUntil = Time.unscaledTime + 5f;
        }

        /// <summary>
        /// Shows at most one overlay and closes any waiting dialog under it. The body shows the
        /// last error (if any) and the server address.
        /// </summary>
        private void ShowFailed()
        {
            if (failedOverlay != null)
            {
                return;
            }
            CloseWaiting();
            Image panel = OnlineDialogs.CreateFrame(rt, "FailedOverlay", new Vector2(700f, 340f),
                out RectTransform frame);
            failedOverlay = frame.gameObject;
            UIKit.CreateText("Title", panel.transform, "サーバーにつながりません", 34, Theme.Danger,
                new Vector2(0f, 100f), new Vector2(640f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
            string reason = NetText.SanitizeName(service.LastError, 80);
            Text body = UIKit.CreateText("Body", panel.transform, "", 22, Theme.SubText,
                new Vector2(0f, 20f), new Vector2(620f, 90f), TextAnchor.MiddleCenter);
            UIKit.FitWrappedText(body,
                (reason.Length > 0 ? reason + "\n" : "") + "サーバー：" + NetText.SanitizeName(service.ServerUrl, 60),
                16, 22);
            UIKit.CreateButton("Retry", panel.transform, "再試行", new Vector2(-140f, -105f), new Vector2(240f, 76f),
                Theme.ButtonPrimary, delegate
                {
                    // Retry hides the overlay and reconnects. If the connection fails again,
                    // Refresh shows the overlay once more.
                    HideFailed();
                    service.Connect();
                    Refresh();
                }, 30);
            UIKit.CreateButton("Title", panel.transform, "タイトルへ", new Vector2(140f, -105f), new Vector2(240f, 76f),
                Theme.Button, Back, 30);
        }

        private void HideFailed()
        {
            if (failedOverlay == null)
            {
                return;
            }
            Destroy(failedOverlay);
            failedOverlay = null;
        }

        /// <summary>
        /// Sets leaving first so repeated presses are ignored, and cancels any queue. Unsubscribing
        /// happens later in OnDestroy.
        /// </summary>
        private void Back()
        {
            if (leaving)
            {
                return;
            }
            leaving = true;
            if (service.InQueue)
            {
                service.CancelQueue();
            }
            root.ShowTitle();
        }

        // -------- 受信イベント --------
        private void Subscribe()
        {
            if (subscribed)
            {
                return;
            }
            subscribed = true;
            service.ConnectionChanged += OnConnectionChanged;
            service.MeChanged += Refresh;
            service.InviteReceived += OnInviteReceived;
            service.InviteResult += OnInviteResult;
            service.MatchStarted += OnMatchStarted;
            service.ServerError += OnServerError;
        }

        private void Unsubscribe()
        {
            // Removes the same handlers Subscribe added. Both flags are checked so a second call
            // does nothing.
            if (!subscribed || service == null)
            {
                return;
            }
            subscribed = false;
            service.ConnectionChanged -= OnConnectionChanged;
            service.MeChanged -= Refresh;
            service.InviteReceived -= OnInviteReceived;
            service.InviteResult -= OnInviteResult;
            service.MatchStarted -= OnMatchStarted;
            service.ServerError -= OnServerError;
        }

        private void OnDestroy()
        {
            Unsubscribe();
        }

        /// <summary>
        /// On connect it fetches the lists. On any other state it closes the incoming-invite dialog
        /// and redraws the lists. The deck grid is rebuilt in every case, since queue state may
        /// have changed.
        /// </summary>
        private void OnConnectionChanged()
        {
            Refresh();
            if (service.Connection == OnlineConnection.Online)
            {
                RefreshAll();
            }
            else
            {
                if (inviteDialog != null)
                {
                    // 切れたらサーバーは申し込みを取り消すので、こちらも閉じる。
                    inviteDialog.Close();
                    inviteDialog = null;
                }
                if (service.Connection == OnlineConnection.Failed)
                {
                    // A waiting dialog is closed only on Failed, while Connecting or Reconnecting
                    // leaves it open.
                    CloseWaiting();
                }
                BuildList();
            }
            BuildDeckGrid();
        }

        /// <summary>
        /// Ignored once leaving. It unsubscribes before handing the match to the root, so later
        /// service events no longer reach this screen.
        /// </summary>
        private void OnMatchStarted(MatchStartMsg m)
        {
            if (leaving || m == null)
            {
                return;
            }
            leaving = true;
            CloseWaiting();
            Unsubscribe();
            root.StartOnlineBattle(m);
        }

        private void OnServerError(ErrorMsg e)
        {
            if (e == null)
            {
                return;
            }
            // These error codes close a pending waiting dialog; other codes leave it open.
            if (e.code == "bad_deck" || e.code == "busy"
                || e.code == "not_found" || e.code == "catalog_mismatch"
                || e.code == "update_required" || e.code == "opponent_outdated")
            {
                CloseWaiting();
            }
            if (e.code == "catalog_mismatch" || e.code == "update_required")
            {
                // キャラの一覧が届いたときだけ更新されるので、先にもう一度得に行く。
                LiveOpsClient.Instance?.Refresh(true);
            }
            // The server's message is preferred. A per-code text is used only when the message is
            // empty after sanitising, and unknown codes show the code itself.
            string message = NetText.SanitizeName(e.message, 60);
            if (message.Length == 0)
            {
                message = e.code == "bad_deck" ? "このデッキは使えません"
                    : e.code == "busy" ? "今は受け付けられません"
                    : e.code == "not_found" ? "相手が見つかりません"
                    : e.code == "catalog_mismatch" ? "キャラの一覧が新しくなっています。アプリを更新してから対戦してください"
                    : e.code == "update_required" ? "このアプリの版では遊べなくなりました。アプリを更新してください"
                    : e.code == "opponent_outdated" ? "相手のアプリが古いため、対戦できませんでした。相手がアプリを更新すると遊べます"
                    : "エラーが起きました（" + NetText.SanitizeName(e.code, 20) + "）";
            }
            ShowNotice(message);
            Refresh();
            BuildDeckGrid();
        }

        /// <summary>
        /// Per-frame polling: notice expiry, queue seconds, waiting timeout, periodic list refresh,
        /// the version gate and a label check. It stops once leaving is set.
        /// </summary>
        private void Update()
        {
            if (service == null || leaving)
            {
                return;
            }
            if (noticeText != null && noticeText.text.Length > 0 && Time.unscaledTime > noticeUntil)
            {
                noticeText.text = "";
            }
            if (service.InQueue && queueText != null)
            {
                queueText.text = "相手を探しています… " + Mathf.FloorToInt(service.QueueSeconds) + " 秒";
            }
            // Measured in unscaled time, so time scale does not affect the give-up limits.
            if (waiting != null && Time.unscaledTime - waitingSince > waitingGiveUp)
            {
                CloseWaiting();
                ShowNotice("返事が届きませんでした。もう一度ためしてください");
                Refresh();
            }
            if (service.Connection == OnlineConnection.Online && Time.unscaledTime >= nextRefreshAt)
            {
                RefreshAll();
            }
            // Cheap on most frames, because it returns early while neither revision has changed.
            CheckVersionGate(false);
            // ボタンの見た目が状態とズレたら作り直す。
            bool buttonShowsCancel = "やめる" == UIKit.GetButtonLabel(queueButton).text;
            if (buttonShowsCancel != service.InQueue)
            {
                Refresh();
                BuildDeckGrid();
            }
        }

        // ======== 更新ガード ========

        /// <summary>アプリの版が古くて対戦できないとき true。</summary>
        public bool VersionBlocked { get { return CatalogGate.Blocks(gateKind); } }

        /// <summary>
        /// Returns Unknown unless live-ops data was fetched during this launch. Otherwise it judges
        /// the app's own version against the minimum and latest versions in that data.
        /// </summary>
        private static CatalogGateKind CurrentGate()
        {
            LiveOpsClient live = LiveOpsClient.Instance;
            if (live == null || !live.FetchedThisLaunch || live.Data == null)
            {
                return CatalogGateKind.Unknown;
            }
            return CatalogGate.Judge(live.Data.minAppVersion, live.Data.appVersion, BuildInfo.Version, true);
        }

        private static string BlockedInviteNotice()
        {
            return "アプリを更新するまで受けられないので、申し込みをことわりました";
        }

        private static string BlockedNotice()
        {
            return "このアプリの版では遊べなくなりました。アプリを更新してください";
        }

        /// <summary>
        /// マスタ／更新確認 を取り込んだらすぐに読み直す。
        /// 前の結果で開いた申し込みは、出るより前にことわる。
        /// </summary>
        private void CheckVersionGate(bool force)
        {
            LiveOpsClient live = LiveOpsClient.Instance;
            AutoUpdater updater = AutoUpdater.Instance;
            int liveOpsRevision = live != null ? live.Revision : -1;
            int updaterRevision = updater != null ? updater.Revision : -1;
            if (!force && liveOpsRevision == gateLiveOpsRevision && updaterRevision == gateUpdaterRevision)
            {
                return;
            }
            gateLiveOpsRevision = liveOpsRevision;
            gateUpdaterRevision = updaterRevision;

            CatalogGateKind kind = CurrentGate();
            bool changed = kind != gateKind;
            gateKind = kind;

            // Only on a transition into blocked, and only for an unanswered dialog, so the same
            // invite is never declined twice.
            if (changed && VersionBlocked && inviteDialog != null && !inviteDialog.IsAnswered)
            {
                string id = inviteDialog.InviteId;
                inviteDialog.Close();
                inviteDialog = null;
                service.ReplyInvite(id, false, null);
                ShowNotice(BlockedInviteNotice());
            }
            BuildVersionBand();
            // When forced (from Init), the list redraw and Refresh are skipped, because Init calls
            // Refresh itself right after.
            if (changed && !force)
            {
                BuildList();
                Refresh();
            }
        }

        /// <summary>下の対戦の欄のかわりに出す、更新のお知らせ。</summary>
        private void BuildVersionBand()
        {
            if (versionBand != null)
            {
                Destroy(versionBand.gameObject);
                versionBand = null;
            }
            if (!VersionBlocked || queuePanel == null)
            {
                return;
            }
            string detail;
            string buttonText;
            Action onClick;
            bool buttonOnce;
            UpdateGuide(AutoUpdater.Instance, out detail, out buttonText, out onClick, out buttonOnce);
            // タグの記号は画面の文字にしない。
            detail = (detail ?? "").Replace("<", "").Replace(">", "");

            versionBand = UIKit.CreateRect("VersionBand", queuePanel);
            UIKit.Place(versionBand, new Vector2(0f, 34f), new Vector2(820f, 106f));
            Image bg = UIKit.CreateImage("Bg", versionBand, Theme.WithAlpha(Theme.Background, 0.92f), Sprites.RoundedRect, true, false);
            UIKit.Stretch(bg.rectTransform, 0f, 0f, 0f, 0f);
            UIKit.AddOutline(bg, Theme.WithAlpha(Theme.Accent, 0.8f), 2f);
            bool hasButton = buttonText != null;
            // With a button, the text moves left and narrows from 780 to 530 units to leave room
            // on the right.
            float textX = hasButton ? -130f : 0f;
            float textW = hasButton ? 530f : 780f;
            UIKit.CreateText("Title", versionBand, "更新が必要です", 26, Theme.Accent,
                new Vector2(textX, 30f), new Vector2(textW, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
            UIKit.FitWrappedText(UIKit.CreateText("Detail", versionBand, "", 20, Theme.SubText,
                new Vector2(textX, -18f), new Vector2(textW, 58f), TextAnchor.MiddleCenter), detail, 14, 20);
            if (hasButton)
            {
                // Declared before creation so the click delegate can reach the button and disable
                // it after the first press, when the guide asked for that.
                Button button = null;
                bool once = buttonOnce;
                button = UIKit.CreateButton("VersionButton", versionBand, buttonText, new Vector2(275f, 0f),
                    new Vector2(240f, 66f), buttonOnce ? Theme.ButtonPrimary : Theme.Button,
                    delegate
                    {
                        if (once && button != null)
                        {
                            button.interactable = false;
                        }
                        onClick();
                    }, 22);
            }
            // Hidden while queued, matching Refresh, which shows the band only when blocked and
            // not queued.
            versionBand.gameObject.SetActive(!service.InQueue);
        }

        /// <summary>更新の状態に合わせた案内の文と、ボタンの文字・動作を決める。</summary>
        private static void UpdateGuide(AutoUpdater up, out string detail, out string buttonLabel,
                                        out Action onClick, out bool primary)
        {
            buttonLabel = null;
            onClick = null;
            primary = false;
            string versionLabel = up != null && !string.IsNullOrEmpty(up.BandVersion) ? "v" + up.BandVersion : "新しい版";
            // Each case that dereferences up is reached only when up is non-null, because a null
            // updater maps to None.
            switch (up != null ? up.BandKind : UpdateBandKind.None)
            {
                case UpdateBandKind.Ready:
                    detail = versionLabel + " に更新できます。更新すると、また対戦できます";
                    buttonLabel = "再起動して更新";
                    onClick = up.ApplyAndRestart;
                    primary = true;
                    break;
                case UpdateBandKind.Downloading:
                    detail = versionLabel + " をダウンロードしています（" + up.ProgressPercent + "%）。終わると、ここから更新できます";
                    break;
                case UpdateBandKind.Installing:
                    detail = versionLabel + " に更新しています…";
                    break;
                case UpdateBandKind.Blocked:
                case UpdateBandKind.Failed:
                    detail = (string.IsNullOrEmpty(up.BandMessage) ? "自動で更新できませんでした" : up.BandMessage)
                        + (up.HasDownloadPage ? "。ダウンロードページから新しい版を入れてください" : "");
                    if (up.HasDownloadPage)
                    {
                        buttonLabel = "ダウンロードページ";
                        onClick = up.OpenDownloadPage;
                    }
                    break;
                default:
                    // With no active band, the text depends on whether automatic updating is on. A
                    // download-page button is offered only when the updater is active and has a
                    // page.
                    if (up != null && up.IsActive)
                    {
                        detail = AutoUpdater.AutoUpdateEnabled
                            ? "アプリを起動し直すと、新しい版を自動で確かめて更新します"
                            : "設定の「自動で更新」が切になっています。入にして起動し直すか、ダウンロードページから入れてください";
                        if (up.HasDownloadPage)
                        {
                            buttonLabel = "ダウンロードページ";
                            onClick = up.OpenDownloadPage;
                        }
                    }
                    else
                    {
                        detail = "ダウンロードページから新しい版を入れると、また対戦できます";
                    }
                    break;
            }
        }

        // -------- テストフック --------
        /// <summary>番号でおためしデッキを選ぶ（自動テスト用）。</summary>
        public void DebugSelectPreset(int index)
        {
            // Same as the public SelectPreset. It wraps out-of-range numbers.
            SelectPreset(index);
        }

        /// <summary>ランダム対戦を開始する（自動テスト用）。</summary>
        public bool DebugStartRandomMatch()
        {
            return StartRandomMatch();
        }

        /// <summary>架空の申し込みを受けたことにして申し込みダイアログを出す（自動テスト用）。</summary>
        public void DebugShowInvite()
        {
            // Does nothing unless the service is the fake implementation.
            FakeOnlineService fake = service as FakeOnlineService;
            if (fake != null)
            {
                fake.DebugReceiveInvite();
            }
        }

        /// <summary>申し込みの結果を直接出す（撮影用。理由の文から見た目だけ見る）。</summary>
        public void DebugShowInviteResult(string reason)
        {
            // Feeds a rejected result straight into OnInviteResult. A null reason becomes empty,
            // which shows the generic cancelled text.
            OnInviteResult(new InviteResultMsg { inviteId = "capture", accepted = false, reason = reason ?? "" });
        }
    }
}
