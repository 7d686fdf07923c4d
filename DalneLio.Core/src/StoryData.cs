/*
 * Builds the story catalogue once, in the static constructor. BuildChapter1 to BuildChapter3 each
 * create five stages with Stage and Deck, then call Chapter, which records the chapter and appends
 * its stages to StageList and ById. StageList is ordered by chapter and then by stage, and
 * PreviousStage and NextStage rely on that order, so unlocking crosses chapter boundaries. Lookups
 * go through ById: GetStage throws on an unknown id, while TryGetStage returns false. Stage picks
 * the first-clear coins and the summary text, and Deck doubles each listed card id.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// ストーリーモード(PvE)の定義済みデータ: 3章 × 各5話(計15話) + 章の導入/結び。
    ///
    /// 全15話のステージ定数(デッキ/セリフ/難易度/ギフトカード)をここに一元化する。
    /// </summary>
    public static class StoryData
    {
        /// <summary>
        /// ChapterCount and StagesPerChapter are not read by the building code below.
        /// </summary>
        public const int ChapterCount = 3;
        public const int StagesPerChapter = 5;
        /// <summary>
        /// Joined with the stage id, for example "story_1-3".
        /// </summary>
        public const string DeckIdPrefix = "story_";

        /// <summary>章1の通常戦勝利報酬。章が進むと増える。</summary>
        public const int NormalCoinsChapter1 = 100;
        /// <summary>章2の通常戦勝利報酬。</summary>
        public const int NormalCoinsChapter2 = 150;
        /// <summary>章3以降の通常戦勝利報酬。</summary>
        public const int NormalCoinsChapter3 = 200;
        /// <summary>各章ボス第5話の勝利報酬。</summary>
        public const int BossCoins = 300;

        /// <summary>要約の最大文字数。</summary>
        public const int MaxSummaryLength = 32;

        /// <summary>
        /// Keyed by stage id. A missing key leaves the summary null, which StoryStage stores as "".
        /// MaxSummaryLength is not checked here.
        /// </summary>
        static readonly Dictionary<string, string> Summaries = new Dictionary<string, string>
        {
            { "1-1", "黒い火に苦しむ火の精エンバ。挟んで紋章を白に戻す。" },
            { "1-2", "霧のせいでいたずらが止まらないヒバナを鎮める。" },
            { "1-3", "隅を守る老術士ボルス。先手を取られても隅を渡すな。" },
            { "1-4", "王を守る剣士アカネ。黒い霧で重くなった刃に挑む。" },
            { "1-5", "黒い炎に包まれた炎の王カエン。山の火を取り戻す決戦。" },
            { "2-1", "黒い泡を飛ばすポポ。しびれる泡に落ち着いて挑む。" },
            { "2-2", "熱を奪う凍った花のユキ。白い石で冷たさをとかす。" },
            { "2-3", "港で暴れるフカ。盤の縁が得意な暴れん坊を止める。" },
            { "2-4", "深い海へ誘うセイレの歌。力が抜ける歌に負けない。" },
            { "2-5", "潮を黒く満たした女王ミオ。守り手シンジュと救い出す。" },
            { "3-1", "霧に隠れるカスミ。姿を見失わずに挟んで霧を晴らす。" },
            { "3-2", "空から狙うツバサの矢。先手を取られてもあわてない。" },
            { "3-3", "見張り台の砲手カザミ。先に隅をおさえて通り抜ける。" },
            { "3-4", "黒い風に操られた剣士ツムジ。二本の刃を止める。" },
            { "3-5", "黒い嵐を呼ぶ嵐王アラシ。塔の頂で国の紋章を守る決戦。" },
        };

        /// <summary>
        /// Exposes the lists through read-only interfaces.
        /// </summary>
        public static IReadOnlyList<StoryChapter> Chapters { get { return ChapterList; } }
        public static IReadOnlyList<StoryStage> Stages { get { return StageList; } }

        /// <summary>最初の話。</summary>
        public static StoryStage FirstStage { get { return StageList[0]; } }

        public static StoryStage GetStage(string id)
        {
            // A null id throws ArgumentNullException; an unknown id throws KeyNotFoundException.
            if (id == null) { throw new ArgumentNullException("id"); }
            StoryStage stage;
            if (!ById.TryGetValue(id, out stage))
            {
                throw new KeyNotFoundException("Unknown stage id: " + id);
            }
            return stage;
        }

        public static bool TryGetStage(string id, out StoryStage stage)
        {
            stage = null;
            // The null check comes first because Dictionary lookups throw on a null key.
            return id != null && ById.TryGetValue(id, out stage);
        }

        public static StoryChapter GetChapter(int chapterId)
        {
            // Chapter ids are 1-based.
            if (chapterId < 1 || chapterId > ChapterList.Count)
            {
                throw new ArgumentOutOfRangeException("chapterId");
            }
            return ChapterList[chapterId - 1];
        }

        /// <summary>指定話の直前話（第1話なら null）。</summary>
        public static StoryStage PreviousStage(string id)
        {
            // IndexOf returns -1 for an unknown id, so both an unknown id and the first stage give
            // null.
            int index = IndexOf(id);
            return index > 0 ? StageList[index - 1] : null;
        }

        /// <summary>指定話の直後話（最終話なら null）。</summary>
        public static StoryStage NextStage(string id)
        {
            int index = IndexOf(id);
            // Example: "1-5" is at index 4, so the next stage is "2-1"; "3-5" is at index 14,
            // which gives null.
            return index >= 0 && index + 1 < StageList.Count ? StageList[index + 1] : null;
        }

        public static int IndexOf(string id)
        {
            StoryStage stage;
            // Stage ids map to positions through the registered stage objects, and unknown ids
            // give -1.
            return TryGetStage(id, out stage) ? StageList.IndexOf(stage) : -1;
        }

        /// <summary>章ごとの通常戦勝利報酬（章1=100 / 章2=150 / 章3以降=200）。</summary>
        public static int NormalCoins(int chapter)
        {
            switch (chapter)
            {
                case 1: return NormalCoinsChapter1;
                case 2: return NormalCoinsChapter2;
                // Chapter 3, and any other number including 0 or negative values, gets 200.
                default: return NormalCoinsChapter3;
            }
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so these collections
        /// and Summaries already exist when the Build methods fill them.
        /// </summary>
        static readonly List<StoryChapter> ChapterList = new List<StoryChapter>();
        static readonly List<StoryStage> StageList = new List<StoryStage>();
        static readonly Dictionary<string, StoryStage> ById = new Dictionary<string, StoryStage>();

        /// <summary>
        /// Call order fixes StageList order and therefore the unlock chain; reordering these calls
        /// would reorder the story.
        /// </summary>
        static StoryData()
        {
            BuildChapter1();
            BuildChapter2();
            BuildChapter3();
        }

        static void BuildChapter1()
        {
            // Stages are collected locally and registered only when Chapter is called at the end.
            var s = new List<StoryStage>();

            // 1-1 くすぶる火の精
            s.Add(Stage(1, 1, "くすぶる火の精", Difficulty.Easy, null, StoryRule.None,
                Deck(1, 1, "f_ember", "f_ember", "f_hibana", "f_bors", "f_ryuu", "f_rin", "a_toudo", "a_popo", "g_kasumi"),
                Lines(L("f_rin", "あの火の精、いつもはみんなを元気にしてくれるのに……。"),
                      L("f_ember", "ボクの火が、黒くて冷たいんだ。近づかないで！"),
                      L("f_rin", "白い石で挟んで、紋章を裏返してあげてください！")),
                Lines(L("f_ember", "あれ？　ぽかぽかする。ボクの火、もどったんだ！"),
                      L("f_rin", "やりました！　紋章が白く光っています。"))));

            // 1-2 火の粉のいたずら
            s.Add(Stage(1, 2, "火の粉のいたずら", Difficulty.Easy, null, StoryRule.None,
                Deck(1, 2, "f_hibana", "f_hibana", "f_ember", "f_bors", "f_ryuu", "f_rin", "f_garo", "g_fuu", "a_toudo"),
                Lines(L("f_hibana", "へへん、黒い火の粉は、ぜんぜん消えないんだぞ！"),
                      L("f_rin", "ヒバナったら、霧のせいでいたずらが止まらないみたい。")),
                Lines(L("f_hibana", "ごめんよ……。もう村の屋根に火の粉はまかないよ。"),
                      L("f_rin", "わかってくれたならいいの。さあ、先へ進みましょう。"))));

            // 1-3 隅の老術士
            s.Add(Stage(1, 3, "隅の老術士", Difficulty.Easy, null, new StoryRule(NormalCoinsChapter1, 1),
                Deck(1, 3, "f_bors", "f_bors", "f_ryuu", "f_garo", "f_akane", "f_rin", "f_ember", "g_kogarashi", "a_seire"),
                Lines(L("f_bors", "わしの隅には、だれも近づけんぞ。先に打たせてもらう！"),
                      L("f_rin", "ボルスさんは隅が得意です。隅を取られないように！")),
                Lines(L("f_bors", "ふう、目が覚めたわい。若いのに、なかなかやるのう。"),
                      L("f_bors", "山の上で、王が黒い炎に包まれておる。気をつけるんじゃ。"))));

            // 1-4 紅い刃
            s.Add(Stage(1, 4, "紅い刃", Difficulty.Easy, null, new StoryRule(110, StoryRule.RandomFirst),
                Deck(1, 4, "f_akane", "f_akane", "f_garo", "f_ryuu", "f_bors", "f_rin", "f_hibana", "a_kai", "g_hayate"),
                Lines(L("f_akane", "ここから先は、カエン様の玉座。通すわけにはいかない！"),
                      L("f_rin", "アカネさんの刃、いつもより重そう……。"),
                      L("f_akane", "一太刀ごとに強くなる。覚悟しろ、白い石の旅人！")),
                Lines(L("f_akane", "……私は王を守るつもりで、王を苦しめていたのか。"),
                      L("f_akane", "頼む。カエン様の紋章も、どうか裏返してくれ。"))));

            // 1-5 灰の玉座: 章1のボス戦。
            s.Add(Stage(1, 5, "灰の玉座", Difficulty.Normal, "f_kaen", new StoryRule(120, StoryRule.RandomFirst),
                Deck(1, 5, "f_kaen", "f_kaen", "f_benika", "f_baldo", "f_koharu", "f_kagerou", "f_akane", "f_garo", "f_rin"),
                Lines(L("f_kaen", "白い石か。この黒い炎で、すべて灰にしてくれる。"),
                      L("f_rin", "王さま、目をさまして！　山の火が泣いています！"),
                      L("f_kaen", "追い詰められるほど、炎は猛るのだ。来るがよい！")),
                Lines(L("f_kaen", "……あたたかい。これが、わたしの本当の炎だったな。"),
                      L("f_kaen", "礼を言う、旅人よ。この炎、そなたの旅に貸そう。"))));

            // Registering after all five stages keeps StageList in stage order. A duplicate id
            // would make ById.Add throw inside the static constructor.
            Chapter(1, "灰の山の灯", Element.Flame,
                Lines(L("", "ここは、紋章（クレスト）がみんなの心を守る盤の国。"),
                      L("", "ある夜、黒い霧が流れこみ、紋章を次々と黒く染めた。"),
                      L("", "白い石を持つ旅人――あなただけが、黒い紋章を裏返せる。"),
                      L("f_rin", "旅のかた、お願いです。灰の山の火を取り戻してください。"),
                      L("f_rin", "わたしはリン。小さな灯で、あなたの道を照らします。")),
                Lines(L("f_rin", "山に赤い火がもどりました。みんな、笑っています。"),
                      L("f_kaen", "黒い霧は、海の方から流れてきたと聞く。"),
                      L("f_rin", "次は潮の都ですね。どうか、気をつけて。"),
                      L("", "あなたは白い石をにぎりしめ、海へ向かった。")),
                s);
        }

        static void BuildChapter2()
        {
            var s = new List<StoryStage>();

            // 2-1 しびれる泡
            s.Add(Stage(2, 1, "しびれる泡", Difficulty.Normal, null, StoryRule.None,
                Deck(2, 1, "a_popo", "a_popo", "a_seire", "a_toudo", "a_nami", "a_kai", "a_yuki", "f_ember", "g_kasumi"),
                Lines(L("a_popo", "ぷくぷく……黒い泡、いっぱい飛ばしちゃうよ〜。"),
                      L("a_shinju", "ポポの泡はしびれるよ。ゆっくり、落ち着いてね。")),
                Lines(L("a_popo", "ふわぁ、すっきりした〜。もうしびれさせないよ〜。"))));

            // 2-2 凍った花
            s.Add(Stage(2, 2, "凍った花", Difficulty.Normal, null, StoryRule.None,
                Deck(2, 2, "a_yuki", "a_yuki", "a_kai", "a_nami", "a_seire", "a_toudo", "a_popo", "a_fuka", "f_rin"),
                Lines(L("a_yuki", "さわらないで。あなたの熱も、ぜんぶ奪ってしまう。"),
                      L("a_shinju", "ユキさんの花、前はあんなにきれいだったのに。")),
                Lines(L("a_yuki", "……指先が、あたたかい。ありがとう、旅のひと。"),
                      L("a_yuki", "港でフカが暴れているわ。止めてあげて。"))));

            // 2-3 港の暴れん坊
            s.Add(Stage(2, 3, "港の暴れん坊", Difficulty.Normal, null, new StoryRule(NormalCoinsChapter1, 1),
                Deck(2, 3, "a_fuka", "a_fuka", "a_kai", "a_toudo", "a_yuki", "a_seire", "a_marina", "a_nami", "g_hayate"),
                Lines(L("a_fuka", "ここはオレの港だ！　先手はもらったぜ！"),
                      L("a_shinju", "フカは岸辺、つまり盤の縁が得意なんだ。気をつけて！")),
                Lines(L("a_fuka", "ちぇっ、負けたぜ。……でも、なんか気分がいいや。"),
                      L("a_fuka", "セイレの歌が、海の底から聞こえてきやがる。"))));

            // 2-4 深い海の歌
            s.Add(Stage(2, 4, "深い海の歌", Difficulty.Normal, null, new StoryRule(115, StoryRule.RandomFirst),
                Deck(2, 4, "a_seire", "a_seire", "a_marina", "a_shizuku", "a_kai", "a_yuki", "a_nami", "a_fuka", "f_garo"),
                Lines(L("a_seire", "深い深い海の底へ、いっしょに沈みましょう……。"),
                      L("a_shinju", "この歌を聞くと、力が抜けちゃう。負けないで！")),
                Lines(L("a_seire", "わたし、本当はみんなを励ます歌が好きだったの。"),
                      L("a_seire", "女王さまは、都の奥の大貝の間にいらっしゃるわ。"))));

            // 2-5 七つの潮の女王: 章2のボス戦。
            s.Add(Stage(2, 5, "七つの潮の女王", Difficulty.Hard, "a_shinju", new StoryRule(120, StoryRule.RandomFirst),
                Deck(2, 5, "a_mio", "a_mio", "a_yura", "a_shinju", "a_marina", "a_shizuku", "a_seire", "a_fuka", "a_kai"),
                Lines(L("a_mio", "わらわの潮は、すべて黒く満ちた。もう引くことはない。"),
                      L("a_shinju", "女王さま！　ぼくです、シンジュです！"),
                      L("a_mio", "下がれ、小さな守り手。大波でのみこんでくれよう。")),
                Lines(L("a_mio", "……シンジュ、そなたの声が、ずっと聞こえていた。"),
                      L("a_mio", "白い石の旅人よ。わらわの守り手を、旅に連れてゆけ。"),
                      L("a_shinju", "女王さま……！　はい、ぼく、行ってきます！"))));

            Chapter(2, "潮の都の歌", Element.Aqua,
                Lines(L("", "潮の都は、いつもなら歌声のあふれる町だった。"),
                      L("", "けれど今は、さびしい波の音しか聞こえない。"),
                      L("a_shinju", "ぼくはシンジュ。女王さまの真珠を守っているんだ。"),
                      L("a_shinju", "女王さまの紋章が黒くなってから、海が荒れてばかり。"),
                      L("a_shinju", "お願い、ぼくといっしょに女王さまを助けて！")),
                Lines(L("a_mio", "黒い霧は、空の高い塔から流れ落ちてくるという。"),
                      L("a_shinju", "風の塔だね。ぼくの真珠の光で、あなたを守るよ。"),
                      L("", "都に歌声がもどった。あなたは風の吹く方へ歩き出した。")),
                s);
        }

        static void BuildChapter3()
        {
            var s = new List<StoryStage>();

            // 3-1 霧の中の影
            s.Add(Stage(3, 1, "霧の中の影", Difficulty.Normal, null, StoryRule.None,
                Deck(3, 1, "g_kasumi", "g_kasumi", "g_kogarashi", "g_fuu", "g_tsubasa", "g_hayate", "g_raiden", "a_kai", "f_akane"),
                Lines(L("g_kasumi", "ふふ、どこを見てるの？　わたしは霧の中よ。"),
                      L("g_sora", "カスミは姿をかくすのが上手です。よく見て！")),
                Lines(L("g_kasumi", "見つかっちゃった。……霧が晴れて、気持ちいいわ。"))));

            // 3-2 空からの矢
            s.Add(Stage(3, 2, "空からの矢", Difficulty.Normal, null, new StoryRule(NormalCoinsChapter1, 1),
                Deck(3, 2, "g_tsubasa", "g_tsubasa", "g_hayate", "g_raiden", "g_kogarashi", "g_fuu", "g_kasumi", "g_sora", "a_yuki"),
                Lines(L("g_tsubasa", "空の上からなら、どこだって狙える。先に撃つぞ！"),
                      L("g_sora", "ツバサさんの矢は速いです。先手でも、あわてずに。")),
                Lines(L("g_tsubasa", "いい腕だ。次は、正しいものを狙うと約束しよう。"))));

            // 3-3 見張り台の砲
            s.Add(Stage(3, 3, "見張り台の砲", Difficulty.Hard, null, StoryRule.None,
                Deck(3, 3, "g_kazami", "g_kazami", "g_tayori", "g_raiden", "g_hayate", "g_tsubasa", "g_sora", "g_fuu", "a_marina"),
                Lines(L("g_kazami", "見張り台は通さない！　隅に立てば、わたしの砲は無敵だ！"),
                      L("g_sora", "隅をとられたら大変です。先に隅をおさえましょう。")),
                Lines(L("g_kazami", "……砲の音が止んだ。塔の上が、よく見えるよ。"),
                      L("g_kazami", "上の階で、旅の剣士が道をふさいでいる。"))));

            // 3-4 つむじ風の剣士
            s.Add(Stage(3, 4, "つむじ風の剣士", Difficulty.Hard, null, new StoryRule(115, StoryRule.RandomFirst),
                Deck(3, 4, "g_tsumuji", "g_tsumuji", "g_arashi", "g_kazami", "g_tayori", "g_hayate", "g_raiden", "g_sora", "g_fuu"),
                Lines(L("g_tsumuji", "オレは旅の剣士ツムジ。この塔で、黒い風につかまった。"),
                      L("g_tsumuji", "体が勝手に動くんだ……止めてくれ、旅人！"),
                      L("g_sora", "二本の刃に気をつけて。挟まれると、つむじ風が起きます！")),
                Lines(L("g_tsumuji", "助かった。あんたの白い石、たいしたもんだな。"),
                      L("g_tsumuji", "この上にアラシがいる。オレも、いっしょにのぼるぜ。"))));

            // 3-5 嵐の頂: 章3のボス戦。
            s.Add(Stage(3, 5, "嵐の頂", Difficulty.Hard, "g_tsumuji", new StoryRule(130, StoryRule.RandomFirst),
                Deck(3, 5, "g_arashi", "g_arashi", "g_haruka", "g_kazami", "g_tayori", "g_sora", "g_raiden", "g_hayate", "g_fuu"),
                Lines(L("g_arashi", "よくぞ来た。だが、黒い嵐はもう止まらぬ。"),
                      L("g_sora", "アラシさま！　風の声を、思い出してください！"),
                      L("g_arashi", "追い詰められた時こそ、嵐は真の力を見せる。来い！")),
                Lines(L("g_arashi", "……空が、青い。わたしは長い夢を見ていたようだ。"),
                      L("g_arashi", "白い石の旅人よ。そなたが、この国の紋章を守ったのだ。"))));

            Chapter(3, "風の塔の頂", Element.Gale,
                Lines(L("", "雲をつらぬく風の塔。その頂から、黒い霧があふれていた。"),
                      L("g_sora", "旅人さん、待っていました。わたしはソラ。"),
                      L("g_sora", "風が泣いています。嵐王アラシさまの紋章が黒いと。"),
                      L("g_sora", "塔をのぼりましょう。風の声が、道を教えてくれます。")),
                Lines(L("", "黒い霧は風にのって消え、空いっぱいに光がもどった。"),
                      L("g_sora", "風が笑っています。旅人さん、本当にありがとう。"),
                      L("g_tsumuji", "なあ、旅はまだ続くんだろ？　オレも連れていけよ。"),
                      L("", "白い石は、今日もあなたの手の中で光っている。")),
                s);
        }

        /// <summary>
        /// Example: Stage(2, 3, ...) gets NormalCoins(2) = 150 and the summary under "2-3";
        /// Stage(1, 5, ...) gets 300.
        /// </summary>
        static StoryStage Stage(int chapter, int number, string title, Difficulty difficulty,
            string giftCardId, StoryRule rule, DeckDefinition deck,
            List<StoryLine> before, List<StoryLine> after)
        {
            // Number 5 matches StoryStage.IsBoss, so every boss pays BossCoins on first clear.
            int coins = number == 5 ? BossCoins : NormalCoins(chapter);
            string stageId = StoryStage.StageId(chapter, number);
            string summary;
            // A miss leaves summary null; no exception is thrown.
            Summaries.TryGetValue(stageId, out summary);
            return new StoryStage(chapter, number, title, deck, difficulty, coins,
                giftCardId, rule, before, after, summary);
        }

        static void Chapter(int id, string title, Element element,
            List<StoryLine> intro, List<StoryLine> outro, List<StoryStage> stages)
        {
            // The chapter keeps the same list object s that the Build method filled.
            var c = new StoryChapter(id, title, element, intro, outro, stages);
            ChapterList.Add(c);
            foreach (var stage in stages)
            {
                StageList.Add(stage);
                // Add throws on a duplicate stage id instead of overwriting the earlier one.
                ById.Add(stage.Id, stage);
            }
        }

        static DeckDefinition Deck(int chapter, int number, string leader, params string[] kinds)
        {
            var cards = new List<string>(kinds.Length * 2);
            // Each listed id appears twice, so 9 ids give 18 cards. In 1-1 "f_ember" is listed
            // twice and ends up as four copies.
            cards.AddRange(kinds);
            cards.AddRange(kinds);
            // The leader's ShortName forms the deck's display name.
            var lookup = CardDatabase.Get(leader);
            // The deck id and description both embed the stage id, for example "story_1-1".
            return new DeckDefinition(DeckIdPrefix + StoryStage.StageId(chapter, number),
                lookup.ShortName + "のデッキ", leader, cards,
                "ストーリー " + StoryStage.StageId(chapter, number) + " の敵のデッキ。");
        }

        static StoryLine L(string speakerId, string text)
        {
            return new StoryLine(speakerId, text);
        }

        static List<StoryLine> Lines(params StoryLine[] lines)
        {
            // Copies the params array into a new list.
            return new List<StoryLine>(lines);
        }
    }
}
