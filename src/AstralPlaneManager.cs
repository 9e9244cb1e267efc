using System;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using ZALVIFEN;

public class AstralPlaneManager : NetworkBehaviour, IPreAwake
{
    [SerializeField] private Transform masterLookTarget;
    [SerializeField] private DisplayOrb scoreDisplayOrb;
    [SerializeField] private Animator entropyWizAnim;
    [SerializeField] private Transform quotaRoomSpawnContainer;
    [SerializeField] private GameObject astralCameraObj;
    [SerializeField] private GameObject astralPlaneHolderObj;

    [Header("Quota Room")]
    [Tooltip("Delay to wait until showing the score.")]
    [SerializeField, Min(0f)] public float freeRoamTime = 8f;
    [SerializeField, Min(0f)] public float scoreDisplayDelay = 3f;
    [SerializeField, Min(0f)] public float postScoreDelay = 3f;
    [SerializeField, Min(0f)] public float endDelay = 1.5f;

    [Header("Audio")]
    [SerializeField] private EventReference musicEvent;
    [SerializeField] private EventReference wizardApprovalVO;
    [SerializeField] private EventReference wizardDisapprovalVO;
    [SerializeField] private EventReference wizardPunchSFX;
    [SerializeField] private EventReference wizardFingerSFX;
    [SerializeField] private EventReference wizardSnapSFX;
    [SerializeField] private EventReference wizardThumbsUpSFX;
    [SerializeField] private EventReference scoreSFX;
    [SerializeField] private EventReference rewardSFX;

    private NetworkStartPosition[] quotaRoomSpawnPoints;

    private bool astralPlaneActive;
    public bool AstralPlaneActive => astralPlaneActive;

    private GameManager gameManager => GameManager.Instance;
    private DungeonManager dungeonManager => DungeonManager.Instance;
    private ZALVIFEN.UIGame uiGame => UIManager.Instance.uiGame;

    public static AstralPlaneManager Instance { get; private set; }

    public void PreAwake()
    {
        // The first instance to pre-awake wins; later copies destroy their own object.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(gameObject);
        }
        
