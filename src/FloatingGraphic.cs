/*
 * Makes a graphic drift upward and fade out over its lifetime before the base class destroys it.
 */
using UnityEngine;
using UnityEngine.UI;

public class FloatingGraphic : DestroyAfterSetTime
{
    [SerializeField]
    [Tooltip("Sets the multiplier for controlling how quickly the game-object will move across the screen. 1 = default value.")]
    private float moveSpeedMultiplier = 1f;

    private Graphic graphic = null;

    protected override void Update()
    {
        base.Update();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }

    private void Awake()
    {
        graphic = GetComponent<Graphic>();
        // Starting from the maximum makes the fade ratio begin at 1, or fully opaque.
        lifetime = maximumLifetime;
    }

    private void FixedUpdate()
    {
        // Moves moveSpeedMultiplier world units upward per second.
        transform.position += Vector3.up * moveSpeedMultiplier * Time.deltaTime;

        if (graphic)
        {
            // Alpha is the fraction of lifetime left, e.g. a maximum of 2 with 0.5 remaining gives
            // 0.25.
            graphic.color = new Color(graphic.color.r, graphic.color.g, graphic.color.b, lifetime / maximumLifetime);
        }
    }
}
