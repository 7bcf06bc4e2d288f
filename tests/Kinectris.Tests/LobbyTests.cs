using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Unity.Services.Authentication;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Xunit;

namespace Kinectris.Tests
{
    /// <summary>The online lobby and the error message: create, host, search, join, ready and leave.</summary>
    public class LobbyTests
    {
        /// <summary>
        /// Both messages come from the password checks shared by hosting and joining, so the host
        /// and join tests compare against the same text.
        /// </summary>
        private const string TooShort = "The password is too short. The minimum length is: 8 characters.";
        private const string Invalid = "The password is invalid. Lowercase or uppercase letters, and digits are all valid.";

        // Play Online signs the player in and opens the lobby menu with its search bar.
        [Fact]
        public void PlayOnlineSignsInAndOpensTheLobbyMenu()
        {
            using Game game = new Game();
            game.Do("click Play");
            // Play alone neither opens the lobby menu nor signs in, so the player id stays empty
            // until Play Online.
            Assert.DoesNotContain("LobbyMenu", game.Screen);
            Assert.Equal("", MatchmakingSystem.Singleton.PlayerId);
            game.Do("click Play Online");
            game.WaitFor(() => game.Screen.Contains("LobbyMenu"), 5, "the lobby menu");
            Assert.False(string.IsNullOrEmpty(MatchmakingSystem.Singleton.PlayerId));
            // The matchmaking system's id must be the one the authentication service signed in
            // with, since lobby player entries are compared against it.
            Assert.Equal(AuthenticationService.Instance.PlayerId, MatchmakingSystem.Singleton.PlayerId);
            // EndsWith because the menu's own buttons, such as Back, come before the lobby ones.
            Assert.EndsWith("Create, Search", Buttons(game));
            Assert.Contains("Lobby Name field: \"\"", game.Screen);
        }

        // Create refuses an empty name and one of 21 characters, and opens the host settings for one of 20.
        [Fact]
        public void CreateChecksTheNameBeforeOpeningTheHostSettings()
        {
            using Game game = new Game();
            Online(game);
            game.Do("click Create");
            Assert.Equal("Cannot create a lobby without a name.", Error());
            // 21 characters is one over the 20-character limit; 20 is the largest name accepted.
            game.Do("click Close Error", "type Lobby Name: " + new string('n', 21), "click Create");
            Assert.Equal("The lobby name is too long. The maximum length is: 20 characters.", Error());
            // A refused name must not advance to the host settings.
            Assert.DoesNotContain("Confirm Hosting", Buttons(game));
            game.Do("click Close Error", "type Lobby Name: " + new string('n', 20), "click Create");
            Assert.Null(Error());
            Assert.Contains("Lobby Name Setting: " + new string('n', 20), game.Screen);
            Assert.EndsWith("Back, Confirm Hosting, Cancel Hosting", Buttons(game));
        }

        // Confirm refuses a password of 7 characters; with 8 the lobby is hosted and its details show it.
        [Fact]
        public void ConfirmHostingChecksThePasswordAndShowsTheHostedLobby()
        {
            using Game game = new Game();
            Online(game);
            // 7 characters is one under the 8-character minimum.
            game.Do("type Lobby Name: Alpha Lobby", "click Create", "type Host Password: 1234567", "click Confirm Hosting");
            Assert.Equal(TooShort, Error());
            // A refused password creates no lobby and leaves Confirm Hosting on screen for another
            // try.
            Assert.Null(GameLobby.Singleton.ConnectedLobby);
            Assert.Contains("Confirm Hosting", Buttons(game));
            game.Do("click Close Error", "type Host Password: 12345678", "click Confirm Hosting");
            game.WaitFor(() => GameLobby.Singleton.ConnectedLobby != null, 5, "the lobby");
            string screen = game.Screen;
            string me = MatchmakingSystem.Singleton.PlayerId;
            // The field text carries its own "Name: " label, so the label shows twice on the
            // screen line.
            Assert.Contains("Connected Lobby Name: Name: Alpha Lobby", screen);
            Assert.Contains("Connected Lobby Password: Password: 12345678", screen);
            Assert.Contains("Player 1 Name: " + me, screen);
            Assert.Contains("Player 1 Icon: lit Host Icon", screen);
            Assert.DoesNotContain("Player 2 Name", screen);
            Assert.EndsWith("Back, Ready, Leave", Buttons(game));
            Lobby stored = Stored(GameLobby.Singleton.ConnectedLobby.Id);
            // The stored lobby carries the game version "3370"; the version tests build their
            // other lobbies relative to this value.
            Assert.Equal(("Alpha Lobby", true, me, "3370"), (stored.Name, stored.HasPassword, stored.HostId, stored.Data["Game Version"].Value));
            Assert.Equal(new[] { me }, stored.Players.Select(p => p.Id));

            // A second matchmaking system, as a scene that holds one brings, is destroyed and leaves the hosted session running.
            new UnityEngine.GameObject("MatchmakingSystem").AddComponent<MatchmakingSystem>();
            // One frame lets the duplicate run its startup before the hosted session is checked.
            game.Host.Frame();
            Assert.True(Unity.Netcode.NetworkManager.Singleton.IsHost && MatchmakingSystem.IsOnline);
        }

