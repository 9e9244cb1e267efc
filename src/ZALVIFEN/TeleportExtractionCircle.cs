/*
 * A networked extraction point that moves nearby players out of the round after a countdown. When
 * it is used, the server first checks whether any living, unextracted player stands at or beyond
 * missingPlayerMinDist; if so, it shows a fading warning on clients instead of starting. Otherwise
 * the server runs the countdown coroutine, and an RPC starts the same coroutine on remote clients
 * so that VFX and FMOD loops play on every peer. Only the server publishes the timer and extracts
 * players inside circleRadius. extractCoroutine is non-null for the whole sequence and blocks new
 * interactions until it ends.
 */
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;

namespace ZALVIFEN {
  public class TeleportExtractionCircle : Interactable {
    [SerializeField] private float waitTime = 2f;
    [SerializeField] private float teleportWaitTime = .5f;
    [SerializeField] private float circleRadius = 1f;

    [Header("SFX")]
    [SerializeField] private EventReference idleLoopSfx;
    [SerializeField] private EventReference activateSfx;
    [SerializeField] private EventReference activatingLoopSfx;
    [SerializeField] private EventReference teleportStartSfx;
    [SerializeField] private EventReference teleportFinishedSfx;

    [Header("VFX")]
    [SerializeField] private GameObject extractLoopObj;
    [SerializeField] private ParticleSystem extractLoopVfx;
    [SerializeField] private GameObject teleportLoopObj;
    [SerializeField] private ParticleSystem finishedVfx;

    [Header("Missing Players Display")]
    [SerializeField] private float missingPlayerMinDist = 10f;
    [SerializeField] private float missingPlayersDuration;
    [SerializeField] private float fadeDuration;
    [SerializeField] private Transform displayRoot;
    [SerializeField] private TMP_Text displayText;
    [SerializeField] private AnimationCurve alphaCurve;
    [SerializeField] private AnimationCurve scaleCurve;
    [SerializeField] private ParticleSystem displayLoopVfx;

    private Coroutine missingPlayersCoroutine;
    private Coroutine extractCoroutine;

    private FMOD.Studio.EventInstance _idleLoopInstance;
    private FMOD.Studio.EventInstance _activatingLoopInstance;

    public static event System.Action<TeleportExtractionCircle> OnSpawned;
    public static event System.Action<TeleportExtractionCircle> OnExtractionStarted;
    public static event System.Action<TeleportExtractionCircle> OnExtractionEnded;

    protected override void Awake() {
      base.Awake();
    }

    public override void OnStartClient() {
      base.OnStartClient();
      
      OnSpawned?.Invoke(this);

      // The idle loop plays from spawn, and the activating loop is held here so ExtractCoroutine
      // can start and stop it; both follow this transform.
      if (Service.Get(out AudioManager am)) {
        _idleLoopInstance = am.PlayLoopingEvent(idleLoopSfx, Vector3.zero, 1f, true, transform);
        _activatingLoopInstance = am.PlayLoopingEvent(activatingLoopSfx, Vector3.zero, 1f, true, transform, false);
      }
    }

    private void OnEnable() {
    }

    protected override void OnDestroy() {
      base.OnDestroy();

      // The isValid guards cover peers where no AudioManager was found and the instances were
      // never created.
      if (_idleLoopInstance.isValid()) {
        _idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
        _idleLoopInstance.release();
      }
      
      if (_activatingLoopInstance.isValid()) {
        _activatingLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
        _activatingLoopInstance.release();
      }
    }

    public override bool CanInteract(NetworkIdentity identity) {
      // On remote clients extractCoroutine is set by RpcBeginExtract, so the prompt is refused
      // there too while a countdown runs.
      return base.CanInteract(identity) && extractCoroutine == null;
    }

    public override void Interact(NetworkIdentity identity) {
      if (!CanInteract(identity)) {
        return;
      }

      base.Interact(identity);

      // Clients go through the command; a server or host calls TryExtract directly.
      if (!isServer) {
        CmdTryExtract();
      } else {
        TryExtract();
      }
    }

    /// <summary>
    /// requiresAuthority is off because no player owns the circle, so any client may ask.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdTryExtract() {
      TryExtract();
    }

    [Server]
    private void TryExtract() {
      if (extractCoroutine != null) {
        return;
      }

      // The distance check runs only while no warning is showing, so using the circle a second
      // time during the warning skips it and starts extraction. On a host the RPC restarts this
      // coroutine, so the host runs a single copy.
      if (missingPlayersCoroutine == null && AreAnyMissingPlayersFromExtraction()) {
        missingPlayersCoroutine = StartCoroutine(DisplayMissingPlayersCoroutine());
        RpcBeginDisplaySequence();
        return;
      }
      
      BeginExtract();
    }

    private bool AreAnyMissingPlayersFromExtraction() {
      // Squared distances avoid a square root; with missingPlayerMinDist 10 the limit is 100, and
      // a player at offset (6, 0, 8) has 100 and counts as missing.
      float minDistSqr = missingPlayerMinDist * missingPlayerMinDist;

      // Null, dead and already extracted players are skipped, so an empty or all-skipped roster
      // returns false.
      foreach (Pawn player in GameManager.Instance.playersByPlayerId.Values) {
        if (player == null) {
          continue;
        }

        bool isUnrelevant = player.IsDead || player.IsExtracted;
        if (isUnrelevant) {
          continue;
        }

        Vector3 delta = player.transform.position - transform.position;
        float sqrDist = delta.sqrMagnitude;
        if (sqrDist >= minDistSqr) {
          return true;
        }
      }
      return false;
    }

    [ClientRpc]
    private void RpcBeginDisplaySequence() {
      if (missingPlayersCoroutine != null) {
        StopCoroutine(missingPlayersCoroutine);
      }
      missingPlayersCoroutine = StartCoroutine(DisplayMissingPlayersCoroutine());
    }
    
