/*
 * Keeps one error overlay alive across scene loads and shows it with a given message. The first
 * instance to wake becomes Singleton; later copies destroy their own game-object. The overlay
 * starts hidden and opens whenever SetMessage receives text.
 */
using TMPro;
using UnityEngine;

public class ErrorMessage : MonoBehaviour
{
    public static ErrorMessage? Singleton { get; private set; }

    [SerializeField]
    [Tooltip("The game-object that's enabled when an error message appears.")]
    private GameObject errorMessageOverlay = null;

    [SerializeField]
    [Tooltip("The text component that displays the error message.")]
    private TextMeshProUGUI errorMessageText = null;

    public void OpenMessage()
    {
        ToggleMessageState(true);
    }

    public void CloseMessage()
    {
        ToggleMessageState(false);
    }

    public void SetMessage(string? newErrorMessage)
    {
        // Null or empty input leaves both the old text and the overlay's visibility unchanged.
        if (string.IsNullOrEmpty(newErrorMessage))
            return;

        errorMessageText.text = newErrorMessage;
        OpenMessage();
    }

    private void Awake()
    {
        // A destroyed singleton counts as false here, so a new instance replaces it.
        if (Singleton && Singleton != this)
        {
            Destroy(this.gameObject);
        }
        else
        {
            Singleton = this;
            DontDestroyOnLoad(this.gameObject);
        }
    }

    // Start is called before the first frame update
    void Start()
    {
        errorMessageOverlay.SetActive(false);
    }

    private void ToggleMessageState(bool enabled)
    {
        errorMessageOverlay.SetActive(enabled);
    }
}
