using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>
    /// 解決結果（ログ）。UI はこれを読んで演出を作る。
    /// </summary>
    public enum BattleEventType
    {
        TurnStart,      // ターン開始
        Pass,           // パス
        Placed,         // 置いた
        Flipped,        // 他の駒を裏返した（Positions）
        Damage,         // 相手にダメージ
        Heal,           // 自分のHPが回復
        SkillActivated, // スキル発動（着陣スキル or 共鳴スキル）
        StatusApplied,  // 継続効果の付与（毒・攻撃力アップ・守り）
        PoisonTick,     // 毒ダメージ
        Reshuffle,      // 山札切れで再シャッフル
        /// <summary>
        /// Target is the previous Owner value, so -1 means the square was empty.
        /// </summary>
        CrestLit,       // 紋章点灯（Actor=点灯した側／Target=前の持ち主、いなければ -1。Pos=マス）
        CrestStrike,    // 紋章の一撃（Actor=点灯した側／Target=相手）
        CrestVictory,   // 制覇（紋章をすべて自分のものにした側の勝ち）
        BoardEndBonus,  // 終局時の駒差ダメージ
        GameOver,       // 決着
    }

    public sealed class BattleEvent
    {
        public BattleEventType Type;
        public int Actor;                   // 行動プレイヤー
        public int Target;                  // 影響を受けるプレイヤー
        public BoardPos Pos;                // 関係するマス
        public List<BoardPos> Positions;    // 関係するマスの列（裏返したマスなど。なければ null）
        public string CardId;

        /// <summary>
        /// This is the amount after all multipliers and caps are applied.
        /// </summary>
        public int Amount;     // このイベント単体の量
        public int HpAfter;    // そのプレイヤーのHP（演出用）
        public bool IsCombo;   // 共鳴スキルによるものか
        /// <summary>
        /// Stays at 1 for every event other than Damage.
        /// </summary>
        public float Affinity = 1f;   // 属性倍率（Damage のとき）
        public string Message;      // ログ表示用テキスト

        public override string ToString() { return Type + ": " + Message; }
    }

    public sealed class MoveResult
    {
        public string CardId;
        public BoardPos Pos;
        public int Flips;
        public int Damage;          // 相手に与えたダメージ
        public int Heal;
        public int CombosTriggered;
        public int CrestsLit;       // この一手で灯した紋章の数
    }
}
