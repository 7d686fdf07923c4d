/*
 * Runs a first-run tutorial over the game's screens. On each GameRoot.ScreenChanged the director
 * picks a scripted beat from the current screen and the saved next step, and hands it to an
 * overlay. It advances when the overlay reports reading done or a screen sends the matching
 * signal. Finishing a step's last beat records the step, saves unless in capture mode, tracks a
 * funnel metric and picks again. Once the tutorial is inactive, Update shows one-off tips that
 * never move the step. Init must run first, since Update does nothing while overlay is null.
 */
using System;
using System.Collections.Generic;
using DalneLio.Core;
using DalneLio.Game.Account;
using DalneLio.Game.Battle;
using DalneLio.Game.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game;

/// <summary>タイトルに置かれるデッキの小型パネル。</summary>
internal sealed class TitleDeckPanel : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Invoked on pointer click when set; a null handler makes the click a no-op.
    /// </summary>
    public Action OnClick;
    public Image Frame;
    public Image Body;
    public RectTransform Content;
    public GameObject CheckMark;

    public void OnPointerClick(PointerEventData eventData) => OnClick?.Invoke();
}

/// <summary>
/// 初回起動チュートリアル。
/// 画面の上に載る層で案内を出し、進捗は step ごとに保存される。
/// </summary>
public sealed class TutorialDirector : MonoBehaviour
{
    private GameRoot root;
    private RectTransform layer;
    private TutorialOverlay overlay;
    private bool running;
    private UnityEngine.MonoBehaviour screen;
    private TutorialBeat beat;
    /// <summary>
    /// -1 marks a beat that does not come from the script array (a resume beat, a tip or none), and
    /// Advance closes such a beat instead of moving to a neighbour.
    /// </summary>
    private int beatIndex = -1;
    private string tipId; // 手順の途中で出す単発の手ほどき(step が動かない)
    /// <summary>
    /// True while the current screen is a BattleScreen with IsTutorialReplay. Beats are then read
    /// without completing steps, and skipping is disabled.
    /// </summary>
    private bool replay;
    /// <summary>
    /// Set by DebugShow and DebugShowTip. While true, screen changes keep the shown beat, Advance
    /// never completes steps, and automatic tips are not tried.
    /// </summary>
    private bool debug;
    /// <summary>
    /// Open skip dialog. While non-null, OnSkip refuses to open another and Update reports the
    /// target as not ready.
    /// </summary>
    private GameObject confirm;

    // ---- 実行時の状態(セーブしない) ----
    private bool lossTipPending;
    /// <summary>
    /// A tip id from QueueTip, which is tried before the tip chosen by screen type.
    /// </summary>
    private string queuedTip;

    /// <summary>
    /// Assigned by Init and cleared in OnDestroy only if it still points to this director.
    /// </summary>
    public static TutorialDirector Instance { get; private set; }

    /// <summary>進行中の案内がある間だけ true。</summary>
    public static bool IsRunning =>
        Instance != null && Instance.running &&
        (Instance.replay || TutorialProgress.IsActive(SaveStore.Profile));

    /// <summary>いま案内している step。無ければ 0。</summary>
    public static int CurrentStep =>
        Instance != null && Instance.beat != null && Instance.tipId == null ? Instance.beat.Step : 0;

    /// <summary>いま読んでいるビート。</summary>
    public static TutorialBeat CurrentBeat => Instance != null ? Instance.beat : null;

    /// <summary>案内が疑似戦闘の step にいる間だけ true。</summary>
    public static bool WantsTutorialBattle
    {
        get
        {
            // Reads the saved progress rather than the beat on screen, so it stays true between
            // beats and on screens with no beat.
            if (Instance == null || !Instance.running) return false;
            return TutorialProgress.NextStep(SaveStore.Profile) <= TutorialScript.StepFree;
        }
    }

