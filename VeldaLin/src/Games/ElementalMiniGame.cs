/*
 * Runs a timed match-three game on an 8 by 8 board of six element kinds, with no drawing and no
 * clock of its own. StartGame, Select or TrySwap, TogglePause and EndGame change state directly.
 * The caller feeds elapsed time to Advance, which counts down the current phase and steps through
 * Ready, Start, Playing, Resolving, LevelUp and NoMoreMoves. A valid swap marks matches into the
 * shared matches array, and each Resolving timeout removes them, drops the columns, refills the
 * top and checks for cascades. Cells and Matches are read-only views over the live arrays, so
 * readers see every change at once.
 */
using System;
using System.Collections.Generic;

namespace VeldaLin.Games
{
    /// <summary>Local three-in-a-row activity state; it has no network dependencies.</summary>
    public sealed class ElementalMiniGame
    {
        public const int Size = 8;
        public const int ElementCount = 6;

        /// <summary>
        /// Passing a seeded Random makes boards and refills repeat from run to run.
        /// </summary>
        private readonly Random random;
        /// <summary>
        /// Time left in a timed phase; Playing counts down RemainingMilliseconds instead.
        /// </summary>
        private double phaseMilliseconds;
        /// <summary>
        /// Counts the waves resolved since the last successful swap; on the 256th cascade the board
        /// is regenerated.
        /// </summary>
        private int cascadeCount;
        private readonly int[] cells = new int[Size * Size];
        /// <summary>
        /// Match mask from the last FindMatches on cells; ResolveWave removes exactly the marked
        /// cells.
        /// </summary>
        private readonly bool[] matches = new bool[Size * Size];

        /// <summary>Selected cell index, or -1 when no cell is selected.</summary>
        public int SelectedIndex { get; private set; } = -1;

        public ElementalMiniGame(Random? random = null)
        {
            this.random = random ?? new Random();
            Cells = Array.AsReadOnly(cells);
            Matches = Array.AsReadOnly(matches);
        }

        public IReadOnlyList<int> Cells { get; }
        public IReadOnlyList<bool> Matches { get; }
        public MiniGamePhase Phase { get; private set; }
        public bool IsPaused { get; private set; }
        public int Level { get; private set; }
        public long Score { get; private set; }
        public long TargetScore { get; private set; }
        public double RemainingMilliseconds { get; private set; }
        public double TimeLimitMilliseconds => GetTimeLimit(Level);
        public double PhaseMillisecondsRemaining => phaseMilliseconds;
        public bool IsActive => Phase is not MiniGamePhase.Idle and not MiniGamePhase.GameOver and
            not MiniGamePhase.TimeOut;
        public bool CanSelect => Phase == MiniGamePhase.Playing && !IsPaused;

        /// <summary>
        /// Level 1 gets 20000 ms, dropping by 2000 per level to 4000 at level 9, then 3000 at level
        /// 10 and 2000 above that. Level 0 and negative levels get 20000.
        /// </summary>
        public static int GetTimeLimit(int level) =>
            level switch { > 0 and <= 9 => 22000 - level * 2000, 10 => 3000, > 10 => 2000, _ => 20000 };

        /// <summary>
        /// Resets the run and enters Ready for one second. The board itself is made later, when
        /// Start times out and BeginLevel runs.
        /// </summary>
        public void StartGame()
        {
            Level = 0;
            Score = TargetScore = 0L;
            RemainingMilliseconds = 0.0;
            IsPaused = false;
            SelectedIndex = -1;
            Array.Clear(matches, 0, matches.Length);
            SetPhase(MiniGamePhase.Ready, 1000.0);
        }

        public void EndGame()
        {
            IsPaused = false;
            SelectedIndex = -1;
            RemainingMilliseconds = 0.0;
            Array.Clear(matches, 0, matches.Length);
            SetPhase(MiniGamePhase.GameOver);
        }

        public void TogglePause()
        {
            // Only Playing and Resolving can be paused; the other timed phases keep running.
            if (Phase is MiniGamePhase.Playing or MiniGamePhase.Resolving) IsPaused = !IsPaused;
        }

        /// <summary>Selects a cell. Two selected cells must be orthogonally adjacent.</summary>
        public bool Select(int index)
        {
            // Returns true only when a second, adjacent cell completes a scoring swap. Choosing
            // the selected cell again clears the selection. A second cell that is not adjacent, or
            // does not score, also clears it and returns false.
            if (!CanSelect || index < 0 || index >= cells.Length) return false;
            if (SelectedIndex == index) { SelectedIndex = -1; return false; }

            if (SelectedIndex < 0) { SelectedIndex = index; return false; }

            int first = SelectedIndex;
            SelectedIndex = -1;
            return TrySwap(first, index);
        }

