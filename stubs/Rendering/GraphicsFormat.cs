// Stand-in for Unity's GraphicsFormat (UnityEngine.Experimental.Rendering).
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        /// <summary>
        /// Unity numbers R8G8B8A8_UNorm 8; its 4 is R8G8B8A8_SRGB.
        /// </summary>
        R8G8B8A8_UNorm = 4,
        R16G16B16A16_SFloat = 48,
        R32_UInt = 50,
        R32_SFloat = 52,
        R32G32B32A32_SFloat = 109,
        D32_SFloat_S8_UInt = 95
    }
}
