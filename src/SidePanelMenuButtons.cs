/*
 * Handlers for the side panel's reset, main-menu and quit buttons. They use references found in
 * Start.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SidePanelMenuButtons : NetworkBehaviour
{

    #region FIELDS
    private GameManager gameManager = null;
    private MatchmakingSystem matchmakingSystem = null;
    #endregion

    public void OnResetGame()
    {
        gameManager.ResetGame();
    }

    public void OnLoadMainMenu()
    {
        // With no matchmaking system in the scene, the menu is loaded directly as a single scene.
        // Otherwise loading goes through the matchmaking system.
        if(matchmakingSystem == false)
        {
            SceneManager.LoadScene("Main Menu", LoadSceneMode.Single);
        }
        else
        {
            matchmakingSystem.LoadMainMenu(true, LoadSceneMode.Single, false);
        }
        
    }

    public void OnQuitGame()
    {
        Application.Quit();
    }

    private void Start()
    {
        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
        // Prefers the static Singleton and falls back to a scene search.
        matchmakingSystem = MatchmakingSystem.Singleton ?? FindAnyObjectByType<MatchmakingSystem>();
    }
}