        // A name that another lobby uses, in any case, is refused, and Confirm waits out its cooldown.
        [Fact]
        public void ANameInUseIsRefused()
        {
            using Game game = new Game();
            Online(game);
            OtherLobby("Taken Name", "3370");
            // Lower case against "Taken Name": the in-use check ignores case.
            game.Do("type Lobby Name: taken name", "click Create", "click Confirm Hosting");
            game.WaitFor(() => Error() != null, 5, "the error");
            Assert.Equal("The name is being used by another lobby. Please enter a different lobby name.", Error());
            Assert.Null(GameLobby.Singleton.ConnectedLobby);
            // Only the other lobby is in the store, so the refused name created nothing.
            Assert.Single(AllLobbies());
            // After a refused attempt Confirm Hosting is disabled for a cooldown; the test allows
            // it 5 seconds to come back.
            Assert.Contains("Confirm Hosting (disabled)", Buttons(game));
            game.WaitFor(() => !Buttons(game).Contains("(disabled)"), 5, "the cooldown");
        }

        // Search, in another copy of the game, finds the lobby by part of its name; a name matching nothing finds none.
        [Fact]
        public void SearchFindsAnotherCopysLobbyByPartOfItsName()
        {
            using Game game = new Game();
            // Null before the try, so End in finally copes with the other copy failing to start.
            Process other = null;
            try
            {
                other = OtherCopy(game, "Kinectris Night", "password123");
                Online(game);
                // Upper case "NIGHT" finds "Kinectris Night": search matches part of the name and
                // ignores case.
                Search(game, "NIGHT");
                string screen = game.Screen;
                Assert.Contains("Lobby Result 1 Name: Kinectris Night", screen);
                // Lobbies hold 2 players; only the other copy's host is in it.
                Assert.Contains("Lobby Result 1 Players: 1/2", screen);
                Assert.Contains("Lobby Result 1 Id: " + AllLobbies().Single().Id, screen);
                // A lobby with a password shows the lit lock icon.
                Assert.Contains("Lobby Result 1 Lock Icon: lit Locked", screen);
                Assert.DoesNotContain("Lobby Result 2", screen);
                Search(game, "Morning");
                Assert.Contains("Search Results Message: No lobbies were found", game.Screen);
                Assert.DoesNotContain("Lobby Result 1", game.Screen);
            }
            finally
            {
                End(other);
            }
        }

