/*
 * Base class for game mutators. It tracks whether a mutator is enabled, shows that by swapping its
 * button sprite, and routes toggles across the network. OnToggleActiveState toggles directly
 * offline. A host broadcasts the toggle to clients, and a joining client asks the server, which
 * then broadcasts. Start caches the GameManager and MutatorManager by tag, and ClearCounters
 * relies on that. Subclasses must supply ResetMutator and may override GenerateCounters.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace MutatorNamespace
{
    public abstract class Mutator : NetworkBehaviour
    {
        public enum InteractiveTypes
        {
            BridgeGapMutator,
            BombMutator,
            FlingMutator,
            /// <summary>
            /// As the last entry its value equals the number of entries before it, here 3.
            /// </summary>
            Count
        }
        
        public abstract void ResetMutator();

        protected bool isEnabled = false;
        public bool IsEnabled { get { return isEnabled; } protected set { isEnabled = value; } }

        [SerializeField, Tooltip("The name of the mutator.")]
        protected string mutatorName = null;
        public string Name { get { return mutatorName; } protected set { mutatorName = value; } }
        
        [SerializeField, Tooltip("The name of the tag applied to the counters that are spawned by this mutator. Leave empty if it's not applicable.")]
        protected string counterTag = null;
        [SerializeField] protected Button mutatorButton = null;
        [SerializeField] protected Sprite icon = null;
        public Sprite Icon { get { return icon; } protected set { icon = value; } }
        [SerializeField] protected Sprite tileSprite = null;
        [SerializeField] protected Sprite tickSprite = null;

        protected GameManager gameManager = null;
        protected MutatorManager mutatorManager = null;
        
        public virtual void GenerateCounters() { }

        public virtual void RegenerateCounters()
        {
            // Clearing first stops the regenerated counters from stacking onto the old ones.
            ClearCounters();
            GenerateCounters();
        }

        /// <summary>
        /// RequireOwnership false lets any client call this. The server then relays to every
        /// client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        protected void ToggleActiveStateServerRpc()
        {
            ToggleActiveStateClientRpc();
        }

        [ClientRpc]
        protected void ToggleActiveStateClientRpc()
        {
            ToggleActiveState();
        }

        public void OnToggleActiveState()
        {
            if (!MatchmakingSystem.IsOnline)
            {
                ToggleActiveState();
                return;
            }
            
            if (MatchmakingSystem.IsHostClient)
            {
                // The host sends the ClientRpc straight away, and it also runs on the host itself.
                ToggleActiveStateClientRpc();
            }
            else if (MatchmakingSystem.IsJoiningClient)
            {
                ToggleActiveStateServerRpc();
            }
        }

        protected virtual void Awake()
        {
            
        }

        protected virtual void Start()
        {
            // Throws if either tagged object is missing, because GetComponent is called on the
            // lookup result without a null check.
            gameManager = GameObject.FindGameObjectWithTag("Game Manager").GetComponent<GameManager>();
            mutatorManager = GameObject.FindGameObjectWithTag("Mutator Manager").GetComponent<MutatorManager>();
        }

        protected virtual void Update()
        {
            
        }

        protected virtual void Enable()
        {
            IsEnabled = true;
            // The tick sprite marks the mutator as enabled, and the tile sprite marks it as
            // disabled.
            mutatorButton.image.sprite = tickSprite;
        }

        protected virtual void Disable()
        {
            IsEnabled = false;
            mutatorButton.image.sprite = tileSprite;
        }

        protected virtual void ToggleActiveState()
        {
            if (!isEnabled)
            {
                Enable();
            }
            else
            {
                Disable();
            }
        }

        protected void ClearCounters()
        {
            // Joining clients return without destroying anything.
            if (MatchmakingSystem.IsJoiningClient) { return; }
            
            foreach (Cell cell in gameManager.Cells)
            {
                // Empty cells are skipped. Only counters carrying this mutator's counterTag are
                // destroyed.
                if (cell.Counter && cell.Counter.CompareTag(counterTag))
                {
                    Destroy(cell.Counter.gameObject);
                }
            }
            
            // Tile states are refreshed after the destroy calls so the board reflects the cleared
            // cells.
            gameManager.UpdateTileStates();
        }
    }
}
