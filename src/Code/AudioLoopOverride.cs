using UnityEngine;

namespace ZALVIFEN
{
    public class AudioLoopOverride { }
}
