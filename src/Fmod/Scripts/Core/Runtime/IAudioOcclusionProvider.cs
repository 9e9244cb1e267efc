using UnityEngine;

namespace ZALVIFEN
{
    public interface IAudioOcclusionProvider { }
}
