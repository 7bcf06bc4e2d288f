using UnityEngine;
using UnityEngine.SceneManagement;

public class MainMenu : Menu
{
    [SerializeField] private Texture2D defaultCursor = null;

    protected override void Start()
    {
        base.Start();

        SceneManager.GetSceneByName("Kinectris");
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
