// Plain stand-in for the Unity Authentication package (com.unity.services.authentication), not the real one.
// Anonymous sign-in only: each run of the program gets its own random player id.
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Unity.Services.Authentication
{
    /// <summary>
    /// Signs the local player in anonymously.
    /// </summary>
    public class AuthenticationService
    {
        // Alphabet of the generated player ids.
        private const string IdCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        // Drawn once per process, so two copies of the game never share an id.
        private static readonly string processPlayerId = RandomNumberGenerator.GetString(IdCharacters, 28);

        /// <summary>
        /// The one service of this process.
        /// </summary>
        public static AuthenticationService Instance { get; } = new AuthenticationService();

        /// <summary>
        /// True once SignInAnonymouslyAsync has run.
        /// </summary>
        public bool IsSignedIn { get; private set; }

        /// <summary>
        /// The signed-in player's id; null before sign-in.
        /// </summary>
        public string PlayerId { get; private set; }

        /// <summary>
        /// Signs in anonymously with this process's player id.
        /// </summary>
        public Task SignInAnonymouslyAsync()
        {
            PlayerId = processPlayerId;
            IsSignedIn = true;
            return Task.CompletedTask;
        }
    }
}
