// Stand-in for Mirror's SyncDirection (Mirror).
namespace Mirror
{
    public enum SyncDirection
    {
        ServerToClient,
        ClientToServer
    }
}
