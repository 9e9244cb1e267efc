/*
 * Turns mesh, skinned mesh and particle renderers, animators, SolverManager components, lights and
 * an extra list of behaviours on this object and its children on or off according to culling
 * reports. At Start it fills empty lists from active children, records the skinned meshes' shadow
 * modes and registers with CullingManager. Each SetCullingState call records one camera's
 * visibility and band in _stateAggregator, and Evaluate asks it for the best band. Only when that
 * band differs from the previous one does it set _enabled and push the state to the component
 * groups. RemoveCameraState drops one camera's report and evaluates again.
 */
using UnityEngine;
using UnityEngine.Rendering;
using RootMotion.FinalIK; // For SolverManager

namespace ZALVIFEN.Utilities
{
    /// <summary>
    /// The main culling component for generic objects.
    /// Enables or disables the specified components on this GameObject and its children
    /// based on camera visibility and distance band.
    /// </summary>
    [DisallowMultipleComponent]
    public class GenericCullable : MonoBehaviour, ICullable
    {
        #region Culling Component References
        
        /// <summary>
        /// cullingRadius is returned by GetRadius and drawn by OnDrawGizmosSelected.
        /// </summary>
        [Header("Culling Settings")]
        [SerializeField] private float cullingRadius = 5f;
        
        [Header("Components to Cull")]
        [SerializeField, ShowIf(nameof(cullMeshRenderers))] private MeshRenderer[] meshRenderersToCull;
        [SerializeField, ShowIf(nameof(cullSkinnedMeshRenderers))] private SkinnedMeshRenderer[] skinnedMeshRenderersToCull;
        /// <summary>
        /// Unlike the other lists, this one has no toggle of its own and is never filled
        /// automatically. ApplyChanges updates it whenever it is not null.
        /// </summary>
        [SerializeField, ShowIf(nameof(cullAnimators))] private MonoBehaviour[] componentsToCull;
        [SerializeField, ShowIf(nameof(cullSolverManagers))] private Animator[] animatorsToCull;
        [SerializeField, ShowIf(nameof(cullLights))] private SolverManager[] solverManagersToCull;
        [SerializeField, ShowIf(nameof(cullLights))] private Light[] lightsToCull;
        [SerializeField, ShowIf(nameof(cullParticleSystemRenderers))] private ParticleSystemRenderer[] particleSystemRenderersToCull;
        
        [Header("Component Culling Toggles")]
        [SerializeField] private bool cullMeshRenderers = true;
        [SerializeField] private bool cullSkinnedMeshRenderers = true;
        [SerializeField] private bool cullAnimators = true;
        [SerializeField] private bool cullSolverManagers = true;
        [SerializeField] private bool cullLights = true;
        [SerializeField] private bool cullParticleSystemRenderers = true;
        
        #endregion

        #region Debug Settings
        [Header("Debug")]
        [SerializeField] private bool debugEnabled = true;
        #endregion

        #region Private State
        /// <summary>
        /// Current on/off state written to every component group; it starts true.
        /// </summary>
        private bool _enabled = true;
        private bool _isRegistered;
        /// <summary>
        /// Starts at int.MaxValue, so the first Evaluate that gets any other band applies the
        /// state.
        /// </summary>
        private int _currentBand = int.MaxValue;
        /// <summary>
        /// Parallel by index to skinnedMeshRenderersToCull; each value is restored when its
        /// renderer is turned back on.
        /// </summary>
        private ShadowCastingMode[] _originalSkinnedMeshShadowModes;

        private CullingStateAggregator _stateAggregator;
        #endregion

        #region ICullable Implementation
        public Transform Transform => transform;
        
        public float GetRadius()
        {
            return cullingRadius;
        }
        
        /// <summary>
        /// When set to false, the object will be disabled for optimization.
        /// Controls all culling components based on their individual toggles.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the property directly bypasses the aggregator and leaves _currentBand
                // unchanged, so the next Evaluate that sees a different band overrides it. Only
                // groups whose toggle is on are updated here.
                if (_enabled == value) return;
                
