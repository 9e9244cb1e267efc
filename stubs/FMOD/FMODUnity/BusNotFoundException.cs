// Stand-in for FMOD for Unity's BusNotFoundException (FMODUnity).
using System;

namespace FMODUnity
{
    public class BusNotFoundException : Exception
    {
        public string BusPath;

        public BusNotFoundException(string busPath)
            : base("[FMOD] Bus not found: " + busPath)
        {
            BusPath = busPath;
        }
    }
}
