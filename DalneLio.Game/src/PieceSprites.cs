using UnityEngine;

namespace DalneLio.Game
{
    /// <summary>
    /// 駒まわりのスプライト。<see cref="Sprites"/> と同じくコードで描き、一度作ったら使い回す。
    /// </summary>
    public static class PieceSprites
    {
        static Sprite thinRing;

        /// <summary>立ち絵の上に重ねる細い輪（<see cref="Sprites.Ring"/> の帯は大きさの 8%、こちらは 3%）。</summary>
        public static Sprite ThinRing => thinRing != null ? thinRing : (thinRing = Sprites.MakeCircle(256, 0f, true, 0.03f));
    }
}
