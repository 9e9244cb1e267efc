using UnityEngine;

namespace ZALVIFEN
{
    public class EmissionOverlayOverride { }
}
