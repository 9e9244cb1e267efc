// Stand-in for Unity's RenderTargetIdentifier (UnityEngine.Rendering): names the texture a command targets.
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly Texture _texture;

        public RenderTargetIdentifier(Texture texture)
        {
            _texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(Texture texture)
        {
            return new RenderTargetIdentifier(texture);
        }

        public static implicit operator RenderTargetIdentifier(RTHandle handle)
        {
            return new RenderTargetIdentifier(handle?.texture);
        }

        public static implicit operator RenderTargetIdentifier(TextureHandle handle)
        {
            return (RTHandle)handle;
        }

        public override string ToString()
        {
            return _texture != null ? _texture.name : "(no texture)";
        }
    }
}
