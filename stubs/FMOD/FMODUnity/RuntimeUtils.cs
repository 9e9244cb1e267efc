// Stand-in for FMOD for Unity's RuntimeUtils (FMODUnity): Unity vectors and transforms to FMOD 3D attributes.
using FMOD;
using UnityEngine;

namespace FMODUnity
{
    public static class RuntimeUtils
    {
        public static VECTOR ToFMODVector(this Vector3 vec)
        {
            return new VECTOR { x = vec.x, y = vec.y, z = vec.z };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Vector3 pos)
        {
            return new ATTRIBUTES_3D
            {
                position = pos.ToFMODVector(),
                forward = new VECTOR { z = 1f },
                up = new VECTOR { y = 1f }
            };
        }

        public static ATTRIBUTES_3D To3DAttributes(this Transform transform)
        {
            return new ATTRIBUTES_3D
            {
                position = transform.position.ToFMODVector(),
                forward = transform.forward.ToFMODVector(),
                up = transform.up.ToFMODVector()
            };
        }
    }
}
