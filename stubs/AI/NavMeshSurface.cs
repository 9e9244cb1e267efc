// Stand-in for the AI Navigation package's NavMeshSurface (Unity.AI.Navigation). The straight-line NavMesh needs no bake, so building only makes sure the data exists.
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public class NavMeshSurface : MonoBehaviour
    {
        [SerializeField]
        private int m_AgentTypeID;

        [SerializeField]
        private NavMeshData m_NavMeshData;

        public int agentTypeID
        {
            get { return m_AgentTypeID; }
            set { m_AgentTypeID = value; }
        }

        public NavMeshData navMeshData
        {
            get { return m_NavMeshData; }
            set { m_NavMeshData = value; }
        }

        public void AddData()
        {
        }

        public void RemoveData()
        {
        }

        public void BuildNavMesh()
        {
            if (m_NavMeshData == null)
            {
                m_NavMeshData = new NavMeshData(m_AgentTypeID) { name = gameObject.name };
            }
        }

        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            return CompletedOperation.Create();
        }
    }
}
