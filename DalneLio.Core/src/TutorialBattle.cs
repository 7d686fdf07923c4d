/*
 * Sets up the fixed tutorial match and finds moves to guide the player. Create builds the game
 * from a constant stage, seed and deck, then applies a story rule to side 1. TryFindFirstMove
 * tries each opening on a clone and lets the fixed CPU reply. It keeps the first opening after
 * which TryFindComboMove still finds a combo move for player 0. ShowCorner picks an empty corner
 * to point at.
 */
namespace DalneLio.Core;

using System.Collections.Generic;

/// <summary>
/// チュートリアルの固定戦（1-1「灯火の巫女との出会い」）。
/// ステージ・シード・デッキ・CPU を固定する。
/// </summary>
public static class TutorialBattle
{
    public const string StageId = "1-1";
    /// <summary>
    /// This fixed seed is passed to CreateGame so that every tutorial run starts from the same
    /// seed.
    /// </summary>
    public const int Seed = 20261112;
    /// <summary>相手 HP（%）。ストーリーのルールとして相手側に掛ける</summary>
    public const int EnemyHpPercent = 60;
    /// <summary>固定戦の CPU の難易度</summary>
    public const Difficulty CpuDifficulty = Difficulty.Easy;
    public const string PlayerDeckId = "flame";

    /// <summary>
    /// The null-forgiving operator only silences the compiler, so Create dereferences whatever
    /// GetStage returns for "1-1".
    /// </summary>
    public static StoryStage Stage => StoryData.GetStage(StageId)!;

    /// <summary>固定戦で使うプレイヤーのデッキ</summary>
    public static DeckDefinition PlayerDeck => DeckPresets.Get(PlayerDeckId);

    public static GameState Create(List<BattleEvent>? events = null, string playerName = "あなた")
    {
        var stage = Stage;
        var state = GameEngine.CreateGame(PlayerDeck, stage.EnemyDeck, Seed, 0, playerName, stage.EnemyName,
            false, true, events, null);
        // Passes side 1, the opponent, which the EnemyHpPercent comment names as the side the rule
        // is for.
        new StoryRule(EnemyHpPercent, StoryRule.RandomFirst).ApplyTo(state, 1);
        return state;
    }

    /// <summary>固定戦の CPU</summary>
    public static AIPlayer CreateCpu() => new(Difficulty.Easy, 63150379);

    /// <summary>
    /// そのとき打てる手のうち、共鳴を 1 つ以上起こす手で、共鳴の数が最も多く、
    /// 同数ならダメージが最も大きいものを選ぶ。
    /// </summary>
    public static bool TryFindComboMove(GameState s, out int handIndex, out BoardPos pos)
    {
        handIndex = -1;
        pos = default;
        if (s is null || s.IsOver)
        {
            return false;
        }
        // Starting at 0 combos and -1 damage lets the first preview with at least one combo win,
        // even if it deals 0 damage.
        var bestCombos = 0;
        var bestDamage = -1;
        var hand = s.CurrentPlayer.Hand;
        foreach (var move in GameEngine.GetLegalMoves(s))
        {
            for (var i = 0; i < hand.Count; i++)
            {
                // Every hand card is tried on every legal square, and a null preview is skipped.
                var preview = GameEngine.Preview(s, i, move);
                if (preview is not null && preview.CombosTriggered > 0 &&
                    (preview.CombosTriggered > bestCombos ||
                        (preview.CombosTriggered == bestCombos && preview.Damage > bestDamage)))
                {
                    bestCombos = preview.CombosTriggered;
                    bestDamage = preview.Damage;
                    handIndex = i;
                    pos = move;
                }
            }
        }
        return handIndex >= 0;
    }

    /// <summary>
    /// 最初の一手を選ぶ。置いたあと CPU が応じ、次の自分の番で共鳴を起こせる手を探す。
    /// </summary>
    public static bool TryFindFirstMove(GameState s, out int handIndex, out BoardPos pos)
    {
        handIndex = -1;
        pos = default;
        if (s is null || s.IsOver || s.Current != 0)
        {
            return false;
        }
        var hand = s.CurrentPlayer.Hand;
        foreach (var move in GameEngine.GetLegalMoves(s))
        {
            for (var i = 0; i < hand.Count; i++)
            {
                // Each trial runs on a clone so the real state is untouched. The turn must pass to
                // player 1 for the CPU reply to be simulated.
                var next = s.Clone();
                GameEngine.PlayMove(next, i, move);
                if (next.IsOver || next.Current != 1)
                {
                    continue;
                }
                var reply = CreateCpu().ChooseMove(next);
                GameEngine.PlayMove(next, reply.HandIndex, reply.Pos);
                // The trial is accepted only if play returns to player 0 and a combo move exists
                // then. The first such pair in move-then-card order is returned, not the best one.
                if (!next.IsOver && next.Current == 0 &&
                    TryFindComboMove(next, out _, out _))
                {
                    handIndex = i;
                    pos = move;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// 角の説明用—空いている角を順に探す。見つからなければ左上の角。
    /// </summary>
    public static BoardPos ShowCorner(GameState s)
    {
        // Corners are checked in the listed order. (0,0) is also the result when s is null or no
        // corner is empty.
        BoardPos[] corners = { new(0, 0), new(7, 0), new(7, 7), new(0, 7) };
        foreach (var c in corners)
        {
            if (s is not null && s.Board.Get(c).IsEmpty)
            {
                return c;
            }
        }
        return corners[0];
    }
}
