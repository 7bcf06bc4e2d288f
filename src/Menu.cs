/*
 * Base for menus linked into a parent and submenu chain. Opening a menu first opens an inactive
 * parent, and closing a menu first closes its active submenu. When a menu is toggled and has a
 * GridLayoutGroup child, it shifts that layout by one cell width times its depth in the chain. It
 * also shifts the parent's layout when the parent is set to move.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public abstract class Menu : NetworkBehaviour
{
    [SerializeField] protected Menu parentMenu = null;
    [SerializeField] protected Menu subMenu = null;

    [SerializeField, Tooltip("True if this menu should be repositioned when its submenu is opened or closed.")]
    private bool moveOnToggleSubmenu = false;
    [SerializeField, Tooltip("The direction this menu moves when it's opened.")]
    private Vector2 moveDirection = Vector2.left;

    private GridLayoutGroup gridLayoutGroup = null;

    /* METHODS */
    // Virtual Methods
    public virtual void Open()
    {
        // The early return stops a second open from shifting the layout again.
        if (gameObject.activeSelf)
        {
            return;
        }

        ToggleState(true);
    }

    public virtual void Close()
    {
        if (subMenu && subMenu.gameObject.activeInHierarchy)
        {
            subMenu.Close();
        }

        ToggleState(false);
    }

    // Protected Methods
    protected virtual void Awake()
    {
        if (!gridLayoutGroup)
        {
            // Passing true also searches inactive children, so the layout is found while the menu
            // is hidden.
            gridLayoutGroup = GetComponentInChildren<GridLayoutGroup>(true);
        }
    }

    protected virtual void Start() { }

    protected virtual void Update() { }

    protected virtual void OnDestroy() { }

    /* PRIVATE */
    // Private Methods
    private void ToggleState(bool enabled)
    {
        if (enabled && parentMenu && !parentMenu.gameObject.activeSelf)
        {
            // Opening the parent recurses upward, so every inactive ancestor opens first.
            parentMenu.Open();
        }

        gameObject.SetActive(enabled);

        if (!gridLayoutGroup)
        {
            return;
        }

        Vector3 moveInDirection = Vector3.zero;
        float distanceToMove = 0;

        if (parentMenu && parentMenu.moveOnToggleSubmenu)
        {
            // Closing reverses the direction, so an open followed by a close returns the layout to
            // where it started.
            moveInDirection = enabled ? parentMenu.moveDirection : -parentMenu.moveDirection;
            distanceToMove = gridLayoutGroup.cellSize.x;

            MoveMenu(parentMenu, moveInDirection, distanceToMove, 0);
        }

        moveInDirection = enabled ? moveDirection : -moveDirection;
        distanceToMove = gridLayoutGroup.cellSize.x;

        MoveMenu(this, moveInDirection, distanceToMove, 0);
    }

    private void MoveMenu(Menu menu, Vector3 direction, float distance, int padding)
    {
        menu.gridLayoutGroup.padding.right = padding;
        // Offset is normalized direction × depth × cell width. ParentMenuCount runs on the menu
        // doing the toggle, so for a menu two levels deep with 200-wide cells moving left, both it
        // and its parent shift 400 units left.
        menu.gridLayoutGroup.transform.position += direction.normalized * ParentMenuCount(0) * distance;
    }

    private int ParentMenuCount(int count)
    {
        if (parentMenu)
        {
            // Counts ancestors recursively; a root menu returns 0 and so never shifts.
            return parentMenu.ParentMenuCount(count + 1);
        }

        return count;
    }
}
