/*
 * Plays ElementalMiniGame through its public methods with a seeded Random, so each board repeats,
 * and advances time by hand with Advance instead of sleeping. The tests follow the phases from
 * Idle through Ready, Start, Playing, Resolving and LevelUp to TimeOut and GameOver. They check
 * the pause, selection and swap rules, how each wave scores and how kept cells fall. The static
 * helpers for time limits, adjacency and match finding are tested directly.
 */
using System;
using System.Linq;
using VeldaLin.Games;
using Xunit;

namespace VeldaLin.Tests.Maps
{
    public class ElementalMiniGameTests
    {
        const int Size = ElementalMiniGame.Size;

        /// <summary>
        /// The game moves only when Advance is called, so these tests decide exactly how much time
        /// passes.
        /// </summary>
        static void Wait(ElementalMiniGame game, double ms) => game.Advance(TimeSpan.FromMilliseconds(ms));

        // Picks two cells as a player would until a pair scores.
        static bool SwapAny(ElementalMiniGame game)
        {
            // Each cell is tried with its right neighbour and the one below, and indexes past the
            // board are skipped; a row's last cell paired with the next row's first is rejected by
            // the game.
            for (int i = 0; i < Size * Size; i++)
                foreach (int j in new[] { i + 1, i + Size }.Where(j => j < Size * Size))
                {
                    game.Select(i);
                    if (game.Select(j)) return true;       // a miss clears the choice
                }
            // False means no adjacent pair on this board scores.
            return false;
        }

        /// <summary>
        /// Counts the cells in any current line of three or more, marking into a fresh array.
        /// </summary>
        static int Marked(ElementalMiniGame game) => ElementalMiniGame.FindMatches(game.Cells, new bool[Size * Size]);

        [Fact]
        public void AStartedGameTakesSwapsResolvesThemAndTimesOut()
        {
            var game = new ElementalMiniGame(new Random(7));
            Wait(game, 5000);
            Assert.Equal((MiniGamePhase.Idle, false), (game.Phase, game.IsActive));

            game.StartGame();
            game.TogglePause();                                 // only Playing and Resolving pause
            Wait(game, 1500);
            // Ready takes 1000 ms, so 1500 ms in, Start has 500 ms left.
            Assert.Equal((MiniGamePhase.Start, 500d, false), (game.Phase, game.PhaseMillisecondsRemaining, game.IsPaused));
            Wait(game, 600);                                    // 100 ms are left for the level's clock
            // Level 1's limit is 20000 ms, so 19900 remain; its target is 300.
            Assert.Equal((MiniGamePhase.Playing, 1, 300L, 19900d), (game.Phase, game.Level, game.TargetScore, game.RemainingMilliseconds));
            // The new board holds no line yet but has a swap that scores.
            Assert.True(Marked(game) == 0 && game.HasLegalMove());

            var before = game.Cells.ToArray();
            game.Select(0);
            game.Select(0);                                     // the same cell again clears the choice
            Assert.Equal(-1, game.SelectedIndex);
            game.Select(0);
            // Size + 1 is diagonally below cell 0; the failed swap clears the selection and leaves
            // the cells as they were.
            Assert.False(game.Select(Size + 1));                // diagonal: not a swap
            Assert.Equal(-1, game.SelectedIndex);
            Assert.Equal(before, game.Cells);

            Assert.True(SwapAny(game));
            Assert.Equal(MiniGamePhase.Resolving, game.Phase);
            // The scoring swap marks at least three cells for this wave.
            Assert.True(game.Matches.Count(m => m) >= 3);
            game.TogglePause();
            Wait(game, 1000);
            // While paused, 1000 ms leave the 300 ms Resolving timer untouched.
            Assert.Equal((MiniGamePhase.Resolving, 300d), (game.Phase, game.PhaseMillisecondsRemaining));
            game.TogglePause();
            while (game.Phase != MiniGamePhase.Playing) Wait(game, 300);
            // One wave of three scores 10.
            Assert.True(game.Score >= 10);

            // 25 s is past the 20 s limit, so the game times out and stops taking selections.
            Wait(game, 25000);
            Assert.Equal((MiniGamePhase.TimeOut, false, 0d), (game.Phase, game.IsActive, game.RemainingMilliseconds));
            Assert.False(game.Select(0));
            // EndGame moves a timed-out game to GameOver.
            game.EndGame();
            Assert.Equal(MiniGamePhase.GameOver, game.Phase);
        }

