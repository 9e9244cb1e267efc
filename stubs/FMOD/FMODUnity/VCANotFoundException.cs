// Stand-in for FMOD for Unity's VCANotFoundException (FMODUnity).
using System;

namespace FMODUnity
{
    public class VCANotFoundException : Exception
    {
        public string VCAPath;

        public VCANotFoundException(string vcaPath)
            : base("[FMOD] VCA not found: " + vcaPath)
        {
            VCAPath = vcaPath;
        }
    }
}
