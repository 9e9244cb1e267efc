/*
 * Rebuilds the resolution list from the display on every call, with duplicate sizes removed and
 * entries sorted by width then height. The settings UI works in indices into that list: the
 * strings for a dropdown, the closest index for a given size, and SetResolution by index. Both
 * setters raise OnScreenStateChanged after the change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public static class ScreenUtility
    {
        /// <summary>
        /// Raised after SetResolution or SetFullscreenMode, not when the window is resized in other
        /// ways.
        /// </summary>
        public static event Action OnScreenStateChanged;

        // Distinct sizes the display offers, smallest first; the current window size when it reports none.
        private static List<Vector2Int> GetSupportedResolutions()
        {
            List<Vector2Int> sizes = new List<Vector2Int>();
            foreach (Resolution resolution in Screen.resolutions)
            {
                Vector2Int size = new Vector2Int(resolution.width, resolution.height);
                // Screen.resolutions can list one size at several refresh rates; the Contains
                // check keeps a single entry per size.
                if (!sizes.Contains(size))
                {
                    sizes.Add(size);
                }
            }

            if (sizes.Count == 0)
            {
                sizes.Add(GetWindowSize());
            }

            // Example: 1920x1080, 1280x720 and 1920x1200 sort to 1280x720, 1920x1080, 1920x1200.
            sizes.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            return sizes;
        }

        public static List<string> GetSupportedResolutionStrings()
        {
            List<string> options = new List<string>();
            foreach (Vector2Int size in GetSupportedResolutions())
            {
                options.Add($"{size.x} x {size.y}");
            }

            return options;
        }

        public static Vector2Int GetWindowSize()
        {
            return new Vector2Int(Screen.width, Screen.height);
        }

        /// <summary>
        /// Picks the index with the smallest |dx| + |dy|, and on ties keeps the earlier, smaller
        /// size. For 1366x768 against 1280x720 (86 + 48 = 134) and 1920x1080 (554 + 312 = 866), it
        /// picks 1280x720. The list always holds at least one size, so 0 is a valid fallback.
        /// </summary>
        public static int FindSupportedResolutionMatch(Vector2Int size)
        {
            List<Vector2Int> sizes = GetSupportedResolutions();
            int best = 0;
            long bestDifference = long.MaxValue;
            for (int i = 0; i < sizes.Count; i++)
            {
                // The arithmetic is done in long so subtracting and adding large sizes cannot
                // overflow int.
                long difference = Math.Abs((long)sizes[i].x - size.x) + Math.Abs((long)sizes[i].y - size.y);
                if (difference < bestDifference)
                {
                    best = i;
                    bestDifference = difference;
                }
            }

            return best;
        }

        public static void SetResolution(int index)
        {
            List<Vector2Int> sizes = GetSupportedResolutions();
            if (index < 0 || index >= sizes.Count)
            {
                Debug.LogWarning($"[ScreenUtility] Resolution index {index} is out of range");
                return;
            }

            // Keeps the current fullscreen mode. Listeners are invoked in the same call, so the
            // new size may not show in Screen.width and Screen.height yet.
            Screen.SetResolution(sizes[index].x, sizes[index].y, Screen.fullScreenMode);
            OnScreenStateChanged?.Invoke();
        }

        public static void SetFullscreenMode(FullScreenMode mode)
        {
            Screen.fullScreenMode = mode;
            OnScreenStateChanged?.Invoke();
        }
    }
}
