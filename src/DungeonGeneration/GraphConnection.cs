/*
 * Joins two graph nodes through one door and records whether it can be passed, whether it needs a
 * key and from which side.
 */
using ZALVIFEN;

namespace DungeonGeneration
{
    /// <summary>
    /// A doorway between two spawned rooms.
    /// </summary>
    public class GraphConnection
    {
        public GraphNode a;
        public GraphNode b;
        public bool open = true;
        public bool needsKey;
        public ApproachSide approachSide = ApproachSide.Both;
        public Door doorRef;

        /// <summary>
        /// Given a, this returns b; given any other node, it returns a.
        /// </summary>
        public GraphNode Other(GraphNode node)
        {
            return node == a ? b : a;
        }
    }
}
