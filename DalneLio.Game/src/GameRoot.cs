using System;
using DalneLio.Core;
using DalneLio.Game.Account;
using DalneLio.Game.Audio;
using DalneLio.Game.Online;
using DalneLio.Game.Story;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game
{
    public sealed class GameRoot : MonoBehaviour
    {
        public const int SurrenderMinMoves = 5;

        private GameState settledState;
        private int settledCoins;
        private string pendingNotice;

        private IOnlineService online;
        private string onlineServer = "ws://127.0.0.1:5080";
        private string onlineDefaultName;
        private string onlineSettledId;
        private int onlineSettledCoins;

        private AutoUpdater updater;
        private LiveOpsClient liveOps;
        private ArtDownloader artDownloader;
        private MetricsClient metrics;
        private float battleStartedAt;
        private bool loginBonusOpen;
        private UpdateRequiredOverlay updateRequired;
        private float nextUpdateRequiredCheck;
        private bool updateRequiredDebug;
        private bool loginBonusOfflineNoticed;
        private float nextLoginBonusCheck;

        public static GameRoot Instance { get; private set; }

        public RectTransform ScreenRoot { get; private set; }
        public RectTransform OverlayRoot { get; private set; }
        public RectTransform BlockerRoot { get; private set; }
        public RectTransform TutorialRoot { get; private set; }
        public bool IsUpdateRequired => updateRequired != null;

        public Canvas Canvas { get; private set; }
        public BattleSetup LastSetup { get; private set; } = new BattleSetup();
        public BattleSetup LastCpuSetup { get; private set; } = new BattleSetup();
        public BattleSetup LastStorySetup { get; private set; }
        public StoryRewardResult LastStoryReward { get; private set; }
        public int LastCoinPercent { get; private set; } = 100;
        public int CampaignClaimRevision { get; private set; }
        public MonoBehaviour CurrentScreen { get; private set; }
        public bool IsCaptureMode { get; private set; }
        public bool IsOnlineBotMode { get; private set; }
        public bool IsInBattle => CurrentScreen is BattleScreen b && !b.IsGameOver;

        public event Action<MonoBehaviour> ScreenChanged;

        public static bool IsWebBuild =>
#if UNITY_WEBGL && !UNITY_EDITOR
            true;
#else
            false;
#endif

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AutoCreate()
        {
            if (UpdateInstaller.IsInstallMode) return;
            if (FindAnyObjectByType<GameRoot>() == null)
            {
                var go = new GameObject("GameRoot");
                go.AddComponent<GameRoot>();
            }
        }

        private void Awake()
        {
            if (UpdateInstaller.IsInstallMode)
            {
                enabled = false;
                Destroy(gameObject);
                return;
            }
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            Application.targetFrameRate = 60;

            BuildInfrastructure();

            string captureDir = CaptureDirector.GetOutputDirFromArgs();
            IsCaptureMode = !string.IsNullOrEmpty(captureDir);
            var botServerArg = OnlineConfig.GetArg("-fc-online-bot");
            IsOnlineBotMode = !IsCaptureMode && !string.IsNullOrEmpty(botServerArg);
            if (IsCaptureMode)
            {
                SaveStore.UseTemporary(SaveStore.CreateShowcaseProfile());
                OnlineAccountStore.UseTemporary();
            }
            else if (IsOnlineBotMode)
            {
                SaveStore.UseTemporary(PlayerProfile.CreateNew());
                OnlineAccountStore.UseTemporary();
                onlineServer = OnlineConfig.NormalizeServer(botServerArg);
                onlineDefaultName = OnlineBotDirector.NameFromArgs();
                Application.runInBackground = true;
                AudioListener.volume = 0f;
            }
            else
            {
                SaveStore.Load();
                onlineServer = OnlineConfig.ServerFromArgs();
            }
            AccountStore.Init(onlineServer, IsCaptureMode || IsOnlineBotMode);

            string notice = SaveStore.ConsumeNotice();
            if (notice != null) PostNotice(notice);

            if (IsCaptureMode)
            {
                var director = gameObject.AddComponent<CaptureDirector>();
                director.Init(this, captureDir);
            }
            else if (IsOnlineBotMode)
            {
                var bot = gameObject.AddComponent<OnlineBotDirector>();
                bot.Init(this, onlineDefaultName, OnlineConfig.GetArg("-fc-bot-out"));
            }

            updater = gameObject.AddComponent<AutoUpdater>();
            updater.Init(this, !IsCaptureMode && !IsOnlineBotMode && !Application.isEditor && !IsWebBuild);
            liveOps = gameObject.AddComponent<LiveOpsClient>();
            liveOps.Init(!IsCaptureMode && !IsOnlineBotMode && OnlineConfig.HasConfiguredServer, onlineServer);
            artDownloader = gameObject.AddComponent<ArtDownloader>();
            artDownloader.Init(!IsCaptureMode && !IsOnlineBotMode && !Application.isEditor);
            metrics = gameObject.AddComponent<MetricsClient>();
            metrics.Init(!IsCaptureMode && !IsOnlineBotMode && OnlineConfig.HasConfiguredServer, onlineServer);
            gameObject.AddComponent<AccountClient>().Init(!IsCaptureMode && !IsOnlineBotMode && OnlineConfig.HasConfiguredServer, onlineServer);
            gameObject.AddComponent<CloudSaveSync>().Init(this);

            var tutorial = gameObject.AddComponent<TutorialDirector>();
            tutorial.Init(this, TutorialRoot, !IsCaptureMode && !IsOnlineBotMode);
        }

        private void Update()
        {
            online?.Tick();
            if (Time.unscaledTime >= nextUpdateRequiredCheck)
            {
                nextUpdateRequiredCheck = Time.unscaledTime + 0.5f;
                CheckUpdateRequired();
            }
            if (Time.unscaledTime >= nextLoginBonusCheck)
            {
                nextLoginBonusCheck = Time.unscaledTime + 1f;
                MaybeShowLoginBonus();
                MaybeSuggestAccount();
            }
        }

        private void MaybeSuggestAccount()
        {
            if (IsCaptureMode || IsOnlineBotMode || loginBonusOpen || IsUpdateRequired) return;
            if (TutorialDirector.IsRunning || !(CurrentScreen is TitleScreen)) return;
            if (!AccountClient.CanRegister || AccountStore.IsLoggedIn) return;
            if (OverlayRoot == null || OverlayRoot.childCount > 0) return;
            if (AutoUpdater.Instance != null && AutoUpdater.Instance.BandKind == UpdateBandKind.Installing) return;
            var lo = LiveOpsClient.Instance;
            if (lo != null && lo.State != LiveOpsState.Off)
            {
                if (!lo.HasServerTime) return;
                if (LoginBonus.Peek(SaveStore.Profile, lo.GameDayNow).Claimable) return;
            }

            var profile = SaveStore.Profile;
            long now = lo != null && lo.HasServerTime ? lo.ServerNowMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!AccountPrompt.ShouldSuggestOnTitle(profile, loggedIn: false, now)) return;
            AccountPrompt.NoteShown(profile, now);
            SaveStore.Save();
            AccountSheet.Show(OverlayRoot, AccountReason.Title, () => OnAccountChanged(false), null);
        }

        private void MaybeShowLoginBonus()
        {
            if (IsCaptureMode || IsOnlineBotMode || loginBonusOpen || IsUpdateRequired) return;
            if (TutorialDirector.IsRunning) return;
            if (!(CurrentScreen is TitleScreen title)) return;
            if (AutoUpdater.Instance != null && AutoUpdater.Instance.BandKind == UpdateBandKind.Installing) return;
            if (OverlayRoot == null || OverlayRoot.childCount > 0) return;

            var lo = LiveOpsClient.Instance;
            if (lo == null || lo.State == LiveOpsState.Off) return;
            if (!lo.HasServerTime)
            {
                lo.Refresh();
                if (lo.State == LiveOpsState.Failed && !loginBonusOfflineNoticed && !title.HasNotice)
                {
                    loginBonusOfflineNoticed = true;
                    title.ShowNoticeNow("ログインボーナスは、サーバーにつながると受け取れます");
                }
                return;
            }
            int day = lo.GameDayNow;
            var peek = LoginBonus.Peek(SaveStore.Profile, day);
            if (!peek.Claimable) return;

            loginBonusOpen = true;
            LoginBonusOverlay.Show(OverlayRoot, peek,
                () =>
                {
                    var result = LoginBonus.TryClaim(SaveStore.Profile, day);
                    if (result.Claimable)
                    {
                        SaveStore.Save();
                        MetricsClient.Track("claim", "login", "", 0, 0, result.Coins);
                        (CurrentScreen as TitleScreen)?.RefreshCoins();
                    }
                    return result;
                },
                () =>
                {
                    loginBonusOpen = false;
                    TutorialDirector.QueueTip("login_bonus");
                });
        }

        private void CheckUpdateRequired()
        {
            if (updateRequiredDebug || BlockerRoot == null) return;

            string min = "";
            bool blocked = false;
            var lo = LiveOpsClient.Instance;
            if (!IsCaptureMode && !IsOnlineBotMode && !Application.isEditor && !UpdateInstaller.IsInstallMode
                && lo != null && lo.FetchedThisLaunch && lo.Data != null)
            {
                min = lo.Data.minAppVersion ?? "";
                blocked = Core.Update.UpdateRules.IsBelowMinimum(BuildInfo.Version, min);
            }

            if (!blocked)
            {
                if (updateRequired != null) { updateRequired.Close(); updateRequired = null; }
                return;
            }

            if (updateRequired != null) { updateRequired.SetMinVersion(min); return; }
            if (IsInBattle) return;

            Debug.Log($"[Update] この版（v{BuildInfo.Version}）は最低限の版 v{min} より古いので、更新を求めます");
            if (online != null && online.InQueue) online.CancelQueue();
            updateRequired = UpdateRequiredOverlay.Show(BlockerRoot, BuildInfo.Version, min);
            updater?.CheckNow();
        }

        public void DebugShowUpdateRequired(string minVersion)
        {
            updateRequiredDebug = true;
            if (updateRequired != null) updateRequired.Close();
            updateRequired = UpdateRequiredOverlay.Show(BlockerRoot, BuildInfo.Version, minVersion);
        }

        public void DebugHideUpdateRequired()
        {
            updateRequiredDebug = false;
            if (updateRequired != null) updateRequired.Close();
            updateRequired = null;
        }

        private void OnApplicationQuit()
        {
            DisposeOnline();
        }

        private void OnDestroy()
        {
            if (Instance == this) DisposeOnline();
        }

        private void DisposeOnline()
        {
            var old = online;
            online = null;
            old?.Dispose();
        }

        private void Start()
        {
            MetricsClient.Track("app_start");
            ShowTitle();
            updater?.Begin();
            artDownloader?.Begin();
        }

        private void BuildInfrastructure()
        {
            if (Camera.main == null)
            {
                var camGo = new GameObject("Main Camera");
                camGo.tag = "MainCamera";
                var cam = camGo.AddComponent<Camera>();
                cam.orthographic = true;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Theme.Background;
            }
            else
            {
                Camera.main.clearFlags = CameraClearFlags.SolidColor;
                Camera.main.backgroundColor = Theme.Background;
            }

            if (FindAnyObjectByType<EventSystem>() == null)
            {
                var es = new GameObject("EventSystem");
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            var canvasGo = new GameObject("Canvas", typeof(RectTransform));
            canvasGo.layer = 5;
            canvasGo.transform.SetParent(transform, false);
            Canvas = canvasGo.AddComponent<Canvas>();
            Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            Canvas.pixelPerfect = false;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            canvasGo.AddComponent<GraphicRaycaster>();

            var bg = UIKit.CreateImage("Background", canvasGo.transform, Theme.Background);
            UIKit.Stretch(bg.rectTransform);
            var glow = UIKit.CreateImage("BackgroundGlow", bg.transform, Theme.WithAlpha(Theme.BackgroundAccent, 0.9f), Sprites.SoftCircle);
            UIKit.Place(glow.rectTransform, new Vector2(0f, 80f), new Vector2(2200f, 1500f));

            ScreenRoot = UIKit.CreateRect("ScreenRoot", canvasGo.transform);
            UIKit.Place(ScreenRoot, Vector2.zero, new Vector2(1920f, 1080f));
            OverlayRoot = UIKit.CreateRect("OverlayRoot", canvasGo.transform);
            UIKit.Place(OverlayRoot, Vector2.zero, new Vector2(1920f, 1080f));
            TutorialRoot = UIKit.CreateRect("TutorialRoot", canvasGo.transform);
            UIKit.Place(TutorialRoot, Vector2.zero, new Vector2(1920f, 1080f));
            BlockerRoot = UIKit.CreateRect("BlockerRoot", canvasGo.transform);
            UIKit.Place(BlockerRoot, Vector2.zero, new Vector2(1920f, 1080f));
        }

        private T SwitchScreen<T>(string name, bool keepOnline = false) where T : MonoBehaviour
        {
            SettleCurrentBattle();
            if (!keepOnline) online?.Disconnect();
            UIKit.DestroyChildren(ScreenRoot);
            UIKit.DestroyChildren(OverlayRoot);
            TutorialTargets.Clear();
            var go = UIKit.CreateRect(name, ScreenRoot);
            UIKit.Stretch(go);
            var screen = go.gameObject.AddComponent<T>();
            CurrentScreen = screen;
            return screen;
        }

        public void ResetGuestSave()
        {
            if (AccountStore.IsLoggedIn || IsOnlineBotMode) return;
            MetricsClient.Track("funnel", "guest_reset");
            SaveStore.ResetForGuest();
            loginBonusOfflineNoticed = false;
            nextLoginBonusCheck = 0f;
            TutorialDirector.ResetForNewSave();
            ShowTitle();
        }

        public void ReloadAfterSaveReplaced(string message)
        {
            loginBonusOfflineNoticed = false;
            nextLoginBonusCheck = 0f;
            TutorialDirector.ResetForNewSave();
            if (!string.IsNullOrEmpty(message)) PostNotice(message);
            ShowTitle();
        }

        public void ShowTitle()
        {
            var title = SwitchScreen<TitleScreen>("TitleScreen");
            title.Init(this);
            liveOps?.Refresh();
            metrics?.Flush();
            AccountClient.Instance?.Refresh();
            CloudSaveSync.Instance?.Sync();
            Bgm.Play(BgmId.Title);
            ScreenChanged?.Invoke(title);
        }

        public void ShowGallery()
        {
            var gallery = SwitchScreen<GalleryScreen>("GalleryScreen");
            gallery.Init(this);
            Bgm.Play(BgmId.Menu);
            ScreenChanged?.Invoke(gallery);
        }

        private void SettleCurrentBattle()
        {
            if (CurrentScreen is BattleScreen b && b.State != null)
            {
                if (b.IsOnline)
                {
                    b.LeaveOnline();
                    return;
                }
                SettleBattle(b.State, !b.State.IsOver);
            }
        }

        public bool IsNoRewardBattle(GameState s)
        {
            return IsCaptureMode || LastSetup.PlayerIsAI || LastSetup.TutorialReplay ||
                   (s != null && s.Players[0] != null && s.Players[0].IsAI);
        }

        public int SettleBattle(GameState s, bool surrendered)
        {
            if (s == null) return 0;
            if (s == settledState) return settledCoins;
            settledState = s;

            var outcome = surrendered
                ? BattleOutcome.Surrender
                : Rewards.OutcomeOf(s, 0);
            bool noReward = IsNoRewardBattle(s) || (surrendered && s.Players[0].MovesMade < SurrenderMinMoves);
            if (!IsNoRewardBattle(s))
            {
                MetricsClient.Track("match_end", LastSetup.IsStory ? "story" : "cpu", outcome.ToString().ToLowerInvariant(),
                    s.Players[0].MovesMade, (int)((Time.realtimeSinceStartup - battleStartedAt) * 1000f));
            }
            LastStoryReward = null;

            if (!IsNoRewardBattle(s) && !LastSetup.Tutorial && (outcome == BattleOutcome.Lose || outcome == BattleOutcome.Surrender))
                TutorialDirector.NoteLoss();

            int pct = noReward ? 100 : CampaignFeed.State().CoinPercent;
            LastCoinPercent = pct;
            if (LastSetup.IsStory && StoryData.TryGetStage(LastSetup.StoryStageId, out var stage))
            {
                var r = Rewards.GrantStory(SaveStore.Profile, stage, outcome, noReward, pct);
                LastStoryReward = r;
                if (!noReward) SaveStore.Save();
                settledCoins = r.Coins;
                return r.Coins;
            }

            int coins = Rewards.Grant(SaveStore.Profile, LastSetup.Difficulty, outcome, noReward, pct);
            settledCoins = coins;
            if (coins > 0) SaveStore.Save();

            if (surrendered && !IsNoRewardBattle(s))
            {
                PostNotice(coins > 0 ? $"降参しました　+{coins} コイン" : "降参しました（序盤の降参は報酬なし）");
            }
            return coins;
        }

        public Campaigns.GiftResult ClaimCampaign(string campaignId)
        {
            var r = Campaigns.Claim(SaveStore.Profile, CampaignFeed.State(), campaignId);
            if (r.Success)
            {
                SaveStore.Save();
                CampaignClaimRevision++;
                MetricsClient.Track("claim", "campaign", "", 0, 0, r.Coins);
                (CurrentScreen as TitleScreen)?.RefreshCoins();
            }
            return r;
        }

        public void PostNotice(string message) { pendingNotice = message; }

        public string ConsumeNotice()
        {
            var n = pendingNotice;
            pendingNotice = null;
            return n;
        }

        public void StartBattle(BattleSetup setup)
        {
            SettleCurrentBattle();

            battleStartedAt = Time.realtimeSinceStartup;
            LastSetup = setup.Clone();
            if (!setup.Tutorial)
            {
                if (setup.IsStory) LastStorySetup = setup.Clone();
                else LastCpuSetup = setup.Clone();
            }

            var battle = SwitchScreen<BattleScreen>("BattleScreen");
            battle.Init(this, setup.Clone());
            Bgm.Play(setup.IsStory && StoryData.TryGetStage(setup.StoryStageId, out var s) && s.IsBoss ? BgmId.Boss : BgmId.Battle);
            ScreenChanged?.Invoke(battle);
        }

        public void RestartLastBattle()
        {
            StartBattle(LastSetup);
        }

        public void StartTutorialBattle(bool replay)
        {
            var setup = BattleSetup.ForStory(TutorialBattle.Stage, TutorialBattle.PlayerDeck, -1);
            setup.Seed = 20261112;
            setup.FirstPlayer = 0;
            setup.CpuHpPercent = 60;
            setup.Difficulty = Difficulty.Easy;
            setup.Tutorial = true;
            if (replay)
            {
                setup.StoryStageId = null;
                setup.TutorialReplay = true;
            }
            StartBattle(setup);
        }

        public void ShowStory(string focusStageId = null)
        {
            var story = SwitchScreen<StoryScreen>("StoryScreen");
            story.OverlayParent = OverlayRoot;
            var last = LastStorySetup ?? LastCpuSetup ?? new BattleSetup();
            story.Init(SaveStore.Profile, ShowTitle,
                (id, choice) => OnStoryChallenge(story, id, choice), focusStageId,
                last.PlayerDeckId, last.MyDeckSlot, slot => ShowDeckEdit(slot));
            Bgm.Play(BgmId.Story);
            ScreenChanged?.Invoke(story);
        }

        private void OnStoryChallenge(StoryScreen screen, string stageId, StoryDeckChoice choice)
        {
            if (!StoryData.TryGetStage(stageId, out var stage) || choice == null || choice.Deck == null ||
                !SaveStore.Profile.IsStageUnlocked(stageId))
            {
                if (screen != null) screen.ResetChallenge();
                return;
            }
            var setup = BattleSetup.ForStory(stage, choice.Deck, choice.MyDeckSlot);
            StoryFlow.PlayBefore(OverlayRoot, stage, SaveStore.Profile,
                () =>
                {
                    if (screen != null && CurrentScreen == screen) StartBattle(setup);
                });
        }

        public IOnlineService Online
        {
            get
            {
                if (online == null)
                {
                    online = IsCaptureMode
                        ? (IOnlineService)new FakeOnlineService()
                        : new OnlineService(onlineServer, onlineDefaultName);
                }
                return online;
            }
        }

        public void OnAccountChanged(bool disconnect = true)
        {
            if (disconnect && online != null && !(CurrentScreen is OnlineScreen))
            {
                var inMatch = CurrentScreen is BattleScreen b && b.IsOnline;
                if (!inMatch) DisposeOnline();
            }
            (CurrentScreen as TitleScreen)?.RefreshAccount();
            CloudSaveSync.Instance?.OnAccountChanged();
        }

        public void ShowOnline()
        {
            var screen = SwitchScreen<OnlineScreen>("OnlineScreen", keepOnline: true);
            screen.Init(this, Online);
            Bgm.Play(BgmId.Menu);
            ScreenChanged?.Invoke(screen);
        }

        public void StartOnlineBattle(Core.Net.MatchStartMsg start)
        {
            if (start == null || string.IsNullOrEmpty(start.matchId)) return;
            var setup = new BattleSetup
            {
                PlayerIsAI = IsOnlineBotMode,
                Speed = IsOnlineBotMode ? 2f : 1f,
                Online = new OnlineMatchInfo { MatchId = start.matchId, Opponent = start.opponent ?? new Core.Net.UserDto(), Start = start, Service = Online }
            };
            var battle = SwitchScreen<BattleScreen>("BattleScreen", keepOnline: true);
            battle.Init(this, setup);
            Bgm.Play(BgmId.Battle);
            ScreenChanged?.Invoke(battle);
        }

        public static bool IsForfeitReason(string reason)
        {
            return reason == "resign" || reason == "disconnect" || reason == "timeout";
        }

        public static int OnlineRewardFor(Core.Net.GameOverMsg g, int coinPercent = 100)
        {
            if (g == null) return 0;
            bool win = g.winner == 0;
            bool draw = g.winner < 0;
            return Rewards.OnlineReward(win, draw, g.myMoves, IsForfeitReason(g.reason), coinPercent);
        }

        public int SettleOnlineBattle(Core.Net.GameOverMsg g)
        {
            if (g == null || string.IsNullOrEmpty(g.matchId)) return 0;
            if (g.matchId == onlineSettledId) return onlineSettledCoins;
            int pct = CampaignFeed.State().CoinPercent;
            LastCoinPercent = pct;
            int coins = OnlineRewardFor(g, pct);
            if (!IsCaptureMode)
            {
                if (OnlineAccountStore.IsRewarded(g.matchId))
                {
                    coins = 0;
                }
                else
                {
                    OnlineAccountStore.MarkRewarded(g.matchId);
                    MetricsClient.Track("match_end", "online",
                        g.winner < 0 ? "draw" : g.winner == 0 ? "win" : "lose", g.myMoves);
                    if (coins > 0)
                    {
                        SaveStore.Profile.AddCoins(coins);
                        SaveStore.Save();
                    }
                }
            }
            onlineSettledId = g.matchId;
            onlineSettledCoins = coins;
            return coins;
        }

        public void ShowGacha()
        {
            var gacha = SwitchScreen<GachaScreen>("GachaScreen");
            gacha.Init(this);
            Bgm.Play(BgmId.Menu);
            ScreenChanged?.Invoke(gacha);
        }

        public void ShowDeckEdit(int slot = -1)
        {
            var deckEdit = SwitchScreen<DeckEditScreen>("DeckEditScreen");
            deckEdit.Init(this, slot);
            Bgm.Play(BgmId.Menu);
            ScreenChanged?.Invoke(deckEdit);
        }
    }
}
