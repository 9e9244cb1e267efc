namespace ZALVIFEN
{
    // The groups in which the npc manager queues npcs for shared actions.
    public static class NpcActionQueue
    {
        /// <summary>
        /// Only one group exists, so every goblin queued here shares it.
        /// </summary>
        public enum GoblinQueueGroup
        {
            // Goblins not yet told of a shared action (robbing, surrounding): every registered goblin.
            NoGoblinsInformed
        }
    }
}