        /// <summary>Swaps two adjacent cells; invalid and non-scoring swaps are rolled back.</summary>
        public bool TrySwap(int first, int second)
        {
            // The swap is tried in place and undone when FindMatches finds nothing, so a failed
            // swap leaves the board unchanged. On success, matches keeps the marked cells for
            // ResolveWave, which runs after 300 ms.
            if (!CanSelect || !AreAdjacent(first, second)) return false;

            Swap(first, second);
            if (FindMatches(cells, matches) == 0)
            {
                Swap(first, second);
                return false;
            }

            SelectedIndex = -1;
            cascadeCount = 0;
            SetPhase(MiniGamePhase.Resolving, 300.0);
            return true;
        }

        /// <summary>
        /// Row distance and column distance must add up to 1. Cells 9 and 10 are neighbours; cells
        /// 7 and 8 are not, because 7 ends row 0 and 8 starts row 1.
        /// </summary>
        public static bool AreAdjacent(int first, int second) =>
            first >= 0 && second >= 0 && first < Size * Size && second < Size * Size &&
            Math.Abs(first / Size - second / Size) + Math.Abs(first % Size - second % Size) == 1;

        /// <summary>
        /// Spends elapsed time across as many phase ends as it covers, up to 512 transitions.
        /// Leftover time passes on to the next phase: a Start phase ending 200 ms into a 500 ms
        /// call leaves 300 ms to come off the new level's clock.
        /// </summary>
        public void Advance(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(elapsed));
            if (IsPaused || !IsActive) return;

