/*
 * Story types whose properties are set only in their constructors. StoryRule carries an enemy HP
 * percentage and an optional fixed first player, StoryLine a speaker id and text, StoryStage one
 * battle with its enemy deck, rewards, rule and dialogue, and StoryChapter a group of stages.
 * StoryStage.CreateGame resolves the first player through its rule, gets a state from
 * GameEngine.CreateGame with the player's deck against the enemy deck, and then lets the rule
 * rescale the enemy's HP. Constructors replace null strings and lists with empty ones.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>CPU戦の特別ルール。未指定=普通のCPU戦。</summary>
    public sealed class StoryRule
    {
        /// <summary>
        /// Sentinel for no fixed first player; 0 means the player moves first and 1 means the enemy
        /// does.
        /// </summary>
        public const int RandomFirst = -1;
        public int EnemyHpPercent { get; }
        public int FixedFirstPlayer { get; }

        public StoryRule(int enemyHpPercent = 100, int fixedFirstPlayer = RandomFirst)
        {
            // Percentages must be positive, and the first player must be -1, 0 or 1.
            if (enemyHpPercent <= 0) throw new ArgumentOutOfRangeException(nameof(enemyHpPercent));
            if (fixedFirstPlayer < RandomFirst || fixedFirstPlayer > 1) throw new ArgumentOutOfRangeException(nameof(fixedFirstPlayer));
            EnemyHpPercent = enemyHpPercent;
            FixedFirstPlayer = fixedFirstPlayer;
        }

        /// <summary>
        /// 100% HP with a random first player, so HasSpecial is false and ApplyTo does nothing.
        /// </summary>
        public static readonly StoryRule None = new StoryRule();
        public bool HasSpecial => EnemyHpPercent != 100 || FixedFirstPlayer != RandomFirst;

        public string Description
        {
            get
            {
                var parts = new List<string>();
                // Example: 115 renders as "1.15", 120 as "1.2", 200 as "2".
                if (EnemyHpPercent != 100) parts.Add("敵のHP " + FormatRate(EnemyHpPercent) + "倍");
                if (FixedFirstPlayer == 1) parts.Add("敵が先攻");
                else if (FixedFirstPlayer == 0) parts.Add("あなたが先攻");
                // Returns an empty string when the rule has nothing special.
                return string.Join("・", parts);
            }
        }

        public int ResolveFirstPlayer(int randomFirst)
        {
            // A fixed first player wins, and randomFirst is then neither used nor validated.
            if (FixedFirstPlayer != RandomFirst) return FixedFirstPlayer;
            if (randomFirst != 0 && randomFirst != 1) throw new ArgumentOutOfRangeException(nameof(randomFirst));
            return randomFirst;
        }

        public int EnemyMaxHp(int baseMaxHp)
        {
            // Example: base 1000 at 115% gives 1150. Example: base 3 at 10% gives 0.3, which
            // rounds to 0 and is raised to 1.
            return Math.Max(1, (int)Math.Round(baseMaxHp * EnemyHpPercent / 100.0));
        }

        public void ApplyTo(GameState s, int enemyPlayer = 1)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (enemyPlayer != 0 && enemyPlayer != 1) throw new ArgumentOutOfRangeException(nameof(enemyPlayer));
            // At 100% the state is left untouched.
            if (EnemyHpPercent == 100) return;
            var enemy = s.Players[enemyPlayer];
            enemy.MaxHp = EnemyMaxHp(enemy.MaxHp);
            // Hp is reset to the new full maximum, so this must run before any damage is dealt;
            // CreateGame calls it right after building the state.
            enemy.Hp = enemy.MaxHp;
        }

        private static string FormatRate(int percent)
        {
            // Example: 115 gives whole 1 and frac 15.
            int whole = percent / 100;
            int frac = percent % 100;
            if (frac == 0) return whole.ToString();
            if (frac % 10 == 0) return whole + "." + (frac / 10);
            // Two digits keep the leading zero, so 105 renders as "1.05".
            return whole + "." + frac.ToString("00");
        }
    }

    /// <summary>台詞1つ。話者が無いのは地の文、あるときは棋士の口。</summary>
    public sealed class StoryLine
    {
        /// <summary>
        /// The length limit is not enforced in this class.
        /// </summary>
        public const int MaxLength = 40;

        public string SpeakerId { get; }
        public string Text { get; }

        public StoryLine(string speakerId, string text)
        {
            // A null speaker becomes "", which IsNarration treats as narration; StoryData passes
            // "" for narration lines.
            SpeakerId = speakerId ?? "";
            Text = text ?? "";
        }

        /// <summary>地の文（名前欄を出さない）。</summary>
        public bool IsNarration => string.IsNullOrEmpty(SpeakerId);

        public string SpeakerName
        {
            // An unknown speaker id also yields an empty name, though IsNarration stays false.
            get { return IsNarration || !CardDatabase.TryGet(SpeakerId, out var d) ? "" : d.Name; }
        }
    }

    /// <summary>ストーリーの1戦。前後の会話と報酬を持つ。</summary>
    public sealed class StoryStage
    {
        public string Id { get; }
        public int Chapter { get; }
        public int Number { get; }
        public string Title { get; }
        public string EnemyId { get; }
        public string EnemyName { get; }
        public DeckDefinition EnemyDeck { get; }
        public Difficulty Difficulty { get; }
        public int FirstClearCoins { get; }      // 始めて勝った時だけ出る
        public string GiftCardId { get; }        // 始めて勝った時だけ出る
        public StoryRule Rule { get; }
        public IReadOnlyList<StoryLine> Before { get; }
        public IReadOnlyList<StoryLine> After { get; }
        public string Summary { get; }

        public StoryStage(int chapter, int number, string title, DeckDefinition enemyDeck,
            Difficulty difficulty, int firstClearCoins, string giftCardId, StoryRule rule,
            IReadOnlyList<StoryLine> before, IReadOnlyList<StoryLine> after, string summary = null)
        {
            if (enemyDeck == null) throw new ArgumentNullException(nameof(enemyDeck));
            // Id has the form "chapter-number", the same key that StoryData registers.
            Id = StageId(chapter, number);
            Chapter = chapter;
            Number = number;
            Title = title ?? "";
            EnemyDeck = enemyDeck;
            EnemyId = enemyDeck.LeaderId;
            // The enemy name comes from the deck leader through CardDatabase.Get at construction
            // time.
            EnemyName = CardDatabase.Get(enemyDeck.LeaderId).Name;
            Difficulty = difficulty;
            FirstClearCoins = firstClearCoins;
            GiftCardId = giftCardId ?? "";
            Rule = rule ?? StoryRule.None;
            Before = before ?? new List<StoryLine>();
            After = after ?? new List<StoryLine>();
            Summary = summary ?? "";
        }

        /// <summary>
        /// The fifth stage of a chapter is the boss, matching StoryData's boss coins.
        /// </summary>
        public bool IsBoss => Number == 5;          // ボス戦
        public bool HasGift => !string.IsNullOrEmpty(GiftCardId);

        public static string StageId(int chapter, int number) => chapter + "-" + number;

        /// <summary>この戦いの対局を作る。自分の方は自分のMデッキで。</summary>
        /// <param name="playerDeck">自分のMデッキ。</param>
        /// <param name="seed">対局の乱数シード。</param>
        /// <param name="randomFirst">ルールが先攻を固定していないときだけ使う。0=自分、1=敵。</param>
        public GameState CreateGame(DeckDefinition playerDeck, int seed, int randomFirst,
            string playerName = "あなた", bool playerIsAI = false, List<BattleEvent> events = null)
        {
            if (playerDeck == null) throw new ArgumentNullException(nameof(playerDeck));
            // Resolved before the game is created, so GameEngine receives a concrete 0 or 1.
            int first = Rule.ResolveFirstPlayer(randomFirst);
            // The player's deck is passed first and the enemy's second, consistent with ApplyTo's
            // default enemy index of 1.
            var s = GameEngine.CreateGame(playerDeck, EnemyDeck, seed, first, playerName, EnemyName,
                playerIsAI, true, events);
            // Applied after creation so the HP scaling replaces the engine's starting HP.
            Rule.ApplyTo(s);
            return s;
        }
    }

    /// <summary>1章。台詞・棋士・属性。</summary>
    public sealed class StoryChapter
    {
        public int Id { get; }
        public string Title { get; }
        public Element Element { get; }
        public IReadOnlyList<StoryLine> Intro { get; }
        public IReadOnlyList<StoryLine> Outro { get; }
        public IReadOnlyList<StoryStage> Stages { get; }

        public StoryChapter(int id, string title, Element element,
            IReadOnlyList<StoryLine> intro, IReadOnlyList<StoryLine> outro, IReadOnlyList<StoryStage> stages)
        {
            Id = id;
            Title = title ?? "";
            Element = element;
            Intro = intro ?? new List<StoryLine>();
            Outro = outro ?? new List<StoryLine>();
            Stages = stages ?? new List<StoryStage>();
        }

        /// <summary>
        /// The boss is the last stage in the list, or null when there are none.
        /// </summary>
        public StoryStage Boss => Stages.Count > 0 ? Stages[Stages.Count - 1] : null;
    }

}
