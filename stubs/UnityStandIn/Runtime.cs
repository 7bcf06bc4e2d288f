// Plain stand-in for Unity's runtime services (Time, Input, Screen, Camera, Cursor, Application, Debug, PlayerPrefs) and
// scene management: not the real engine. Nothing is drawn; the host feeds the input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Frame timing: deltaTime is scaled by timeScale.</summary>
    public static class Time
    {
        private static float frameDeltaTime;

        /// <summary>The scaled seconds of this frame (the fixed step inside FixedUpdate).</summary>
        public static float deltaTime => inFixedStep ? fixedDeltaTime : frameDeltaTime;

        /// <summary>The scaled seconds since the start.</summary>
        public static float time { get; private set; }

        /// <summary>The real seconds since the start.</summary>
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>The scaled seconds of a fixed step.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        /// <summary>How fast scaled time runs.</summary>
        public static float timeScale { get; set; } = 1f;

        // True while the fixed steps run.
        internal static bool inFixedStep;

        // Starts a frame of real seconds.
        internal static void Advance(float realSeconds)
        {
            frameDeltaTime = realSeconds * timeScale;
            time += frameDeltaTime;
            realtimeSinceStartup += realSeconds;
        }

        // Back to the start.
        internal static void Reset()
        {
            frameDeltaTime = time = realtimeSinceStartup = 0;
            timeScale = 1;
            fixedDeltaTime = 0.02f;
            inFixedStep = false;
        }
    }

    /// <summary>Key codes.</summary>
    public enum KeyCode
    {
        None, Escape, Return, Space, Tab, Backspace, Delete, UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    }

    /// <summary>Mouse and keyboard as the host sets them; downs and ups last one frame.</summary>
    public static class Input
    {
        private static readonly HashSet<int> buttonsDown = new HashSet<int>(), buttonsUp = new HashSet<int>();
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();

        /// <summary>The pointer in screen pixels.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>The wheel's movement this frame.</summary>
        public static Vector2 mouseScrollDelta { get; set; }

        // Whether a mouse button went down this frame.
        public static bool GetMouseButtonDown(int button) => buttonsDown.Contains(button);

        // Whether a mouse button went up this frame.
        public static bool GetMouseButtonUp(int button) => buttonsUp.Contains(button);

        // Whether a key went down this frame.
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);

        /// <summary>The host presses a mouse button.</summary>
        public static void PressMouseButton(int button) => buttonsDown.Add(button);

        /// <summary>The host releases a mouse button.</summary>
        public static void ReleaseMouseButton(int button) => buttonsUp.Add(button);

        /// <summary>The host presses a key.</summary>
        public static void TapKey(KeyCode key) => keysDown.Add(key);

        // Ends the frame: downs, ups and the wheel last one frame.
        internal static void EndFrame()
        {
            buttonsDown.Clear();
            buttonsUp.Clear();
            keysDown.Clear();
            mouseScrollDelta = Vector2.zero;
        }

        // Back to the start.
        internal static void Reset()
        {
            EndFrame();
            mousePosition = Vector3.zero;
        }
    }

    /// <summary>The screen: 1920 by 1080 pixels.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>A camera: orthographic, 100 pixels a world unit, centred on the screen.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>Pixels per world unit.</summary>
        public const float PixelsPerUnit = 100f;

        /// <summary>The active camera tagged MainCamera.</summary>
        public static Camera main => GameObject.FindGameObjectWithTag("MainCamera")?.GetComponent<Camera>();

        // A screen point in world units.
        public Vector3 ScreenToWorldPoint(Vector3 position) => new Vector3((position.x - Screen.width / 2f) / PixelsPerUnit + transform.position.x, (position.y - Screen.height / 2f) / PixelsPerUnit + transform.position.y, position.z);

        // A world point in screen pixels.
        public Vector3 WorldToScreenPoint(Vector3 position) => new Vector3((position.x - transform.position.x) * PixelsPerUnit + Screen.width / 2f, (position.y - transform.position.y) * PixelsPerUnit + Screen.height / 2f, 0);
    }

    /// <summary>Cursor rendering modes.</summary>
    public enum CursorMode { Auto, ForceSoftware }

    /// <summary>The cursor: keeps its texture.</summary>
    public static class Cursor
    {
        /// <summary>The cursor's texture (null for the default).</summary>
        public static Texture2D Texture { get; private set; }

        // Sets the cursor's texture.
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) => Texture = texture;

        // Back to the default cursor.
        internal static void Reset() => Texture = null;
    }

    /// <summary>The application.</summary>
    public static class Application
    {
        // Ends the host's loop.
        public static void Quit() => Engine.QuitRequested = true;
    }

    /// <summary>Logging to stderr.</summary>
    public static class Debug
    {
        // Logs a message.
        public static void Log(object message) => Console.Error.WriteLine(message);
        // Logs a warning.
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        // Logs an error.
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        // Logs an exception.
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    /// <summary>Settings kept in a small JSON file named by KINECTRIS_PREFS, so that they outlive the run.</summary>
    public static class PlayerPrefs
    {
        // The settings file.
        private static string FilePath => Environment.GetEnvironmentVariable("KINECTRIS_PREFS") is { Length: > 0 } path ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".kinectris-prefs.json");

        // The settings in the file.
        private static Dictionary<string, string> Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>() : new Dictionary<string, string>();

        // Writes one setting.
        private static void Store(string key, string value)
        {
            Dictionary<string, string> values = Load();
            values[key] = value;
            File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
        }

        // Whether a setting exists.
        public static bool HasKey(string key) => Load().ContainsKey(key);

        // Stores a float.
        public static void SetFloat(string key, float value) => Store(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        // Reads a float.
        public static float GetFloat(string key, float defaultValue = 0) => Load().TryGetValue(key, out string value) && float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float result) ? result : defaultValue;
    }

    /// <summary>A scene load or unload that completes on a later frame; it can be awaited.</summary>
    public sealed class AsyncOperation
    {
        private readonly List<Action> continuations = new List<Action>();

        /// <summary>Whether the operation finished.</summary>
        public bool isDone { get; private set; }

        // Finishes the operation and resumes its awaiters on the loop.
        internal void Complete()
        {
            isDone = true;
            foreach (Action continuation in continuations)
            {
                Engine.Context.Post(_ => continuation(), null);
            }
            continuations.Clear();
        }

        // The awaiter.
        public Awaiter GetAwaiter() => new Awaiter(this);

        /// <summary>Awaits an AsyncOperation.</summary>
        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly AsyncOperation operation;
            // Awaits the operation.
            internal Awaiter(AsyncOperation operation) { this.operation = operation; }
            // Whether it finished.
            public bool IsCompleted => operation.isDone;
            // Nothing to return.
            public void GetResult() { }
            // Resumes once it finishes.
            public void OnCompleted(Action continuation) => operation.continuations.Add(continuation);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>How a scene is loaded.</summary>
    public enum LoadSceneMode { Single, Additive }

    /// <summary>A handle to a scene.</summary>
    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;

        // Wraps a scene's state.
        internal Scene(SceneData data) { this.data = data; }

        /// <summary>The scene's name.</summary>
        public string name => data?.name;

        /// <summary>The scene's build index.</summary>
        public int buildIndex => data?.buildIndex ?? -1;

        /// <summary>Whether the scene is loaded.</summary>
        public bool isLoaded => data is not null && data.isLoaded;

        // The same scene.
        public bool Equals(Scene other) => ReferenceEquals(data, other.data);
        // The same scene.
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        // The scene's hash.
        public override int GetHashCode() => data?.handle ?? 0;
        public static bool operator ==(Scene a, Scene b) => a.Equals(b);
        public static bool operator !=(Scene a, Scene b) => !a.Equals(b);
    }

    /// <summary>Loads and unloads scenes at the start of the next frame.</summary>
    public static class SceneManager
    {
        /// <summary>Raised after a scene's objects are awake.</summary>
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>The number of loaded scenes.</summary>
        public static int sceneCount => Engine.Scenes.Count;

        /// <summary>The number of loaded scenes.</summary>
        public static int loadedSceneCount => Engine.Scenes.Count(s => s.isLoaded);

        // Raises sceneLoaded.
        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        // Forgets the listeners.
        internal static void ResetEvents() => sceneLoaded = null;

        // Loads a scene by name on the next frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(sceneName, mode);

        // Loads a scene by build index on the next frame.
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(Engine.SceneNameOf(sceneBuildIndex), mode);

        // Loads a scene; the operation can be awaited.
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Engine.RequestLoad(sceneName, mode);

        // Unloads a scene by name.
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Engine.RequestUnload(GetSceneByName(sceneName).data);

        // Unloads a scene.
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Engine.RequestUnload(scene.data);

        // The active scene.
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);

        // Makes a loaded scene the active one.
        public static bool SetActiveScene(Scene scene)
        {
            if (scene.data is null || !scene.data.isLoaded)
            {
                return false;
            }
            Engine.ActiveScene = scene.data;
            return true;
        }

        // A loaded scene by name (invalid when none).
        public static Scene GetSceneByName(string name) => new Scene(Engine.Scenes.FirstOrDefault(s => s.name == name));
    }
}