            double remaining = elapsed.TotalMilliseconds;
            const int maximumTransitions = 512;
            for (int transition = 0; transition < maximumTransitions && remaining > 0.0 && IsActive; transition++)
            {
                if (Phase == MiniGamePhase.Playing)
                {
                    // Playing takes all of the remaining time in one step and always ends the
                    // loop.
                    RemainingMilliseconds = Math.Max(0.0, RemainingMilliseconds - remaining);
                    if (RemainingMilliseconds <= 0.0)
                    {
                        SelectedIndex = -1;
                        SetPhase(MiniGamePhase.TimeOut);
                    }
                    break;
                }

                double consumed = Math.Min(remaining, phaseMilliseconds);
                phaseMilliseconds -= consumed;
                remaining -= consumed;
                if (phaseMilliseconds > 0.0) break;

                switch (Phase)
                {
                    case MiniGamePhase.Ready:
                        SetPhase(MiniGamePhase.Start, 1000.0);
                        break;
                    case MiniGamePhase.Start:
                        BeginLevel();
                        break;
                    case MiniGamePhase.Resolving:
                        ResolveWave();
                        break;
                    case MiniGamePhase.LevelUp:
                        SetPhase(MiniGamePhase.Ready, 1000.0);
                        break;
                    case MiniGamePhase.NoMoreMoves:
                        GenerateBoard();
                        SetPhase(MiniGamePhase.Playing);
                        break;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Tries every right and every down neighbour swap, which covers each adjacent pair exactly
        /// once. The scratch mask leaves matches untouched.
        /// </summary>
        public bool HasLegalMove()
        {
            bool[] scratch = new bool[cells.Length];
            for (int index = 0; index < cells.Length; index++)
            {
                if (index % Size < Size - 1 && WouldMatch(index, index + 1, scratch)) return true;
                if (index / Size < Size - 1 && WouldMatch(index, index + Size, scratch)) return true;
            }
            return false;
        }

        private bool WouldMatch(int first, int second, bool[] probe)
        {
            Swap(first, second);
            bool result = FindMatches(cells, probe) != 0;
            Swap(first, second);
            return result;
        }

        private void BeginLevel()
        {
            ++Level;
            // Targets add up over the run while Score carries over: 300 for level 1, 900 for level
            // 2, 1800 for level 3.
            TargetScore += 300L * Level;
            GenerateBoard();
            RemainingMilliseconds = GetTimeLimit(Level);
            SetPhase(MiniGamePhase.Playing);
        }

        /// <summary>
        /// Each of up to 128 attempts fills the board left to right and top to bottom. Every cell
        /// avoids any colour that would complete a run of three with the two cells to its left or
        /// the two above, so a fresh board starts with no matches. The first attempt that has a
        /// legal move is kept.
        /// </summary>
        private void GenerateBoard()
        {
            for (int attempt = 0; attempt < 128; attempt++)
            {
                for (int index = 0; index < cells.Length; index++)
                {
                    int avoidedColumn = index % Size >= 2 && cells[index - 1] == cells[index - 2]
                        ? cells[index - 1] : -1;
                    int avoidedRow = index / Size >= 2 && cells[index - Size] == cells[index - 2 * Size]
                        ? cells[index - Size] : -1;

                    // Counts the allowed colours. If the two left cells are both 2 and the two
                    // above are both 4, four colours remain and pick is 0 to 3; when both checks
                    // ban the same colour, it is subtracted only once.
                    int allowedCount = ElementCount - (avoidedColumn >= 0 ? 1 : 0)
                        - (avoidedRow >= 0 && avoidedRow != avoidedColumn ? 1 : 0);
                    int pick = random.Next(allowedCount);
                    for (int colour = 0; colour < ElementCount; colour++)
                    {
                        if (colour == avoidedColumn || colour == avoidedRow) continue;
                        if (pick-- == 0)
                        {
                            cells[index] = colour;
                            break;
                        }
                    }
                }

                if (HasLegalMove())
                {
                    Array.Clear(matches, 0, matches.Length);
                    return;
                }
            }

            // Fallback when no attempt had a move. The diagonal pattern has no runs; setting cells
            // 0, 1, 2 and Size + 1 means that swapping cells 1 and Size + 1 lines up three zeros
            // in the top row.
            for (int index = 0; index < cells.Length; index++)
                cells[index] = (index / Size + index % Size) % ElementCount;

            cells[0] = 0;
            cells[1] = 1;
            cells[2] = 0;
            cells[Size + 1] = 0;
            Array.Clear(matches, 0, matches.Length);
        }

        private void ResolveWave()
        {
            int removed = 0;
            for (int index = 0; index < matches.Length; index++) if (matches[index]) ++removed;

            // Points grow with the number of cleared cells: 3 cells give 10, 4 give 14 and 5 give
            // 20.
            Score += (long)removed * (removed - 3) + 10L;
            // Each column is compacted from the bottom up, so unmarked cells fall onto the cleared
            // ones. The emptied top cells get random colours, which may form new matches.
            for (int column = 0; column < Size; column++)
            {
                int destination = Size - 1;
                for (int row = Size - 1; row >= 0; row--)
                {
                    int source = row * Size + column;
                    if (!matches[source]) cells[destination-- * Size + column] = cells[source];
                }

                while (destination >= 0) cells[destination-- * Size + column] = random.Next(ElementCount);
            }
            // Every wave resets the clock to the level's full time limit.
            RemainingMilliseconds = GetTimeLimit(Level);

            // A refill that matches scores 10 more and resolves again after 300 ms. On the 256th
            // such cascade the board is regenerated and the wave ends instead.
            if (FindMatches(cells, matches) > 0)
            {
                Score += 10L;
                if (++cascadeCount < 256)
                {
                    SetPhase(MiniGamePhase.Resolving, 300.0);
                    return;
                }

                GenerateBoard();
            }

            // Reaching the target wins the level even when no move is left. Otherwise, a board
            // without moves is replaced after the one-second NoMoreMoves pause.
            if (Score >= TargetScore)
                SetPhase(MiniGamePhase.LevelUp, 500.0);
            else if (!HasLegalMove())
                SetPhase(MiniGamePhase.NoMoreMoves, 1000.0);
            else
                SetPhase(MiniGamePhase.Playing);
        }

        /// <summary>Marks horizontal and vertical matches of three or more and returns the cell count.</summary>
        public static int FindMatches(IReadOnlyList<int> board, bool[] result)
        {
            // Throws for a null board or mask, or for any size other than 64.
            if (board == null || board.Count != Size * Size)
                throw new ArgumentException("An 8 by 8 board is required.", nameof(board));
            if (result == null || result.Length != Size * Size)
                throw new ArgumentException("An 8 by 8 match mask is required.", nameof(result));

            Array.Clear(result, 0, result.Length);
            // Each cell is tested as the middle of a row triple and a column triple, so runs of
            // four or five are marked by overlapping triples.
            for (int index = 0; index < board.Count; index++)
            {
                if (index % Size > 0 && index % Size < Size - 1 &&
                    board[index - 1] == board[index] && board[index + 1] == board[index])
                    result[index - 1] = result[index] = result[index + 1] = true;

                if (index / Size > 0 && index / Size < Size - 1 &&
                    board[index - Size] == board[index] && board[index + Size] == board[index])
                    result[index - Size] = result[index] = result[index + Size] = true;
            }

            // The result counts marked cells, not matches, so a cell shared by a row and a column
            // counts only once.
            int count = 0;
            foreach (bool mark in result) if (mark) ++count;
            return count;
        }

        private void Swap(int first, int second)
        {
            int value = cells[first];
            cells[first] = cells[second];
            cells[second] = value;
        }

        /// <summary>
        /// Every phase change resets the phase timer; phases without a timer get 0.
        /// </summary>
        private void SetPhase(MiniGamePhase phase, double milliseconds = 0.0)
        {
            Phase = phase;
            phaseMilliseconds = milliseconds;
        }
    }
}
