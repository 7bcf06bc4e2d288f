/*
 * Defines the contract for mutators a player can trigger on the board, with default bodies for
 * spawning, icon tinting and use effects. ShouldSpawn decides whether a power-up is handed out,
 * PowerUpStateChanged tints the two players' icons, and PowerUpUsed refreshes tiles and plays the
 * particle and sound after a use. Static state is shared by every implementer: a cached
 * GameManager, audio sources keyed by GameObject tag, and two events. FindAudioSources fills the
 * sources, and ResetStaticVariables clears all of it.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MutatorNamespace
{
    public interface IInteractiveMutator
    {
        public Mutator.InteractiveTypes InteractiveType { get; set; }
        public int PowerUpIndex { get; set; }
        public int SpawnChance { get; set; }
        public int PreviousPlayerToGetPowerUp { get; set; }
        public Image CrossesPowerUpIcon { get; set; }
        public Image CirclesPowerUpIcon { get; set; }
        public AudioClip OnUseSound { get; set; }
        public GameObject OnUseParticleEffect { get; set; }

        public bool IsPlacementValid(Cell pressedTile);
        public bool Use(int pressedTile, ref bool placePlayerIdentityCounter);

        [ClientRpc]
        public void PowerUpUsedJoiningClientRpc(int pressedTile);
        public void ToggleTiles();

        private static GameManager gameManager = null;
        /// <summary>
        /// Keyed by GameObject tag, and a value may be null when a mutator has no AudioSource
        /// component. PlayOnUseSound checks for that.
        /// </summary>
        private static Dictionary<string, AudioSource> mutatorAudioSources = new Dictionary<string, AudioSource>();

        #region Events

        public static UnityEvent PowerUpUsedEvent { get; set; } = new UnityEvent();
        public static UnityEvent PowerUpResolvedEvent { get; set; } = new UnityEvent();
        
        #endregion
        
        public static void FindAudioSources()
        {
            Mutator[] mutators = Object.FindObjectsByType<Mutator>(FindObjectsSortMode.None);
            
            for (int i = 0; i < mutators.Length; i++)
            {
                // The ContainsKey check keeps the first AudioSource found for each tag, so calling
                // this again adds only tags not yet stored.
                if (mutators[i] is IInteractiveMutator && !mutatorAudioSources.ContainsKey(mutators[i].gameObject.tag))
                {
                    mutatorAudioSources.Add(mutators[i].gameObject.tag, mutators[i].GetComponent<AudioSource>());
                }
            }
        }
        
        public bool ShouldSpawn(bool isEnabled, int spawnChance, int nextPlayersIndex)
        {
            // Random.Range with ints returns 0 to 99. So a spawnChance of 30 succeeds on 30 of 100
            // rolls, 0 never succeeds, and 100 or more always does. The same player index is
            // refused twice in a row.
            if (!isEnabled || PreviousPlayerToGetPowerUp == nextPlayersIndex || Random.Range(0, 100) >= spawnChance)
            {
                return false;
            }
            
            // The recipient is recorded only on success, so a refused roll leaves the last
            // recipient unchanged.
            PreviousPlayerToGetPowerUp = nextPlayersIndex;
            
            return true;
        }
        
        public void PowerUpStateChanged(int playerIndex, int powerUpIndex, bool collected)
        {
            if (!gameManager)
            {
                // Looked up once and cached in the shared static. If nothing carries the tag, the
                // method returns without changing either icon.
                gameManager = GameObject.FindGameObjectWithTag("Game Manager")?.GetComponent<GameManager>();
            }
            if (!gameManager)
            {
                return;
            }
            
            Color iconColour = collected ? Color.white : Color.black;
            
            
            // -1 matches any power-up. With PowerUpIndex 2, calls with 2 or -1 recolour the icon,
            // and a call with 1 returns.
            if (powerUpIndex != PowerUpIndex && powerUpIndex != -1)
            {
                return;
            }

            // A player index matching neither Cross nor Circle leaves both icons unchanged.
            if (playerIndex == gameManager.Cross.Index)
            {
                CrossesPowerUpIcon.color = iconColour;
            }
            else if (playerIndex == gameManager.Circle.Index)
            {
                CirclesPowerUpIcon.color = iconColour;
            }
        }
        
        public void PowerUpUsed(int pressedTile)
        {
            // Expects gameManager to be cached already by PowerUpStateChanged or
            // RemovePowerUpFromPlayers, since this method does not look it up.
            gameManager.UpdateTileStates();

            DestroyAfterSetTime particleDestroyTimer = null;
            if (OnUseParticleEffect != null)
            {
                // Spawns at the pressed cell's position shifted by GameManager.VFXOffset. The
                // timer stays null if the prefab lacks DestroyAfterSetTime.
                particleDestroyTimer = Object.Instantiate(OnUseParticleEffect, gameManager.Cells[pressedTile].transform.position + GameManager.VFXOffset, Quaternion.identity).GetComponent<DestroyAfterSetTime>();
                
            }
            if (OnUseSound != null)
            {
                // The lookup key is the enum name, so it finds a source only when a mutator's tag
                // equals that name.
                PlayOnUseSound(InteractiveType.ToString(), OnUseSound);
            }
            if (PowerUpUsedEvent != null && particleDestroyTimer)
            {
                // Hooks PowerUpResolved to the particle's destruction, so PowerUpResolvedEvent
                // follows PowerUpUsedEvent once the effect ends. With no particle timer, neither
                // event fires.
                particleDestroyTimer.OnDestroyEvent.AddListener(PowerUpResolved);
                PowerUpUsedEvent.Invoke();
            }
        }

        public static void PowerUpResolved()
        {
            PowerUpResolvedEvent?.Invoke();
        }

        public static void RemovePowerUpFromPlayers(IInteractiveMutator mutator, Button mutatorButton)
        {
            if (!gameManager)
            {
                gameManager = GameObject.FindGameObjectWithTag("Game Manager")?.GetComponent<GameManager>();
            }
            if (!gameManager)
            {
                return;
            }

            // Removes the power-up by this mutator's PowerUpIndex from both players, whoever holds
            // it.
            gameManager.Cross.RemovePowerUp(mutator.PowerUpIndex);
            gameManager.Circle.RemovePowerUp(mutator.PowerUpIndex);
        }

        public void Used()
        {
        }
        
        public static void PlayOnUseSound(string mutatorTag, AudioClip soundToPlay)
        {
            // Returns silently if the tag was never registered, the clip is null, or the stored
            // source is null.
            if (!mutatorAudioSources.ContainsKey(mutatorTag) || soundToPlay == null || mutatorAudioSources[mutatorTag] == null)
            {
                return;
            }

            var mutatorAudioSource = mutatorAudioSources[mutatorTag];
            mutatorAudioSource.clip = soundToPlay;

            // Volume is read on every play, so an SFX setting change applies from the next sound.
            mutatorAudioSource.volume = OptionsMenu.SFXVolume;

            mutatorAudioSource.Play();
        }
        
        public static void ResetStaticVariables()
        {
            // Static members outlive a scene, so this clears the cached manager and audio sources.
            // It also replaces both events with fresh instances after removing their listeners.
            gameManager = null;
            mutatorAudioSources.Clear();
            PowerUpUsedEvent.RemoveAllListeners();
            PowerUpUsedEvent = new UnityEvent();
            PowerUpResolvedEvent.RemoveAllListeners();
            PowerUpResolvedEvent = new UnityEvent();
        }
    }
}
