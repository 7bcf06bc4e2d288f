/*
 * Three xUnit tests each build a fresh Game, drive it with text commands, and check its rendered
 * screen text or engine state: boot reaching the main menu, Play Local opening a board, and Quit
 * requesting exit. The using declaration disposes each Game when its test ends.
 */
using UnityEngine;
using Xunit;

namespace Kinectris.Tests
{
    /// <summary>The start: Boot, the main menu, a local match and quitting.</summary>
    public class StartTests
    {
        [Fact]
        public void BootLoadsTheMainMenuOnceTheSingletonsStand()
        {
            using Game game = new Game();
            // Each operand converts to bool through Unity's object conversion, so a null or
            // destroyed singleton fails the test.
            Assert.True(MatchmakingSystem.Singleton && GameLobby.Singleton && ErrorMessage.Singleton && Unity.Netcode.NetworkManager.Singleton);
            Assert.Contains("Menus: MainMenu", game.Screen);
            Assert.Contains("Buttons: Play, Options, Quit", game.Screen);
        }

        [Fact]
        public void PlayLocalShowsTheLoadingBlocksAndOpensTheBoard()
        {
            using Game game = new Game();
            game.Do("click Play", "click Play Local");
            game.WaitFor(() => game.Screen.Contains("[loading screen]"), 5, "the loading screen");
            // The scene is still Main Menu while the loading screen shows.
            Assert.Equal("Main Menu", Game.Scene);
            game.StartLocalMatch();
            string screen = game.Screen;
            Assert.DoesNotContain("[loading screen]", screen);
            Assert.Contains("Side panel: open", screen);
            // The grid, found by its tag, must have stopped animating once StartLocalMatch
            // returns.
            Assert.True(GameObject.FindGameObjectWithTag("Tile Grid").GetComponent<TileGrid>().IsAnimating == false);
            Assert.Contains("Score to Win: 20", screen);
            Assert.Contains("Maximum Turns: 250", screen);
            Assert.Contains("Current Turn Number: 1", screen);
            Assert.Contains("Cursor: Cross Cursor", screen);
            Assert.Contains("35 | . . . . . . .    o o o o o o o", screen);
        }

        [Fact]
        public void TheMainMenusQuitButtonEndsTheGame()
        {
            using Game game = new Game();
            game.Do("click Quit");
            Assert.True(Engine.QuitRequested);
        }
    }
}
