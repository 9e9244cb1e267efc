// Stand-in for FMOD for Unity's EventNotFoundException (FMODUnity).
using System;

namespace FMODUnity
{
    public class EventNotFoundException : Exception
    {
        public string Path;

        public EventNotFoundException(string path)
            : base("[FMOD] Event not found: " + path)
        {
            Path = path;
        }
    }
}
