/*
 * Holds the settings for one match as plain public fields: decks, difficulty, seed, first player,
 * speed, and the story, tutorial and online information. ForStory builds a setup from a story
 * stage and the player's deck, and takes the enemy deck, enemy name, difficulty, fixed first
 * player and HP percent from the stage. Clone makes a shallow copy, so the deck objects and online
 * info are shared with the original.
 */
using DalneLio.Core;

namespace DalneLio.Game
{
    /// <summary>対戦の条件。</summary>
    public sealed class BattleSetup
    {
        // 通信対戦の参加情報（nullならローカル）
        public DalneLio.Game.Online.OnlineMatchInfo Online;
        public string PlayerDeckId = "flame";
        public string CpuDeckId;
        public Difficulty Difficulty = Difficulty.Normal;
        public int Seed;
        public int FirstPlayer = -1; // 0/1 で固定、-1 は固定しない
        public bool PlayerIsAI;
        public float Speed = 1f;

        public DeckDefinition PlayerDeck;
        public DeckDefinition CpuDeck;
        public int MyDeckSlot = -1;
        public string CpuName;
        /// <summary>ストーリー敵の HP 倍率（100 で等倍）。</summary>
        public int CpuHpPercent = 100;
        public bool Tutorial;
        public bool TutorialReplay;
        /// <summary>
        /// This is true only when StoryStageId is non-empty. ForStory fills StoryStageId from
        /// stage.Id, so a stage whose Id is empty produces a setup that is not treated as story.
        /// </summary>
        public bool IsStory { get { return !string.IsNullOrEmpty(StoryStageId); } }
        public string StoryStageId;

        public BattleSetup Clone()
        {
            // MemberwiseClone copies references, not the objects behind them: both copies point to
            // the same PlayerDeck, CpuDeck and Online.
            return (BattleSetup)MemberwiseClone();
        }

        /// <summary>ストーリーステージから対戦条件を作る。</summary>
        public static BattleSetup ForStory(StoryStage stage, DeckDefinition playerDeck, int myDeckSlot)
        {
            if (stage == null) throw new System.ArgumentNullException("stage");
            if (playerDeck == null) throw new System.ArgumentNullException("playerDeck");

            // Fields not set here keep their declared defaults: Seed 0, Speed 1, PlayerIsAI false
            // and Online null. A null Online means the match is local.
            return new BattleSetup
            {
                PlayerDeckId = playerDeck.Id,
                PlayerDeck = playerDeck,
                MyDeckSlot = myDeckSlot,
                StoryStageId = stage.Id,
                CpuDeck = stage.EnemyDeck,
                CpuDeckId = stage.EnemyDeck.Id,
                CpuName = stage.EnemyName,
                Difficulty = stage.Difficulty,
                FirstPlayer = stage.Rule.FixedFirstPlayer,
                CpuHpPercent = stage.Rule.EnemyHpPercent
            };
        }
    }
}
