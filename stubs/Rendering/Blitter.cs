// Stand-in for the render pipeline's Blitter (UnityEngine.Rendering): records the blit on the command buffer and draws nothing.
namespace UnityEngine.Rendering
{
    public static class Blitter
    {
        public static void BlitTexture(RasterCommandBuffer cmd, RTHandle source, Vector4 scaleBias, float mipLevel, bool bilinear)
        {
            cmd.Record();
        }
    }
}
