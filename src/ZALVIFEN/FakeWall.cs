/*
 * Makes a wall that vanishes when the server sees a qualifying object enter its trigger or when
 * Trigger is called. The server marks it revealed, starts the fade coroutine and sends an Rpc.
 * Pure clients run the same fade, and every client plays the reveal effects and sounds. After the
 * delay and fade, the server destroys the networked object, which removes it for all peers.
 * Optionally, a random roll in Awake disables the component so it never reacts.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using Utilities;
using RootMotion.Dynamics;
using UnityEngine;

namespace ZALVIFEN
{
    public class FakeWall : NetworkBehaviour, ITriggereable
    {
        [Header("Settings"), SerializeField] LayerMask triggerLayer = ~0;
        [OverrideInstanceField, Range(0f, 1f), SerializeField] float nonRevealableChance = 0.5f;

        [Header("References"), SerializeField] Renderer[] fadeRenderers;
        
        [Header("Reveal Settings"), SerializeField] float revealDelay = 0.5f;
        [SerializeField] float fadeDuration = 1f;
        [SerializeField] Color fadeTintColor = Color.white;

        [Header("FX"), SerializeField] EventReference revealSfx;
        [SerializeField] EventReference reveal2Sfx;
        [SerializeField] GameObject revealVfxInstance;

        [Tooltip("If enabled, the wall will have a chance to not be revealable"), OverrideInstanceField, SerializeField] bool nonReveableChance;
        
        bool revealed;

        void Awake()
        {
            // The component is disabled when Random.value exceeds nonRevealableChance; with 0.5, a
            // roll of 0.7 disables it.
            if (nonReveableChance && Random.value > nonRevealableChance)
                enabled = false;
        }

        void OnTriggerEnter(Collider other)
        {
            // Unity still delivers trigger messages to disabled components, so the Awake roll only
            // takes effect through this check.
            if (!enabled) return;
            if (!isServer) return;
            if (other.CompareTag("IgnoreCollision")) return; // Ignore collision if requested
            if (!Utility.MaskContainsLayer(triggerLayer, other.gameObject.layer)) return; // Collider is not in layermask

            // Trigger colliders only count when they belong to a Pawn, so other trigger volumes
            // don't reveal the wall.
            if (other.isTrigger)
            {
                if (!other.TryGetComponent(out Pawn _))
                {
                    return;
                }
            }
            
            Transform topTransform = other.transform.root;

            // Trigger is in the dungeon, ignore interaction
            if (topTransform == DungeonManager.Instance.transform)
            {
                return;
            }
            
            // Transform's root is a network identity
            NetworkIdentity rootIdentity = topTransform.GetComponent<NetworkIdentity>();

            // PuppetMaster roots carry no identity, so the puppet's target root is followed to
            // find the character's identity instead.
            if (rootIdentity == null && topTransform.TryGetComponent(out PuppetMaster puppetMaster))
            {
                rootIdentity = puppetMaster.targetRoot.root.GetComponent<NetworkIdentity>();
            }

            if (rootIdentity == null) return;

            // The guilty party is a valuable or a Pawn, reveal the wall
            if ((rootIdentity.TryGetComponent(out ValuableObject valuableObject) && valuableObject.RecentInteractorNetId != 0) ||
                rootIdentity.TryGetComponent(out Pawn _))
            {
                TriggerReveal();
            }
        }

        public void Trigger()
        {
            if (isServer)
                TriggerReveal();
        }

        [Server]
        void TriggerReveal()
        {
            // Guards against repeated triggers while the fade is still running before destruction.
            if (revealed) return;

            revealed = true;
            
            StartCoroutine(RevealCoroutine());
            RpcOnReveal();
        }

        [ClientRpc]
        void RpcOnReveal()
        {
            revealed = true;
            
            // On a host, server and client share this object and the server already started the
            // fade, so only pure clients start another.
            if (isClientOnly)
                StartCoroutine(RevealCoroutine());
            
            revealVfxInstance.SetActive(true);

            if (Service.Get(out AudioManager am))
            {
                am.PlayEvent(revealSfx, transform.position, 1f, true);
                am.PlayEvent(reveal2Sfx, transform.position, 1f, true);
            }
        }
        
        IEnumerator RevealCoroutine()
        {
            yield return new WaitForSeconds(revealDelay);

            // Fade out renderers
            float elapsedTime = 0f;
            
            while (elapsedTime < fadeDuration)
            {
                elapsedTime += Time.deltaTime;
                float progress = elapsedTime / fadeDuration;
                SetRenderersFadeProgress(progress);
                yield return null;
            }
            
            // Only the server despawns; clients lose the object through the network destroy.
            if (isServer)
                NetworkServer.Destroy(gameObject);
        }

        void SetRenderersFadeProgress(float progress)
        {
            foreach (var r in fadeRenderers)
            {
                foreach (var m in r.materials)
                {
                    // 3000 is Unity's Transparent render queue, so the fading alpha is drawn after
                    // opaque geometry.
                    if (m.renderQueue != 3000)
                    {
                        m.renderQueue = 3000;
                    }
                    
                    // Lerps from the material's current colour, so the tint compounds frame over
                    // frame, while alpha is set directly; progress 0.25 gives alpha 0.75.
                    Color newColor = Color.Lerp(m.color, fadeTintColor, progress);
                    newColor.a = 1f - progress;
                    m.color = newColor;
                }
            }
        }
    }
}
