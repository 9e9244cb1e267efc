// Stand-in for Unity's NavMeshData (UnityEngine.AI).
namespace UnityEngine.AI
{
    /// <summary>
    /// Unlike Unity's NavMeshData, this holds no baked navigation data, only an agent type ID.
    /// </summary>
    public sealed class NavMeshData : Object
    {
        public NavMeshData()
        {
        }

        public NavMeshData(int agentTypeID)
        {
            this.agentTypeID = agentTypeID;
        }

        internal int agentTypeID { get; }
    }
}
