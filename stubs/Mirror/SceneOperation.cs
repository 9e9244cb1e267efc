// Stand-in for Mirror's SceneOperation (Mirror).
namespace Mirror
{
    public enum SceneOperation : byte
    {
        Normal,
        LoadAdditive,
        UnloadAdditive
    }
}