        // Joining with a wrong password fails and brings the search back; the right one shows both players.
        [Fact]
        public void JoiningNeedsTheRightPasswordAndShowsBothPlayers()
        {
            using Game game = new Game();
            Process other = null;
            try
            {
                other = OtherCopy(game, "Join Me", "password123");
                Lobby lobby = AllLobbies().Single();
                Online(game);
                Search(game, "Join");
                game.Do("click Lobby Result 1", "type Join Password: password999", "click Join");
                // Both conditions matter: the join must have finished, and the results must be
                // back on screen.
                game.WaitFor(() => !GameLobby.Singleton.JoiningInProgress && game.Screen.Contains("Lobby Result 1 Name: Join Me"), 5, "the search to come back");
                Assert.Null(GameLobby.Singleton.ConnectedLobby);
                // A wrong password leaves the stored lobby with its host alone.
                Assert.Single(Stored(lobby.Id).Players);
                Assert.Contains("Lobby Result 1, Join", Buttons(game));
                Assert.Contains("Create, Search", Buttons(game));
                game.Do("type Join Password: password123", "click Join");
                game.WaitFor(() => GameLobby.Singleton.ConnectedLobby != null, 5, "the join");
                string screen = game.Screen;
                string me = MatchmakingSystem.Singleton.PlayerId;
                Assert.Contains("Connected Lobby Name: Name: Join Me", screen);
                // The host is always listed as Player 1 and the joiner as Player 2.
                Assert.Contains("Player 1 Name: " + lobby.HostId, screen);
                Assert.Contains("Player 2 Name: " + me, screen);
                Assert.Contains("Player 2 Icon: lit Joiner Icon", screen);
                Assert.DoesNotContain("Lobby Result 1", screen);
                Assert.Equal(new[] { lobby.HostId, me }, Stored(lobby.Id).Players.Select(p => p.Id));
            }
            finally
            {
                End(other);
            }
        }

        // Ready ticks and unticks the joiner's toggle; Leave takes the joiner out of the lobby, which stays.
        [Fact]
        public void AJoinerReadiesAndLeaves()
        {
            using Game game = new Game();
            Process other = null;
            try
            {
                // An empty password hosts an open lobby, so Join can enter without one.
                other = OtherCopy(game, "Ready Room", "");
                Lobby lobby = AllLobbies().Single();
                Online(game);
                Join(game, "Ready Room");
                game.Do("click Ready");
                Assert.Contains("[x] Player 2 Ready", game.Screen);
                Assert.True(GameLobby.Singleton.IsReady);
                game.Do("click Ready");
                Assert.Contains("[ ] Player 2 Ready", game.Screen);
                // The pause lets the leave request finish before the store is read.
                game.Do("click Leave", "wait 0.2");
                Assert.Null(GameLobby.Singleton.ConnectedLobby);
                // Leaving also takes the joiner offline.
                Assert.False(MatchmakingSystem.IsOnline);
                // A joiner leaving removes only that player; the lobby stays with its host.
                Assert.Equal(new[] { lobby.HostId }, Stored(lobby.Id).Players.Select(p => p.Id));
                Assert.DoesNotContain("Connected Lobby Name", game.Screen);
                Assert.Contains("Back, Create, Search", Buttons(game));
            }
            finally
            {
                End(other);
            }
        }

        // The host leaving deletes the lobby, ends the ready state and frees the name; closing the play menu leaves too.
        [Fact]
        public void TheHostLeavingDeletesTheLobby()
        {
            using Game game = new Game();
            Online(game);
            Host(game, "Leaving Host", "");
            string id = GameLobby.Singleton.ConnectedLobby.Id;
            game.Do("click Ready");
            Assert.Contains("[x] Player 1 Ready", game.Screen);
            game.Do("click Leave", "wait 0.2");
            // When the host leaves, the lobby is deleted from the store, not only left.
            Assert.Null(Stored(id));
            Assert.Empty(AllLobbies());
            Assert.False(MatchmakingSystem.IsOnline || MatchmakingSystem.IsHostClient);
            Assert.DoesNotContain("Connected Lobby Name", game.Screen);
            Assert.EndsWith("Create, Search", Buttons(game));
            // Hosting the same name again with no error shows the name was freed.
            Host(game, "Leaving Host", "");
            Assert.Null(Error());
            game.Do("click Ready");
            Assert.Contains("[x] Player 1 Ready", game.Screen);
            // Back from the lobby leaves it as well, deleting the hosted lobby.
            game.Do("click Back", "wait 0.2");
            Assert.Empty(AllLobbies());
            Assert.Null(GameLobby.Singleton.ConnectedLobby);
        }

        // The error overlay shows its message over the menu, and its close button hides it.
        [Fact]
        public void TheErrorMessageShowsAndCloses()
        {
            using Game game = new Game();
            Online(game);
            Assert.Null(Error());
            game.Do("click Search");
            Assert.Equal("Cannot search for a lobby without a name.", Error());
            Assert.Contains("Close Error", Buttons(game));
            game.Do("click Close Error");
            Assert.Null(Error());
            Assert.DoesNotContain("Close Error", Buttons(game));
        }

