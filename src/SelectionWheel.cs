/*
 * Lets the current player pick one of three power-ups from a radial UI. Start registers the
 * mutators by power-up index, links each to its tagged icon, then hides the wheel. SelectOption
 * raycasts the UI at the mouse, hands the chosen index (or -1) to the active player and hides the
 * wheel again. Icons are kept interactable and white only while that player holds the power-up,
 * through turn refreshes and PowerUpStateChanged events.
 */
using System.Collections.Generic;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MutatorNamespace;
using System;

public class SelectionWheel : NetworkBehaviour
{
    #region FIELDS
    /// <summary>
    /// Keyed by PowerUpIndex, the same index used for selectionWheelOptions and the player's
    /// PowerUps.
    /// </summary>
    private Dictionary<int, IInteractiveMutator> options = new Dictionary<int, IInteractiveMutator>();

    private IInteractiveMutator selectedOption;

    private EventSystem eventSystem = null;
    private GraphicRaycaster graphicRaycaster = null;
    private PointerEventData pointerEventData = null;

    /// <summary>
    /// Filled in Start; any index passed to UpdateOption must lie within this array.
    /// </summary>
    SelectionWheelOption[] selectionWheelOptions = new SelectionWheelOption[(int)Mutator.InteractiveTypes.Count];

    [SerializeField]
    private Image backImage = null;

    private GameManager gameManager = null;
    private MutatorManager mutatorManager = null;
    private CursorScript cursorScript = null;
    #endregion

    #region PUBLIC
    public void AddOption(IInteractiveMutator option)
    {
        if (!options.ContainsValue(option))
        {
            // Skips a mutator that is already stored, but a different mutator reusing a stored
            // PowerUpIndex makes Dictionary.Add throw.
            options.Add(option.PowerUpIndex, option);
        }
    }

    public void SelectOption()
    {
        pointerEventData = new PointerEventData(eventSystem);
        pointerEventData.position = Input.mousePosition;
        List<RaycastResult> raycastResults = new List<RaycastResult>();
        graphicRaycaster.Raycast(pointerEventData, raycastResults);
        SelectionWheelOption option = null;

        foreach (RaycastResult raycastResult in raycastResults)
        {
            // The first hit carrying a SelectionWheelOption decides the choice. If nothing is hit,
            // the previous selection stays.
            option = raycastResult.gameObject.GetComponent<SelectionWheelOption>();
            if (option == null)
            {
                continue;  
            }
            ChangeSelectedOption(option.OptionIndex);
            break;
                
        }

        int selectedOptionIndex = selectedOption != null ? selectedOption.PowerUpIndex : -1;
        Sprite selectedOptionSprite = selectedOption != null ? (selectedOption as Mutator)?.Icon : null;

        cursorScript.ChangeHelperIcon(selectedOptionSprite);

        if (MatchmakingSystem.IsOnline == false)
        {

            // Offline, both players share this machine, so the choice goes to whoever's turn it
            // is. Online it goes to the local chosen player.
            gameManager.WhoseTurnIsIt.SelectPowerUp(selectedOptionIndex);
        }

        else if(MatchmakingSystem.IsOnline == true)
        {
            gameManager.ChosenPlayer.SelectPowerUp(selectedOptionIndex);
            if (MatchmakingSystem.IsJoiningClient)
            {
                // The joining client also forwards the player's name and index so the server
                // applies the same selection.
                gameManager.ChosenPlayer.SelectPowerUpServerRpc(gameManager.ChosenPlayer.Name, selectedOption != null ? selectedOption.PowerUpIndex : -1);
            }
        }

        gameObject.SetActive(false);
    }

    public void RefreshPowerUpIcons()
    {
        foreach (var option in options)
        {
            // Get the power up this player (whose turn it currently is, or the local player online) has, of the type option >>SELECTED<< in the wheel.
            var powerUp = (MatchmakingSystem.IsOnline ? gameManager.ChosenPlayer : gameManager.WhoseTurnIsIt).PowerUps[option.Value.PowerUpIndex];
            
            // That power up exists (this player has the selected power up as one of theirs)
            if(powerUp != null)
            {
                UpdateOption(option.Key, true);
            }
            else
            {
                UpdateOption(option.Key, false);
                
            }
            
        }
    }

