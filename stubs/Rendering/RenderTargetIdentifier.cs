// Stand-in for Unity's RenderTargetIdentifier (UnityEngine.Rendering): names the texture a command targets.
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly Texture _texture;
        private readonly int _nameID;

        public RenderTargetIdentifier(Texture texture)
        {
            _texture = texture;
            _nameID = -1;
        }

        public RenderTargetIdentifier(int nameID)
        {
            _texture = null;
            _nameID = nameID;
        }

        public static implicit operator RenderTargetIdentifier(Texture texture)
        {
            return new RenderTargetIdentifier(texture);
        }

        public static implicit operator RenderTargetIdentifier(int nameID)
        {
            return new RenderTargetIdentifier(nameID);
        }

        public static implicit operator RenderTargetIdentifier(RTHandle handle)
        {
            return handle?.rt != null ? new RenderTargetIdentifier(handle.rt) : new RenderTargetIdentifier(-1);
        }

        public static implicit operator RenderTargetIdentifier(TextureHandle handle)
        {
            return (RTHandle)handle;
        }

        public override string ToString()
        {
            return _texture != null ? _texture.name : "nameID " + _nameID;
        }
    }
}
