namespace DalneLio.Core
{
    /// <summary>属性。並び（0..2）はタブや集計の添字として使われる。</summary>
    public enum Element
    {
        Flame,
        Aqua,
        Gale,
    }

    /// <summary>カードの役割（アタッカー／ヒーラー／サポート）</summary>
    public enum Role
    {
        Attack,
        Heal,
        Support,
    }

    /// <summary>レア度。N, R, SR, SSR が 0..3 である前提で配列の添字に使う。</summary>
    public enum Rarity
    {
        /// <summary>
        /// GachaBanner indexes its rates, pools and weight sums by (int)Rarity and turns 0..3 back
        /// into Rarity in Check, so these four members must keep this order with no value inserted
        /// between them.
        /// </summary>
        N,
        R,
        SR,
        SSR,
    }

    /// <summary>CPU の強さ</summary>
    public enum Difficulty
    {
        Easy,
        Normal,
        Hard,
    }

    /// <summary>スキルの効果</summary>
    public enum SkillEffect
    {
        /// <summary>
        /// GameEngine.ApplySkill has no case for None, so a None skill still raises its
        /// SkillActivated event but changes nothing.
        /// </summary>
        None,
        Damage,
        DamagePerFlip,
        Heal,
        HealPerFlip,
        Drain,
        AttackBuff,
        Shield,
        Poison,
    }

    /// <summary>スキルの発動条件</summary>
    public enum SkillCondition
    {
        Always,
        OnCorner,
        OnEdge,
        OwnHpHalfOrLess,
        FlipsAtLeast,
    }

    /// <summary>リーダースキルの効果</summary>
    public enum LeaderEffect
    {
        None,
        ElementPowerUp,
        MaxHpUp,
        HealUp,
        ComboUp,
    }

    /// <summary>1戦の結果（プレイヤーから見て）</summary>
    public enum BattleOutcome
    {
        Win,
        Lose,
        Draw,
        Surrender,
    }

    /// <summary>AI 同士の対戦が終わった理由</summary>
    public enum AutoBattleEnd
    {
        Knockout,
        BoardEnd,
        CrestVictory,
        MoveLimit,
    }

    /// <summary>クラウドセーブの同期で取る動き</summary>
    public enum CloudSyncAction
    {
        UpToDate,
        Push,
        Pull,
        Conflict,
        Blocked,
    }

    /// <summary>デッキの問題点</summary>
    public enum DeckProblem
    {
        TooFewCards,
        TooManyCards,
        UnknownCard,
        Unreleased,
        NotOwned,
        TooManyCopies,
        NoLeader,
        LeaderNotInDeck,
    }

    /// <summary>アカウント登録をすすめる理由。値は metrics の value に載る。</summary>
    public enum AccountReason
    {
        /// <summary>
        /// These numbers are what metrics record, so existing values must not be renumbered or
        /// reused.
        /// </summary>
        None = 0,
        Gacha = 1,
        Online = 2,
        Claim = 3,
        Tutorial = 4,
        Title = 5,
    }

    /// <summary>チュートリアルの1拍の進め方</summary>
    public enum TutorialBeatKind
    {
        Press,
        Read,
        Wait,
        LongPress,
    }

    /// <summary>AI が選んだ手。HandIndex が -1 なら打てる手なし。</summary>
    public struct AIMove
    {
        public int HandIndex;
        public BoardPos Pos;
        public float Score;
    }
}
