using UnityEngine;

public class TileGrid : MonoBehaviour
{
    public bool IsAnimating { get; private set; } = true; // this will be called on down animations that play when a match finishes, so we can know when we can click the tile again.

   /// <summary>
   /// IsAnimating starts true, so tiles stay unclickable until this is first called.
   /// </summary>
   public void AnimationFinished()
    {
        IsAnimating = false;
    }
}