        // Names and passwords are trimmed of spaces: blank ones are refused, padded ones kept, and no password hosts an open lobby.
        [Fact]
        public void NamesAndPasswordsAreTrimmed()
        {
            using Game game = new Game();
            Online(game);
            // Field sets the raw text, because typed commands would trim the spaces away.
            Field("Lobby Name", "   ");
            game.Do("click Create");
            Assert.Equal("Cannot create a lobby without a name.", Error());
            // 24 characters raw, 20 once trimmed, so the name is within the limit only because of
            // the trim.
            Field("Lobby Name", "  " + new string('p', 20) + "  ");
            game.Do("click Close Error", "click Create");
            Assert.Equal(new string('p', 20), Game.Text("Lobby Name Setting"));
            // A password of spaces only is refused as invalid, while an empty one (below) hosts an
            // open lobby.
            Field("Host Password", "   ");
            game.Do("click Confirm Hosting");
            Assert.Equal(Invalid, Error());
            Field("Host Password", "");
            game.Do("click Close Error", "click Confirm Hosting");
            game.WaitFor(() => GameLobby.Singleton.ConnectedLobby != null, 5, "the lobby");
            // The password line shows its label with nothing after it for an open lobby.
            Assert.Equal("Password: ", Game.Text("Connected Lobby Password"));
            Lobby stored = Stored(GameLobby.Singleton.ConnectedLobby.Id);
            Assert.Equal((new string('p', 20), false), (stored.Name, stored.HasPassword));
        }

        // Search leaves out lobbies of another game version and lobbies marked for deletion; a newer version says so.
        [Fact]
        public void SearchLeavesOutOtherVersionsAndLobbiesMarkedForDeletion()
        {
            using Game game = new Game();
            Online(game);
            // "3370" matches the running game's version; "3369" is older and is left out without a
            // message.
            OtherLobby("Versions A", "3370");
            OtherLobby("Versions B", "3369");
            // A lobby marked for deletion is left out even with a matching version.
            OtherLobby("Versions C", "3370", marked: true);
            Search(game, "Versions");
            Assert.Contains("Lobby Result 1 Name: Versions A", game.Screen);
            Assert.DoesNotContain("Lobby Result 2", game.Screen);
            Assert.Null(Error());
            // A newer version is still left out of the results but raises the update message.
            OtherLobby("Newer", "3371");
            Search(game, "Newer");
            Assert.Contains("Search Results Message: No lobbies were found", game.Screen);
            Assert.Equal("Lobbies were found that are running on a newer version of the game. Please update the game at: game-updates.example/4-in-a-row.", Error());
        }

        // A locked lobby is not joined without its password, and a short or blank one is refused before asking the store.
        [Fact]
        public void JoiningALockedLobbyWithoutItsPasswordFails()
        {
            using Game game = new Game();
            Process other = null;
            try
            {
                other = OtherCopy(game, "Locked", "password123");
                Lobby lobby = AllLobbies().Single();
                Online(game);
                Search(game, "Locked");
                // Joining a locked lobby with no password fails silently, with no error message,
                // and returns to the results.
                game.Do("click Lobby Result 1", "click Join");
                game.WaitFor(() => !GameLobby.Singleton.JoiningInProgress && Buttons(game).EndsWith("Lobby Result 1, Join"), 5, "the search to come back");
                Assert.Null(Error());
                // "passwor" is 7 characters, refused as too short before the store is asked.
                game.Do("type Join Password: passwor", "click Join");
                Assert.Equal(TooShort, Error());
                // Four spaces give the invalid message, not the too-short one.
                Field("Join Password", "    ");
                game.Do("click Join");
                Assert.Equal(Invalid, Error());
                Assert.Contains("Lobby Result 1 Name: Locked", game.Screen);
                Assert.Null(GameLobby.Singleton.ConnectedLobby);
                Assert.Single(Stored(lobby.Id).Players);
            }
            finally
            {
                End(other);
            }
        }