    public void RefreshBackButton()
    {
        // Unity's bool conversion treats a destroyed GameManager as missing too. The lookup is
        // repeated here because this can run before Start has filled the field.
        if (gameManager == false)
        {
            gameManager = GameObject.FindGameObjectWithTag("Game Manager")?.GetComponent<GameManager>();
        }

        if (gameManager == false || backImage == false)
        {
            return;
        }

        if(MatchmakingSystem.IsOnline == false)
        {
            backImage.sprite = gameManager.WhoseTurnIsIt.Sprite;
        }

        else
        {
            backImage.sprite = gameManager.ChosenPlayer.Sprite;
        }
    }
    #endregion



    #region PRIVATE
    private void Start()
    {
        // Has to run first, since the calls below read mutatorManager and gameManager.
        FindComponents();

        AddOption(mutatorManager.BridgeGapPowerUp);
        AddOption(mutatorManager.BombPowerUp);
        AddOption(mutatorManager.FlingPowerUp);

        selectionWheelOptions[mutatorManager.BridgeGapPowerUp.PowerUpIndex] = GameObject.FindGameObjectWithTag("Bridge Gap Selection Wheel Icon").GetComponent<SelectionWheelOption>();
        selectionWheelOptions[mutatorManager.BombPowerUp.PowerUpIndex] = GameObject.FindGameObjectWithTag("Bomb Selection Wheel Icon").GetComponent<SelectionWheelOption>();
        selectionWheelOptions[mutatorManager.FlingPowerUp.PowerUpIndex] = GameObject.FindGameObjectWithTag("Fling Selection Wheel Icon").GetComponent<SelectionWheelOption>();

        // Clears the selection at the end of every turn, so the next player starts with none.
        gameManager.EndTurnEvent += SelectNothing;

        gameManager.Cross.PowerUpStateChanged.AddListener(PowerUpStateChanged);
        gameManager.Circle.PowerUpStateChanged.AddListener(PowerUpStateChanged);

        RefreshPowerUpIcons();

        RefreshBackButton();
        
        // Starts with no selection, then hides the wheel until it is opened.
        ChangeSelectedOption(-1);
        gameObject.SetActive(false);
    }

    private void FindComponents()
    {

        eventSystem = GameObject.FindGameObjectWithTag("Canvas").GetComponent<EventSystem>();

        graphicRaycaster = GameObject.FindGameObjectWithTag("Canvas").GetComponent<GraphicRaycaster>();

        gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();

        mutatorManager = GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();

        cursorScript = GameObject.FindGameObjectWithTag("Cursor Helper Icon").GetComponent<CursorScript>();
    }

    private void PowerUpStateChanged(int playerIndex, int powerUpIndex, bool collected)
    {
        // -1 means no specific power-up and has no icon to update.
        if(powerUpIndex == -1)
        {
            return;
        }

        // Online, only changes for the locally chosen player affect this wheel.
        if(MatchmakingSystem.IsOnline == true && playerIndex != gameManager.ChosenPlayer.Index)
        {
            return;
        }

        if(gameManager == false)
        {
            gameManager = GameObject.FindGameObjectWithTag("Game Manager")?.GetComponent<GameManager>();

            if(gameManager == null)
            {
                return;
            }
        }

        UpdateOption(powerUpIndex, collected);
    }

    private void UpdateOption(int optionIndex, bool selectable)
    {
        // Skips icons whose tag lookup or serialized references are missing, rather than throwing.
        if (selectionWheelOptions[optionIndex] == null || selectionWheelOptions[optionIndex].Button == null || selectionWheelOptions[optionIndex].Icon == null)
        {
            return;
        }

        selectionWheelOptions[optionIndex].Button.interactable = selectable;
        // Black marks a power-up the player doesn't hold.
        selectionWheelOptions[optionIndex].Icon.color = selectable ? Color.white : Color.black;
        
    }

    private void ChangeSelectedOption(int optionIndex)
    {
        if (optionIndex == -1)
        {
            selectedOption = null;
        }

        // TryGetValue writes null when the key is absent, so -1 or any unregistered index leaves
        // nothing selected.
        options.TryGetValue(optionIndex, out selectedOption);
    }

    /// <summary>
    /// Subscribes to an event (OnEndTurn) so that no option is selected at the beginning of each turn.
    /// </summary>
    private void SelectNothing()
    {
        ChangeSelectedOption(-1);
    }

    #endregion
}
