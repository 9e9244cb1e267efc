/*
 * Keeps distance-band cullers for lights, rooms and generic objects, with one set of cullers per
 * tracked camera. Each category has a master set that holds every cullable accepted through the
 * Register methods and passes the DontCull filter. Each accepted cullable is also pushed into the
 * matching culler of every camera context that already exists. AddCamera builds new cullers and
 * fills them from the master sets, so objects registered before a camera was added are still
 * culled for it. Each frame, Update drops contexts whose camera was destroyed and refreshes every
 * culler's bounding spheres. OnDisable and OnDestroy dispose all contexts and empty the camera
 * list.
 */
using Mirror;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZALVIFEN.Utilities;

namespace ZALVIFEN
{
    /// <summary>
    /// Holds up to three cullers for one camera. A culler stays null until the manager builds it,
    /// and it stays null for any category that is disabled in the settings.
    /// </summary>
    public class CameraCullingContext
    {
        public Camera targetCamera;
        public CustomCulling lightCuller;
        public CustomCulling roomCuller;
        public CustomCulling genericCuller;

        /// <summary>
        /// Only stores the camera. The cullers are created by CullingManager once the context is
        /// already in its list.
        /// </summary>
        public CameraCullingContext(Camera camera)
        {
            targetCamera = camera;
            // Cullers will be initialized by CullingManager after this context is created
        }