        // The lobby's number conversions: digits, a decimal point, and a character that is not a digit.
        [Fact]
        public void TheLobbysConversionsReadDigits()
        {
            using Game game = new Game();
            GameLobby lobby = GameLobby.Singleton;
            Assert.Equal(new[] { 0, 5, 9 }, new[] { '0', '5', '9' }.Select(lobby.ConvertCharToInt));
            // Non-digits do not throw; they return the enum's codes instead of a digit value.
            Assert.Equal((int)GameLobby.CharConversionCodes.DecimalPoint, lobby.ConvertCharToInt('.'));
            Assert.Equal((int)GameLobby.CharConversionCodes.InvalidCharacter, lobby.ConvertCharToInt('x'));
            Assert.Equal(3370, lobby.ConvertStringToInt("3370"));
            // One non-digit makes the whole conversion -1.
            Assert.Equal(-1, lobby.ConvertStringToInt("33x0"));
            // Compared to 4 decimal places, since 12.25 is built from digits as a float.
            Assert.Equal(12.25f, lobby.ConvertStringToFloat("12.25"), 4);
            Assert.Equal(7f, lobby.ConvertStringToFloat("7"));
            // A non-digit after the point also gives -1.
            Assert.Equal(-1f, lobby.ConvertStringToFloat("1.2x"));
        }

        // A statistic keeps its values and the indexes of the best ones: highest, lowest, a tie, no comparison, and an index past the end.
        [Fact]
        public void AStatisticMarksItsBestValues()
        {
            using Game game = new Game();
            Assert.Equal(new[] { 1 }, Best(GameOverMenu.MatchStatistic.ComparisonMode.Highest, 3, 5, 4));
            Assert.Equal(new[] { 0 }, Best(GameOverMenu.MatchStatistic.ComparisonMode.Lowest, 3, 5, 4));
            // Ties keep every best index, in ascending order: 5, 4, 5 gives 0 and 2.
            Assert.Equal(new[] { 0, 2 }, Best(GameOverMenu.MatchStatistic.ComparisonMode.Highest, 5, 4, 5));
            Assert.Equal(new[] { 1, 2 }, Best(GameOverMenu.MatchStatistic.ComparisonMode.Lowest, 3, 2, 2));
            GameOverMenu.MatchStatistic none = Statistic(GameOverMenu.MatchStatistic.ComparisonMode.None, 2);
            none.bestValueIndexes.Add(1);
            // With no comparison, SetValue stores the value and leaves the best indexes as they
            // were.
            none.SetValue(0, 9);
            // Index 2 is past the end of a 2-value statistic: nothing is stored and nothing
            // throws, leaving 9, 0.
            none.SetValue(2, 7);
            Assert.Equal(new[] { 9, 0 }, none.statisticValues);
            Assert.Equal(new[] { 1 }, none.bestValueIndexes);
        }

        // Plays Play and Play Online, and waits for the lobby menu.
        private static void Online(Game game)
        {
            game.Do("click Play", "click Play Online");
            game.WaitFor(() => game.Screen.Contains("LobbyMenu"), 5, "the lobby menu");
        }

        // Hosts a lobby through the menu.
        private static void Host(Game game, string name, string password)
        {
            game.Do("type Lobby Name: " + name, "click Create", "type Host Password: " + password, "click Confirm Hosting");
            game.WaitFor(() => GameLobby.Singleton.ConnectedLobby != null, 5, "the lobby");
        }

        // Searches once the search button takes clicks, and waits for the results.
        private static void Search(Game game, string name)
        {
            // Search has a cooldown, so a test that searches twice waits for the button to take
            // clicks again.
            game.WaitFor(() => !Buttons(game).Contains("Search (disabled)"), 5, "the search cooldown");
            game.Do("type Lobby Name: " + name, "click Search");
            // A search ends with either a first result or the results message.
            game.WaitFor(() => game.Screen.Contains("Lobby Result 1 Name") || game.Screen.Contains("Search Results Message"), 5, "the search");
        }

        // Searches and joins the first lobby found, without a password.
        private static void Join(Game game, string name)
        {
            Search(game, name);
            game.Do("click Lobby Result 1", "click Join");
            game.WaitFor(() => GameLobby.Singleton.ConnectedLobby != null, 5, "the join");
        }

