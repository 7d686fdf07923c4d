/*
 * Holds an 8×8 grid of owned pieces and implements the capture rules of a flipping game: a move is
 * legal when, in at least one of eight directions, a contiguous run of other owners' pieces ends
 * at one of the mover's own pieces. IsLegal answers that question alone, and GetLegalMoves and
 * HasLegalMove scan every square with it. GetFlipLines returns the actual runs, which a caller
 * would flip after placing a piece with Set. The board tracks no turn or score state, so callers
 * supply the player number and decide when the game ends, using Count and IsFull.
 */
using System;
using System.Collections.Generic;

namespace DalneLio.Core
{
    /// <summary>盤面の座標。</summary>
    public readonly struct BoardPos : IEquatable<BoardPos>
    {
        public readonly int X;
        public readonly int Y;

        public BoardPos(int x, int y)
        {
            X = x;
            Y = y;
        }

        public bool IsCorner
        {
            // The 0 and 7 literals assume Size is 8.
            get { return (X == 0 || X == 7) && (Y == 0 || Y == 7); }
        }

        public bool IsEdge
        {
            get { return X == 0 || Y == 0 || X == 7 || Y == 7; }
        }

        public int Index
        {
            // Squares are stored row-major, so (3, 4) maps to 4 * 8 + 3 = 35.
            get { return Y * Board.Size + X; }
        }

        public bool Equals(BoardPos other)
        {
            return X == other.X && Y == other.Y;
        }

        public override bool Equals(object obj)
        {
            return obj is BoardPos && Equals((BoardPos)obj);
        }

        public override int GetHashCode()
        {
            // Equal positions give equal hashes, for example (1, 2) gives 33. Collisions across
            // different positions only cost speed in hashed collections.
            return X * 31 + Y;
        }

        public static bool operator ==(BoardPos a, BoardPos b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(BoardPos a, BoardPos b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            // Columns become letters and rows become numbers starting at 1, so (0, 0) is "a1" and
            // (7, 7) is "h8".
            return ((char)('a' + X)) + (Y + 1).ToString();
        }

        /// <summary>
        /// The four orthogonal steps come first and the four diagonals second, and GetFlipLines
        /// returns its lines in this order.
        /// </summary>
        public static readonly BoardPos[] Directions =
        {
            new BoardPos(1, 0), new BoardPos(-1, 0), new BoardPos(0, 1), new BoardPos(0, -1),
            new BoardPos(1, 1), new BoardPos(1, -1), new BoardPos(-1, 1), new BoardPos(-1, -1),
        };
    }

    /// <summary>盤面1マスの駒。</summary>
    public struct Piece
    {
        /// <summary>
        /// Emptiness is judged only by Owner, so a piece with this owner is empty whatever its
        /// CardId holds.
        /// </summary>
        public const int NoOwner = -1;

        public int Owner;
        public string CardId;

        public Piece(int owner, string cardId)
        {
            Owner = owner;
            CardId = cardId;
        }

        public bool IsEmpty
        {
            get { return Owner == NoOwner; }
        }

        public static Piece Empty
        {
            get { return new Piece(NoOwner, null); }
        }
    }

    /// <summary>
    /// 駒を置いたときにひっくり返される一直線の記録。
    /// 置いた位置から見て、<see cref="Anchor"/>（自分の駒）の直前までが <see cref="Cells"/> の順。
    /// </summary>
    public sealed class FlipLine
    {
        /// <summary>この方向のラインを終えた、自分の駒のマス。</summary>
        public BoardPos Anchor;

        /// <summary>ひっくり返るマスの列。</summary>
        public readonly List<BoardPos> Cells = new List<BoardPos>();
    }

    /// <summary>8×8の盤面。ゲーム状態を持たず、着手判定とひっくり返しだけを行う。</summary>
    public sealed class Board
    {
        public const int Size = 8;
        public const int CellCount = Size * Size;

        private readonly Piece[] cells = new Piece[CellCount];

        public Board()
        {
            for (int i = 0; i < CellCount; i++)
            {
                // A default Piece has Owner 0, which would read as a piece of player 0, so every
                // square must be reset to Empty.
                cells[i] = Piece.Empty;
            }
        }

        /// <summary>初期配置。中央2×2に各2枚。</summary>
        public static Board CreateInitial()
        {
            var board = new Board();
            // Player 1 takes d4 and e5 and player 0 takes d5 and e4, each with no card attached.
            board.Set(new BoardPos(3, 3), new Piece(1, null));
            board.Set(new BoardPos(4, 4), new Piece(1, null));
            board.Set(new BoardPos(3, 4), new Piece(0, null));
            board.Set(new BoardPos(4, 3), new Piece(0, null));
            return board;
        }

        public static bool InBounds(int x, int y)
        {
            return x >= 0 && y >= 0 && x < Size && y < Size;
        }

        public Piece Get(BoardPos p)
        {
            return cells[p.Index];
        }

        public Piece Get(int x, int y)
        {
            // Unlike the BoardPos overload's callers in this class, nothing checks bounds here;
            // out-of-range coordinates can hit the wrong square or throw IndexOutOfRangeException
            // from the array.
            return cells[y * Size + x];
        }

        public void Set(BoardPos p, Piece piece)
        {
            cells[p.Index] = piece;
        }

        public Board Clone()
        {
            var copy = new Board();
            // Piece is a struct, so each square is copied by value and setting squares on the copy
            // leaves this board unchanged.
            Array.Copy(cells, copy.cells, CellCount);
            return copy;
        }

        /// <summary>
        /// <paramref name="pos"/> に <paramref name="player"/> が置いたとき、方向ごとにひっくり返る一直線の列。
        /// </summary>
        public List<FlipLine> GetFlipLines(BoardPos pos, int player)
        {
            var lines = new List<FlipLine>();
            // An illegal target yields an empty list, not null, so callers can test Count == 0.
            if (!InBounds(pos.X, pos.Y) || !Get(pos).IsEmpty)
            {
                return lines;
            }

            foreach (BoardPos dir in BoardPos.Directions)
            {
                int x = pos.X + dir.X, y = pos.Y + dir.Y;
                // The line is created only at the first opposing piece, so an adjacent own piece
                // with nothing between contributes no line.
                FlipLine pending = null;
                while (InBounds(x, y))
                {
                    Piece piece = Get(x, y);
                    if (piece.IsEmpty)
                    {
                        break;
                    }

                    if (piece.Owner == player)
                    {
                        // A run is kept only when it ends at the mover's piece. With player 0 at
                        // a1, player 1 at b1 and c1, and player 0 at d1, placing at... from a1
                        // east gives Cells b1, c1 and Anchor d1.
                        if (pending != null)
                        {
                            pending.Anchor = new BoardPos(x, y);
                            lines.Add(pending);
                        }

                        break;
                    }

                    // Any non-empty owner other than player counts as an opponent. Reaching an
                    // empty square or the board edge first drops the pending run.
                    if (pending == null)
                    {
                        pending = new FlipLine();
                    }

                    pending.Cells.Add(new BoardPos(x, y));
                    x += dir.X;
                    y += dir.Y;
                }
            }

            return lines;
        }

        /// <summary>
        /// <paramref name="pos"/> に <paramref name="player"/> が置くと、どこかで相手の駒を1枚以上挟めるか。
        /// 判定を速くしたいのでひっくり返したマスの記録は作らない。
        /// </summary>
        public bool IsLegal(BoardPos pos, int player)
        {
            // This repeats the scan in GetFlipLines but returns at the first closed run, so it
            // allocates nothing.
            if (!InBounds(pos.X, pos.Y) || !Get(pos).IsEmpty)
            {
                return false;
            }

            foreach (BoardPos dir in BoardPos.Directions)
            {
                int x = pos.X + dir.X, y = pos.Y + dir.Y;
                bool sawOpponent = false;
                while (InBounds(x, y))
                {
                    Piece piece = Get(x, y);
                    if (piece.IsEmpty)
                    {
                        break;
                    }

                    if (piece.Owner == player)
                    {
                        if (sawOpponent)
                        {
                            return true;
                        }

                        break;
                    }

                    // This flag records that at least one opposing piece lies between the target
                    // square and the mover's piece, which the rule requires.
                    sawOpponent = true;
                    x += dir.X;
                    y += dir.Y;
                }
            }

            return false;
        }

        public List<BoardPos> GetLegalMoves(int player)
        {
            var moves = new List<BoardPos>();
            // Moves come out in row-major order: y = 0 from x = 0 to 7 first.
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    BoardPos pos = new BoardPos(x, y);
                    if (IsLegal(pos, player))
                    {
                        moves.Add(pos);
                    }
                }
            }

            return moves;
        }

        public bool HasLegalMove(int player)
        {
            // Stops at the first legal square instead of building the full list.
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    if (IsLegal(new BoardPos(x, y), player))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary><paramref name="player"/> の駒数。</summary>
        public int Count(int player)
        {
            int count = 0;
            for (int i = 0; i < CellCount; i++)
            {
                // Passing Piece.NoOwner counts empty squares.
                if (cells[i].Owner == player)
                {
                    count++;
                }
            }

            return count;
        }

        public bool IsFull
        {
            get
            {
                for (int i = 0; i < CellCount; i++)
                {
                    if (cells[i].IsEmpty)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
