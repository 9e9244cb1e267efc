namespace Host
{
    public static class GameScene
    {
        public static void Create()
        {
        }
    }
}
