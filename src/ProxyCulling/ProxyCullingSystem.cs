/*
 * Runs a GPU occlusion test for the proxies in ProxyCullingCollection and switches each proxy's
 * visibility from the result. In each cycle, Update calls CheckVisibility, which sizes the
 * textures and buffers. It then draws every proxy mesh into an integer ID target tagged with its
 * list index, and one frame later dispatches three compute kernels whose append buffer collects
 * visible proxy indices. Two asynchronous readbacks, polled in Update while the state is
 * Processing, return the count and the indices, and UpdateProxyVisibility calls SetVisibility only
 * on proxies that change. The state field keeps a new cycle from starting while one is rendering
 * or processing, and CleanupAndDispose resets it to None so the next Update rebuilds everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Unity.Profiling;
using UnityEngine.InputSystem;

namespace ProxyCulling
{
    /// <summary>
    /// High-performance GPU-accelerated proxy culling system using compute shaders.
    /// Handles all GPU resource management and interfaces with ProxyCullingCollection for proxy data.
    /// </summary>
    [ExecuteAlways]
    public class ProxyCullingSystem : MonoBehaviour
    {
        #region Constants

        /** @brief The Proxy ID texture property identifier. */
        public static readonly int ProxyIDTexture = Shader.PropertyToID("_ProxyIDTexture");

        /** @brief The Proxy Data property identifier. */
        public static readonly int ProxyData = Shader.PropertyToID("_ProxyData");

        /** @brief The Occlusion Screen Params property identifier. */
        public static readonly int OcclusionScreenParams = Shader.PropertyToID("_OcclusionScreenParams");

        /** @brief The Visible Proxy Indices property identifier. */
        public static readonly int VisibleProxyIndices = Shader.PropertyToID("_VisibleProxyIndices");

        /** @brief The matrix VP property identifier. */
        public static readonly int MatrixVP = Shader.PropertyToID("_CustomMatrixVP");

        /** @brief The current proxy index property identifier. */
        public static readonly int CurrentProxyIndex = Shader.PropertyToID("_CurrentProxyIndex");

        /** @brief The debug output texture property identifier. */
        public static readonly int DebugOutputTexture = Shader.PropertyToID("_DebugOutputTexture");

        /// <summary>
        /// Profiler scopes named after the stages of a cycle; the methods that open them with
        /// Auto() show up as separate samples.
        /// </summary>
        static readonly ProfilerMarker s_CheckVisibilityMarker = new ProfilerMarker("ProxyCulling.CheckVisibility");
        static readonly ProfilerMarker s_PackProxiesMarker = new ProfilerMarker("ProxyCulling.PackProxies");
        static readonly ProfilerMarker s_UpdateProxyVisibilityMarker = new ProfilerMarker("ProxyCulling.UpdateProxyVisibility");
        static readonly ProfilerMarker s_ProcessCompletedReadbackMarker = new ProfilerMarker("ProxyCulling.ProcessCompletedReadback");
        static readonly ProfilerMarker s_DispatchAndRequestReadbackMarker = new ProfilerMarker("ProxyCulling.DispatchAndRequestReadback");
        static readonly ProfilerMarker s_RenderAllProxiesMarker = new ProfilerMarker("ProxyCulling.RenderAllProxies");
        static readonly ProfilerMarker s_ComputeDispatchMarker = new ProfilerMarker("ProxyCulling.ComputeDispatch");
        static readonly ProfilerMarker s_AsyncReadbackMarker = new ProfilerMarker("ProxyCulling.AsyncReadback");

        #endregion

        #region Enums

        /// <summary>
        /// Represents the current state of the proxy culling system.
        /// </summary>
        public enum ProxyCullingState
        {
            /// <summary>System has not been initialized</summary>
            None,

            /// <summary>System has been initialized and is ready to start culling</summary>
            Initialized,

            /// <summary>Currently rendering proxies</summary>
            Rendering,

            /// <summary>Processing GPU readback results</summary>
            Processing,

            /// <summary>Ready to start next culling cycle</summary>
            Ready
        }

        #endregion

        #region Private Fields

        /// <summary>
        /// Internal state tracking for the culling system.
        /// </summary>
        ProxyCullingState m_CurrentState = ProxyCullingState.None;

        #endregion

        #region Inspector Fields

        /// <summary>
        /// The proxy material draws each proxy into the ID target and receives the proxy's list
        /// index through _CurrentProxyIndex. If it or the visibility compute shader is missing,
        /// Init logs an error and the state stays None.
        /// </summary>
        [Header("Rendering Settings")]
        [SerializeField] Material m_ProxyMaterial;
        /// <summary>
        /// Must provide the AccumulateProxies, MapProxies and CleanVisibility kernels; their
        /// indices are looked up once, in Awake.
        /// </summary>
        [SerializeField] ComputeShader m_VisibilityComputeShader;
        /// <summary>
        /// If left empty, this is filled from Camera.main the first time PackProxies runs; its
        /// pixel size and matrices drive the culling pass.
        /// </summary>
        [SerializeField] Camera m_TargetCamera;
        /// <summary>
        /// Scales the camera's pixel size for the offscreen targets; for example, 1920x1080 at 0.5
        /// gives 960x540.
        /// </summary>
        [SerializeField] float m_RenderScale = 1.0f;

        [Header("Auto Update")]
        [SerializeField] bool m_AutoUpdate = true;
        /// <summary>
        /// Seconds between automatic cycles, measured with Time.time from the last started cycle; a
        /// new cycle also waits until the previous readback has finished.
        /// </summary>
        [SerializeField] float m_UpdateInterval = 0.1f;

        [Header("Debug")]
        [SerializeField] bool m_ShowDebugInfo = false;
        /// <summary>
        /// Turns on the debug compute pass in RenderAllProxies and the overlay in OnGUI; the pass
        /// also needs m_DebugComputeShader with a CSMain kernel.
        /// </summary>
        [SerializeField] bool m_ShowDebugTexture = false;
        [SerializeField] ComputeShader m_DebugComputeShader;
        /// <summary>
        /// Only x and y are read, as the overlay's top-left corner; OnGUI derives the size from the
        /// debug texture.
        /// </summary>
        [SerializeField] Rect m_DebugTextureRect = new Rect(10, 10, 256, 256);

        #endregion

        #region Private Fields - GPU Resources

        /// <summary>
        /// Integer target that the proxy material renders into and AccumulateProxies reads;
        /// m_ProxyDepthTexture is its depth attachment.
        /// </summary>
        RenderTexture m_ProxyIDTexture;
        RenderTexture m_ProxyDepthTexture;
        RenderTexture m_DebugTexture;

        MaterialPropertyBlock m_MaterialPropertyBlock;
        /// <summary>
        /// Kernel indices found in Awake; they stay 0 if the shader fields were empty at that time.
        /// </summary>
        int m_AccumKernel, m_MapKernel, m_CleanKernel, m_DebugKernel;
        /// <summary>
        /// One uint slot per proxy, shared by all three kernels; its count sets how many slots the
        /// kernels process, and it only grows.
        /// </summary>
        GraphicsBuffer m_AllVisibilityInfosBuffer;
        /// <summary>
        /// Append buffer that MapProxies writes visible indices into; its hidden counter is reset
        /// before each dispatch and copied into m_CountBuffer.
        /// </summary>
        GraphicsBuffer m_AllProxyIdxVisibleBuffer;
        /// <summary>
        /// Single uint that receives the append counter through CopyCount; it is read back on its
        /// own to learn how many index entries are valid.
        /// </summary>
        GraphicsBuffer m_CountBuffer;
        /// <summary>
        /// CPU copy of the visible indices. dataVisibleProxyIndices points at this same array, so
        /// entries beyond visibleProxyCount are leftovers from earlier cycles.
        /// </summary>
        uint[] m_VisibleIndicesBuffer;
        /// <summary>
        /// Scratch array for the uint-to-int conversion, sized with the buffers so a cycle needs no
        /// allocation.
        /// </summary>
        int[] m_CachedIntBuffer; // Cache for int[] conversions

        /// <summary>
        /// Latest visible indices, as positions in ProxyCullingCollection.Proxies. Only the first
        /// visibleProxyCount entries are valid, and the field is null after cleanup.
        /// </summary>
        [System.NonSerialized]
        public uint[] dataVisibleProxyIndices;

        [System.NonSerialized]
        public int visibleProxyCount;

        /// <summary>
        /// Kept so that CleanupAndDispose can stop a render that is still running.
        /// </summary>
        Coroutine m_VisibilityCoroutine;
        /// <summary>
        /// The last applied index list and its length; an identical new list makes
        /// UpdateProxyVisibility return without touching any proxy.
        /// </summary>
        uint[] m_CachedIndicesBuffer;
        int m_CachedIndicesCount;
        List<ProxyCullable> m_LastVisibleProxies = new List<ProxyCullable>();
        /// <summary>
        /// A proxy is added when UpdateProxyVisibility hides it and removed when it is shown, so
        /// OnDisable and OnDestroy can show every proxy this system hid.
        /// </summary>
        HashSet<ProxyCullable> m_CurrentlyVisibleProxies = new HashSet<ProxyCullable>(); // O(1) lookup for visibility changes
        /// <summary>
        /// Starts at -1 so the first auto-update check passes at once: at Time.time 0, 0 - (-1) = 1
        /// already exceeds the default 0.1 s.
        /// </summary>
        float m_LastUpdateTime = -1f;
        /// <summary>
        /// Pending readbacks of the index buffer and the count; Update waits until both are done
        /// before reading either.
        /// </summary>
        AsyncGPUReadbackRequest m_VisibilityRequest;
        AsyncGPUReadbackRequest m_CountRequest;

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether the system is currently processing visibility data.
        /// </summary>
        public bool IsProcessing =>
            m_CurrentState == ProxyCullingState.Rendering ||
            m_CurrentState == ProxyCullingState.Processing;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Looks up the kernels and creates the property block once; Init runs later, from OnEnable
        /// in edit mode or from the first Update in play mode.
        /// </summary>
        void Awake()
        {
            InitializeKernels();
            m_MaterialPropertyBlock = new MaterialPropertyBlock();
        }

        void OnEnable()
        {
            // Only auto-Init if we're in edit mode
            if (!Application.isPlaying)
            {
                // In play mode, Update makes the same Init call when it finds the state None.
                Init();
            }
        }

        void OnDisable()
        {
            // Sometimes this can happen too quick and leave all proxies invisible
            if (m_CurrentlyVisibleProxies != null)
            {
                // Shows again each proxy this system hid, so disabling the component does not
                // leave them hidden; proxies whose object is already destroyed are skipped.
                foreach (ProxyCullable proxy in m_CurrentlyVisibleProxies)
                {
                    // Handle Entity destroyed
                    // https://discussions.unity.com/t/cpu-accessing-gameobject-from-instanceentitydestroy-ondestroy-has-unsafe/1627835
                    if (proxy != null && proxy.gameObject != null)
                    {
                        proxy.SetVisibility(true);
                    }
                }
            }

            // Cleanup resources when disabled to prevent MissingReferenceException
            CleanupAndDispose();
        }

        void OnDestroy()
        {
            // Sometimes this can happen too quick and leave all proxies invisible
            if (m_CurrentlyVisibleProxies != null)
            {
                // Same restore as in OnDisable; if OnDisable already ran, CleanupAndDispose
                // cleared the set and this loop does nothing.
                foreach (ProxyCullable proxy in m_CurrentlyVisibleProxies)
                {
                    // Handle Entity destroyed
                    // https://discussions.unity.com/t/cpu-accessing-gameobject-from-instanceentitydestroy-ondestroy-has-unsafe/1627835
                    if (proxy != null && proxy.gameObject != null)
                    {
                        proxy.SetVisibility(true);
                    }
                }
            }

            // Final cleanup to ensure no resources leak
            CleanupAndDispose();
        }

        /// <summary>
        /// Drives the cycle as a state machine: None runs Init, Processing polls both readbacks,
        /// and Initialized may start a cycle once the interval has passed. Rendering is left to the
        /// coroutine to advance.
        /// </summary>
        private void Update()
        {
            if (m_CurrentState == ProxyCullingState.None)
            {
                Init();
                return;
            }

            // Both requests must be done, because the count decides how many index entries are
            // meaningful.
            if (m_CurrentState == ProxyCullingState.Processing)
            {
                // Check if readback requests are complete
                if (m_CountRequest.done && m_VisibilityRequest.done)
                {
                    // Check for errors first
                    if (m_CountRequest.hasError || m_VisibilityRequest.hasError)
                    {
                        // On error the readback is dropped, and proxies keep their visibility
                        // until a later cycle succeeds.
                        Debug.LogWarning("[ProxyCullingSystem] GPU readback error detected.");
                    }
                    else
                    {
                        ProcessCompletedReadback();
                    }

                    // Always transition state to avoid getting stuck
                    m_CurrentState = ProxyCullingState.Initialized;
                }
            }

            // Auto-update check
            if (m_AutoUpdate && m_CurrentState == ProxyCullingState.Initialized && !IsProcessing &&
                Time.time - m_LastUpdateTime >= m_UpdateInterval)
            {
                // needed to Skip if we have no proxies to process
                if (ProxyCullingCollection.Count > 0)
                {
                    // The interval restarts only when a cycle starts; with an empty collection,
                    // the check repeats every frame without GPU work.
                    CheckVisibility();
                    m_LastUpdateTime = Time.time;
                }
            }
        }

        #endregion


        #region GPU Resource Management
        /// <summary>
        /// One-time setup, gated on the state being None. A missing camera is not treated as an
        /// error here: CreateRenderTextures makes nothing, the state still becomes Initialized, and
        /// PackProxies later creates the textures using Camera.main.
        /// </summary>
        public void Init()
        {
            // Early return if system is already initialized or validation fails
            if (m_CurrentState != ProxyCullingState.None)
            {
                return;
            }

            // Validate required resources
            if (m_ProxyMaterial == null || m_VisibilityComputeShader == null)
            {
                Debug.LogError("[ProxyCullingSystem] Missing required materials or compute shaders!");
                return;
            }

            CreateRenderTextures();

            m_CurrentState = ProxyCullingState.Initialized;
        }

        void InitializeKernels()
        {
            if (m_VisibilityComputeShader != null)
            {
                m_AccumKernel = m_VisibilityComputeShader.FindKernel("AccumulateProxies");
                m_MapKernel = m_VisibilityComputeShader.FindKernel("MapProxies");
                m_CleanKernel = m_VisibilityComputeShader.FindKernel("CleanVisibility");
            }

            if (m_DebugComputeShader != null)
            {
                m_DebugKernel = m_DebugComputeShader.FindKernel("CSMain");
            }
        }

        /// <summary>
        /// Builds the three offscreen targets at the camera's pixel size times m_RenderScale, with
        /// each axis at least 64; a 100x80 camera at 0.5 gives 50x40, which is raised to 64x64.
        /// </summary>
        void CreateRenderTextures()
        {
            if (m_TargetCamera == null) return;

            Camera targetCamera = m_TargetCamera;
            int width = Mathf.RoundToInt(targetCamera.pixelWidth * m_RenderScale);
            int height = Mathf.RoundToInt(targetCamera.pixelHeight * m_RenderScale);

            const int kDepthBits = 24;
            const int kMinimumResolution = 64;

            width = Mathf.Max(width, kMinimumResolution);
            height = Mathf.Max(height, kMinimumResolution);

            // Create ID texture with settings matching occlusion culling
            m_ProxyIDTexture = new RenderTexture(width, height, 0, GraphicsFormat.R32_UInt, 0);
            // Random write lets compute kernels bind the texture; point filtering, no mips and no
            // MSAA keep each pixel an exact, unblended index.
            m_ProxyIDTexture.enableRandomWrite = true;
            m_ProxyIDTexture.anisoLevel = 0;
            m_ProxyIDTexture.antiAliasing = 1;
            m_ProxyIDTexture.autoGenerateMips = false;
            m_ProxyIDTexture.filterMode = FilterMode.Point;
            m_ProxyIDTexture.useDynamicScale = false;
            m_ProxyIDTexture.useMipMap = false;
            m_ProxyIDTexture.wrapMode = TextureWrapMode.Clamp;
            m_ProxyIDTexture.Create();

            // A separate 24-bit depth buffer lets proxies be depth-tested against each other as
            // they are drawn.
            m_ProxyDepthTexture = new RenderTexture(width, height, kDepthBits, RenderTextureFormat.Depth);
            m_ProxyDepthTexture.Create();

            // Colour target that the debug kernel writes and OnGUI draws; it is created even when
            // debugging is off.
            m_DebugTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            m_DebugTexture.enableRandomWrite = true;
            m_DebugTexture.anisoLevel = 0;
            m_DebugTexture.antiAliasing = 1;
            m_DebugTexture.autoGenerateMips = false;
            m_DebugTexture.filterMode = FilterMode.Point;
            m_DebugTexture.useDynamicScale = false;
            m_DebugTexture.useMipMap = false;
            m_DebugTexture.wrapMode = TextureWrapMode.Clamp;
            m_DebugTexture.Create();
        }

        /// <summary>
        /// Textures follow the camera size, while buffers are rebuilt only when missing, invalid or
        /// too small, and are never shrunk. For example, going from 100 proxies to 150 reallocates
        /// for 150; dropping to 120 keeps 150 slots, and the kernels still cover all 150.
        /// </summary>
        public void PackProxies()
        {
            using var _ = s_PackProxiesMarker.Auto();

            // An empty collection leaves every resource as it is; RenderProxiesAndRequestReadback
            // then sees zero proxies and returns the state to Initialized.
            if (ProxyCullingCollection.Count == 0)
            {
                if (m_ShowDebugInfo)
                {
                    Debug.LogWarning("[ProxyCullingSystem] No proxies to pack");
                }
                return;
            }

            RecreateRenderTexturesIfNeeded();

            if (m_AllVisibilityInfosBuffer == null ||
                !m_AllVisibilityInfosBuffer.IsValid() ||
                m_AllVisibilityInfosBuffer.count < ProxyCullingCollection.Count)
            {
                if (m_ShowDebugInfo)
                {
                    Debug.Log($"[ProxyCullingSystem] Resizing GPU buffers for {ProxyCullingCollection.Count} proxies.");
                }
                // Releases all three buffers together, including the count buffer, which
                // InitializeBuffers then recreates.
                CleanupBuffers();
                InitializeBuffers(ProxyCullingCollection.Count);
            }
        }

        /// <summary>
        /// Rebuilds all textures when the camera's scaled pixel size differs from theirs, for
        /// example after a window resize. It also assigns Camera.main when no camera is set; with
        /// no camera at all, nothing happens.
        /// </summary>
        void RecreateRenderTexturesIfNeeded()
        {
            Camera targetCamera = m_TargetCamera != null ? m_TargetCamera : (m_TargetCamera = Camera.main);
            if (targetCamera == null) return;

            int newWidth = Mathf.RoundToInt(targetCamera.pixelWidth * m_RenderScale);
            int newHeight = Mathf.RoundToInt(targetCamera.pixelHeight * m_RenderScale);

            // The depth texture is not checked because it is always created and released together
            // with the other two.
            bool needsRecreation = m_ProxyIDTexture == null ||
                                  m_ProxyIDTexture.width != newWidth ||
                                  m_ProxyIDTexture.height != newHeight ||
                                  m_DebugTexture == null ||
                                  m_DebugTexture.width != newWidth ||
                                  m_DebugTexture.height != newHeight;

            if (needsRecreation)
            {
                if (m_ShowDebugInfo)
                {
                    Debug.Log($"[ProxyCullingSystem] Recreating render textures due to size change: {newWidth}x{newHeight}");
                }

                CleanupTextures();
                CreateRenderTextures();
            }
        }

        void InitializeBuffers(int proxyCount)
        {
            // At least one slot, so no buffer is ever created with zero elements.
            int safeCount = Mathf.Max(proxyCount, 1);

            m_AllVisibilityInfosBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.Structured,
                safeCount,
                sizeof(uint));

            m_AllProxyIdxVisibleBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.Append,
                safeCount,
                sizeof(uint));
            // Starts the append counter at zero; DispatchAndRequestReadback resets it again before
            // every dispatch.
            m_AllProxyIdxVisibleBuffer.SetCounterValue(0);

            if (m_CountBuffer == null || !m_CountBuffer.IsValid())
            {
                m_CountBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, 1, sizeof(uint));
            }

            // The CPU arrays only grow, and all three are replaced together, so each is at least
            // as long as the GPU buffers; the readback copy and the cache copy rely on this.
            if (m_VisibleIndicesBuffer == null || m_VisibleIndicesBuffer.Length < safeCount)
            {
                m_VisibleIndicesBuffer = new uint[safeCount];
                m_CachedIndicesBuffer = new uint[safeCount];
                m_CachedIntBuffer = new int[safeCount];
            }
        }

        #endregion

        #region Rendering

        /// <summary>
        /// Draws each proxy mesh with the camera's view and projection and passes its list position
        /// i as _CurrentProxyIndex, so ID pixels map back to entries in
        /// ProxyCullingCollection.Proxies. The command buffer runs at once, then the coroutine
        /// yields one frame.
        /// </summary>
        IEnumerator RenderAllProxies(IReadOnlyList<ProxyCullable> proxies, Camera cameraToUse)
        {
            m_ProxyIDTexture.DiscardContents();
            m_ProxyDepthTexture.DiscardContents();
            m_DebugTexture.DiscardContents();

            var cmd = CommandBufferPool.Get("ProxyCulling Render All");
            cmd.SetRenderTarget(m_ProxyIDTexture, m_ProxyDepthTexture);
            // Clears depth and fills the ID target with Color.white scaled by uint.MaxValue rather
            // than zero, because 0 is the index given to the first proxy.
            cmd.ClearRenderTarget(true, true, Color.white * uint.MaxValue);
            cmd.SetViewMatrix(cameraToUse.worldToCameraMatrix);
            cmd.SetProjectionMatrix(cameraToUse.projectionMatrix);

            for (int i = 0; i < proxies.Count; i++)
            {
                var proxy = proxies[i];
                // Null proxies and null meshes are skipped, but i still advances, so indices stay
                // equal to list positions.
                if (proxy?.ProxyMesh == null) continue;

                if (m_MaterialPropertyBlock == null)
                {
                    m_MaterialPropertyBlock = new MaterialPropertyBlock();
                }

                m_MaterialPropertyBlock.SetInt(CurrentProxyIndex, i);

                cmd.DrawMesh(
                    proxy.ProxyMesh,
                    proxy.Transform.localToWorldMatrix,
                    m_ProxyMaterial,
                    0, 0,
                    m_MaterialPropertyBlock
                );
            }

            // Optional debug pass, recorded after the draws in the same command buffer so it reads
            // the finished ID texture; it is dispatched over every pixel with rounded-up group
            // counts.
            if (m_ShowDebugTexture && m_DebugComputeShader != null && m_DebugTexture != null)
            {
                cmd.SetComputeVectorParam(m_DebugComputeShader, "_OcclusionScreenParams",
                    new Vector4(m_ProxyIDTexture.width, m_ProxyIDTexture.height,
                        1.0f / m_ProxyIDTexture.width, 1.0f / m_ProxyIDTexture.height));

                cmd.SetComputeTextureParam(m_DebugComputeShader, this.m_DebugKernel, "_ProxyIDTexture", m_ProxyIDTexture);
                cmd.SetComputeTextureParam(m_DebugComputeShader, this.m_DebugKernel, "_DebugOutputTexture", m_DebugTexture);

                m_DebugComputeShader.GetKernelThreadGroupSizes(m_DebugKernel,
                    out uint debugThreadGroupSizeX, out uint debugThreadGroupSizeY, out uint debugThreadGroupSizeZ);

                int debugThreadGroupsX = GetGroupCount(m_ProxyIDTexture.width, debugThreadGroupSizeX);
                int debugThreadGroupsY = GetGroupCount(m_ProxyIDTexture.height, debugThreadGroupSizeY);

                cmd.DispatchCompute(m_DebugComputeShader, m_DebugKernel, debugThreadGroupsX, debugThreadGroupsY, 1);
            }

            // Executes the commands now and returns the buffer to the pool; the caller resumes
            // after the one-frame yield.
            Graphics.ExecuteCommandBuffer(cmd);
            CommandBufferPool.Release(cmd);
            yield return null;
        }

        /// <summary>
        /// Starts one culling cycle unless one is already rendering or processing; callers can also
        /// use it when m_AutoUpdate is off.
        /// </summary>
        public void CheckVisibility()
        {
            using var _ = s_CheckVisibilityMarker.Auto();

            if (IsProcessing)
            {
                return;
            }

            PackProxies();

            // Set before the coroutine starts, so IsProcessing rejects further calls right away.
            m_CurrentState = ProxyCullingState.Rendering;
            m_VisibilityCoroutine = StartCoroutine(RenderProxiesAndRequestReadback());
        }

        IEnumerator RenderProxiesAndRequestReadback()
        {
            // Checked again because PackProxies returns early on an empty collection without
            // changing state; this else branch then restores Initialized.
            if (ProxyCullingCollection.Count > 0)
            {
                yield return StartCoroutine(RenderAllProxies(ProxyCullingCollection.Proxies, m_TargetCamera));
                DispatchAndRequestReadback();
                m_CurrentState = ProxyCullingState.Processing;
            }
            else
            {
                m_CurrentState = ProxyCullingState.Initialized;
            }

            m_VisibilityCoroutine = null;
        }

        /// <summary>
        /// Dispatches CleanVisibility over the buffer slots, AccumulateProxies over every
        /// ID-texture pixel, then MapProxies over the slots, all sharing _AllVisibilityInfos. Only
        /// MapProxies writes the append buffer, whose counter becomes the visible count.
        /// </summary>
        void DispatchAndRequestReadback()
        {
            using var scope = s_DispatchAndRequestReadbackMarker.Auto();

            // Must be zero before MapProxies runs; otherwise new appends would land after the
            // previous cycle's entries.
            m_AllProxyIdxVisibleBuffer.SetCounterValue(0);

            // Uses the buffer's capacity rather than the collection count, because after the
            // collection shrinks the buffer can hold more slots.
            int totalProxyCount = m_AllVisibilityInfosBuffer.count;
            // Sets (width, height, 1/width, 1/height); at 960x540 that is (960, 540, 0.00104,
            // 0.00185).
            m_VisibilityComputeShader.SetVector(OcclusionScreenParams,
                new Vector4(m_ProxyIDTexture.width, m_ProxyIDTexture.height,
                    1.0f / m_ProxyIDTexture.width, 1.0f / m_ProxyIDTexture.height));

            m_VisibilityComputeShader.SetTexture(m_AccumKernel, ProxyIDTexture, m_ProxyIDTexture);
            m_VisibilityComputeShader.SetInt("_sizeTexWidth", m_ProxyIDTexture.width);
            m_VisibilityComputeShader.SetInt("_maxProxyCount", totalProxyCount);

            m_VisibilityComputeShader.SetBuffer(m_CleanKernel, "_AllVisibilityInfos", m_AllVisibilityInfosBuffer);
            m_VisibilityComputeShader.SetBuffer(m_AccumKernel, "_AllVisibilityInfos", m_AllVisibilityInfosBuffer);
            m_VisibilityComputeShader.SetBuffer(m_MapKernel, "_AllVisibilityInfos", m_AllVisibilityInfosBuffer);
            m_VisibilityComputeShader.SetBuffer(m_MapKernel, "_AllProxyIdxVisible", m_AllProxyIdxVisibleBuffer);

            using (s_ComputeDispatchMarker.Auto())
            {
                m_VisibilityComputeShader.GetKernelThreadGroupSizes(m_CleanKernel,
                    out uint cleanThreadGroupSizeX, out _, out _);

                m_VisibilityComputeShader.GetKernelThreadGroupSizes(m_AccumKernel,
                    out uint accumThreadGroupSizeX, out uint accumThreadGroupSizeY, out _);

                m_VisibilityComputeShader.GetKernelThreadGroupSizes(m_MapKernel,
                    out uint mapThreadGroupSizeX, out _, out _);

                // GetGroupCount rounds up; for example, 1000 slots with 64-thread groups need 16
                // groups, or 1024 threads, and _maxProxyCount is passed alongside.
                int cleanThreadGroupsX = GetGroupCount(totalProxyCount, cleanThreadGroupSizeX);

                int accumThreadGroupsX = GetGroupCount(m_ProxyIDTexture.width, accumThreadGroupSizeX);
                int accumThreadGroupsY = GetGroupCount(m_ProxyIDTexture.height, accumThreadGroupSizeY);

                int mapThreadGroupsX = GetGroupCount(totalProxyCount, mapThreadGroupSizeX);

                // Dispatches run in call order, so each kernel sees the previous one's writes to
                // the shared buffer.
                m_VisibilityComputeShader.Dispatch(m_CleanKernel, cleanThreadGroupsX, 1, 1);


                m_VisibilityComputeShader.Dispatch(m_AccumKernel, accumThreadGroupsX, accumThreadGroupsY, 1);


                m_VisibilityComputeShader.Dispatch(m_MapKernel, mapThreadGroupsX, 1, 1);
            }

            // Copies the append buffer's hidden counter into m_CountBuffer, since the counter
            // itself cannot be read back.
            GraphicsBuffer.CopyCount(m_AllProxyIdxVisibleBuffer, m_CountBuffer, 0);

            using (s_AsyncReadbackMarker.Auto())
            {
                m_CountRequest = AsyncGPUReadback.Request(m_CountBuffer);
                // The whole index buffer is read back, but only the first count entries are used.
                m_VisibilityRequest = AsyncGPUReadback.Request(m_AllProxyIdxVisibleBuffer);
            }
        }

        /// <summary>
        /// Reads the count, then copies that many indices and publishes them. A count of 0, or one
        /// above the append buffer's capacity, is treated as no visible proxies, which hides every
        /// proxy unless the previous list was also empty.
        /// </summary>
        void ProcessCompletedReadback()
        {
            using var _ = s_ProcessCompletedReadbackMarker.Auto();

            uint visibleCount = m_CountRequest.GetData<uint>()[0];

            if (visibleCount > 0 && visibleCount <= m_AllProxyIdxVisibleBuffer.count)
            {
                // The length fits because visibleCount is at most the buffer count, and
                // m_VisibleIndicesBuffer is at least that long.
                NativeArray<uint>.Copy(m_VisibilityRequest.GetData<uint>(), 0, m_VisibleIndicesBuffer, 0, (int)visibleCount);
                dataVisibleProxyIndices = m_VisibleIndicesBuffer;
                visibleProxyCount = (int)visibleCount;
            }
            else
            {
                dataVisibleProxyIndices = new uint[0];
                visibleProxyCount = 0;
            }

            UpdateProxyVisibility(dataVisibleProxyIndices, visibleProxyCount);
        }

        /// <summary>
        /// Returns early when the new list matches the last applied one in both length and order;
        /// otherwise it caches the list, applies it and marks the collection clean. The same set in
        /// another order fails the match, and the full pass then changes nothing. Because the
        /// cached count starts at 0, an empty first result also returns here.
        /// </summary>
        void UpdateProxyVisibility(uint[] visibleIndices, int count)
        {
            using var _ = s_UpdateProxyVisibilityMarker.Auto();

            // Efficient array comparison without LINQ
            if (count == m_CachedIndicesCount)
            {
                var currentSegment = new ArraySegment<uint>(visibleIndices, 0, count);
                var cachedSegment = new ArraySegment<uint>(m_CachedIndicesBuffer, 0, m_CachedIndicesCount);
                if (SegmentsEqual(currentSegment, cachedSegment))
                {
                    return;
                }
            }

            // Skip if no proxies
            if (ProxyCullingCollection.Count == 0)
            {
                return;
            }

            // Cache current visibility for future comparisons
            Array.Copy(visibleIndices, 0, m_CachedIndicesBuffer, 0, count);
            m_CachedIndicesCount = count;

            var visibleSegment = new ArraySegment<uint>(visibleIndices, 0, count);
            UpdateProxyVisibility(ProxyCullingCollection.Proxies, visibleSegment, m_CachedIntBuffer);

            ProxyCullingCollection.MarkClean();
        }

        /// <summary>
        /// Element-wise comparison; equal lengths with both arrays null count as equal, and exactly
        /// one null counts as unequal. For example, {2,5} and {5,2} are unequal.
        /// </summary>
        bool SegmentsEqual(ArraySegment<uint> a, ArraySegment<uint> b)
        {
            if (a.Count != b.Count) return false;
            if (a.Array == null || b.Array == null) return a.Array == b.Array;

            for (int i = 0; i < a.Count; i++)
            {
                if (a.Array[a.Offset + i] != b.Array[b.Offset + i])
                    return false;
            }
            return true;
        }

        // Using allocation-free alternatives to LINQ
        private readonly HashSet<int> m_VisibleIndices = new HashSet<int>();

        /// <summary>
        /// Builds a set of visible indices, then walks the list and calls SetVisibility only where
        /// IsVisible differs from membership of position i. The indices are positions at render
        /// time, so the list order must not change between RenderAllProxies and this pass.
        /// </summary>
        void UpdateProxyVisibility(IReadOnlyList<ProxyCullable> proxies, ArraySegment<uint> visibleIndices, int[] intBuffer)
        {
            m_VisibleIndices.Clear();

            // An index outside the list's range never matches a position; for example, 7 with only
            // 5 proxies is ignored.
            for (int i = 0; i < visibleIndices.Count; i++)
            {
                intBuffer[i] = (int)visibleIndices.Array[visibleIndices.Offset + i];
            }

            for (int i = 0; i < visibleIndices.Count; i++)
            {
                m_VisibleIndices.Add(intBuffer[i]);
            }

            for (int i = 0; i < proxies.Count; i++)
            {
                var proxy = proxies[i];
                if (proxy == null) continue;

                // The hash lookup keeps the pass linear in the proxy count plus the visible count.
                bool shouldBeVisible = m_VisibleIndices.Contains(i);
                if (proxy.IsVisible != shouldBeVisible)
                {
                    proxy.SetVisibility(shouldBeVisible);
                    if (shouldBeVisible)
                    {
                        m_CurrentlyVisibleProxies.Remove(proxy);
                    }
                    else
                    {
                        m_CurrentlyVisibleProxies.Add(proxy);
                    }
                }
            }
        }

        #endregion

        #region Utility and Cleanup

        /// <summary>
        /// Ceiling division: 1080 pixels in groups of 8 gives (1080 + 7) / 8 = 135 groups, and 1081
        /// pixels gives 136.
        /// </summary>
        static int GetGroupCount(int dimension, uint groupSize)
        {
            return (dimension + (int)groupSize - 1) / (int)groupSize;
        }

        /// <summary>
        /// Releasing and nulling each buffer lets PackProxies detect the missing buffer and rebuild
        /// it; a second call finds only nulls.
        /// </summary>
        void CleanupBuffers()
        {
            m_AllVisibilityInfosBuffer?.Release();
            m_AllVisibilityInfosBuffer = null;
            m_AllProxyIdxVisibleBuffer?.Release();
            m_AllProxyIdxVisibleBuffer = null;
            m_CountBuffer?.Release();
            m_CountBuffer = null;
        }

        /// <summary>
        /// Dropping the references lets RecreateRenderTexturesIfNeeded see null and rebuild all
        /// three textures.
        /// </summary>
        void CleanupTextures()
        {
            if (m_ProxyIDTexture != null)
            {
                m_ProxyIDTexture.Release();
                m_ProxyIDTexture = null;
            }

            if (m_ProxyDepthTexture != null)
            {
                m_ProxyDepthTexture.Release();
                m_ProxyDepthTexture = null;
            }

            if (m_DebugTexture != null)
            {
                m_DebugTexture.Release();
                m_DebugTexture = null;
            }
        }

        /// <summary>
        /// Cleans up all GPU resources used by the proxy culling system.
        /// </summary>
        public void CleanupAndDispose()
        {
            // Stops the render coroutine first, so it cannot dispatch into the buffers released
            // below.
            if (m_VisibilityCoroutine != null)
            {
                StopCoroutine(m_VisibilityCoroutine);
                m_VisibilityCoroutine = null;
            }

            // Ensure any processing session is closed cleanly
            // https://docs.unity3d.com/ScriptReference/Rendering.AsyncGPUReadbackRequest.WaitForCompletion.html
            if (!m_VisibilityRequest.done)
            {
                // Blocks until the pending readbacks finish, before their source buffers are
                // released.
                m_VisibilityRequest.WaitForCompletion();
            }
            if (!m_CountRequest.done)
            {
                m_CountRequest.WaitForCompletion();
            }

            // The None state makes the next Update call Init again, which rebuilds the textures;
            // the buffers are rebuilt later in PackProxies.
            m_CurrentState = ProxyCullingState.None;


            CleanupBuffers();
            CleanupTextures();

            // With the cached count reset, the next readback is compared against an empty list.
            m_CachedIndicesCount = 0;
            m_LastVisibleProxies?.Clear();
            m_CurrentlyVisibleProxies?.Clear();
            m_VisibleIndices?.Clear();

            dataVisibleProxyIndices = null;
            visibleProxyCount = 0;
        }

        #endregion

        /// <summary>
        /// Draws the debug texture at the x and y of m_DebugTextureRect, with the width capped at
        /// 1024 and the height kept to the aspect ratio: 1920x1080 shows as 1024x576, while 960x540
        /// stays 960x540. Labels sit 20 pixels above and 5 below.
        /// </summary>
        void OnGUI()
        {
            // Debug visualization textures
            if (m_ShowDebugTexture && m_DebugTexture != null)
            {
                float aspect = (float)m_DebugTexture.width / m_DebugTexture.height;
                float maxSize = Mathf.Min(1024, m_DebugTexture.width);
                float width = maxSize;
                float height = width / aspect;

                Rect debugDisplayRect = new Rect(m_DebugTextureRect.x, m_DebugTextureRect.y, width, height);

                GUI.DrawTexture(debugDisplayRect, m_DebugTexture, ScaleMode.StretchToFill);
                GUI.Box(debugDisplayRect, "", GUI.skin.box);

                GUI.Label(new Rect(debugDisplayRect.x, debugDisplayRect.y - 20, 400, 20),
                    $"Proxy Culling Debug ({m_DebugTexture.width}x{m_DebugTexture.height}) - Colorized Visualization");

                // The count label appears only once a readback has set the array, because cleanup
                // sets it back to null.
                if (dataVisibleProxyIndices != null)
                {
                    var totalProxies = ProxyCullingCollection.Count;
                    
                    GUI.Label(new Rect(debugDisplayRect.x, debugDisplayRect.y + height + 5, 400, 20),
                        $"Visible Proxies: {visibleProxyCount}/{totalProxies}");
                }
            }
        }
    }
}
