/*
 * Runs a networked, timed display on an orb. An interaction on any peer is routed to the server,
 * which picks a message, runs the timing coroutine itself and tells every client to run the same
 * coroutine for the visuals. The shared coroutine field doubles as a busy flag, so CanInteract
 * refuses while a sequence is in progress. Message text reaches clients through the synced index
 * and its hook, or in score mode through the game manager's total-score event. Fade in, hold and
 * fade out follow the three serialized durations, with alpha and scale sampled from the two
 * curves.
 */
using UnityEngine;
using Mirror;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ZALVIFEN
{
    public class DisplayOrb : Interactable
    {
        [field: Header("Settings"), SerializeField] float fadeInDuration = 1f;
        [SerializeField] float displayDuration = 5f;
        [SerializeField] float fadeOutDuration = 1f;

        [SerializeField] AnimationCurve alphaCurve;
        [SerializeField] AnimationCurve scaleCurve;

        [Header("Messages"), SerializeField] bool displayScore; // If enabled, always display score message instead of random messages
        [SerializeField] string[] displayMessages;
        /// <summary>
        /// Server-side memory of the last chosen index; it starts at -1 so the first pick never
        /// matches it.
        /// </summary>
        int _prevDisplayMessageIndex = -1;

        [Header("References"), SerializeField] Transform displayRoot;
        [SerializeField] TMP_Text displayText;
        [SerializeField] ParticleSystem displayLoopVfx;
        [SerializeField] ParticleSystem orbLoopVfx;
        [SerializeField] GameObject orbVfxObj;
        
        /// <summary>
        /// Non-null while a sequence runs on this peer and cleared at the end of the coroutine,
        /// which is what lets CanInteract pass again.
        /// </summary>
        Coroutine coroutine;

        /// <summary>
        /// Set only on the server in BeginDisplaySequence; the hook writes the matching message
        /// into the text on clients.
        /// </summary>
        [SyncVar(hook=nameof(OnDisplayMessageIndexChanged))]
        int displayMessageIndex;
        
        public float DisplayDuration { get => displayDuration; }
        public float FadeoutDuration { get => fadeOutDuration; }

        protected override void Awake()
        {
            base.Awake();
            
            if (displayScore)
            {
                GameManager.OnTotalScoreChangedAction += OnScoreChanged;
            }

            // Display and orb effects start hidden; the coroutine shows them and hides them again.
            displayRoot.gameObject.SetActive(false);
            orbVfxObj.SetActive(false);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            if (displayScore)
            {
                GameManager.OnTotalScoreChangedAction -= OnScoreChanged;
            }
        }

        void OnScoreChanged()
        {
            string scoreStr = $"{GameManager.Instance.TotalScore} / {GameManager.Instance.CurrentQuotaScoreGoal}";
            displayText.text = scoreStr;
        }

        public override bool CanInteract(NetworkIdentity identity)
            => base.CanInteract(identity) && coroutine == null;

        public override void Interact(NetworkIdentity identity)
        {
            if (!CanInteract(identity)) return;

            base.Interact(identity);

            // A client cannot start the sequence itself, so it asks the server, which then
            // broadcasts it to everyone.
            if (!isServer)
            {
                CmdBeginDisplaySequence();
                return;
            }

            BeginDisplaySequence();
        }

        /// <summary>
        /// requiresAuthority is false so any client, not only the object's owner, may start the
        /// orb.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdBeginDisplaySequence()
        {
            BeginDisplaySequence();
        }

        [Server]
        void BeginDisplaySequence()
        {
            if (!displayScore)
            {
                displayMessageIndex = UnityEngine.Random.Range(0, displayMessages.Length); // Randomize display message

                if (displayMessageIndex == _prevDisplayMessageIndex) // If the new message is the same as last time, change it to be a different one
                {
                    // For example, with three messages and a repeated pick of 2, the index wraps
                    // to (2 + 1) % 3 = 0.
                    displayMessageIndex = (displayMessageIndex + 1) % displayMessages.Length;
                }

                _prevDisplayMessageIndex = displayMessageIndex;
            }
            
            // The server runs its own copy so that its coroutine field blocks further interactions
            // for the whole duration.
            coroutine = StartCoroutine(DisplaySequenceCoroutine());
            
            RpcBeginDisplaySequence();
        }

        IEnumerator DisplaySequenceCoroutine()
        {
            if (isClient)
            {
                RefreshLocalInteractable();
                
                displayRoot.gameObject.SetActive(true);

                displayLoopVfx.Play(true);
                orbLoopVfx.Play(true);
                orbVfxObj.SetActive(true);
            }

            float timer = 0f;

            // Fade in display
            while (timer < fadeInDuration)
            {
                timer += Time.deltaTime;

                if (isClient)
                {
                    // Timer can overshoot on the last frame, so tNorm may end slightly above 1.
                    // With a 1 s fade at 0.016 s per frame, it ends near 1.008.
                    float tNorm = timer / fadeInDuration;
                    displayText.alpha = alphaCurve.Evaluate(tNorm);
                    displayText.transform.localScale = Vector3.one * scaleCurve.Evaluate(tNorm);
                }

                yield return null;
            }

            yield return new WaitForSeconds(displayDuration);

            if (isClient)
            {
                displayLoopVfx.Stop(true);
                orbLoopVfx.Stop(true);
            }
            
            timer = 0f;

            // Fade out display
            while (timer < fadeOutDuration)
            {
                timer += Time.deltaTime;

                if (isClient)
                {
                    // Runs the same curves backwards, from about 1 down to 0 or just below.
                    float tNorm = 1f - timer / fadeOutDuration;
                    displayText.alpha = alphaCurve.Evaluate(tNorm);
                    displayText.transform.localScale = Vector3.one * scaleCurve.Evaluate(tNorm);
                }

                yield return null;
            }
            
            // Cleared before the client cleanup so RefreshLocalInteractable sees the orb as
            // available again.
            coroutine = null;
            
            if (isClient)
            {
                orbVfxObj.SetActive(false);
                displayRoot.gameObject.SetActive(false);
                RefreshLocalInteractable();
            }
        }

        [ClientRpc]
        void RpcBeginDisplaySequence()
        {
            // On a host, the server call has already started a coroutine; stopping it first keeps
            // only one sequence running.
            if (coroutine != null) StopCoroutine(coroutine);
            coroutine = StartCoroutine(DisplaySequenceCoroutine());
        }

        void OnDisplayMessageIndexChanged(int oldIndex, int newIndex)
        {
            // In score mode the index is never assigned, so this leaves the score text alone.
            displayText.text = displayMessages[newIndex];
        }
    }
}
