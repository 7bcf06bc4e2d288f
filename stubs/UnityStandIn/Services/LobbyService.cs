// Plain stand-in for the Unity Lobby package (com.unity.services.lobby), not the real one.
// Lobbies live in one JSON file on this machine (see LocalStore); every call reads it fresh and returns fresh copies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Creates, finds, joins and changes lobbies for the signed-in player.
    /// </summary>
    public class LobbyService
    {
        // Results a query returns at most.
        private const int MaximumQueryResults = 100;

        // Alphabet of the generated lobby ids.
        private const string IdCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// The one service of this process.
        /// </summary>
        public static LobbyService Instance { get; } = new LobbyService();

        // The caller: the signed-in player, or "" before sign-in.
        private static string CurrentPlayerId => AuthenticationService.Instance.PlayerId ?? "";

        /// <summary>
        /// Creates a lobby hosted by the current player, who is its first member.
        /// </summary>
        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = null)
        {
            string playerId = CurrentPlayerId;
            DateTime now = DateTime.UtcNow;
            var lobby = new StoredLobby
            {
                Id = RandomNumberGenerator.GetString(IdCharacters, 22),
                Name = lobbyName,
                MaxPlayers = maxPlayers,
                IsPrivate = options?.IsPrivate ?? false,
                HostId = playerId,
                Players = new List<StoredPlayer> { new StoredPlayer { Id = playerId } },
                Data = new Dictionary<string, StoredData>(),
                Created = now,
                LastUpdated = now
            };
            lobby.PasswordHash = string.IsNullOrEmpty(options?.Password) ? null : HashPassword(lobby.Id, options.Password);
            MergeLobbyData(lobby.Data, options?.Data);

            Lobby created = LocalStore.Use(true, store =>
            {
                store.Lobbies.Add(lobby);
                return ToLobby(lobby, playerId);
            });
            return Task.FromResult(created);
        }

        /// <summary>
        /// Finds public lobbies that meet every filter, sorted by the orders, at most Count of them.
        /// </summary>
        public Task<QueryResponse> QueryLobbiesAsync(QueryLobbiesOptions options = null)
        {
            string playerId = CurrentPlayerId;
            List<Lobby> results = LocalStore.Use(false, store =>
            {
                IEnumerable<StoredLobby> found = store.Lobbies.Where(lobby => !lobby.IsPrivate);

                foreach (QueryFilter filter in options?.Filters ?? new List<QueryFilter>())
                {
                    if (filter != null)
                    {
                        found = found.Where(lobby => Matches(lobby, filter)).ToList();
                    }
                }

                IOrderedEnumerable<StoredLobby> sorted = null;

                foreach (QueryOrder order in options?.Order ?? new List<QueryOrder>())
                {
                    if (order == null)
                    {
                        continue;
                    }

                    Func<StoredLobby, object> key = lobby => SortKey(lobby, order.Field);
                    IComparer<object> comparer = Comparer<object>.Create(CompareKeys);

                    if (sorted == null)
                    {
                        sorted = order.Asc ? found.OrderBy(key, comparer) : found.OrderByDescending(key, comparer);
                    }
                    else
                    {
                        sorted = order.Asc ? sorted.ThenBy(key, comparer) : sorted.ThenByDescending(key, comparer);
                    }
                }

                int count = options == null || options.Count <= 0 ? MaximumQueryResults : Math.Min(options.Count, MaximumQueryResults);
                return (sorted ?? found).Take(count).Select(lobby => ToLobby(lobby, playerId)).ToList();
            });
            return Task.FromResult(new QueryResponse { Results = results });
        }

        /// <summary>
        /// Adds the current player to the lobby; null when it is missing, full, or the password is wrong.
        /// </summary>
        public Task<Lobby> JoinLobbyByIdAsync(string lobbyId, JoinLobbyByIdOptions options = null)
        {
            string playerId = CurrentPlayerId;
            Lobby joined = LocalStore.Use(true, store =>
            {
                StoredLobby lobby = Find(store, lobbyId);

                if (lobby == null)
                {
                    return null;
                }

                if (FindPlayer(lobby, playerId) != null)
                {
                    return ToLobby(lobby, playerId);
                }

                if (lobby.Players.Count >= lobby.MaxPlayers)
                {
                    return null;
                }

                if (lobby.PasswordHash != null && (options?.Password == null || HashPassword(lobby.Id, options.Password) != lobby.PasswordHash))
                {
                    return null;
                }

                lobby.Players.Add(new StoredPlayer { Id = playerId });
                lobby.LastUpdated = DateTime.UtcNow;
                return ToLobby(lobby, playerId);
            });
            return Task.FromResult(joined);
        }

        /// <summary>
        /// The lobby as it is now, or null when it is missing.
        /// </summary>
        public Task<Lobby> GetLobbyAsync(string lobbyId)
        {
            string playerId = CurrentPlayerId;
            Lobby lobby = LocalStore.Use(false, store =>
            {
                StoredLobby found = Find(store, lobbyId);
                return found == null ? null : ToLobby(found, playerId);
            });
            return Task.FromResult(lobby);
        }

        /// <summary>
        /// Sets the given lobby data keys (a null value removes its key); null when the lobby is missing.
        /// </summary>
        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options)
        {
            string playerId = CurrentPlayerId;
            Lobby updated = LocalStore.Use(true, store =>
            {
                StoredLobby lobby = Find(store, lobbyId);

                if (lobby == null)
                {
                    return null;
                }

                MergeLobbyData(lobby.Data, options?.Data);
                lobby.LastUpdated = DateTime.UtcNow;
                return ToLobby(lobby, playerId);
            });
            return Task.FromResult(updated);
        }

        /// <summary>
        /// Sets the given data keys of one member (a null value removes its key); null when the lobby or member is missing.
        /// </summary>
        public Task<Lobby> UpdatePlayerAsync(string lobbyId, string playerId, UpdatePlayerOptions options)
        {
            string callerId = CurrentPlayerId;
            Lobby updated = LocalStore.Use(true, store =>
            {
                StoredLobby lobby = Find(store, lobbyId);
                StoredPlayer player = lobby == null ? null : FindPlayer(lobby, playerId);

                if (player == null)
                {
                    return null;
                }

                player.Data ??= new Dictionary<string, StoredData>();

                foreach (KeyValuePair<string, PlayerDataObject> entry in options?.Data ?? new Dictionary<string, PlayerDataObject>())
                {
                    if (entry.Value == null)
                    {
                        player.Data.Remove(entry.Key);
                    }
                    else
                    {
                        player.Data[entry.Key] = new StoredData { Visibility = (int)entry.Value.Visibility, Value = entry.Value.Value };
                    }
                }

                lobby.LastUpdated = DateTime.UtcNow;
                return ToLobby(lobby, callerId);
            });
            return Task.FromResult(updated);
        }

        /// <summary>
        /// Takes a member out of the lobby; the lobby stays.
        /// </summary>
        public Task RemovePlayerAsync(string lobbyId, string playerId)
        {
            LocalStore.Use(true, store =>
            {
                StoredLobby lobby = Find(store, lobbyId);

                if (lobby != null && lobby.Players.RemoveAll(player => player.Id == playerId) > 0)
                {
                    lobby.LastUpdated = DateTime.UtcNow;
                }

                return 0;
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletes the lobby.
        /// </summary>
        public Task DeleteLobbyAsync(string lobbyId)
        {
            LocalStore.Use(true, store => store.Lobbies.RemoveAll(lobby => lobby.Id == lobbyId));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Tells the service the lobby's host is still there.
        /// </summary>
        public Task SendHeartbeatPingAsync(string lobbyId)
        {
            LocalStore.Use(true, store =>
            {
                StoredLobby lobby = Find(store, lobbyId);

                if (lobby != null)
                {
                    lobby.LastUpdated = DateTime.UtcNow;
                }

                return 0;
            });
            return Task.CompletedTask;
        }

        // The stored lobby with this id, or null; fills in lists an edited file may lack.
        private static StoredLobby Find(StoreContents store, string lobbyId)
        {
            StoredLobby lobby = store.Lobbies.FirstOrDefault(candidate => candidate != null && candidate.Id == lobbyId);

            if (lobby != null)
            {
                lobby.Players ??= new List<StoredPlayer>();
                lobby.Data ??= new Dictionary<string, StoredData>();
            }

            return lobby;
        }

        // The lobby's member with this id, or null.
        private static StoredPlayer FindPlayer(StoredLobby lobby, string playerId)
        {
            return lobby.Players.FirstOrDefault(player => player != null && player.Id == playerId);
        }

        // Sets lobby data keys; a null value removes its key.
        private static void MergeLobbyData(Dictionary<string, StoredData> target, Dictionary<string, DataObject> changes)
        {
            foreach (KeyValuePair<string, DataObject> entry in changes ?? new Dictionary<string, DataObject>())
            {
                if (entry.Value == null)
                {
                    target.Remove(entry.Key);
                }
                else
                {
                    target[entry.Key] = new StoredData { Visibility = (int)entry.Value.Visibility, Value = entry.Value.Value };
                }
            }
        }

        // Hash kept instead of the password, so it is never readable again.
        private static string HashPassword(string lobbyId, string password)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lobbyId + "\n" + password)));
        }

        // True when the lobby meets the filter; text compares ignore case, numbers compare as numbers.
        private static bool Matches(StoredLobby lobby, QueryFilter filter)
        {
            string text = filter.Field switch
            {
                QueryFilter.FieldOptions.MaxPlayers => lobby.MaxPlayers.ToString(CultureInfo.InvariantCulture),
                QueryFilter.FieldOptions.AvailableSlots => (lobby.MaxPlayers - lobby.Players.Count).ToString(CultureInfo.InvariantCulture),
                _ => lobby.Name ?? ""
            };
            string wanted = filter.Value ?? "";

            if (filter.Op == QueryFilter.OpOptions.CONTAINS)
            {
                return text.Contains(wanted, StringComparison.OrdinalIgnoreCase);
            }

            int comparison = filter.Field != QueryFilter.FieldOptions.Name && int.TryParse(wanted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? int.Parse(text, CultureInfo.InvariantCulture).CompareTo(number)
                : string.Compare(text, wanted, StringComparison.OrdinalIgnoreCase);

            return filter.Op switch
            {
                QueryFilter.OpOptions.EQ => comparison == 0,
                QueryFilter.OpOptions.NE => comparison != 0,
                QueryFilter.OpOptions.LT => comparison < 0,
                QueryFilter.OpOptions.LE => comparison <= 0,
                QueryFilter.OpOptions.GT => comparison > 0,
                _ => comparison >= 0
            };
        }

        // The value a lobby is sorted on for this field.
        private static object SortKey(StoredLobby lobby, QueryOrder.FieldOptions field)
        {
            return field switch
            {
                QueryOrder.FieldOptions.MaxPlayers => lobby.MaxPlayers,
                QueryOrder.FieldOptions.AvailableSlots => lobby.MaxPlayers - lobby.Players.Count,
                QueryOrder.FieldOptions.Created => lobby.Created,
                QueryOrder.FieldOptions.LastUpdated => lobby.LastUpdated,
                _ => lobby.Name ?? ""
            };
        }

        // Compares two sort keys; names ignore case.
        private static int CompareKeys(object left, object right)
        {
            if (left is string leftText && right is string rightText)
            {
                return string.Compare(leftText, rightText, StringComparison.OrdinalIgnoreCase);
            }

            return Comparer<object>.Default.Compare(left, right);
        }

        // A fresh public copy of the lobby holding only the data this caller may see.
        private static Lobby ToLobby(StoredLobby stored, string callerId)
        {
            stored.Players ??= new List<StoredPlayer>();
            stored.Data ??= new Dictionary<string, StoredData>();
            bool isMember = stored.Players.Any(player => player != null && player.Id == callerId);
            bool isHost = stored.HostId == callerId;
            var lobby = new Lobby
            {
                Id = stored.Id,
                Name = stored.Name,
                MaxPlayers = stored.MaxPlayers,
                HostId = stored.HostId,
                HasPassword = stored.PasswordHash != null,
                Created = stored.Created,
                LastUpdated = stored.LastUpdated
            };

            foreach (KeyValuePair<string, StoredData> entry in stored.Data)
            {
                var visibility = (DataObject.VisibilityOptions)(entry.Value?.Visibility ?? 0);

                if (entry.Value != null && CanSee((int)visibility, isMember, isHost))
                {
                    lobby.Data[entry.Key] = new DataObject(visibility, entry.Value.Value);
                }
            }

            foreach (StoredPlayer storedPlayer in stored.Players.Where(player => player != null))
            {
                var player = new Player { Id = storedPlayer.Id };

                foreach (KeyValuePair<string, StoredData> entry in storedPlayer.Data ?? new Dictionary<string, StoredData>())
                {
                    var visibility = (PlayerDataObject.VisibilityOptions)(entry.Value?.Visibility ?? 0);

                    if (entry.Value != null && CanSee((int)visibility, isMember, storedPlayer.Id == callerId))
                    {
                        player.Data[entry.Key] = new PlayerDataObject(visibility, entry.Value.Value);
                    }
                }

                lobby.Players.Add(player);
            }

            return lobby;
        }

        // Public values are seen by all, Member values by members, Private values by their owner only.
        private static bool CanSee(int visibility, bool isMember, bool isOwner)
        {
            return visibility switch
            {
                (int)DataObject.VisibilityOptions.Member => isMember,
                (int)DataObject.VisibilityOptions.Private => isOwner,
                _ => true
            };
        }
    }
}
