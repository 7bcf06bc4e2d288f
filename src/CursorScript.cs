/*
 * Sets the mouse cursor to a per-player texture and shows an optional helper icon beside the
 * pointer. Start finds the object tagged "Game Manager", subscribes UpdateCursor to its
 * end-of-turn and reset events, applies the first cursor and hides the icon. Every frame, while
 * the icon is shown, this object follows the mouse. OnDestroy restores the default cursor and
 * unsubscribes from both events.
 */
#nullable enable

using UnityEngine;
using Unity.Netcode;
using UnityEngine.UI;

public class CursorScript : NetworkBehaviour
{
    [SerializeField] Texture2D defaultCursor = null;

    [SerializeField] private Image cursorHelperIcon = null;

    GameManager gameManager = null;

    public override void OnDestroy()
    {
        base.OnDestroy();

        // A zero hotspot puts the cursor's click point at the texture's top-left corner.
        Cursor.SetCursor(defaultCursor, Vector2.zero, CursorMode.ForceSoftware);

        if (gameManager)
        {
            gameManager.EndTurnEvent -= UpdateCursor;
            gameManager.GameResetEvent.RemoveListener(UpdateCursor);
        }
    }

    public void ToggleHelperIcon(bool enabled)
    {
        if (!cursorHelperIcon)
            return;

        cursorHelperIcon.enabled = enabled;
    }

    public void ChangeHelperIcon(Sprite? helperIcon)
    {
        if (!cursorHelperIcon)
            return;

        if (helperIcon != null)
        {
            cursorHelperIcon.sprite = helperIcon;
        }

        // The Sprite becomes the bool through Unity's object truth test, so null hides the icon
        // and keeps the old sprite.
        ToggleHelperIcon(helperIcon);
    }

    private void Start()
    {
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();

        gameManager.EndTurnEvent += UpdateCursor;

        gameManager.GameResetEvent.AddListener(UpdateCursor);

        UpdateCursor();
        ChangeHelperIcon(null);
    }

    private void Update()
    {
        UpdateHelperIconsPosition();
    }

    public void UpdateCursor()
    {
        if (!gameManager) return;

        // Offline, the cursor follows whoever's turn it is; online, it always shows ChosenPlayer's
        // texture.
        if (!gameManager.OnlineMatch)
            Cursor.SetCursor(gameManager.WhoseTurnIsIt.CursorTexture, Vector2.zero, CursorMode.ForceSoftware);
        else
            Cursor.SetCursor(gameManager.ChosenPlayer.CursorTexture, Vector2.zero, CursorMode.ForceSoftware);
    }

    private void UpdateHelperIconsPosition()
    {
        if (!cursorHelperIcon || !cursorHelperIcon.enabled)
            return;

        Vector3 offset = new Vector3(25, 5, 0);
        // This moves this component's own transform, not the icon's, so the icon only follows if
        // it sits on this object or a child.
        transform.position = Input.mousePosition + offset;
    }
}
