using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace Kinectris.Tests
{
    /// <summary>A local match: turns, hover, scoring, blocking, game over, restart and the side panel.</summary>
    public class MatchTests
    {
        // Cross's four lines in a full match: across, then three columns; Circle never lines up four.
        private static readonly int[] FullMatch = { 35, 28, 36, 29, 37, 30, 38, 31, 41, 39, 34, 32, 27, 40, 20, 33, 23, 24, 16, 26, 9, 19, 2, 12, 21, 22, 14, 13, 7, 6, 0 };

        // A click on a bottom cell places the player's counter and passes the turn; a cell over a gap takes nothing.
        [Fact]
        public void TurnsPlaceCountersWhereTheyCanRestAndPassTheTurn()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // 28 sits above 35 and takes no counter until 35 is filled.
            Assert.False(Game.Playable(28));
            game.Play(35);
            Assert.Contains("35 | X . . . . . .    . o o o o o o", game.Screen);
            Assert.Equal("Circle", Game.Manager.WhoseTurnIsIt.Name);
            Assert.Equal("2", Game.Text("Current Turn Number"));
            Assert.Equal("Circle Cursor", Cursor.Texture.name);
            Assert.True(Game.Playable(28));
            // Cell 21 is two above 35 with 28 still empty, so the click places nothing and the
            // turn stays 2.
            game.Do("click Cell 21", "wait 0.2");
            Assert.Null(Game.CounterAt(21));
            Assert.Equal(2, Game.Manager.Turn);
        }

        // Hovering a cell shows its coordinates, and its counter's name, type, weight and owner.
        [Fact]
        public void HoverShowsTheCellAndItsCounter()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Play(35);
            game.Do("hover Cell 35");
            // Coordinates are column and row counted from 1: cell 35 is row index 5, column index
            // 0, shown as "1, 6"; cell 22 is row index 3, column index 1, shown as "2, 4".
            Assert.Equal("1, 6", Game.Text("Tile Coordinates"));
            Assert.Equal("Name: Cross", Game.Text("Counter Name"));
            Assert.Equal("Type: Player", Game.Text("Counter Type"));
            Assert.Equal("Weight: 1", Game.Text("Counter Weight"));
            Assert.Equal("Owner: Cross", Game.Text("Counter Owner"));
            // A player counter has no tethered line.
            Assert.Null(Game.Text("Counter Tethered"));
            game.Do("unhover Cell 35", "hover Cell 22");
            Assert.Equal("2, 4", Game.Text("Tile Coordinates"));
            Assert.Null(Game.Text("Counter Name"));
        }

        // Four in a row scores 4 plus the streak, highlights the line and greys every player counter.
        [Theory]
        [InlineData(new[] { 35, 28, 36, 29, 37, 30, 38 }, new[] { 35, 36, 37, 38 })]
        [InlineData(new[] { 35, 36, 28, 37, 21, 38, 14 }, new[] { 35, 28, 21, 14 })]
        [InlineData(new[] { 35, 36, 29, 37, 38, 30, 23, 31, 39, 24, 17 }, new[] { 35, 29, 23, 17 })]
        public void AFourInARowScoresAndGreysThePlayerCounters(int[] moves, int[] line)
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Play(moves);
            Assert.Equal(4, Game.Manager.Cross.Score.Value);
            Assert.Equal(0, Game.Manager.Circle.Score.Value);
            Assert.Equal("Score Streak: +1", Game.Text("Cross Score Streak"));
            // Cells are read in index order, so the expected line is sorted to match.
            Assert.Equal(line.OrderBy(i => i), Game.Manager.Cells.Where(c => c.Counter && c.Counter.IsScoring.Value).Select(c => c.Index));
            // Every counter on the board, Circle's as well, is greyed after a score.
            Assert.All(moves, i => Assert.False(Game.CounterAt(i).IsActive.Value));
            Assert.Equal("Circle", Game.Manager.WhoseTurnIsIt.Name);
            Assert.Equal("Circle Cursor", Cursor.Texture.name);
        }

        // A counter that caps the opponent's line of three scores 1 plus the block streak.
        [Fact]
        public void CappingALineOfThreeScoresABlock()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // Cross stacks 35, 28, 21 in the first column; Circle's 14 caps the line of three.
            game.Play(35, 36, 28, 37, 21, 14);
            Assert.Equal(1, Game.Manager.Circle.Score.Value);
            Assert.Equal(0, Game.Manager.Cross.Score.Value);
            Assert.Equal("Block Streak: +1", Game.Text("Circle Block Streak"));
        }

        // At 20 points the match ends: winner, statistics with the best in yellow, group borders; closing restarts it.
        [Fact]
        public void AMatchEndsAtTwentyPointsAndRestarts()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // 31 moves; Cross ends on 22, past the 20 needed to win.
            game.Play(FullMatch);
            Assert.True(Game.Manager.GameOver);
            Assert.Equal(22, Game.Manager.Cross.Score.Value);
            Assert.Equal("Cross Wins!", Game.Text("Outcome"));
            // Red for a Cross win; a draw shows white.
            Assert.Equal(Color.red, GameObject.Find("Foreground").GetComponent<UnityEngine.UI.Image>().color);
            string screen = game.Screen;
            Assert.Contains("Score Cross: 22 (yellow)", screen);
            Assert.Contains("Score Circle: 0", screen);
            Assert.Contains("Longest Line Cross: 4 (yellow)", screen);
            Assert.Contains("Turns: 31", screen);
            Assert.Contains("Group borders:", screen);

            // Closing the statistics restarts the match rather than leaving it.
            game.Do("click Close Statistics", "wait 0.2");
            Assert.False(Game.Manager.GameOver);
            Assert.Equal(1, Game.Manager.Turn);
            Assert.Equal(0, Game.Manager.Cross.Score.Value);
            Assert.Equal("Score Streak: +0", Game.Text("Cross Score Streak"));
            Assert.DoesNotContain("Group borders:", game.Screen);
            Assert.All(Enumerable.Range(0, 42), i => Assert.Null(Game.CounterAt(i)));
            Assert.All(Enumerable.Range(35, 7), i => Assert.True(Game.Playable(i)));
            game.Play(35);
            // Cross opens the restarted match, so its X is the first mark on the bottom row.
            Assert.Equal("X", game.Screen.Split('\n').First(l => l.Contains("35 |")).Substring(7, 1));
        }

        // The turn limit ends the match, and equal scores are a draw.
        [Fact]
        public void TheTurnLimitEndsTheMatchInADraw()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            // Reflection sets the turn to 250 so the next move meets the turn limit with both
            // scores at 0.
            typeof(GameManager).GetProperty(nameof(GameManager.Turn)).SetValue(Game.Manager, 250);
            game.Play(35);
            Assert.True(Game.Manager.GameOver);
            Assert.Equal("Draw", Game.Text("Outcome"));
            Assert.Equal(Color.white, GameObject.Find("Foreground").GetComponent<UnityEngine.UI.Image>().color);
        }

        // The side panel's Restart clears the board mid-match, Main Menu goes back through the loading screen, Quit ends the game.
        [Fact]
        public void TheSidePanelRestartsLeavesAndQuits()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Play(35, 36, 28);
            game.Do("click Restart", "wait 0.2");
            Assert.All(Enumerable.Range(0, 42), i => Assert.Null(Game.CounterAt(i)));
            Assert.All(Enumerable.Range(35, 7), i => Assert.True(Game.Playable(i)));
            Assert.Equal("Cross", Game.Manager.WhoseTurnIsIt.Name);

            game.Do("click Main Menu");
            // Main Menu passes through the loading screen before the scene changes.
            game.WaitFor(() => game.Screen.Contains("[loading screen]"), 5, "the loading screen");
            game.WaitFor(() => Game.Scene == "Main Menu" && !LoadingScreen.Singleton.IsLoading, 15, "the main menu");
            Assert.Contains("Menus: MainMenu", game.Screen);

            game.StartLocalMatch();
            game.Do("click Quit");
            // Quit only records the request, so the test process keeps running.
            Assert.True(Engine.QuitRequested);
        }
    }
}
