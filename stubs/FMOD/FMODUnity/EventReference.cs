// Stand-in for FMOD for Unity's EventReference (FMODUnity): names an event by GUID and path.
using System;
using FMOD.Studio;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;
        public string Path;

        public bool IsNull => Guid.IsNull && string.IsNullOrEmpty(Path);

        public static EventReference Find(string path)
        {
            return new EventReference
            {
                Path = path,
                Guid = StudioState.GuidForPath(path)
            };
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
        }
    }
}
