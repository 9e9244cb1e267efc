// Stand-in for the render graph's resource types (UnityEngine.Rendering.RenderGraphModule): handles, descriptors and access flags.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags
    {
        None = 0,
        Read = 1 << 0,
        Write = 1 << 1,
        Discard = 1 << 2,
        WriteAll = Write | Discard,
        ReadWrite = Read | Write
    }

    /// <summary>
    /// Without a constructor, a default TextureDesc has slices 0, dimension None and msaaSamples 0,
    /// which no MSAASamples member names; Unity's TextureDesc constructors set slices 1, Tex2D and
    /// MSAASamples.None.
    /// </summary>
    public struct TextureDesc
    {
        public int width;
        public int height;
        public int slices;
        public TextureDimension dimension;
        public MSAASamples msaaSamples;
        public GraphicsFormat colorFormat;
        public bool enableRandomWrite;
        public bool clearBuffer;
        public Color clearColor;
        public string name;
    }

    public struct RenderTargetInfo
    {
        public int width;
        public int height;
        public int volumeDepth;
        public int msaaSamples;
        public GraphicsFormat format;
        public bool bindMS;
    }

    public struct ImportResourceParams
    {
        public bool clearOnFirstUse;
        public Color clearColor;
        public bool discardOnLastUse;
    }

    internal sealed class GraphTexture
    {
        public TextureDesc desc;
        public RenderTargetInfo info;
        public RTHandle handle;
    }

    public struct TextureHandle
    {
        internal readonly GraphTexture resource;

        internal TextureHandle(GraphTexture resource)
        {
            this.resource = resource;
        }

        public static TextureHandle nullHandle => default;

        public bool IsValid()
        {
            return resource != null;
        }

        public static implicit operator RTHandle(TextureHandle texture)
        {
            return texture.resource?.handle;
        }
    }

    public struct BufferHandle
    {
        internal readonly GraphicsBuffer buffer;

        internal BufferHandle(GraphicsBuffer buffer)
        {
            this.buffer = buffer;
        }

        public static BufferHandle nullHandle => default;

        public bool IsValid()
        {
            return buffer != null;
        }

        public static implicit operator GraphicsBuffer(BufferHandle handle)
        {
            return handle.buffer;
        }
    }
}
