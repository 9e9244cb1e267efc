// Stand-in for Unity's Shadow and Outline mesh effects (UnityEngine.UI, Unity UI package): nothing is drawn, so they only switch on and off.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public abstract class BaseMeshEffect : UIBehaviour
    {
    }

    public class Shadow : BaseMeshEffect
    {
    }

    public class Outline : Shadow
    {
    }
}