                _enabled = value;
                
                // Apply to individual components based on toggles
                if (cullMeshRenderers)
                    UpdateMeshRenderers();
                    
                if (cullSkinnedMeshRenderers)
                    UpdateSkinnedMeshRenderers();
                    
                if (cullAnimators)
                    UpdateAnimators();
                    
                if (cullSolverManagers)
                    UpdateSolverManagers();
                    
                if (cullLights)
                    UpdateLights();

                if (cullParticleSystemRenderers)
                    UpdateParticleSystemRenderers();
            }
        }
        #endregion
        
        #region Unity Lifecycle
        private void Awake()
        {
            // Captured here so shadow modes exist if a report arrives before Start.
            CaptureOriginalStates();
        }
        
        private void Start()
        {
                AutoPopulateComponents();
                // Captured again because AutoPopulateComponents may have just filled the skinned
                // list. Registration comes last, once the lists and shadow modes are ready.
                CaptureOriginalStates();
                RegisterWithCullingManager();
        }

        private void CaptureOriginalStates()
        {
            if (skinnedMeshRenderersToCull != null && skinnedMeshRenderersToCull.Length > 0)
            {
                _originalSkinnedMeshShadowModes = new ShadowCastingMode[skinnedMeshRenderersToCull.Length];
                for (int i = 0; i < skinnedMeshRenderersToCull.Length; i++)
                {
                    if (skinnedMeshRenderersToCull[i] != null)
                        _originalSkinnedMeshShadowModes[i] = skinnedMeshRenderersToCull[i].shadowCastingMode;
                }
            }
        }
        
        private void OnDestroy()
        {
            // Unregisters only if registered and the manager still exists.
            UnregisterFromCullingManager();
        }
        #endregion
        
        #region Culling Methods
        /// <summary>
        /// Sets the culling state for a specific culling group distance band.
        /// Updates all individual component states based on the culling bands.
        /// </summary>
        /// <param name="camera">The camera for this culling group</param>
        /// <param name="isVisible">Whether the object is visible</param>
        /// <param name="bandIndex">Distance band index (0=closest, higher numbers=further)</param>
        /// <param name="totalBands">Total number of distance bands in the culling group</param>
        public void SetCullingState(Camera camera, bool isVisible, int bandIndex, int totalBands)
        {
            // A null camera is ignored, so no report is stored for it.
            if (camera == null) return;
            
            // Re-capture shadow mode if we haven't captured yet and we have skinned mesh renderers
            if (skinnedMeshRenderersToCull != null && skinnedMeshRenderersToCull.Length > 0 && _originalSkinnedMeshShadowModes == null)
            {
                // Same capture as CaptureOriginalStates, done only while no modes are recorded, so
                // re-enabling has values to restore even if the list was filled after Awake.
                _originalSkinnedMeshShadowModes = new ShadowCastingMode[skinnedMeshRenderersToCull.Length];
                for (int i = 0; i < skinnedMeshRenderersToCull.Length; i++)
                {
                    if (skinnedMeshRenderersToCull[i] != null)
                        _originalSkinnedMeshShadowModes[i] = skinnedMeshRenderersToCull[i].shadowCastingMode;
                }
            }

            _stateAggregator.Set(camera, isVisible, bandIndex, totalBands);
            Evaluate(totalBands);
        }

        private void Evaluate(int culledBandIndex)
        {
            // The parameter receives totalBands, the band CustomCulling reports for invisible
            // objects. With 3 bands, a best band of 2 enables and 3 disables. Components are
            // touched only when the best band changes: 0 to 1 reapplies the same enabled state,
            // while repeated reports of band 1 do nothing.
            int bestBand = _stateAggregator.GetBestBand(culledBandIndex);

            if (bestBand != _currentBand)
            {
                _currentBand = bestBand;
                _enabled = bestBand < culledBandIndex;
                
                // Directly apply culling based on the new state
                ApplyChanges();
            }
        }

        /// <summary>
        /// Removes a camera's state from culling calculations and re-evaluates if it was tracked.
        /// </summary>
        /// <param name="camera">The camera to remove</param>
        /// <param name="totalBands">Total number of bands for re-evaluation</param>
        public void RemoveCameraState(Camera camera, int totalBands)
        {
            // Remove reports whether the camera was tracked; an untracked camera causes no
            // evaluation.
            if (_stateAggregator.Remove(camera))
            {
                Evaluate(totalBands);
            }
        }

        /// <summary>
        /// Unlike the Enabled setter, this also updates componentsToCull.
        /// </summary>
        private void ApplyChanges()
        {
            // Apply culling to all enabled component types
            if (cullMeshRenderers)
                UpdateMeshRenderers();
                
            if (cullSkinnedMeshRenderers)
                UpdateSkinnedMeshRenderers();
                
            if (cullAnimators)
                UpdateAnimators();
                
            if (cullSolverManagers)
                UpdateSolverManagers();
                
            if (cullLights)
                UpdateLights();
                
            if (componentsToCull != null)
                UpdateComponents();

            if (cullParticleSystemRenderers)
                UpdateParticleSystemRenderers();

        }

        /// <summary>
        /// Each Update method writes _enabled to every non-null entry of its list and does nothing
        /// when the list is null.
        /// </summary>
        private void UpdateMeshRenderers()
        {
            if (meshRenderersToCull == null) return;
            
            for (int i = 0; i < meshRenderersToCull.Length; i++)
            {
                if (meshRenderersToCull[i] != null)
                {
                    meshRenderersToCull[i].enabled = _enabled;
                }
            }
        }

        private void UpdateSkinnedMeshRenderers()
        {
            if (skinnedMeshRenderersToCull == null) return;
            
            // Ensure we have the original shadow modes captured
            if (_originalSkinnedMeshShadowModes == null)
            {
                // Captures now if no modes are recorded yet, for example when the list was empty
                // at Awake and Start has not run.
                CaptureOriginalStates();
            }
            
            for (int i = 0; i < skinnedMeshRenderersToCull.Length; i++)
            {
                if (skinnedMeshRenderersToCull[i] != null)
                {
                    if (_enabled)
                    {
                        // Re-enable the mesh and restore its original shadow mode
                        skinnedMeshRenderersToCull[i].enabled = true;
                        
                        // A renderer whose index is past the recorded array, such as one added
                        // after capture, gets the fallback mode.
                        if (_originalSkinnedMeshShadowModes != null && i < _originalSkinnedMeshShadowModes.Length)
                        {
                            skinnedMeshRenderersToCull[i].shadowCastingMode = _originalSkinnedMeshShadowModes[i];
                        }
                        else
                        {
                            // Fallback: set to On if we don't have the original captured
                            skinnedMeshRenderersToCull[i].shadowCastingMode = ShadowCastingMode.On;
                        }
                    }
                    else
                    {
                        // Disable the mesh entirely (no shadows at all)
                        skinnedMeshRenderersToCull[i].enabled = false;
                    }
                }
            }
        }

        private void UpdateAnimators()
        {
            if (animatorsToCull == null) return;
            
            for (int i = 0; i < animatorsToCull.Length; i++)
            {
                if (animatorsToCull[i] != null)
                {
                    animatorsToCull[i].enabled = _enabled;
                }
            }
        }

        private void UpdateSolverManagers()
        {
            if (solverManagersToCull == null) return;
            
            for (int i = 0; i < solverManagersToCull.Length; i++)
            {
                if (solverManagersToCull[i] != null)
                {
                    solverManagersToCull[i].enabled = _enabled;
                }
            }
        }

        private void UpdateLights()
        {
            if (lightsToCull == null) return;
            
            for (int i = 0; i < lightsToCull.Length; i++)
            {
                if (lightsToCull[i] != null)
                {
                    lightsToCull[i].enabled = _enabled;
                }
            }
        }

        private void UpdateComponents()
        {
            if (componentsToCull == null) return;
            
            for (int i = 0; i < componentsToCull.Length; i++)
            {
                if (componentsToCull[i] != null)
                {
                    componentsToCull[i].enabled = _enabled;
                }
            }
        }
        
        /// <summary>
        /// Disabling the renderer hides particles; the ParticleSystem component itself is not
        /// touched.
        /// </summary>
        private void UpdateParticleSystemRenderers()
        {
            if (particleSystemRenderersToCull == null) return;

            for (int i = 0; i < particleSystemRenderersToCull.Length; i++)
            {
                if (particleSystemRenderersToCull[i] != null)
                {
                    particleSystemRenderersToCull[i].enabled = _enabled;
                }
            }
        }
        #endregion

        #region Culling Registration
        public void RegisterWithCullingManager()
        {
            // Prevents a second registration. If no manager exists yet, _isRegistered stays false
            // and this public method can be called again later.
            if (_isRegistered) return;
            
            if (CullingManager.Instance != null)
            {
                CullingManager.Instance.RegisterGenericCullable(this);
                _isRegistered = true;
            }
            else
            {
                Debug.LogWarning($"GenericCullable: {gameObject.name} could not register - CullingManager.Instance is null");
            }
        }
        
        public void UnregisterFromCullingManager()
        {
            if (!_isRegistered) return;
            
            if (CullingManager.Instance != null)
            {
                CullingManager.Instance.DeregisterGenericCullable(this);
                _isRegistered = false;
            }
        }
        #endregion
        
        #region Component Auto-Population
        /// <summary>
        /// Auto-finds components in children if arrays are empty.
        /// Respects the culling toggle settings.
        /// </summary>
        private void AutoPopulateComponents()
        {
            if (cullMeshRenderers && (meshRenderersToCull == null || meshRenderersToCull.Length == 0))
            {
                // GetComponentsInChildren with false skips inactive children and includes this
                // GameObject's own components. Lists are filled only when empty, so lists set by
                // hand are kept.
                meshRenderersToCull = GetComponentsInChildren<MeshRenderer>(false);
            }
            
            if (cullSkinnedMeshRenderers && (skinnedMeshRenderersToCull == null || skinnedMeshRenderersToCull.Length == 0))
            {
                skinnedMeshRenderersToCull = GetComponentsInChildren<SkinnedMeshRenderer>(false);
            }
            
            if (cullAnimators && (animatorsToCull == null || animatorsToCull.Length == 0))
            {
                animatorsToCull = GetComponentsInChildren<Animator>(false);
            }
            
            if (cullSolverManagers && (solverManagersToCull == null || solverManagersToCull.Length == 0))
            {
                solverManagersToCull = GetComponentsInChildren<SolverManager>(false);
            }
            
            if (cullLights && (lightsToCull == null || lightsToCull.Length == 0))
            {
                lightsToCull = GetComponentsInChildren<Light>(false);
            }

            if (cullParticleSystemRenderers && (particleSystemRenderersToCull == null || particleSystemRenderersToCull.Length == 0))
            {
                particleSystemRenderersToCull = GetComponentsInChildren<ParticleSystemRenderer>(false);
            }
        }
        #endregion

        #region Editor Helpers
        /// <summary>
        /// In the editor this fills empty lists whenever inspector values change, so the found
        /// components appear before play mode.
        /// </summary>
        private void OnValidate()
        {
            AutoPopulateComponents();
        }

        private void OnDrawGizmosSelected()
        {
            if (!debugEnabled) return;
            
            // Color based on enabled state
            if (Application.isPlaying)
            {
                // Green means the components are on and red means they are culled; outside play
                // mode the color is a dim gray.
                Gizmos.color = _enabled ? Color.green : Color.red;
            }
            else
            {
                Gizmos.color = Color.gray * 0.5f;
            }
            
            // Draw culling radius
            Gizmos.DrawWireSphere(transform.position, cullingRadius);
        }
        #endregion
    }
}