        // Types into an input field as a player would, spaces included (typed commands trim them).
        private static void Field(string name, string text) => UnityEngine.GameObject.Find(name).GetComponent<TMPro.TMP_InputField>().text = text;

        // The open error message, or null.
        private static string Error() => Game.Text("Error Message Text");

        // The screen's line of buttons.
        private static string Buttons(Game game) => game.Screen.Split('\n').First(line => line.StartsWith("Buttons:")).TrimEnd();

        // The store's lobby, or null.
        private static Lobby Stored(string id) => LobbyService.Instance.GetLobbyAsync(id).Result;

        // Every lobby in the store.
        private static List<Lobby> AllLobbies() => LobbyService.Instance.QueryLobbiesAsync().Result.Results;

        // A lobby put in the store as another copy would, with its game version and deletion mark.
        private static void OtherLobby(string name, string version, bool marked = false)
        {
            // The same key hosted lobbies write, so the version filter applies to these lobbies
            // too.
            Dictionary<string, DataObject> data = new Dictionary<string, DataObject> { { "Game Version", new DataObject(DataObject.VisibilityOptions.Public, version) } };
            if (marked)
            {
                // The mark is stored as bool.TrueString ("True").
                data.Add("Marked for Deletion", new DataObject(DataObject.VisibilityOptions.Public, bool.TrueString));
            }
            // Room for 2 players, like a lobby hosted through the menu.
            _ = LobbyService.Instance.CreateLobbyAsync(name, 2, new CreateLobbyOptions { Data = data }).Result;
        }

        // Starts a second copy of the game that hosts a lobby for 20 seconds, and waits until it shows the hosted lobby.
        private static Process OtherCopy(Game game, string name, string password)
        {
            string commands = Path.Combine(game.Folder, "other.txt");
            // "show" prints the screen, which the output handler watches for the hosted lobby;
            // "wait 20" keeps the lobby up for 20 seconds, so a test using it must finish within
            // that.
            File.WriteAllLines(commands, new[] { "wait 1", "click Play", "click Play Online", "wait 0.3", "type Lobby Name: " + name, "click Create", "type Host Password: " + password, "click Confirm Hosting", "wait 0.2", "show", "wait 20", "click Leave", "wait 1" });
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Kinectris.Example.dll"));
            start.ArgumentList.Add(commands);
            // The same store file lets both copies see the same lobbies; a separate prefs file
            // keeps their saved settings apart.
            start.Environment["KINECTRIS_LOBBY_STORE"] = Path.Combine(game.Folder, "lobbies.json");
            start.Environment["KINECTRIS_PREFS"] = Path.Combine(game.Folder, "other-prefs.json");
            ManualResetEventSlim hosted = new ManualResetEventSlim();
            Process other = Process.Start(start);
            other.OutputDataReceived += (sender, line) =>
            {
                // Data is null when the stream closes.
                if (line.Data != null && line.Data.Contains("Connected Lobby Name: Name: " + name))
                {
                    hosted.Set();
                }
            };
            // Reading starts only after the handler is attached; earlier output waits in the pipe.
            other.BeginOutputReadLine();
            game.WaitFor(() => hosted.IsSet, 20, "the other copy's lobby");
            return other;
        }

        // Ends the other copy.
        private static void End(Process other)
        {
            if (other == null)
            {
                return;
            }
            if (!other.HasExited)
            {
                // Kill(true) ends the copy's child processes too.
                other.Kill(true);
            }
            // Waits for exit so a killed copy is gone before the next test starts.
            other.WaitForExit();
            other.Dispose();
        }

        // A statistic of as many players as values, set in order, and the indexes of its best values.
        private static int[] Best(GameOverMenu.MatchStatistic.ComparisonMode mode, params int[] values)
        {
            GameOverMenu.MatchStatistic statistic = Statistic(mode, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                statistic.SetValue(i, values[i]);
            }
            // Indexes as the statistic keeps them after every value is set.
            return statistic.bestValueIndexes.ToArray();
        }

        // An empty statistic.
        private static GameOverMenu.MatchStatistic Statistic(GameOverMenu.MatchStatistic.ComparisonMode mode, int players) =>
            new GameOverMenu.MatchStatistic { statisticValues = new int[players], bestValueIndexes = new List<int>(), comparisonMode = mode };
    }
}
