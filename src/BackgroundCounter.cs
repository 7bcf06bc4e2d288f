using UnityEngine;

public class BackgroundCounter : MonoBehaviour
{
    [SerializeField][Tooltip("The way in which the counter will have it's properties changed over time.")]
    private ManipulationMethods manipulationMethod = ManipulationMethods.MoveDown;
    // The way in which the Counter's properties will be changed over time.
    private enum ManipulationMethods
    {
        MoveDown,
        EnlargeAndShrink
    }

    // The amount to multiply the game-object's speed by to make movement smoother and more flexible.
    private const float moveSpeedModifier = 60.0f;
    // The position the game-object is moved to once it has left the bottom of the window.
    private Vector2 offScreenPosition = new Vector2(-100000.0f, -100000.0f);
    // Whether the this background counter is currently on screen.
    public bool IsOnScreen { get; private set; } = true;
    // Determines if this game-object will first enlarge or first shrink.
    private bool enlarge = true, shrink = false;
    // The original scale values of this game-object.
    private Vector3 originalScale = Vector3.zero;
    /// <summary>
    /// Bounds are fractions of the original scale. With an original x of 2, the starting scale is
    /// random between 1.9 and 2.1, and the pulse runs between 0.95 and 1.05 times the original.
    /// </summary>
    private const float minimumSize = 0.95f, maximumSize = 1.05f;
    [SerializeField][Tooltip("The rate at which the game-object's scale will change over time." +
     "Higher numbers are faster at scaling the object. The default is 0.05, 0 = no change.")]
    private float scaleSpeed = 0.05f;

    public void MoveOnScreen (Vector2 onScreenPosition)
    {
        transform.position = onScreenPosition;
        IsOnScreen = true;
    }

    private void Awake ()
    {
        // Captured before SetupMoveModeProperties randomises the scale, so the pulse bounds stay
        // relative to the prefab's own scale.
        originalScale = gameObject.transform.localScale;
        SetupMoveModeProperties ();
    }

    private void Update ()
    {
        Manipulate ();
    }

    private void SetupMoveModeProperties ()
    {
        if (manipulationMethod == ManipulationMethods.EnlargeAndShrink)
        {
            float randomScale = Random.Range (originalScale.x * minimumSize, originalScale.x * maximumSize);
            gameObject.transform.localScale = new Vector3 (randomScale, randomScale, randomScale);
            // The integer Range excludes its maximum, so this yields 0 or 1 and about half the
            // counters start by shrinking.
            if (Random.Range (0, 2) > 0)
            {
                enlarge = false;
                shrink = true;
            }
        }
    }

    /* Control how the Counter's are moved over time i.e moving downwards.
     Moving Down is the default but other types of movement can be used.
     e.g Scaling up and down. Makes: the Counter's appear vertically, 
     and then move the game-object's downwards off the screen.*/
    private void Manipulate ()
    {
        switch (manipulationMethod)
        {
            case ManipulationMethods.MoveDown:
                MoveDown ();
                break;
            case ManipulationMethods.EnlargeAndShrink:
                if (shrink)
                {
                    if (Scale (originalScale * minimumSize, scaleSpeed))
                    {
                        shrink = false;
                        enlarge = true;
                    }
                }
                else if (enlarge)
                {
                    if (Scale (originalScale * maximumSize, scaleSpeed))
                    {
                        enlarge = false;
                        shrink = true;
                    }
                }
                break;
            default:
                MoveDown ();
                break;
        }
    }

    private void MoveDown ()
    {
        if (!IsOnScreen)
            return;

        // Scaling by deltaTime makes the fall 60 units per second whatever the frame rate.
        gameObject.transform.Translate (Vector2.down * moveSpeedModifier * Time.deltaTime);

        // Once below -50 the object is parked far away and no longer moves until MoveOnScreen is
        // called.
        if (transform.position.y <= -50.0f) {
            transform.position = offScreenPosition;
            IsOnScreen = false;
        }
    }

    /// <summary>
    /// Multiplies the scale by 1 ± scaleSpeed*deltaTime each frame and returns true once the
    /// magnitude reaches or passes the target. At 0.05 and 60 fps the factor is about 1.00083.
    /// </summary>
    private bool Scale (Vector3 targetScale, float scaleSpeed)
    {
        float scale = 1.0f;
        float increment = scaleSpeed * Time.deltaTime;
        bool forwards = false;

        // The direction is chosen each call, so an overshoot past the target turns back on the
        // next frame.
        if (gameObject.transform.localScale.magnitude <= targetScale.magnitude)
        {
            scale += increment;
            forwards = true;
        }
        else
        {
            scale -= increment;
        }
        gameObject.transform.localScale *= scale;

        if (forwards)
        {
            if (gameObject.transform.localScale.magnitude >= targetScale.magnitude)
                return true;
        }
        else
        {
            if (gameObject.transform.localScale.magnitude <= targetScale.magnitude)
                return true;
        }

        return false;
    }
}