    /// <summary>戦闘の終わりを案内が隠しているあいだだけ true。試合は通常どおり動かす。</summary>
    public static bool HoldsBattle
    {
        get
        {
            var b = Instance != null ? Instance.beat : null;
            if (b == null || Instance.tipId != null) return false;
            if (!TutorialScript.IsBattleStep(b.Step)) return false;
            // Read beats hold the battle end, but a Wait beat holds it only while waiting for
            // "battle.detail.closed"; any other Wait signal lets the end show normally.
            return b.Kind != TutorialBeatKind.Wait || b.Signal == "battle.detail.closed";
        }
    }

    public void Init(GameRoot root, RectTransform layer, bool enable)
    {
        Instance = this;
        this.root = root;
        this.layer = layer;
        running = enable;
        // The overlay calls OnSkip when its skip control is used.
        overlay = TutorialOverlay.Create(layer, OnSkip);
        root.ScreenChanged += OnScreenChanged;
    }

    private void OnDestroy()
    {
        if (root != null) root.ScreenChanged -= OnScreenChanged;
        if (Instance == this) Instance = null;
    }

    /// <summary>画面から届いた印。案内が求めた印でなければ動かさない(順番を飛ばさせない)。</summary>
    public static void Signal(string name)
    {
        var d = Instance;
        // Tips ignore signals, Read beats advance only through OnReadDone, and a name that differs
        // from the beat's Signal is dropped.
        if (d == null || d.beat == null || d.tipId != null) return;
        if (string.IsNullOrEmpty(name) || d.beat.Kind == TutorialBeatKind.Read) return;
        if (d.beat.Signal != name) return;
        d.Advance();
    }

    /// <summary>step を動かさない手ほどきを予約する。</summary>
    public static void QueueTip(string id)
    {
        var d = Instance;
        if (d == null || !d.running) return;
        // Checked again in TryShowTip before showing, because the tip can be marked in between.
        if (!TutorialProgress.ShouldShowTip(SaveStore.Profile, id)) return;
        d.queuedTip = id;
    }

    /// <summary>セーブを作った直後だけ呼ぶ。</summary>
    public static void ResetForNewSave()
    {
        var d = Instance;
        if (d == null) return;
        // Clears runtime state left over from the previous save, including an open skip dialog.
        d.queuedTip = null;
        d.lossTipPending = false;
        d.replay = false;
        d.CloseConfirm();
    }

    public static void NoteLoss()
    {
        if (Instance != null) Instance.lossTipPending = true;
    }

    // ---------------- 遷移 ----------------

    private void OnScreenChanged(UnityEngine.MonoBehaviour s)
    {
        screen = s;
        CloseConfirm();
        // In debug mode the shown beat and tip survive the screen change.
        if (debug) return;
        // A tip still on screen is dropped here without being marked.
        tipId = null;
        if (!running)
        {
            SetBeat(null, -1);
            return;
        }
        if (replay)
        {
            var rb = s as BattleScreen;
            // Replay ends as soon as the screen is anything other than a replay battle.
            if (rb == null || !rb.IsTutorialReplay) replay = false;
        }
        if (s is BattleScreen b && b.IsTutorialReplay)
        {
            replay = true;
            // Replay always starts at the first beat of StepPlace, whatever the saved progress.
            SetBeat(TutorialScript.Beats[TutorialScript.FirstBeatOf(TutorialScript.StepPlace)], TutorialScript.FirstBeatOf(TutorialScript.StepPlace));
            return;
        }
        ChooseBeat();
    }

