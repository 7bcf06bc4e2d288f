/*
 * Escape toggles pause. Pausing opens the submenu and unpausing closes it; these overrides never
 * activate or deactivate the pause menu's own object.
 */
using UnityEngine;

public class PauseMenu : Menu
{
    bool isPaused = false;

    OptionsMenu optionsMenu = null;

    public override void Open()
    {
        subMenu.Open();
    }

    public override void Close()
    {
        if (subMenu && subMenu.gameObject.activeInHierarchy)
        {
            subMenu.Close();
        }
    }

    public void TogglePause()
    {
        // The flag flips on every toggle, even if there is no submenu to open.
        isPaused = !isPaused;

        if (isPaused)
        {
            Open();
        }
        else if (!isPaused)
        {
            Close();
        }
    }

    protected override void Start()
    {
        base.Start();

        // Includes inactive objects, so the saved volume is loaded even if the options menu has
        // not woken up yet.
        optionsMenu = FindAnyObjectByType<OptionsMenu>(FindObjectsInactive.Include);

        if (optionsMenu)
        {
            optionsMenu.LoadSettings();
        }
    }

    protected override void Update()
    {
        base.Update();

        HandleInput();
    }

    private void HandleInput()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            TogglePause();
        }
    }
}
