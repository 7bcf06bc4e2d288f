// Plain stand-in for the Unity Lobby service's back end (not the real one): one JSON file on this machine.
// Two copies of the game that point at the same file (KINECTRIS_LOBBY_STORE) see each other's lobbies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Unity.Services.Core
{
    /// <summary>
    /// Everything kept in the store file.
    /// </summary>
    internal class StoreContents
    {
        // Open lobbies, oldest first.
        public List<StoredLobby> Lobbies { get; set; } = new List<StoredLobby>();
    }

    /// <summary>
    /// A lobby as written to the store file.
    /// </summary>
    internal class StoredLobby
    {
        // The lobby's id.
        public string Id { get; set; }

        // The lobby's name.
        public string Name { get; set; }

        // How many players the lobby takes.
        public int MaxPlayers { get; set; }

        // True keeps the lobby out of query results.
        public bool IsPrivate { get; set; }

        // SHA-256 of the lobby id and password, or null when the lobby has none.
        public string PasswordHash { get; set; }

        // The host's player id.
        public string HostId { get; set; }

        // The members, host first.
        public List<StoredPlayer> Players { get; set; } = new List<StoredPlayer>();

        // The lobby's data, all visibilities.
        public Dictionary<string, StoredData> Data { get; set; } = new Dictionary<string, StoredData>();

        // When the lobby was created (UTC).
        public DateTime Created { get; set; }

        // When the lobby last changed or got a heartbeat (UTC).
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// A lobby member as written to the store file.
    /// </summary>
    internal class StoredPlayer
    {
        // The member's player id.
        public string Id { get; set; }

        // The member's data, all visibilities.
        public Dictionary<string, StoredData> Data { get; set; } = new Dictionary<string, StoredData>();
    }

    /// <summary>
    /// One data value with its visibility (the enum's number).
    /// </summary>
    internal class StoredData
    {
        // The visibility enum's number: 0 public, 1 member, 2 private.
        public int Visibility { get; set; }

        // The value.
        public string Value { get; set; }
    }

    /// <summary>
    /// Reads and writes the store file under a cross-process lock.
    /// </summary>
    internal static class LocalStore
    {
        // Tries and wait between tries while another process holds the file (about 10 s in all).
        private const int LockAttempts = 400;
        private const int LockRetryMilliseconds = 25;

        // Threads of this process take turns before they reach for the file lock.
        private static readonly object processGate = new object();

        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>
        /// The store file: KINECTRIS_LOBBY_STORE, else kinectris-lobbies.json in the temp folder.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable("KINECTRIS_LOBBY_STORE");
                return string.IsNullOrWhiteSpace(configured) ? Path.Combine(Path.GetTempPath(), "kinectris-lobbies.json") : configured;
            }
        }

        /// <summary>
        /// Reads the file fresh, runs the action on its contents and, when write is true, writes them back, all under the lock.
        /// </summary>
        public static T Use<T>(bool write, Func<StoreContents, T> action)
        {
            lock (processGate)
            {
                using (FileStream stream = OpenLocked(FilePath))
                {
                    StoreContents contents = Read(stream);
                    T result = action(contents);

                    if (write)
                    {
                        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(contents, jsonOptions);
                        stream.Position = 0;
                        stream.SetLength(0);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Opens the file for this process alone, retrying briefly while another process has it.
        /// </summary>
        private static FileStream OpenLocked(string path)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));

            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (attempt < LockAttempts)
                {
                    Thread.Sleep(LockRetryMilliseconds);
                }
            }
        }

        /// <summary>
        /// Parses the file; an empty or unreadable file counts as an empty store.
        /// </summary>
        private static StoreContents Read(FileStream stream)
        {
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            string text = Encoding.UTF8.GetString(buffer.ToArray());

            if (string.IsNullOrWhiteSpace(text))
            {
                return new StoreContents();
            }

            try
            {
                StoreContents contents = JsonSerializer.Deserialize<StoreContents>(text, jsonOptions) ?? new StoreContents();
                contents.Lobbies ??= new List<StoredLobby>();
                return contents;
            }
            catch (JsonException)
            {
                return new StoreContents();
            }
        }
    }
}