    /// <summary>この画面で読むべきビートを選ぶ。選べないなら案内は引っ込む。</summary>
    private void ChooseBeat()
    {
        var p = SaveStore.Profile;
        if (!TutorialProgress.IsActive(p))
        {
            SetBeat(null, -1);
            return;
        }
        // Runs before NextStep is read, so steps finished by other routes (a pull, reaching the
        // gacha screen) are recorded first.
        CatchUp(p);
        var step = TutorialProgress.NextStep(p);
        if (step >= TutorialProgress.Done) { SetBeat(null, -1); return; }

        var start = TutorialScript.FirstBeatOf(step);
        var index = -1;
        TutorialBeat resume = null;
        switch (screen)
        {
            case TitleScreen:
                // The same step can start at different offsets per screen: StepDeck shows its
                // second beat on the title and its third on deck edit. Other steps on the title
                // get a resume beat.
                if (step == TutorialScript.StepTitle || step == TutorialScript.StepAccount || step == TutorialScript.StepNext) index = start;
                else if (step == TutorialScript.StepDeck) index = start + 1;
                else resume = TutorialScript.ResumeBeat(step, p.TutorialSkipped);
                break;
            // Battle beats appear only in tutorial battles, not in ordinary ones.
            case BattleScreen b when b.IsTutorial && (TutorialScript.IsBattleStep(step) || step == TutorialScript.StepReward):
                index = start;
                break;
            case GachaScreen:
                if (step == TutorialScript.StepGacha || step == TutorialScript.StepAccount || step == TutorialScript.StepDeck) index = start;
                break;
            case DeckEditScreen:
                if (step == TutorialScript.StepDeck) index = start + 2;
                break;
            case StoryScreen:
                if (step == TutorialScript.StepNext) index = start + 1;
                break;
        }
        // A resume beat has no script index, so advancing it just closes it.
        if (resume != null) { SetBeat(resume, -1); return; }
        if (index >= 0) { SetBeat(TutorialScript.Beats[index], index); return; }
        SetBeat(null, -1);
    }

    /// <summary>終えたと見なせる地点へ進める。</summary>
    private void CatchUp(PlayerProfile p)
    {
        var step = TutorialProgress.NextStep(p);
        // Reaching the gacha screen at the reward step counts the reward as received.
        if (step == TutorialScript.StepReward && screen is GachaScreen) CompleteStep(TutorialScript.StepReward);
        // Re-read so that, on the gacha screen with pulls already made, reward and gacha can both
        // complete in one call.
        step = TutorialProgress.NextStep(p);
        if (step == TutorialScript.StepGacha && p.TotalPulls > 0 &&
            !(screen is GachaScreen g && g.IsRevealing))
            CompleteStep(TutorialScript.StepGacha);
        // 一度も引かずにもう引けないなら、止まらないように進める。
        if (step == TutorialScript.StepGacha && p.TotalPulls == 0 && screen is GachaScreen &&
            !GachaSystem.CanPull(p, GachaSystem.TenCount, GachaBannerFeed.Current()))
            CompleteStep(TutorialScript.StepGacha);
    }

    private void SetBeat(TutorialBeat b, int index)
    {
        beat = b;
        beatIndex = index;
        if (b == null)
        {
            overlay.SetBeat(null, false, false, null, false);
            return;
        }
        var tip = tipId != null;
        // Lines are hidden only for the gacha step of a skipped tutorial, unless a tip is shown.
        var showLines = b.Step != TutorialScript.StepGacha || !SaveStore.Profile.TutorialSkipped || tip;
        // 手ほどきと再生ではスキップを出さない
        var allowSkip = !tip && !replay;
        overlay.SetBeat(b, showLines, allowSkip, OnReadDone, tip);
    }

    /// <summary>読み終わった / タップされた。印が無いビートなら次へ、手ほどきは閉じる。</summary>
    private void OnReadDone()
    {
        if (tipId != null)
        {
            var id = tipId;
            tipId = null;
            // The tip is marked when closed. Saving happens only when MarkTip reports true and
            // capture mode is off.
            if (TutorialProgress.MarkTip(SaveStore.Profile, id) && !root.IsCaptureMode)
                SaveStore.Save();
            SetBeat(null, -1);
            return;
        }
        Advance();
    }

