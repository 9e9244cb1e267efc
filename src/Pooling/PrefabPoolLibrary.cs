/*
 * Asset that lists prefabs to pool and how many inactive instances to create for each up front;
 * PrefabPool.Initialize reads these entries, skipping nulls and repeated prefabs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pooling
{
    [CreateAssetMenu(menuName = "YAP/Prefab Pool Library", fileName = "PrefabPoolLibrary")]
    public class PrefabPoolLibrary : ScriptableObject
    {
        [Serializable]
        public class PooledPrefab
        {
            public GameObject prefab;
            [Min(0)] public int prewarmCount = 4;
        }

        [SerializeField] private List<PooledPrefab> pooledPrefabs = new List<PooledPrefab>();

        public List<PooledPrefab> PooledPrefabs => pooledPrefabs;
    }
}
