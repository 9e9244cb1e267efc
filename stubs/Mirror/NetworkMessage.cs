// Stand-in for Mirror's NetworkMessage (Mirror): the marker interface of message structs.
namespace Mirror
{
    public interface NetworkMessage
    {
    }
}
