using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Every block shares one static count and one static loading screen. Initialise and Reverse both
/// zero the count, so the count only adds up correctly when every block is reset together before
/// any of them moves.
/// </summary>
public class LoadingBlock : MonoBehaviour
{
    //A static so that the loading blocks can count how many of them have moved to cover the screen.
    static int blocksInPlace = 0;

    //A static to store the loading screen, that the loading blocks can spawn.
    static LoadingScreen loadingScreen = null;

    //A boolean that checks if the loading block has moved to cover the screen.
    public bool InPlace { get; private set; } = false;

    //A variable to manage how quickly the loading block moves into place.
    [Tooltip("How quickly the loading block moves to cover the screen.")]
    [SerializeField] int moveSpeed = 100;

    //A variable to store which direction the loading block is supposed to move in.
    Vector3 moveDirection = Vector3.zero;

    //Two variables to store the vertical bounds that the loading block can spawn in.
    int minimumYPosition = 1080;
    /// <summary>
    /// Random.Range with ints excludes the maximum, so spawn heights run from 1080 to 1479. A
    /// reversing block counts as off-screen once it reaches minimumYPosition.
    /// </summary>
    int maximumYPosition = 1480;

    //A variable to store the vertical bar that covers the screen during a loading event.
    [Tooltip("The vertical black bar that moves down to cover the screen during a loading screen.")]
    [SerializeField] RectTransform extension = null;

    //An array of sprites to store all of the game's possible loading images.
    [Tooltip("All of the possible images that can be displayed at the bottom of a loading block.")]
    [SerializeField] Sprite[] loadingImages = null;

    //A variable to store the image that's actually displayed at the bottom of a loading block.
    [Tooltip("The image that's displayed at the bottom of a loading block.")]
    [SerializeField] Image loadingImage = null;

    //This method is called when the loading block needs to spawn.
    public void Initialise()
    {
        //The block isn't in place when it spawns.
        InPlace = false;

        //The block hasn't done anything yet, so it doesn't count towards the number of blocks in place yet.
        blocksInPlace = 0;

        //The block is supposed to initially move downwards.
        moveDirection = Vector3.down;

        //Setting the block's loading image to a random default loading image.
        loadingImage.sprite = loadingImages[Random.Range(0, loadingImages.Length)];

        //Picking a random vertical position for the block to spawn at.
        int extensionHeight = Random.Range(minimumYPosition, maximumYPosition);

        //The block should spawn above the screen... 
        extension.position = new Vector3(extension.position.x, extensionHeight, extension.position.z);
    }

    //This method is called when the loading block needs to move off screen...
    public void Reverse()
    {
        //The block is no longer in place... 
        InPlace = false;

        //The block hasn't done anything yet, so it doesn't count towards the number of blocks in place yet.
        blocksInPlace = 0;

        //The block needs to move upwards...
        moveDirection = Vector3.up;
    }

    //Called before the first frame update.
    void Awake() => Initialise();

    //Called on the first frame update.
    void Start() => FindComponents();

    //Called every frame; finds the loading screen again if another block's destruction cleared it.
    void Update() { FindComponents(); MoveLoadingBlock(); }

    /// <summary>
    /// The loading screen reference is static and shared, so destroying any one block clears it for
    /// every block. The others find it again in Update.
    /// </summary>
    void OnDestroy() => loadingScreen = null;

    //Finding all of the components that the class relies on.
    void FindComponents()
    {
        // The Unity null check also treats a destroyed object as missing. The singleton is tried
        // before searching the scene.
        if (!loadingScreen)
            loadingScreen = LoadingScreen.Singleton ?? FindFirstObjectByType<LoadingScreen>();
    }

    //A method that's responsible for constantly moving the loading block into place.
    void MoveLoadingBlock()
    {
        //If the loading screen is loading, and the loading block isn't in place yet...
        if (loadingScreen.IsLoading || loadingScreen.HidingLoadingScreen)
        {
            // Once a block is in place it stops moving and is counted only once. It starts moving
            // again only after Initialise or Reverse clears InPlace.
            if (!InPlace)
            {
                //Moving the loading block's extension up or down, depending on what the direction is.
                extension.position += moveDirection * Time.deltaTime * moveSpeed;

                //If the block is being moved down, and the block has reached its final position...
                if ((!loadingScreen.HidingLoadingScreen && extension.position.y <= 0) ||
                    //Or if the block is being moved up, and the block has moved off-screen...
                    (loadingScreen.HidingLoadingScreen && extension.position.y >= minimumYPosition))
                {
                    //Clamping the block's vertical position so that it stops inside the screen.
                    extension.position = new Vector3(extension.position.x,
                        Mathf.Clamp(extension.position.y, 0, minimumYPosition), extension.position.z);

                    //Recording that the block is in place.
                    InPlace = true;

                    //Counting the block towards the total number of blocks in place.
                    blocksInPlace++;

                    //Informing the loading screen that a block has moved into place.
                    loadingScreen.LoadingBlockInPlace(blocksInPlace);
                }
            }
        }
    }
}
