// Stand-in for the render pipeline's RTHandle and RTHandles (UnityEngine.Rendering): a handle that keeps its texture.
namespace UnityEngine.Rendering
{
    public class RTHandle
    {
        private Texture _texture;

        internal RTHandle(Texture texture, string name)
        {
            _texture = texture;
            this.name = name ?? texture?.name;
        }

        public string name { get; private set; }

        public Texture externalTexture => _texture is RenderTexture ? null : _texture;

        public RenderTexture rt => _texture as RenderTexture;

        public void Release()
        {
            _texture = null;
        }

        public static implicit operator Texture(RTHandle handle)
        {
            return handle?._texture;
        }
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Texture texture)
        {
            return new RTHandle(texture, null);
        }

        public static void Release(RTHandle handle)
        {
            handle?.Release();
        }
    }
}
