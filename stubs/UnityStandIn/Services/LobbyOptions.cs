// Plain stand-in for the request options of the Unity Lobby package (com.unity.services.lobby), not the real one.
using System.Collections.Generic;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies
{
    /// <summary>
    /// Settings for a new lobby.
    /// </summary>
    public class CreateLobbyOptions
    {
        /// <summary>
        /// True keeps the lobby out of query results.
        /// </summary>
        public bool IsPrivate { get; set; }

        /// <summary>
        /// Password needed to join; null or empty for none.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// The lobby's first data values.
        /// </summary>
        public Dictionary<string, DataObject> Data { get; set; }
    }

    /// <summary>
    /// What a lobby query looks for.
    /// </summary>
    public class QueryLobbiesOptions
    {
        /// <summary>
        /// Most results wanted; 0 means up to 100.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Conditions every result meets.
        /// </summary>
        public List<QueryFilter> Filters { get; set; }

        /// <summary>
        /// Sort keys, first one first.
        /// </summary>
        public List<QueryOrder> Order { get; set; }
    }

    /// <summary>
    /// Settings for joining a lobby by id.
    /// </summary>
    public class JoinLobbyByIdOptions
    {
        /// <summary>
        /// The lobby's password, if it has one.
        /// </summary>
        public string Password { get; set; }
    }

    /// <summary>
    /// Changes to a lobby.
    /// </summary>
    public class UpdateLobbyOptions
    {
        /// <summary>
        /// Values to set; a null value removes its key.
        /// </summary>
        public Dictionary<string, DataObject> Data { get; set; }
    }

    /// <summary>
    /// Changes to a lobby member.
    /// </summary>
    public class UpdatePlayerOptions
    {
        /// <summary>
        /// Values to set; a null value removes its key.
        /// </summary>
        public Dictionary<string, PlayerDataObject> Data { get; set; }
    }
}
