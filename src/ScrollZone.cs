/*
 * Scrolls a target object's children list with the mouse wheel while the cursor is over the zone.
 * Wheel input changes the scrollbar value, and OnScroll turns that 0–1 value into the target's
 * local y. With 8 children, rowHeight 30 and a start y of 0, y runs from 0 to 90 and the handle
 * size is 5/8 = 0.625.
 */
using UnityEngine;
using UnityEngine.UI;

public class ScrollZone : MonoBehaviour
{
    private Scrollbar scrollbar = null;
    [SerializeField, Range(0.01f, 1f), Tooltip("Affects how quickly the scrollable zone is read through. 0.5 = default value. 1 = max speed.")]
    private float scrollSensitivity = 0.5f;
    [SerializeField]
    private GameObject targetScollable = null;
    private float minimumScrollYPosition = 0f;
    private float maximumScrollYPosition = 0f;
    [SerializeField]
    private float rowHeight = 0f;
    private bool cursorOverScrollZone = false;

    public void ToggleScrollState(bool enabled)
    {
        cursorOverScrollZone = enabled;
    }

    public void OnScroll()
    {
        targetScollable.transform.localPosition = new Vector3(targetScollable.transform.localPosition.x,
            Mathf.Lerp(minimumScrollYPosition, maximumScrollYPosition, scrollbar.value),
            targetScollable.transform.localPosition.z);
    }
    private void Awake()
    {
        scrollbar = GetComponent<Scrollbar>();
    }

    private void Start()
    {
        SetScrollPoints();
    }

    private void Update()
    {
        HandleScrolling();
    }

    private void HandleScrolling()
    {
        // Only a non-zero wheel delta while the zone is flagged counts. Scrolling up (positive y)
        // lowers the value: at 0.5 with delta 1 and sensitivity 0.5 it reaches 0, and clamping
        // stops it there.
        if (!cursorOverScrollZone || Input.mouseScrollDelta == Vector2.zero) return;

        scrollbar.value = Mathf.Clamp01(scrollbar.value - (Input.mouseScrollDelta.y * scrollSensitivity));
    }

    private void SetScrollPoints()
    {
        minimumScrollYPosition = targetScollable.transform.localPosition.y;
        float numChildren = targetScollable.transform.childCount;
        // Five rows fit in view, so only the rows beyond five need travel.
        maximumScrollYPosition = (minimumScrollYPosition + rowHeight * (numChildren - 5));
        scrollbar.size = 5f / numChildren;
    }

}
