using UnityEngine;

namespace ZALVIFEN
{
    public class MaterialOverride { }
}
