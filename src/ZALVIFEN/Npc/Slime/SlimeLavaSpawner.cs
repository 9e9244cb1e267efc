/*
 * Turns lava stream hits into a timed lava state on a slime NPC. On the server, a hit from a
 * stream with a LavaStream parent changes the NPC's walk and run speeds and turns on burning in
 * the slow zone. Further hits restart the timer. When the timer ends without a new hit, the
 * original speeds are restored. Each hit may also spawn a ring of slimes, limited by chance and a
 * cooldown. Clients fade the emission color of their own copy of the first material in and out
 * through an RPC.
 */
using System.Collections;
using Mirror;
using UnityEngine;

namespace ZALVIFEN.Npc.Slime
{
    public class SlimeLavaSpawner : StreamInteractable
    {
        [Header("References")]
        [SerializeField] private NpcBehaviour _npcBehaviour;
        [SerializeField] private AreaSlowZone _areaSlowZone;
        [SerializeField] private MeshRenderer _meshRenderer;

        [Header("Lava Speed Settings")]
        [SerializeField] private float lavaWalkSpeed = 1f;
        [SerializeField] private float lavaRunSpeed = 1.5f;
        [SerializeField] private float lavaDuration = 10f;

        [Header("Emission Settings")]
        [ColorUsage(false, true)]
        [SerializeField] private Color lavaEmissionColor = Color.red;
        [SerializeField] private float emissionFadeInDuration = 1f;
        [SerializeField] private float emissionFadeOutDuration = 2f;

        [Header("Slime Spawn Settings")]
        [SerializeField] private NetworkIdentity slimePrefab;
        [SerializeField] private int spawnCount = 2;
        [SerializeField] [Range(0f, 1f)] private float spawnChance = 0.5f;
        [SerializeField] private float spawnRadius = 1.5f;
        [SerializeField] private float spawnCooldown = 2f;
        [SerializeField] private GameObject spawnVfxPrefab;

        /// <summary>
        /// Starts at negative infinity so the cooldown check passes on the first hit.
        /// </summary>
        private float _lastSpawnTime = -Mathf.Infinity;

        private static readonly int EmissionColorProperty = Shader.PropertyToID("_Emission");

        private Material _instancedMaterial;
        private Color _originalEmissionColor;

        private float _originalWalkSpeed;
        private float _originalRunSpeed;
        private bool _isLavaActive;

        private Coroutine _lavaCoroutine;
        private Coroutine _emissionCoroutine;

        private void Awake()
        {
            // Without a renderer or material, _instancedMaterial stays null and
            // EmissionFadeCoroutine ends at once.
            if (_meshRenderer != null && _meshRenderer.materials.Length > 0)
            {
                // Create an instance of the material so we don't modify the shared material
                _instancedMaterial = new Material(_meshRenderer.materials[0]);

                // Swap the material on the MeshRenderer with our instance
                var materials = _meshRenderer.materials;
                materials[0] = _instancedMaterial;
                _meshRenderer.materials = materials;

                // Saved so the fade-out can return to the starting emission color.
                _originalEmissionColor = _instancedMaterial.GetColor(EmissionColorProperty);
            }
        }

        private void OnDestroy()
        {
            if (_instancedMaterial != null)
            {
                // The material was created in Awake, so it is destroyed here along with this
                // component.
                Destroy(_instancedMaterial);
            }
        }

        [Server]
        public override void OnStreamHit(NetworkIdentity casterIdentity, RaycastHit hit, ChanneledStreamView streamVFX)
        {
            // Streams without a LavaStream in their parent hierarchy are ignored, and the base
            // handler does not run for them.
            var lavaStream = streamVFX.GetComponentInParent<LavaStream>();
            if (lavaStream == null)
                return;

            base.OnStreamHit(casterIdentity, hit, streamVFX);

            ActivateLavaEffect();
            TrySpawnSlimes();
        }

