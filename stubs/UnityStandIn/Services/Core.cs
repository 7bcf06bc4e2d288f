// Plain stand-in for the Unity Services Core package (com.unity.services.core), not the real one.
// Nothing goes over a network: initialisation only records its state.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    /// <summary>
    /// The stages Unity Services go through while starting.
    /// </summary>
    public enum ServicesInitializationState
    {
        // InitializeAsync has not run.
        Uninitialized,

        // InitializeAsync is running.
        Initializing,

        // InitializeAsync has finished.
        Initialized
    }

    /// <summary>
    /// Options passed to UnityServices.InitializeAsync; the stand-in reads none.
    /// </summary>
    public class InitializationOptions
    {
    }

    /// <summary>
    /// Entry point that starts Unity Services.
    /// </summary>
    public static class UnityServices
    {
        /// <summary>
        /// Where initialisation has got to in this process.
        /// </summary>
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        /// <summary>
        /// Marks the services initialised.
        /// </summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            State = ServicesInitializationState.Initializing;
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}
