// Stand-in for Photon's Hashtable (ExitGames.Client.Photon), the type of room and player properties.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
    }
}