    /// <summary>印が満たされた。step の最後のビートなら step を終え、次の地点へ送る。</summary>
    private void Advance()
    {
        if (beat == null) return;
        if (beatIndex < 0) { SetBeat(null, -1); return; }
        var step = beat.Step;
        var end = TutorialScript.EndBeatOf(step);
        // Example: if the step's beats end at index 6 (exclusive), beat 4 moves to 5, and from 5
        // the step finishes.
        if (beatIndex + 1 < end)
        {
            SetBeat(TutorialScript.Beats[beatIndex + 1], beatIndex + 1);
            return;
        }
        // リプレイは step 7 の手前まで続けて読む。
        if (replay)
        {
            // Replay crosses step boundaries without completing anything, and stops after the last
            // beat of StepFree or later.
            if (step < TutorialScript.StepFree)
                SetBeat(TutorialScript.Beats[beatIndex + 1], beatIndex + 1);
            else
                SetBeat(null, -1);
            return;
        }
        if (debug) { SetBeat(null, -1); return; }
        CompleteStep(step);
        // Called before the IsActive check, so the account offer still appears if that step ended
        // the tutorial.
        if (step == TutorialScript.StepAccount) OfferAccount();
        if (!TutorialProgress.IsActive(SaveStore.Profile)) { SetBeat(null, -1); return; }
        // 試合中の step が続くなら、画面を選び直さずに次のビートへ。
        if (TutorialScript.IsBattleStep(step) && TutorialScript.IsBattleStep(step + 1))
        {
            SetBeat(TutorialScript.Beats[beatIndex + 1], beatIndex + 1);
            return;
        }
        ChooseBeat();
    }

