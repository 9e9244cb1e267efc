using System;
using FMODUnity;
using Unity.Cinemachine;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ZALVIFEN
{
    public class LesserGraffitiSpell : Spell
    {
        public override bool IsInstantCast => true;
        
        void Start()
        {
            OverrideSecret = true;
        }

        [SerializeField] private NetworkIdentity[] graffitiPrefabs;
        [Header("Graffiti Settings")]
        [SerializeField] private float maxGraffitiDistance = 20f;
        [SerializeField] private LayerMask targetLayers = ~0;
        [SerializeField] private float graffitiScale = 1f;

        [Header("Sfx")]
        [SerializeField] private EventReference graffitiSfx;
        [SerializeField] private EventReference fizzleSfx;

        [Header("Visual Effects")]
        [SerializeField] private GameObject graffitiVFX;
        [SerializeField] private GameObject fizzleVFX;
        
        [Header("Multi-Spray Settings")]
        [SerializeField] private int multiSprayRayCount = 20;
        [SerializeField] private float minAngleFromDown = 30f;

        private int counter = 0;
        private StarInteractor _starInteractor;
        private readonly Vector3 teleportCheckPosition = new Vector3(57.796f, 33.004f, -465.713f);
        private readonly Vector3 teleportDestination = new Vector3(7219.23f, 7003.9697f, 6716.27f);

        // --- Private Methods ---

        /// <summary>
        /// Selects a random index from graffitiPrefabs.
        /// </summary>
        /// <returns>The NetworkIdentity of the selected prefab, or null if none available.</returns>
        private NetworkIdentity GetRandomGraffitiPrefab()
        {
            if (graffitiPrefabs == null || graffitiPrefabs.Length == 0)
            {
                Debug.LogError("No graffiti prefabs assigned!");
                return null;
            }
            int randomIndex = UnityEngine.Random.Range(0, graffitiPrefabs.Length);
            return graffitiPrefabs[randomIndex];
        }
        
        /// <summary>
        /// One graffiti spawns per ray that hits, so a spray can place up to multiSprayRayCount
        /// pieces. Each piece adds 1 to the round score while a round is playing.
        /// </summary>
        private void PerformMultiSpray(Vector3 origin)
        {
            Vector3[] rayDirections = GenerateEvenlyDistributedDirections(multiSprayRayCount);
            foreach (Vector3 direction in rayDirections)
            {
                RaycastHit hit;
                if (Physics.Raycast(origin, direction, out hit, maxGraffitiDistance, targetLayers))
                {
                    NetworkIdentity parentNetId = hit.collider.GetComponent<NetworkIdentity>();
                    if (parentNetId == null)
                    {
                        parentNetId = hit.collider.GetComponentInParent<NetworkIdentity>();
                    }
                    SpawnGraffitiAtPoint(
                        sprayOrigin: origin,
                        position: hit.point,
                        normal: hit.normal,
                        parentNetId: parentNetId ? parentNetId.netId : 0
                    );
                }
            }
        }
        
        /// <summary>
        /// Generates a set of evenly distributed directions over a sphere using the Golden Ratio algorithm.
        /// </summary>
        /// <param name="count">The number of directions to generate.</param>
        /// <returns>An array of normalized direction vectors.</returns>
        private Vector3[] GenerateEvenlyDistributedDirections(int count)
        {
            // With a count of 0 the loop never runs and an empty array is returned, so there is no
            // division by zero.
            Vector3[] directions = new Vector3[count];
            float goldenRatio = (1f + Mathf.Sqrt(5f)) / 2f;
            float angleIncrement = Mathf.PI * 2f * goldenRatio;

            for (int i = 0; i < count; i++)
            {
                // Calculate the inclination angle
                float t = (float)i / count;
                // Here z = 1 - 2t, which steps evenly from 1 toward -1. With a count of 20, i = 10
                // gives t = 0.5, an inclination of 90 degrees and z = 0.
                float inclination = Mathf.Acos(1 - 2 * t);

                // Calculate the azimuth angle
                float azimuth = angleIncrement * i;

                // Convert spherical coordinates to Cartesian coordinates
                float x = Mathf.Sin(inclination) * Mathf.Cos(azimuth);
                // The spiral's pole axis is z, so y takes both signs, and Vector3.down lies in the
                // y plane.
                float y = Mathf.Sin(inclination) * Mathf.Sin(azimuth);
                float z = Mathf.Cos(inclination);

                // Create the direction vector
                Vector3 direction = new Vector3(x, y, z);

                // Keep the direction away from pointing straight down
                if (Vector3.Angle(direction, Vector3.down) < minAngleFromDown)
                {
                    // Adjust the direction to avoid being too close to down
                    direction.y = Mathf.Abs(direction.y); // Flip if necessary
                    // Flipping the sign of y does not change the vector's length. A direction near
                    // down becomes one the same angle from up.
                    direction.Normalize();
                }

                directions[i] = direction;
            }

            return directions;
        }

        /// <summary>
        /// Spawns a single graffiti at the given point on the server.
        /// </summary>
        private void SpawnGraffitiAtPoint(Vector3 sprayOrigin, Vector3 position, Vector3 normal, uint parentNetId)
        {
            NetworkIdentity graffitiPrefab = GetRandomGraffitiPrefab();
            if (graffitiPrefab == null)
            {
                return;
            }

            Quaternion orientation = CalculateGraffitiRotation(sprayOrigin, position, normal);
            // The graffiti is lifted 0.05 units along the normal so it does not sit in the surface
            // plane.
            Vector3 spawnPosition = position + normal * 0.05f;

            GameObject spawnedGraffiti = GameManager.SpawnNetworkPrefab(
                prefab: graffitiPrefab,
                position: spawnPosition,
                rotation: orientation,
                scale: Vector3.one * graffitiScale,
                disableRigidbody: true
            );

            // A netId of 0 means no NetworkIdentity was found on the hit collider or its parents.
            // Parenting also needs the server to know the id.
            if (spawnedGraffiti != null && parentNetId != 0 && NetworkServer.spawned.TryGetValue(parentNetId, out NetworkIdentity parentIdentity))
            {
                spawnedGraffiti.transform.SetParent(parentIdentity.transform);
                if (spawnedGraffiti.TryGetComponent<GraffitiObject>(out GraffitiObject graffitiObject))
                {
                    graffitiObject.parentedToProp = true;
                }
            }

            // Score only changes during a round, but the spawn effects are sent in every case.
            if (GameManager.Instance.RoundPlaying)
            {
                GameManager.Instance.ModifyRoundScore(1);
                GameManager.Instance.RpcOnScoreEvent(1, spawnPosition);
            }
            RpcOnGraffitiSpawn(position);
        }
        
        private Quaternion CalculateGraffitiRotation(Vector3 sprayOrigin, Vector3 hitPoint, Vector3 surfaceNormal)
        {
            Vector3 sprayDirection = (hitPoint - sprayOrigin).normalized;
            Vector3 projectedDirection = Vector3.ProjectOnPlane(sprayDirection, surfaceNormal).normalized;

            // Fallback for higher-level surfaces
            if (projectedDirection.sqrMagnitude < 0.01f)
            {
                // Project the world's up vector onto the surface plane
                Vector3 upwardDirection = Vector3.ProjectOnPlane(Vector3.up, surfaceNormal).normalized;

                // If still almost zero, project an alternate direction
                if (upwardDirection.sqrMagnitude < 0.01f)
                {
                    // On floors and ceilings world up is parallel to the normal, so it also
                    // projects to zero. World forward is used instead.
                    Vector3 alternateDirection = Vector3.ProjectOnPlane(Vector3.forward, surfaceNormal).normalized;
                    upwardDirection = alternateDirection;
                }
                projectedDirection = upwardDirection;
            }

            // Construct the rotation to align the graffiti with the surface
            return Quaternion.LookRotation(forward: surfaceNormal, upwards: projectedDirection);
        }
        
        /// <summary>
        /// Called when the spell is cast.
        /// </summary>
        public override void OnSpellActivate()
        {
            base.OnSpellActivate();
            // Proceed with graffiti logic
            
            // Execute the actual graffiti (server-side as well, since we need to spawn a networked object).
            if (isServer && NetworkcasterIdentity != null)
            {
                // Only the caster's client receives this. The raycast runs there with its own aim,
                // and the hit comes back through CmdSpawnGraffiti.
                TargetRpcSpellActivate(NetworkcasterIdentity.connectionToClient);
            }
        }

        [TargetRpc]
        private void TargetRpcSpellActivate(NetworkConnection target)
        {
            PerformGraffiti();
        }
        
        /// <summary>
        /// Performs the graffiti placement by raycasting from the spell caster's look origin.
        /// </summary>
        private void PerformGraffiti()
        {
            if (casterPawn == null)
                return;

            // Calculate ray origin and direction
            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 direction = casterPawn.AimDirection;

            // Perform the raycast
            if (Physics.Raycast(rayOrigin, direction, out RaycastHit hit, maxGraffitiDistance, targetLayers))
            {
                // Retrieve the parent's NetworkIdentity if available
                NetworkIdentity parentIdentity = hit.collider.GetComponent<NetworkIdentity>();
                if (parentIdentity == null)
                {
                    parentIdentity = hit.collider.GetComponentInParent<NetworkIdentity>();
                }

                // Tell the server to spawn graffiti at this location
                CmdSpawnGraffiti(hit.point, hit.normal, parentIdentity ? parentIdentity.netId : 0);
            }
            else
            {
                // Raycast MISSED! Refund uses and play fizzle effect
                CmdSetFullCharges();
                CmdFizzled();
            }
        }

        /// <summary>
        /// Command for the server to spawn graffiti at a specified position and normal.
        /// </summary>
        /// <param name="position">World position to spawn the graffiti.</param>
        /// <param name="normal">Surface normal.</param>
        /// <param name="parentNetId">NetworkIdentity of the parent object (0 if unparented).</param>
        [Command(requiresAuthority = false)]
        private void CmdSpawnGraffiti(Vector3 position, Vector3 normal, uint parentNetId, NetworkConnectionToClient sender = null)
        {
            // Any client may send this command because authority is not required. Requests from
            // anyone but the caster are dropped, as are points farther than maxGraffitiDistance
            // from the caster's look origin.
            if (NetworkcasterIdentity == null || !IsCasterConnection(sender))
                return;
            if (casterPawn != null && Vector3.Distance(casterPawn.LookOrigin, position) > maxGraffitiDistance)
                return;

            if (casterPawn != null)
            {
                if (_starInteractor == null)
                {
                    _starInteractor = FindFirstObjectByType<StarInteractor>();
                }

                if (_starInteractor != null && _starInteractor.done)
                {
                    // After the StarInteractor reports done, a graffiti aimed within 1 unit of
                    // this point teleports the caster instead of spawning anything.
                    if (Vector3.Distance(position, teleportCheckPosition) <= 1f)
                    {
                        casterPawn.SvTeleport(teleportDestination, true, true);
                        return;
                    }
                }
            }
            
            // The counter rises only after a completed single spray. After 42 of them, the next
            // request multi-sprays instead and starts the count again.
            if (counter == 42)
            {
                counter = 0;
                
                // Perform multi-spray if counter is 42
                if (casterPawn != null)
                {
                    PerformMultiSpray(casterPawn.LookOrigin);
                }
                return; // Exit to prevent single-point spray
            }

            NetworkIdentity graffitiPrefab = GetRandomGraffitiPrefab();
            if (graffitiPrefab == null)
            {
                return; // Fallback if no prefab is assigned
            }

            // Calculate sprayOrigin (we can use casterPawn.LookOrigin if still valid)
            Vector3 sprayOrigin = casterPawn ? casterPawn.LookOrigin : position;

            // Build orientation quaternion for graffiti using the helper function
            Quaternion orientation = CalculateGraffitiRotation(sprayOrigin, position, normal);
            
            // Offset the position slightly along the normal
            Vector3 spawnPosition = position + normal * 0.05f;

            // Spawn the networked prefab on the server
            GameObject spawnedGraffiti = GameManager.SpawnNetworkPrefab(
                prefab: graffitiPrefab,
                position: spawnPosition,
                rotation: orientation,
                scale: Vector3.one * graffitiScale,
                disableRigidbody: true
            );

            // If spawned OK and we have a parent, set the parent
            if (spawnedGraffiti != null && parentNetId != 0 && NetworkServer.spawned.TryGetValue(parentNetId, out NetworkIdentity parentIdentity))
            {
                spawnedGraffiti.transform.SetParent(parentIdentity.transform);
                if (spawnedGraffiti.TryGetComponent<GraffitiObject>(out GraffitiObject graffitiObject))
                {
                    graffitiObject.parentedToProp = true;
                }
            }

            // Let a ClientRpc handle VFX and SFX
            if (GameManager.Instance.RoundPlaying)
            {
                GameManager.Instance.ModifyRoundScore(1);
                GameManager.Instance.RpcOnScoreEvent(1, spawnPosition);    
            }
            RpcOnGraffitiSpawn(position);
            
            // Early returns above never reach this line, so teleports and missing prefabs do not
            // count.
            ++counter;
        }

        /// <summary>
        /// ClientRpc to spawn VFX and play SFX.
        /// </summary>
        [ClientRpc]
        private void RpcOnGraffitiSpawn(Vector3 position)
        {
            // Spawn VFX
            if (graffitiVFX != null)
            {
                VfxManager.Instance.SpawnVfx(
                    graffitiVFX,
                    position,
                    Quaternion.identity,
                    null,
                    2f
                );
            }
            
            // Play SFX
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(
                    eventReference: graffitiSfx,
                    position: position,
                    doStart: true
                );   
            }
        }
        
        [ClientRpc]
        private void RpcFizzled()
        {
            // Every client runs this with its own copy of the caster pawn, so each aims the fizzle
            // from the pose it sees.
            if (casterPawn == null)
                return;
            
            Vector3 rayOrigin = casterPawn.LookOrigin;
            Vector3 direction = casterPawn.AimDirection;
            
            // Calculate position 1 unit ahead of the cast origin
            Vector3 fizzlePosition = rayOrigin + direction.normalized;
                
            // Spawn VFX
            if (fizzleVFX != null)
            {
                VfxManager.Instance.SpawnVfx(
                    fizzleVFX,
                    fizzlePosition,
                    Quaternion.identity,
                    null,
                    2f
                );
            }
            
            // Play SFX
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(
                    eventReference: fizzleSfx,
                    position: fizzlePosition,
                    doStart: true
                );   
            }
        }
        
        [Command(requiresAuthority = false)]
        private void CmdFizzled()
        {
            // The miss is relayed through the server so every client, not just the caster, plays
            // the fizzle.
            RpcFizzled();
        }
    }
}
