// Stand-in for URP's frame data: UniversalCameraData, UniversalResourceData and RenderingData (UnityEngine.Rendering.Universal).
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Rendering.Universal
{
    public class UniversalCameraData : ContextItem
    {
        public Camera camera;
        public CameraType cameraType;
        public RenderTextureDescriptor cameraTargetDescriptor;

        public override void Reset()
        {
            camera = null;
            cameraType = CameraType.Game;
            cameraTargetDescriptor = default;
        }
    }

    public class UniversalResourceData : ContextItem
    {
        /// <summary>
        /// Settable here; URP derives it from the active target, camera color or back buffer.
        /// </summary>
        public TextureHandle activeColorTexture { get; set; }

        public bool isActiveTargetBackBuffer { get; set; }

        public override void Reset()
        {
            activeColorTexture = TextureHandle.nullHandle;
            isActiveTargetBackBuffer = false;
        }
    }

    public struct RenderingData
    {
    }
}
