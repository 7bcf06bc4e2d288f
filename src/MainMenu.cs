/*
 * Main menu whose play handler opens its submenu and whose quit handler exits the application.
 */
using UnityEngine;

public class MainMenu : Menu
{
    [SerializeField] private Texture2D defaultCursor = null;

    protected override void Start()
    {
        base.Start();
    }

    /* METHODS */
    // Public Methods
    public void OnPlay()
    {
        subMenu.Open();
    }

    public void OnQuit()
    {
        Application.Quit();
    }
}
