/*
 * Collects the enabled ambient light volumes from LightVolumeList into a fixed-capacity slot
 * array, mirrors them in a native array and a structured GraphicsBuffer, and records render-graph
 * passes. Those passes cull volumes, fill a screen-space ambient texture, and, for the main game
 * camera, compute one trilight color set at the camera position. Setup has to run before
 * RecordRenderGraph because it refreshes m_LastVolumeCount, the slot pool and the volume buffer
 * that recording reads. When the global version changes, Setup rebuilds and uploads everything;
 * otherwise it patches only the slots of volumes that changed. During recording, the culling pass
 * appends visible slot indices and copies their count into a raw buffer before the ambient and
 * trilight kernels read both. The pass owns its GraphicsBuffers, native array and SDF handles, and
 * Dispose releases them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace AmbientLightVolumes
{
    /// <summary>
    /// URP render pass driving two compute shaders: an optional culling shader and an ambient
    /// shader with the CSAmbientVolumes and CSCameraTrilight kernels. Its fields persist across
    /// frames, while each recorded pass receives its own copy of the values it needs.
    /// </summary>
    public class AmbientVolumeRenderPass : ScriptableRenderPass
    {
        #region Constants
        
        /// <summary>
        /// Also used as the render-graph name of the main ambient compute pass.
        /// </summary>
        private const string k_ProfilerTag = "Ambient Volume Compute";
        /// <summary>
        /// Global texture name under which the finished ambient texture is published. The full path
        /// publishes it with SetGlobalTextureAfterPass and the empty path with SetGlobalTexture.
        /// </summary>
        private const string k_AmbientVolumeTexturePropertyName = "_ScreenSpaceAmbientTexture";

        #endregion

        #region Fields

        // Cached shader property IDs
        static readonly int s_AmbientVolumeTextureId = Shader.PropertyToID(k_AmbientVolumeTexturePropertyName);

        /// <summary>
        /// Set as a compute parameter for the ambient kernel and also as a global int, which the
        /// empty path forces to 0.
        /// </summary>
        static readonly int s_AmbientVolumeCountId = Shader.PropertyToID("_AmbientVolumeCount");
        /// <summary>
        /// _AmbientVolumes binds the all-volumes buffer for the ambient and trilight kernels;
        /// _AllVolumes binds the same buffer for the culling shader.
        /// </summary>
        static readonly int s_AmbientVolumesId = Shader.PropertyToID("_AmbientVolumes");
        static readonly int s_AllVolumesId = Shader.PropertyToID("_AllVolumes");
        static readonly int s_VisibleIndicesId = Shader.PropertyToID("_VisibleIndices");
        /// <summary>
        /// The culling parameters below are sent only to the culling shader, in ExecuteCullingPass.
        /// </summary>
        static readonly int s_ViewProjectionMatrixId = Shader.PropertyToID("_ViewProjectionMatrix");
        static readonly int s_CameraPositionId = Shader.PropertyToID("_CameraPosition");
        static readonly int s_MaxCullingDistanceId = Shader.PropertyToID("_MaxCullingDistance");
        static readonly int s_EnableFrustumCullingId = Shader.PropertyToID("_EnableFrustumCulling");
        static readonly int s_EnableDistanceCullingId = Shader.PropertyToID("_EnableDistanceCulling");
        static readonly int s_EnableDetailCullingId = Shader.PropertyToID("_EnableDetailCulling");
        static readonly int s_DetailCullingThresholdId = Shader.PropertyToID("_DetailCullingThreshold");
        /// <summary>
        /// Receives the buffer slot capacity rather than the active volume count, so the culling
        /// dispatch visits every slot, including dummy-filled free slots.
        /// </summary>
        static readonly int s_TotalVolumeCountId = Shader.PropertyToID("_TotalVolumeCount");
        static readonly int s_VisibleIndicesCounterId = Shader.PropertyToID("_VisibleIndicesCounter");
        /// <summary>
        /// Always written as 0 by this pass.
        /// </summary>
        static readonly int s_DebugModeId = Shader.PropertyToID("_DebugMode");
        static readonly int s_AmbientTextureId = Shader.PropertyToID("_AmbientTexture");
        static readonly int s_AmbientScreenParamsId = Shader.PropertyToID("_AmbientScreenParams");
        /// <summary>
        /// _DefaultAmbient is fed from defaultSkyColor in RecordRenderGraph.
        /// </summary>
        static readonly int s_DefaultAmbientComputeId = Shader.PropertyToID("_DefaultAmbient");
        static readonly int s_DepthToViewParamsId = Shader.PropertyToID("_DepthToViewParams");
        static readonly int s_DefaultSkyColorId = Shader.PropertyToID("_DefaultSkyColor");
        static readonly int s_DefaultEquatorColorId = Shader.PropertyToID("_DefaultEquatorColor");
        static readonly int s_DefaultGroundColorId = Shader.PropertyToID("_DefaultGroundColor");
        /// <summary>
        /// Names the trilight buffer both as a global buffer and as a compute binding; the
        /// constructor and the trilight pass publish it globally.
        /// </summary>
        static readonly int s_TrilightDataBufferId = Shader.PropertyToID("_TrilightDataBuffer");
        static readonly int s_AmbientVolumeMultiplierId = Shader.PropertyToID("_AmbientVolumeMultiplier");
        static readonly int s_UseSSAOId = Shader.PropertyToID("_UseSSAO");

        // Profiling samplers
        static readonly ProfilingSampler s_CullingSampler = new ProfilingSampler("Ambient Volume Culling");
        /// <summary>
        /// The total sampler wraps the setup and dispatch samplers inside ExecutePass, so the
        /// profiler shows them nested.
        /// </summary>
        static readonly ProfilingSampler s_ExecutePassTotalSampler = new ProfilingSampler("Ambient Volume Compute Total");
        static readonly ProfilingSampler s_ExecutePassSetupSampler = new ProfilingSampler("Ambient Volume Compute Setup");
        static readonly ProfilingSampler s_ExecutePassDispatchSampler = new ProfilingSampler("Ambient Volume Compute Dispatch");
        static readonly ProfilingSampler s_BlitPassSampler = new ProfilingSampler("Ambient Volume Camera Blit");

        /// <summary>
        /// Settings captured at construction; enableSDFTextures also decides what the constructor
        /// allocates and what Dispose releases.
        /// </summary>
        readonly AmbientVolumeRenderFeature.Settings m_Settings;
        /// <summary>
        /// Ambient compute shader, taken from settings.ambientVolumeCompute; when null,
        /// RecordRenderGraph records nothing.
        /// </summary>
        readonly ComputeShader m_ComputeShader;

        /// <summary>
        /// -1 until Setup runs, 0 after ClearAllBuffers, otherwise the number of slots handed out
        /// by the last full rebuild. RecordRenderGraph picks the empty-texture path only when it is
        /// 0.
        /// </summary>
        int m_LastVolumeCount = -1;
    
        /// <summary>
        /// Structured buffer holding one AmbientVolumeData per slot; its length equals
        /// m_MaxVolumeCapacity.
        /// </summary>
        GraphicsBuffer m_AllVolumesBuffer;
        /// <summary>
        /// Append buffer that the culling kernel fills with visible slot indices; its hidden
        /// counter is reset before every culling dispatch.
        /// </summary>
        GraphicsBuffer m_VisibleIndicesBuffer;
        /// <summary>
        /// One-uint raw buffer that receives the append counter, so later kernels can read the
        /// visible count on the GPU.
        /// </summary>
        GraphicsBuffer m_CounterBuffer;
        /// <summary>
        /// Single-element buffer with sky, equator and ground colors; the constructor creates it
        /// and only Dispose releases it.
        /// </summary>
        GraphicsBuffer m_TrilightDataBuffer;

        /// <summary>
        /// Starting value only; the first InitializeBuffers replaces it with the power-of-two
        /// capacity it allocates, for example 32 for up to 32 volumes.
        /// </summary>
        int m_MaxVolumeCapacity = 1024;
        /// <summary>
        /// Free slot indices, pushed in descending order so that Pop hands out the lowest index
        /// first.
        /// </summary>
        Stack<int> m_FreeSlots = new Stack<int>();
        /// <summary>
        /// Maps a volume's GetInstanceID to its slot, which is used by ProcessUpdates to find where
        /// a changed volume lives.
        /// </summary>
        Dictionary<int, int> m_ActiveVolumeSlots = new Dictionary<int, int>();

        /// <summary>
        /// CPU mirror of m_AllVolumesBuffer with the same length, allocated persistently; it is
        /// edited per slot and then uploaded with SetData.
        /// </summary>
        NativeArray<AmbientVolumeData> m_AllVolumesArray;

        /// <summary>
        /// LightVolumeList.GlobalVersion seen by the last rebuild or clear; -1 makes the first
        /// Setup with volumes rebuild.
        /// </summary>
        int m_LocalDataVersion = -1;
        /// <summary>
        /// Index of CSVolumeCulling, or -1, in which case no culling pass is recorded.
        /// </summary>
        int m_CullingKernel = -1;

        /// <summary>
        /// Defaults of 8x8x1, overwritten by the CSAmbientVolumes declared group size once
        /// SetupKernel succeeds.
        /// </summary>
        uint m_ThreadGroupSizeX = 8;
        uint m_ThreadGroupSizeY = 8;
        uint m_ThreadGroupSizeZ = 1;
        /// <summary>
        /// Kernel indices are looked up once; the trilight pass is only recorded when its index is
        /// not -1.
        /// </summary>
        int m_KernelIndex = -1;
        int m_CameraTrilightKernelIndex = -1;

        /// <summary>
        /// Recomputed in every full-path recording from the field of view and the render size.
        /// </summary>
        Vector4 m_DepthToViewParams;

        /// <summary>
        /// Single descriptor reused by the empty and full paths; each path overwrites every field
        /// it relies on before CreateTexture.
        /// </summary>
        TextureDesc m_AmbientTexDesc;

        /// <summary>
        /// Stays false while the kernel lookup fails, which makes RecordRenderGraph return early
        /// and retry next frame.
        /// </summary>
        bool m_IsKernelSetup;

        // SDF 텍스처 관련 필드들 추가
        Texture3D m_DummySDFTexture;
        /// <summary>
        /// RTHandle wrapping the 1x1x1 dummy volume; it is imported for every SDF slot that has no
        /// real texture.
        /// </summary>
        RTHandle m_DummySDFRTHandle;
        /// <summary>
        /// One handle per entry of settings.sdfTextures, up to the eight shader slots named in
        /// s_SDFTextureIds.
        /// </summary>
        readonly RTHandle[] m_SDFRTHandles = new RTHandle[8]; // 최대 8개 SDF를 위한 고정 크기
        /// <summary>
        /// Render-graph handles rebuilt by import on every recording; the trilight pass reuses the
        /// array filled for the ambient pass in the same frame.
        /// </summary>
        TextureHandle[] m_SDFTextureHandles;
        // SDF 텍스처 캐싱을 위한 필드
        bool m_SDFTexturesDirty = true;
        /// <summary>
        /// Import descriptions; the dummy one is fixed, and the SDF one is rebuilt only when a
        /// texture's dimensions differ from the cached ones.
        /// </summary>
        RenderTargetInfo m_CachedDummyInfo;
        RenderTargetInfo m_CachedSDFInfo;
        
        // 화면 파라미터 캐싱을 위한 필드
        Vector4 m_CachedScreenParams = Vector4.zero;
        /// <summary>
        /// A scale of (1,1) and bias of (0,0) make the debug blit copy the whole ambient texture.
        /// </summary>
        Vector4 m_CachedScaleBias = new Vector4(1f, 1f, 0f, 0f);

        #endregion

        #region Initialization

        /// <summary>
        /// Creates the trilight buffer with the default colors and publishes it globally, so
        /// shaders have valid data before any pass runs. When enabled, it also builds the dummy and
        /// settings SDF handles, and it asks URP for depth and normal textures.
        /// </summary>
        public AmbientVolumeRenderPass(AmbientVolumeRenderFeature.Settings settings, Material setupMaterial)
        {
            m_Settings = settings;
            m_ComputeShader = settings.ambientVolumeCompute;
            renderPassEvent = settings.renderPassEvent;

            // 텍스처 디스크립터를 한 번만 생성하여 재사용
            m_AmbientTexDesc = new TextureDesc();

            // 기본 하늘빛 버퍼 초기화
            int stride = Marshal.SizeOf<TrilightData>();
            // One element with a stride of 36 bytes, that is three Vector3 values.
            m_TrilightDataBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, stride);
    
            // 초기 하늘빛 데이터 설정
            var defaultTrilightData = new TrilightData
            {
                skyColor = (Vector4)settings.defaultSkyColor,
                equatorColor = (Vector4)settings.defaultEquatorColor,
                groundColor = (Vector4)settings.defaultGroundColor
            };
            // The Color values are cast to Vector4 and then narrowed to the Vector3 fields, so
            // alpha is dropped.
            m_TrilightDataBuffer.SetData(new[] { defaultTrilightData });
    
            // 전역 변수로 설정
            Shader.SetGlobalBuffer(s_TrilightDataBufferId, m_TrilightDataBuffer);
            
            // SDF 텍스처가 사용 가능할 때만 초기화
            if (m_Settings.enableSDFTextures)
            {
                // 더미 SDF 텍스처를 한 번만 초기화
                if (m_DummySDFTexture == null)
                {
                    // A single-texel float volume without mips, enough to bind where a real SDF is
                    // missing.
                    m_DummySDFTexture = new Texture3D(1, 1, 1, TextureFormat.RFloat, false);
                    // 매우 큰 거리값으로 설정 (아무런 영향도 없도록)
                    m_DummySDFTexture.SetPixel(0, 0, 0, new Color(1000.0f, 0, 0, 0));
                    // Apply uploads the texel to the GPU before the texture is wrapped in an
                    // RTHandle.
                    m_DummySDFTexture.Apply();
                    m_DummySDFTexture.name = "DummySDF";
                    
                    // This handle is released in Dispose, together with the DestroyImmediate of
                    // the texture.
                    m_DummySDFRTHandle = RTHandles.Alloc(m_DummySDFTexture);
                }
                
                // 더미 텍스처 RenderTargetInfo를 한 번만 생성
                m_CachedDummyInfo = new RenderTargetInfo
                {
                    width = 1,
                    height = 1,
                    volumeDepth = 1,
                    msaaSamples = 1,
                    format = UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat,
                    bindMS = false
                };

                // Must run before the first recording so that m_SDFRTHandles holds handles for the
                // configured textures.
                InitializeSDFTextures();
                // Always eight entries, the length the SDF binding loops expect.
                m_SDFTextureHandles = new TextureHandle[8]; // 최대 8개 SDF를 위한 고정 크기
            }
            else
            {
                // SDF 비활성화 시에는 배열 할당 안함
                m_SDFTextureHandles = null;
            }
            
            // Requests that URP produce the camera depth and normals textures before this pass
            // runs.
            ConfigureInput(ScriptableRenderPassInput.Normal | ScriptableRenderPassInput.Depth);
        }

        /// <summary>
        /// Releases any previous handles and re-wraps each non-null entry of settings.sdfTextures,
        /// up to eight. Null entries stay null, so the recording step binds the dummy texture in
        /// their place.
        /// </summary>
        void InitializeSDFTextures()
        {
            // 기존 핸들들을 안전하게 해제
            for (int i = 0; i < m_SDFRTHandles.Length; i++)
            {
                m_SDFRTHandles[i]?.Release();
                m_SDFRTHandles[i] = null;
            }

            // 설정에 있는 단일 SDF 텍스처만 할당
            for (int i = 0; i < m_Settings.sdfTextures.Length && i < m_SDFRTHandles.Length; i++)
            {
                // A null texture leaves its slot empty rather than allocating anything.
                if (m_Settings.sdfTextures[i] != null)
                {
                    m_SDFRTHandles[i] = RTHandles.Alloc(m_Settings.sdfTextures[i]);
                }
            }
            
            // Marks the SDF imports as needing a rebuild.
            m_SDFTexturesDirty = true;
        }

        /// <summary>
        /// Toggles the SDF keyword on every call so it follows the settings, but finds the kernels
        /// and reads the thread group sizes only once. The group sizes come from CSAmbientVolumes
        /// alone and are reused for its dispatch.
        /// </summary>
        void SetupKernel()
        {
            if (m_ComputeShader == null) return;

            try
            {
                // SDF 설정에 따라 키워드 업데이트
                if (m_Settings.enableSDFTextures)
                {
                    // The keyword changes which compute shader variant is used, so it is set
                    // before any dispatch.
                    m_ComputeShader.EnableKeyword("ENABLE_SDF_VOLUMES");
                }
                else
                {
                    m_ComputeShader.DisableKeyword("ENABLE_SDF_VOLUMES");
                }

                if (!m_IsKernelSetup)
                {
                    // FindKernel throws when a kernel is missing; the catch below leaves
                    // m_IsKernelSetup false, so nothing is dispatched that frame.
                    m_KernelIndex = m_ComputeShader.FindKernel("CSAmbientVolumes");
                    m_CameraTrilightKernelIndex = m_ComputeShader.FindKernel("CSCameraTrilight");
                    m_ComputeShader.GetKernelThreadGroupSizes(m_KernelIndex, out m_ThreadGroupSizeX, out m_ThreadGroupSizeY, out m_ThreadGroupSizeZ);
                    m_IsKernelSetup = true;
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[AmbientVolumeRenderPass] Failed to setup compute kernel: {e.Message}");
                m_IsKernelSetup = false;
            }
        }

        /// <summary>
        /// Runs on every Setup that has volumes; if the culling shader is null or the lookup
        /// throws, m_CullingKernel keeps its previous value and no culling pass is recorded while
        /// it is -1.
        /// </summary>
        void SetupCullingKernel()
        {
            if (m_Settings.volumeCullingCompute == null) return;

            try
            {
                m_CullingKernel = m_Settings.volumeCullingCompute.FindKernel("CSVolumeCulling");
            }
            catch (Exception e)
            {
                Debug.LogError($"[AmbientVolumeRenderPass] Failed to setup culling kernel: {e.Message}");
            }
        }

        #endregion

        #region Buffer Management

        /// <summary>
        /// Sizes the buffers to the next power of two of max(volumeCount, 32): 5 gives 32, 40 gives
        /// 64, 1000 gives 1024. Existing valid buffers are kept whenever that size fits, so
        /// capacity only grows. A reallocation also resets the slot pool, because old slot indices
        /// are meaningless in the new array.
        /// </summary>
        void InitializeBuffers(int volumeCount)
        {
            int requiredCapacity = Mathf.Max(volumeCount, 32);
            int targetCapacity = Mathf.NextPowerOfTwo(requiredCapacity);
            
            if (m_AllVolumesBuffer != null && m_AllVolumesBuffer.IsValid() && 
                targetCapacity <= m_MaxVolumeCapacity)
            {
                return;
            }
            
            CleanupBuffers();
            
            // The stride comes from AmbientVolumeData.StructSize, which has to match the
            // shader-side struct layout.
            m_AllVolumesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, targetCapacity, AmbientVolumeData.StructSize);
            
            // The append buffer has as many entries as there are slots, so it has room even when
            // every slot is visible.
            m_VisibleIndicesBuffer = new GraphicsBuffer(
                GraphicsBuffer.Target.Append,
                targetCapacity,
                sizeof(uint)
            );
            
            // Starts the hidden append counter at zero for a fresh buffer.
            m_VisibleIndicesBuffer.SetCounterValue(0);
            m_CounterBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Raw, 1, sizeof(uint));
            
            if (m_AllVolumesArray.IsCreated)
            {
                m_AllVolumesArray.Dispose();
            }
            // Freshly allocated, so every slot starts at default; a rebuild then fills active and
            // free slots.
            m_AllVolumesArray = new NativeArray<AmbientVolumeData>(targetCapacity, Allocator.Persistent);
            
            // Capacity is recorded after allocation; Setup and ProcessUpdates use it for bounds
            // checks and the culling slot count.
            m_MaxVolumeCapacity = targetCapacity;
            // Every index from 0 to targetCapacity-1 becomes free again.
            InitializeSlotPool(targetCapacity);
        }

        /// <summary>
        /// Releases the per-volume GPU buffers and the native array but leaves the trilight buffer
        /// and m_MaxVolumeCapacity alone; the constructor's buffer lives until Dispose.
        /// </summary>
        void CleanupBuffers()
        {
            m_AllVolumesBuffer?.Release();
            m_AllVolumesBuffer = null;
            
            m_VisibleIndicesBuffer?.Release();
            m_VisibleIndicesBuffer = null;
            
            m_CounterBuffer?.Release();
            m_CounterBuffer = null;
            
            if (m_AllVolumesArray.IsCreated)
            {
                m_AllVolumesArray.Dispose();
            }
        }

        /// <summary>
        /// Empties the instance-to-slot map and refills the free stack from capacity-1 down to 0.
        /// With capacity 4, the pushes are 3, 2, 1, 0, so the first Pop returns 0.
        /// </summary>
        void InitializeSlotPool(int capacity)
        {
            m_FreeSlots.Clear();
            m_ActiveVolumeSlots.Clear();
            
            for (int i = capacity - 1; i >= 0; i--)
            {
                m_FreeSlots.Push(i);
            }
        }
        
        /// <summary>
        /// Resets the slot bookkeeping and zeroes the CPU array and the counters while keeping the
        /// allocations. Setting m_LastVolumeCount to 0 sends the next recording down the
        /// empty-texture path, which never binds the volume buffer.
        /// </summary>
        void ClearAllBuffers()
        {
            m_LastVolumeCount = 0;
            InitializeSlotPool(m_MaxVolumeCapacity);
            
            if (m_AllVolumesArray.IsCreated)
            {
                for (int i = 0; i < m_AllVolumesArray.Length; i++)
                {
                    m_AllVolumesArray[i] = default;
                }
            }
            
            if (m_VisibleIndicesBuffer != null && m_VisibleIndicesBuffer.IsValid())
            {
                m_VisibleIndicesBuffer.SetCounterValue(0);
            }
            
            if (m_CounterBuffer != null && m_CounterBuffer.IsValid())
            {
                // Resets the copied visible count so readers see zero.
                m_CounterBuffer.SetData(new uint[] { 0u });
            }
        }
        #endregion

        #region Empty Ambient Texture Creation
        /// <summary>
        /// Used when there are no volumes. It records a cleared ambient texture at the scaled
        /// camera size, publishes it globally with a volume count of 0 and the current trilight
        /// buffer, and optionally blits it to the camera color.
        /// </summary>
        void CreateEmptyAmbientTexture(RenderGraph renderGraph, UniversalResourceData resourceData, UniversalCameraData cameraData)
        {
            int originalWidth = cameraData.cameraTargetDescriptor.width;
            int originalHeight = cameraData.cameraTargetDescriptor.height;
            // Rounded scaling; for example, 1920x1080 at a renderScale of 0.5 gives 960x540.
            int scaledWidth = Mathf.RoundToInt(originalWidth * m_Settings.renderScale);
            int scaledHeight = Mathf.RoundToInt(originalHeight * m_Settings.renderScale);
            m_AmbientTexDesc.width = scaledWidth;
            m_AmbientTexDesc.height = scaledHeight;
            m_AmbientTexDesc.dimension = TextureDimension.Tex2D;
            m_AmbientTexDesc.slices = 1;
            m_AmbientTexDesc.msaaSamples = MSAASamples.None;
            m_AmbientTexDesc.clearBuffer = true;
            // The clear color set here is followed by the explicit ClearRenderTarget to
            // Color.clear in the first raster pass.
            m_AmbientTexDesc.clearColor = m_Settings.defaultSkyColor;
            m_AmbientTexDesc.colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat;
            m_AmbientTexDesc.enableRandomWrite = true;
            m_AmbientTexDesc.name = "ScreenSpaceAmbientTexture";

            var ambientTexture = renderGraph.CreateTexture(m_AmbientTexDesc);
            var trilightDataBufferHandle = renderGraph.ImportBuffer(m_TrilightDataBuffer);

            using (var builder = renderGraph.AddRasterRenderPass<EmptyPassData>("Clear Ambient Texture", out var passData))
            {
                // Culling is disabled on these passes because their effects reach shaders through
                // global state, which the render graph cannot trace as a consumer.
                builder.AllowPassCulling(false);
                passData.ambientTexture = ambientTexture;
                builder.SetRenderAttachment(ambientTexture, 0, AccessFlags.Write);

                builder.SetRenderFunc((EmptyPassData data, RasterGraphContext context) =>
                {
                    context.cmd.ClearRenderTarget(true, true, Color.clear);
                });
            }

            using (var builder = renderGraph.AddRasterRenderPass<EmptyPassData>("Set Global Ambient Properties", out var passData))
            {
                builder.AllowPassCulling(false);
                // Required so that the render function is allowed to call SetGlobalTexture,
                // SetGlobalInt and SetGlobalBuffer.
                builder.AllowGlobalStateModification(true);
                
                passData.ambientTexture = ambientTexture;
                builder.UseTexture(ambientTexture, AccessFlags.Read);
                builder.UseBuffer(trilightDataBufferHandle, AccessFlags.Read);

                builder.SetRenderFunc((EmptyPassData data, RasterGraphContext context) =>
                {
                    // A count of 0 is what shaders sampling the ambient texture receive on this
                    // path.
                    context.cmd.SetGlobalTexture(s_AmbientVolumeTextureId, data.ambientTexture);
                    context.cmd.SetGlobalInt(s_AmbientVolumeCountId, 0);
                    context.cmd.SetGlobalBuffer(s_TrilightDataBufferId, trilightDataBufferHandle);
                });
            }

            // Optional debug output, recorded after the globals pass, which copies the ambient
            // texture over the active camera color.
            if (m_Settings.outputToCameraTarget)
            {
                using (var builder = renderGraph.AddRasterRenderPass<BlitPassData>("Ambient Volume Debug Blit", out var passData))
                {
                    builder.AllowPassCulling(false);
                    passData.ambientTexture = ambientTexture;
                    passData.cameraColorTarget = resourceData.activeColorTexture;
                    passData.cachedScaleBias = m_CachedScaleBias;
                    
                    builder.UseTexture(passData.ambientTexture, AccessFlags.Read);
                    builder.SetRenderAttachment(passData.cameraColorTarget, 0, AccessFlags.Write);

                    builder.SetRenderFunc((BlitPassData data, RasterGraphContext context) =>
                    {
                        ExecuteBlitPass(data, context);
                    });
                }
            }
        }
        #endregion

        #region Render Graph Implementation

        /// <summary>
        /// Counts active and enabled volumes, and clears everything when none exist. It rebuilds
        /// the slots and the whole buffer when the list version changed, when the buffer is missing
        /// or invalid, or when the count exceeds capacity; otherwise it uploads only changed
        /// volumes. Both non-empty branches refresh the culling kernel index.
        /// </summary>
        public void Setup(ref RenderingData renderingData)
        {
            int currentGlobalVersion = LightVolumeList.GlobalVersion;
            
            IReadOnlyList<AmbientLightVolume> volumes = LightVolumeList.GetList();
            int validVolumeCount = 0;
            for (int i = 0; i < volumes.Count; i++)
            {
                if (volumes[i] != null && volumes[i].isActiveAndEnabled)
                {
                    validVolumeCount++;
                }
            }
            
            // No volumes: the buffers stay allocated, but the count drops to 0 and the version is
            // recorded as seen.
            if (validVolumeCount == 0)
            {
                ClearAllBuffers();
                m_LocalDataVersion = currentGlobalVersion;
                return;
            }
            
            // Any one of these conditions triggers a full rebuild; for example, 33 volumes against
            // a 32-slot capacity reallocates to 64 slots before re-slotting.
            if (m_LocalDataVersion != currentGlobalVersion || m_AllVolumesBuffer == null || !m_AllVolumesBuffer.IsValid() || validVolumeCount > m_MaxVolumeCapacity)
            {
                InitializeBuffers(validVolumeCount);
                SetupCullingKernel();
                RebuildAndUploadAll(volumes);
                m_LocalDataVersion = currentGlobalVersion;
            }
            else
            {
                SetupCullingKernel();
                ProcessUpdates();
            }
        }
        
        /// <summary>
        /// Assigns slots in list order, then writes every active volume's data, fills the remaining
        /// free slots with dummy data, and uploads the whole array. It needs two loops because
        /// UpdateSingleVolume reads the parent's VolumeIndex, which must already hold its slot from
        /// this rebuild.
        /// </summary>
        void RebuildAndUploadAll(IReadOnlyList<AmbientLightVolume> volumes)
        {
            InitializeSlotPool(m_MaxVolumeCapacity);
            
            for (int i = 0; i < volumes.Count; i++)
            {
                var volume = volumes[i];
                if (volume != null && volume.isActiveAndEnabled && m_FreeSlots.Count > 0)
                {
                    // Slots come out lowest first, so the first active volume in the list gets
                    // slot 0.
                    int slot = m_FreeSlots.Pop();
                    int instanceID = volume.GetInstanceID();
                    m_ActiveVolumeSlots[instanceID] = slot;
                    volume.VolumeIndex = slot;
                }
                else if (volume != null && volume.isActiveAndEnabled)
                {
                    // A volume with no free slot is marked -1, so children that check
                    // ParentVolume.VolumeIndex >= 0 treat it as having no parent.
                    volume.VolumeIndex = -1;
                    Debug.LogWarning($"[AmbientVolumeRenderFeature] Reached maximum volume capacity ({m_MaxVolumeCapacity}). Volume '{volume.name}' will not be processed.");
                }
            }

            // 모든 슬롯 할당 후 데이터를 기록하여 부모 인덱스가 현재 빌드 기준이 되도록 함
            for (int i = 0; i < volumes.Count; i++)
            {
                var volume = volumes[i];
                // Only volumes that received a slot in the first loop are written.
                if (volume != null && volume.isActiveAndEnabled && m_ActiveVolumeSlots.TryGetValue(volume.GetInstanceID(), out int assignedSlot))
                {
                    UpdateSingleVolume(volume, assignedSlot);
                }
            }

            // Free slots get dummy entries because culling runs over all slots up to capacity, not
            // just the used ones.
            foreach (var freeSlot in m_FreeSlots)
            {
                m_AllVolumesArray[freeSlot] = AmbientVolumeData.CreateDummy();
            }
            
            // Full upload of the array, including the dummy slots.
            m_AllVolumesBuffer.SetData(m_AllVolumesArray);
            // The number of slots handed out here becomes the volume count used by the next
            // recording.
            m_LastVolumeCount = m_ActiveVolumeSlots.Count;
        }
        /// <summary>
        /// Rewrites the CPU data of each slotted volume whose transform or properties changed, then
        /// uploads the single contiguous slot range covering them. In play mode only
        /// LightVolumeList.GetDynamicVolumes is scanned, while in the editor the full list is
        /// scanned. A volume without a slot is skipped until the next rebuild.
        /// </summary>
        void ProcessUpdates()
        {
            // [Refactor] 런타임에는 동적 볼륨 리스트를 우선 사용하여 성능 확보
            IReadOnlyList<AmbientLightVolume> volumesToProcess;
            
            if (Application.isPlaying)
            {
                volumesToProcess = LightVolumeList.GetDynamicVolumes();
            }
            else
            {
                volumesToProcess = LightVolumeList.GetList();
            }

            int minIndex = int.MaxValue;
            int maxIndex = -1;
            bool hasUpdates = false;

            for (int i = 0; i < volumesToProcess.Count; i++)
            {
                var volume = volumesToProcess[i];
                if (volume == null || !volume.isActiveAndEnabled) continue;
                
                if (m_ActiveVolumeSlots.TryGetValue(volume.GetInstanceID(), out int slotIndex))
                {
                    // Guards against a slot outside the current arrays before it is used as an
                    // index.
                    if (slotIndex < 0 || slotIndex >= m_MaxVolumeCapacity) continue;
                    
                    if (volume.HasTransformChanged() || volume.HasPropertiesChanged())
                    {
                        UpdateSingleVolume(volume, slotIndex);
                        // The minimum and maximum slot are tracked so that one SetData call covers
                        // every change.
                        if (slotIndex < minIndex) minIndex = slotIndex;
                        if (slotIndex > maxIndex) maxIndex = slotIndex;
                        hasUpdates = true;
                    }
                }
            }
            
            if (hasUpdates)
            {
                // For example, changes in slots 3 and 10 upload 8 entries starting at 3, so
                // unchanged slots 4 to 9 are re-sent from the CPU array as they are.
                int length = (maxIndex - minIndex) + 1;
                // The source and destination start are both minIndex, because slot i sits at index
                // i in both the array and the buffer.
                m_AllVolumesBuffer.SetData(m_AllVolumesArray, minIndex, minIndex, length);
            }
        }
        
        /// <summary>
        /// Packs one volume into m_AllVolumesArray at the given slot. It only writes CPU memory;
        /// RebuildAndUploadAll or ProcessUpdates uploads it afterwards.
        /// </summary>
        void UpdateSingleVolume(AmbientLightVolume volume, int index)
        {
            Transform transform = volume.transform;
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            // The lossy scale goes into the TRS matrix, so worldToLocal also removes the world
            // scale while size and padding are passed separately.
            Vector3 scale = transform.lossyScale;
            
            uint volumeType = (uint)volume.VolumeType;
            Vector3 size = volume.Size;
            Vector3 padding = volume.Padding;
            
            float strength = volume.Strength;
            float softness = volume.Softness;
            float planeMaskStrength = volume.PlaneMaskStrength;
            
            Color skyColor, equatorColor, groundColor;
            // Colors come from the profile adjusted by the volume strength; without a profile, all
            // three fall back to magenta.
            if (volume.LightProfile != null)
            {
                var adjustedColors = volume.LightProfile.GetAdjustedColors(strength);
                skyColor = adjustedColors.skyColor;
                equatorColor = adjustedColors.equatorColor;
                groundColor = adjustedColors.groundColor;
            }
            else
            {
                skyColor = Color.magenta;
                equatorColor = Color.magenta;
                groundColor = Color.magenta;
            }
            
            int sdfIndex = -1;
            Vector3 sdfBoundsMin = Vector3.zero;
            Vector3 sdfBoundsMax = Vector3.zero;
            
            // For SDF-shaped volumes, the SDF index is the position of the first settings entry
            // that references the same texture as volume.MeshSDFTexture; it stays -1 when none
            // matches.
            if (volumeType == (uint)AmbientLightVolume.VolumeShape.SignedDistanceField)
            {
                // SDF 텍스처가 활성화된 경우에만 SDF 인덱스 찾기
                if (m_Settings.enableSDFTextures)
                {
                    for (int i = 0; i < m_Settings.sdfTextures.Length; i++)
                    {
                        if (m_Settings.sdfTextures[i] == volume.MeshSDFTexture)
                        {
                            sdfIndex = i;
                            // The bounds are taken only when a matching texture is found;
                            // otherwise they remain zero.
                            Bounds calculatedBounds = volume.CalculatedSDFBounds;
                            sdfBoundsMin = calculatedBounds.min;
                            sdfBoundsMax = calculatedBounds.max;
                            break;
                        }
                    }
                }
                else
                {
                    // SDF 비활성화 시 모든 SDF 관련 값 초기화
                    sdfIndex = -1;
                    // These repeat the initial values so the disabled branch is explicit about
                    // every SDF field it produces.
                    sdfBoundsMin = Vector3.zero;
                    sdfBoundsMax = Vector3.zero;
                    // SDF 볼륨을 비활성화하기 위해 크기를 0으로 설정하여 컴퓨트 쉐이더에서 스킵되도록 함
                    size = Vector3.zero;
                }
            }
            
            // EffectivePlaneNormal is stored in the direction field, next to the plane mask
            // strength.
            Vector3 normal = volume.EffectivePlaneNormal;
            
            // The inverse of the TRS matrix maps world positions into the volume's local space,
            // which is the only matrix stored per volume.
            Matrix4x4 localToWorld = Matrix4x4.TRS(pos, rot, scale);
            Matrix4x4 worldToLocal = localToWorld.inverse;
            
            // The parent is referenced by its slot index, -1 meaning no usable parent; during a
            // rebuild the parent's slot is already current.
            int parentIndex = -1;
            // [Fix] 부모 볼륨이 큐에서 유효한 '슬롯 인덱스'를 가지고 있는지 확인
            if (volume.ParentVolume != null && volume.ParentVolume.VolumeIndex >= 0)
            {
                parentIndex = volume.ParentVolume.VolumeIndex;
            }
            
            // Overwrites the whole slot, so any field not listed here becomes its default.
            m_AllVolumesArray[index] = new AmbientVolumeData
            {
                worldToLocal = worldToLocal,
                position = pos,
                volumeType = volumeType,
                size = size,
                padding = padding,
                skyColor = skyColor,
                equatorColor = equatorColor,
                groundColor = groundColor,
                strength = strength,
                softness = softness,
                direction = normal,
                directionalMask = planeMaskStrength,
                sdfTextureIndex = sdfIndex,
                sdfBoundsMin = sdfBoundsMin,
                sdfBoundsMax = sdfBoundsMax,
                isSubtractive = volume.IsSubtractive ? 1u : 0u,
                parentIndex = parentIndex,
                isContainerOnly = volume.IsContainerOnly ? 1u : 0u,
                _paddingStruct = new Vector2(volume.EnableFacingAttenuation ? 1.0f : 0.0f, 0f)
            };
        }

        /// <summary>
        /// Skips the back buffer, a missing compute shader or compute support, and a failed kernel
        /// setup. With no volumes it takes the empty-texture path. Otherwise it records, in order:
        /// optional culling, the ambient compute pass that publishes the texture, the trilight pass
        /// for the main game camera, and an optional debug blit.
        /// </summary>
        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            var resourceData = frameData.Get<UniversalResourceData>();
            var cameraData = frameData.Get<UniversalCameraData>();

            // When the active target is the back buffer, nothing is recorded, so no ambient
            // texture is produced for that camera.
            if (resourceData.isActiveTargetBackBuffer) return;
            if (m_ComputeShader == null || !SystemInfo.supportsComputeShaders) return;

            SetupKernel();
            if (!m_IsKernelSetup) return;

            // This relies on Setup having run this frame to refresh the count and buffers.
            int volumeCount = m_LastVolumeCount;
            if (volumeCount == 0)
            {
                CreateEmptyAmbientTexture(renderGraph, resourceData, cameraData);
                return;
            }

            // Same scaled size as the empty path, so texture size and dispatch size stay
            // consistent.
            int renderWidth = Mathf.RoundToInt(cameraData.cameraTargetDescriptor.width * m_Settings.renderScale);
            int renderHeight = Mathf.RoundToInt(cameraData.cameraTargetDescriptor.height * m_Settings.renderScale);

            // 깊이에서 뷰 공간 위치를 복원하기 위한 파라미터
            Camera camera = cameraData.camera;
            // With a 60-degree FOV at 1920x1080, invTanHalfFov is about 1.732 and invAspect is
            // 0.5625, so z is about 1.026 and w about 0.577. x and y equal 2z/width and 2w/height,
            // both about 0.00107 here. x and y are per-pixel steps and z, w are half extents, all
            // at unit depth.
            float invTanHalfFov = 1f / Mathf.Tan(Mathf.Deg2Rad * camera.fieldOfView * 0.5f);
            float invAspect = (float)renderHeight / renderWidth;
            m_DepthToViewParams.x = 2f / (invTanHalfFov * invAspect * renderWidth);
            m_DepthToViewParams.y = 2f / (invTanHalfFov * renderHeight);
            m_DepthToViewParams.z = 1f / (invTanHalfFov * invAspect);
            m_DepthToViewParams.w = 1f / invTanHalfFov;

            // The descriptor is refilled on this path too, because the empty path may have set a
            // different size last frame.
            m_AmbientTexDesc.width = renderWidth;
            m_AmbientTexDesc.height = renderHeight;
            m_AmbientTexDesc.dimension = TextureDimension.Tex2D;
            m_AmbientTexDesc.slices = 1;
            m_AmbientTexDesc.msaaSamples = MSAASamples.None;
            m_AmbientTexDesc.clearBuffer = true;
            m_AmbientTexDesc.clearColor = m_Settings.defaultSkyColor;
            m_AmbientTexDesc.colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat;
            m_AmbientTexDesc.enableRandomWrite = true;
            m_AmbientTexDesc.name = "ScreenSpaceAmbientTexture";

            var ambientTexture = renderGraph.CreateTexture(m_AmbientTexDesc);
            // The externally owned buffers are imported fresh on every recording, since
            // render-graph handles last only one frame.
            var allVolumesBufferHandle = renderGraph.ImportBuffer(m_AllVolumesBuffer);
            var trilightDataBufferHandle = renderGraph.ImportBuffer(m_TrilightDataBuffer);
            var visibleIndicesBufferHandle = renderGraph.ImportBuffer(m_VisibleIndicesBuffer);
            var counterBufferHandle = renderGraph.ImportBuffer(m_CounterBuffer);

            // Culling is recorded only when the culling shader and kernel are both available.
            if (m_Settings.volumeCullingCompute != null && m_CullingKernel != -1)
            {
                using (var builder = renderGraph.AddComputePass<CullingPassData>("Ambient Volume Culling", out var passData))
                {
                    builder.AllowPassCulling(false);
                    passData.cullingComputeShader = m_Settings.volumeCullingCompute;
                    passData.cullingKernel = m_CullingKernel;
                    passData.allVolumesBuffer = allVolumesBufferHandle;
                    passData.visibleIndicesBuffer = visibleIndicesBufferHandle;
                    passData.visibleIndicesCounterBuffer = counterBufferHandle;
                    // Uses the slot capacity so every slot, dummy ones included, is tested by the
                    // culling kernel.
                    passData.bufferSlotCount = m_MaxVolumeCapacity;
                    passData.camera = camera;
                    passData.maxCullingDistance = m_Settings.maxCullingDistance;
                    passData.enableFrustumCulling = m_Settings.enableFrustumCulling;
                    passData.enableDistanceCulling = m_Settings.enableDistanceCulling;
                    passData.enableDetailCulling = m_Settings.enableDetailCulling;
                    passData.detailCullingThreshold = m_Settings.detailCullingThreshold;

                    builder.UseBuffer(allVolumesBufferHandle, AccessFlags.Read);
                    // Writing both the append buffer and the counter makes later passes that read
                    // them run after culling.
                    builder.UseBuffer(visibleIndicesBufferHandle, AccessFlags.Write);
                    builder.UseBuffer(counterBufferHandle, AccessFlags.Write);

                    builder.SetRenderFunc((CullingPassData data, ComputeGraphContext context) =>
                    {
                        ExecuteCullingPass(data, context);
                    });
                }
            }

            // Main pass: fills the ambient texture over the scaled screen using all volumes, the
            // visible index list and its count.
            using (var builder = renderGraph.AddComputePass<PassData>(k_ProfilerTag, out var passData))
            {
                builder.AllowPassCulling(false);
                builder.AllowGlobalStateModification(true);

                passData.computeShader = m_ComputeShader;
                passData.kernelIndex = m_KernelIndex;
                passData.volumeCount = volumeCount;
                // The default ambient and default sky both come from defaultSkyColor.
                passData.defaultAmbient = m_Settings.defaultSkyColor;
                passData.defaultSkyColor = m_Settings.defaultSkyColor;
                passData.defaultEquatorColor = m_Settings.defaultEquatorColor;
                passData.defaultGroundColor = m_Settings.defaultGroundColor;
                passData.renderWidth = renderWidth;
                passData.renderHeight = renderHeight;
                passData.threadGroupSizeX = m_ThreadGroupSizeX;
                passData.threadGroupSizeY = m_ThreadGroupSizeY;
                passData.depthToViewParams = m_DepthToViewParams;

                // 메인 게임 카메라가 아니면 카메라 위치를 무효값으로 전달
                bool isMainGameCamera = cameraData.cameraType == CameraType.Game && camera.CompareTag("MainCamera");
                passData.cameraPosition = isMainGameCamera
                    ? camera.transform.position
                    : new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                // Render functions must not read pass fields, so every setting they use is copied
                // into passData here.
                passData.enableSDFTextures = m_Settings.enableSDFTextures;
                passData.ambientVolumeMultiplier = m_Settings.ambientVolumeMultiplier;
                passData.useSSAO = m_Settings.useSSAO;

                // Fills all eight SDF handles on every recording: a real import where a settings
                // texture and its RTHandle exist, and the dummy otherwise. As a result, every
                // _SDFTextureN name gets a texture.
                if (m_Settings.enableSDFTextures && m_SDFTextureHandles != null)
                {
                    for (int i = 0; i < s_SDFTextureIds.Length; i++)
                    {
                        if (i < m_Settings.sdfTextures.Length && m_Settings.sdfTextures[i] != null && m_SDFRTHandles[i] != null)
                        {
                            Texture3D sdfTexture = m_Settings.sdfTextures[i];
                            // The one cached description is rebuilt only when this texture's
                            // width, height or depth differ from the last one used.
                            if (m_CachedSDFInfo.width != sdfTexture.width || m_CachedSDFInfo.height != sdfTexture.height || m_CachedSDFInfo.volumeDepth != sdfTexture.depth)
                            {
                                m_CachedSDFInfo = new RenderTargetInfo
                                {
                                    width = sdfTexture.width,
                                    height = sdfTexture.height,
                                    volumeDepth = sdfTexture.depth,
                                    msaaSamples = 1,
                                    format = UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat,
                                    bindMS = false
                                };
                            }

                            // 렌더 그래프 핸들은 프레임마다 유효하므로 매 프레임 임포트
                            m_SDFTextureHandles[i] = renderGraph.ImportTexture(m_SDFRTHandles[i], m_CachedSDFInfo, new ImportResourceParams());
                            builder.UseTexture(m_SDFTextureHandles[i], AccessFlags.Read);
                        }
                        else
                        {
                            // 비어 있는 슬롯에는 더미 SDF 텍스처 바인딩
                            m_SDFTextureHandles[i] = renderGraph.ImportTexture(m_DummySDFRTHandle, m_CachedDummyInfo, new ImportResourceParams());
                            builder.UseTexture(m_SDFTextureHandles[i], AccessFlags.Read);
                        }
                    }

                    passData.sdfTextureHandles = m_SDFTextureHandles;
                    // The count is the length of the settings list, while the bound handles always
                    // number eight.
                    passData.sdfTextureCount = m_Settings.sdfTextures.Length;
                    m_SDFTexturesDirty = false;
                }
                else
                {
                    passData.sdfTextureHandles = null;
                    passData.sdfTextureCount = 0;
                }

                passData.ambientTexture = ambientTexture;
                passData.trilightDataBuffer = trilightDataBufferHandle;
                passData.allVolumesBuffer = allVolumesBufferHandle;
                passData.visibleIndicesBuffer = visibleIndicesBufferHandle;
                passData.visibleIndicesCounterBuffer = counterBufferHandle;
                passData.cachedScreenParams = m_CachedScreenParams;
                passData.cachedScaleBias = m_CachedScaleBias;

                builder.UseTexture(ambientTexture, AccessFlags.Write);
                builder.UseBuffer(allVolumesBufferHandle, AccessFlags.Read);
                builder.UseBuffer(visibleIndicesBufferHandle, AccessFlags.Read);
                builder.UseBuffer(counterBufferHandle, AccessFlags.Read);
                // The trilight buffer is declared as written by this pass, which orders it before
                // the trilight pass that also writes it.
                builder.UseBuffer(trilightDataBufferHandle, AccessFlags.Write);
                // The texture is published globally only after this pass has written it, under the
                // ambient texture name.
                builder.SetGlobalTextureAfterPass(ambientTexture, s_AmbientVolumeTextureId);

                builder.SetRenderFunc((PassData data, ComputeGraphContext context) =>
                {
                    ExecutePass(data, context);
                });
            }

            // The same main-camera test as above; the trilight pass also needs its kernel to have
            // been found.
            bool isMainCamera = cameraData.cameraType == CameraType.Game && camera.CompareTag("MainCamera");
            if (m_CameraTrilightKernelIndex != -1 && isMainCamera)
            {
                using (var builder = renderGraph.AddComputePass<CameraTrilightPassData>("Camera Trilight Calculation", out var passData))
                {
                    builder.AllowPassCulling(false);
                    builder.AllowGlobalStateModification(true);

                    passData.computeShader = m_ComputeShader;
                    passData.kernelIndex = m_CameraTrilightKernelIndex;
                    passData.trilightDataBuffer = trilightDataBufferHandle;
                    passData.allVolumesBuffer = allVolumesBufferHandle;
                    passData.visibleIndicesBuffer = visibleIndicesBufferHandle;
                    passData.visibleIndicesCounterBuffer = counterBufferHandle;
                    // Uses the real camera position, since this pass only runs for the main game
                    // camera.
                    passData.cameraPosition = camera.transform.position;
                    passData.defaultSkyColor = m_Settings.defaultSkyColor;
                    passData.defaultEquatorColor = m_Settings.defaultEquatorColor;
                    passData.defaultGroundColor = m_Settings.defaultGroundColor;
                    passData.enableSDFTextures = m_Settings.enableSDFTextures;
                    // Reuses the handles imported for the ambient pass in this frame; the array is
                    // null when SDF is disabled.
                    passData.sdfTextureHandles = m_SDFTextureHandles;
                    passData.sdfTextureCount = m_Settings.enableSDFTextures ? m_Settings.sdfTextures.Length : 0;

                    builder.UseBuffer(trilightDataBufferHandle, AccessFlags.Write);
                    builder.UseBuffer(allVolumesBufferHandle, AccessFlags.Read);
                    builder.UseBuffer(visibleIndicesBufferHandle, AccessFlags.Read);
                    builder.UseBuffer(counterBufferHandle, AccessFlags.Read);

                    if (m_Settings.enableSDFTextures && m_SDFTextureHandles != null)
                    {
                        for (int i = 0; i < m_SDFTextureHandles.Length; i++)
                        {
                            // Only valid handles are declared as reads, since declaring an invalid
                            // handle would refer to no resource.
                            if (m_SDFTextureHandles[i].IsValid())
                            {
                                builder.UseTexture(m_SDFTextureHandles[i], AccessFlags.Read);
                            }
                        }
                    }

                    builder.SetRenderFunc((CameraTrilightPassData data, ComputeGraphContext context) =>
                    {
                        ExecuteCameraTrilightPass(data, context);
                    });
                }
            }

            // Debug copy of the finished ambient texture over the active camera color, recorded
            // after the compute passes.
            if (m_Settings.outputToCameraTarget)
            {
                using (var builder = renderGraph.AddRasterRenderPass<BlitPassData>("Ambient Volume Debug Blit", out var passData))
                {
                    builder.AllowPassCulling(false);
                    passData.ambientTexture = ambientTexture;
                    passData.cameraColorTarget = resourceData.activeColorTexture;
                    passData.cachedScaleBias = m_CachedScaleBias;

                    builder.UseTexture(passData.ambientTexture, AccessFlags.Read);
                    builder.SetRenderAttachment(passData.cameraColorTarget, 0, AccessFlags.Write);

                    builder.SetRenderFunc((BlitPassData data, RasterGraphContext context) =>
                    {
                        ExecuteBlitPass(data, context);
                    });
                }
            }
        }

        /// <summary>
        /// Sequential layout of three Vector3 values, 36 bytes, which matches the stride given to
        /// the trilight buffer. It has no alpha channels.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrilightData
        {
            public Vector3 skyColor;
            public Vector3 equatorColor;
            public Vector3 groundColor;
        }
        
        /// <summary>
        /// Values captured for ExecuteCullingPass; the camera is read again at execution for its
        /// matrices and position.
        /// </summary>
        class CullingPassData
        {
            public ComputeShader cullingComputeShader;
            public BufferHandle allVolumesBuffer;
            public BufferHandle visibleIndicesBuffer;
            public BufferHandle visibleIndicesCounterBuffer;
            public int cullingKernel;
            public int bufferSlotCount;
            public Camera camera;
            public float maxCullingDistance;
            public bool enableFrustumCulling;
            public bool enableDistanceCulling;
            public bool enableDetailCulling;
            public float detailCullingThreshold;
        }

        /// <summary>
        /// Everything ExecutePass binds, including the ambient texture and the four buffer handles
        /// shared with the other passes.
        /// </summary>
        class PassData
        {
            public ComputeShader computeShader;
            public TextureHandle ambientTexture;
            public BufferHandle trilightDataBuffer;
            public BufferHandle allVolumesBuffer;
            public BufferHandle visibleIndicesBuffer;
            public BufferHandle visibleIndicesCounterBuffer;
            public int kernelIndex;
            public int volumeCount;
            public Color defaultAmbient;
            public Color defaultSkyColor;
            public Color defaultEquatorColor;
            public Color defaultGroundColor;
            public int renderWidth;
            public int renderHeight;
            public uint threadGroupSizeX;
            public uint threadGroupSizeY;
            public Vector4 depthToViewParams;
            public Vector3 cameraPosition;
            public TextureHandle[] sdfTextureHandles;
            public int sdfTextureCount;
            public bool enableSDFTextures;
            public Vector4 cachedScreenParams;
            public Vector4 cachedScaleBias;
            public float ambientVolumeMultiplier;
            public bool useSSAO;
        }

        /// <summary>
        /// Inputs for the debug blit: the source ambient texture, the target camera color and the
        /// scale and bias.
        /// </summary>
        class BlitPassData
        {
            public TextureHandle ambientTexture;
            public TextureHandle cameraColorTarget;
            public Vector4 cachedScaleBias;
        }
        
        /// <summary>
        /// Carries only the ambient texture for the two empty-path passes.
        /// </summary>
        class EmptyPassData
        {
            public TextureHandle ambientTexture;
        }
        
        /// <summary>
        /// Adds groupSize-1 to the dimension, divides as a float and rounds up; width 1920 with
        /// groups of 8 gives 1927/8 = 240.875, so 241 groups.
        /// </summary>
        static int GetGroupCount(int textureDimension, uint groupSize)
        {
            return Mathf.CeilToInt((textureDimension + (int)groupSize - 1) / (float)groupSize);
        }

        /// <summary>
        /// Sets all scalar, vector, buffer and texture parameters for the CSAmbientVolumes kernel
        /// and dispatches one thread per texel over the render size. The global volume count is
        /// also set here so later shaders see it.
        /// </summary>
        static void ExecutePass(PassData data, ComputeGraphContext context)
        {
            using (new ProfilingScope(context.cmd, s_ExecutePassTotalSampler))
            {
                ComputeShader cs = data.computeShader;
                int kernel = data.kernelIndex;

                using (new ProfilingScope(context.cmd, s_ExecutePassSetupSampler))
                {
                    // RenderGraph Command Buffer에서는 커맨드가 지연 실행되므로 먼저 변수 설정
                    context.cmd.SetComputeIntParam(cs, s_AmbientVolumeCountId, data.volumeCount);
                    
                    // 화면 파라미터 캐싱 최적화
                    data.cachedScreenParams.x = data.renderWidth;
                    data.cachedScreenParams.y = data.renderHeight;
                    data.cachedScreenParams.z = 1.0f / data.renderWidth;
                    data.cachedScreenParams.w = 1.0f / data.renderHeight;
                    context.cmd.SetComputeVectorParam(cs, s_AmbientScreenParamsId, data.cachedScreenParams);
                    
                    context.cmd.SetComputeVectorParam(cs, s_DefaultAmbientComputeId, data.defaultAmbient);
                    context.cmd.SetComputeVectorParam(cs, s_DefaultSkyColorId, data.defaultSkyColor);
                    context.cmd.SetComputeVectorParam(cs, s_DefaultEquatorColorId, data.defaultEquatorColor);
                    context.cmd.SetComputeVectorParam(cs, s_DefaultGroundColorId, data.defaultGroundColor);

                    context.cmd.SetComputeVectorParam(cs, s_DepthToViewParamsId, data.depthToViewParams);
                    context.cmd.SetComputeVectorParam(cs, s_CameraPositionId, data.cameraPosition);
                    context.cmd.SetComputeFloatParam(cs, s_AmbientVolumeMultiplierId, data.ambientVolumeMultiplier);
                    context.cmd.SetComputeIntParam(cs, s_UseSSAOId, data.useSSAO ? 1 : 0);
                    
                    // Published globally as well as to the kernel, so shaders outside this pass
                    // see the count of the last rebuild.
                    context.cmd.SetGlobalInt(s_AmbientVolumeCountId, data.volumeCount);
                    
                    context.cmd.SetComputeBufferParam(cs, kernel, s_AmbientVolumesId, data.allVolumesBuffer);
                    context.cmd.SetComputeBufferParam(cs, kernel, s_VisibleIndicesId, data.visibleIndicesBuffer);
                    context.cmd.SetComputeBufferParam(cs, kernel, s_VisibleIndicesCounterId, data.visibleIndicesCounterBuffer);
                    context.cmd.SetComputeTextureParam(cs, kernel, s_AmbientTextureId, data.ambientTexture);
                    
                    context.cmd.SetComputeBufferParam(cs, kernel, s_TrilightDataBufferId, data.trilightDataBuffer);

                    // SDF 관련 바인딩은 SDF 텍스처가 활성화된 경우에만 수행
                    if (data.enableSDFTextures)
                    {
                        // Every handle present in the array is bound, dummy ones included, so each
                        // name has a texture.
                        context.cmd.SetComputeIntParam(cs, s_SDFTextureCountId, data.sdfTextureCount);
                        for (int i = 0; i < s_SDFTextureIds.Length; i++)
                        {
                            if (data.sdfTextureHandles != null && i < data.sdfTextureHandles.Length)
                            {
                                context.cmd.SetComputeTextureParam(cs, kernel, s_SDFTextureIds[i], data.sdfTextureHandles[i]);
                            }
                        }
                    }
                }

                // Group counts are derived from the thread sizes read from the kernel in
                // SetupKernel.
                int groupCountX = GetGroupCount(data.renderWidth, data.threadGroupSizeX);
                int groupCountY = GetGroupCount(data.renderHeight, data.threadGroupSizeY);
                
                using (new ProfilingScope(context.cmd, s_ExecutePassDispatchSampler))
                {
                    context.cmd.DispatchCompute(cs, kernel, groupCountX, groupCountY, 1);
                }
            }
        }
        
        /// <summary>
        /// Binds the same volume data as the ambient pass and dispatches a single group of
        /// CSCameraTrilight, which writes the trilight buffer. It then publishes that buffer
        /// globally.
        /// </summary>
        static void ExecuteCameraTrilightPass(CameraTrilightPassData data, ComputeGraphContext context)
        {
            ComputeShader cs = data.computeShader;
            int kernel = data.kernelIndex;
            
            context.cmd.SetComputeVectorParam(cs, s_CameraPositionId, data.cameraPosition);
            context.cmd.SetComputeVectorParam(cs, s_DefaultSkyColorId, data.defaultSkyColor);
            context.cmd.SetComputeVectorParam(cs, s_DefaultEquatorColorId, data.defaultEquatorColor);
            context.cmd.SetComputeVectorParam(cs, s_DefaultGroundColorId, data.defaultGroundColor);
            
            context.cmd.SetComputeBufferParam(cs, kernel, s_AmbientVolumesId, data.allVolumesBuffer);
            context.cmd.SetComputeBufferParam(cs, kernel, s_VisibleIndicesId, data.visibleIndicesBuffer);
            context.cmd.SetComputeBufferParam(cs, kernel, s_VisibleIndicesCounterId, data.visibleIndicesCounterBuffer);
            context.cmd.SetComputeBufferParam(cs, kernel, s_TrilightDataBufferId, data.trilightDataBuffer);
            
            // SDF 설정에 따른 바인딩 수정
            if (data.enableSDFTextures && data.sdfTextureHandles != null)
            {
                context.cmd.SetComputeIntParam(cs, s_SDFTextureCountId, data.sdfTextureCount);
                for (int i = 0; i < s_SDFTextureIds.Length; i++)
                {
                    if (i < data.sdfTextureHandles.Length && data.sdfTextureHandles[i].IsValid())
                    {
                        context.cmd.SetComputeTextureParam(cs, kernel, s_SDFTextureIds[i], data.sdfTextureHandles[i]);
                    }
                }
            }
            
            // A single group, because the result is one color set for one camera position.
            context.cmd.DispatchCompute(cs, kernel, 1, 1, 1);
            
            // The global binding is set after the dispatch in the command stream, so later shaders
            // read the updated colors.
            context.cmd.SetGlobalBuffer(s_TrilightDataBufferId, data.trilightDataBuffer);
        }
        
        /// <summary>
        /// Resets the append counter and uploads the camera matrices, culling toggles and slot
        /// count. It then dispatches groups of 256 over every slot and copies the resulting visible
        /// count into the raw counter buffer. For example, 64 slots give (64+255)/256 = 1.25, so 2
        /// groups.
        /// </summary>
        static void ExecuteCullingPass(CullingPassData data, ComputeGraphContext context)
        {
            using (new ProfilingScope(context.cmd, s_CullingSampler))
            {
                // Returns inside the profiling scope, so the sampler still closes.
                if (data.cullingComputeShader == null || data.cullingKernel == -1)
                    return;
                
                // The counter has to be reset before the dispatch; otherwise appends would
                // continue after last frame's entries.
                context.cmd.SetBufferCounterValue(data.visibleIndicesBuffer, 0);
                
                var viewMatrix = data.camera.worldToCameraMatrix;
                var projMatrix = data.camera.projectionMatrix;
                // Projection times view maps world space to clip space for the frustum test.
                var viewProjMatrix = projMatrix * viewMatrix;
                
                context.cmd.SetComputeMatrixParam(data.cullingComputeShader, s_ViewProjectionMatrixId, viewProjMatrix);
                context.cmd.SetComputeVectorParam(data.cullingComputeShader, s_CameraPositionId, data.camera.transform.position);
                context.cmd.SetComputeFloatParam(data.cullingComputeShader, s_MaxCullingDistanceId, data.maxCullingDistance);
                context.cmd.SetComputeIntParam(data.cullingComputeShader, s_EnableFrustumCullingId, data.enableFrustumCulling ? 1 : 0);
                context.cmd.SetComputeIntParam(data.cullingComputeShader, s_EnableDistanceCullingId, data.enableDistanceCulling ? 1 : 0);
                context.cmd.SetComputeIntParam(data.cullingComputeShader, s_EnableDetailCullingId, data.enableDetailCulling ? 1 : 0);
                context.cmd.SetComputeFloatParam(data.cullingComputeShader, s_DetailCullingThresholdId, data.detailCullingThreshold);
                context.cmd.SetComputeIntParam(data.cullingComputeShader, s_TotalVolumeCountId, data.bufferSlotCount);
                context.cmd.SetComputeIntParam(data.cullingComputeShader, s_DebugModeId, 0);
                
                context.cmd.SetComputeBufferParam(data.cullingComputeShader, data.cullingKernel, s_AllVolumesId, data.allVolumesBuffer);
                // The counter buffer is not bound to the culling kernel; it only receives the copy
                // after the dispatch.
                context.cmd.SetComputeBufferParam(data.cullingComputeShader, data.cullingKernel, s_VisibleIndicesId, data.visibleIndicesBuffer);
                
                int groupCountX = GetGroupCount(data.bufferSlotCount, 256);
                context.cmd.DispatchCompute(data.cullingComputeShader, data.cullingKernel, groupCountX, 1, 1);
                
                // Copies the append counter to offset 0 of the raw buffer, making the visible
                // count available to the next kernels without a CPU readback.
                context.cmd.CopyCounterValue(data.visibleIndicesBuffer, data.visibleIndicesCounterBuffer, 0);
            }
        }
        
        /// <summary>
        /// Draws the ambient texture into the bound color attachment with the cached full scale and
        /// bias, from mip 0, with point sampling.
        /// </summary>
        static void ExecuteBlitPass(BlitPassData data, RasterGraphContext context)
        {
            using (new ProfilingScope(context.cmd, s_BlitPassSampler))
            {
                // 캐싱된 ScaleBias 사용으로 불필요한 계산 제거
                Blitter.BlitTexture(context.cmd, data.ambientTexture, data.cachedScaleBias, 0.0f, false);
            }
        }
        #endregion

        #region Cleanup
        /// <summary>
        /// Releases the volume buffers, the native array and the trilight buffer. SDF handles and
        /// the dummy texture are released only when enableSDFTextures is set, matching what the
        /// constructor allocated.
        /// </summary>
        public void Dispose()
        {
            CleanupBuffers();
            
            m_TrilightDataBuffer?.Release();
            m_TrilightDataBuffer = null;
            
            if (m_Settings.enableSDFTextures)
            {
                m_DummySDFRTHandle?.Release();
                m_DummySDFRTHandle = null;

                for (int i = 0; i < m_SDFRTHandles.Length; i++)
                {
                    m_SDFRTHandles[i]?.Release();
                    m_SDFRTHandles[i] = null;
                }
                
                if (m_DummySDFTexture != null)
                {
                    // DestroyImmediate removes the runtime-created Texture3D right away.
                    UnityEngine.Object.DestroyImmediate(m_DummySDFTexture);
                    m_DummySDFTexture = null;
                }
            }
        }
        #endregion
    
        /// <summary>
        /// Values captured for ExecuteCameraTrilightPass; the SDF handle array is the same one
        /// filled for the ambient pass.
        /// </summary>
        class CameraTrilightPassData
        {
            public ComputeShader computeShader;
            public BufferHandle trilightDataBuffer;
            public BufferHandle allVolumesBuffer;
            public BufferHandle visibleIndicesBuffer;
            public BufferHandle visibleIndicesCounterBuffer;
            public int kernelIndex;
            public Vector3 cameraPosition;
            public Color defaultSkyColor;
            public Color defaultEquatorColor;
            public Color defaultGroundColor;
            public TextureHandle[] sdfTextureHandles;
            public int sdfTextureCount;
            public bool enableSDFTextures;
        }

        /// <summary>
        /// Receives the SDF count from the settings list length, and only when SDF is enabled.
        /// </summary>
        static readonly int s_SDFTextureCountId = Shader.PropertyToID("_SDFTextureCount");
        /// <summary>
        /// Eight fixed SDF texture names; their count bounds every SDF binding loop and matches the
        /// eight-entry handle arrays.
        /// </summary>
        static readonly int[] s_SDFTextureIds = new int[]
        {
            Shader.PropertyToID("_SDFTexture0"),
            Shader.PropertyToID("_SDFTexture1"),
            Shader.PropertyToID("_SDFTexture2"),
            Shader.PropertyToID("_SDFTexture3"),
            Shader.PropertyToID("_SDFTexture4"),
            Shader.PropertyToID("_SDFTexture5"),
            Shader.PropertyToID("_SDFTexture6"),
            Shader.PropertyToID("_SDFTexture7")
        };
    }
}
