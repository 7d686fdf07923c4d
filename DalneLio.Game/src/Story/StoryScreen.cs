/*
 * Builds the story mode screen: a chapter tab row, a map that draws the current chapter's stages
 * as nodes joined by dotted paths over element-themed scenery, and a side column with the selected
 * stage's details, a deck picker and the challenge button. Init records the profile and the last
 * choices and builds the fixed parts, then hands off to SelectStage, which is the single place
 * that sets chapterIndex and selected. SelectStage rebuilds the map only when the chapter changes,
 * then recolors the tabs, moves the selection ring and rebuilds the detail and the challenge
 * state. Deck state (deckTab, trialIndex, mySlot) is kept apart from stage state, and each deck
 * row click rebuilds the rows and re-evaluates the challenge button. Challenge sets a pending flag
 * that blocks repeat challenges and dialogue replays until ResetChallenge clears it, while Update
 * animates the next-stage pulse and the selection ring every frame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalneLio.Core;
using DalneLio.Game.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace DalneLio.Game.Story
{
    /// <summary>
    /// 物語画面。進行表は左から右へ進む帯状の道で、紋章界の章ごとに景色と属性の色が変わります。
    ///
    ///   現在選んでいるステージは selected の 1 つの値です。
    ///   背景・点・右の説明・挑戦するステージは、この値から毎回そろえて作られます。
    ///   章を変えると挑戦するステージもその章のまだクリアしていない最初のステージへそろえます。
    ///
    /// 右の列には章の物語（相手・特別ルール・クリア報酬・仲間が増えるかどうか）だけを出します。
    /// デッキは「おためしデッキ」と「マイデッキ」のどちらの行でも選べます。
    /// 選べない行も選択を妨げず、問題はメッセージと挑戦ボタンで伝えます。
    /// </summary>
    public sealed class StoryScreen : MonoBehaviour
    {
        /// <summary>
        /// Width shared by every deck row, the divider, and the rule and reward boxes in the side
        /// column.
        /// </summary>
        private const float RowW = 560f;
        /// <summary>
        /// RowsTop is the y of the top edge of the first deck row, and RowsHeight is the total
        /// height that RowHeight divides among the rows; RowsHeight is also passed as the width of
        /// the map's two story buttons.
        /// </summary>
        private const float RowsTop = -14f;
        private const float RowsHeight = 280f;
        /// <summary>
        /// Node diameters in map units; BuildPath also uses them to stop the dots short of a node's
        /// edge.
        /// </summary>
        private const float NodeSize = 130f;
        private const float BossNodeSize = 196f;

        private PlayerProfile profile;
        /// <summary>
        /// -1 means no usable My Deck slot; IsMyDeckUsable returns false for it, so
        /// RefreshChallenge disables the button on the My Deck tab.
        /// </summary>
        private int mySlot = -1;
        private System.Action onBack;
        /// <summary>
        /// Receives the selected stage id and the chosen deck; Challenge calls it once per pending
        /// challenge.
        /// </summary>
        private Action<string, StoryDeckChoice> onChallenge;
        private Action<int> onEditDeck;

        // 画面に出すものはすべてこの 1 つから作る（マップ・説明板・挑戦するステージ）。
        private int chapterIndex;
        /// <summary>
        /// Null only until the first SelectStage call; SelectedStageId returns an empty string in
        /// that case.
        /// </summary>
        private StoryStage selected;
        private int deckTab;     // 0: おためしデッキ / 1: マイデッキ
        private int trialIndex;  // おためしデッキから選んだ行
        /// <summary>
        /// Set by Challenge and cleared only by ResetChallenge; while it is true the challenge
        /// button stays disabled and ReplayStage does nothing.
        /// </summary>
        private bool challenging;

        private RectTransform mapRoot;
        private RectTransform detailRoot;
        private RectTransform rowsRoot;
        private Text deckHint;
        private Text progressText;
        private Button challengeButton;
        /// <summary>
        /// Recreated on every BuildMap because the map children are cleared each time.
        /// </summary>
        private Button outroButton;
        private readonly List<Button> chapterTabs = new List<Button>();
        private readonly List<Button> deckTabs = new List<Button>();
        /// <summary>
        /// One entry per drawn stage of the current chapter; an empty list makes SelectStage build
        /// the map even if the chapter index is unchanged.
        /// </summary>
        private readonly List<NodeView> nodes = new List<NodeView>();

        /// <summary>
        /// Parent for replayed story overlays; ReplayChapter and ReplayStage fall back to this
        /// screen's own transform when it is null.
        /// </summary>
        public Transform OverlayParent { get; set; }
        public string SelectedStageId => selected == null ? "" : selected.Id;

        /// <summary>
        /// Centers and sizes are in the screen root's local units; MapSize also bounds where
        /// BuildMap places the heading, buttons and hint.
        /// </summary>
        private static readonly Vector2 MapCenter = new Vector2(-330f, -50f);
        private static readonly Vector2 MapSize = new Vector2(1220f, 820f);
        private static readonly Vector2 SideCenter = new Vector2(620f, -20f);
        private static readonly Vector2 SideSize = new Vector2(620f, 880f);
        /// <summary>
        /// Fixed node slots inside the map, alternating low and high from left to right; a chapter
        /// can show at most this many stages, and any further stages are not drawn.
        /// </summary>
        private static readonly Vector2[] NodePositions =
        {
            new Vector2(-470f, -110f),
            new Vector2(-240f, 70f),
            new Vector2(0f, -110f),
            new Vector2(230f, 70f),
            new Vector2(450f, -30f),
        };

        /// <summary>
        /// Index positions match the deckTab values 0 and 1.
        /// </summary>
        private static readonly string[] DeckTabLabels = { "おためし", "マイデッキ" };

        /// <summary>
        /// Builds the whole screen, so it must run once before any other member is used; a null
        /// profile falls back to SaveStore.Profile.
        /// </summary>
        public void Init(PlayerProfile profile, System.Action onBack, Action<string, StoryDeckChoice> onChallenge,
            string focusStageId = null, string lastPresetId = null, int lastMyDeckSlot = -1, Action<int> onEditDeck = null)
        {
            this.profile = profile ?? SaveStore.Profile;
            this.onBack = onBack;
            this.onChallenge = onChallenge;
            this.onEditDeck = onEditDeck;

            // おためしデッキは前回選んだものから（なければ最初の行から）。
            trialIndex = 0;
            // Keeps the index of the last preset whose Id equals lastPresetId; if none matches,
            // trialIndex stays at 0.
            for (int i = 0; i < DeckPresets.All.Count; i++)
            {
                if (DeckPresets.All[i].Id == lastPresetId) trialIndex = i;
            }

            // 前回きめたマイデッキがあればそこから、なければ選べる一番はじめのスロットから。
            if (lastMyDeckSlot >= 0 && IsMyDeckUsable(lastMyDeckSlot))
            {
                // The My Deck tab opens only when the remembered slot is still playable, which
                // IsMyDeckUsable checks against the current profile.
                deckTab = 1;
                mySlot = lastMyDeckSlot;
            }
            else
            {
                // deckTab keeps its existing value here, and mySlot is preset to the first
                // playable slot so switching tabs later already has a choice, or -1 when there is
                // none.
                mySlot = FirstUsableMyDeck();
            }

            // The build order matters: the header and chapter tabs come first, then the map panel
            // sets mapRoot and BuildSide sets rowsRoot, deckTabs and challengeButton, and only
            // then can SelectStage build the map, color the tabs and refresh the button.
            RectTransform rt = (RectTransform)transform;
            BuildHeader(rt);
            BuildChapterTabs(rt);

            Image map = UIKit.CreatePanel("Map", rt, MapCenter, MapSize, Theme.Panel, false);
            // The mask clips the scenery, paths and nodes to the map panel, and showMaskGraphic
            // keeps the panel's own color visible behind them.
            map.gameObject.AddComponent<Mask>().showMaskGraphic = true;
            mapRoot = map.rectTransform;

            BuildSide(rt);

            // 直前に挑戦したステージ（再挑戦が必要なとき）を優先し、なければ次に挑めるステージへ合わせる。
            StoryStage focus;
            // An empty id or one StoryData does not know falls back to the first unlocked stage
            // that is not yet cleared.
            if (string.IsNullOrEmpty(focusStageId) || !StoryData.TryGetStage(focusStageId, out focus))
            {
                focus = NextStageToPlay();
            }
            SelectStage(focus);
        }

        /// <summary>
        /// Unknown ids are ignored and leave the current selection unchanged.
        /// </summary>
        public void DebugSelectStage(string stageId)
        {
            StoryStage stage;
            // Goes through the same path as a node click, so the map, detail and button are all
            // refreshed.
            if (StoryData.TryGetStage(stageId, out stage)) SelectStage(stage);
        }

        public void DebugSelectDeckTab(int tab)
        {
            SelectDeckTab(tab);
        }

        // ---------- ヘッダー ----------

        private void BuildHeader(RectTransform rt)
        {
            UIKit.CreateButton("BackButton", rt, "← 戻る", new Vector2(-835f, 482f), new Vector2(190f, 66f),
                Theme.Button, () => onBack?.Invoke(), 26);
            UIKit.AddShadow(
                UIKit.CreateText("Title", rt, "ストーリー", 50, Theme.Accent,
                    new Vector2(-590f, 482f), new Vector2(300f, 70f), TextAnchor.MiddleLeft, FontStyle.Bold),
                new Color(0f, 0f, 0f, 0.5f), 3f);

            // Counts cleared stages across every chapter for the header; the text is built once at
            // Init, and this class does not rewrite progressText afterward.
            int clearedCount = 0;
            foreach (StoryStage stage in StoryData.Stages)
            {
                if (profile.IsStageCleared(stage.Id)) clearedCount++;
            }
            progressText = UIKit.CreateText("Progress", rt,
                "クリア " + clearedCount + " / " + StoryData.Stages.Count, 24, Theme.Text,
                new Vector2(-270f, 482f), new Vector2(300f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.CreateText("Note", rt, "白い石で、黒く染まった紋章を裏返そう",
                20, Theme.SubText, new Vector2(170f, 482f), new Vector2(520f, 40f), TextAnchor.MiddleLeft);

            // The coin counter shows the balance at build time.
            RarityStyle.CreateCounter(rt, "Coins", true, new Vector2(790f, 482f), new Vector2(260f, 60f)).text =
                RarityStyle.Number(profile.Coins);
            UIKit.CreateText("CoinLabel", rt, "所持コイン", 16, Theme.SubText,
                new Vector2(790f, 442f), new Vector2(260f, 22f), TextAnchor.MiddleCenter);
        }

        // ---------- 章タブと地図 ----------

        private void BuildChapterTabs(RectTransform rt)
        {
            IReadOnlyList<StoryChapter> chapters = StoryData.Chapters;

            const float TabW = 380f;
            const float Gap = 20f;
            // left is the center x of the first tab, so the row is centered on the map's x; for
            // example, with 3 chapters left = -330 - 2 * 400 / 2 = -730 and the tabs sit at -730,
            // -330 and 70.
            float left = MapCenter.x - (chapters.Count - 1) * (TabW + Gap) / 2f;
            for (int i = 0; i < chapters.Count; i++)
            {
                int index = i;
                StoryChapter chapter = chapters[i];
                // A chapter counts as unlocked when its first stage is unlocked, and a chapter
                // with no stages shows as locked; locked tabs still respond to clicks.
                bool unlocked = chapter.Stages.Count > 0 && profile.IsStageUnlocked(chapter.Stages[0].Id);
                Button tab = UIKit.CreateButton("Chapter" + chapter.Id, rt,
                    StoryWidgets.ChapterLabel(chapter.Id) + "　" + chapter.Title,
                    new Vector2(left + i * (TabW + Gap), 400f), new Vector2(TabW, 60f), Theme.Button,
                    () => SelectChapter(index), 24);
                if (!unlocked)
                {
                    Text tabLabel = UIKit.GetButtonLabel(tab);
                    // Moves the label 48 units right to make room for the lock icon drawn at the
                    // tab's left end.
                    if (tabLabel != null) tabLabel.rectTransform.offsetMin = new Vector2(48f, 4f);
                    StoryWidgets.CreateLock(tab.transform, new Vector2(-TabW / 2f + 40f, 0f), 30f, Theme.SubText, Theme.Button);
                }
                chapterTabs.Add(tab);
            }
        }

        /// <summary>画面を開いたときに挑む相手：まだ勝っていない一番前の相手（どれも勝っていれば最後）。</summary>
        private StoryStage NextStageToPlay()
        {
            // Walks the stages in StoryData order and returns the first one that is unlocked but
            // not cleared.
            foreach (StoryStage stage in StoryData.Stages)
            {
                if (profile.IsStageUnlocked(stage.Id) && !profile.IsStageCleared(stage.Id)) return stage;
            }
            // When nothing qualifies it falls back to the last stage, which requires the stage
            // list to be non-empty.
            return StoryData.Stages[StoryData.Stages.Count - 1];
        }

        /// <summary>章のタブを押すと、地図の景色と右の説明・挑戦相手をまとめてその章にそろえる。</summary>
        private void SelectChapter(int index)
        {
            // Out-of-range indexes are clamped, and every chapter needs at least one stage because
            // the first stage is the default.
            index = Mathf.Clamp(index, 0, StoryData.Chapters.Count - 1);
            StoryChapter chapter = StoryData.Chapters[index];
            StoryStage stage = chapter.Stages[0];
            // Picks the chapter's first unlocked, uncleared stage; if all are cleared or none is
            // unlocked, the first stage stays selected even if it is locked, and RefreshChallenge
            // then disables the button.
            foreach (StoryStage s in chapter.Stages)
            {
                if (profile.IsStageUnlocked(s.Id) && !profile.IsStageCleared(s.Id)) { stage = s; break; }
            }
            SelectStage(stage);
        }

        private void SelectStage(StoryStage stage)
        {
            // A null stage is ignored so the current selection stays.
            if (stage == null) return;

            // Stage chapters are 1-based and chapterIndex is 0-based; for example, a chapter 2
            // stage picked while chapterIndex is 0 gives newChapter 1 and forces a rebuild, while
            // another stage in the same chapter only moves the ring.
            int newChapter = stage.Chapter - 1;
            bool rebuild = nodes.Count == 0 || newChapter != chapterIndex;
            chapterIndex = newChapter;
            selected = stage;

            if (rebuild) BuildMap();
            // chapterTabs follows StoryData.Chapters order, so index i pairs a tab with its
            // chapter; the active tab takes the chapter's element color blended 15% toward the
            // panel color.
            for (int i = 0; i < chapterTabs.Count; i++)
            {
                bool active = i == chapterIndex;
                StoryChapter chapter = StoryData.Chapters[i];
                UIKit.SetButtonColor(chapterTabs[i],
                    active ? Color.Lerp(Theme.ElementColor(chapter.Element), Theme.Panel, 0.15f) : Theme.Button);
                Text tabLabel = UIKit.GetButtonLabel(chapterTabs[i]);
                if (tabLabel != null) tabLabel.color = active ? Color.white : Theme.SubText;
            }
            foreach (NodeView view in nodes)
            {
                // Matches stages by reference, so only the node built for this exact StoryStage
                // shows its ring.
                view.SelectRing.gameObject.SetActive(view.Stage == stage);
            }
            // The detail and the challenge state are rebuilt on every selection, even when the map
            // is kept.
            BuildDetail();
            RefreshChallenge();
        }

        private void BuildMap()
        {
            // Destroys everything under the map, including the previous buttons and node views;
            // clearing nodes as well keeps Update and SelectStage from touching the old views.
            StoryWidgets.ClearChildren(mapRoot);
            nodes.Clear();
            StoryChapter chapter = StoryData.Chapters[chapterIndex];
            Color ec = Theme.ElementColor(chapter.Element);

            // Tints the panel 16% toward the chapter's element color.
            mapRoot.GetComponent<Image>().color = Color.Lerp(Theme.Panel, ec, 0.16f);
            // Scenery is created first so the heading, paths and nodes added later draw on top of
            // it.
            BuildDecor(mapRoot, chapter.Element, ec);

            // Half extents of 610 by 410; for example, the heading center lands at x -280 and y
            // 358.
            float halfW = MapSize.x / 2f;
            float halfH = MapSize.y / 2f;

            Text heading = UIKit.CreateText("ChapterTitle", mapRoot,
                StoryWidgets.ChapterLabel(chapter.Id) + "　" + chapter.Title, 40, Theme.Text,
                new Vector2(-halfW + 330f, halfH - 52f), new Vector2(600f, 60f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.AddOutline(heading, Theme.WithAlpha(ec, 0.7f), 2f);
            UIKit.AddShadow(heading, new Color(0f, 0f, 0f, 0.5f), 3f);

            int cleared = 0;
            foreach (StoryStage s in chapter.Stages)
            {
                if (profile.IsStageCleared(s.Id)) cleared++;
            }
            UIKit.CreateText("ChapterInfo", mapRoot,
                "<color=" + StoryWidgets.ElementHex(chapter.Element) + ">" +
                ElementRules.JapaneseName(chapter.Element) +
                "の土地</color>　この章 " + cleared + " / " + chapter.Stages.Count + " クリア",
                24, Theme.Text, new Vector2(halfW - 260f, halfH - 52f), new Vector2(480f, 44f),
                TextAnchor.MiddleRight, FontStyle.Bold);

            // Caps the drawn stages at the number of node slots.
            int count = Mathf.Min(chapter.Stages.Count, NodePositions.Length);
            // Draws one path per pair of neighboring nodes, colored Accent once the stage it
            // starts from is cleared; the segment into the last drawn node uses the boss size, so
            // its dots stop short of the larger circle.
            for (int i = 0; i + 1 < count; i++)
            {
                bool cleared2 = profile.IsStageCleared(chapter.Stages[i].Id);
                BuildPath(mapRoot, NodePositions[i], NodePositions[i + 1],
                    (i + 1 == count - 1) ? BossNodeSize : NodeSize,
                    cleared2 ? Theme.Accent : Theme.WithAlpha(Theme.Text, 0.28f));
            }
            // Nodes are added after the paths so each node covers the ends of its dotted lines.
            for (int i = 0; i < count; i++)
            {
                nodes.Add(BuildNode(mapRoot, chapter.Stages[i], NodePositions[i]));
            }

            // 物語は進行度に関係なく、遊んだ章から読み返せます。
            bool unlocked = profile.IsStageUnlocked(chapter.Stages[0].Id);
            // The opening story can be replayed once the chapter's first stage is unlocked.
            Button introButton = UIKit.CreateButton("IntroButton", mapRoot, "はじまりの話",
                new Vector2(-halfW + 170f, -halfH + 50f), new Vector2(RowsHeight, 62f), Theme.Button,
                () => ReplayChapter(false), 24);
            introButton.interactable = unlocked;
            outroButton = UIKit.CreateButton("OutroButton", mapRoot, "おわりの話",
                new Vector2(-halfW + 470f, -halfH + 50f), new Vector2(RowsHeight, 62f), Theme.Button,
                () => ReplayChapter(true), 24);
            // The ending story needs a boss stage on the chapter and a clear of that boss.
            outroButton.interactable = chapter.Boss != null && profile.IsStageCleared(chapter.Boss.Id);
            UIKit.CreateText("MapHint", mapRoot, "点を選ぶとステージの詳しい内容が出ます",
                20, Theme.SubText, new Vector2(halfW - 290f, -halfH + 50f), new Vector2(540f, 40f),
                TextAnchor.MiddleRight);
        }

        // ---------- 景色 ----------
        // 属性ごとに、あえて形で描き分けます（輪郭だけでも地形の違いがわかるように）。

        private static void BuildDecor(RectTransform parent, Element element, Color ec)
        {
            // The seed depends only on the element, so each rebuild of the same chapter scatters
            // the particles in the same places; for example, element value 1 gives seed 38.
            System.Random random = new System.Random(31 + (int)element * 7);
            // Two shades of the element color blended toward the background; the shapes alternate
            // between them so neighbors stay distinguishable.
            Color dark = Theme.WithAlpha(Color.Lerp(ec, Theme.Background, 0.55f), 0.55f);
            Color darker = Theme.WithAlpha(Color.Lerp(ec, Theme.Background, 0.7f), 0.7f);

            // 地平線のもや
            Image glow = UIKit.CreateImage("DecorGlow", parent, Theme.WithAlpha(ec, 0.22f), Sprites.SoftCircle);
            // A large soft glow placed right of center, behind every other decor piece.
            UIKit.Place(glow.rectTransform, new Vector2(300f, 60f), new Vector2(1100f, 800f));

            switch (element)
            {
                case Element.Flame:
                {
                    // 焔の土地：台形の山と火の粉
                    float[] xs = { -520f, -260f, 30f, 300f, 560f };
                    float[] heights = { 380f, 300f, 420f, 320f, 400f };
                    for (int i = 0; i < xs.Length; i++)
                    {
                        // Each square is rotated 45 degrees and centered at y -420, just below the
                        // map's bottom edge at -410, so the mask leaves only the upper corner
                        // visible as a peak.
                        Image mountain = UIKit.CreateImage("Mountain" + i, parent, i % 2 == 0 ? dark : darker);
                        UIKit.Place(mountain.rectTransform, new Vector2(xs[i], -420f), new Vector2(heights[i], heights[i]));
                        mountain.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 45f);
                    }
                    for (int i = 0; i < 22; i++)
                    {
                        // Embers get a size of 8 to 22, an alpha of 0.18 to 0.48, an x of -590 to
                        // 590 and a y of -260 to 340.
                        float s = 8f + (float)random.NextDouble() * 14f;
                        Image ember = UIKit.CreateImage("Ember" + i, parent,
                            new Color(1f, 0.6f, 0.3f, 0.18f + (float)random.NextDouble() * 0.3f), Sprites.SoftCircle);
                        UIKit.Place(ember.rectTransform,
                            new Vector2((float)random.NextDouble() * 1180f - 590f, (float)random.NextDouble() * 600f - 260f),
                            new Vector2(s, s));
                    }
                    break;
                }
                case Element.Aqua:
                {
                    // 水鏡の海：波紋と泡
                    for (int i = 0; i < 4; i++)
                    {
                        Image wave = UIKit.CreateImage("Wave" + i, parent, i % 2 == 0 ? dark : darker, Sprites.RoundedRect, true);
                        // Waves alternate their x offset between -60 and 80 and step down 34 units
                        // each, giving y values of -330, -364, -398 and -432.
                        UIKit.Place(wave.rectTransform, new Vector2(i % 2 == 0 ? -60 : 80f, -330f - i * 34f), new Vector2(1500f, 90f));
                    }
                    for (int i = 0; i < 18; i++)
                    {
                        // Bubble rings are 14 to 44 units across with an alpha of 0.16 to 0.36.
                        float s = 14f + (float)random.NextDouble() * 30f;
                        Image bubble = UIKit.CreateImage("Bubble" + i, parent,
                            new Color(0.75f, 0.9f, 1f, 0.16f + (float)random.NextDouble() * 0.2f), Sprites.Ring);
                        UIKit.Place(bubble.rectTransform,
                            new Vector2((float)random.NextDouble() * 1180f - 590f, (float)random.NextDouble() * 600f - 260f),
                            new Vector2(s, s));
                    }
                    break;
                }
                // Covers every element other than Flame and Aqua.
                default:
                {
                    // 木立の庭：伸びる塔と樹冠
                    float[] xs = { -540f, -380f, 360f, 520f };
                    float[] heights = { 520f, 380f, 440f, 600f };
                    for (int i = 0; i < xs.Length; i++)
                    {
                        Image tower = UIKit.CreateImage("Tower" + i, parent, i % 2 == 0 ? dark : darker, Sprites.RoundedRect, true);
                        // The center y of -410 + h/2 - 40 puts each tower's base at -450, below
                        // the map edge; for example, height 520 gives center 10 and top 270.
                        UIKit.Place(tower.rectTransform, new Vector2(xs[i], -410f + heights[i] / 2f - 40f), new Vector2(90f, heights[i]));
                    }
                    for (int i = 0; i < 14; i++)
                    {
                        Image streak = UIKit.CreateImage("Streak" + i, parent,
                            new Color(0.85f, 1f, 0.9f, 0.08f + (float)random.NextDouble() * 0.12f), Sprites.RoundedRect, true);
                        UIKit.Place(streak.rectTransform,
                            new Vector2((float)random.NextDouble() * 1180f - 590f, (float)random.NextDouble() * 640f - 280f),
                            new Vector2(120f + (float)random.NextDouble() * 160f, 8f));
                        streak.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 12f);
                    }
                    break;
                }
            }
        }

        /// <summary>地点からつぎの地点まで、点を並べた道を引きます。</summary>
        private static void BuildPath(RectTransform parent, Vector2 from, Vector2 to, float toSize, Color color)
        {
            // Dots start 79 units from the source center, past a 130 node's 65 radius plus 14, and
            // end 14 units before the target's edge; for example, (-470,-110) to (-240,70) is
            // about 292 long, end is 213, and dots land at 79, 109, 139, 169 and 199.
            Vector2 delta = to - from;
            float distance = delta.magnitude;
            // Coincident points are skipped so the direction is never divided by zero.
            if (distance < 1f) return;
            Vector2 dir = delta / distance;
            float start = 79f;
            float end = distance - toSize / 2f - 14f;
            int step = 0;
            for (float d = start; d <= end; d += 30f, step++)
            {
                Image dot = UIKit.CreateImage("PathDot", parent, color, Sprites.Circle);
                // Sizes alternate 14, 10, 14 and so on along the path.
                float size = step % 2 == 0 ? 14f : 10f;
                UIKit.Place(dot.rectTransform, from + dir * d, new Vector2(size, size));
            }
        }

        /// <summary>
        /// Builds one node under a root sized 40 larger than the circle and returns the view that
        /// SelectStage and Update drive afterward.
        /// </summary>
        private NodeView BuildNode(RectTransform parent, StoryStage stage, Vector2 pos)
        {
            bool boss = stage.IsBoss;
            float size = boss ? BossNodeSize : NodeSize;
            bool cleared = profile.IsStageCleared(stage.Id);
            bool unlocked = profile.IsStageUnlocked(stage.Id);
            // A node is next when it is unlocked but not cleared; more than one node can be next
            // at the same time.
            bool next = unlocked && !cleared;
            Color ec = Theme.ElementColor(StoryData.GetChapter(stage.Chapter).Element);

            RectTransform root = UIKit.CreateRect("Stage_" + stage.Id, parent);
            UIKit.Place(root, pos, new Vector2(size + 40f, size + 40f));
            NodeView view = new NodeView { Stage = stage, Root = root, IsNext = next };

            // The ring starts hidden, and SelectStage turns it on for the selected stage.
            Image selectRing = UIKit.CreateImage("SelectRing", root, Theme.Accent, Sprites.Ring);
            UIKit.Place(selectRing.rectTransform, Vector2.zero, new Vector2(size + 34f, size + 34f));
            view.SelectRing = selectRing.rectTransform;
            selectRing.gameObject.SetActive(false);

            // The halo is 1.6 times the node size: Accent at half alpha for a next stage,
            // otherwise the element color at quarter alpha.
            view.Pulse = UIKit.CreateImage("Pulse", root, Theme.WithAlpha(next ? Theme.Accent : ec, next ? 0.5f : 0.25f), Sprites.SoftCircle);
            UIKit.Place(view.Pulse.rectTransform, Vector2.zero, new Vector2(size * 1.6f, size * 1.6f));

            Image shadow = UIKit.CreateImage("Shadow", root, new Color(0f, 0f, 0f, 0.45f), Sprites.Circle);
            UIKit.Place(shadow.rectTransform, new Vector2(4f, -7f), new Vector2(size, size));

            // Unlocked stages show the enemy portrait, while locked ones show a plain disc with a
            // lock so the enemy stays hidden.
            if (unlocked)
            {
                StoryWidgets.CreatePortrait(root, "Face", stage.EnemyId, Vector2.zero, size, false);
                if (cleared)
                {
                    Image rim = UIKit.CreateImage("ClearRim", root, Theme.Accent, Sprites.Ring);
                    UIKit.Place(rim.rectTransform, Vector2.zero, new Vector2(size + 6f, size + 6f));
                }
            }
            else
            {
                Image circle = UIKit.CreateImage("Locked", root, Theme.PanelBorder, Sprites.Circle);
                UIKit.Place(circle.rectTransform, Vector2.zero, new Vector2(size, size));
                Image inner = UIKit.CreateImage("LockedInner", root, Theme.Background, Sprites.Circle);
                UIKit.Place(inner.rectTransform, Vector2.zero, new Vector2(size - 10f, size - 10f));
                StoryWidgets.CreateLock(root, Vector2.zero, size * 0.42f, Theme.SubText, Theme.Background);
            }

            if (boss) StoryWidgets.CreateChip(root, "BossChip", "ボス",
                new Vector2(0f, size / 2f + 6f), new Vector2(96f, 36f), Theme.Danger, Color.white, 22);

            if (cleared)
            {
                StoryWidgets.CreateChip(root, "ClearChip", "クリア",
                    new Vector2(size * 0.34f, -size * 0.38f), new Vector2(84f, 32f), Theme.Accent, Theme.Background, 19);
            }
            else if (next)
            {
                StoryWidgets.CreateChip(root, "NextChip", "つぎ",
                    new Vector2(size * 0.34f, -size * 0.38f), new Vector2(70f, 32f), Theme.HealGreen, Theme.Background, 19);
            }

            // The id chip and the title hang off the map itself, offset below the node by its
            // size, and the chip ignores raycasts so it never blocks clicks.
            StoryWidgets.CreateChip(parent, "Id_" + stage.Id, stage.Id,
                pos + new Vector2(0f, -size / 2f - 34f), new Vector2(76f, 32f),
                unlocked ? Color.Lerp(ec, Theme.Background, 0.25f) : Theme.ButtonDisabled, Color.white, 20)
                .raycastTarget = false;
            Text nodeTitle = UIKit.CreateText("Title_" + stage.Id, parent, stage.Title, 22,
                unlocked ? Theme.Text : Theme.SubText,
                pos + new Vector2(0f, -size / 2f - 68f), new Vector2(240f, 32f), TextAnchor.MiddleCenter, FontStyle.Bold);
            // Shrinks long titles from 22 down to 15 to fit the 240 width.
            UIKit.BestFit(nodeTitle, 15, 22);
            UIKit.AddShadow(nodeTitle, new Color(0f, 0f, 0f, 0.6f), 2f);

            // A fully transparent circle added last sits above the node's other images and catches
            // the click; locked stages can be selected too so their details show.
            Image bg = UIKit.CreateImage("Hit", root, new Color(0f, 0f, 0f, 0f), Sprites.Circle);
            UIKit.Place(bg.rectTransform, Vector2.zero, new Vector2(size + 20f, size + 20f));
            StoryClickArea.Attach(bg, () =>
            {
                Sfx.Play(SfxId.Button, 0.7f);
                SelectStage(stage);
            });
            return view;
        }

        private void Update()
        {
            // 次にクリアすべき相手を静かに見せる、ゆっくりした呼吸。
            float t = Time.unscaledTime;
            foreach (NodeView view in nodes)
            {
                // Skips views whose objects have already been destroyed.
                if (view.Root == null) continue;
                if (view.IsNext && view.Pulse != null)
                {
                    // The halo of the next stage scales between 0.92 and 1.08, one cycle roughly
                    // every 2.1 seconds.
                    float pulse = 1f + 0.08f * Mathf.Sin(t * 3f);
                    view.Pulse.rectTransform.localScale = new Vector3(pulse, pulse, 1f);
                }
                if (view.SelectRing != null && view.SelectRing.gameObject.activeSelf)
                {
                    // The selection ring scales between 0.97 and 1.03, one cycle roughly every
                    // 1.26 seconds.
                    float ring = 1f + 0.03f * Mathf.Sin(t * 5f);
                    view.SelectRing.localScale = new Vector3(ring, ring, 1f);
                }
            }
        }

        /// <summary>章のはじまりとおわりの物語を読み返す。</summary>
        private void ReplayChapter(bool ending)
        {
            // Uses the chapter currently shown on the map, not the one holding the selected stage,
            // though SelectStage keeps the two the same.
            StoryChapter chapter = StoryData.Chapters[chapterIndex];
            Transform parent = OverlayParent != null ? OverlayParent : transform;
            if (ending) StoryFlow.PlayChapterOutro(parent, chapter);
            else StoryFlow.PlayChapterIntro(parent, chapter);
        }

        // ---------- 右の列 ----------

        private void BuildSide(RectTransform rt)
        {
            // detailRoot and rowsRoot both stretch over the whole panel and place their content by
            // fixed coordinates: stage details above the divider at y 50, the deck picker below
            // it.
            Image side = UIKit.CreatePanel("Side", rt, SideCenter, SideSize, Theme.WithAlpha(Theme.Panel, 0.96f));
            UIKit.AddOutline(side, Theme.WithAlpha(Theme.PanelBorder, 0.9f), 2f);
            RectTransform root = side.rectTransform;

            detailRoot = UIKit.CreateRect("Detail", root);
            UIKit.Stretch(detailRoot, 0f, 0f, 0f, 0f);

            UIKit.Place(UIKit.CreateImage("Divider", root, Theme.WithAlpha(Theme.PanelBorder, 0.9f)).rectTransform,
                new Vector2(0f, 50f), new Vector2(RowW, 2f));

            UIKit.AddShadow(
                UIKit.CreateText("DeckLabel", root, "デッキを選ぶ", 26, Theme.Accent,
                    new Vector2(-180f, 20f), new Vector2(200f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold),
                new Color(0f, 0f, 0f, 0.5f), 2f);
            for (int i = 0; i < DeckTabLabels.Length; i++)
            {
                int index = i;
                Button tab = UIKit.CreateButton("DeckTab" + i, root, DeckTabLabels[i],
                    new Vector2(62f + i * 160f, 20f), new Vector2(150f, 44f), Theme.Button,
                    () => SelectDeckTab(index), 21);
                deckTabs.Add(tab);
            }

            rowsRoot = UIKit.CreateRect("DeckRows", root);
            UIKit.Stretch(rowsRoot, 0f, 0f, 0f, 0f);

            deckHint = UIKit.CreateText("DeckHint", root, "", 20, Theme.SubText,
                new Vector2(0f, -313f), new Vector2(RowW, 34f), TextAnchor.MiddleCenter);

            challengeButton = UIKit.CreateButton("Challenge", root, "挑戦する", new Vector2(0f, -386f),
                new Vector2(400f, 84f), Theme.ButtonPrimary, Challenge, 40);
            UIKit.AddOutline(challengeButton.targetGraphic, Theme.WithAlpha(Theme.Accent, 0.9f), 3f);
            // The key matches the TutorialDirector.Signal call in Challenge.
            TutorialTargets.Register(this, "story.stage", challengeButton);

            BuildDeckRows();
        }

        /// <summary>右の列に出す、選んだステージの説明。</summary>
        private void BuildDetail()
        {
            // Clears and rebuilds every detail element from selected on each call.
            StoryWidgets.ClearChildren(detailRoot);
            StoryStage stage = selected;
            if (stage == null) return;

            RectTransform host = detailRoot;
            StoryChapter chapter = StoryData.GetChapter(stage.Chapter);
            Color ec = Theme.ElementColor(chapter.Element);
            bool unlocked = profile.IsStageUnlocked(stage.Id);
            bool cleared = profile.IsStageCleared(stage.Id);

            StoryWidgets.CreateChip(host, "StageId", stage.Id, new Vector2(-236f, 396f),
                new Vector2(100f, 44f), Color.Lerp(ec, Theme.Background, 0.15f), Color.white, 28);
            Text stageTitle = UIKit.CreateText("StageTitle", host, stage.Title, 32, Theme.Text,
                new Vector2(16f, 396f), new Vector2(370f, 52f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(stageTitle, 20, 32);
            if (stage.IsBoss) StoryWidgets.CreateChip(host, "Boss", "ボス",
                new Vector2(244f, 396f), new Vector2(84f, 40f), Theme.Danger, Color.white, 22);

            // 相手の絵。
            Image avatarGlow = UIKit.CreateImage("EnemyGlow", host, Theme.WithAlpha(unlocked ? ec : Theme.PanelBorder, 0.35f), Sprites.SoftCircle);
            UIKit.Place(avatarGlow.rectTransform, new Vector2(-206f, 296f), new Vector2(150f, 150f));
            StoryWidgets.CreatePortrait(host, "Enemy", stage.EnemyId, new Vector2(-206f, 296f), 124f, !unlocked);
            UIKit.CreateText("EnemyLabel", host, "相手", 18, Theme.SubText,
                new Vector2(84f, 346f), new Vector2(380f, 24f), TextAnchor.MiddleLeft, FontStyle.Bold);
            // A locked stage hides the enemy name behind question marks.
            Text enemyName = UIKit.CreateText("EnemyName", host, unlocked ? stage.EnemyName : "？？？", 34, Theme.Text,
                new Vector2(84f, 316f), new Vector2(380f, 44f), TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.BestFit(enemyName, 20, 34);

            UIKit.CreateText("DifficultyLabel", host, "難易度", 20, Theme.SubText,
                new Vector2(-62f, 272f), new Vector2(90f, 34f), TextAnchor.MiddleLeft, FontStyle.Bold);
            StoryWidgets.CreateChip(host, "Difficulty", DifficultyNames.JapaneseName(stage.Difficulty),
                new Vector2(62f, 272f), new Vector2(130f, 36f), StoryWidgets.DifficultyColor(stage.Difficulty),
                Theme.Background, 22);

            UIKit.CreateText("DeckElement", host,
                "<color=" + StoryWidgets.ElementHex(chapter.Element) + ">● </color>" +
                ElementRules.JapaneseName(chapter.Element) + "が中心のデッキ",
                20, Theme.SubText, new Vector2(84f, 238f), new Vector2(380f, 26f),
                TextAnchor.MiddleLeft, FontStyle.Normal);

            // Stages without a rule, or with a rule that has no special part, show a muted box
            // reading none.
            bool hasRule = stage.Rule != null && stage.Rule.HasSpecial;
            Image ruleBox = UIKit.CreatePanel("Rule", host, new Vector2(0f, 196f), new Vector2(RowW, 48f),
                hasRule ? Theme.WithAlpha(Theme.Danger, 0.16f) : Theme.WithAlpha(Theme.Background, 0.5f));
            if (hasRule) UIKit.AddOutline(ruleBox, Theme.WithAlpha(Theme.Danger, 0.55f), 2f);
            UIKit.CreateText("Label", ruleBox.transform, "特別ルール", 20,
                hasRule ? Theme.Danger : Theme.SubText, new Vector2(-206f, 0f), new Vector2(NodeSize, 40f),
                TextAnchor.MiddleLeft, FontStyle.Bold);
            UIKit.FitWrappedText(UIKit.CreateText("Text", ruleBox.transform, "", 22,
                hasRule ? Theme.Text : Theme.SubText, new Vector2(66f, 0f), new Vector2(400f, 44f), TextAnchor.MiddleLeft, FontStyle.Bold),
                hasRule ? stage.Rule.Description : "なし", 16, 22);

            // Passes the top edge; BuildRewardBox centers the 104-high box 52 below it, at y 112.
            BuildRewardBox(host, stage, cleared, new Vector2(0f, 164f));

            Button beforeButton = UIKit.CreateButton("BeforeTalk", host, "前の話",
                new Vector2(222f, 284f), new Vector2(112f, 36f), Theme.Button, () => ReplayStage(stage, false), 20);
            // The before-battle dialogue is available once the stage is unlocked, and the
            // after-battle dialogue only after it is cleared.
            beforeButton.interactable = unlocked;
            Button afterButton = UIKit.CreateButton("AfterTalk", host, "後の話",
                new Vector2(222f, 240f), new Vector2(112f, 36f), Theme.Button, () => ReplayStage(stage, true), 20);
            afterButton.interactable = cleared;
        }

        /// <summary>ステージの前後の台詞を読み返す。</summary>
        private void ReplayStage(StoryStage stage, bool after)
        {
            // Nothing is replayed while a challenge is pending.
            if (stage == null || challenging) return;
            Transform parent = OverlayParent != null ? OverlayParent : transform;
            StoryFlow.ShowStageDialogue(parent, stage, after);
        }

        private void BuildRewardBox(RectTransform host, StoryStage stage, bool cleared, Vector2 topCenter)
        {
            Vector2 boxCenter = topCenter - new Vector2(0f, 52f);
            Image box = UIKit.CreatePanel("Reward", host, boxCenter, new Vector2(RowW, 104f),
                Theme.WithAlpha(RarityStyle.Coin, 0.1f));
            UIKit.AddOutline(box, Theme.WithAlpha(RarityStyle.Coin, 0.4f), 2f);
            Transform boxRoot = box.transform;

            // The gift card shows only before the first clear and only when CardDatabase knows the
            // card id.
            bool gift = stage.HasGift && !cleared && CardDatabase.TryGet(stage.GiftCardId, out CardDefinition giftCard);
            // Text narrows to 330 when a gift tile needs the right side; textX keeps the left edge
            // at -260, so width 520 centers at 0 and width 330 at -95.
            float textW = gift ? 330f : 520f;
            float textX = -260f + textW / 2f;

            if (cleared)
            {
                UIKit.CreateText("Label", boxRoot, "クリア済み（もう一度遊べます）", 20, Theme.Accent,
                    new Vector2(textX, 28f), new Vector2(textW, 30f), TextAnchor.MiddleLeft, FontStyle.Bold);
                RarityStyle.CreateCoinIcon(boxRoot, new Vector2(-240f, -16f), 34f);
                // Cleared stages show the coins for a win and for a loss, both computed with the
                // current campaign coin percent.
                UIKit.CreateText("Value", boxRoot,
                    "勝ち " + Rewards.Calculate(stage.Difficulty, BattleOutcome.Win, false, CampaignFeed.State().CoinPercent).ToString() +
                    "　負け " + Rewards.Calculate(stage.Difficulty, BattleOutcome.Lose, false, CampaignFeed.State().CoinPercent).ToString() +
                    " コイン",
                    26, Theme.Text, new Vector2(textX + 40f, -16f), new Vector2(textW - 40f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            }
            else
            {
                UIKit.CreateText("Label", boxRoot, "はじめてのクリア報酬", 20, Theme.Accent,
                    new Vector2(textX, 28f), new Vector2(textW, 30f), TextAnchor.MiddleLeft, FontStyle.Bold);
                RarityStyle.CreateCoinIcon(boxRoot, new Vector2(-240f, -16f), 40f);
                // Uncleared stages show the coin amount of the first-clear story reward instead.
                UIKit.AddShadow(UIKit.CreateText("Value", boxRoot,
                    "+" + RarityStyle.Number(Rewards.StoryReward(stage, true, true, stage.Difficulty, CampaignFeed.State().CoinPercent).Coins),
                    38, RarityStyle.Coin,
                    new Vector2(textX + 50f, -16f), new Vector2(textW - 50f, 50f), TextAnchor.MiddleLeft, FontStyle.Bold),
                    new Color(0f, 0f, 0f, 0.5f), 2f);
            }

            if (gift)
            {
                // Get is used here only after TryGet already succeeded in the gift check.
                CardDefinition card = CardDatabase.Get(stage.GiftCardId);
                UIKit.CreateText("GiftLabel", boxRoot, "＋ 仲間が1人", 18, Theme.Text,
                    new Vector2(170f, 40f), new Vector2(200f, 22f), TextAnchor.MiddleCenter, FontStyle.Bold);
                CardTile icon = CardTile.Create(boxRoot, new Vector2(170f, -10f), "Gift");
                icon.SetCard(card);
                // The card tile is scaled to 76% to fit the 104-high box.
                icon.transform.localScale = new Vector3(0.76f, 0.76f, 1f);
            }
        }

        // ---------- デッキの選択 ----------

        /// <summary>マイデッキのスロットが対戦に使えるか。</summary>
        private bool IsMyDeckUsable(int slot)
        {
            // Returns false for a missing deck list or any slot outside it, including -1;
            // otherwise DeckRules.IsPlayable decides.
            if (profile.Decks == null || slot < 0 || slot >= profile.Decks.Count) return false;
            return DeckRules.IsPlayable(profile.Decks[slot], profile);
        }

        /// <summary>
        /// Returns the lowest playable slot, or -1 when none exists or the profile has no decks.
        /// </summary>
        private int FirstUsableMyDeck()
        {
            int count = profile.Decks == null ? 0 : profile.Decks.Count;
            for (int i = 0; i < count; i++)
            {
                if (IsMyDeckUsable(i)) return i;
            }
            return -1;
        }

        private void SelectDeckTab(int tab)
        {
            // Clamps the tab to 0 or 1; on the My Deck tab an unplayable mySlot is replaced by the
            // first playable one, which may be -1.
            deckTab = Mathf.Clamp(tab, 0, DeckTabLabels.Length - 1);
            // 選んでいたマイデッキが使えなければ、使える最初のスロットに合わせる。
            if (deckTab == 1 && !IsMyDeckUsable(mySlot)) mySlot = FirstUsableMyDeck();
            // Rows are rebuilt before the button is refreshed so the hint reflects the new tab.
            BuildDeckRows();
            RefreshChallenge();
        }

        /// <summary>おためしデッキの行か、マイデッキの 3 つのスロット。</summary>
        private void BuildDeckRows()
        {
            // Rebuilds every row from scratch, and row clicks call this again, so the whole list
            // is recreated on each selection.
            StoryWidgets.ClearChildren(rowsRoot);
            for (int i = 0; i < deckTabs.Count; i++)
            {
                bool active = i == deckTab;
                UIKit.SetButtonColor(deckTabs[i], active ? Theme.Accent : Theme.Button);
                Text label = UIKit.GetButtonLabel(deckTabs[i]);
                if (label != null) label.color = active ? Theme.Background : Theme.Text;
            }

            if (deckTab == 0)
            {
                IReadOnlyList<DeckDefinition> presets = DeckPresets.All;
                // Every trial preset gets a row and is usable; the highlighted row follows
                // trialIndex.
                float rowH = RowHeight(presets.Count);
                for (int i = 0; i < presets.Count; i++)
                {
                    int index = i;
                    BuildDeckRow(RowCenter(i, rowH), rowH, presets[i], presets[i].Description, Theme.SubText,
                        i == trialIndex, true, () =>
                        {
                            trialIndex = index;
                            BuildDeckRows();
                            RefreshChallenge();
                        }, -1);
                }
            }
            else
            {
                // Always draws MaxMyDecks rows; rows past the saved decks are empty slots, and
                // only the first of them offers a create button, so with 3 rows and 1 deck row 1
                // is creatable and row 2 is plain.
                int rows = PlayerProfile.MaxMyDecks;
                float rowH = RowHeight(rows);
                int count = profile.Decks == null ? 0 : profile.Decks.Count;
                for (int i = 0; i < rows; i++)
                {
                    int index = i;
                    Vector2 center = RowCenter(i, rowH);
                    if (i >= count)
                    {
                        BuildEmptyRow(center, rowH, i, i == count);
                        continue;
                    }
                    MyDeck deck = profile.Decks[i];
                    DeckValidation validation = DeckRules.Validate(deck, profile);
                    // An unusable row is never highlighted as selected, and clicking it only
                    // writes the validation reason to the hint.
                    bool usableRow = validation.IsValid;
                    string sub = usableRow
                        ? "<color=#4ADE80>● 使えます</color>　" + deck.Cards.Count + " / " + DeckRules.DeckSize + "枚"
                        : "<color=#EF5466>● 使えません：</color>" + validation.FirstMessage;
                    // Empty decks get no preview, so BuildDeckRow falls back to the deck's saved
                    // name.
                    DeckDefinition preview = deck.Cards != null && deck.Cards.Count > 0
                        ? DeckRules.ToDeckDefinition(deck, DeckRules.MyDeckId(i)) : null;
                    string reason = validation.FirstMessage;
                    BuildDeckRow(center, rowH, preview, sub, Theme.Text, usableRow && i == mySlot, usableRow, () =>
                    {
                        if (!usableRow)
                        {
                            SetHint("<color=#EF5466>このデッキは使えません：" + reason + "</color>");
                            return;
                        }
                        mySlot = index;
                        BuildDeckRows();
                        RefreshChallenge();
                    }, i, deck.Name);
                }
            }
        }

        private static float RowHeight(int n)
        {
            n = Mathf.Max(1, n);
            return Mathf.Min(66f, (RowsHeight - (n - 1) * 8f) / n);
        }

        private static Vector2 RowCenter(int i, float rowH)
        {
            return new Vector2(0f, RowsTop - rowH / 2f - i * (rowH + 8f));
        }

        /// <summary>
        /// Frame, body, portrait, texts and optional chip, dim and edit button are stacked in
        /// creation order under one row rect.
        /// </summary>
        private void BuildDeckRow(Vector2 center, float h, DeckDefinition def, string sub, Color subColor,
            bool selectedRow, bool usable, Action onClick, int editSlot, string fallbackName = null)
        {
            RectTransform row = UIKit.CreateRect("DeckRow", rowsRoot);
            UIKit.Place(row, center, new Vector2(RowW, h));

            Image frame = UIKit.CreateImage("Frame", row, Theme.Accent, Sprites.RoundedRect, true);
            // The frame extends 4 units past the body on every side and shows only on the selected
            // row, which makes it read as a border.
            UIKit.Stretch(frame.rectTransform, -4f, -4f, -4f, -4f);
            frame.enabled = selectedRow;
            Image body = UIKit.CreateImage("Body", row, selectedRow ? Theme.PanelLight : Theme.WithAlpha(Theme.Background, 0.6f), Sprites.RoundedRect, true);
            UIKit.Stretch(body.rectTransform, 0f, 0f, 0f, 0f);
            StoryClickArea.Attach(body, onClick);

            // The leader portrait is square, 12 smaller than the row height.
            float iconSize = h - 12f;
            CardDefinition leader = null;
            if (def != null && CardDatabase.TryGet(def.LeaderId, out CardDefinition found)) leader = found;
            if (leader != null)
            {
                StoryWidgets.CreatePortrait(row, "Leader", leader.Id, new Vector2(-270f + iconSize / 2f, 0f), iconSize, false);
            }

            float textX = -256f + iconSize;
            // Text width reserves 130 for the edit button when one is shown, otherwise 40.
            float textW = RowW - iconSize - (editSlot >= 0 && onEditDeck != null ? 130f : 40f);
            // A null definition uses the fallback name, or a fixed label when that is empty too.
            string title = def != null ? def.Name : (string.IsNullOrEmpty(fallbackName) ? "マイデッキ" : fallbackName);
            UIKit.BestFit(UIKit.CreateText("Name", row, StripTags(title), 24, Theme.Text,
                new Vector2(textX + textW / 2f, h * 0.2f), new Vector2(textW, 30f), TextAnchor.MiddleLeft, FontStyle.Bold), 16, 24);
            // My Deck rows (editSlot of 0 or more) show the status text; trial rows show the
            // element counts of their deck.
            string subTextValue = editSlot >= 0 ? sub : ElementCounts(def);
            UIKit.FitWrappedText(UIKit.CreateText("Sub", row, "", 17, subColor,
                new Vector2(textX + textW / 2f, -h * 0.22f), new Vector2(textW, 28f), TextAnchor.MiddleLeft, FontStyle.Normal),
                subTextValue ?? "", 12, 17);

            if (selectedRow) StoryWidgets.CreateChip(row, "Selected", "選択中",
                new Vector2(RowW / 2f - 54f, h / 2f), new Vector2(86f, 26f), Theme.Accent, Theme.Background, 16);
            // 使えない行は暗くする。
            if (!usable)
            {
                // Unusable rows get a half-transparent overlay on top of the body.
                Image dim = UIKit.CreateImage("Dim", row, Theme.WithAlpha(Theme.Background, 0.45f), Sprites.RoundedRect, true);
                UIKit.Stretch(dim.rectTransform, 0f, 0f, 0f, 0f);
            }

            // The edit button appears only for My Deck rows and only when an edit callback was
            // supplied.
            if (editSlot >= 0 && onEditDeck != null)
            {
                UIKit.CreateButton("Edit", row, "編集", new Vector2(RowW / 2f - 52f, -4f),
                    new Vector2(84f, 40f), Theme.Button, () => onEditDeck(editSlot), 19);
            }
        }

        private void BuildEmptyRow(Vector2 center, float h, int slot, bool creatable)
        {
            Image row = UIKit.CreatePanel("EmptyRow", rowsRoot, center, new Vector2(RowW, h),
                Theme.WithAlpha(Theme.Panel, 0.55f));
            UIKit.AddOutline(row, Theme.WithAlpha(Theme.PanelBorder, 0.9f), 2f);
            UIKit.CreateText("Label", row.transform, "空きスロット", 22, Theme.SubText,
                new Vector2(-110f, 0f), new Vector2(320f, 40f), TextAnchor.MiddleLeft, FontStyle.Bold);
            // Only the first empty slot offers creation, and only with an edit callback.
            if (creatable && onEditDeck != null)
            {
                UIKit.CreateButton("Create", row.transform, "＋ 作る", new Vector2(200f, 0f),
                    new Vector2(140f, 44f), Theme.ButtonPrimary, () => onEditDeck(slot), 20);
            }
        }

        /// <summary>デッキの属性ごとの枚数と、リーダーの名前。</summary>
        private static string ElementCounts(DeckDefinition deck)
        {
            if (deck == null) return "";
            // counts is indexed by the element's integer value, so elements must map to 0, 1 and
            // 2; card ids unknown to CardDatabase are skipped.
            int[] counts = new int[3];
            foreach (string id in deck.Cards)
            {
                if (CardDatabase.TryGet(id, out CardDefinition card)) counts[(int)card.Element]++;
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                // Empty element groups are skipped; for example, 10 cards of element 0 and 6 of
                // element 2 give two colored entries separated by a full-width space.
                if (counts[i] == 0) continue;
                if (sb.Length > 0) sb.Append("　");
                sb.Append("<color=").Append(StoryWidgets.ElementHex((Element)i)).Append('>')
                    .Append(ElementRules.JapaneseName((Element)i)).Append(counts[i]).Append("</color>");
            }
            // リーダーは短い名前で出す。
            if (CardDatabase.TryGet(deck.LeaderId, out CardDefinition leader)) sb.Append("　リーダー ").Append(leader.ShortName);
            return sb.ToString();
        }

        private static string StripTags(string s)
        {
            // Removes angle brackets so a deck name is never read as rich-text markup; null
            // becomes an empty string.
            return (s ?? "").Replace("<", "").Replace(">", "");
        }

        private void SetHint(string message)
        {
            // Does nothing before BuildSide has created the hint text.
            if (deckHint != null) UIKit.FitWrappedText(deckHint, message ?? "", 13, 20);
        }

        // ---------- 挑戦 ----------

        private void RefreshChallenge()
        {
            // Returns early until BuildSide has created the button.
            if (challengeButton == null) return;
            bool unlocked = selected != null && profile.IsStageUnlocked(selected.Id);
            // Trial decks always count as usable, and My Deck depends on the current slot.
            bool usable = deckTab == 0 || IsMyDeckUsable(mySlot);
            // The button needs all three: an unlocked stage, a usable deck and no pending
            // challenge.
            challengeButton.interactable = unlocked && usable && !challenging;
            // The locked-stage message takes priority over the deck message, and the tab
            // description shows only when both checks pass.
            if (!unlocked)
            {
                SetHint("<color=#EF5466>前のステージをクリアすると挑戦できます</color>");
                return;
            }
            if (!usable)
            {
                SetHint("<color=#EF5466>使えるマイデッキがありません。デッキ編集で16枚そろえよう</color>");
                return;
            }
            SetHint(deckTab == 0
                ? "いつでも使えるお試し用のデッキ"
                : "自分で組んだデッキ");
        }

        private void Challenge()
        {
            // Ignores clicks while a challenge is pending or before any stage is selected.
            if (challenging || selected == null) return;
            // Re-checks the unlock and, if it fails, only refreshes the button and hint.
            if (!profile.IsStageUnlocked(selected.Id)) { RefreshChallenge(); return; }

            StoryDeckChoice choice = new StoryDeckChoice();
            if (deckTab == 1)
            {
                // Builds the deck from the profile; on failure the hint is set and challenging
                // stays false so the player can pick again.
                if (!IsMyDeckUsable(mySlot)
                    || !DeckRules.TryBuildFromProfile(profile, mySlot, out DeckDefinition deck, out _))
                {
                    SetHint("<color=#EF5466>使えるマイデッキを選んでください</color>");
                    return;
                }
                choice.Deck = deck;
                choice.MyDeckSlot = mySlot;
            }
            else
            {
                // Clamps trialIndex so a stale index still picks a preset.
                choice.Deck = DeckPresets.All[Mathf.Clamp(trialIndex, 0, DeckPresets.All.Count - 1)];
            }
            // The flag is set before the callback so a second click during the transition is
            // ignored.
            challenging = true;
            challengeButton.interactable = false;
            TutorialDirector.Signal("story.stage");
            onChallenge?.Invoke(selected.Id, choice);
        }

        public void ResetChallenge()
        {
            // Clears the pending flag so the button and dialogue replays work again, then
            // re-evaluates the button against the current stage and deck.
            challenging = false;
            RefreshChallenge();
        }

        /// <summary>
        /// Per-node handles: Update scales Pulse when IsNext is set and scales SelectRing while it
        /// is active.
        /// </summary>
        private sealed class NodeView
        {
            public StoryStage Stage;
            public RectTransform Root;
            public Image Pulse;
            public RectTransform SelectRing;
            public bool IsNext;
        }
    }
}
