/*
 * Runs one card-and-stone battle on screen: it builds the UI, drives the turn loop as a coroutine,
 * and turns each list of BattleEvent values into timed animations, log lines and sounds. Init
 * takes one of two paths. Local play (CPU, story, tutorial) builds a GameState with GameEngine
 * from a seed and runs Run. Online play decodes the state the server sent and runs RunOnline,
 * which drains a queue that the service event handlers fill. Board and hand callbacks set
 * selected, hovered and finally moveRequested, which the running loop polls once per frame. Every
 * wait goes through W or D, so the shared speed value scales all pacing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalneLio.Core;
using DalneLio.Core.Net;
using DalneLio.Game.Audio;
using DalneLio.Game.Battle;
using DalneLio.Game.Online;
using DalneLio.Game.Story;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game
{
/// <summary>
/// Arrays here are indexed by seat: seat 0 is the local side shown as white and owns the visible
/// hand, and seat 1 is the opponent shown as black.
/// </summary>
public sealed class BattleScreen : MonoBehaviour
{
    // ─── レイアウト（キャンバス1280×720）────────────────────────────
    private static readonly Vector2 BoardCenter = new Vector2(0f, 105f);
    /// <summary>
    /// Anchored positions measured from the canvas center. The left column at x −720 holds the
    /// opponent panel on top, the turn info in the middle and the local panel at the bottom. The
    /// right column at x 720 holds the detail panel and the log.
    /// </summary>
    private static readonly Vector2 HandCenter = new Vector2(0f, -420f);
    private static readonly Vector2 CpuPanelCenter = new Vector2(-720f, 375f);
    private static readonly Vector2 PlayerPanelCenter = new Vector2(-720f, -375f);
    private static readonly Vector2 TurnInfoCenter = new Vector2(-720f, 0f);
    /// <summary>
    /// DetailSize also places the detail title and body in BuildUI. The title sits DetailSize.y / 2
    /// − 24 = 196 units above the panel center.
    /// </summary>
    private static readonly Vector2 DetailCenter = new Vector2(720f, 300f);
    private static readonly Vector2 DetailSize = new Vector2(420f, 440f);
    private static readonly Vector2 LogCenter = new Vector2(720f, -185f);
    private static readonly Vector2 LogSize = new Vector2(420f, 450f);

    private static readonly Color PlayerLogColor = Theme.PlayerText;
    private static readonly Color CpuLogColor = Theme.CpuText;
    /// <summary>
    /// Log colors: dim is used for turn-start lines, the combo color for combo skills and their
    /// beam, and the poison color for poison ticks and status effects.
    /// </summary>
    private static readonly Color DimLogColor = Theme.Hex("#6F7A99");
    private static readonly Color ComboColor = Theme.Hex("#7FD4FF");
    private static readonly Color PoisonColor = Theme.Hex("#C98BFF");

    /// <summary>
    /// FlipDuration sets both the length of each cell's flip and the wait after a Flipped event.
    /// ShotFlight is both the projectile travel time and the pause before its impact. A single hit
    /// of BigDamage or more also shakes and flashes the whole screen.
    /// </summary>
    private const float FlipDuration = 0.3f;
    private const float ShotFlight = 0.24f;
    private const int BigDamage = 1000;

    // ─── 状態 ───────────────────────────────────────────────────────
    private GameRoot root;
    private BattleSetup setup;
    private GameState state;
    /// <summary>
    /// ai[1] plays the opponent in local matches, and ai[0] plays the local seat when playerIsAI is
    /// set. An online match creates only ai[0].
    /// </summary>
    private readonly AIPlayer[] ai = new AIPlayer[2];
    /// <summary>
    /// When set, the local seat is played by ai[0] instead of waiting for clicks. It is used for
    /// automated runs.
    /// </summary>
    private bool playerIsAI;
    /// <summary>
    /// Text for the opponent panel. Locally it is the label plus the difficulty in small grey rich
    /// text; online it is the opponent's name.
    /// </summary>
    private string cpuDisplayName;

    private BoardView board;
    private HandView hand;
    private readonly PlayerPanel[] panels = new PlayerPanel[2];
    private LogView log;
    private Banner banner;

    private Text turnText, whoText, hintText;
    private Text whiteCountText, blackCountText, advantageText;
    private Text detailTitle, detailBody, previewText;
    private Button speedButton;
    private RectTransform fxLayer, dialogLayer;

    private FxSystem fx;
    private RectTransform boardRect, screenRect;
    /// <summary>
    /// Set by each Placed event so that a later combo SkillActivated in the same move can draw a
    /// beam from the placed cell to the cell whose combo fired.
    /// </summary>
    private BoardPos? lastPlacedPos;
    /// <summary>
    /// Set by SkillActivated and consumed by the next StatusApplied in PlayStatusFx, which then
    /// resets it to None.
    /// </summary>
    private SkillEffect lastSkillEffect;
    /// <summary>
    /// The latest pop-out and cut-in effects, exposed read-only through ActivePop and ActiveCutIn.
    /// </summary>
    private CharacterMotion lastPop, lastCutIn;
    /// <summary>
    /// Time.time of the last shot, impact or skill cut-in; it stays −1 until the first one happens.
    /// </summary>
    private float lastBigEffectTime = -1f;

    // ─── 操作 ───────────────────────────────────────────────────────
    private int selected = -1;
    private BoardPos? hovered;
    /// <summary>
    /// True only between BeginHumanTurn and EndHumanTurn. Clicks, previews and hint restores are
    /// ignored outside that window.
    /// </summary>
    private bool waitingHuman;
    /// <summary>
    /// Handshake with the loop coroutine: OnCellClicked stores the hand index and cell and raises
    /// this flag, then the loop reads and clears it.
    /// </summary>
    private bool moveRequested;
    private int requestedHand;
    private BoardPos requestedPos;
    private bool gameOverShown;
    private int movesPlayed;
    /// <summary>
    /// speed switches between baseSpeed and twice baseSpeed. Both start at setup.Speed, so the
    /// speed button first reads ×1.
    /// </summary>
    private float speed = 1f, baseSpeed = 1f;
    /// <summary>
    /// Counts popups within one move so that successive numbers spread out around the panel. It is
    /// reset to 0 at every move.
    /// </summary>
    private int popupIndex;
    /// <summary>
    /// Time.time at which a flashed error hint reverts to pendingHintText. A value of −1 means no
    /// revert is pending.
    /// </summary>
    private float hintResetAt = -1f;

    // ─── チュートリアル ─────────────────────────────────────────────
    private int tutorialHand = -1;
    private BoardPos tutorialPos;
    /// <summary>
    /// True while the local loop holds the opponent's turn for a tutorial explanation. It counts as
    /// a ready state for tutorial targets.
    /// </summary>
    private bool tutorialIdle;
    private RectTransform affinityArea;
    /// <summary>
    /// The open tutorial surrender dialog. It prevents a second dialog and keeps tutorial pointers
    /// hidden while it is up.
    /// </summary>
    private GameObject tutorialConfirm;

    // ─── オンライン ─────────────────────────────────────────────────
    private OnlineMatchInfo onlineInfo;
    private IOnlineService service;
    private bool subscribed;
    /// <summary>
    /// Service callbacks only enqueue here. RunOnline dequeues in arrival order, so the game state
    /// is replaced only inside the coroutine and never in the middle of an animation.
    /// </summary>
    private readonly Queue<OnlineInboxItem> onlineInbox = new Queue<OnlineInboxItem>();
    /// <summary>
    /// Raised after a local move is sent. It is cleared by an applied message for seat 0, by a
    /// server error, by a resync, or after AppliedTimeout seconds.
    /// </summary>
    private bool awaitingApplied;
    private float awaitingSince;
    /// <summary>
    /// realtimeSinceStartup at which the current turn runs out, or −1 when the server gave no
    /// deadline.
    /// </summary>
    private float deadlineAt = -1f;
    /// <summary>
    /// Message shown as a flashed hint at the start of the next local turn, for example after a
    /// send failure or a timeout.
    /// </summary>
    private string pendingErrorText;
    /// <summary>
    /// The first GameOver for this match. Later ones are ignored, and once it is set, status and
    /// error handlers stop reacting.
    /// </summary>
    private GameOverMsg onlineGameOver;
    /// <summary>
    /// Any non-null value ends the online loop without a result, and FinishOnline shows this text
    /// in its dialog.
    /// </summary>
    private string onlineAbortText;
    private bool resignSent;
    /// <summary>
    /// Seconds of real time to wait for the server to confirm a sent move before letting the player
    /// try again.
    /// </summary>
    private const float AppliedTimeout = 10f;
    /// <summary>
    /// The turn timer is drawn as urgent when 10 or fewer seconds remain.
    /// </summary>
    private const int UrgentSeconds = 10;
    /// <summary>
    /// Minimum real-time gap between two reconnect log lines. The start value of −100 makes sure
    /// the first resync is always logged.
    /// </summary>
    private const float ResyncNoticeInterval = 3f;
    private float lastResyncNoticeAt = -100f;

    private Image connectionBar;
    private Text connectionText;
    private bool opponentConnected = true;
    /// <summary>
    /// realtimeSinceStartup until which the server keeps a disconnected opponent's seat open, or −1
    /// when nobody is disconnected.
    /// </summary>
    private float opponentGraceUntil = -1f;
    private GameObject connectionDialog;

    /// <summary>
    /// One queued server message. ReceivedAt is taken when the message arrives, so turn deadlines
    /// count from that moment and not from when the coroutine gets to the message.
    /// </summary>
    private sealed class OnlineInboxItem
    {
        public object Msg;
        public float ReceivedAt;
    }

    public CharacterMotion ActivePop => lastPop;
    public CharacterMotion ActiveCutIn => lastCutIn;
    public bool IsGameOver => gameOverShown;
    public bool IsWaitingForHuman => waitingHuman;
    public int MovesPlayed => movesPlayed;
    public GameState State => state;
    public float LastBigEffectTime => lastBigEffectTime;
    public bool IsOnline => onlineInfo != null;
    public GameOverMsg OnlineResult => onlineGameOver;
    public string OnlineOpponentName => onlineInfo?.OpponentName;
    /// <summary>
    /// Returns 0 before BuildUI has created the effect system.
    /// </summary>
    public int EffectParticleCount => fx != null ? fx.ActiveCount : 0;

    /// <summary>ストーリーモードでの対戦か（オンライン対戦ならfalse）</summary>
    public bool IsStory => !IsOnline && setup != null && setup.IsStory;
    public string StoryStageId => IsStory ? setup.StoryStageId : null;

    /// <summary>チュートリアルでの対戦か</summary>
    public bool IsTutorial => !IsOnline && setup != null && setup.Tutorial;

    /// <summary>チュートリアルをもう一度遊ぶ版か</summary>
    public bool IsTutorialReplay => IsTutorial && setup.TutorialReplay;

    /// <summary>テスト用：プレイヤーの席をAI扱いにする</summary>
    public void DebugSetPlayerAI(bool isAI) => playerIsAI = isAI;

    /// <summary>
    /// Test helper. It selects hand card 0 and hovers the legal cell that flips the most stones,
    /// which makes the move preview appear. It returns false when no local move is possible.
    /// </summary>
    public bool DebugShowPreview()
    {
        if (!waitingHuman || state == null || state.IsOver) return false;
        if (state.Players[0].Hand.Count == 0) return false;
        List<BoardPos> moves = GameEngine.GetLegalMoves(state);
        if (moves.Count == 0) return false;
        // Clicking card 0 while it is already selected would deselect it, so the click is skipped
        // in that case.
        if (selected != 0) OnCardClicked(0);
        BoardPos pos = moves[0];
        // best starts at −1, so the first legal cell is always taken. On a tie the earlier cell in
        // the list wins because only a strictly larger count replaces it.
        int best = -1;
        foreach (BoardPos pp in moves)
        {
            // Total number of stones the current player would flip at this cell, summed over every
            // flip line.
            int flips = state.Board.GetFlipLines(pp, state.Current).Sum(l => l.Cells.Count);
            if (flips > best) { best = flips; pos = pp; }
        }
        OnCellEntered(pos);
        return true;
    }

    /// <summary>
    /// Prepares the match and starts its coroutine. The GameState must exist before BuildUI,
    /// because the panels and the affinity hint read the players and the opponent leader.
    /// </summary>
    public void Init(GameRoot root, BattleSetup setup)
    {
        this.root = root;
        this.setup = setup ?? new BattleSetup();
        // A Speed of zero or less falls back to 1.
        baseSpeed = speed = this.setup.Speed > 0f ? this.setup.Speed : 1f;

        // ─── オンライン対戦：サーバーが配った状態から始める ─────────
        // デッキ・役割・乱数はサーバー側が持つ。ローカルでは組み立てない
        if (this.setup.Online != null) { InitOnline(); return; }

        // ゲーム開始時に1回だけ乱数種を決める
        int seed = this.setup.Seed != 0 ? this.setup.Seed : UnityEngine.Random.Range(1, int.MaxValue);
        var rng = new System.Random(seed);

        // An explicit deck wins; otherwise the preset id is used, and an empty id falls back to
        // the "flame" preset.
        var playerDeck = this.setup.PlayerDeck
            ?? DeckPresets.Get(string.IsNullOrEmpty(this.setup.PlayerDeckId) ? "flame" : this.setup.PlayerDeckId);
        // CPU deck choice, in order: an explicit definition, then a preset id, then a seeded
        // random preset that differs from the player's. If no other preset exists, the player's
        // deck is mirrored.
        DeckDefinition cpuDeckDef;
        if (this.setup.CpuDeck != null) cpuDeckDef = this.setup.CpuDeck;
        else if (!string.IsNullOrEmpty(this.setup.CpuDeckId)) cpuDeckDef = DeckPresets.Get(this.setup.CpuDeckId);
        else
        {
            List<DeckDefinition> candidates = DeckPresets.All.Where(d => d.Id != playerDeck.Id).ToList();
            cpuDeckDef = candidates.Count > 0 ? candidates[rng.Next(candidates.Count)] : playerDeck;
        }
        // Any FirstPlayer value other than 0 or 1 means a seeded coin flip.
        int firstPlayer = (this.setup.FirstPlayer == 0 || this.setup.FirstPlayer == 1) ? this.setup.FirstPlayer : rng.Next(2);

        playerIsAI = this.setup.PlayerIsAI;
        cpuDisplayName = Label(1) + "<size=20><color=#A9B2CC>　" + DifficultyNames.JapaneseName(this.setup.Difficulty) + "</color></size>";

        List<BattleEvent> initEvents = new List<BattleEvent>();
        // CreateGame fills initEvents with the opening events, such as the deal. Run plays these
        // before the first turn.
        state = GameEngine.CreateGame(playerDeck, cpuDeckDef, seed, firstPlayer, "あなた", EnemyShortName, playerIsAI, true, initEvents);

        // ストーリー：相手の初期HPを戦いごとに変える
        if (this.setup.CpuHpPercent > 0 && this.setup.CpuHpPercent != 100)
            new StoryRule(this.setup.CpuHpPercent, StoryRule.RandomFirst).ApplyTo(state, 1);

        // The two AI seeds are derived from the match seed in different ways, so the two seats do
        // not draw the same random sequence.
        ai[0] = new AIPlayer(this.setup.Difficulty, seed * 31 + 7);
        ai[1] = new AIPlayer(this.setup.Difficulty, seed ^ 49721811);

        // Order matters here: BuildUI creates the views, tutorial targets point into those views,
        // SyncAll fills them from state, and only then does the log exist to receive the opening
        // lines.
        BuildUI();
        if (IsTutorial) RegisterTutorialTargets();
        SyncAll();

        if (IsStory && StoryData.TryGetStage(this.setup.StoryStageId, out StoryStage st))
        {
            log.Add("ストーリー " + StoryFlow.Caption(st), Theme.Accent);
            if (st.Rule.HasSpecial) log.Add("特別ルール：" + st.Rule.Description, Theme.Danger);
        }
        log.Add("対戦開始！ " + playerDeck.Name + " vs " + cpuDeckDef.Name, Theme.Accent);
        log.Add("あなたは白（○）、" + EnemyShortName + "は黒（●）", Theme.Accent);
        log.Add(Label(firstPlayer) + "の先攻です", Theme.Accent);

        StartCoroutine(Run(initEvents));
    }

    // ─── UI構築 ─────────────────────────────────────────────────────
    private void BuildUI()
    {
        // The screen's own RectTransform is the parent of every widget, and sibling order decides
        // what draws on top.
        RectTransform parent = (RectTransform)transform;

        board = BoardView.Create(parent, BoardCenter);
        // Board input is routed into the handlers below. Each handler checks waitingHuman itself.
        board.CellClicked = OnCellClicked;
        board.CellEntered = OnCellEntered;
        board.CellExited = OnCellExited;
        board.CellLongPressed = OnCellLongPressed;

        hand = HandView.Create(parent, HandCenter);
        hand.CardClicked = OnCardClicked;
        hand.CardHovered = OnCardHovered;
        hand.CardLongPressed = OnCardLongPressed;

        panels[1] = PlayerPanel.Create(parent, CpuPanelCenter, 1);
        panels[0] = PlayerPanel.Create(parent, PlayerPanelCenter, 0);
        // Seat 0 shows the owner label; seat 1 shows cpuDisplayName, which includes the difficulty
        // locally or the opponent's name online.
        panels[0].SetStatic(state.Players[0], Theme.OwnerLabel(0));
        panels[1].SetStatic(state.Players[1], cpuDisplayName);

        // 手番パネル：手数・番・石の数
        Image turnPanel = UIKit.CreatePanel("TurnInfo", parent, TurnInfoCenter, new Vector2(400f, 380f), Theme.WithAlpha(Theme.Panel, 0.55f));
        turnText = UIKit.CreateText("Turn", turnPanel.transform, "", 22, Theme.SubText, new Vector2(0f, 160f), new Vector2(380f, 30f), TextAnchor.MiddleCenter, FontStyle.Bold);
        whoText = UIKit.CreateText("Who", turnPanel.transform, "", 38, Theme.Text, new Vector2(0f, 118f), new Vector2(390f, 52f), TextAnchor.MiddleCenter, FontStyle.Bold);
        UIKit.AddShadow(whoText, new Color(0f, 0f, 0f, 0.5f));
        // The white and black stone counts sit between the turn owner and the hint text.
        BuildStoneCount(turnPanel.transform, new Vector2(0f, 56f));
        hintText = UIKit.CreateText("Hint", turnPanel.transform, "", 22, Theme.Text, new Vector2(0f, -12f), new Vector2(360f, 76f), TextAnchor.MiddleCenter);
        // Long hints shrink down to size 14 instead of overflowing the hint box.
        UIKit.BestFit(hintText, 14, 22);

        // 属性の相性（じゃんけん）
        UIKit.CreateText("AffinityTitle", turnPanel.transform, "属性の相性", 18, Theme.SubText, new Vector2(0f, -74f), new Vector2(360f, 28f), TextAnchor.MiddleCenter, FontStyle.Bold);
        // The three elements are drawn as a cycle that returns to the first one, so the loop
        // closes visibly.
        UIKit.CreateText("Affinity", turnPanel.transform,
            Colored(Element.Flame) + " ▶ " + Colored(Element.Gale) + " ▶ " + Colored(Element.Aqua) + " ▶ " + Colored(Element.Flame),
            26, Theme.Text, new Vector2(0f, -104f), new Vector2(360f, 36f), TextAnchor.MiddleCenter, FontStyle.Bold);
        // The "0.##" format prints a multiplier such as 1.5 as "1.5" and 2.0 as "2".
        UIKit.CreateText("AffinityNote", turnPanel.transform, "有利 ×" + ElementRules.AdvantageMultiplier.ToString("0.##") + "　不利 ×" + ElementRules.DisadvantageMultiplier.ToString("0.##") + "（相手リーダーの属性で判定）", 15, Theme.SubText, new Vector2(0f, -134f), new Vector2(370f, 26f), TextAnchor.MiddleCenter);

        // 属性表の範囲（チュートリアルの指し先）
        affinityArea = UIKit.CreateRect("AffinityArea", turnPanel.transform);
        // An invisible rectangle covering the affinity title, cycle and note. It is only used as
        // the tutorial pointer target for "battle.element".
        UIKit.Place(affinityArea, new Vector2(0f, -118f), new Vector2(380f, 120f));
        // Computed once from the opponent leader when the UI is built; the text is not refreshed
        // later.
        Element winning = WinningElementAgainst(state.Players[1].Leader.Element);
        advantageText = UIKit.CreateText("Advantage", turnPanel.transform, "", 18, Theme.Text, new Vector2(0f, -162f), new Vector2(370f, 28f), TextAnchor.MiddleCenter);
        advantageText.text = "相手リーダーに有利なのは " + Colored(winning) + " 属性";

        // 詳細（右上）
        Image detail = UIKit.CreatePanel("Detail", parent, DetailCenter, DetailSize, Theme.Panel);
        // Text widths are DetailSize.x minus a margin, so changing DetailSize keeps the title and
        // body inside the panel.
        detailTitle = UIKit.CreateText("Title", detail.transform, "", 20, Theme.SubText, new Vector2(0f, DetailSize.y / 2f - 24f), new Vector2(DetailSize.x - 30f, 30f), TextAnchor.MiddleLeft, FontStyle.Bold);
        detailBody = UIKit.CreateText("Body", detail.transform, "", 19, Theme.Text, new Vector2(0f, 28f), new Vector2(DetailSize.x - 36f, 290f), TextAnchor.UpperLeft);
        detailBody.lineSpacing = 1.05f;
        Image previewBg = UIKit.CreateImage("PreviewBg", detail.transform, new Color(0f, 0f, 0f, 0.25f), Sprites.RoundedRect, true, false);
        UIKit.Place(previewBg.rectTransform, new Vector2(0f, -165f), new Vector2(DetailSize.x - 24f, 92f));
        previewText = UIKit.CreateText("Preview", previewBg.transform, "", 22, Theme.Accent, TextAnchor.MiddleCenter, FontStyle.Bold);
        UIKit.Stretch(previewText.rectTransform, 8f, 4f, 8f, 4f);
        UIKit.BestFit(previewText, 12, 22);
        // Needs EnemyShortName, which depends on setup, and setup is already assigned by this
        // point.
        ShowDefaultDetail();

        // 対戦ログ（右下）
        log = LogView.Create(parent, LogCenter, LogSize, EnemyShortName);

        speedButton = UIKit.CreateButton("Speed", parent, "", new Vector2(615f, -478f), new Vector2(200f, 64f), Theme.Button, ToggleSpeed, 26);
        UpdateSpeedLabel();
        UIKit.CreateButton("Surrender", parent, "降参", new Vector2(825f, -478f), new Vector2(200f, 64f), Theme.Danger, OnSurrender, 26);

        banner = Banner.Create(parent, BoardCenter, new Vector2(760f, 120f)); // 盤面の中央正面に出し、盤全体を覆わない

        // fxLayer is created after the widgets and dialogLayer after fxLayer. Later siblings draw
        // on top, so effects cover the board and dialogs cover the effects.
        fxLayer = UIKit.CreateRect("Fx", parent);
        UIKit.Stretch(fxLayer);
        fx = FxSystem.Create(fxLayer);
        // fx keeps its own copy of speed, so ToggleSpeed has to update it as well.
        fx.Speed = speed;
        boardRect = (RectTransform)board.transform;
        screenRect = parent;
        dialogLayer = UIKit.CreateRect("Dialogs", parent);
        UIKit.Stretch(dialogLayer);
    }

    // ─── チュートリアル用の指し先 ────────────────────────────────────
    private void RegisterTutorialTargets()
    {
        // Tutorial pointers are lambdas evaluated on demand, and a null result hides the pointer.
        // During a long-press beat the hand target is the first shown slot; otherwise it is the
        // guided slot, and only while the player is choosing.
        TutorialTargets.Register(this, "battle.hand", () =>
            TutorialDirector.CurrentBeat != null && TutorialDirector.CurrentBeat.Kind == TutorialBeatKind.LongPress
                ? hand.SlotRect(hand.FirstShownSlot())
                : waitingHuman && tutorialHand >= 0 ? hand.SlotRect(tutorialHand) : null);
        // The target cell is pointed at only after the guided card is actually selected.
        TutorialTargets.Register(this, "battle.cell", () =>
            waitingHuman && tutorialHand >= 0 && selected == tutorialHand
                ? (RectTransform)board.Cell(tutorialPos).transform : null);
        // Points at the enemy panel's "HpBarBg" child when it exists, and at the whole panel
        // otherwise.
        TutorialTargets.Register(this, "battle.hp.enemy", () =>
        {
            Transform bar = panels[1] != null ? panels[1].transform : null;
            if (bar == null) return null;
            Transform hpBar = bar.Find("HpBarBg");
            return (RectTransform)(hpBar != null ? hpBar : bar);
        });
        TutorialTargets.Register(this, "battle.element", () => affinityArea);
        TutorialTargets.Register(this, "battle.corner", () =>
            state != null ? (RectTransform)board.Cell(TutorialBattle.ShowCorner(state)).transform : null);
        // Pointers may show while the player is choosing, while the loop is idling for an
        // explanation, or after the game ends, but never while a detail overlay or the tutorial
        // confirm dialog is open.
        TutorialTargets.SetReady(this, () => (waitingHuman || tutorialIdle || gameOverShown)
            && !IsDetailOpen && tutorialConfirm == null);
    }

    /// <summary>
    /// お任せのとき、入門の白に指させる手を選ぶ。
    /// 見つからなければ、置ける所に置く
    /// </summary>
    private void ChooseTutorialMove()
    {
        // Reset every local turn. Tutorial steps other than 2 and 4 leave no guided move.
        tutorialHand = -1;
        int step = TutorialDirector.CurrentStep;
        if (step == 2)
        {
            if (TutorialBattle.TryFindFirstMove(state, out int fh, out BoardPos fp)) { tutorialHand = fh; tutorialPos = fp; }
            return;
        }
        if (step == 4)
        {
            if (TutorialBattle.TryFindComboMove(state, out int ch, out BoardPos cp)) { tutorialHand = ch; tutorialPos = cp; }
            else
            {
                // 勝てる組み合わせが無い形になった。引き分けにしないために、置ける所に置く
                List<BoardPos> legal = GameEngine.GetLegalMoves(state);
                // Falls back to hand slot 0 at the first legal cell, so step 4 still has a move to
                // point at.
                if (legal.Count > 0) { tutorialHand = 0; tutorialPos = legal[0]; }
            }
        }
    }

    /// <summary>結果の行き先を案内に向ける</summary>
    private void ShowTutorialResult()
    {
        // Captured into a local before the closure so the button always follows the mode the
        // battle started in.
        bool replay = IsTutorialReplay;
        // The retry callback is empty because the Retry button is hidden below; only the second
        // button leads anywhere.
        var overlay = ResultOverlay.Show(dialogLayer, state, () => { }, () =>
        {
            if (replay) root.ShowTitle();
            else { TutorialDirector.Signal("result.gacha"); root.ShowGacha(); }
        }, replay ? "タイトルへ" : "ガチャへ");
        // The true argument includes inactive children, so the buttons are found even before the
        // overlay is shown.
        foreach (Button b in overlay.GetComponentsInChildren<Button>(true))
        {
            if (b.name == "Retry") { b.gameObject.SetActive(false); continue; }
            if (b.name == "Title")
            {
                var tr = (RectTransform)b.transform;
                // Keeps the vertical position and moves the remaining button to the horizontal
                // center, since Retry has been hidden.
                tr.anchoredPosition = new Vector2(0f, tr.anchoredPosition.y);
                // 入門の次はガチャなので、行き先のボタンを目立たせる
                if (b.targetGraphic is Image timg) timg.color = Theme.ButtonPrimary;
                TutorialTargets.Register(this, "result.gacha", b);
            }
        }
    }

    /// <summary>
    /// Wraps the element's Japanese name in a rich-text color tag using its theme color.
    /// </summary>
    private static string Colored(Element e) => "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.ElementColor(e)) + ">" + ElementRules.JapaneseName(e) + "</color>";

    /// <summary>
    /// White goes on the left (sign −1) and black on the right. Each stone sits 128 units from the
    /// center, and each count sits 58 units from it, aligned toward the dash between them.
    /// </summary>
    private void BuildStoneCount(Transform parent, Vector2 center)
    {
        for (int owner = 0; owner < 2; owner++)
        {
            float sign = owner == 0 ? -1f : 1f;
            Vector2 p = center + new Vector2(sign * 128f, 0f);
            Image shadow = UIKit.CreateImage("StoneShadow" + owner, parent, new Color(0f, 0f, 0f, 0.5f), Sprites.SoftCircle, false, false);
            UIKit.Place(shadow.rectTransform, p + new Vector2(2f, -4f), new Vector2(52f, 52f));
            PieceVisual.Create(parent, p, 46f, "Stone" + owner).Set(owner, null);
            Text count = UIKit.CreateText("Count" + owner, parent, "", 40, Theme.OwnerTextColor(owner), center + new Vector2(sign * 58f, 0f), new Vector2(84f, 50f), owner == 0 ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.AddShadow(count, new Color(0f, 0f, 0f, 0.5f));
            if (owner == 0) whiteCountText = count; else blackCountText = count;
        }
        UIKit.CreateText("Dash", parent, "−", 34, Theme.SubText, center, new Vector2(40f, 50f), TextAnchor.MiddleCenter, FontStyle.Bold);
    }

    /// <summary>
    /// Returns the first element in enum order that beats the defender, or the defender itself when
    /// none does.
    /// </summary>
    private static Element WinningElementAgainst(Element defender)
    {
        foreach (Element e in System.Enum.GetValues(typeof(Element)))
            if (ElementRules.Beats(e, defender)) return e;
        return defender;
    }

    // ─── メインループ ───────────────────────────────────────────────
    private float D(float seconds) => seconds / speed;
    /// <summary>
    /// Builds a fresh scaled wait each call, so a speed change only affects waits created after it.
    /// </summary>
    private WaitForSeconds W(float seconds) => new WaitForSeconds(seconds / speed);

    /// <summary>
    /// Local match loop: it plays the opening events, then alternates AI turns and human turns
    /// until the state reports the game is over.
    /// </summary>
    private IEnumerator Run(List<BattleEvent> initialEvents)
    {
        // 開始時のイベント（配札など）を流す
        yield return W(0.3f);
        yield return PlayEvents(initialEvents);
        SyncAll();

        while (!state.IsOver)
        {
            int current = state.Current;
            UpdateTurnInfo(current, state.TurnNumber);

            // The opponent seat always moves through the AI here, and so does the local seat when
            // playerIsAI is set.
            if (current == 1 || playerIsAI)
            {
                // チュートリアル：順番が来てから説明が出るのを待つ。説明を読む間に相手に指されてしまわないように
                if (IsTutorial) { while (TutorialDirector.HoldsBattle) { tutorialIdle = true; yield return null; } tutorialIdle = false; }
                whoText.text = Label(current) + "の番";
                hintText.text = "<color=#A9B2CC>" + (current == 1 ? "考え中…" : "自動で打っています") + "</color>";
                hand.SetWaitingMessage(current == 1 ? "● " + Label(1) + "が考えています…" : "");
                // The short pause lets the "thinking" message show before the move plays.
                yield return W(0.55f);
                AIMove move = ChooseAIMove(current);
                yield return DoMove(move.HandIndex, move.Pos);
            }
            else
            {
                // Polls once per frame. Turning playerIsAI on during the wait exits with no move,
                // and the next loop pass lets the AI play that seat.
                BeginHumanTurn();
                while (!moveRequested && !playerIsAI) yield return null;
                bool did = moveRequested;
                moveRequested = false;
                EndHumanTurn();
                if (did)
                {
                    yield return DoMove(requestedHand, requestedPos);
                    if (IsTutorial) TutorialDirector.Signal("battle.moved");
                }
            }
        }

        // gameOverShown is set only after the result overlay is opened, so surrender skips its
        // confirmation only from then on.
        SyncAll();
        yield return W(0.5f);
        if (IsTutorial) ShowTutorialResult();
        else if (IsStory) ShowStoryResult();
        else ResultOverlay.Show(dialogLayer, state, () => root.RestartLastBattle(), () => root.ShowTitle(), "タイトルへ");
        gameOverShown = true;
        if (IsTutorial) TutorialDirector.Signal("battle.over");
    }

    /// <summary>
    /// A loss, a draw or an unknown stage gives a plain result overlay with retry. A win first
    /// settles rewards, then chains: stage dialogue, the chapter outro on a first boss clear, the
    /// reward panel when there are coins or a gift, and finally the story screen.
    /// </summary>
    private void ShowStoryResult()
    {
        if (state.Winner != 0 || !StoryData.TryGetStage(setup.StoryStageId, out StoryStage stage))
        {
            ResultOverlay.Show(dialogLayer, state, () => root.RestartLastBattle(), () => root.ShowStory(setup.StoryStageId), "ストーリーへ");
            return;
        }

        // Must run before LastStoryReward is read, since settling is what produces that reward.
        root.SettleBattle(state, false);            // 勝ってたらコイン・獲得・撃破をプロフィールへ反映
        StoryRewardResult reward = root.LastStoryReward;
        bool firstClear = reward != null && reward.FirstClear;
        StoryStage next = StoryData.NextStage(stage.Id);
        // Returns to the next stage when it is unlocked, otherwise to the stage just played.
        string focus = next != null && SaveStore.Profile.IsStageUnlocked(next.Id) ? next.Id : stage.Id;
        Action toStory = () => root.ShowStory(focus);
        Action showReward = () =>
        {
            if (reward != null && (reward.Coins > 0 || reward.HasGift))
                StoryRewardPanel.Show(dialogLayer, stage, reward, toStory, SaveStore.Profile.Coins);
            else toStory();
        };
        Action afterResult = () =>
        {
            if (stage.IsBoss && firstClear)
            {
                StoryFlow.PlayChapterOutro(dialogLayer, StoryData.GetChapter(stage.Chapter), showReward,
                    gift: true); // 区切りの贈りものも、報酬カードと同じ一度きりの演出
            }
            else showReward();
        };
        Audio.Bgm.Play(Audio.BgmId.Story);
        StoryFlow.ShowStageDialogue(dialogLayer, stage, true, afterResult, firstClear, true);
    }

    // ─── 思考・受け取り ─────────────────────────────────────────────
    private AIMove ChooseAIMove(int player)
    {
        // An AI exception turns into hand index −1. That fails the legality check below, which
        // swaps in hand slot 0 at the first legal cell.
        AIMove move;
        try { move = ai[player].ChooseMove(state); }
        catch (Exception e)
        {
            Debug.LogException(e);
            move = new AIMove { HandIndex = -1 };
        }
        if (!GameEngine.IsLegalMove(state, move.HandIndex, move.Pos))
        {
            List<BoardPos> legal = GameEngine.GetLegalMoves(state);
            move = new AIMove { HandIndex = 0, Pos = legal[0] };
        }
        return move;
    }

    // ─── カード発射演出つきで1手進める ──────────────────────────────
    private IEnumerator DoMove(int handIndex, BoardPos pos)
    {
        // Only seat 0's cards are in the visible hand, so only the local player's slot is hidden
        // right away.
        if (state.Current == 0) hand.HideSlot(handIndex);
        board.ClearHints();
        board.ClearPreview();

        List<BattleEvent> events = new List<BattleEvent>();
        GameEngine.PlayMove(state, handIndex, pos, events);
        movesPlayed++;
        // Restarting the popup counter puts the first number of each move back at the center
        // offset.
        popupIndex = 0;

        yield return PlayEvents(events);
        // Redraws from state once the animations end, so the views match the engine even where an
        // animation only approximated the result.
        SyncAll();
    }

    // ─── イベント演出 ───────────────────────────────────────────────
    private IEnumerator PlayEvents(List<BattleEvent> events)
    {
        foreach (BattleEvent e in events)
        {
            switch (e.Type)
            {
                case BattleEventType.TurnStart:
                    UpdateTurnInfo(e.Actor, e.Amount);
                    // The opponent's turn-start sound is quieter and lower in pitch than the local
                    // player's.
                    Sfx.Play(SfxId.TurnStart, e.Actor == 0 ? 1f : 0.6f, e.Actor == 0 ? 1.0f : 0.89f);
                    log.Add(e.Message, DimLogColor);
                    yield return W(0.12f);
                    break;

                case BattleEventType.Placed:
                {
                    board.SetLastMove(e.Pos);
                    CardDefinition card = CardDatabase.Get(e.CardId);
                    // Any actor value other than 1 is labelled as seat 0.
                    ShowDetailCard(card, Label(e.Actor == 1 ? 1 : 0) + "が置いた駒");
                    log.Add(e.Actor, e.Message, ActorColor(e.Actor));
                    lastPlacedPos = e.Pos;

                    // The pop-out's Lead time sets the pacing: the impact flash fires 0.12 seconds
                    // after it, and the stone only lands after waiting Lead.
                    PiecePopOut pop = PiecePopOut.Create(fxLayer, fx, CellPos(e.Pos), card, e.Actor, speed);
                    lastPop = pop;
                    fx.PlaceImpact(CellPos(e.Pos), Theme.ElementColor(card.Element), pop.Lead + 0.12f);
                    yield return W(pop.Lead);

                    yield return board.Cell(e.Pos).AnimatePlace(new Piece(e.Actor, e.CardId), D(0.24f), 0.65f);
                    break;
                }

                case BattleEventType.Flipped:
                {
                    // The flip delay grows with Chebyshev distance from the placed cell, so flips
                    // ripple outward. Cells at distances 1, 2 and 3 start at 0, 0.07 and 0.14
                    // seconds, before speed scaling.
                    int maxDist = 0;
                    foreach (BoardPos p in e.Positions)
                    {
                        int dist = Mathf.Max(Mathf.Abs(p.X - e.Pos.X), Mathf.Abs(p.Y - e.Pos.Y));
                        maxDist = Mathf.Max(maxDist, dist);
                        // Reads the card id from state.Board, which already holds the post-move
                        // board, because the flip only changes the owner.
                        Piece final = new Piece(e.Actor, state.Board.Get(p).CardId);
                        float dir = Mathf.Atan2(-(p.Y - e.Pos.Y), p.X - e.Pos.X) * Mathf.Rad2Deg - 90f; // UIスケールは反転するぶん符号を戻す
                        StartCoroutine(board.Cell(p).AnimateFlip(final, D(0.07f * (dist - 1)), D(FlipDuration), dir));
                        fx.FlipSparkle(CellPos(p), SideColor(e.Actor), 0.07f * Mathf.Max(0, dist - 1) + 0.15f);
                    }
                    // Five or more flips shake the board with strength 3 + 0.5 per stone, counting
                    // at most 12 stones. For example, 5 stones give 5.5 and 12 or more give 9.
                    if (e.Positions.Count >= 5) fx.Shake(boardRect, FlipDuration, 3f + Mathf.Min(e.Positions.Count, 12) * 0.5f);
                    log.Add(e.Actor, e.Message, ActorColor(e.Actor));
                    // ひっくり返し演出の完了を待つ
                    yield return W(0.07f * Mathf.Max(0, maxDist - 1) + FlipDuration + 0.04f);
                    // Counts update only after the flips finish, so the numbers change when the
                    // stones visibly do.
                    UpdateCounts();
                    break;
                }

                case BattleEventType.SkillActivated:
                {
                    CardDefinition card = CardDatabase.Get(e.CardId);
                    Color skillColor = e.IsCombo ? ComboColor : Theme.Accent;
                    // Combo events describe the card's combo skill and other events its place
                    // skill. A missing definition gives an empty description and no remembered
                    // effect.
                    SkillDef def = e.IsCombo ? card.ComboSkill : card.PlaceSkill;
                    lastCutIn = SkillCutIn.Create(fxLayer, fx, fx.ToLocal(boardRect), card, e.Actor, e.IsCombo, def != null ? def.Describe() : "", skillColor, speed);
                    StartCoroutine(board.Cell(e.Pos).Glow(skillColor, D(0.75f)));
                    lastSkillEffect = def != null ? def.Effect : SkillEffect.None;
                    fx.Aura(CellPos(e.Pos), card.Element, e.IsCombo);
                    // The beam is skipped when the combo fired on the placed cell itself, since
                    // there is nowhere to draw it.
                    if (e.IsCombo && lastPlacedPos.HasValue && lastPlacedPos.Value != e.Pos) fx.ComboBeam(CellPos(lastPlacedPos.Value), CellPos(e.Pos), ComboColor);
                    lastBigEffectTime = Time.time;
                    log.Add(e.Actor, e.Message, skillColor);
                    yield return W(0.62f);
                    break;
                }

                case BattleEventType.Damage:
                {
                    // A resolvable card fires from its cell in its element color and lunges toward
                    // the target panel. Otherwise the shot comes from the actor's panel in the
                    // danger color.
                    CardDefinition src = CardDatabase.TryGet(e.CardId, out CardDefinition c) ? c : null;
                    Color shotColor = src != null ? Theme.ElementColor(src.Element) : Theme.Danger;
                    Vector2 from = src != null ? CellPos(e.Pos) : PanelCenter(e.Actor);
                    if (src != null) board.Cell(e.Pos).Lunge(PanelCenter(e.Target) - from, D(0.3f));
                    // HP changes only after the shot lands, so the bar drops on impact.
                    yield return Shoot(from, e.Target, shotColor, e.Amount, e.Affinity > 1f);

                    panels[e.Target].Recoil(DamagePower(e.Amount), speed);
                    panels[e.Target].AnimateHp(e.HpAfter);
                    string sub = e.Affinity > 1f ? "有利!" : (e.Affinity < 1f ? "不利…" : null);
                    Color subColor = e.Affinity > 1f ? Theme.Accent : Theme.SubText;
                    SpawnPopup(e.Target, "-" + e.Amount, Theme.Danger, 54, sub, subColor);
                    // Shake strength grows with damage. 750 damage gives power 0.5 and a strength
                    // of 9 + 3.5 = 12.5.
                    StartCoroutine(panels[e.Target].Shake(D(0.28f), 9f + 7f * DamagePower(e.Amount)));
                    log.Add(e.Actor, e.Message, ActorColor(e.Actor));
                    yield return W(0.28f);
                    break;
                }

                case BattleEventType.Heal:
                {
                    panels[e.Target].Hop(Theme.HealGreen, speed);
                    panels[e.Target].AnimateHp(e.HpAfter);
                    SpawnPopup(e.Target, "+" + e.Amount, Theme.HealGreen, 50, null, Theme.HealGreen);
                    fx.HealRise(PanelCenter(e.Target));
                    // The flash on the cell appears only when the event's card id resolves.
                    if (CardDatabase.TryGet(e.CardId, out CardDefinition hc))
                        fx.Flash(CellPos(e.Pos), Theme.WithAlpha(Theme.HealGreen, 0.7f), 130f, 0.4f, 0f, 0.5f, 1.2f);
                    log.Add(e.Actor, e.Message, ActorColor(e.Actor));
                    yield return W(0.36f);
                    break;
                }

                case BattleEventType.StatusApplied:
                {
                    // Redraws the target's status icons from the already-updated player state.
                    panels[e.Target].SetStatus(state.Players[e.Target]);
                    PlayStatusFx(e);
                    log.Add(e.Actor, e.Message, ActorColor(e.Actor));
                    yield return W(0.32f);
                    break;
                }

                case BattleEventType.PoisonTick:
                {
                    panels[e.Target].AnimateHp(e.HpAfter);
                    panels[e.Target].SetStatus(state.Players[e.Target]);
                    SpawnPopup(e.Target, "-" + e.Amount, PoisonColor, 48, "毒", PoisonColor);
                    panels[e.Target].Recoil(0.1f, speed, PoisonColor);
                    fx.PoisonBubbles(PanelCenter(e.Target), true);
                    StartCoroutine(panels[e.Target].Shake(D(0.25f), 6f));
                    // Logged without an actor, so the line takes only the poison color.
                    log.Add(e.Message, PoisonColor);
                    yield return W(0.55f);
                    break;
                }

                case BattleEventType.Pass:
                    banner.Show(NameOf(e.Actor) + "はパス", "置ける場所がありません", Theme.SubText, 0.8f, speed);
                    log.Add(e.Actor, e.Message, Theme.SubText);
                    yield return W(1.15f);
                    break;

                case BattleEventType.Reshuffle:
                    log.Add(e.Message, Theme.SubText);
                    yield return W(0.1f);
                    break;

                // The end-of-board bonus fires from the actor's panel and then hits the target
                // like normal damage.
                case BattleEventType.BoardEndBonus:
                    banner.Show("終局！", e.Message, Theme.Accent, 1f, speed);
                    yield return Shoot(PanelCenter(e.Actor), e.Target, Theme.Accent, e.Amount, false);
                    panels[e.Target].Recoil(DamagePower(e.Amount), speed);
                    panels[e.Target].AnimateHp(e.HpAfter);
                    SpawnPopup(e.Target, "-" + e.Amount, Theme.Danger, 54, "駒の差", Theme.Accent);
                    StartCoroutine(panels[e.Target].Shake(D(0.3f), 9f));
                    log.Add(e.Message, Theme.Accent);
                    yield return W(1.16f);
                    break;

                case BattleEventType.GameOver:
                {
                    // Actor 0 means a win, actor 1 a loss, and any other value a draw.
                    Color c = e.Actor == 0 ? Theme.Accent : (e.Actor == 1 ? Theme.Danger : Theme.SubText);
                    string head = e.Actor == 0 ? "あなたの勝利！" : (e.Actor == 1 ? EnemyShortName + "の勝利…" : "引き分け");
                    banner.Show(head, "", c, 1.1f, speed);
                    PlayGameOverFx(e.Actor);
                    log.Add(e.Message, Theme.Accent);
                    yield return W(1.5f);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Spreads popups in a repeating pattern of six. x cycles through −70, 0 and 70, and y is 0 for
    /// the first three and 30 for the next three. For example, popupIndex 4 gives an offset of (0,
    /// 30).
    /// </summary>
    private void SpawnPopup(int target, string text, Color color, int size, string sub, Color subColor)
    {
        Vector2 off = new Vector2((popupIndex % 3 - 1) * 70f, (popupIndex / 3 % 2) * 30f);
        popupIndex++;
        FloatingText.Spawn(fxLayer, text, color, panels[target].PopupAnchor + off, size, speed, sub, subColor);
    }

    /// <summary>
    /// Converts a cell or panel position into fxLayer local coordinates, which every effect call
    /// uses.
    /// </summary>
    private Vector2 CellPos(BoardPos p) => fx.ToLocal(board.Cell(p).transform);
    private Vector2 PanelCenter(int player) => fx.ToLocal(panels[player].transform);
    private static Color SideColor(int player) => player == 0 ? PlayerLogColor : CpuLogColor;
    /// <summary>
    /// Maps damage to 0..1 by dividing by 1500. 750 gives 0.5, and anything from 1500 up gives 1.
    /// </summary>
    private static float DamagePower(int amount) => Mathf.Clamp01(amount / 1500f);

    /// <summary>
    /// Launches a projectile and waits for its flight, then plays the impact. Hits of BigDamage or
    /// more also shake the screen with strength 10 + 8 × power, so 1200 damage gives 16.4.
    /// </summary>
    private IEnumerator Shoot(Vector2 from, int target, Color color, int amount, bool advantage)
    {
        float power = DamagePower(amount);
        Vector2 to = panels[target].PopupAnchor;
        fx.Launch(from, to, ShotFlight, color, 24f + 20f * power);
        lastBigEffectTime = Time.time;
        yield return W(ShotFlight);
        fx.Impact(to, color, power, advantage);
        if (amount >= BigDamage)
        {
            ShakeScreen(0.42f, 10f + 8f * power);
            fx.ScreenFlash(Color.white, 0.22f, 0.3f);
        }
        lastBigEffectTime = Time.time;
    }

    /// <summary>
    /// Skipped while any dialog is open, so an open dialog never shakes.
    /// </summary>
    private void ShakeScreen(float duration, float strength)
    {
        // ダイアログの表示中はスクリーン全体を揺らさない
        if (dialogLayer != null && dialogLayer.childCount > 0) return;
        fx.Shake(screenRect, duration, strength);
    }

    /// <summary>状態異常が付いたときの盛り上げ：スキル種別と文面から演出を選ぶ</summary>
    private void PlayStatusFx(BattleEvent e)
    {
        SkillEffect effect = lastSkillEffect;
        if (effect != SkillEffect.AttackBuff && effect != SkillEffect.Shield && effect != SkillEffect.Poison)
        {
            string m = e.Message ?? "";
            effect = m.Contains("毒") ? SkillEffect.Poison :
                     (m.Contains("守り") || m.Contains("軽減")) ? SkillEffect.Shield :
                     m.Contains("攻撃") ? SkillEffect.AttackBuff : SkillEffect.None;
        }
        Vector2 to = PanelCenter(e.Target);
        switch (effect)
        {
            case SkillEffect.Shield:
                fx.ShieldPulse(to);
                panels[e.Target].Hop(Theme.Hex("#7CC4FF"), speed);
                break;
            case SkillEffect.AttackBuff:
                fx.AttackUp(to);
                panels[e.Target].Hop(Theme.Hex("#FFB547"), speed);
                break;
            case SkillEffect.Poison:
                fx.PoisonBubbles(to, false);
                panels[e.Target].Recoil(0f, speed, PoisonColor);
                break;
        }
        // Cleared so that a later status event with no skill before it does not reuse this effect.
        lastSkillEffect = SkillEffect.None;
    }

    /// <summary>終局の演出：勝者は祝い、敗者はしぼんでバラける</summary>
    private void PlayGameOverFx(int winner)
    {
        Audio.Bgm.Duck(0.25f, 0.6f);
        Sfx.Play(winner == 1 ? SfxId.Defeat : SfxId.Victory, winner == 0 || winner == 1 ? 1f : 0.6f, 1f);
        if (winner == 0 || winner == 1)
        {
            // With exactly two seats, the loser is the other seat: 1 − winner.
            int loser = 1 - winner;
            fx.Victory(PanelCenter(winner));
            fx.Shatter(PanelCenter(loser), PlayerPanel.Size);
            StartCoroutine(panels[loser].Shake(D(0.45f), 14f));
            panels[winner].Celebrate(speed);
            panels[loser].Slump(speed);
            ShakeScreen(0.35f, 8f);
        }
        else // 引き分け
        {
            for (int p = 0; p < 2; p++)
            {
                Vector2 c = PanelCenter(p);
                fx.Flash(c, Theme.WithAlpha(Theme.SubText, 0.6f), 360f, 0.6f, 0f, 0.5f, 1.2f);
                fx.Sparks(c, Theme.Text, 14, 200f, 480f, 34f, 0.5f, 0f, 0f);
                panels[p].Hop(Theme.SubText, speed);
            }
        }
    }

    // ─── 表示用ヘルパー ─────────────────────────────────────────────
    private string NameOf(int player) => Label(player);
    /// <summary>
    /// In online and story matches the opponent gets its short name plus a black marker; every
    /// other case uses the theme's owner label.
    /// </summary>
    private string Label(int player) => player == 1 && (IsOnline || IsStory) ? EnemyShortName + "（黒）" : Theme.OwnerLabel(player);
    /// <summary>
    /// Online shows a generic opponent word, story shows the stage's CPU name when one is given,
    /// and everything else shows "CPU".
    /// </summary>
    private string EnemyShortName => IsOnline ? "相手" : (IsStory && !string.IsNullOrEmpty(setup.CpuName) ? setup.CpuName : "CPU");

    /// <summary>
    /// Seats 0 and 1 get their own log colors, and any other actor gets the neutral sub-text color.
    /// </summary>
    private static Color ActorColor(int player)
    {
        switch (player)
        {
            case 1: return CpuLogColor;   // 黒はCPUでも人でも「黒の色」
            case 0: return PlayerLogColor; // 白は「白の色」
            default: return Theme.SubText;
        }
    }

    /// <summary>
    /// Redraws everything from state instead of applying changes, so it can follow any state
    /// change, including a whole state replaced by the server. Once the game is over it clears the
    /// turn highlight and shows the result in place of the turn owner.
    /// </summary>
    private void SyncAll()
    {
        board.SyncFrom(state.Board);
        for (int owner = 0; owner < 2; owner++)
        {
            var ps = state.Players[owner];
            panels[owner].AnimateHp(ps.Hp);
            panels[owner].SetStatus(ps);
        }
        UpdateCounts();
        hand.SetHand(state.Players[0].Hand, waitingHuman, selected);

        if (!state.IsOver) { UpdateTurnInfo(state.Current, state.TurnNumber); return; }
        panels[0].SetActiveTurn(false);
        panels[1].SetActiveTurn(false);
        hand.SetWaitingMessage("");
        whoText.text = state.Winner == 0 ? "勝利！" : (state.Winner == 1 ? "敗北…" : "引き分け");
        whoText.color = state.Winner == 0 ? Theme.Accent : (state.Winner == 1 ? Theme.Danger : Theme.SubText);
        hintText.text = "";
    }

    /// <summary>
    /// The leading side's count is drawn at size 44 and the other at 38. On a tie both stay at 38.
    /// </summary>
    private void UpdateCounts()
    {
        for (int owner = 0; owner < 2; owner++)
        {
            PlayerState ps = state.Players[owner];
            panels[owner].SetCounts(state.Board.Count(owner), ps.DrawPile.Count, ps.Hand.Count, owner == 1);
        }
        int white = state.Board.Count(0), black = state.Board.Count(1);
        whiteCountText.text = white.ToString();
        blackCountText.text = black.ToString();
        whiteCountText.fontSize = white > black ? 44 : 38;
        blackCountText.fontSize = black > white ? 44 : 38;
    }

    /// <summary>
    /// Also switches the active-turn glow between the two panels and colors the owner text by seat.
    /// </summary>
    private void UpdateTurnInfo(int current, int turnNumber)
    {
        turnText.text = "第 " + turnNumber + " 手";
        panels[0].SetActiveTurn(current == 0);
        panels[1].SetActiveTurn(current == 1);
        whoText.text = Label(current) + "の番";
        whoText.color = Theme.OwnerTextColor(current);
    }

    // ─── 詳細パネル ─────────────────────────────────────────────────
    private void ShowDefaultDetail()
    {
        detailTitle.text = "遊び方";
        UIKit.FitWrappedText(detailBody,
            "<color=#" + ColorUtility.ToHtmlStringRGB(Theme.PlayerText) + "><b>あなた ○ 白</b></color>　<color=#" + ColorUtility.ToHtmlStringRGB(Theme.CpuText) + "><b>" + EnemyShortName + " ● 黒</b></color>\n" +
            "1. 手札から駒を選ぶ\n" +
            "2. 光る輪のマスに置いて、黒い石を挟んで白に裏返す\n" +
            "3. <color=#EF5466>攻撃</color>・<color=#F2C14E>支援</color>の駒は相手にダメージ、<color=#4ADE80>回復</color>の駒はHPを回復\n" +
            "4. たくさん裏返すほど効果アップ\n" +
            "5. 挟む側になった自分の駒の<color=#7FD4FF>共鳴スキル</color>も発動\n\n" +
            "相手のHPを0にすれば勝利！\n" +
            "<color=#A9B2CC>右クリックで選択を解除</color>", 15, 21);
        previewText.text = "";
    }

    private void ShowDetailCard(CardDefinition card, string heading)
    {
        detailTitle.text = heading;
        UIKit.FitWrappedText(detailBody, CardView.FullDescription(card), 15, 21);
    }

    // ─── 人間の操作 ─────────────────────────────────────────────────
    private void BeginHumanTurn()
    {
        waitingHuman = true;
        moveRequested = false;
        selected = -1;
        hovered = null;
        hand.SetHand(state.Players[0].Hand, true, selected);
        hand.SetWaitingMessage("");
        board.ClearPreview();
        board.SetHints(GameEngine.GetLegalMoves(state), false);
        SetHint("手札から駒を選んでください", Theme.Text);
        UpdateTurnInfo(state.Current, state.TurnNumber);
        // チュートリアル：置ける場所が見える段になってから、お任せの白の手を選ぶ
        if (IsTutorial)
        {
            TutorialDirector.Signal("battle.myturn");
            ChooseTutorialMove();
        }
    }

    /// <summary>
    /// Closes the input window and leaves the hand shown but not interactive.
    /// </summary>
    private void EndHumanTurn()
    {
        waitingHuman = false;
        selected = -1;
        board.ClearHints();
        board.ClearPreview();
        hand.SetHand(state.Players[0].Hand, false, -1);
        previewText.text = "";
        SetHint("", Theme.Text);
    }

    /// <summary>
    /// Clicking the selected card again deselects it. Out-of-range indexes and clicks outside the
    /// local turn are ignored.
    /// </summary>
    private void OnCardClicked(int index)
    {
        if (!waitingHuman) return;
        List<string> hand0 = state.Players[0].Hand;
        if (index < 0 || index >= hand0.Count) return;

        selected = selected == index ? -1 : index;
        hand.SetSelected(selected);

        if (selected >= 0)
        {
            board.SetHints(GameEngine.GetLegalMoves(state), true);
            ShowDetailCard(CardDatabase.Get(hand0[selected]), "選択中の駒");
            // The tutorial step advances only when the guided card, or any card when there is no
            // guide, is picked.
            if (IsTutorial && (tutorialHand < 0 || selected == tutorialHand))
                TutorialDirector.Signal("battle.hand.selected");
            SetHint("光る輪のマスに置こう\n<size=16><color=#A9B2CC>マスにカーソルを乗せると予測が出ます</color></size>", Theme.Text);
        }
        else
        {
            board.SetHints(GameEngine.GetLegalMoves(state), false);
            ShowDefaultDetail();
            SetHint("手札から駒を選んでください", Theme.Text);
        }
        RefreshPreview();
    }

    /// <summary>
    /// Hovering a card always shows its details. Leaving a card restores the selected card or the
    /// help text, but only during the local turn.
    /// </summary>
    private void OnCardHovered(int index, bool on)
    {
        List<string> hand0 = state.Players[0].Hand;
        if (on && index >= 0 && index < hand0.Count)
        {
            ShowDetailCard(CardDatabase.Get(hand0[index]), index == selected ? "選択中の駒" : "手札の駒");
        }
        else if (!on && waitingHuman)
        {
            if (selected >= 0 && selected < hand0.Count) ShowDetailCard(CardDatabase.Get(hand0[selected]), "選択中の駒");
            else ShowDefaultDetail();
            RefreshPreview();
        }
    }

    private void OnCellEntered(BoardPos p) { hovered = p; RefreshPreview(); }
    /// <summary>
    /// Clears the hover only when the exited cell is still the hovered one, because the next cell's
    /// enter may arrive before this exit.
    /// </summary>
    private void OnCellExited(BoardPos p)
    {
        if (hovered.HasValue && hovered.Value == p) hovered = null;
        RefreshPreview();
    }

    /// <summary>
    /// Needs both a selected card and a hovered cell. It highlights the stones that would flip,
    /// shows a ghost piece, and prints the engine's predicted damage, healing, flips and combos.
    /// </summary>
    private void RefreshPreview()
    {
        if (!waitingHuman) return;
        board.ClearPreview();
        previewText.text = "";
        if (selected < 0 || !hovered.HasValue) return;

        BoardPos p = hovered.Value;
        if (!GameEngine.IsLegalMove(state, selected, p))
        {
            previewText.text = "<color=#A9B2CC>そこには置けません</color>";
            return;
        }

        List<FlipLine> lines = state.Board.GetFlipLines(p, state.Current);
        board.SetPreview(lines.SelectMany(l => l.Cells));
        board.Cell(p).SetGhost(new Piece(state.Current, state.CurrentPlayer.Hand[selected]));

        // Preview simulates the move without changing state. A null result leaves only the
        // highlights on screen.
        MoveResult mr = GameEngine.Preview(state, selected, p);
        if (mr == null) return;
        string text = "予測\u3000ダメージ <color=#EF5466>" + mr.Damage + "</color>";
        if (mr.Heal > 0) text += "\u3000回復 <color=#4ADE80>" + mr.Heal + "</color>";
        text += "\n<size=18><color=#F1F2F7>裏返し " + mr.Flips + "枚";
        if (mr.CombosTriggered > 0) text += "\u3000<color=#7FD4FF>共鳴 " + mr.CombosTriggered + "回</color>";
        // Marked as a finishing blow when the predicted damage brings seat 1's HP to 0 or below.
        if (state.Players[1].Hp - mr.Damage <= 0) text += "\u3000<color=#F2C14E>とどめ！</color>";
        text += "</color></size>";
        previewText.text = text;
    }

    private void OnCellClicked(BoardPos p)
    {
        // Clicks are ignored while a move is already requested and not yet taken by the loop.
        if (!waitingHuman || moveRequested) return;
        if (selected < 0) { FlashHint("先に手札から駒を選んでください"); return; }
        if (!GameEngine.IsLegalMove(state, selected, p)) { FlashHint("そこには置けません"); return; }
        requestedHand = selected;
        requestedPos = p;
        moveRequested = true;
    }

    /// <summary>
    /// Setting a hint cancels any pending revert from FlashHint.
    /// </summary>
    private void SetHint(string text, Color color)
    {
        hintText.text = text;
        hintText.color = color;
        hintResetAt = -1f;
    }

    /// <summary>
    /// Shows an error hint in the danger color for 1.6 seconds. The text to restore is chosen now
    /// from whether a card is selected.
    /// </summary>
    private void FlashHint(string text)
    {
        string restore = selected >= 0 ? "光る輪のマスに置こう" : "手札から駒を選んでください";
        hintText.text = text;
        hintText.color = Theme.Danger;
        hintResetAt = Time.time + 1.6f;
        pendingHintText = restore;
    }

    private string pendingHintText;

    /// <summary>
    /// Reverts flashed hints once their time has passed. The revert applies only during the local
    /// turn; otherwise the timer just expires.
    /// </summary>
    private void Update()
    {
        if (hintResetAt > 0f && Time.time >= hintResetAt)
        {
            hintResetAt = -1f;
            if (waitingHuman)
            {
                hintText.text = pendingHintText ?? "";
                hintText.color = Theme.Text;
            }
        }

        // 右クリックで選択解除（詳細パネル表示中はそちらを優先して触らない）
        if (waitingHuman && selected >= 0 && !IsDetailOpen && !IsTutorial && Input.GetMouseButtonDown(1)) OnCardClicked(selected);

        // Panels exist only after BuildUI, which is skipped when the online start fails to decode.
        if (IsOnline && state != null && panels[0] != null) UpdateOnlineIndicators();
    }

    // ─── 駒の詳細（長押しで開く）──────────────────────────────────
    /// <summary>詳細パネルが開いているか</summary>
    public bool IsDetailOpen => detailOverlay != null;
    private CharacterDetailOverlay detailOverlay;

    /// <summary>
    /// An empty slot has no card id, so nothing opens.
    /// </summary>
    private void OnCardLongPressed(int index)
    {
        string id = hand.ShownCardId(index);
        if (id != null) OpenCharacterDetail(id);
    }

    private void OnCellLongPressed(BoardPos p)
    {
        OpenCharacterDetail(board.Cell(p).ShownCardId);
    }

    /// <summary>長押しに相当する操作。渡されたカードIDの詳細パネルを開く</summary>
    public CharacterDetailOverlay OpenCharacterDetail(string cardId)
    {
        if (IsDetailOpen || dialogLayer == null || string.IsNullOrEmpty(cardId)) return null;
        if (!CardDatabase.TryGet(cardId, out CardDefinition def)) return null;
        detailOverlay = CharacterDetailOverlay.Show(dialogLayer, def, () =>
        {
            detailOverlay = null;
            if (IsTutorial) TutorialDirector.Signal("battle.detail.closed");
        }, false);
        if (IsTutorial) TutorialDirector.Signal("battle.detail.opened");
        return detailOverlay;
    }

    // ─── ボタン ─────────────────────────────────────────────────────
    private void ToggleSpeed()
    {
        speed = speed > baseSpeed ? baseSpeed : baseSpeed * 2f;
        panels[0].Speed = panels[1].Speed = speed;
        if (fx != null) fx.Speed = speed;
        UpdateSpeedLabel();
    }

    private void UpdateSpeedLabel() => UIKit.GetButtonLabel(speedButton).text = speed > baseSpeed ? "速さ ×2" : "速さ ×1";

    /// <summary>
    /// After the game ends this button just leaves. Before that it asks for confirmation, and
    /// online matches go through OnOnlineSurrender.
    /// </summary>
    private void OnSurrender()
    {
        // 終局後は確認なしで元の画面へ戻る
        if (gameOverShown)
        {
            if (IsTutorial) root.ShowTitle();
            else if (IsStory) root.ShowStory(setup.StoryStageId);
            else root.ShowTitle();
            return;
        }
        if (IsOnline) { OnOnlineSurrender(); return; }
        if (IsTutorial)
        {
            if (tutorialConfirm == null)
                tutorialConfirm = ConfirmDialog.Show(dialogLayer, "降参してタイトルに戻りますか？", "降参する", "続ける", () => root.ShowTitle(), null);
        }
        else if (IsStory)
        {
            string stageId = setup.StoryStageId;
            ConfirmDialog.Show(dialogLayer, "降参してストーリーに戻りますか？",
                "降参する", "続ける", () => root.ShowStory(stageId));
        }
        else ConfirmDialog.Show(dialogLayer, "降参してタイトルに戻りますか？",
                "降参する", "続ける", () => root.ShowTitle());
    }

    // ─── オンライン対戦 ────────────────────────────────────────────
    /// <summary>オンライン対戦が画面の途中で終わったとき、タイトルへ戻る前に後始末を頼む（進行を正しく消す）</summary>
    public void LeaveOnline()
    {
        if (!IsOnline) return;
        // まだ決着がないのに戦いが遠ざかったら、降参として片づける
        if (onlineGameOver == null && onlineAbortText == null && !resignSent
            && state != null && !state.IsOver && service != null)
            resignSent = service.Resign(onlineInfo.MatchId);
        Unsubscribe();
    }

    /// <summary>
    /// Unsubscribing keeps service events from reaching a destroyed screen. The card definitions
    /// added for this match are removed too.
    /// </summary>
    private void OnDestroy()
    {
        Unsubscribe();
        if (onlineInfo != null) CardDatabase.ClearMatchOverride(onlineInfo.MatchId);
    }

    /// <summary>サーバーが添えた駒の定義を、この対戦だけ定義書に足す（見た目はこちらが持っている）</summary>
    private void ApplyMatchCards(MatchStartMsg m)
    {
        if (m == null || onlineInfo == null) return;
        int added = CardDefCodec.ApplyMatchOverride(onlineInfo.MatchId, m.cards);
        if (added > 0) Debug.Log("[Online] この対戦のキャラの定義 " + added + " 体を使います");
    }

    /// <summary>
    /// Decodes the server's start message into state and events. Any failure resigns, posts a
    /// notice, and goes back to the online screen on the next frame, so BuildUI never runs with a
    /// null state.
    /// </summary>
    private void InitOnline()
    {
        onlineInfo = setup.Online;
        service = onlineInfo.Service;
        playerIsAI = setup.PlayerIsAI;   // 自動対戦（ストレステスト）の印。人の操作は同じ窓口を使う

        MatchStartMsg m = onlineInfo.Start;
        List<BattleEvent> initEvents;
        try
        {
            if (m == null) throw new FormatException("match_start がありません");
            // Card definitions are added before decoding, so the decoded state can refer to cards
            // sent only by the server.
            ApplyMatchCards(m);   // 見た目は先に知らせる
            state = StateCodec.Decode(m.state);
            initEvents = StateCodec.DecodeEvents(m.events ?? new List<BattleEventDto>());
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            state = null;
            onlineAbortText = "対戦のデータを読めませんでした";
            service?.Resign(onlineInfo.MatchId);
            resignSent = true;
            root.PostNotice("対戦のデータを読めなかったので、オンライン画面に戻りました");
            StartCoroutine(BackToOnlineNextFrame());
            return;
        }

        // Seeds ai[0] from the match id, so automatic online play repeats the same choices for the
        // same match.
        int aiSeed = StableHash(onlineInfo.MatchId);
        ai[0] = new AIPlayer(Difficulty.Normal, aiSeed);
        cpuDisplayName = onlineInfo.OpponentName;

        BuildUI();
        panels[1].FitName(16);
        BuildConnectionBar();
        Subscribe();
        // The start message counts as received now, so the deadline is measured from this frame.
        SetDeadline(m.deadlineMs, m.serverNowMs, Time.realtimeSinceStartup);
        SyncAll();
        // Deck names come from the network, so they are cleaned and cut to the allowed length
        // before logging.
        log.Add("オンライン対戦開始！ " + NetText.SanitizeName(state.Players[0].Deck.Name, NetDeck.MaxDeckNameLength) + " vs " + NetText.SanitizeName(state.Players[1].Deck.Name, NetDeck.MaxDeckNameLength), Theme.Accent);
        log.Add("あなたは白（○）、" + onlineInfo.OpponentName + "は黒（●）", Theme.Accent);
        if (m.resumed) log.Add("対戦に戻りました", Theme.Accent);
        else log.Add(Label(state.Current) + "の先攻です", Theme.Accent);
        // A resumed match skips the opening events, since they were already played before the
        // reconnect.
        StartCoroutine(RunOnline(m.resumed ? new List<BattleEvent>() : initEvents));
    }

    /// <summary>1フレーム待ってからオンライン画面へ戻る（初期化の途中で画面を切り替えない）</summary>
    private IEnumerator BackToOnlineNextFrame()
    {
        yield return null;
        root.ShowOnline();
    }

    /// <summary>match_id から思考の種を作る（同じ対戦は毎回同じ手になるように）</summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in s ?? "") hash = hash * 31 + c;
            return hash != 0 ? hash : 1;
        }
    }

    private void Subscribe()
    {
        // The flag keeps the handlers from being added twice, and Unsubscribe checks the same
        // flag.
        if (subscribed || service == null) return;
        subscribed = true;
        service.Applied += OnApplied;
        service.GameOver += OnGameOver;
        service.OpponentStatus += OnOpponentStatus;
        service.ServerError += OnServerError;
        service.MatchStarted += OnMatchStartedAgain;
        service.ConnectionChanged += OnConnectionChanged;
    }

    private void Unsubscribe()
    {
        if (!subscribed || service == null) return;
        subscribed = false;
        service.Applied -= OnApplied;
        service.GameOver -= OnGameOver;
        service.OpponentStatus -= OnOpponentStatus;
        service.ServerError -= OnServerError;
        service.MatchStarted -= OnMatchStartedAgain;
        service.ConnectionChanged -= OnConnectionChanged;
    }

    /// <summary>
    /// Messages for any other match id are dropped by every handler.
    /// </summary>
    private bool IsThisMatch(string matchId) => onlineInfo != null && matchId == onlineInfo.MatchId;

    /// <summary>
    /// Only queues the message; RunOnline applies it later.
    /// </summary>
    private void OnApplied(AppliedMsg a)
    {
        if (a == null || !IsThisMatch(a.matchId)) return;
        onlineInbox.Enqueue(new OnlineInboxItem { Msg = a, ReceivedAt = Time.realtimeSinceStartup });
    }

    /// <summary>
    /// Only resumed starts are queued; they make RunOnline rebuild the state from the server.
    /// </summary>
    private void OnMatchStartedAgain(MatchStartMsg m)
    {
        if (m == null || !IsThisMatch(m.matchId) || !m.resumed) return; // 初回の開始はサービス側で受け取り済み
        onlineInbox.Enqueue(new OnlineInboxItem { Msg = m, ReceivedAt = Time.realtimeSinceStartup });
    }

    private void OnGameOver(GameOverMsg g)
    {
        if (g == null || !IsThisMatch(g.matchId) || onlineGameOver != null) return;
        onlineGameOver = g;
    }

    /// <summary>
    /// A reconnect is announced with a banner. A disconnect is handled only once, and it starts the
    /// grace countdown shown on the opponent's timer.
    /// </summary>
    private void OnOpponentStatus(OpponentStatusMsg o)
    {
        if (o == null || !IsThisMatch(o.matchId) || onlineGameOver != null) return;
        if (o.connected)
        {
            MarkOpponentConnected(true);
            return;
        }
        if (!opponentConnected) return; // 既に切断表示中（猶予中の通知も届く）
        opponentConnected = false;
        opponentGraceUntil = Time.realtimeSinceStartup + Mathf.Max(0, o.graceSeconds);
        string sub = o.graceSeconds > 0 ? o.graceSeconds + " 秒戻らなければ、あなたの勝ちです" : "";
        banner.Show("相手の接続が切れました", sub, Theme.Danger, 0.9f, speed);
        log.Add("相手の接続が切れました", Theme.Danger);
    }

    /// <summary>
    /// "not_in_match" and "game_over" mean the match is already gone and end the loop. Other errors
    /// matter only while a move is awaiting confirmation: they cancel the wait, and the message
    /// shows at the next local turn.
    /// </summary>
    private void OnServerError(ErrorMsg e)
    {
        if (e == null || onlineGameOver != null) return;
        if (e.code == "not_in_match" || e.code == "game_over")
        {
            if (onlineAbortText == null) onlineAbortText = "この対戦はもう終わっています";
            return;
        }
        if (awaitingApplied)
        {
            awaitingApplied = false;
            pendingErrorText = string.IsNullOrEmpty(e.message) ? "その手は送れませんでした" : e.message;
        }
    }

    /// <summary>
    /// A failed connection opens one reconnect dialog; a second failure does not stack another. The
    /// dialog's buttons either reconnect or go to the title.
    /// </summary>
    private void OnConnectionChanged()
    {
        if (service == null || onlineGameOver != null || onlineAbortText != null) return;
        if (service.Connection == OnlineConnection.Failed && connectionDialog == null && !gameOverShown)
        {
            connectionDialog = ConfirmDialog.Show(dialogLayer, "サーバーにつながりません。\nつなぎ直しますか？",
                "つなぎ直す", "タイトルへ",
                () => { connectionDialog = null; service.Connect(); },
                () => { connectionDialog = null; root.ShowTitle(); }, Theme.ButtonPrimary);
        }
    }

    private bool OnlineFinished => onlineGameOver != null || onlineAbortText != null;

    /// <summary>
    /// Online loop. Each pass handles the first matching case: queued server messages, then waiting
    /// for a result after the state ends, then a pending confirmation, then the opponent's turn,
    /// then automatic play, then a human turn. It keeps running until the match is finished and the
    /// queue is empty.
    /// </summary>
    private IEnumerator RunOnline(List<BattleEvent> initialEvents)
    {
        yield return W(0.3f);
        yield return PlayEvents(initialEvents);
        SyncAll();

        int shownWaitTurn = -1;
        // 終わっていても、読み途中の通知があれば最後まで出してから案内へ行く。
        // そうしないと、最後の手や結果が画面に出ないまま終わってしまう
        while (!OnlineFinished || onlineInbox.Count > 0)
        {
            if (onlineInbox.Count > 0)
            {
                // Closes the input window before the server state replaces the local one, so a
                // stale selection cannot be sent.
                if (waitingHuman) EndHumanTurn();
                OnlineInboxItem item = onlineInbox.Dequeue();
                if (item.Msg is AppliedMsg applied) yield return PlayApplied(applied, item.ReceivedAt);
                else if (item.Msg is MatchStartMsg resume) Resync(resume, item.ReceivedAt);
                shownWaitTurn = -1;
                continue;
            }
            // The state can end before the GameOver message arrives; the loop idles until that
            // message finishes the match.
            if (state.IsOver) { yield return null; continue; }

            if (awaitingApplied)
            {
                // Measured in real time, so the speed setting and time scale do not change the
                // timeout.
                if (Time.realtimeSinceStartup - awaitingSince > AppliedTimeout)
                {
                    awaitingApplied = false;
                    pendingErrorText = "サーバーから返事がありません。もう一度置いてください";
                    SyncAll();
                }
                yield return null;
                continue;
            }

            if (state.Current == 1)
            {
                // 相手の番（黒＝席1）。席と色を読み替えない
                if (shownWaitTurn != state.TurnNumber)
                {
                    shownWaitTurn = state.TurnNumber;
                    UpdateTurnInfo(1, state.TurnNumber);
                    hintText.text = "<color=#A9B2CC>相手が考えています</color>";
                    hand.SetWaitingMessage("● 相手（黒）が考えています…");
                }
                yield return null;
                continue;
            }

            shownWaitTurn = -1;
            if (playerIsAI)
            {
                UpdateTurnInfo(0, state.TurnNumber);
                hintText.text = "<color=#A9B2CC>自動で打っています</color>";
                hand.SetWaitingMessage("");
                yield return W(0.55f);
                // Checks again after the pause, since a server message or the match end may have
                // arrived while waiting.
                if (onlineInbox.Count <= 0 && !OnlineFinished && playerIsAI)
                {
                    AIMove move = ChooseAIMove(0);
                    if (!SendPlay(move.HandIndex, move.Pos))
                        yield return new WaitForSecondsRealtime(1f); // つながるまで待ち、サーバーに返事を求め続けない
                }
                continue;
            }

            BeginHumanTurn();
            if (!string.IsNullOrEmpty(pendingErrorText))
            {
                FlashHint(pendingErrorText);
                pendingErrorText = null;
            }
            while (!moveRequested && (playerIsAI ? false : (onlineInbox.Count == 0 && !OnlineFinished))) yield return null;
            bool did = moveRequested;
            moveRequested = false;
            EndHumanTurn();
            // A move that could not be sent is dropped, and the reason is shown at the next local
            // turn.
            if (did && !SendPlay(requestedHand, requestedPos))
                pendingErrorText = "接続が切れています。つながるまで待ってください";
        }

        yield return FinishOnline();
    }

    /// <summary>
    /// Sends the move tagged with the current turn number and marks it as awaiting confirmation. It
    /// returns false when a resignation was sent, when there is no service, or when the send fails.
    /// </summary>
    private bool SendPlay(int handIndex, BoardPos pos)
    {
        if (resignSent || service == null) return false;
        if (!service.Play(onlineInfo.MatchId, state.TurnNumber, handIndex, pos.X, pos.Y)) return false;
        awaitingApplied = true;
        awaitingSince = Time.realtimeSinceStartup;
        hand.HideSlot(handIndex);
        board.ClearHints();
        board.ClearPreview();
        hand.SetWaitingMessage("送信中…");
        return true;
    }

    /// <summary>
    /// Replaces the local state with the server's state, then animates the events that came with
    /// it. Messages whose seq is below the current turn number are skipped as already shown. A
    /// decode failure ends the match with an abort text.
    /// </summary>
    private IEnumerator PlayApplied(AppliedMsg a, float receivedAt)
    {
        if (a.seq < state.TurnNumber) yield break; // もう画面に反映済みの手
        GameState newState;
        List<BattleEvent> events;
        try
        {
            newState = StateCodec.Decode(a.state);
            events = StateCodec.DecodeEvents(a.events ?? new List<BattleEventDto>());
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            if (onlineAbortText == null && onlineGameOver == null)
                onlineAbortText = "対戦のデータを読めませんでした";
            yield break;
        }

        if (a.actor == 0) awaitingApplied = false;
        // An opponent move that was not played on timeout shows they are connected, so the
        // disconnect state clears quietly.
        if (a.actor == 1 && !a.byTimeout) MarkOpponentConnected(false); // 自分から動けたので接続中
        board.ClearHints();
        board.ClearPreview();
        if (a.byTimeout)
        {
            string who = a.actor == 0 ? "あなた" : "相手";
            banner.Show(who + "の時間切れ", "代わりに自動で打ちました", Theme.Danger, 0.8f, speed);
            log.Add(who + "の時間切れ（代わりに自動で打ちました）", Theme.Danger);
        }

        // The state is replaced before the events play, because event handlers such as Flipped
        // read the new board.
        state = newState;
        movesPlayed++;
        popupIndex = 0;
        SetDeadline(a.deadlineMs, a.serverNowMs, receivedAt);
        yield return PlayEvents(events);
        SyncAll();
    }

    /// <summary>手を取りこぼしたあとの作り直し（サーバーの現在の状態に合わせる）</summary>
    private void Resync(MatchStartMsg m, float receivedAt)
    {
        try
        {
            if (m.cards != null && m.cards.Count > 0) ApplyMatchCards(m); // 作り直しでも、この対戦の駒の定義を足し直す
            state = StateCodec.Decode(m.state);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            if (onlineAbortText == null && onlineGameOver == null)
                onlineAbortText = "対戦のデータを読めませんでした";
            return;
        }
        awaitingApplied = false;
        MarkOpponentConnected(false);
        SetDeadline(m.deadlineMs, m.serverNowMs, receivedAt);
        SyncAll();
        // 通信のたびに言うとうるさいので、間を空けて出す
        float now = Time.realtimeSinceStartup;
        // The timestamp updates on every resync, so a steady stream of resyncs two seconds apart
        // logs only the first one.
        if (now - lastResyncNoticeAt > ResyncNoticeInterval) log.Add("サーバーにつなぎ直しました", Theme.Accent);
        lastResyncNoticeAt = now;
    }

    /// <summary>
    /// Shuts down the timers, the connection bar and any reconnect dialog. Without a GameOver
    /// message it offers the online or title screen with the abort text. With one, it applies the
    /// server's winner if the local state has not ended, settles rewards and shows the online
    /// result.
    /// </summary>
    private IEnumerator FinishOnline()
    {
        deadlineAt = -1f;
        panels[0].SetTimer(null, false);
        panels[1].SetTimer(null, false);
        if (connectionBar != null) connectionBar.gameObject.SetActive(false);
        if (connectionDialog != null) { Destroy(connectionDialog); connectionDialog = null; }
        waitingHuman = false;
        hand.SetWaitingMessage("");

        GameOverMsg go = onlineGameOver;
        if (go == null)
        {
            // 終わらせられなかった（取り込み失敗・接続が戻らない 等）
            SyncAll();
            yield return W(0.3f);
            ConfirmDialog.Show(dialogLayer, onlineAbortText ?? "対戦が終わりました", "オンラインへ", "タイトルへ",
                () => root.ShowOnline(), () => root.ShowTitle(), Theme.ButtonPrimary);
            gameOverShown = true;
            Unsubscribe();
            yield break;
        }

        if (!state.IsOver)
        {
            // The server's result overrides the local state here, for example after a resignation
            // or a timeout that the local state never saw.
            state.IsOver = true;
            state.Winner = go.winner;
            Color c = go.winner == 0 ? Theme.Accent : (go.winner == 1 ? Theme.Danger : Theme.SubText);
            string head = go.winner == 0 ? "あなたの勝利！" : (go.winner == 1 ? "相手の勝利…" : "引き分け");
            string guide = ResultOverlay.OnlineReasonText(go.reason, go.winner);
            banner.Show(head, guide, c, 1.1f, speed);
            PlayGameOverFx(go.winner);
            log.Add(guide, Theme.Accent);
            yield return W(1.5f);
        }
        SyncAll();
        yield return W(0.5f);

        int grant = root.SettleOnlineBattle(go);
        string note = null;
        // A zero reward for a base of 100 marks an early finish; otherwise a zero grant means the
        // reward was already claimed.
        if (GameRoot.OnlineRewardFor(go, 100) <= 0)
            note = "序盤（5 手未満）の決着のため報酬はありません";
        else if (grant <= 0) note = "この対戦の報酬は受け取り済みです";
        ResultOverlay.ShowOnline(dialogLayer, state, go, onlineInfo.OpponentName, grant, note,
            () => root.ShowOnline(),
            () => root.ShowTitle());
        gameOverShown = true;
        Unsubscribe();
    }

    // ─── 通信まわりの表示 ──────────────────────────────────────────
    private void SetDeadline(long deadlineMs, long serverNowMs, float receivedAt)
    {
        deadlineAt = deadlineMs > 0 && serverNowMs > 0
            ? receivedAt + Mathf.Max(0f, (deadlineMs - serverNowMs) / 1000f)
            : -1f;
    }

    /// <summary>
    /// Does nothing when the opponent is already marked connected. It shows the return banner only
    /// when asked to announce.
    /// </summary>
    private void MarkOpponentConnected(bool announce)
    {
        if (opponentConnected) return;
        opponentConnected = true;
        opponentGraceUntil = -1f;
        if (!announce) return;
        banner.Show("相手が戻りました", "", Theme.Accent, 0.7f, speed);
        log.Add("相手が戻りました", Theme.Accent);
    }

    /// <summary>
    /// Placed at dialogLayer's sibling index, which pushes the dialog layer up by one. The bar
    /// draws above the battle UI and effects but under dialogs. It is hidden until there is a
    /// connection problem.
    /// </summary>
    private void BuildConnectionBar()
    {
        RectTransform parent = (RectTransform)transform;
        connectionBar = UIKit.CreatePanel("ConnectionBar", parent, new Vector2(0f, 519f), new Vector2(820f, 40f), Theme.WithAlpha(Theme.Danger, 0.92f));
        connectionBar.raycastTarget = false;
        connectionText = UIKit.CreateText("Text", connectionBar.transform, "", 22, Color.white, TextAnchor.MiddleCenter, FontStyle.Bold);
        UIKit.Stretch(connectionText.rectTransform, 10f, 0f, 10f, 0f);
        connectionText.raycastTarget = false;
        connectionBar.transform.SetSiblingIndex(dialogLayer.GetSiblingIndex()); // ダイアログの下に置く
        connectionBar.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs every frame. It toggles the connection bar and its text only when they change, and sets
    /// both panel timers.
    /// </summary>
    private void UpdateOnlineIndicators()
    {
        bool finished = OnlineFinished || state.IsOver;
        float now = Time.realtimeSinceStartup;

        // 接続の案内
        string connText = null;
        if (!finished && service != null)
        {
            switch (service.Connection)
            {
                case OnlineConnection.Connecting:
                case OnlineConnection.Reconnecting:
                    connText = "接続が切れました。つなぎ直しています…";
                    break;
                case OnlineConnection.Offline:
                case OnlineConnection.Failed:
                    connText = "サーバーにつながりません";
                    break;
            }
        }
        if (connectionBar != null)
        {
            bool show = connText != null;
            if (connectionBar.gameObject.activeSelf != show) connectionBar.gameObject.SetActive(show);
            if (show && connectionText.text != connText) connectionText.text = connText;
        }

        if (finished)
        {
            panels[0].SetTimer(null, false);
            panels[1].SetTimer(null, false);
            return;
        }

        // Rounded up, so 4.2 seconds left shows as 5. It is −1 when no deadline is known.
        int turnSecondsLeft = deadlineAt > 0f ? Mathf.Max(0, Mathf.CeilToInt(deadlineAt - now)) : -1;
        int turn = state.Current;
        for (int p = 0; p < 2; p++)
        {
            // A disconnected opponent shows the grace countdown instead of the turn timer, or only
            // the disconnect label when no grace time is known.
            if (p == 1 && !opponentConnected)
            {
                int grace = opponentGraceUntil > 0f ? Mathf.Max(0, Mathf.CeilToInt(opponentGraceUntil - now)) : 0;
                panels[1].SetTimer(grace > 0 ? "切断 " + grace : "切断", true);
            }
            else if (p == turn && turnSecondsLeft >= 0)
            {
                panels[p].SetTimer("残り " + turnSecondsLeft, turnSecondsLeft <= UrgentSeconds);
            }
            else panels[p].SetTimer(null, false);
        }
    }

    /// <summary>
    /// Does nothing but hint when a resignation is already pending, and leaves at once when the
    /// match is over. When offline it only offers to quit. Otherwise it confirms and sends the
    /// resignation, flashing an error if the send fails.
    /// </summary>
    private void OnOnlineSurrender()
    {
        if (resignSent) { FlashHint("降参を送りました。結果を待っています"); return; }
        if (OnlineFinished) { root.ShowOnline(); return; }
        if (service == null || service.Connection != OnlineConnection.Online)
        {
            ConfirmDialog.Show(dialogLayer, "接続が切れています。\n対戦をやめてタイトルに戻りますか？",
                "タイトルへ", "続ける", () => root.ShowTitle());
            return;
        }
        ConfirmDialog.Show(dialogLayer, "降参しますか？\n（相手の勝ちになります）",
            "降参する", "続ける", () =>
            {
                if (OnlineFinished || resignSent) return;
                resignSent = service.Resign(onlineInfo.MatchId);
                if (!resignSent) { FlashHint("降参を送れませんでした"); return; }
                log.Add("降参しました", Theme.SubText);
                hand.SetWaitingMessage("降参しました。結果を待っています…");
            });
    }
}
}
