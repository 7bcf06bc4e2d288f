using UnityEngine;
using System.Threading.Tasks;

/// <summary>
/// The loading screen persists across scenes and follows the matchmaking system's state. Blocks
/// descend while loading. Once the timeline is ready and loading stops, they rise again, and the
/// object is disabled when all of them are back up.
/// </summary>
public class LoadingScreen : MonoBehaviour
{
    //Setting up a singleton for the game's loading screen.
    public static LoadingScreen Singleton { get; private set; } = null;

    //Variables to record if the loading screen is loading, or if it's finished loading.
    public bool IsLoading { get; private set; } = false;
    public bool FinishedLoading { get; private set; } = true;

    //A boolean to check if the loading screen is hiding...
    public bool HidingLoadingScreen { get; private set; } = false;

    //A boolean that records when the loading animations have finished playing.
    public bool AnimationFinished { get; private set; } = true;

    //A variable to store the game-object that's responsible for the entire loading screen.
    [Tooltip("The parent game-object that contains all of the loading blocks.")]
    [SerializeField] GameObject loadingScreen = null;

    //An array to store all of the loading block components.
    LoadingBlock[] loadingBlocks = null;

    //Two references to the game's matchmaking system and game manager scripts.
    MatchmakingSystem matchmakingSystem = null;
    GameManager gameManager = null;

    //This method is called when a loading block has managed to move into place.
    public void LoadingBlockInPlace(int blocksInPlace)
    {
        //If the current scene doesn't have any loading blocks, return.
        if (loadingBlocks.Length == 0) return;

        //If not all of the blocks are in place, return.
        if (blocksInPlace < loadingBlocks.Length) return;

        //All of the loading block animations have finished...
        AnimationFinished = true;

        //If the loading screen is hiding...
        if (HidingLoadingScreen)
        {
            //Turning off the loading screen game-object...
            loadingScreen.SetActive(false);

            // Cleared only after every block has reported. This stops the blocks, because they
            // move only while IsLoading or HidingLoadingScreen is set.
            HidingLoadingScreen = false;
        }
    }

    //This method is called to check if all of the opening animations have finished...
    public async Task WaitForOpeningAnimation()
    {
        //If the loading screen or the loading blocks don't exist, or if the loading screen is already hiding, return.
        if (!loadingScreen || !loadingScreen.activeInHierarchy || loadingBlocks.Length == 0 || !IsLoading || HidingLoadingScreen) return;

        //Until all of the loading animations have finished...
        while (!AnimationFinished)
            //Delaying...
            await Task.Delay(300);
    }

    //Called as soon as the script instance is loaded.
    void Awake()
    {
        //If there's already another loading screen with a singleton...
        if (Singleton && Singleton != this)
        {
            //Destroying this instance of the loading screen, and its parent gameObject...
            Destroy(gameObject);
            // Return before taking the singleton or calling DontDestroyOnLoad, so the first
            // instance keeps both. Destroying this object also destroys its child blocks, and
            // their OnDestroy clears the blocks' shared reference.
            return;
        }

        Singleton = this;

        // Runs before the loading screen object is deactivated below. The block search includes
        // inactive children anyway.
        FindComponents();

        //Turning off the loading screen game-object.
        loadingScreen?.SetActive(false);

        //Making the loading screen continue to exist after a scene reload... 
        DontDestroyOnLoad(gameObject);
    }

    //Called every frame.
    void Update() => CheckForLoadEvent();

    //Finding alli of the components that are needed for the class.
    void FindComponents()
    {
        if (!matchmakingSystem)
            matchmakingSystem = MatchmakingSystem.Singleton ?? FindFirstObjectByType<MatchmakingSystem>();

        if (!gameManager)
            gameManager = FindAnyObjectByType<GameManager>();

        // The true argument includes inactive children. The blocks sit under a game-object that
        // stays disabled between load events.
        loadingBlocks = GetComponentsInChildren<LoadingBlock>(true);
    }

    //A method that's responsible for checking when to start or end loading scene events.
    async void CheckForLoadEvent()
    {
        //If the matchmaking system doesn't exist, return.
        if (!matchmakingSystem) return;

        //If the matchmaking system is loading a new scene...
        if (matchmakingSystem.IsLoading || matchmakingSystem.IsUnloadingAScene)
        {
            //If a load event is already happening, return.
            if (IsLoading || matchmakingSystem.IsLoadingInBackground) return;

            //Turning on the loading screen game-object.
            loadingScreen.SetActive(true);

            //Setting the variables to load the new scene...
            IsLoading = true;
            // Stays false until WaitForTimelineToInitialise finishes. Until then, the hide branch
            // below returns early even after the matchmaking system stops loading.
            FinishedLoading = false;
            // WaitForOpeningAnimation keeps polling until LoadingBlockInPlace sets this back once
            // every block has arrived.
            AnimationFinished = false;
            HidingLoadingScreen = false;

            //Initialising all of the loading blocks...
            for(int i = 0; i < loadingBlocks.Length; i++)
                loadingBlocks[i].Initialise();

            //Waiting for the timeline component to initialise...
            WaitForTimelineToInitialise();
        }
        else
        {
            //If a hide loading screen event isn't happening yet, or isn't finished, return.
            if (!IsLoading || HidingLoadingScreen || !FinishedLoading) return;

            //Setting the variables to no longer load the new scene...
            IsLoading = false;

            //Reversing the loading blocks. 
            for(int i = 0; i < loadingBlocks.Length; i++)
                loadingBlocks[i].Reverse();

            //Setting the variables to hide the loading screen...
            HidingLoadingScreen = true;
            // Set again so the rise back up is tracked the same way as the descent.
            // LoadingBlockInPlace restores it when the last block is off-screen.
            AnimationFinished = false;
        }
    }

    //This method is called to wait until a newly loaded scene has initialised its timeline component... 
    async Task WaitForTimelineToInitialise()
    {
        //If the game manager exists and the game is already over...
        if (gameManager && gameManager.GameOver) 
        {
            // Once the game is over there is no timeline to wait for, so the hide can start
            // straight away.
            FinishedLoading = true;
            return;
        }

        Timeline timeline = FindAnyObjectByType<Timeline>();
        // Only failed searches are counted. Four searches 500 ms apart give up after about two
        // seconds. A timeline that is found but never initialises keeps the loop waiting with no
        // limit.
        int timesWaited = 0;

        //While the timeline hasn't initialised yet...
        while (!timeline || !timeline.Initialised)
        {
            await Task.Delay(500);

            if (!timeline)
            {
                timeline = FindAnyObjectByType<Timeline>();
                
                //If this has tried 4 times, stop.
                if(++timesWaited >= 4) break;
            }
        }

        //Setting the loading event has finished...
        FinishedLoading = true;
    }
}
