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

        public string name { get; }

        public RenderTexture rt => _texture as RenderTexture;

        internal Texture texture => _texture;

        public void Release()
        {
            _texture = null;
        }
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(Texture texture)
        {
            return new RTHandle(texture, null);
        }
    }
}
