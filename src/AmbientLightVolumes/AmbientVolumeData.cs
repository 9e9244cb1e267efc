/*
 * Holds one ambient light volume as plain sequential data for the compute shader. It carries a
 * world-to-local matrix, shape, strength, three ambient colours, a direction mask, signed distance
 * field bounds and parent links.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace AmbientLightVolumes
{
    // One volume as the ambient compute shader reads it (layout matches the shader's structured buffer).
    [StructLayout(LayoutKind.Sequential)]
    public struct AmbientVolumeData
    {
        public Matrix4x4 worldToLocal;
        public Vector3 position;
        public uint volumeType;
        public Vector3 size;
        public float strength;
        public Vector3 padding;
        public float softness;
        public Color skyColor;
        public Color equatorColor;
        public Color groundColor;
        public Vector3 direction;
        public float directionalMask;
        public Vector3 sdfBoundsMin;
        public int sdfTextureIndex;
        public Vector3 sdfBoundsMax;
        public uint isSubtractive;
        public int parentIndex;
        public uint isContainerOnly;
        public Vector2 _paddingStruct;

        /// <summary>
        /// Marshal.SizeOf of the sequential layout is 224 bytes with no gaps. That is a 64-byte
        /// matrix followed by ten 16-byte groups: a Vector3 with one 4-byte scalar, a Color, or the
        /// last two scalars with the Vector2.
        /// </summary>
        public static int StructSize => Marshal.SizeOf<AmbientVolumeData>();

        // An empty slot: no size, no light, no parent.
        public static AmbientVolumeData CreateDummy()
        {
            // Fields left unset default to zero, so strength is 0 and all three colours are
            // transparent black. The two indices use -1 to mean none.
            return new AmbientVolumeData
            {
                worldToLocal = Matrix4x4.identity,
                size = Vector3.zero,
                sdfTextureIndex = -1,
                parentIndex = -1
            };
        }
    }
}
