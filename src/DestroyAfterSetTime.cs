/*
 * Destroys its game-object once a per-frame countdown from lifetime reaches zero, then raises
 * OnDestroyEvent for listeners.
 */
#nullable enable

using UnityEngine;
using UnityEngine.Events;

public class DestroyAfterSetTime : MonoBehaviour
{
    public UnityEvent? OnDestroyEvent { get; private set; } = new UnityEvent();

    [SerializeField]
    [Tooltip("The amount of time this game-object will exist for before it's destroyed.1 = default value.")]
    protected float lifetime = 1f;
    [SerializeField]
    [Tooltip("The amount of time that the game-object will exist for before being destroyed, measured in seconds. 1 = default value.")]
    protected float maximumLifetime = 1f;


    // Update is called once per frame
    protected virtual void Update()
    {
        Decay();
    }

    protected virtual void OnDestroy()
    {
        OnDestroyEvent?.Invoke();
    }

    private void Decay()
    {
        // For example, a lifetime of 1 lasts about 60 frames at 60 fps.
        lifetime -= Time.deltaTime;

        if (lifetime <= 0)
        {
            Destroy(this.gameObject);
        }
    }
}