        /// <summary>
        /// Disposes whichever cullers exist and then nulls them, so the null-conditional calls in
        /// Update, RemoveCamera and OnDrawGizmos skip them. A second call finds only nulls and does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            lightCuller?.Dispose();
            roomCuller?.Dispose();
            genericCuller?.Dispose();
            lightCuller = null;
            roomCuller = null;
            genericCuller = null;
        }
    }

    public class CullingManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference assigned in Awake. A later manager that finds another instance
        /// already set destroys its own GameObject.
        /// </summary>
        public static CullingManager Instance { get; private set; }

        [Header("Light Culling Settings")]
        [SerializeField] private bool enableLightCulling = true;
        [SerializeField] private float lightCullingDistance = 50f;
        /// <summary>
        /// The light band edges are passed in the order near, mid, far as the light culler's
        /// distance array, which gives three bands by default (15, 30, 50).
        /// </summary>
        [SerializeField] private float lightNearBandDistance = 15f;
        [SerializeField] private float lightMidBandDistance = 30f;
        /// <summary>
        /// Only exposed through GetLightRadiusMultiplier; this class never reads it otherwise.
        /// </summary>
        [SerializeField] private float lightRadiusMultiplier = 2.0f;
        [SerializeField] private float lightFadeDuration = 0.5f;

        [Header("Room Culling Settings")]
        [SerializeField] private bool enableRoomCulling = true;
        /// <summary>
        /// The room band edges are passed in the order near, mid, far (50, 100, 200 by default) as
        /// the room culler's distance array.
        /// </summary>
        [SerializeField] private float roomNearBandDistance = 50f;
        [SerializeField] private float roomMidBandDistance = 100f;
        [SerializeField] private float roomCullingDistance = 200f;
        [SerializeField] private float roomRadiusMultiplier = 1.2f;

        [Header("Generic Culling Settings")]
        [SerializeField] private bool enableGenericCulling = true;
        /// <summary>
        /// The generic culler gets a single-entry distance array, so it has one band instead of
        /// three.
        /// </summary>
        [SerializeField] private float genericCullingDistance = 100f;

        [Header("Debug")]
        [SerializeField] private bool drawLightCullingGizmos = true;
        [SerializeField] private bool drawRoomCullingGizmos = true;
        [SerializeField] private bool drawGenericCullingGizmos = true;

        /// <summary>
        /// One context per distinct camera. AddCamera rejects a camera that is already present,
        /// matching by reference.
        /// </summary>
        private List<CameraCullingContext> cameraCullingContexts = new List<CameraCullingContext>();
        private Camera primaryCamera;

        /// <summary>
        /// The master sets outlive the per-camera cullers and are the source used whenever a culler
        /// is rebuilt. Being HashSets, adding the same component twice keeps only one entry.
        /// </summary>
        private HashSet<LightCullable> _masterLightCullables = new HashSet<LightCullable>();
        private HashSet<RoomCullable> _masterRoomCullables = new HashSet<RoomCullable>();
        private HashSet<GenericCullable> _masterGenericCullables = new HashSet<GenericCullable>();

        public bool EnableLightCulling => enableLightCulling;

        private void Awake()
        {
            // Keeps a single live manager. The duplicate destroys itself and returns before
            // touching Camera.main.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;

            // Camera.main returns the first enabled camera tagged MainCamera, or null if there is
            // none.
            primaryCamera = Camera.main;

            if (primaryCamera == null)
            {
                Debug.LogError("CullingManager: Primary camera not found. Please assign a camera or ensure a MainCamera exists.");
                // Setting enabled to false stops Update from running and also triggers OnDisable,
                // which disposes an empty context list.
                enabled = false; // Disable if no primary camera
                return;
            }

            // The primary camera gets its context, and its cullers, during Awake, before any other
            // camera can be added.
            AddCamera(primaryCamera); // Add the primary camera first
        }

        /// <summary>
        /// Disposal also runs on disable. If the object is later destroyed, OnDestroy finds an
        /// already empty list and does nothing more.
        /// </summary>
        private void OnDisable()
        {
            DisposeCullingSystems();
        }

        private void OnDestroy()
        {
            DisposeCullingSystems();
        }

        /// <summary>
        /// Adds a camera to be tracked for culling.
        /// </summary>
        /// <param name="camera">The camera to add.</param>
        public void AddCamera(Camera camera)
        {
            // Null cameras and cameras that are already tracked are ignored, so each camera has at
            // most one context.
            if (camera == null) return;
            if (cameraCullingContexts.Any(context => context.targetCamera == camera))
            {
                Debug.Log($"CullingManager: Camera {camera.name} already added.");
                return;
            }

            CameraCullingContext newContext = new CameraCullingContext(camera);
            cameraCullingContexts.Add(newContext);
            // Builds the enabled cullers for the new camera and fills them from the master sets.
            // This lets earlier registrations reach this camera too.
            InitializeCullingSystemsForContext(newContext);
            Debug.Log($"CullingManager: Added camera {camera.name}. Total cameras: {cameraCullingContexts.Count}");
        }

        public float GetLightRadiusMultiplier()
        {
            return lightRadiusMultiplier;
        }

        public float GetLightFadeDuration()
        {
            return lightFadeDuration;
        }

        public float GetRoomRadiusMultiplier()
        {
            return roomRadiusMultiplier;
        }

        /// <summary>
        /// Removes a camera from being tracked for culling.
        /// </summary>
        /// <param name="camera">The camera to remove.</param>
        /// <returns>True if the camera was removed, false otherwise.</returns>
        public bool RemoveCamera(Camera camera)
        {
            // Matches contexts by camera reference. If no context matches, the method only logs
            // and returns false.
            CameraCullingContext contextToRemove = cameraCullingContexts.FirstOrDefault(c => c.targetCamera == camera);
            if (contextToRemove == null)
            {
                Debug.Log($"CullingManager: Camera {camera?.name} not found for removal.");
                return false;
            }

            // Cleanup camera-specific states from ICullables
            if (contextToRemove.lightCuller != null)
            {
                // Each managed cullable receives this camera and the culler's band count so it can
                // drop state it keeps for the camera. This runs before Dispose, while the culler
                // still lists its cullables.
                int numBands = contextToRemove.lightCuller.GetNumberOfDistanceBands();
                foreach (ICullable cullable in contextToRemove.lightCuller.ManagedCullables)
                {
                    cullable?.RemoveCameraState(camera, numBands);
                }
            }
            if (contextToRemove.roomCuller != null)
            {
                int numBands = contextToRemove.roomCuller.GetNumberOfDistanceBands();
                foreach (ICullable cullable in contextToRemove.roomCuller.ManagedCullables)
                {
                    cullable?.RemoveCameraState(camera, numBands);
                }
            }
            if (contextToRemove.genericCuller != null)
            {
                int numBands = contextToRemove.genericCuller.GetNumberOfDistanceBands();
                foreach (ICullable cullable in contextToRemove.genericCuller.ManagedCullables)
                {
                    cullable?.RemoveCameraState(camera, numBands);
                }
            }

            // The context's cullers are disposed first, and only then is the context taken out of
            // the list, so no culler is left undisposed once it is unreachable.
            contextToRemove.Dispose();
            cameraCullingContexts.Remove(contextToRemove);
            Debug.Log($"CullingManager: Removed camera {camera.name}. Remaining cameras: {cameraCullingContexts.Count}");
            return true;
        }

        // Initializes systems for all existing contexts.
        // It's mostly called internally when settings change or contexts are added/removed.
        public void InitializeCullingSystems()
        {
            foreach (var context in cameraCullingContexts)
            {
                InitializeCullingSystemsForContext(context);
            }
        }

        /// <summary>
        /// Only enabled categories are rebuilt. A category whose flag is off is not touched here,
        /// and the context keeps whatever culler it already holds for it.
        /// </summary>
        private void InitializeCullingSystemsForContext(CameraCullingContext context)
        {
            if (enableLightCulling)
            {
                InitializeLightCullingSystemForContext(context);
            }

            if (enableRoomCulling)
            {
                InitializeRoomCullingSystemForContext(context);
            }

            if (enableGenericCulling)
            {
                InitializeGenericCullingSystemForContext(context);
            }
        }

        private void InitializeLightCullingSystemForContext(CameraCullingContext context)
        {
            // The previous culler is disposed before a new one replaces it, so rebuilding a
            // context does not leave the old culler undisposed.
            if (context.lightCuller != null)
            {
                context.lightCuller.Dispose();
            }

            if (!enableLightCulling) return;

            // The band array is ordered from near to far, and the group name is suffixed with the
            // camera name so that each camera's light group has its own label.
            context.lightCuller = new CustomCulling(
                context.targetCamera,
                new float[] { lightNearBandDistance, lightMidBandDistance, lightCullingDistance },
                "LightsGroup_" + context.targetCamera.name
            );

            // Setup starts from an empty list. Cullables are then added one at a time so that each
            // one passes the same filters that registration applies.
            context.lightCuller.Setup(new List<ICullable>());

            foreach (var masterLight in _masterLightCullables)
            {
                // Unity's overloaded equality treats destroyed components as null. This skips
                // entries left in the master set by objects destroyed without being deregistered.
                if (masterLight == null || masterLight.Transform == null)
                {
                    continue;
                }

                // Check if the light should be culled based on settings
                if (!ShouldCullObject(masterLight.gameObject))
                {
                    continue;
                }

                // Prevent culling objects that belong to the same root as the camera
                if (masterLight.transform.root == context.targetCamera.transform.root)
                {
                    continue; // Skip adding this cullable
                }

                // Check if this master light's transform is already managed by the new culler
                if (context.lightCuller.ManagedCullables.Any(c => c.Transform == masterLight.Transform))
                {
                    continue;
                }
                context.lightCuller.AddCullable(masterLight);
            }
        }

        private void InitializeRoomCullingSystemForContext(CameraCullingContext context)
        {
            if (context.roomCuller != null)
            {
                context.roomCuller.Dispose();
            }

            if (!enableRoomCulling) return;

            // Unlike lights, rooms have no same-root exclusion, so a room is culled for a camera
            // even when they share a hierarchy.
            context.roomCuller = new CustomCulling(
                context.targetCamera,
                new float[] { roomNearBandDistance, roomMidBandDistance, roomCullingDistance },
                "RoomsGroup_" + context.targetCamera.name
            );

            context.roomCuller.Setup(new List<ICullable>());

            foreach (var masterRoom in _masterRoomCullables)
            {
                if (masterRoom == null || masterRoom.Transform == null)
                {
                    continue;
                }

                // Check if the room should be culled based on settings
                if (!ShouldCullObject(masterRoom.gameObject))
                {
                    continue;
                }

                // Check if this master room's transform is already managed by the new culler
                if (context.roomCuller.ManagedCullables.Any(c => c.Transform == masterRoom.Transform))
                {
                    continue;
                }
                context.roomCuller.AddCullable(masterRoom);
            }
        }

        private void InitializeGenericCullingSystemForContext(CameraCullingContext context)
        {
            if (context.genericCuller != null)
            {
                context.genericCuller.Dispose();
            }

            if (!enableGenericCulling) return;

            // With one distance, an object's generic culling depends on the single
            // genericCullingDistance threshold.
            context.genericCuller = new CustomCulling(
                context.targetCamera,
                new float[] { genericCullingDistance },
                "GenericGroup_" + context.targetCamera.name
            );

            context.genericCuller.Setup(new List<ICullable>());

            foreach (var masterGeneric in _masterGenericCullables)
            {
                if (masterGeneric == null || masterGeneric.transform == null)
                {
                    continue;
                }

                // Check if the generic object should be culled based on settings
                if (!ShouldCullObject(masterGeneric.gameObject))
                {
                    continue;
                }

                // Check if this master generic's transform is already managed by the new culler
                if (context.genericCuller.ManagedCullables.Any(c => c.Transform == masterGeneric.transform))
                {
                    continue;
                }
                context.genericCuller.AddCullable(masterGeneric);
            }
        }

        private void Update()
        {
            // Drop contexts whose camera no longer exists
            cameraCullingContexts.RemoveAll(context => context.targetCamera == null);
            foreach (var context in cameraCullingContexts)
            {
                // Every culler that exists has its bounding spheres refreshed each frame, once per
                // tracked camera.
                context.lightCuller?.UpdateBoundingSpheres();
                context.roomCuller?.UpdateBoundingSpheres();
                context.genericCuller?.UpdateBoundingSpheres();
            }
        }

        /// <summary>
        /// After this call no camera is tracked. Culling only resumes once AddCamera or Awake
        /// creates a context again.
        /// </summary>
        public void DisposeCullingSystems()
        {
            foreach (var context in cameraCullingContexts)
            {
                context.Dispose();
            }
            cameraCullingContexts.Clear();
        }

        #region Cullable Registration

        // LIGHTS
        public void RegisterLightCullable(LightCullable lightCullable)
        {
            // Rejects null or destroyed components before anything is stored.
            if (lightCullable == null || lightCullable.gameObject == null)
            {
                return;
            }

            // Check if the light should be culled based on settings
            if (!ShouldCullObject(lightCullable.gameObject))
            {
                return;
            }

            // The light is stored in the master set even when no context exists yet, so cullers
            // built later still pick it up.
            _masterLightCullables.Add(lightCullable);

            // Propagate to all existing culling systems in all camera contexts
            foreach (var context in cameraCullingContexts)
            {
                if (context.lightCuller != null)
                {
                    // Prevent culling objects that belong to the same root as the camera
                    if (lightCullable.transform.root == context.targetCamera.transform.root)
                    {
                        continue; // Skip adding this cullable for this camera's context
                    }

                    // Checking by transform keeps a second cullable on the same transform out of a
                    // culler that already manages one.
                    if (!context.lightCuller.ManagedCullables.Any(c => c.Transform == lightCullable.Transform))
                    {
                        context.lightCuller.AddCullable(lightCullable);
                    }
                }
            }
        }

        public void DeregisterLightCullable(LightCullable lightCullable)
        {
            if (lightCullable == null)
            {
                return;
            }

            // The light leaves the master set before the Transform check, so it is removed from
            // the set even when no culler lookup follows.
            _masterLightCullables.Remove(lightCullable);

            // Propagate to all existing culling systems in all camera contexts
            if (lightCullable.Transform == null)
            {
                return;
            }

            foreach (var context in cameraCullingContexts)
            {
                if (context.lightCuller != null)
                {
                    // Removes the culler entry that shares this transform, which may be a
                    // different component instance from the argument.
                    ICullable cullableToRemove = context.lightCuller.ManagedCullables.FirstOrDefault(c => c.Transform == lightCullable.Transform);
                    if (cullableToRemove != null)
                    {
                        context.lightCuller.RemoveCullable(cullableToRemove);
                    }
                }
            }
        }

        // ROOMS
        public void RegisterRoomCullable(RoomCullable roomCullable)
        {
            if (roomCullable == null || roomCullable.gameObject == null)
            {
                return;
            }

            // Check if the room should be culled based on settings
            if (!ShouldCullObject(roomCullable.gameObject))
            {
                return;
            }

            _masterRoomCullables.Add(roomCullable);

            // Propagate to all existing culling systems in all camera contexts
            foreach (var context in cameraCullingContexts)
            {
                if (context.roomCuller != null)
                {
                    // Only the transform check applies here; there is no camera-root exclusion for
                    // rooms.
                    if (!context.roomCuller.ManagedCullables.Any(c => c.Transform == roomCullable.Transform))
                    {
                        context.roomCuller.AddCullable(roomCullable);
                    }
                }
            }
        }

        public void DeregisterRoomCullable(RoomCullable roomCullable)
        {
            if (roomCullable == null)
            {
                return;
            }

            // The room leaves the master set first; the culler lookups are skipped when its
            // Transform is null.
            _masterRoomCullables.Remove(roomCullable);

            // Propagate to all existing culling systems in all camera contexts
            if (roomCullable.Transform == null)
            {
                return;
            }

            foreach (var context in cameraCullingContexts)
            {
                if (context.roomCuller != null)
                {
                    // Each context's room culler drops its entry for this transform, if it has
                    // one.
                    ICullable cullableToRemove = context.roomCuller.ManagedCullables.FirstOrDefault(c => c.Transform == roomCullable.Transform);
                    if (cullableToRemove != null)
                    {
                        context.roomCuller.RemoveCullable(cullableToRemove);
                    }
                }
            }
        }

        // GENERIC OBJECTS
        public void RegisterGenericCullable(GenericCullable genericCullable)
        {
            if (genericCullable == null || genericCullable.gameObject == null)
            {
                return;
            }

            // Check if the generic object should be culled based on settings
            if (!ShouldCullObject(genericCullable.gameObject))
            {
                return;
            }

            // The object is stored in the master set even with no contexts, so cameras added later
            // include it.
            _masterGenericCullables.Add(genericCullable);

            // Propagate to all existing culling systems in all camera contexts
            foreach (var context in cameraCullingContexts)
            {
                if (context.genericCuller != null)
                {
                    if (!context.genericCuller.ManagedCullables.Any(c => c.Transform == genericCullable.Transform))
                    {
                        context.genericCuller.AddCullable(genericCullable);
                    }
                }
            }
        }

        public void DeregisterGenericCullable(GenericCullable genericCullable)
        {
            if (genericCullable == null)
            {
                return;
            }

            // The object leaves the master set before the null Transform check, so it is removed
            // even if the culler lookup is skipped.
            _masterGenericCullables.Remove(genericCullable);

            // Propagate to all existing culling systems in all camera contexts
            if (genericCullable.Transform == null)
            {
                return;
            }

            foreach (var context in cameraCullingContexts)
            {
                if (context.genericCuller != null)
                {
                    // Matching by transform removes whichever managed entry sits on this object's
                    // transform.
                    ICullable cullableToRemove = context.genericCuller.ManagedCullables.FirstOrDefault(c => c.Transform == genericCullable.Transform);
                    if (cullableToRemove != null)
                    {
                        context.genericCuller.RemoveCullable(cullableToRemove);
                    }
                }
            }
        }

        /// <summary>
        /// Static helper that only attaches a LightCullable. Calling it twice on the same light
        /// adds two components, and the transform checks in the cullers keep just one of them.
        /// </summary>
        public static void RegisterLight(Light light)
        {
            if (light == null || light.gameObject == null)
            {
                return;
            }

            light.gameObject.AddComponent<LightCullable>();
        }

        /// <summary>
        /// Static helper that attaches a RoomCullable to the room's GameObject. Null rooms and
        /// destroyed rooms are ignored.
        /// </summary>
        public static void RegisterRoom(DungeonGeneration.RoomData room)
        {
            if (room == null || room.gameObject == null)
            {
                return;
            }

            room.gameObject.AddComponent<RoomCullable>();
        }
        #endregion

        /// <summary>
        /// Returns false for null objects and for objects carrying a DontCull component, and true
        /// otherwise. Registration and culler rebuilds both call it.
        /// </summary>
        public bool ShouldCullObject(GameObject obj)
        {
            if (obj == null) return false;

            // Check if the object has the DontCull component
            if (obj.TryGetComponent<DontCull>(out _)) return false;

            return true;
        }

        /// <summary>
        /// Draws each camera's cullers with a label combining the category and the camera name, and
        /// each category can be switched off with its debug flag.
        /// </summary>
        private void OnDrawGizmos()
        {
            foreach (var context in cameraCullingContexts)
            {
                if (drawLightCullingGizmos)
                {
                    context.lightCuller?.DrawGizmos("Lights_" + context.targetCamera.name);
                }

                if (drawRoomCullingGizmos)
                {
                    context.roomCuller?.DrawGizmos("Rooms_" + context.targetCamera.name);
                }

                if (drawGenericCullingGizmos)
                {
                    context.genericCuller?.DrawGizmos("Generic_" + context.targetCamera.name);
                }
            }
        }
    }
}
