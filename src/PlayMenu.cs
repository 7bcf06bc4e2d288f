using UnityEngine.UI;

/// <summary>
/// Handles when the play menu is active. 
/// It contains buttons for starting a local match and creating/joining an online one.
/// </summary>
public class PlayMenu : Menu
{
  MatchmakingSystem matchmakingSystem;
  GameLobby gameLobby;
  
  public override void Close()
  {
    base.Close();

    // If the player is connected to a lobby but the controller closed the sub menu, leave the lobby
    if (gameLobby.ConnectedLobby != null)
    {
      matchmakingSystem.DisconnectClient(matchmakingSystem.PlayerNetworkId);
    }
  }

  public void OnPlayLocal()
  {
    if (!matchmakingSystem) return;
    matchmakingSystem.PlayLocalMatch();
  }

  public async void OnPlayOnline()
  {
    // Repeated presses while the sub menu is open do not authenticate again.
    if (subMenu.gameObject.activeSelf) return;

    // The sub menu opens only once authentication completes.
    await matchmakingSystem.Authenticate();

    subMenu.Open();
  }

  protected override void Awake()
  {
    base.Awake();

    // Falls back to a scene search when no singleton is set.
    matchmakingSystem = MatchmakingSystem.Singleton ?? FindAnyObjectByType<MatchmakingSystem>();
    gameLobby = GameLobby.Singleton ?? FindAnyObjectByType<GameLobby>();
  }

  protected override void Start()
  {
    base.Start();
  }

  protected override void OnDestroy()
  {
    base.OnDestroy();
    StopAllCoroutines();
  }
}
