/*
 * Declares the sound-effect ids that callers request and the basic waveforms that the internal
 * synthesis uses.
 */
using UnityEngine;

namespace DalneLio.Game.Audio
{
    /// <summary>効果音</summary>
    public enum SfxId
    {
        /// <summary>
        /// Enum members are numbered from zero in declaration order, so inserting one in the middle
        /// shifts the numbers of every member after it.
        /// </summary>
        Button,
        /// <summary>カードを置く</summary>
        Place,
        /// <summary>カードをめくる</summary>
        Flip,
        /// <summary>ダメージ</summary>
        Damage,
        /// <summary>回復</summary>
        Heal,
        /// <summary>スキル発動</summary>
        Skill,
        /// <summary>毒の付与</summary>
        Poison,
        /// <summary>シールド・反射の付与</summary>
        Shield,
        /// <summary>攻撃力アップ</summary>
        Buff,
        /// <summary>自分のターン開始</summary>
        TurnStart,
        Victory,
        Defeat,
        /// <summary>カード獲得（N）</summary>
        GachaN,
        /// <summary>カード獲得（R）</summary>
        GachaR,
        /// <summary>カード獲得（SR）</summary>
        GachaSR,
        /// <summary>カード獲得（SSR）</summary>
        GachaSSR,
        /// <summary>カードオープンで開くとき</summary>
        CardFlip,
    }

    /// <summary>
    /// 音の合成に使う波形
    /// </summary>
    internal enum Wave
    {
        /// <summary>正弦波</summary>
        Sine,
        /// <summary>三角波</summary>
        Triangle,
        /// <summary>矩形波</summary>
        Square,
        /// <summary>のこぎり波</summary>
        Saw,
    }
}