        [Server]
        private void TrySpawnSlimes()
        {
            if (slimePrefab == null) return;
            if (Time.time - _lastSpawnTime < spawnCooldown) return;
            // With spawnChance 0.5, a roll above 0.5 skips spawning, and the cooldown is not used
            // up by a failed roll.
            if (UnityEngine.Random.value > spawnChance) return;

            _lastSpawnTime = Time.time;

            float angleOffset = UnityEngine.Random.Range(0f, 360f);
            // The slimes are spread evenly on a circle with a random start angle: with 2 slimes
            // and an offset of 30°, they land at 30° and 210°, on opposite sides at spawnRadius.
            // With a count of 0, the loop never runs.
            float angleStep = 360f / spawnCount;

            for (int i = 0; i < spawnCount; i++)
            {
                float angle = (angleOffset + i * angleStep) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnRadius;
                Vector3 spawnPosition = transform.position + offset;

                GameManager.SpawnNetworkPrefab(slimePrefab, spawnPosition, Quaternion.identity, true);

                if (spawnVfxPrefab != null)
                    GameManager.Instance.RpcSpawnVfx(VfxManager.Instance.GetVfxId(spawnVfxPrefab), spawnPosition);
            }
        }

        [Server]
        private void ActivateLavaEffect()
        {
            if (_lavaCoroutine != null)
            {
                // A hit while lava is already active restarts the timer, so the effect lasts
                // lavaDuration after the latest hit.
                StopCoroutine(_lavaCoroutine);
            }
            else
            {
                // Base speeds are read only when no lava timer is running, so the lava speeds are
                // never stored as the originals.
                _originalWalkSpeed = _npcBehaviour.BaseWalkSpeed;
                _originalRunSpeed = _npcBehaviour.BaseRunSpeed;
            }

            _lavaCoroutine = StartCoroutine(LavaEffectCoroutine());
        }

        [Server]
        private IEnumerator LavaEffectCoroutine()
        {
            // _isLavaActive stays true when the coroutine is restarted, so the speeds and the
            // fade-in are applied once per lava period, not on every hit.
            if (!_isLavaActive)
            {
                _isLavaActive = true;
                _npcBehaviour.SetWalkRunSpeed(lavaWalkSpeed, lavaRunSpeed);
                _areaSlowZone.ApplyBurnOnContact = true;

                RpcStartEmissionFade(true);
            }

            yield return new WaitForSeconds(lavaDuration);

            _npcBehaviour.SetWalkRunSpeed(_originalWalkSpeed, _originalRunSpeed);
            _areaSlowZone.ApplyBurnOnContact = false;

            // Runs only when lavaDuration passes with no new hit, since a new hit stops this
            // coroutine before it gets here.
            RpcStartEmissionFade(false);

            _isLavaActive = false;
            _lavaCoroutine = null;
        }

        [ClientRpc]
        private void RpcStartEmissionFade(bool fadeIn)
        {
            if (_emissionCoroutine != null)
            {
                // Stopping the current fade lets a new one start from the color it reached, so
                // reversing mid-fade does not jump.
                StopCoroutine(_emissionCoroutine);
            }

            _emissionCoroutine = StartCoroutine(EmissionFadeCoroutine(fadeIn));
        }

        private IEnumerator EmissionFadeCoroutine(bool fadeIn)
        {
            if (_instancedMaterial == null)
                yield break;

            Color startColor = _instancedMaterial.GetColor(EmissionColorProperty);
            Color targetColor = fadeIn ? lavaEmissionColor : _originalEmissionColor;

            float duration = fadeIn ? emissionFadeInDuration : emissionFadeOutDuration;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // With a 2 s fade-out and 0.5 s elapsed, t is 0.25, a quarter of the way to the
                // target.
                float t = Mathf.Clamp01(elapsed / duration);
                Color currentColor = Color.Lerp(startColor, targetColor, t);
                _instancedMaterial.SetColor(EmissionColorProperty, currentColor);
                yield return null;
            }

            // Sets the exact target after the loop, and also covers a zero duration where the loop
            // never runs.
            _instancedMaterial.SetColor(EmissionColorProperty, targetColor);
            _emissionCoroutine = null;
        }
    }
}
