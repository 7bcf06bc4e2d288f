using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Kinectris.Tests
{
    /// <summary>The menus: main menu, options and their saving, pause, the loading screen, the scroll zone.</summary>
    public class MenuTests
    {
        // Play opens the play menu and Back closes it; the background counters spawn and fall.
        [Fact]
        public void PlayOpensThePlayMenuAndTheBackgroundCountersFall()
        {
            using Game game = new Game();
            // The first click opens the play menu on top of the main menu, so the screen lists
            // both.
            game.Do("click Play");
            Assert.Contains("Menus: MainMenu, PlayMenu", game.Screen);
            game.Do("click Back");
            Assert.DoesNotContain("PlayMenu", game.Screen);
            // Only a counter already on screen is followed; its y must be above the screen height
            // for the fall check to mean anything.
            BackgroundCounter counter = Object.FindObjectsByType<BackgroundCounter>(FindObjectsSortMode.InstanceID).First(c => c.IsOnScreen);
            float top = counter.transform.position.y;
            Assert.True(top > UnityEngine.Screen.height);
            // Any fall in these 0.3 s lowers y below the starting height.
            game.Host.Wait(0.3f);
            Assert.True(counter.transform.position.y < top);
            Assert.Contains("counters falling", game.Screen);
        }

        // The SFX slider sets the volume and its label; closing the options saves it, and the next start loads it.
        [Fact]
        public void TheSfxVolumeIsShownSavedAndLoadedAtTheNextStart()
        {
            string prefs;
            using (Game game = new Game())
            {
                game.Do("click Options", "slide SFX Volume: 40");
                // The slider runs in whole percent: 40 on the slider is a volume of 0.4.
                Assert.Equal("40", Game.Text("SFX Volume Value"));
                Assert.Equal(0.4f, OptionsMenu.SFXVolume, 3);
                game.Do("click Close Options");
                Assert.DoesNotContain("OptionsMenu", game.Screen);
                // The saved prefs are kept beyond this game so that the next start can be fed
                // them.
                prefs = System.IO.File.ReadAllText(System.IO.Path.Combine(game.Folder, "prefs.json"));
            }
            // Resetting the static volume makes the next check prove that 0.4 was loaded from the
            // file and not left over.
            OptionsMenu.SFXVolume = 1;
            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, prefs);
            using (Game next = new Game(file))
            {
                Assert.Equal(0.4f, OptionsMenu.SFXVolume, 3);
                next.Do("click Options");
                Assert.Equal(40, GameObject.Find("SFX Volume").GetComponent<Slider>().value);
            }
        }

        // Escape in a match opens the options; Escape again closes them.
        [Fact]
        public void EscapePausesAndResumesAMatch()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            game.Do("key Escape");
            Assert.Contains("Menus: OptionsMenu", game.Screen);
            game.Do("key Escape");
            Assert.DoesNotContain("OptionsMenu", game.Screen);
        }

        // The loading blocks close over the screen before the scene loads, and lift once it has loaded.
        [Fact]
        public void TheLoadingBlocksCloseBeforeALoadAndLiftAfterIt()
        {
            using Game game = new Game();
            game.Do("click Play", "click Play Local");
            LoadingBlock[] blocks = LoadingScreen.Singleton.GetComponentsInChildren<LoadingBlock>();
            Assert.Equal(4, blocks.Length);
            game.WaitFor(() => blocks.All(b => b.InPlace) && LoadingScreen.Singleton.AnimationFinished, 5, "the blocks to close");
            Assert.All(blocks, b => Assert.Equal(0, b.transform.GetChild(0).position.y));
            // The scene is still the main menu here: the load starts only after the blocks have
            // closed.
            Assert.Equal("Main Menu", Game.Scene);
            game.WaitFor(() => Game.Scene == "Kinectris", 5, "the scene to load");
            game.WaitFor(() => LoadingScreen.Singleton.HidingLoadingScreen, 10, "the blocks to lift");
            game.WaitFor(() => !LoadingScreen.Singleton.transform.GetChild(0).gameObject.activeSelf, 5, "the loading screen to close");
            // The blocks' children at y >= 1080 sit above a 1080-high screen.
            Assert.All(blocks, b => Assert.True(b.transform.GetChild(0).position.y >= 1080));
        }

        // The mouse wheel scrolls the statistics only while the pointer is over them, within their bounds.
        [Fact]
        public void TheMouseWheelScrollsTheStatisticsOverTheirZone()
        {
            using Game game = new Game();
            game.StartLocalMatch();
            Scrollbar scrollbar = GameObject.Find("Statistics Scroll Zone").GetComponent<Scrollbar>();
            Transform list = GameObject.Find("Statistics List").transform;
            float top = list.localPosition.y;
            // A size of 0.5 gives two pages, so each wheel notch moves the value by 0.5 and the
            // list by 100.
            Assert.Equal(0.5f, scrollbar.size);
            // The pointer is not over the zone yet, so the wheel is ignored.
            game.Do("scroll -1");
            Assert.Equal(0, scrollbar.value);
            game.Do("hover Statistics Scroll Zone", "scroll -1");
            Assert.Equal(0.5f, scrollbar.value);
            // The trailing newline pins the shown value to exactly 0.5.
            Assert.Contains("Statistics Scroll Zone scrollbar: 0.5\n", game.Screen);
            Assert.Equal(top + 100, list.localPosition.y, 3);
            // The first notch reaches 1 and the second is clamped there, so the list stops at top
            // + 200.
            game.Do("scroll -1", "scroll -1");
            Assert.Equal(1, scrollbar.value);
            Assert.Equal(top + 200, list.localPosition.y, 3);
            game.Do("unhover Statistics Scroll Zone", "scroll 1");
            Assert.Equal(1, scrollbar.value);
        }

        // A sub-menu opens its closed parent, and closing a menu closes its open sub-menu.
        [Fact]
        public void MenusOpenTheirParentsAndCloseTheirSubMenus()
        {
            using Game game = new Game();
            // Inactive objects are included because a closed menu's object is inactive.
            LobbyMenu lobby = Object.FindAnyObjectByType<LobbyMenu>(FindObjectsInactive.Include);
            lobby.Open();
            Assert.Contains("Menus: MainMenu, PlayMenu, LobbyMenu", game.Screen);
            game.Do("click Back");
            // The newline proves MainMenu is now the last open menu.
            Assert.Contains("Menus: MainMenu\n", game.Screen);
        }
    }
}
