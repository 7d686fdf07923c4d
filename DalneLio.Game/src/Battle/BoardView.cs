/*
 * Builds and drives the battle board UI: BoardView.Create lays out a frame, a grid of CellView
 * squares, star dots and a shared FX layer, and relays each cell's pointer events and long presses
 * through its own callbacks keyed by BoardPos. Callers push state into the view with SyncFrom and
 * the hint, preview and last-move calls. CellView owns each square's layered images and runs the
 * place, flip, lunge, flash and glow animations as coroutines. Cells reorder themselves among
 * their siblings so an animating piece draws over its neighbours, and flash images are created
 * lazily on the board's FX layer. MotionEase holds standalone easing curves.
 */
using System.Collections;
using System.Collections.Generic;
using DalneLio.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalneLio.Game.Battle
{
    public sealed class BoardView : MonoBehaviour
    {
        /// <summary>
        /// Side of one square in UI units; the board size, the frame padding and every cell centre
        /// are multiples or offsets of it.
        /// </summary>
        public const float CellSize = 94f;

        public System.Action<BoardPos> CellClicked;
        public System.Action<BoardPos> CellEntered;
        public System.Action<BoardPos> CellExited;
        public System.Action<BoardPos> CellLongPressed;

        /// <summary>
        /// Indexed by BoardPos.Index and filled once in Create; Cell, SyncFrom and the hint and
        /// preview calls all read through this array.
        /// </summary>
        readonly CellView[] cells = new CellView[Board.CellCount];
        /// <summary>
        /// Square that currently shows the last-move ring, remembered so SetLastMove can turn it
        /// off before marking a new one.
        /// </summary>
        BoardPos? lastMove;

        /// <summary>
        /// Builds the whole board under parent, centred at center, and returns the BoardView
        /// attached to the frame object. The frame is 34 units wider than the grid (17 per side),
        /// and the inset under the cells is 4 wider, leaving a 2-unit rim of grid colour around the
        /// squares.
        /// </summary>
        public static BoardView Create(Transform parent, Vector2 center)
        {
            const float board = CellSize * Board.Size; // 752

            var frame = UIKit.CreatePanel("Board", parent, center,
                new Vector2(board + 34, board + 34), Theme.BoardFrame);
            UIKit.AddShadow(frame, new Color(0, 0, 0, 0.5f), 6f);

            var inset = UIKit.CreateImage("Inset", frame.transform, Theme.BoardGrid);
            UIKit.Place(inset.rectTransform, Vector2.zero,
                new Vector2(board + 4, board + 4));

            var view = frame.gameObject.AddComponent<BoardView>();

            for (int row = 0; row < Board.Size; row++)
            {
                for (int col = 0; col < Board.Size; col++)
                {
                    var pos = new BoardPos(col, row);
                    // Offsetting by 3.5 squares centres the grid on the frame: col 0 sits at x =
                    // -3.5 × 94 = -329 and col 7 at +329, and row 0 is at the top because y is
                    // flipped.
                    var cellCenter = new Vector2(
                        (col - 3.5f) * CellSize,
                        (3.5f - row) * CellSize);
                    // Alternating backgrounds form a checker pattern: (0,0) and (1,1) get
                    // BoardCell, while (1,0) and (0,1) get BoardCellAlt.
                    var bg = (col + row) % 2 == 0 ? Theme.BoardCell : Theme.BoardCellAlt;
                    var cell = CellView.Create(frame.transform, pos, cellCenter, CellSize, bg);
                    // Each cell's events are relayed to the view's callbacks when they fire, so
                    // handlers assigned after Create still receive them.
                    cell.Clicked = p =>
                    {
                        view.CellClicked?.Invoke(p);
                    };
                    cell.Entered = p =>
                    {
                        view.CellEntered?.Invoke(p);
                    };
                    cell.Exited = p =>
                    {
                        view.CellExited?.Invoke(p);
                    };
                    // The second delegate gates the long press: it fires only while the cell shows
                    // a card id, so empty squares ignore it. pos is a fresh local on each
                    // iteration, so every closure reports its own square.
                    LongPress.Attach(cell.gameObject, () =>
                        {
                            view.CellLongPressed?.Invoke(pos);
                        },
                        () => !string.IsNullOrEmpty(cell.ShownCardId));
                    view.cells[pos.Index] = cell;
                }
            }

            // Star dots sit two squares out from the centre on both axes, e.g. (-2, 2) × 94 =
            // (-188, 188), which lands on the corner where four squares meet rather than on a cell
            // centre.
            Vector2[] starPoints =
            {
                new Vector2(-2, 2), new Vector2(2, 2),
                new Vector2(-2, -2), new Vector2(2, -2)
            };
            foreach (var point in starPoints)
            {
                var dot = UIKit.CreateImage("Star", frame.transform, Theme.BoardGrid, Sprites.Circle);
                UIKit.Place(dot.rectTransform, point * CellSize, new Vector2(11, 11));
            }

            // The FX layer is created after every cell and star, so it stays above them in sibling
            // order. It shares the frame's centre, which lets a cell's own anchored position place
            // its effects on it.
            var fxLayer = UIKit.CreateRect("PieceFx", frame.transform);
            UIKit.Place(fxLayer, Vector2.zero, new Vector2(board, board));
            foreach (var c in view.cells)
                c.SetFxLayer(fxLayer);

            return view;
        }

        public CellView Cell(BoardPos p) => cells[p.Index];

        /// <summary>
        /// Copies each square's piece from the model into its cell; hints, previews, ghosts and the
        /// last-move ring are left as they are.
        /// </summary>
        public void SyncFrom(Board board)
        {
            for (int row = 0; row < Board.Size; row++)
                for (int col = 0; col < Board.Size; col++)
                {
                    var pos = new BoardPos(col, row);
                    cells[pos.Index].SetPiece(board.Get(pos));
                }
        }

        /// <summary>
        /// Replaces the current hints rather than adding to them: all cells are cleared first, so
        /// null or an empty sequence just removes every hint. strong selects the pulsing
        /// ring-and-dot marker over the faint dot.
        /// </summary>
        public void SetHints(IEnumerable<BoardPos> positions, bool strong = true)
        {
            ClearHints();
            if (positions == null) return;
            foreach (var p in positions)
                cells[p.Index].SetHint(true, strong);
        }

        public void ClearHints()
        {
            foreach (var c in cells) c.SetHint(false);
        }

        /// <summary>
        /// Like SetHints, this clears first, so exactly the given squares end up tinted; ghosts are
        /// not shown here.
        /// </summary>
        public void SetPreview(IEnumerable<BoardPos> positions)
        {
            ClearPreview();
            if (positions == null) return;
            foreach (var p in positions)
                cells[p.Index].SetPreview(true);
        }

        /// <summary>
        /// Also hides any ghost piece set through CellView.SetGhost, so one call removes the whole
        /// preview.
        /// </summary>
        public void ClearPreview()
        {
            foreach (var c in cells)
            {
                c.SetPreview(false);
                c.SetGhost(null);
            }
        }

        /// <summary>
        /// Only one square holds the marker: the previous one is unlit first, and null leaves none
        /// lit.
        /// </summary>
        public void SetLastMove(BoardPos? pos)
        {
            if (lastMove.HasValue) cells[lastMove.Value.Index].SetLastMove(false);
            lastMove = pos;
            if (pos.HasValue) cells[pos.Value.Index].SetLastMove(true);
        }

        /// <summary>
        /// Same formula Create uses for cell centres, in the frame's local space; e.g. (0,0) maps
        /// to (-329, 329).
        /// </summary>
        public static Vector2 CellLocalPosition(BoardPos p) => new Vector2(
            (p.X - 3.5f) * CellSize,
            (3.5f - p.Y) * CellSize);
    }

    /// <summary>
    /// One board square: a stack of images whose sibling order is their draw order, plus coroutine
    /// animations for placing, flipping, lunging and flashing. Pointer events are reported with the
    /// square's Pos.
    /// </summary>
    public sealed class CellView : MonoBehaviour, IPointerClickHandler,
        IPointerEnterHandler, IPointerExitHandler
    {
        public BoardPos Pos { get; private set; }
        public System.Action<BoardPos> Clicked;
        public System.Action<BoardPos> Entered;
        public System.Action<BoardPos> Exited;

        /// <summary>Piece art inset inside the square, so neighbours still read.</summary>
        public const float PieceScale = 0.88f;

        /// <summary>Contact shadow alpha.</summary>
        const float ShadowAlpha = 0.5f;
        /// <summary>Drop shadow offset: down and to the right, as if lit from above.</summary>
        static readonly Vector2 ShadowOffset = new Vector2(2f, -4f);

        /// <summary>
        /// Overlay images are created once in Build and afterwards only toggled through enabled or
        /// recoloured.
        /// </summary>
        Image previewOverlay;
        Image hintDot;
        Image hintRing;
        Image lastMove;
        Image glow;
        /// <summary>
        /// Parent of the shadow and the piece art, hidden while the square is empty. Place and
        /// lunge animations move and scale this transform, while flip poses act on piece.Root
        /// inside it.
        /// </summary>
        RectTransform pieceRoot;
        Image shadow;
        PieceVisual piece;
        /// <summary>
        /// Separate translucent copy of a piece used for previews, independent of the real piece.
        /// </summary>
        RectTransform ghostRoot;
        PieceVisual ghost;
        /// <summary>
        /// Square side given to Build, kept for hint sizing and for the flash images built later.
        /// </summary>
        float size;

        // flip FX
        RectTransform fxLayer;
        /// <summary>
        /// Created lazily by EnsureFlash and reused by every later flash.
        /// </summary>
        Image flashRing;
        Image flashGlow;
        /// <summary>
        /// Running coroutines are kept so a new flash or lunge can stop the previous one instead of
        /// both writing the same transforms.
        /// </summary>
        Coroutine flashRoutine;
        Coroutine lungeRoutine;

        public RectTransform PieceRect => pieceRoot;

        /// <summary>
        /// Makes a square RectTransform named after pos, attaches the CellView and builds its
        /// layers; until SetFxLayer is called, flashes draw inside the cell itself.
        /// </summary>
        public static CellView Create(Transform parent, BoardPos pos,
            Vector2 center, float size, Color bgColor)
        {
            var root = UIKit.CreateRect("Cell_" + pos.ToString(), parent);
            UIKit.Place(root, center, new Vector2(size, size));
            var c = root.gameObject.AddComponent<CellView>();
            c.Pos = pos;
            c.Build(size, bgColor);
            return c;
        }

        /// <summary>
        /// Null when no piece is shown, which is what the long-press gate in BoardView checks;
        /// otherwise the card id of the displayed piece.
        /// </summary>
        public string ShownCardId => pieceRoot != null && pieceRoot.gameObject.activeSelf ? piece.CardId : null;

        /// <summary>The board passes its shared FX layer so flash rings can draw
        /// over sibling cells.</summary>
        public void SetFxLayer(RectTransform layer) => fxLayer = layer;

        /// <summary>
        /// Creation order sets draw order from back to front: background, preview tint, hint ring,
        /// hint dot, glow, last-move ring, piece, ghost. At size 94 the piece is 82.72 across, the
        /// hint ring 58.28, the strong hint dot 22.56 and the glow 159.8. The background is created
        /// with raycast enabled, so the square receives pointer events across its whole area.
        /// </summary>
        void Build(float size, Color bgColor)
        {
            this.size = size;
            UIKit.Stretch(UIKit.CreateImage("Bg", transform, bgColor,
                raycast: true).rectTransform);

            previewOverlay = UIKit.CreateImage("Preview", transform, Theme.CellPreview);
            UIKit.Stretch(previewOverlay.rectTransform);
            previewOverlay.enabled = false;

            hintRing = UIKit.CreateImage("HintRing", transform, Theme.CellHint, Sprites.Ring);
            UIKit.Place(hintRing.rectTransform, Vector2.zero, new Vector2(size * 0.62f, size * 0.62f));
            hintRing.enabled = false;

            hintDot = UIKit.CreateImage("Hint", transform, Theme.CellHint, Sprites.Circle);
            UIKit.Place(hintDot.rectTransform, Vector2.zero, new Vector2(size * 0.24f, size * 0.24f));
            hintDot.enabled = false;

            // Starts fully transparent; only the Glow coroutine gives it colour.
            glow = UIKit.CreateImage("Glow", transform, new Color(1, 1, 1, 0), Sprites.SoftCircle);
            UIKit.Place(glow.rectTransform, Vector2.zero, new Vector2(size * 1.7f, size * 1.7f));

            float pieceSize = size * PieceScale;

            // The ring is 10 units larger than the piece so it outlines the stone instead of being
            // covered by it.
            lastMove = UIKit.CreateImage("LastMove", transform, Theme.LastMove, Sprites.Ring);
            UIKit.Place(lastMove.rectTransform, Vector2.zero,
                new Vector2(pieceSize + 10, pieceSize + 10));
            lastMove.enabled = false;

            pieceRoot = UIKit.CreateRect("Piece", transform);
            UIKit.Place(pieceRoot, Vector2.zero, new Vector2(pieceSize, pieceSize));
            shadow = UIKit.CreateImage("Shadow", pieceRoot,
                new Color(0, 0, 0, ShadowAlpha), Sprites.SoftCircle);
            UIKit.Place(shadow.rectTransform, ShadowOffset,
                new Vector2(pieceSize * 1.08f, pieceSize * 1.08f));
            piece = PieceVisual.Create(pieceRoot, Vector2.zero, pieceSize, "Stone");
            // The piece starts hidden, matching an empty square until SetPiece shows one.
            pieceRoot.gameObject.SetActive(false);

            ghostRoot = UIKit.CreateRect("Ghost", transform);
            UIKit.Place(ghostRoot, Vector2.zero, new Vector2(pieceSize, pieceSize));
            // The CanvasGroup fades the whole ghost to 60% and stops it catching pointer events
            // meant for the square.
            var cg = ghostRoot.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = 0.6f;
            cg.blocksRaycasts = false;
            cg.interactable = false;
            ghost = PieceVisual.Create(ghostRoot, Vector2.zero, pieceSize, "Stone");
            ghostRoot.gameObject.SetActive(false);
        }

        /// <summary>Rest pose after settle: no lift, no tilt, no shadow motion.</summary>
        void ResetPose()
        {
            pieceRoot.localScale = Vector3.one;
            ApplyFlipPose(0f, 0f, piece.Owner, 0f);
        }

        /// <summary>Pose at a flip angle: the lift grows and raises the stone while
        /// its shadow shrinks, drifts away and fades.</summary>
        void ApplyFlipPose(float angle, float lift, int otherOwner, float axis)
        {
            // With lift 1 the stone scales to 1.16 and rises 8 units, while the shadow shrinks to
            // 0.92, moves from (2,-4) to (6,-11) and its alpha drops from 0.5 to 0.3.
            float s = 1f + 0.16f * lift;
            piece.Root.localScale = new Vector3(s, s, 1f);
            piece.Root.anchoredPosition = new Vector2(0f, 8f * lift);
            piece.SetTilt(angle, otherOwner, axis);
            shadow.rectTransform.localScale = Vector3.one * (1f - 0.08f * lift);
            shadow.rectTransform.anchoredPosition = ShadowOffset + new Vector2(4f, -7f) * lift;
            shadow.color = new Color(0, 0, 0, ShadowAlpha - 0.2f * lift);
        }

        /// <summary>
        /// An empty piece only hides the stack; otherwise the art is updated and the place and flip
        /// pose is returned to rest.
        /// </summary>
        public void SetPiece(Piece p)
        {
            if (p.IsEmpty)
            {
                pieceRoot.gameObject.SetActive(false);
                return;
            }
            pieceRoot.gameObject.SetActive(true);
            piece.Set(p.Owner, p.CardId);
            ResetPose();
        }

        /// <summary>
        /// The flags feed Update, which pulses only strong, visible hints. A faint hint gets a
        /// smaller dot, 16% of the square instead of 24%, and a fixed alpha of 0.32, while strong
        /// hint colours are rewritten every frame by Update.
        /// </summary>
        public void SetHint(bool on, bool strong = true)
        {
            _hintOn = on;
            _hintStrong = strong;
            hintDot.enabled = on;
            hintRing.enabled = on && strong;
            // Faint cells read better as quiet dots than full markers.
            float dot = strong ? 0.24f : 0.16f;
            UIKit.Place(hintDot.rectTransform, Vector2.zero, new Vector2(size * dot, size * dot));
            if (on && !strong)
                hintDot.color = Theme.WithAlpha(Theme.CellHint, 0.32f);
        }

        public void SetPreview(bool on) => previewOverlay.enabled = on;
        public void SetLastMove(bool on) => lastMove.enabled = on;

        /// <summary>
        /// Null hides the ghost; any value shows it with that owner and card.
        /// </summary>
        public void SetGhost(Piece? p)
        {
            if (p == null)
            {
                ghostRoot.gameObject.SetActive(false);
                return;
            }
            ghostRoot.gameObject.SetActive(true);
            ghost.Set(p.Value.Owner, p.Value.CardId);
        }

        /// <summary>
        /// Drop-in animation for the caller to run as a coroutine. hiddenUntil is the fraction of
        /// duration during which the piece stays at scale zero, so 0.5 keeps it invisible for the
        /// first half. A zero or negative duration skips the loop and lands the piece at rest at
        /// once, still with a flash.
        /// </summary>
        public IEnumerator AnimatePlace(Piece p, float duration, float hiddenUntil = 0f)
        {
            SetGhost(null);
            SetPiece(p);
            BringToFront();
            if (hiddenUntil > 0f)
                pieceRoot.localScale = Vector3.zero;
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                if (k < hiddenUntil)
                {
                    pieceRoot.localScale = Vector3.zero;
                    yield return null;
                    continue;
                }
                // Scale falls from 1.35 to 0.94 over the first 65% with an ease-in, then settles
                // to 1. At k = 0.325, EaseIn(0.5) = 0.25 gives s = 1.35 - 0.41 × 0.25 ≈ 1.25.
                float s = k < 0.65f
                    ? Mathf.Lerp(1.35f, 0.94f, EaseIn(k / 0.65f))
                    : Mathf.Lerp(0.94f, 1f, (k - 0.65f) / 0.35f);
                pieceRoot.localScale = new Vector3(s, s, 1f);
                // The ground reacts to the drop: the shadow tightens and deepens as the
                // piece makes contact.
                float inv = Mathf.Clamp01((s - 1f) / 0.35f);
                // inv is 1 at the starting scale 1.35 and 0 once s reaches 1, so the shadow starts
                // at (8,-14) with alpha 0.25 and ends at its rest values.
                shadow.rectTransform.anchoredPosition = ShadowOffset + new Vector2(6f, -10f) * inv;
                shadow.color = new Color(0, 0, 0, ShadowAlpha - 0.25f * inv);
                yield return null;
            }
            ResetPose();
            // The flash lasts 1.4 times the drop, kept within 0.12 to 0.4 seconds: a 0.2 s drop
            // gives 0.28 s, and a 0.5 s drop is capped at 0.4 s.
            StartFlash(Theme.EdgeColor(p.Owner),
                Mathf.Clamp(duration * 1.4f, 0.12f, 0.4f),
                1.3f);
        }

        static float EaseIn(float k) => k * k;

        /// <summary>Sibling order decides overlap: an animating piece must draw
        /// over the neighbouring cells.</summary>
        void BringToFront()
        {
            var parent = transform.parent;
            if (parent == null) return;
            // Only CellView siblings are counted, so the cell moves to the highest cell slot and
            // the star dots and FX layer created after the cells stay drawn above it. A cell
            // already at or above that slot is left in place.
            int top = -1;
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                if (parent.GetChild(i).GetComponent<CellView>() == null) continue;
                top = i;
                break;
            }
            if (top > transform.GetSiblingIndex()) transform.SetSiblingIndex(top);
        }

        /// <summary>
        /// Half-turn flip: the face changes at the edge-on midpoint, the lift peaks there, and the
        /// flash follows once the stone is at rest. Nothing changes until delay has passed.
        /// </summary>
        public IEnumerator AnimateFlip(Piece p, float delay, float duration,
            float axisDegrees = 0f)
        {
            if (delay > 0) yield return new WaitForSeconds(delay);

            if (!pieceRoot.gameObject.activeSelf)
            {
                // An empty cell has nothing to flip, so it shows the piece at once.
                SetPiece(p);
                yield break;
            }

            // Flat first, then bring to front.
            pieceRoot.localScale = Vector3.one;
            BringToFront();
            int oldOwner = piece.Owner;
            bool swapped = false;
            // A floor of 0.02 s keeps the division below meaningful for zero or negative
            // durations.
            duration = Mathf.Max(0.02f, duration);
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                // Smoothstep over half a turn; the face swaps when edge-on.
                float angle = k * k * (3f - 2f * k) * Mathf.PI;
                // Lift follows sin(kπ): 0 at both ends and 1 at k = 0.5, which is also where
                // smoothstep × π reaches π/2 and the face swaps.
                float peak = Mathf.Sin(k * Mathf.PI);
                if (!swapped && angle >= Mathf.PI * 0.5f)
                {
                    piece.Set(p.Owner, p.CardId);
                    swapped = true;
                }
                // The third argument is the owner of the face turned away: the incoming owner
                // before the swap, the previous owner after it.
                ApplyFlipPose(angle, peak, swapped ? oldOwner : p.Owner, axisDegrees);
                yield return null;
            }
            // Makes sure the final face is the new piece before the rest pose is applied.
            if (!swapped) piece.Set(p.Owner, p.CardId);
            ResetPose();
            // Flip flashes run slightly longer and wider than the drop flash: 1.4 × duration
            // clamped to 0.14–0.45 s, with the ring growing to 1.5×.
            StartFlash(Theme.EdgeColor(p.Owner),
                Mathf.Clamp(duration * 1.4f, 0.14f, 0.45f),
                1.5f);
        }

        /// <summary>Attack nudge toward <paramref name="dir"/>: a small brace back,
        /// a fast thrust, and a decaying recoil back to rest.</summary>
        public void Lunge(Vector2 dir, float duration)
        {
            // An inactive cell cannot run the coroutine and an empty one has
            // nothing to move: skip the FX.
            if (!isActiveAndEnabled || !pieceRoot.gameObject.activeSelf || dir.sqrMagnitude < 1e-4f) return;
            if (lungeRoutine != null) StopCoroutine(lungeRoutine);
            // Restarting stops the old routine mid-motion; the new one restores position, scale,
            // rotation and mood at its end. The direction is normalised and the duration floored
            // at 0.05 s.
            lungeRoutine = StartCoroutine(LungeRoutine(dir.normalized, Mathf.Max(0.05f, duration)));
        }

        IEnumerator LungeRoutine(Vector2 dir, float duration)
        {
            BringToFront();
            // The attacker leans into the move, easing back to rest with the recoil.
            piece.Mood = PortraitMood.Attack;
            // Lean is up to 12° against the sign of dir.x, so a rightward attack (1,0) rotates the
            // piece by -12°, while a vertical one (dir.x = 0) counts as positive and gets -12 ×
            // 0.3 = -3.6°.
            float lean = -Mathf.Sign(dir.x == 0 ? 1 : dir.x)
                       * 12f * Mathf.Clamp01(Mathf.Abs(dir.x) + 0.3f);
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                float off, scale;
                if (k < 0.15f)
                {
                    // Coil: ease out to the peak brace, as if winding up.
                    float p = Mathf.Sin(k / 0.15f * Mathf.PI * 0.5f);
                    off = -5f * p;
                    scale = 1f - 0.05f * p;
                }
                else if (k < 0.35f)
                {
                    // Release: fast thrust toward the target.
                    float e = Mathf.Clamp01((k - 0.15f) / 0.2f);
                    float eased = 1f - (1f - e) * (1f - e);
                    off = Mathf.Lerp(-5f, 16f, eased);
                    scale = Mathf.Lerp(0.95f, 1.15f, eased);
                }
                else
                {
                    // Recoil back to rest with a decaying little bounce.
                    float u = (k - 0.35f) / 0.65f;
                    float ease = (1f - u) * (1f - u);
                    float bounce = Mathf.Cos(u * Mathf.PI * 1.5f);
                    // At u = 1/3 the cosine is 0 and the piece passes rest; at u = 2/3 it is -1,
                    // giving off = 16 × (1/3)² × -1 ≈ -1.8, a small overshoot behind rest before
                    // it settles at 0.
                    off = 16f * ease * bounce;
                    scale = 1f + 0.15f * ease * Mathf.Max(0f, bounce);
                }
                pieceRoot.anchoredPosition = dir * off;
                pieceRoot.localScale = new Vector3(scale, scale, 1f);
                // Rotation scales with the offset: the full lean at the 16-unit thrust peak, and
                // at most 40% of it the other way while braced.
                pieceRoot.localRotation = Quaternion.Euler(0f, 0f, lean * Mathf.Clamp(off / 16f, -0.4f, 1f));
                yield return null;
            }
            pieceRoot.anchoredPosition = Vector2.zero;
            pieceRoot.localScale = Vector3.one;
            pieceRoot.localRotation = Quaternion.identity;
            piece.Mood = PortraitMood.Base;
            lungeRoutine = null;
        }

        /// <summary>Expanding colour ring plus soft glow once a piece settles.
        /// Always restarts, so a fresh event beats a fading one.</summary>
        void StartFlash(Color c, float duration, float maxScale)
        {
            // Coroutines cannot start on an inactive object, so a hidden cell skips the flash.
            if (!isActiveAndEnabled) return;
            EnsureFlash();
            if (flashRoutine != null) StopCoroutine(flashRoutine);
            flashRoutine = StartCoroutine(Flash(c, duration, maxScale));
        }

        void EnsureFlash()
        {
            if (flashRing != null) return;
            // Prefer the board's shared FX layer so the expanding ring can draw
            // over sibling cells.
            var layer = fxLayer != null ? fxLayer : transform;
            // Cells and the FX layer are both placed about the frame's centre, so the cell's
            // anchored position is its centre on the layer; inside the cell the offset is zero.
            var layerOffset = fxLayer != null ? GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
            // The glow is 1.3 times the piece and the ring starts at piece size; Flash then scales
            // both.
            float ps = size * PieceScale;
            flashGlow = UIKit.CreateImage("FlipGlow_" + Pos, layer, new Color(1, 1, 1, 0), Sprites.SoftCircle);
            UIKit.Place(flashGlow.rectTransform, layerOffset, new Vector2(ps * 1.3f, ps * 1.3f));
            flashRing = UIKit.CreateImage("FlipRing_" + Pos, layer, new Color(1, 1, 1, 0), Sprites.Ring);
            UIKit.Place(flashRing.rectTransform, layerOffset, new Vector2(ps, ps));
        }

        /// <summary>
        /// The ring grows from 0.95 to maxScale with an ease-out while its alpha falls linearly
        /// from 0.9; the glow grows from 0.7 to 1.1 and fades quadratically from 0.35. Both end
        /// fully transparent.
        /// </summary>
        IEnumerator Flash(Color c, float duration, float maxScale)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                float eased = 1f - (1f - k) * (1f - k); // ease-out

                flashRing.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.95f, maxScale, eased);
                flashRing.color = Theme.WithAlpha(c, 0.9f * (1f - k));

                flashGlow.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.7f, 1.1f, eased);
                flashGlow.color = Theme.WithAlpha(c, 0.35f * (1f - k) * (1f - k));
                yield return null;
            }
            flashRing.color = new Color(1, 1, 1, 0);
            flashGlow.color = new Color(1, 1, 1, 0);
            flashRoutine = null;
        }

        /// <summary>
        /// One-shot halo on the cell's own glow image: alpha follows sin(kπ), peaking at 0.9
        /// halfway, while the scale grows from 0.7 to 1.2.
        /// </summary>
        public IEnumerator Glow(Color c, float duration)
        {
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                float k = Mathf.Clamp01(t / duration);
                float a = Mathf.Sin(k * Mathf.PI);
                glow.color = Theme.WithAlpha(c, a * 0.9f);
                glow.rectTransform.localScale = Vector3.one * (0.7f + 0.5f * k);
                yield return null;
            }
            glow.color = new Color(1, 1, 1, 0);
        }

        /// <summary>
        /// Pulse phase plus the hint flags written by SetHint; the phase is never reset, so it
        /// carries on across hints.
        /// </summary>
        float _pulse;
        bool _hintOn;
        bool _hintStrong;

        void Update()
        {
            // Faint or hidden hints keep the colour SetHint gave them. The phase advances at 3.2
            // rad/s, about one cycle every 1.96 s, with a swinging between 0 and 1: dot alpha
            // 0.55–0.9, ring alpha 0.35–0.8 and ring scale 0.94–1.02.
            if (!_hintOn || !_hintStrong) return;
            _pulse += Time.deltaTime * 3.2f;
            float a = 0.5f + 0.5f * Mathf.Sin(_pulse);
            hintDot.color = Theme.WithAlpha(Theme.CellHint, 0.55f + 0.35f * a);
            hintRing.color = Theme.WithAlpha(Theme.CellHint, 0.35f + 0.45f * a);
            hintRing.rectTransform.localScale = Vector3.one * (0.94f + 0.08f * a);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that this square's LongPress reports as suppressed is consumed here, so a
            // long press does not also count as a tap; only the left button is reported.
            var lp = GetComponent<LongPress>();
            if (lp != null && lp.TakeClickSuppression()) return;
            if (eventData.button == PointerEventData.InputButton.Left)
                Clicked?.Invoke(Pos);
        }

        public void OnPointerEnter(PointerEventData eventData) => Entered?.Invoke(Pos);
        public void OnPointerExit(PointerEventData eventData) => Exited?.Invoke(Pos);
    }

    /// <summary>Small easing helpers kept together for animation code.</summary>
    public static class MotionEase
    {
        /// <summary>
        /// Ease-out cubic on a clamped input: k = 0.5 gives 1 - 0.5³ = 0.875.
        /// </summary>
        public static float OutCubic(float k)
        {
            k = 1f - Mathf.Clamp01(k);
            return 1f - k * k * k;
        }

        public static float InQuad(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k;
        }

        public static float OutQuad(float k)
        {
            k = Mathf.Clamp01(k);
            return 1f - (1f - k) * (1f - k);
        }

        /// <summary>
        /// Overshoots past 1 before settling: with the default overshoot, k = 0.5 gives about
        /// 1.088, and k = 1 returns exactly 1.
        /// </summary>
        public static float OutBack(float k, float overshoot = 1.70158f)
        {
            k = Mathf.Clamp01(k) - 1f;
            return 1f + k * k * ((overshoot + 1f) * k + overshoot);
        }

        /// <summary>
        /// Smoothstep, the same curve AnimateFlip computes inline.
        /// </summary>
        public static float Smooth(float k)
        {
            k = Mathf.Clamp01(k);
            return k * k * (3f - 2f * k);
        }

        /// <summary>0 before <paramref name="a"/>, 1 after <paramref name="b"/>, linear between.</summary>
        public static float Range(float t, float a, float b) =>
            b <= a ? (t >= b ? 1f : 0f) : Mathf.Clamp01((t - a) / (b - a));
    }
}
