/*
 * Stream target that shows who is hitting it. On the server, each stream hit records the caster
 * and the time. Update clears the caster once no hit has come for HIT_TIMEOUT seconds. Changes to
 * the synced caster run a hook that swaps the renderer color between hitColor and the original
 * color, and shows or hides a label with the caster's name.
 */
using Mirror;
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    public class ColorChangingStreamTarget : StreamInteractable
    {
        [Header("Stream Target Settings")]
        [SerializeField] private Renderer targetRenderer;
        [SerializeField] private TextMeshPro textMeshPro;
        [SerializeField] private Color hitColor = Color.red;
        [SerializeField] private string hitText = "I'm being hit by";
        private Color originalColor;

        [SyncVar(hook = nameof(OnCasterIdentityChanged))]
        private NetworkIdentity hittingCaster;
        
        private float lastHitTime;
        private const float HIT_TIMEOUT = 0.1f;

        private void Awake()
        {
            if (targetRenderer != null && targetRenderer.material.HasProperty("_Color"))
            {
                // Reading material creates a per-renderer material instance. If the material has
                // no "_Color" property, originalColor stays transparent black.
                originalColor = targetRenderer.material.color;
            }
        }
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            // Passes null as the old value, so a client that joins mid-hit applies the current
            // state right away.
            OnCasterIdentityChanged(null, hittingCaster);
        }
        
        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            
            // A hit at time 5.00 with no further hits is cleared on the first Update after time
            // 5.10. Continuous streams must keep calling OnStreamHit to stay marked as hitting.
            if (hittingCaster != null && Time.time > lastHitTime + HIT_TIMEOUT)
            {
                hittingCaster = null;
            }
        }
        
        [Server]
        public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            base.OnStreamHit(casterIdentity, hit, streamVFX);
            hittingCaster = casterIdentity;
            lastHitTime = Time.time;
        }

        private void OnCasterIdentityChanged(NetworkIdentity oldCaster, NetworkIdentity newCaster)
        {
            bool isBeingHit = newCaster != null;

            if (targetRenderer != null)
            {
                targetRenderer.material.SetColor("_Color", isBeingHit ? hitColor : originalColor);
            }
            
            if (textMeshPro != null)
            {
                textMeshPro.gameObject.SetActive(isBeingHit);

                if (isBeingHit)
                {
                    // The label shows hitText, a space, and the caster GameObject's name.
                    textMeshPro.text = $"{hitText} {newCaster.name}";
                }
            }
        }
    }
}