        [Fact]
        public void WavesScoreDropTheColumnsAndCascadeUntilTheLevelIsWon()
        {
            // The final assert needs a cascade, which this seed produces.
            var game = new ElementalMiniGame(new Random(3));
            game.StartGame();
            // 2000 ms cover Ready and Start.
            Wait(game, 2000);
            bool cascaded = false;
            while (game.Phase != MiniGamePhase.LevelUp)
            {
                if (game.Phase == MiniGamePhase.Playing)
                {
                    Assert.Equal(0, Marked(game));
                    Assert.True(SwapAny(game));
                }
                else if (game.Phase == MiniGamePhase.Resolving)
                {
                    // Copies are taken before the wave resolves so the columns can be compared
                    // afterwards.
                    int[] cells = game.Cells.ToArray();
                    bool[] marks = game.Matches.ToArray();
                    int n = marks.Count(m => m);
                    long score = game.Score;
                    Wait(game, 300);
                    bool again = game.Phase == MiniGamePhase.Resolving;
                    cascaded |= again;
                    // 3 cells give 10, 4 give 14, 5 give 20; a refill that matches adds 10.
                    Assert.Equal(n * (n - 3) + 10 + (again ? 10 : 0), game.Score - score);
                    // Every scoring wave resets the level clock to the full limit.
                    Assert.Equal(game.TimeLimitMilliseconds, game.RemainingMilliseconds);
                    for (int c = 0; c < Size; c++)
                    {
                        // The unmarked cells of column c, read top to bottom and then reversed so
                        // the bottom one comes first.
                        var kept = Enumerable.Range(0, Size).Select(r => r * Size + c).Where(i => !marks[i]).Select(i => cells[i]).Reverse();
                        var bottom = Enumerable.Range(0, Size).Reverse().Select(r => game.Cells[r * Size + c]).Take(kept.Count());
                        // Kept cells must fill the bottom of their column in the same order, with
                        // new cells only above them.
                        Assert.Equal(kept, bottom);
                    }
                }
                else Wait(game, game.PhaseMillisecondsRemaining);
            }
            Assert.True(cascaded);

            long won = game.Score;
            Wait(game, 2800);                                   // LevelUp 500, Ready 1000, Start 1000, then 300 of play
            // Level 2 aims at 900 and allows 18000 ms, less the 300 ms played; the score carries
            // over.
            Assert.Equal((MiniGamePhase.Playing, 2, 900L, 17700d, won), (game.Phase, game.Level, game.TargetScore, game.RemainingMilliseconds, game.Score));
        }

        [Fact]
        public void TimeLimitsAdjacencyAndMatchCounting()
        {
            // Levels below 1 get level 1's 20000 ms, and the limit falls to 2000 ms at level 11.
            Assert.Equal(new[] { 20000, 20000, 18000, 4000, 3000, 2000 },
                new[] { -1, 0, 2, 9, 10, 11 }.Select(ElementalMiniGame.GetTimeLimit));
            // 7 and 8 are consecutive indexes across a row break, 0 and 9 are diagonal and 64 is
            // off the board, so those three pairs fail.
            Assert.Equal(new[] { true, true, false, false, false },
                new[] { (9, 10), (0, 8), (7, 8), (0, 9), (63, 64) }.Select(p => ElementalMiniGame.AreAdjacent(p.Item1, p.Item2)));

            // A row of four and a column of three share cell 10: six cells, the shared one once.
            int[] board = Enumerable.Range(0, 64).Select(i => (i / Size + i % Size) % 5 + 1).ToArray();
            foreach (int i in new[] { 9, 10, 11, 12, 2, 18 }) board[i] = 0;
            var marks = new bool[64];
            Assert.Equal(6, ElementalMiniGame.FindMatches(board, marks));
            // Cell 13 keeps its element, so the row stops at 12.
            Assert.True(marks[2] && marks[12] && !marks[13]);
            // A board or mark array that is not 64 cells long is rejected.
            Assert.Throws<ArgumentException>(() => ElementalMiniGame.FindMatches(board[..63], marks));
            Assert.Throws<ArgumentException>(() => ElementalMiniGame.FindMatches(board, new bool[8]));
        }
    }
}