    private void OfferAccount()
    {
        if (root.IsCaptureMode || replay || debug) return;
        if (AccountStore.IsLoggedIn || !AccountClient.CanRegister) return;
        var p = SaveStore.Profile;
        // Server time is preferred over the device clock when judging whether a suggestion is
        // allowed now.
        var now = LiveOpsClient.Instance != null && LiveOpsClient.Instance.HasServerTime
            ? LiveOpsClient.Instance.ServerNowMs
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!AccountPrompt.CanSuggest(p, false, now)) return;
        // The suggestion time is recorded and saved before the sheet opens.
        AccountPrompt.NoteShown(p, now);
        SaveStore.Save();
        AccountSheet.Show(root.OverlayRoot, AccountReason.Tutorial,
            () => (root.CurrentScreen as TitleScreen)?.RefreshAccount(), null);
    }

    private void CompleteStep(int step)
    {
        // When Complete returns false, nothing is saved and no metric is sent.
        if (!TutorialProgress.Complete(SaveStore.Profile, step)) return;
        if (!root.IsCaptureMode) SaveStore.Save();
        MetricsClient.Track("funnel", "tutorial_step", "", 0, 0, step);
    }

    // ---------------- 飛ばす ----------------

    private void OnSkip()
    {
        // Skipping is ignored with no beat, during replay, or while a dialog is already open.
        if (beat == null || replay || confirm != null) return;
        var step = beat.Step;
        // Example: with zero pulls at a step before StepGacha, the dialog offers to jump straight
        // to the gacha.
        var toGacha = SaveStore.Profile.TotalPulls == 0 && step < TutorialScript.StepGacha;
        var text = toGacha
            ? "案内を飛ばして、すぐガチャを引きますか？（遊び方は設定からいつでも見られます）"
            : "案内を終わりにしますか？（遊び方は設定からいつでも見られます）";
        confirm = ConfirmDialog.Show(layer, text, toGacha ? "ガチャへ" : "終わる",
            "続ける", () =>
            {
                confirm = null;
                // Skip returns the step to continue from. For StepGacha the gacha screen opens and
                // its screen change picks the beat; otherwise a beat is chosen on the current
                // screen.
                var to = TutorialProgress.Skip(SaveStore.Profile);
                if (!root.IsCaptureMode) SaveStore.Save();
                MetricsClient.Track("funnel", "tutorial_skip", "", 0, 0, step);
                if (to == TutorialScript.StepGacha)
                    root.ShowGacha();
                else ChooseBeat();
            }, () => confirm = null, Theme.ButtonPrimary);
    }

    private void CloseConfirm()
    {
        // The reference is cleared in either case, so later checks treat the dialog as closed.
        if (confirm != null) Destroy(confirm);
        confirm = null;
    }

    // ---------------- 印の判定 ----------------

    private void Update()
    {
        if (overlay == null) return;
        // Tips are tried only when no beat is showing, so a tip never replaces a scripted beat.
        if (beat == null && running && !debug) TryShowTip();
        if (beat == null) { overlay.Tick(null, false); return; }
        // Any child under OverlayRoot, such as an open sheet, keeps the target marked as not
        // ready. Debug bypasses TutorialTargets.IsReady.
        var blocked = root.OverlayRoot != null && root.OverlayRoot.childCount > 0;
        var targetReady = !blocked && confirm == null && (debug || TutorialTargets.IsReady);
        overlay.Tick(TutorialTargets.Resolve(beat.Target), targetReady);
    }

    /// <summary>案内を終えた後に出す単発の手ほどき。</summary>
    private void TryShowTip()
    {
        var p = SaveStore.Profile;
        if (TutorialProgress.IsActive(p)) return;
        var id = queuedTip;
        if (id == null)
            switch (screen)
            {
                case GalleryScreen:
                    id = "gallery";
                    break;
                case DalneLio.Game.Online.OnlineScreen:
                    id = "online";
                    break;
                case GachaScreen g:
                    // The exchange tip needs shards and no reveal in progress or finished.
                    if (p.Shards > 0 && !g.IsRevealing && !g.IsRevealDone) id = "exchange";
                    break;
                case StoryScreen s:
                    if (StoryData.TryGetStage(s.SelectedStageId, out var stage) && stage.IsBoss) id = "boss";
                    break;
                case TitleScreen:
                    if (lossTipPending) id = "first_loss";
                    break;
            }
        // A tip that should not show clears its queue entry and loss flag, so it is not retried
        // every frame.
        if (id == null || !TutorialProgress.ShouldShowTip(p, id))
        {
            if (id == queuedTip) queuedTip = null;
            if (id == "first_loss") lossTipPending = false;
            return;
        }
        var blocked = root.OverlayRoot != null && root.OverlayRoot.childCount > 0;
        // While blocked or not ready, the queued id and loss flag stay, so the tip is retried on
        // later frames.
        if (blocked) return; // 重なった画面が閉じたら見せる
        if (!TutorialTargets.IsReady) return;
        if (id == queuedTip) queuedTip = null;
        if (id == "first_loss") lossTipPending = false;
        tipId = id;
        // Tip beats use step 0 and the Read kind with empty target and signal; index -1 makes
        // Advance unreachable, since OnReadDone closes tips first.
        SetBeat(new TutorialBeat(0, TutorialBeatKind.Read, "", "", ToArray(TutorialProgress.TipOf(id))), -1);
    }

    /// <summary>
    /// Copies the tip lines into a new array for the TutorialBeat constructor.
    /// </summary>
    private static StoryLine[] ToArray(IReadOnlyList<StoryLine> lines)
    {
        var a = new StoryLine[lines.Count];
        for (var i = 0; i < a.Length; i++) a[i] = lines[i];
        return a;
    }

    // ---------------- 撮影用 ----------------

    public void DebugShow(int index)
    {
        // A negative index leaves debug mode and hides the overlay.
        debug = index >= 0;
        tipId = null;
        if (index < 0) { SetBeat(null, -1); return; }
        SetBeat(TutorialScript.Beats[index], index);
        // Shows the full line immediately.
        overlay.CompleteLine(); // 読む時間は要らない
    }

    /// <summary>撮影用に手ほどきを出す。</summary>
    public void DebugShowTip(string id)
    {
        // Debug stays on until DebugShow is called with a negative index.
        debug = true;
        tipId = id;
        SetBeat(new TutorialBeat(0, TutorialBeatKind.Read, "", "", ToArray(TutorialProgress.TipOf(id))), -1);
        overlay.CompleteLine();
    }
}
