using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ProxyCulling
{
    /// <summary>
    /// Static collection manager for ProxyCullable objects.
    /// Handles registration, lifecycle, and provides change detection.
    /// </summary>
    public static class ProxyCullingCollection
    {
        // Static collection
        private static readonly List<ProxyCullable> s_ProxyList = new List<ProxyCullable>();

        /// <summary>
        /// Mirrors s_ProxyList so duplicate checks are O(1). Add, Remove and Clear always change
        /// both together, and any new mutation must do the same.
        /// </summary>
        private static readonly HashSet<ProxyCullable> s_ProxySet = new HashSet<ProxyCullable>();

        // Change detection
        private static bool s_IsDirty = true;
        /// <summary>
        /// List count at the last MarkClean. A change in count still reports a needed update even
        /// if nobody called MarkDirty.
        /// </summary>
        private static int s_LastProcessedCount = 0;

        // Read-only access for culling system
        public static IReadOnlyList<ProxyCullable> Proxies => s_ProxyList;
        public static int Count => s_ProxyList.Count;
        public static bool IsDirty => s_IsDirty;

        // Static constructor - runs when class is first used
        static ProxyCullingCollection()
        {
            // Subscribe to scene loading events
            SceneManager.sceneLoaded += OnRuntimeSceneLoaded;
        }
        

        /// <summary>
        /// Only full scene loads rebuild the list; additive loads keep it. The handler is
        /// subscribed in the static constructor, so loads that happen before the class is first
        /// used are not seen.
        /// </summary>
        private static void OnRuntimeSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                ClearAndRepopulate();
            }
        }

        public static bool Add(ProxyCullable proxy)
        {
            if (proxy == null) return false;

            // HashSet.Add returns false for a duplicate, so each proxy is listed once and adding
            // it again returns false.
            if (s_ProxySet.Add(proxy))
            {
                s_ProxyList.Add(proxy);
                MarkDirty();
                return true;
            }

            return false;
        }

        public static bool Remove(ProxyCullable proxy)
        {
            if (proxy == null) return false;

            if (s_ProxySet.Remove(proxy))
            {
                // List.Remove is linear; checking the set first skips the scan for proxies that
                // are not listed.
                s_ProxyList.Remove(proxy);
                MarkDirty();
                return true;
            }

            return false;
        }

        public static void Clear()
        {
            s_ProxyList.Clear();
            s_ProxySet.Clear();
            MarkDirty();
        }

        // Clear and repopulate for scene changes
        private static void ClearAndRepopulate()
        {
            Clear();

            // Find all existing ProxyCullables in the scene
            ProxyCullable[] existingCullables = Object.FindObjectsByType<ProxyCullable>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var cullable in existingCullables)
            {
                // The search includes inactive objects, so only active and enabled ones are added
                // back.
                if (cullable.isActiveAndEnabled)
                {
                    Add(cullable);
                }
            }

            MarkDirty(); // Repopulated collection needs a GPU update
        }

        public static void MarkDirty()
        {
            s_IsDirty = true;
        }

        public static void MarkClean()
        {
            s_IsDirty = false;
            // Keeps NeedsGPUUpdate false until the count changes or MarkDirty is called.
            s_LastProcessedCount = s_ProxyList.Count;
        }

        // Check if GPU update is needed
        public static bool NeedsGPUUpdate()
        {
            return s_IsDirty || s_LastProcessedCount != s_ProxyList.Count;
        }
    }
}