        // Inactive children are included so spawn points are found even while the room is hidden.
        quotaRoomSpawnPoints = quotaRoomSpawnContainer.GetComponentsInChildren<NetworkStartPosition>(true);
    }

    public void Awake()
    {
        // The event is static, so OnDestroy must unsubscribe or a destroyed instance would still
        // be called.
        GameManager.OnGameStateChangedAction += OnGameStateChanged;
    }

    private void OnDestroy()
    {
        GameManager.OnGameStateChangedAction -= OnGameStateChanged;
    }
    
    private void OnGameStateChanged()
    {
        // The astral plane holder is shown only in the AstralPlane state and hidden in every other
        // one.
        astralPlaneHolderObj.SetActive(GameManager.Instance.CurrentGameState == GameManager.GameState.AstralPlane);
    }

    #region Player Teleportation
    
    /// <summary>
    /// Sequence that plays when the player enters the quota room.
    /// </summary>
    /// <param name="reachedQuota">A context for the scenario, depending on the players score.</param>
    [Server]
    public void SvAstralPlaneSequence(bool reachedQuota, float delayTime = -1f)
    {
        StopCoroutine(ASequence());
        StartCoroutine(ASequence());

        // --- MAIN ---
        IEnumerator<object> ASequence()
        {
            // Stays true from setup until RestartGame and RpcEndPhase have run at the end of the
            // sequence.
            astralPlaneActive = true;
            RpcSetupPhase();
            yield return new WaitForSeconds(1f);
            SvTeleportAllPlayersToQuotaRoom();
            yield return new WaitForSeconds(1f);
            RpcSetLookDirection();
            
            // One second has already passed since the teleport, so the default subtracts it: with
            // freeRoamTime 8 the wait is 7, giving 8 seconds after teleport. Any delayTime above
            // -1 is used as is.
            float freeRoamTimer = (delayTime <= -1) ? freeRoamTime - 1f : delayTime;
            
            yield return new WaitForSeconds(freeRoamTimer);
            
            RpcMasterRevealPhase();
            yield return new WaitForSeconds(scoreDisplayDelay);
            
            RpcShowScore();
            scoreDisplayOrb.CmdBeginDisplaySequence();
            // The approval wait is longer than the disapproval wait, matching their animations,
            // and the orb fade-out follows either one.
            yield return new WaitForSeconds(scoreDisplayOrb.DisplayDuration);
            
            if (reachedQuota)
            {
                RpcPlayApprovalAnim();
                yield return new WaitForSeconds(4f);
            }
            else
            {
                RpcPlayDisapprovalAnim();
                yield return new WaitForSeconds(2f);
            }
            
            yield return new WaitForSeconds(scoreDisplayOrb.FadeoutDuration);

            if (reachedQuota)
            {
                // Win Condition (DEMO vs RELEASE)
                if (gameManager.DemoMode)
                {
                    // Demo Win Sequence
                    RpcDemoEnd();
                    yield return new WaitForSeconds(postScoreDelay);
                    
                    // Set the game off into the sunset
                    gameManager.SvGameOver();
                }
                else
                {
                    // Award Gold
                    yield return new WaitForSeconds(1f);
            
                    // Play Money Animation, Award Gold at proper moment
                    bool unlockedHubKeyThisGame = !(gameManager.UnlockedHubKey);
                    // Both values are read before gold is awarded and before RestartGame, so
                    // clients get the pre-reward state as RPC arguments.
                    int nextQuota = gameManager.GetNextQuotaScoreGoal();
                    
                    RpcRewardPhase(unlockedHubKeyThisGame, nextQuota);
                    // This matches the client's postScoreDelay wait before the reward SFX, so gold
                    // is granted as that sound plays.
                    yield return new WaitForSeconds(postScoreDelay);
                    
                    gameManager.AwardGoldBasedOnScore();

                    // The extra wait happens only when the client-side reward gesture plays.
                    if (gameManager.GetGoldRewardBasedOnScore() > 0)
                    {
                        yield return new WaitForSeconds(4f);
                    }
                }
            }
            else
            {
                // Lose Sequence
                RpcGameOverPhase();
                yield return new WaitForSeconds(3.5f);
            }
            
            yield return new WaitForSeconds(endDelay);

            // Go back to HUB area
            gameManager.RestartGame(reachedQuota);
            RpcEndPhase();
            
            // Quota has ended
            astralPlaneActive = false;
        }
    }
    
    /// <summary>
    /// Server teleports all players into the Quota room.
    /// </summary>
    [Server]
    private void SvTeleportAllPlayersToQuotaRoom()
    {
        // With no spawn points, nobody is moved and third-person view is not forced.
        if (quotaRoomSpawnPoints.Length == 0)
        {
            Debug.LogError("[GameManager] No quota room spawn points found!");
            return;
        }

        // Counts only non-null pawns, so players are spread over the points in turn; with 5
        // players and 4 points, the fifth shares the first point.
        int index = 0;
        foreach (Pawn pawn in gameManager.playersByPlayerId.Values)
        {
            if(pawn == null) continue;
            
            int spawnIndex = index % quotaRoomSpawnPoints.Length;
            NetworkStartPosition targetSpawn = quotaRoomSpawnPoints[spawnIndex];

            // Server teleports them.
            pawn.SvTeleport(targetSpawn.transform.position);
            // Also set their last grounded position so they don't fall back to the main menu world on the next fall check.
            pawn.SvSetLastGroundedPosition(targetSpawn.transform.position);

            index++;
        }
        
        // Force all players to be in third person mode
        RpcSetThirdPersonViewMode();
    }

    /// <summary>
    /// Teleports a specific player to a spawn.
    /// </summary>
    [Server]
    public void SvTeleportPlayerToRandomSpawn(Pawn player)
    {
        // The integer overload of Random.Range excludes the upper bound, so the index stays inside
        // the array.
        NetworkStartPosition targetSpawn = quotaRoomSpawnPoints[UnityEngine.Random.Range(0, quotaRoomSpawnPoints.Length)];
        player.SvTeleport(targetSpawn.transform.position);
        player.SvSetLastGroundedPosition(targetSpawn.transform.position);
    }

    #endregion

    [ClientRpc]
    private void RpcSetThirdPersonViewMode()
    {
        foreach (Pawn pawn in gameManager.playersByPlayerId.Values)
        {
            if(pawn == null) continue;
            pawn.PawnCamera.SetOverrideForceViewMode(PawnCamera.ViewMode.ThirdPerson);
        }
    }
    
    [ClientRpc]
    private void RpcSetupPhase()
    {
        // Disable world cam
        astralCameraObj.SetActive(true);
    }

    [ClientRpc]
    private void RpcEndPhase()
    {
        // Undoes RpcSetupPhase and releases the forced view mode set by RpcSetThirdPersonViewMode.
        astralCameraObj.SetActive(false);
        
        // Release ALL cameraOverrideViewModes
        foreach (Pawn pawn in gameManager.playersByPlayerId.Values)
        {
            if(pawn == null) continue;
            pawn.PawnCamera.SetOverrideForceViewMode(null);
        }
        
        // Start Lobby music again
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.StartLobbyMusic();
        }
    }

    [ClientRpc]
    private void RpcShowScore()
    {
        // Play Score Displayer SFX
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.PlayEvent(scoreSFX);
        }
    }

    [ClientRpc]
    private void RpcMasterRevealPhase()
    {
        // Close all UI Game panels so NOBODY is looking at anything, yet
        uiGame.uiGameOver.Close();
        uiGame.uiGameRoundEnd.Close();
    }

    private System.Collections.IEnumerator PlayApprovalAnimation()
    {
        // Play Anim
        entropyWizAnim.SetTrigger("Approve");
        
        // Play VO, make sure it plays as the hand is already in place ready to snap
        yield return new WaitForSeconds(0.5f);
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.PlayEvent(wizardApprovalVO);
        }
        
        // Play sound FX at another moment in the anim for the snap
        if (audioManager != null)
        {
            audioManager.PlayEvent(wizardThumbsUpSFX);
        }
        
    }

    private System.Collections.IEnumerator PlayDelayedTransitionSequence()
    {
        // Trigger Anim, transition occurs at hand gesture
        entropyWizAnim.SetTrigger("Teleport");
        
        // Wait, then transition to Demo Mode
        yield return new WaitForSeconds(endDelay);
        
        // Play SFX at proper point in the animation (hand snap)
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.PlayEvent(wizardSnapSFX);
        }
        
        yield return new WaitForSeconds(3f);

        // THEN FADE INTO DEMO MODE (Demo UI screen)
        uiGame.uiDemoScreen.Open();
    }
    
    /// <summary>
    /// End game, go back to "Title" screen
    /// </summary>
    /// <returns></returns>
    private System.Collections.IEnumerator PlayGameOverAnimation()
    {
        // Trigger Anim, transition occurs at hand gesture
        entropyWizAnim.SetTrigger("Squish");
        
        // Play sound FX at another moment in the anim for the punch (middle of the anim)
        yield return new WaitForSeconds(0.25f);
        
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.PlayEvent(wizardPunchSFX);
        }
        
        // Wait, then transition to Game Over screen
        yield return new WaitForSeconds(3f);
        
        // Stop all Audio
        audioManager?.StopCurrentAmbience();
        audioManager?.StopCurrentMusic();
        
        // THEN FADE INTO GAME OVER
        UIManager.Instance.uiGame.midGameBgOverlay.FadeInInstant();
        uiGame.uiGameOver.ClOnGameOver(gameManager.TotalScore, gameManager.CurrentQuotaScoreGoal, gameManager.CurrentRound);
        
        // Set Main Camera obj to false
        astralCameraObj.SetActive(false);
    }

    [ClientRpc]
    private void RpcPlayApprovalAnim()
    {
        StopCoroutine(PlayApprovalAnimation());
        StartCoroutine(PlayApprovalAnimation());
    }

    /// <summary>
    /// Plays a disapproval animation for the EntropyWiz. Signals a QUOTA Lose state for the player.
    /// </summary>
    [ClientRpc]
    private void RpcPlayDisapprovalAnim()
    {
        entropyWizAnim.SetTrigger("Disapprove");
        
        if (Service.Get(out AudioManager audioManager))
        {
            audioManager.PlayEvent(wizardDisapprovalVO);
        }
        
        if (audioManager != null)
        {
            audioManager.PlayEvent(wizardFingerSFX);
        }
    }
    
    [ClientRpc]
    private void RpcRewardPhase(bool unlockedHubKeyThisGame, int nextQuota)
    {
        StopCoroutine(PlayRewardAnim());
        StartCoroutine(PlayRewardAnim());
        
        // Runs on each client, so the gold amount is computed locally from the client's
        // GameManager.
        IEnumerator<object> PlayRewardAnim()
        {
            // Award Gold
            int goldRewardAmount = gameManager.GetGoldRewardBasedOnScore();

            // If player is getting nothing, skip the reward gesture
            if (goldRewardAmount > 0)
            {
                // Play Reward Gesture
                entropyWizAnim.Play("Reward");
                yield return new WaitForSeconds(postScoreDelay);
                
                // Play SFX
                if (Service.Get(out AudioManager audioManager))
                {
                    audioManager.PlayEvent(rewardSFX);
                }
            }
            
            // Trigger Anim, transition occurs at hand gesture
            entropyWizAnim.SetTrigger("Teleport");
            yield return new WaitForSeconds(endDelay);
            
            // Play SFX at proper point in the animation (hand snap)
            if (Service.Get(out AudioManager audioManager2))
            {
                audioManager2.PlayEvent(wizardSnapSFX);
            }
    
            yield return new WaitForSeconds(3f);
            
            // Uses the nextQuota and unlock flag sent by the server, since local state may already
            // have changed.
            uiGame.uiGameWin.Open(gameManager.CurrentQuotaScoreGoal, nextQuota, goldRewardAmount, unlockedHubKeyThisGame);
        }
    }

    /// <summary>
    /// Ends the demo. Player is notified that they are finished with the Demo.
    /// </summary>
    [ClientRpc]
    private void RpcDemoEnd()
    {
        StopCoroutine(PlayDelayedTransitionSequence());
        StartCoroutine(PlayDelayedTransitionSequence());
    }

    [ClientRpc]
    private void RpcGameOverPhase()
    {
        StopCoroutine(PlayGameOverAnimation());
        StartCoroutine(PlayGameOverAnimation());
    }
    
    [ClientRpc]
    private void RpcSetLookDirection()
    {
        CameraManager.Instance.ForceLookAtTarget(masterLookTarget);
    }
}
