/*
 * Holds one side's HP, temporary effects, statistics and card piles; GameEngine changes these
 * during moves and at turn starts. Clone copies the draw, hand and discard lists so a cloned game
 * can draw and discard on its own, while Deck and its leader stay shared.
 */
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// プレイヤーの状態。
    /// Hp / MaxHp は本人（パートナー）の HP。
    /// </summary>
    public sealed class PlayerState
    {
        public string Name;
        public bool IsAI;
        public DeckDefinition Deck;

        public int Hp;          // 本人の HP が 0 で負け
        public int MaxHp;

        // 一時効果
        public int AttackBuffPercent;   // 次からの指し手で出すダメージが n% 上がる
        /// <summary>
        /// Drops by one for each move this player makes, and the percent resets to 0 when it
        /// reaches 0.
        /// </summary>
        public int AttackBuffMoves;     //   … 残り手数
        public int ShieldPercent;       // このプレイヤーが受けるダメージが n% 下がる（自分の番が始まると解除）
        public int PoisonDamage;        // 毒（自分の番が始まるたびに HP を減らす）
        /// <summary>
        /// When it reaches 0, PoisonDamage also resets to 0.
        /// </summary>
        public int PoisonTurns;         //   … 残り回数

        // 統計（ダメージ記録・ベスト記録）
        public int TotalDamageDealt;
        public int TotalHealed;
        public int BestMoveDamage;
        public int MovesMade;

        public CardDefinition Leader { get { return Deck.Leader; } }
        public LeaderSkillDef LeaderSkill { get { return Deck.Leader.LeaderSkill; } }

        /// <summary>
        /// The engine floors HP at 0, so this becomes true once HP reaches 0.
        /// </summary>
        public bool IsDead { get { return Hp <= 0; } }

        public PlayerState Clone()
        {
            var p = (PlayerState)MemberwiseClone();
            p.DrawPile = new List<string>(DrawPile);
            p.Hand = new List<string>(Hand);
            p.Discard = new List<string>(Discard);
            return p;
        }

        public List<string> DrawPile = new List<string>();   // 山札
        public List<string> Hand = new List<string>();      // 手駒
        public List<string> Discard = new List<string>();   // 捨て駒
    }
}
