using Mirror;

namespace ZALVIFEN
{
    // A sprayed graffiti decal; parentedToProp is set when it was sprayed onto a networked prop and moves with it.
    public class GraffitiObject : NetworkBehaviour
    {
        [SyncVar] public bool parentedToProp;
    }
}
