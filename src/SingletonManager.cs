using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

public class SingletonManager : MonoBehaviour
{
    void Update()
    {
        // Dependency Injection for the first scene that's loaded.
        if (MatchmakingSystem.Singleton && GameLobby.Singleton && ErrorMessage.Singleton && NetworkManager.Singleton)
        {
            // Checked every frame until all four singletons exist, then the next build-index scene
            // loads.
            SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex + 1);
        }
    }
}
