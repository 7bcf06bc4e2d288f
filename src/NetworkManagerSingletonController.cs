/*
 * Keeps one live instance; each later duplicate destroys its own whole GameObject.
 */
using UnityEngine;

public class NetworkManagerSingletonController : MonoBehaviour
{
    private static NetworkManagerSingletonController singleton;

    private void Awake()
    {
        // Unity also treats a destroyed stored instance as false, so a newcomer takes over.
        if (!singleton)
        {
            singleton = this;
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
