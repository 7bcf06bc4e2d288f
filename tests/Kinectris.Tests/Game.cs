using System;
using System.IO;
using System.Linq;
using Kinectris.Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kinectris.Tests
{
    /// <summary>The game as the program starts it, from the Boot scene, with its own settings and lobby files.</summary>
    public sealed class Game : IDisposable
    {
        public Host Host { get; }
        public string Folder { get; }

        // Boots the game as a fresh program would (no singletons from an earlier game) and waits for the main menu.
        public Game(string prefs = null)
        {
            // Each game gets its own temporary folder, so its settings and lobby store are never
            // shared with another test.
            Folder = Directory.CreateTempSubdirectory("kinectris-").FullName;
            Environment.SetEnvironmentVariable("KINECTRIS_PREFS", prefs ?? Path.Combine(Folder, "prefs.json"));
            Environment.SetEnvironmentVariable("KINECTRIS_LOBBY_STORE", Path.Combine(Folder, "lobbies.json"));
            // Each of these types needs a static Singleton property with a setter. If one is
            // missing, GetProperty gives null and the test fails here.
            foreach (System.Type type in new[] { typeof(MatchmakingSystem), typeof(GameLobby), typeof(ErrorMessage), typeof(LoadingScreen) })
            {
                type.GetProperty("Singleton").SetValue(null, null);
            }
            Host = Host.Start(TextWriter.Null, 2f);
            Assert.True(Host.WaitUntil(() => Scene == "Main Menu", 10), "the main menu did not load");
        }

        /// <summary>The active scene's name.</summary>
        public static string Scene => SceneManager.GetActiveScene().name;

        /// <summary>The match's game manager.</summary>
        public static GameManager Manager => UnityEngine.Object.FindAnyObjectByType<GameManager>();

        /// <summary>What the player sees.</summary>
        public string Screen => Host.Show();

        /// <summary>Runs a command.</summary>
        public void Do(params string[] commands)
        {
            foreach (string command in commands)
            {
                Host.Execute(command);
            }
        }

        /// <summary>Runs frames until the condition holds.</summary>
        public void WaitFor(Func<bool> condition, float seconds = 15, string what = "the condition")
        {
            Assert.True(Host.WaitUntil(condition, seconds), $"timed out waiting for {what}");
        }

        /// <summary>Play, then Play Local: waits until the board is open and the loading screen gone.</summary>
        public void StartLocalMatch()
        {
            Do("click Play", "click Play Local");
            // Waits until loading is fully over and the side panel is open, not just until the
            // scene changes.
            WaitFor(() => Scene == "Kinectris" && LoadingScreen.Singleton.FinishedLoading && !LoadingScreen.Singleton.IsLoading && !LoadingScreen.Singleton.HidingLoadingScreen
                && GameObject.FindGameObjectWithTag("Side Panel").GetComponent<Animator>().GetBool("Open"), 20, "the match to start");
            Host.Wait(0.1f);
        }

        /// <summary>Clicks cells; after each, waits until the turn passes (or the match ends).</summary>
        public void Play(params int[] cells)
        {
            foreach (int cell in cells)
            {
                // The turn is taken before the click, so the wait can see it change. GameOver also
                // ends the wait, for a move that ends the match.
                int turn = Manager.Turn;
                Do($"click Cell {cell}");
                WaitFor(() => Manager.Turn != turn || Manager.GameOver, 20, $"the turn after cell {cell}");
            }
        }

        /// <summary>The text of an active object.</summary>
        public static string Text(string name) => GameObject.Find(name)?.GetComponent<TMPro.TMP_Text>()?.text ?? GameObject.Find(name)?.GetComponent<UnityEngine.UI.Text>()?.text;

        /// <summary>The counter on a cell.</summary>
        public static Counter CounterAt(int cell) => Manager.Cells[cell].Counter;

        /// <summary>Whether a cell can be played: interactable and white.</summary>
        public static bool Playable(int cell) => Manager.Cells[cell].GetComponent<UnityEngine.UI.Button>().interactable && Manager.Cells[cell].GetComponent<UnityEngine.UI.Image>().color == Color.white;

        // Ends the game's objects.
        public void Dispose()
        {
            Engine.Reset();
            // An IOException while deleting is ignored, and the folder is then left in the temp
            // folder.
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
