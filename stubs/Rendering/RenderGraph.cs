// Stand-in for the render graph (UnityEngine.Rendering.RenderGraphModule): passes are recorded with their resources and render functions; nothing executes on a GPU.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.RenderGraphModule
{
    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public class RasterGraphContext
    {
        public RasterCommandBuffer cmd { get; } = new RasterCommandBuffer();
    }

    public class ComputeGraphContext
    {
        public ComputeCommandBuffer cmd { get; } = new ComputeCommandBuffer();
    }

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void AllowPassCulling(bool value);

        void AllowGlobalStateModification(bool value);

        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);

        BufferHandle UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read);

        void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId);
    }

    public interface IRasterRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write);

        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new();
    }

    public interface IComputeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> renderFunc) where PassData : class, new();
    }

    public class RenderGraph
    {
        internal sealed class Pass : IRasterRenderGraphBuilder, IComputeRenderGraphBuilder
        {
            public string name;
            public object data;
            public Delegate renderFunc;
            public bool allowPassCulling = true;
            public bool allowGlobalStateModification;
            public readonly List<(TextureHandle texture, AccessFlags flags)> textures = new List<(TextureHandle, AccessFlags)>();
            public readonly List<(BufferHandle buffer, AccessFlags flags)> buffers = new List<(BufferHandle, AccessFlags)>();
            public readonly Dictionary<int, TextureHandle> attachments = new Dictionary<int, TextureHandle>();
            public readonly Dictionary<int, TextureHandle> globalsAfterPass = new Dictionary<int, TextureHandle>();

            public void AllowPassCulling(bool value)
            {
                // The flag is only stored and this graph never culls a pass, while the render
                // graph culls passes whose outputs go unused unless culling is disallowed.
                allowPassCulling = value;
            }

            public void AllowGlobalStateModification(bool value)
            {
                allowGlobalStateModification = value;
            }

            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read)
            {
                textures.Add((input, flags));
            }

            public BufferHandle UseBuffer(in BufferHandle input, AccessFlags flags = AccessFlags.Read)
            {
                buffers.Add((input, flags));
                return input;
            }

            public void SetGlobalTextureAfterPass(in TextureHandle input, int propertyId)
            {
                globalsAfterPass[propertyId] = input;
            }

            public void SetRenderAttachment(TextureHandle tex, int index, AccessFlags flags = AccessFlags.Write)
            {
                // The access flags are ignored and only the texture for each attachment index is
                // kept, while the render graph records how the pass accesses the attachment.
                attachments[index] = tex;
            }

            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, RasterGraphContext> renderFunc) where PassData : class, new()
            {
                this.renderFunc = renderFunc;
            }

            void IComputeRenderGraphBuilder.SetRenderFunc<PassData>(BaseRenderFunc<PassData, ComputeGraphContext> renderFunc)
            {
                this.renderFunc = renderFunc;
            }

            /// <summary>
            /// Disposing ends nothing here, as the pass is already listed when it is added, while
            /// the render graph completes a pass's setup when its builder is disposed.
            /// </summary>
            public void Dispose()
            {
            }
        }

        private readonly List<Pass> _passes = new List<Pass>();

        internal IReadOnlyList<Pass> passes => _passes;

        public TextureHandle CreateTexture(in TextureDesc desc)
        {
            return new TextureHandle(new GraphTexture { desc = desc, handle = new RTHandle(null, desc.name) });
        }

        public TextureHandle ImportTexture(RTHandle rt, RenderTargetInfo info, ImportResourceParams importParams = default)
        {
            if (rt == null)
            {
                return TextureHandle.nullHandle;
            }

            return new TextureHandle(new GraphTexture { info = info, handle = rt });
        }

        public BufferHandle ImportBuffer(GraphicsBuffer graphicsBuffer, bool forceRelease = false)
        {
            return new BufferHandle(graphicsBuffer);
        }

        public IRasterRenderGraphBuilder AddRasterRenderPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            return AddPass(passName, out passData);
        }

        public IComputeRenderGraphBuilder AddComputePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            return AddPass(passName, out passData);
        }

        private Pass AddPass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var pass = new Pass { name = passName, data = passData };
            _passes.Add(pass);
            return pass;
        }
    }
}
