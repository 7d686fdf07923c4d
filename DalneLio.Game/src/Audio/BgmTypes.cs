/*
 * Defines the background-music track ids together with the note record and the instrument voices
 * that the internal music code uses.
 */
using DalneLio.Core;
using DalneLio.Game.Audio;
using UnityEngine;

namespace DalneLio.Game.Audio
{
    /// <summary>BGM</summary>
    public enum BgmId
    {
        /// <summary>タイトル</summary>
        Title,
        /// <summary>メニュー</summary>
        Menu,
        /// <summary>通常ステージの戦闘</summary>
        Story,
        /// <summary>PvP（フリープレイ・オンライン）</summary>
        Battle,
        /// <summary>チャレンジ（ボス戦）</summary>
        Boss,
    }

    /// <summary>
    /// BGMの音符
    /// </summary>
    internal struct BgmNote
    {
        /// <summary>
        /// BgmNote is a struct, so notes are copied by value; pitch is an int, and timing and
        /// velocity are floating-point values.
        /// </summary>
        public double Beat;
        public double Length;
        public int Midi;
        public float Velocity;
    }

    /// <summary>楽器の音色</summary>
    internal enum BgmOsc
    {
        /// <summary>
        /// Melodic and percussive voices share this one list, in declaration order.
        /// </summary>
        Pulse,
        Saw,
        Triangle,
        Sine,
        Flute,
        EPiano,
        Mallet,
        Pluck,
        Kick,
        Snare,
        Hat,
        OpenHat,
        Crash,
        Tom,
        Shaker,
        Rim,
    }
}
