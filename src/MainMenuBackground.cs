/*
 * Fills the menu background with counters on two timers: player counters every 0.3 s and power-up
 * counters every second, each with a random sprite from its own set. New counters are instantiated
 * into a fixed 120-slot array until its last slot is filled. After that the array is used as a
 * ring and existing counters are moved back into view instead. Both loops share the array and its
 * index.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class MainMenuBackground : MonoBehaviour
{
    // Background Counters
    [SerializeField] GameObject backgroundCounter = null;
    /// <summary>
    /// Filled in order through backgroundCounterIndex; once slot 119 holds a counter, spawning
    /// switches to reuse.
    /// </summary>
    private BackgroundCounter[] backgroundCounters = new BackgroundCounter[120];
    private int backgroundCounterIndex = 0;
    const float maximumPlayerCounterSpawnTime = 0.3f;

    [SerializeField] private Sprite[] playerCounterSprites = null;
    private float playerCounterSpawnTimer = 0;

    [SerializeField] private Sprite[] powerUpCounterSprites = null;
    private float powerUpCounterSpawnTimer = 0;
    const float maximumPowerUpCounterSpawnTime = 1;

    void Update()
    {
        SpawnCounterLoop(playerCounterSprites, ref playerCounterSpawnTimer, maximumPlayerCounterSpawnTime);
        SpawnCounterLoop(powerUpCounterSprites, ref powerUpCounterSpawnTimer, maximumPowerUpCounterSpawnTime);
    }

    private void SpawnCounterLoop(Sprite[] countersToSpawn, ref float spawnTimer, float maximumSpawnTime)
    {
        // When the timer runs out it is reset first, then a position is picked. x is random across
        // the screen width, inset by the sprite's width; y is one sprite width above the top. For
        // example, with a 1920-wide screen and a 64-wide sprite, x falls in [64, 1856).
        if (spawnTimer > 0)
            spawnTimer -= Time.deltaTime;
        else
        {
            spawnTimer = maximumSpawnTime;

            float counterBounds = backgroundCounter.GetComponent<Image>().sprite.textureRect.width;

            int spriteIndex = Random.Range(0, countersToSpawn.Length);

            float x_axis = Random.Range(counterBounds, Screen.width - counterBounds);
            float y_axis = Screen.height + counterBounds;

            Vector2 spawnPosition = new Vector2(x_axis, y_axis);

            // A filled last slot marks the array as full.
            if (backgroundCounters[backgroundCounters.Length - 1])
            {
                // Leave a counter that is still falling on screen as it is.
                if (!MoveCounter(spawnPosition))
                    return;
                backgroundCounters[backgroundCounterIndex].GetComponent<Image>().sprite = countersToSpawn[spriteIndex];

                // Can run past the end; MoveCounter wraps the index to 0 on its next call.
                backgroundCounterIndex++;
            }
            else
            {
                // Only taken during the first 120 spawns, while the index runs from 0 to 119.
                SpawnCounter(spawnPosition);
                backgroundCounters[backgroundCounterIndex].GetComponent<Image>().sprite = countersToSpawn[spriteIndex];

                backgroundCounterIndex++;
            }
        }
    }

    private void SpawnCounter(Vector2 spawnPosition)
    {
        GameObject counter = Instantiate(backgroundCounter, spawnPosition, Quaternion.identity, transform);
        backgroundCounters[backgroundCounterIndex] = counter.GetComponent<BackgroundCounter>();
    }

    // Moves the next counter back on screen; false while it is still on screen.
    private bool MoveCounter(Vector2 spawnPosition)
    {
        if (!(backgroundCounterIndex < backgroundCounters.Length))
        {
            backgroundCounterIndex = 0;
        }
        if (backgroundCounters[backgroundCounterIndex].IsOnScreen)
            return false;

        backgroundCounters[backgroundCounterIndex].MoveOnScreen(spawnPosition);
        return true;
    }
}