    /// <summary>
    /// The server runs this coroutine only as a timer that keeps missingPlayersCoroutine set; every
    /// visual step is guarded by isClient.
    /// </summary>
    private IEnumerator DisplayMissingPlayersCoroutine() {
      if (isClient) {
        RefreshLocalInteractable();

        displayRoot.gameObject.SetActive(true);
        displayLoopVfx.Play(true);
      }

      float timer = 0f;
      while (timer < fadeDuration) {
        timer += Time.deltaTime;

        if (isClient) {
          // timer can overshoot fadeDuration on the last frame, so t can end slightly above 1.
          float t = timer / fadeDuration;
          displayText.alpha = alphaCurve.Evaluate(t);
          displayText.transform.localScale = Vector3.one * scaleCurve.Evaluate(t);
        }

        yield return null;
      }

      yield return new WaitForSeconds(missingPlayersDuration);
      
      if (isClient) {
        displayLoopVfx.Stop(true);
      }

      // Fade out
      timer = 0f;
      while (timer < fadeDuration) {
        timer += Time.deltaTime;

        if (isClient) {
          // Reversing t replays the same curves backwards for the fade-out.
          float t = 1 - timer / fadeDuration;
          displayText.alpha = alphaCurve.Evaluate(t);
          displayText.transform.localScale = Vector3.one * scaleCurve.Evaluate(t);
        }

        yield return null;
      }

      // Clearing the handle lets the next TryExtract run the distance check again.
      missingPlayersCoroutine = null;

      if (isClient) {
        displayRoot.gameObject.SetActive(false);
        RefreshLocalInteractable();
      }
    }

    private void BeginExtract() {
      // The server starts its own countdown before telling clients, then raises the static start
      // event locally.
      extractCoroutine = StartCoroutine(ExtractCoroutine());
      RpcBeginExtract();
      OnExtractionStarted?.Invoke(this);
    }

    private IEnumerator ExtractCoroutine() {
      // An extraction started during the warning cuts the warning short and hides it at once.
      if (missingPlayersCoroutine != null) {
        StopCoroutine(missingPlayersCoroutine);
        displayRoot.gameObject.SetActive(false);
      }

      extractLoopVfx.Play();

      if (extractLoopObj != null) {
        extractLoopObj.SetActive(true);
      }

      _idleLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
      _activatingLoopInstance.start();
      
      // With waitTime 2.5 the server publishes 2, then 1, 0 and 0 (the cast truncates -0.5), and
      // extraction fires after 3 seconds, because the loop steps whole seconds until timeLeft is
      // no longer positive.
      float timeLeft = waitTime;
      
      if (isServer) {
        GameManager.Instance.NetworkextractionTimerSeconds = (int)waitTime;
      }

      while (timeLeft > 0) {
        yield return new WaitForSeconds(1);

        timeLeft -= 1;
        
        if (isServer) {
          GameManager.Instance.NetworkextractionTimerSeconds = (int)timeLeft;
        }
      }

      if (isServer) {
        // Clients run the same timing only for visuals; extraction and round logic happen on the
        // server alone.
        SvOnExtract();
      }

      finishedVfx.Play();
      extractLoopVfx.Stop();
      
      if (extractLoopObj != null) {
        extractLoopObj.SetActive(false);
      }
      
      _idleLoopInstance.start();
      _activatingLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
      
      if (Service.Get(out AudioManager am)) {
        am.PlayEvent(teleportStartSfx, Vector3.zero, 1f, false);
      }

      // After the teleportWaitTime gap, the finished sound plays; clearing extractCoroutine then
      // reopens the circle for interaction.
      yield return new WaitForSeconds(teleportWaitTime);
      
      if (Service.Get(out am)) {
        am.PlayEvent(teleportFinishedSfx, Vector3.zero, 1f, false);
      }
      OnExtractionEnded?.Invoke(this);

      extractCoroutine = null;
    }
    
    private void SvOnExtract() {
      GameManager.Instance.SvExtractionCompleted();
      SvExtractPlayers();
    }
    
    private void SvExtractPlayers() {
      // The range is inclusive: with circleRadius 1, a player exactly 1 unit away is extracted.
      float circleRadiusSqr = circleRadius * circleRadius;
      
      foreach (Pawn player in GameManager.Instance.playersByPlayerId.Values) {
        if (player == null) {
          continue;
        }
        
        bool isUnrelevant = player.IsDead || player.IsExtracted;
        if (isUnrelevant) {
          continue;
        }
        
        Vector3 delta = player.transform.position - transform.position;
        float sqrDist = delta.sqrMagnitude;
        bool isWithinMinDist = sqrDist <= circleRadiusSqr;
        if (isWithinMinDist) {
          GameManager.Instance.HandlePlayerExtracted(player);
        }
      }

      // The round end is tried once, after every player in range has been handled.
      GameManager.Instance.TryEndRound();
    }

    [ClientRpc]
    private void RpcBeginExtract() {
      if (Service.Get(out AudioManager am)) {
        am.PlayEvent(activateSfx, transform.position, 1, true);
      }
      
      // We need to check if server because host
      // will also get this as a client
      if (!isServer) {
        if (extractCoroutine != null) {
          StopCoroutine(extractCoroutine);
        }
        extractCoroutine = StartCoroutine(ExtractCoroutine());
      }

      UIManager.Instance.uiGame.OnBeginExtraction();
    }
    
    private void OnDrawGizmos() {
      // Editor-only outline of the extraction radius used by SvExtractPlayers.
      DebugExtension.DrawCircle(transform.position, Vector3.up, Color.yellow, circleRadius);
    }
  }
}
