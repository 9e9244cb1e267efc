namespace DungeonGeneration
{
    /// <summary>
    /// Holds what the generator's debug drawing reads: the attempt's state and its dungeon set.
    /// </summary>
    public class DungeonDebugVisualizer
    {
        public DungeonState State { get; }
        public DungeonSet Settings { get; }

        /// <summary>
        /// Holds the references as given. RunGenerator makes a new one for every attempt.
        /// </summary>
        public DungeonDebugVisualizer(DungeonState state, DungeonSet settings)
        {
            State = state;
            Settings = settings;
        }
    }
}
