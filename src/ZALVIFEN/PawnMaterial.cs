/*
 * Gives each pawn its own copies of its renderers' materials and drives them: a costume chosen by
 * a synced index, visibility synced across the network, first-person fading, easing of the eye
 * colour, and temporary override materials. On client start, InitializeRenderers clones each
 * renderer's materials into per-pawn runtime copies and assigns them. After that the current
 * costume, the visibility and the eye state are applied to those copies, and OnDestroy destroys
 * them. Costume and visibility changes are written on the server, directly or through Commands,
 * and reach clients through SyncVar hooks. Costume properties reach specific renderer material
 * slots by name through propertyRendererMappings.
 */
using System;
using System.Collections.Generic;
using Mirror;
using RootMotion.Dynamics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZALVIFEN
{
    public class PawnMaterial : NetworkBehaviour
    {
        /// <summary>
        /// Shader keyword turned on for DepthFade materials when the pawn belongs to the local
        /// player.
        /// </summary>
        private const string _cameraDepthFadeAlpha = "_CAMERADEPTHFADEALPHA_ON";
        
        /// <summary>
        /// How a renderer is treated when its owner views it in first person: None leaves it alone,
        /// ShadowsOnly keeps only its shadow, and DepthFade enables the depth-fade keyword.
        /// </summary>
        public enum FPSBehaviour
        {
            None,
            ShadowsOnly,
            DepthFade,
        }
        
        [Serializable]
        public class RendererMaterialSetup
        {
            public Renderer targetRenderer;

            public FPSBehaviour fpsBehaviour;
            
            /// <summary>
            /// Filled by InitializeRenderers; runtimeMaterials matches originalMaterials slot for
            /// slot and is null wherever the original slot was null.
            /// </summary>
            [NonSerialized] public Material[] originalMaterials;
            [NonSerialized] public Material[] runtimeMaterials;
            /// <summary>
            /// Shader IDs index-aligned with syncedPropertyNames; an empty array when no names are
            /// set.
            /// </summary>
            [NonSerialized] public int[] propertyIDs;

            public string[] syncedPropertyNames = new string[0];
        }

        /// <summary>
        /// One shader property value set by a costume; type selects which value field is written,
        /// and the other fields are ignored.
        /// </summary>
        [Serializable]
        public class CostumePropertyData
        {
            public string propertyName;
            public PropertyType type;
            public Color colorValue;
            public Texture textureValue;
            public float floatValue;
            public Vector4 vectorValue;
            
            public enum PropertyType
            {
                Color,
                Texture,
                Float,
                Vector
            }
        }
        
        /// <summary>
        /// A single material slot; materialIndex indexes the runtime materials of the setup that
        /// owns targetRenderer.
        /// </summary>
        [Serializable]
        public class PropertyTarget
        {
            public Renderer targetRenderer;
            public int materialIndex;
        }
        
        /// <summary>
        /// When several mappings share a propertyName, only the first in the array is used.
        /// </summary>
        [Serializable]
        public class PropertyRendererMapping
        {
            public string propertyName;
            public List<PropertyTarget> targets = new List<PropertyTarget>();
        }

        /// <summary>
        /// Clones the materials in Awake instead of waiting for OnStartClient; the _initialized
        /// guard turns the later call into a no-op.
        /// </summary>
        [SerializeField] private bool applyOnAwake;
        
        [Header("Renderer")] [SerializeField] private RendererMaterialSetup[] rendererSetups = new RendererMaterialSetup[0];
        
        [Header("Costume")]
        [SerializeField] private CostumeLibrarySO costumeLibrary;
        /// <summary>
        /// Copied into currentCostumeIndex in Awake; an index past the library's end only logs a
        /// warning when it is applied.
        /// </summary>
        [SerializeField, Min(0)] private int defaultCostumeIndex;
        [SerializeField] private PropertyRendererMapping[] propertyRendererMappings = new PropertyRendererMapping[0];

        [Header("Visuals")]
        [SerializeField] private GameObject[] pawnVisualObjs;
        [SerializeField] private GameObject skeletonVisualObj;
        
        private Pawn _pawn;
        
        [SyncVar(hook = nameof(OnVisibilityChanged))]
        private bool syncedVisibility = true;
        
        [SyncVar(hook = nameof(OnCostumeIndexChanged))]
        private int currentCostumeIndex;
        
        /// <summary>
        /// Set once the materials have been cloned. Until then the costume hook skips applying, and
        /// OnStartClient applies the current index itself afterwards.
        /// </summary>
        private bool _initialized;

        public bool IsVisible => syncedVisibility;

        public int CurrentCostumeIndex => currentCostumeIndex;

        public event Action<int> OnCostumeIndexChangedAction;
        
        public event Action<bool> OnVisibilityChangedAction;

        /// <summary>
        /// The first renderer setup is treated as the eye renderer, with the iris in material slot
        /// 2.
        /// </summary>
        private RendererMaterialSetup _eyeRendererSetup;
        
        /// <summary>
        /// Fraction of the remaining colour difference closed per second. At 5 and a deltaTime of
        /// 0.02, each frame moves 10% of the way to the target.
        /// </summary>
        [SerializeField] private float _eyeEmissionLerpSpeed = 5f;

        private int _eyeEmissionPropertyID;
        private Color _defaultEyeEmission;
        private Color _targetEyeEmission;
        private Color _currentEyeEmission;
        /// <summary>
        /// Per-frame request flag: SetEyeEmission must be called every frame to hold a colour, or
        /// the next tick retargets the default.
        /// </summary>
        private bool _eyeEmissionSet = false;
        
        /// <summary>
        /// Reads the renderer's current slot-2 material. After InitializeRenderers this is the
        /// runtime copy, so a call after a costume makes the costume's iris colour the new default.
        /// It also snaps the current colour to that default.
        /// </summary>
        private void InitEyeEmission()
        {
            if (rendererSetups == null || rendererSetups.Length == 0)
            {
                return;
            }
            
            _eyeRendererSetup = rendererSetups[0];
            
            _eyeEmissionPropertyID = Shader.PropertyToID("_IrisColor");
            
            Color defaultColor = _eyeRendererSetup.targetRenderer.sharedMaterials[2].GetColor(_eyeEmissionPropertyID);
            
            _defaultEyeEmission = defaultColor;
            _targetEyeEmission = defaultColor;
            _currentEyeEmission = defaultColor;
        }

        /// <summary>
        /// Eases the current colour toward the target each frame and writes it into runtime slot 2;
        /// it does nothing unless at least three runtime materials exist.
        /// </summary>
        private void TickEyeEmission()
        {
            if (_eyeRendererSetup == null || _eyeRendererSetup.runtimeMaterials == null || _eyeRendererSetup.runtimeMaterials.Length <= 2)
            {
                return;
            }
            
            _targetEyeEmission = _eyeEmissionSet ? _targetEyeEmission : _defaultEyeEmission;
            
            // Color.Lerp clamps t at 1, so a frame with deltaTime * speed of 1 or more jumps
            // straight to the target.
            _currentEyeEmission = Color.Lerp(_currentEyeEmission, _targetEyeEmission, Time.deltaTime * _eyeEmissionLerpSpeed);
            
            Material eyeMaterial = _eyeRendererSetup.runtimeMaterials[2];
            
            if (eyeMaterial != null)
            {
                eyeMaterial.SetColor(_eyeEmissionPropertyID, _currentEyeEmission);
            }

            // Cleared after use, so a request lasts exactly one tick.
            _eyeEmissionSet = false;
        }

        public void SetEyeEmission(Color color)
        {
            _targetEyeEmission = color;
            _eyeEmissionSet = true;
        }
        
        /// <summary>
        /// Swaps visuals on this client only, without syncing: true hides every pawn visual object
        /// and shows the skeleton object, and false does the reverse.
        /// </summary>
        public void SetPawnSkeletonVisual(bool isEnabled)
        {
            foreach (GameObject pawnVisualObj in pawnVisualObjs)
            {
                pawnVisualObj.SetActive(!isEnabled);
            }
            
            skeletonVisualObj.SetActive(isEnabled);
        }

        private void Awake()
        {
            _pawn = GetComponent<Pawn>();

            // Returning here leaves currentCostumeIndex at 0 instead of defaultCostumeIndex.
            if (rendererSetups == null || rendererSetups.Length == 0)
            {
                return;
            }
            
            // Written before networking starts, so on the server this becomes the initial synced
            // index.
            currentCostumeIndex = defaultCostumeIndex;
            
            if (applyOnAwake)
            {
                InitializeRenderers();
            }
        }

        /// <summary>
        /// The order matters: the costume writes into the runtime copies and the eye setup reads
        /// them, so the cloning must come first. Costume and visibility are then applied explicitly
        /// because the costume hook skips work before initialization.
        /// </summary>
        public override void OnStartClient()
        {
            if (!enabled)
            {
                return;
            }
            
            if (rendererSetups == null)
            {
                return;
            }
            
            InitializeRenderers();
            ApplyCostumeInternal(currentCostumeIndex);
            ApplyVisibilityInternal(syncedVisibility);
            InitEyeEmission();
        }

        private void Update()
        {
            // Eye easing runs wherever the client side is active, which includes a host.
            if (isClient)
            {
                TickEyeEmission();
            }
        }

        /// <summary>
        /// Runs once per instance. For each setup with a renderer, it caches the shader IDs, clones
        /// each non-null material so per-pawn changes never touch the shared asset used by other
        /// pawns, and assigns the copies to the renderer.
        /// </summary>
        private void InitializeRenderers()
        {
            if (_initialized)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup.targetRenderer == null)
                {
                    continue;
                }
                
                if (setup.syncedPropertyNames != null && setup.syncedPropertyNames.Length > 0)
                {
                    setup.propertyIDs = new int[setup.syncedPropertyNames.Length];

                    for (int i = 0; i < setup.syncedPropertyNames.Length; i++)
                    {
                        setup.propertyIDs[i] = Shader.PropertyToID(setup.syncedPropertyNames[i]);
                    }
                }
                else
                {
                    setup.propertyIDs = new int[0];
                }
                
                setup.originalMaterials = setup.targetRenderer.sharedMaterials;
                
                if (setup.originalMaterials != null && setup.originalMaterials.Length > 0)
                {
                    setup.runtimeMaterials = new Material[setup.originalMaterials.Length];

                    for (int i = 0; i < setup.originalMaterials.Length; i++)
                    {
                        if (setup.originalMaterials[i] != null)
                        {
                            setup.runtimeMaterials[i] = new Material(setup.originalMaterials[i]);
                        }
                        else
                        {
                            setup.runtimeMaterials[i] = null;
                        }
                    }
                    
                    // Assigning the array makes the renderer draw the copies, and sharedMaterials
                    // then returns them too.
                    setup.targetRenderer.materials = setup.runtimeMaterials;
                }
                else
                {
                    setup.runtimeMaterials = new Material[0];
                }
            }

            // First-person treatment applies only to the pawn of the local player.
            SetFadeWithCamera(isLocalPlayer);

            _initialized = true;
        }

        private void OnDestroy()
        {
            CleanupRuntimeMaterials();
        }

        /// <summary>
        /// Destroys the runtime copies, skipping any material whose hideFlags include NotEditable.
        /// </summary>
        private void CleanupRuntimeMaterials()
        {
            if (rendererSetups == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup != null && setup.runtimeMaterials != null)
                {
                    foreach (Material material in setup.runtimeMaterials)
                    {
                        if (material != null && !material.hideFlags.HasFlag(HideFlags.NotEditable))
                        {
                            Destroy(material);
                        }
                    }
                }
            }
        }

        [Command]
        private void CmdSetVisibility(bool visible)
        {
            syncedVisibility = visible;
        }

        /// <summary>
        /// On the server the SyncVar is written directly; a client sends a Command, which in the
        /// plain form requires authority over this object.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            if (!isServer)
            {
                CmdSetVisibility(visible);
                return;
            }

            syncedVisibility = visible;
        }

        /// <summary>
        /// Enables or disables every setup renderer, plus the mesh root of a prop held in either
        /// hand, so held props hide and show with the pawn.
        /// </summary>
        private void ApplyVisibilityInternal(bool visible)
        {
            if (rendererSetups == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup == null || setup.targetRenderer == null)
                {
                    continue;
                }

                setup.targetRenderer.enabled = visible;
            }

            if (_pawn.PropInteractions.NetworkCurrentRightHandNetworkProp != null)
            {
                PuppetMasterProp prop = _pawn.PropInteractions.NetworkCurrentRightHandNetworkProp.PuppetProp;
                
                if (prop != null && prop.meshRoot != null)
                {
                    prop.meshRoot.gameObject.SetActive(visible);
                }
            }
            
            if (_pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp != null)
            {
                PuppetMasterProp prop = _pawn.PropInteractions.NetworkCurrentLeftHandNetworkProp.PuppetProp;
                
                if (prop != null && prop.meshRoot != null)
                {
                    prop.meshRoot.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Any client may call this for any pawn; the server checks the index against the library
        /// before accepting it.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdApplyCostume(int costumeIndex)
        {
            if (costumeLibrary == null || costumeIndex < 0 || costumeIndex >= costumeLibrary.costumes.Length)
            {
                Debug.LogWarning($"Invalid costume index: {costumeIndex}");
                return;
            }
            
            currentCostumeIndex = costumeIndex;
        }

        public void ApplyCostume(int costumeIndex)
        {
            if (!isServer)
            {
                CmdApplyCostume(costumeIndex);
                return;
            }
            
            if (costumeLibrary == null || costumeIndex < 0 || costumeIndex >= costumeLibrary.costumes.Length)
            {
                Debug.LogWarning($"Invalid costume index: {costumeIndex}");
                return;
            }

            currentCostumeIndex = costumeIndex;
        }

        /// <summary>
        /// For each costume property it finds the first mapping with the same name, then for each
        /// target it finds the setup owning that renderer and writes the value into that runtime
        /// material slot. Example: a Float property mapped to two targets sets the float on both
        /// slots, while a property with no mapping is skipped.
        /// </summary>
        private void ApplyCostumeInternal(int costumeIndex)
        {
            if (costumeLibrary == null)
            {
                Debug.LogWarning("CostumeLibrary is not assigned");
                return;
            }
            
            if (costumeIndex < 0 || costumeIndex >= costumeLibrary.costumes.Length)
            {
                Debug.LogWarning($"Invalid costume index: {costumeIndex}");
                return;
            }
            
            CostumeLibrarySO.Costume costume = costumeLibrary.costumes[costumeIndex];
            
            if (costume == null || costume.properties == null)
            {
                return;
            }
            
            foreach (CostumePropertyData propData in costume.properties)
            {
                if (propData == null)
                {
                    continue;
                }

                PropertyRendererMapping mapping = null;

                foreach (PropertyRendererMapping map in propertyRendererMappings)
                {
                    if (map != null && map.propertyName == propData.propertyName)
                    {
                        mapping = map;
                        break;
                    }
                }
                
                if (mapping == null || mapping.targets == null || mapping.targets.Count == 0)
                {
                    continue;
                }
                
                // Computed once per property and reused for every target.
                int propID = Shader.PropertyToID(propData.propertyName);
                
                foreach (PropertyTarget target in mapping.targets)
                {
                    if (target == null || target.targetRenderer == null)
                    {
                        continue;
                    }

                    RendererMaterialSetup setup = null;

                    // Renderers that appear in a mapping but have no setup are skipped, because
                    // setup stays null.
                    foreach (RendererMaterialSetup renderSetup in rendererSetups)
                    {
                        if (renderSetup.targetRenderer == target.targetRenderer)
                        {
                            setup = renderSetup;
                            break;
                        }
                    }

                    // Before initialization runtimeMaterials is null, so nothing is written; an
                    // index past the end is also skipped.
                    if (setup == null || setup.runtimeMaterials == null || target.materialIndex >= setup.runtimeMaterials.Length)
                    {
                        continue;
                    }
                    
                    Material material = setup.runtimeMaterials[target.materialIndex];
                    
                    if (material == null)
                    {
                        continue;
                    }
                    
                    switch (propData.type)
                    {
                        case CostumePropertyData.PropertyType.Color:
                            {
                                material.SetColor(propID, propData.colorValue);
                            }
                            break;
                        case CostumePropertyData.PropertyType.Texture:
                            {
                                material.SetTexture(propID, propData.textureValue);
                            }
                            break;
                        case CostumePropertyData.PropertyType.Float:
                            {
                                material.SetFloat(propID, propData.floatValue);
                            }
                            break;
                        case CostumePropertyData.PropertyType.Vector:
                            {
                                material.SetVector(propID, propData.vectorValue);
                            }
                            break;
                    }
                }
            }
            
            // Re-reads the eye default so the eye eases from the new costume's iris colour.
            InitEyeEmission();
        }

        /// <summary>
        /// Writes the float into every runtime material of every setup; it does nothing before the
        /// materials are cloned.
        /// </summary>
        public void SetFloatProperty(int propertyID, float value)
        {
            if (rendererSetups == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup == null || setup.targetRenderer == null || setup.runtimeMaterials == null)
                {
                    continue;
                }

                foreach (Material material in setup.runtimeMaterials)
                {
                    if (material != null)
                    {
                        material.SetFloat(propertyID, value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Only the first setup whose renderer matches is changed, and the method returns right
        /// after it.
        /// </summary>
        public void SetColorProperty(int propertyID, Color value, Renderer renderer)
        {
            if (renderer == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup == null || setup.targetRenderer == null || setup.targetRenderer != renderer)
                {
                    continue;
                }

                if (setup.runtimeMaterials != null)
                {
                    foreach (Material material in setup.runtimeMaterials)
                    {
                        if (material != null)
                        {
                            material.SetColor(propertyID, value);
                        }
                    }
                }
                
                return;
            }
        }

        /// <summary>
        /// Applies each setup's FPSBehaviour: ShadowsOnly sets the shadow mode for the whole
        /// renderer, and false restores On. DepthFade toggles the keyword on each material. Either
        /// change needs at least one non-null runtime material.
        /// </summary>
        public void SetFadeWithCamera(bool fps)
        {
            if (rendererSetups == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup == null || setup.targetRenderer == null || setup.runtimeMaterials == null)
                {
                    continue;
                }
                
                foreach (Material material in setup.runtimeMaterials)
                {
                    if (material != null && setup.fpsBehaviour != FPSBehaviour.None)
                    {
                        if (setup.fpsBehaviour == FPSBehaviour.ShadowsOnly)
                        {
                            setup.targetRenderer.shadowCastingMode = fps ? ShadowCastingMode.ShadowsOnly : ShadowCastingMode.On;
                        }
                        else if (setup.fpsBehaviour == FPSBehaviour.DepthFade)
                        {
                            if (fps)
                            {
                                material.EnableKeyword(_cameraDepthFadeAlpha);
                            }
                            else
                            {
                                material.DisableKeyword(_cameraDepthFadeAlpha);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Fills every slot through sharedMaterials, so the runtime copies stay stored in the
        /// setups for RevertOverrideMaterial. The new array is one slot longer than the current
        /// count, and a renderer with no slots gets a single material.
        /// </summary>
        public void SetOverrideMaterial(Material materialInstance)
        {
            if (rendererSetups == null)
            {
                return;
            }

            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                if (setup.targetRenderer.sharedMaterials.Length == 0)
                {
                    setup.targetRenderer.material = materialInstance;
                }
                else
                {
                    Material[] materials = new Material[setup.targetRenderer.sharedMaterials.Length + 1];
                    
                    for (int i = 0; i < materials.Length; i++)
                    {
                        materials[i] = materialInstance;
                    }

                    setup.targetRenderer.sharedMaterials = materials;
                }
            }
        }
        
        /// <summary>
        /// Puts back the runtime copies, with their costume and eye values, that were saved by
        /// InitializeRenderers.
        /// </summary>
        public void RevertOverrideMaterial(Material materialInstance)
        {
            if (rendererSetups == null)
            {
                return;
            }
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                setup.targetRenderer.materials = setup.runtimeMaterials;
            }
        }

        /// <summary>
        /// The event always fires, but the materials change only after they have been cloned.
        /// </summary>
        private void OnCostumeIndexChanged(int oldValue, int newValue)
        {
            OnCostumeIndexChangedAction?.Invoke(newValue);
            
            if (_initialized)
            {
                ApplyCostumeInternal(newValue);
            }
        }

        private void OnVisibilityChanged(bool oldValue, bool newValue)
        {
            // Renderers change before listeners are told, so handlers see the new state.
            ApplyVisibilityInternal(newValue);
            OnVisibilityChangedAction?.Invoke(newValue);
        }
        
        private List<Renderer> _renderers;

        public List<Renderer> Renderers
        {
            get
            {
                // Built on first access and cached; it does not follow later changes to
                // rendererSetups.
                _renderers ??= GetRenderers();
                return _renderers;
            }
        }

        private Bounds _bounds;

        /// <summary>
        /// Union of the renderers' world bounds, starting from the first. Example: boxes of size 2
        /// centred at the origin and at (3,0,0) give a centre of (1.5,0,0) and a size of (5,2,2).
        /// With no renderers it is a zero-size box at the pawn's position.
        /// </summary>
        public Bounds Bounds
        {
            get
            {
                List<Renderer> renderers = Renderers;
                
                if (renderers == null || renderers.Count == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                
                _bounds.center = renderers[0].bounds.center;
                _bounds.size = renderers[0].bounds.size;
                
                for (int i = 1; i < renderers.Count; i++)
                {
                    _bounds.Encapsulate(renderers[i].bounds);
                }
                
                return _bounds;
            }
        }

        /// <summary>
        /// One entry per setup in array order, so the list lines up index for index with
        /// rendererSetups.
        /// </summary>
        private List<Renderer> GetRenderers()
        {
            if (rendererSetups == null)
            {
                return new List<Renderer>();
            }
            
            List<Renderer> renderers = new List<Renderer>();
            
            foreach (RendererMaterialSetup setup in rendererSetups)
            {
                renderers.Add(setup.targetRenderer);
            }

            return renderers;
        }
    }
}
