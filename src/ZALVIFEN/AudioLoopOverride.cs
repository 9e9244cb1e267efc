using FMODUnity;
using UnityEngine;

namespace ZALVIFEN
{
    // A sound a tag loops on a tagged object, with the child object playing it while the tag stays.
    public class AudioLoopOverride
    {
        public readonly GameplayTag tag;
        public readonly EventReference loopEvent;
        public readonly float volume;
        public readonly int priority;
        public GameObject audioChild;
        public AudioPlayFmod audioPlayFmod;

        public AudioLoopOverride(GameplayTag tag, EventReference loopEvent, float volume)
        {
            this.tag = tag;
            this.loopEvent = loopEvent;
            this.volume = volume;
            // A null tag gives priority 0; the tag's priority is read once here, so later changes
            // to it are not reflected.
            priority = tag != null ? tag.Priority : 0;
        }
    }
}
