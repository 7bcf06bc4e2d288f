// Plain stand-in for the data models of the Unity Lobby package (com.unity.services.lobby), not the real one.
using System;
using System.Collections.Generic;

namespace Unity.Services.Lobbies.Models
{
    /// <summary>
    /// A lobby as the service hands it out: a fresh copy each time.
    /// </summary>
    public class Lobby
    {
        /// <summary>
        /// The lobby's unique id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The name given when the lobby was created.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// How many players the lobby takes.
        /// </summary>
        public int MaxPlayers { get; set; }

        /// <summary>
        /// The player id of the lobby's host.
        /// </summary>
        public string HostId { get; set; }

        /// <summary>
        /// The lobby's members, host first.
        /// </summary>
        public List<Player> Players { get; set; } = new List<Player>();

        /// <summary>
        /// The lobby's data that the caller may see.
        /// </summary>
        public Dictionary<string, DataObject> Data { get; set; } = new Dictionary<string, DataObject>();

        /// <summary>
        /// True when joining needs a password.
        /// </summary>
        public bool HasPassword { get; set; }

        /// <summary>
        /// When the lobby was created (UTC).
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// When the lobby last changed or got a heartbeat (UTC).
        /// </summary>
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// A lobby member.
    /// </summary>
    public class Player
    {
        /// <summary>
        /// The member's player id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The member's data that the caller may see.
        /// </summary>
        public Dictionary<string, PlayerDataObject> Data { get; set; } = new Dictionary<string, PlayerDataObject>();
    }

    /// <summary>
    /// One value of lobby data.
    /// </summary>
    public class DataObject
    {
        /// <summary>
        /// Who may read a lobby value.
        /// </summary>
        public enum VisibilityOptions
        {
            // Anyone, members or not.
            Public,

            // Lobby members only.
            Member,

            // Only the host.
            Private
        }

        /// <summary>
        /// Makes a lobby value with its visibility.
        /// </summary>
        public DataObject(VisibilityOptions visibility, string value = null)
        {
            Visibility = visibility;
            Value = value;
        }

        /// <summary>
        /// Who may read the value: everyone, members, or the host only.
        /// </summary>
        public VisibilityOptions Visibility { get; set; }

        /// <summary>
        /// The value.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// One value of a member's data.
    /// </summary>
    public class PlayerDataObject
    {
        /// <summary>
        /// Who may read a member's value.
        /// </summary>
        public enum VisibilityOptions
        {
            // Anyone, members or not.
            Public,

            // Lobby members only.
            Member,

            // Only the player it belongs to.
            Private
        }

        /// <summary>
        /// Makes a member's value with its visibility.
        /// </summary>
        public PlayerDataObject(VisibilityOptions visibility, string value = null)
        {
            Visibility = visibility;
            Value = value;
        }

        /// <summary>
        /// Who may read the value: everyone, members, or that player only.
        /// </summary>
        public VisibilityOptions Visibility { get; set; }

        /// <summary>
        /// The value.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// A condition a lobby must meet to be in query results.
    /// </summary>
    public class QueryFilter
    {
        /// <summary>
        /// The lobby field a filter looks at.
        /// </summary>
        public enum FieldOptions
        {
            // The lobby's name.
            Name,

            // How many players the lobby takes.
            MaxPlayers,

            // How many more players can join.
            AvailableSlots
        }

        /// <summary>
        /// How the field is compared with the filter's value (text ignores case).
        /// </summary>
        public enum OpOptions
        {
            // The field holds the value.
            CONTAINS,

            // Equal.
            EQ,

            // Not equal.
            NE,

            // Less than.
            LT,

            // Less than or equal.
            LE,

            // Greater than.
            GT,

            // Greater than or equal.
            GE
        }

        /// <summary>
        /// Makes a filter: field op value.
        /// </summary>
        public QueryFilter(FieldOptions field, string value, OpOptions op)
        {
            Field = field;
            Value = value;
            Op = op;
        }

        /// <summary>
        /// The field compared.
        /// </summary>
        public FieldOptions Field { get; set; }

        /// <summary>
        /// The value compared with.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The comparison.
        /// </summary>
        public OpOptions Op { get; set; }
    }

    /// <summary>
    /// A sort key for query results.
    /// </summary>
    public class QueryOrder
    {
        /// <summary>
        /// The lobby field sorted on.
        /// </summary>
        public enum FieldOptions
        {
            // The lobby's name.
            Name,

            // How many players the lobby takes.
            MaxPlayers,

            // How many more players can join.
            AvailableSlots,

            // When the lobby was created.
            Created,

            // When the lobby last changed.
            LastUpdated
        }

        /// <summary>
        /// Makes a sort key: ascending when asc is true.
        /// </summary>
        public QueryOrder(bool asc, FieldOptions field)
        {
            Asc = asc;
            Field = field;
        }

        /// <summary>
        /// True for ascending order.
        /// </summary>
        public bool Asc { get; set; }

        /// <summary>
        /// The field sorted on.
        /// </summary>
        public FieldOptions Field { get; set; }
    }

    /// <summary>
    /// The lobbies a query found.
    /// </summary>
    public class QueryResponse
    {
        /// <summary>
        /// The found lobbies, in the asked order.
        /// </summary>
        public List<Lobby> Results { get; set; } = new List<Lobby>();
    }
}
