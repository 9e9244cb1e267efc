/*
 * Wraps a Unity CullingGroup around a list of ICullable objects and keeps three structures in
 * step: cullables, the bounding sphere array the group reads, and cullableMap, which maps each
 * cullable to its shared index. Setup builds all three and the group, then pushes a starting state
 * to every cullable. After that, the group's onStateChanged callback forwards visibility and
 * distance-band changes to the cullable at the reported index. UpdateBoundingSpheres must be
 * called regularly to move spheres after their transforms move and to drop entries whose transform
 * is gone. AddCullable and RemoveCullable change membership after Setup, and Dispose releases the
 * group and empties the lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    public class CustomCulling : IDisposable
    {
        private CullingGroup cullingGroup;
        /// <summary>
        /// Shared by reference with the CullingGroup through SetBoundingSpheres, so writing a
        /// sphere here is what the group culls. Only indices below sphereCount are active.
        /// Array.Resize produces a new array, so any replacement has to be handed to the group
        /// again.
        /// </summary>
        private BoundingSphere[] boundingSpheresArray = null; // Managed manually, no longer directly from CullingGroup
        private int sphereCount = 0; // Tracks active spheres in boundingSpheresArray
        private List<ICullable> cullables; // Abstract list
        /// <summary>
        /// Holds each cullable's index into cullables and boundingSpheresArray. Every
        /// swap-with-last removal must rewrite the entry of the item that was moved.
        /// </summary>
        private Dictionary<ICullable, int> cullableMap; // For O(1) removal lookup
        private Camera targetCamera;
        private float[] cullingDistances;

        // For debugging/logging
        private string cullingGroupName;
        /// <summary>
        /// Kept as a field and cleared on each use, so UpdateBoundingSpheres does not build a new
        /// list on every call.
        /// </summary>
        private readonly List<int> tempToRemove = new List<int>();
        /// <summary>
        /// Index where the next UpdateBoundingSpheres window starts; it is kept below sphereCount
        /// by wrapping modulo the count.
        /// </summary>
        private int _cursorPhase = 0;

        // Public getter for the managed list of cullables
        public IEnumerable<ICullable> ManagedCullables
        {
            get { return cullables ?? Enumerable.Empty<ICullable>(); }
        }

        /// <summary>
        /// Returns 0 when no distances were given, which is also the case where Setup declines to
        /// build a group.
        /// </summary>
        public int GetNumberOfDistanceBands()
        {
            return cullingDistances?.Length ?? 0;
        }

        public CustomCulling(Camera camera, float[] cullingDistances, string groupName = "CullGroup")
        {
            this.targetCamera = camera;
            // Sorted ascending into a new array, so band 0 is always the nearest distance and the
            // caller's array keeps its order. A null input stays null.
            this.cullingDistances = cullingDistances?.OrderBy(d => d).ToArray();
            this.cullingGroupName = groupName;

            if (this.cullingDistances == null || this.cullingDistances.Length == 0)
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): No culling distances provided. Culling may not work as expected.");
            }
        }

        public void Setup(IList<ICullable> cullableObjects)
        {
            // Dispose also nulls cullables and cullableMap, so after either early return below,
            // every method that checks those fields stays inactive until a later Setup succeeds.
            Dispose(); // Clean up previous CullingGroup

            if (targetCamera == null)
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): Setup skipped. Target camera is null.");
                return;
            }

            if (cullingDistances == null || cullingDistances.Length == 0)
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): Setup skipped. Culling distances are not configured.");
                this.cullables = null;
                this.boundingSpheresArray = null;
                this.sphereCount = 0;
                return;
            }

            this.cullables = new List<ICullable>();
            // Starts with room for 128 spheres and doubles when full; for example, the 129th valid
            // cullable grows the array to 256.
            this.boundingSpheresArray = new BoundingSphere[128];
            this.sphereCount = 0;
            this.cullableMap = new Dictionary<ICullable, int>();

            if (cullableObjects != null)
            {
                for (int i = 0; i < cullableObjects.Count; i++)
                {
                    ICullable cullable = cullableObjects[i];
                    // Invalid entries are skipped rather than stored, so indices in the three
                    // structures count only valid cullables. Those indices can differ from
                    // positions in cullableObjects.
                    if (cullable != null && cullable.Transform != null)
                    {
                        if (sphereCount >= boundingSpheresArray.Length)
                        {
                            Array.Resize(ref boundingSpheresArray, sphereCount * 2);
                        }
                        this.cullables.Add(cullable);
                        boundingSpheresArray[sphereCount] = new BoundingSphere(cullable.Transform.position, cullable.GetRadius());
                        this.cullableMap[cullable] = sphereCount;
                        sphereCount++;
                    }
                    else
                    {
                        Debug.LogWarning($"CustomCulling ({cullingGroupName}): Cullable object at index {i} is null or has a null Transform. Skipping.");
                    }
                }
            }

            cullingGroup = new CullingGroup
            {
                targetCamera = this.targetCamera
            };
            // Provide the entire (possibly over-sized) array; portion [0,sphereCount) is what matters
            cullingGroup.SetBoundingSpheres(boundingSpheresArray);
            cullingGroup.SetBoundingSphereCount(sphereCount);
            // Distance bands are measured from the camera's transform, so the bands follow the
            // camera as it moves.
            cullingGroup.SetDistanceReferencePoint(targetCamera.transform);
            cullingGroup.SetBoundingDistances(cullingDistances);
            // The group reports changes only, which is why InitializeAllCullingStates runs right
            // after to give each cullable its starting state.
            cullingGroup.onStateChanged = OnCullingStateChanged;

            InitializeAllCullingStates();
        }

        /// <summary>
        /// Updates each bounding sphere's transform only for objects that have moved.
        /// Uses Transform.hasChanged to minimize work, and rebuilds when dirty.
        /// </summary>
        public void UpdateBoundingSpheres()
        {
            if (cullingGroup == null || cullables == null || boundingSpheresArray == null || sphereCount == 0)
            {
                return;
            }

            tempToRemove.Clear();

            int count = sphereCount;
            // Each call inspects about half the spheres. With 5 spheres the stride is 3, so one
            // call visits 0, 1, 2 and the next visits 3, 4, 0; with 1 sphere the stride is 1. The
            // stride never exceeds the count, so no index is visited twice in a call and
            // tempToRemove gets no duplicates.
            int stride = Mathf.Max(1, (count + 1) / 2); // process ~half per frame, always progresses when small
            int start = _cursorPhase;
            int end = start + stride; // we'll wrap by modulo inside the loop

            for (int offset = start; offset < end; offset++)
            {
                int i = offset % count;
                var cullable = cullables[i];
                var t = cullable?.Transform;
                if (t == null)
                {
                    // Mark for removal to keep arrays compact
                    tempToRemove.Add(i);
                    continue;
                }

                // Transforms outside this call's window keep their hasChanged flag, so a move is
                // picked up when the window reaches them. Only the position is refreshed; the
                // radius stays as it was when the sphere was added.
                if (!t.hasChanged)
                    continue;

                // BoundingSphere is a struct, so it is copied out, changed, and written back into
                // the shared array.
                var sphere = boundingSpheresArray[i];
                sphere.position = t.position;
                boundingSpheresArray[i] = sphere;
                // Clearing the flag means this sphere is rewritten only after another move. Any
                // other code that reads or clears hasChanged on this transform shares the same
                // flag.
                t.hasChanged = false;
            }

            // Purge any null transforms after inspection
            if (tempToRemove.Count > 0)
            {
                tempToRemove.Sort();

                // Remove from highest index to lowest to avoid shifting issues
                for (int k = tempToRemove.Count - 1; k >= 0; k--)
                {
                    // Example: with 5 spheres and pending indices 1 and 4, index 4 is the last and
                    // is simply dropped, then index 3 is moved into 1. Going downward means every
                    // larger pending index is already gone, so the element swapped in is never one
                    // still waiting for removal.
                    int index = tempToRemove[k];
                    int lastIndex = sphereCount - 1;
                    var removedCullable = cullables[index];
                    if (removedCullable != null && cullableMap != null)
                    {
                        cullableMap.Remove(removedCullable);
                    }

                    // Swap-with-last removal from arrays
                    if (index < lastIndex)
                    {
                        cullables[index] = cullables[lastIndex];
                        boundingSpheresArray[index] = boundingSpheresArray[lastIndex];
                        if (cullableMap != null)
                        {
                            // Only the moved item's map entry is rewritten; the removed item's
                            // entry was dropped above.
                            cullableMap[cullables[index]] = index;
                        }
                    }

                    // Removing the last list element shifts nothing. boundingSpheresArray keeps
                    // its length, and its slots past sphereCount are simply ignored.
                    cullables.RemoveAt(lastIndex);
                    sphereCount--;
                }

                // Update active count and rebuild
                cullingGroup.SetBoundingSphereCount(sphereCount);
                if (sphereCount > 0)
                    _cursorPhase %= sphereCount;
                else
                    _cursorPhase = 0;
            }

            tempToRemove.Clear();

            // Advance to next phase for next frame
            if (sphereCount > 0)
            {
                // The next call resumes right after this call's window, wrapped by the count,
                // which may now be smaller.
                _cursorPhase = (start + stride) % sphereCount;
            }
        }

        public void InitializeAllCullingStates()
        {
            // Returns quietly until a Setup has succeeded.
            if (cullingGroup == null || cullables == null || targetCamera == null || cullingDistances == null || cullingDistances.Length == 0)
            {
                return;
            }

            for (int i = 0; i < sphereCount; i++)
            {
                if (cullables[i] != null)
                {
                    bool isVisible = cullingGroup.IsVisible(i);
                    // If visible, get its actual band distance. If not visible, assume it's beyond all defined bands.
                    int currentBand = isVisible ? cullingGroup.GetDistance(i) : cullingDistances.Length;
                    // The last argument is the band count. An invisible object receives a band
                    // equal to it; for example, with three distances it gets band 3 and a count of
                    // 3.
                    cullables[i].SetCullingState(targetCamera, isVisible, currentBand, cullingDistances.Length);
                }
            }
        }

        private void OnCullingStateChanged(CullingGroupEvent evt)
        {
            int index = evt.index;
            // Ignores events for slots at or past sphereCount.
            if (index < 0 || index >= sphereCount) return;

            var target = cullables[index];
            if (target != null)
            {
                int currentBand = evt.isVisible ? evt.currentDistance : cullingDistances.Length;
                target.SetCullingState(targetCamera, evt.isVisible, currentBand, cullingDistances.Length);
            }
        }

        public void DrawGizmos(string groupNameSuffix = "")
        {
            if (targetCamera == null || cullingDistances == null || cullingDistances.Length == 0)
            {
                return;
            }

            Vector3 cameraPosition = targetCamera.transform.position;
            Color baseColor = Color.yellow;

            for (int i = 0; i < cullingDistances.Length; i++)
            {
                // Each ring is dimmer than the one before: with 3 distances, yellow is scaled by
                // 1, 0.83 and 0.67. The multiplication scales alpha too.
                Gizmos.color = baseColor * (1.0f - ((float)i / cullingDistances.Length) * 0.5f);
                Gizmos.DrawWireSphere(cameraPosition, cullingDistances[i]);
            }

            if (cullingGroup != null && boundingSpheresArray != null && sphereCount > 0)
            {
                for (int i = 0; i < sphereCount; i++)
                {
                    if (i < cullables.Count && cullables[i] != null && cullables[i].Transform != null)
                    {
                        // Outside play mode, visibility is not queried and every sphere is drawn
                        // as unseen.
                        bool visible = Application.isPlaying ? cullingGroup.IsVisible(i) : false;
                        Gizmos.color = visible ? Color.green : new Color(1, 1, 1, 0.1f);
                        Gizmos.DrawWireSphere(boundingSpheresArray[i].position, boundingSpheresArray[i].radius);
                    }
                }
            }
            else
            {
                // Without a built group, only the outermost distance is drawn again in gray, over
                // the rings already drawn.
                Gizmos.color = Color.gray;
                // Ensure cullingDistances is not empty before accessing last element
                if (cullingDistances.Length > 0)
                    Gizmos.DrawWireSphere(targetCamera.transform.position, cullingDistances[cullingDistances.Length - 1]);
            }
        }

        public void DebugLogVisibleCullables(string groupNameSuffix = "")
        {
            if (cullingGroup == null || cullables == null)
            {
                Debug.Log($"CustomCulling ({cullingGroupName} {groupNameSuffix}): Not initialized or no cullables.");
                return;
            }

            // The buffer is sized to the active count, the most QueryIndices can return when
            // starting from index 0.
            int[] visibleIndices = new int[sphereCount];
            int visibleCount = cullingGroup.QueryIndices(true, visibleIndices, 0);

            Debug.Log($"CustomCulling ({cullingGroupName} {groupNameSuffix}) - Visible: {visibleCount}/{sphereCount}");

            for (int i = 0; i < visibleCount; i++)
            {
                int actualIndex = visibleIndices[i];
                if (actualIndex >= 0 && actualIndex < sphereCount && cullables[actualIndex] != null)
                {
                    ICullable cullable = cullables[actualIndex];
                    Debug.Log($"  Visible Index: {actualIndex}, Type: {cullable.GetType().Name}, Name: {cullable.Transform?.name ?? "N/A"}");
                }
            }
        }

        public void Dispose()
        {
            if (cullingGroup != null)
            {
                // The callback is detached before the group is disposed, so it no longer points at
                // this instance when the lists below are cleared.
                cullingGroup.onStateChanged = null;
                cullingGroup.Dispose();
                cullingGroup = null;
            }
            cullableMap?.Clear();
            cullableMap = null;
            cullables?.Clear();
            cullables = null;
        }

        /// <summary>
        /// Adds a new object to be managed by the CullingGroup.
        /// Appends to the end of internal arrays and refreshes culling state.
        /// </summary>
        public bool AddCullable(ICullable item)
        {
            if (cullingGroup == null || targetCamera == null || item == null || item.Transform == null ||
                cullables == null || boundingSpheresArray == null || cullableMap == null)
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): AddCullable failed due to null references or invalid item.");
                return false;
            }

            if (cullableMap.ContainsKey(item))
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): Item is already registered.");
                return false;
            }

            // Array.Resize returns a new array, so it is handed to the group again; otherwise the
            // group would keep reading the old one.
            if (sphereCount >= boundingSpheresArray.Length)
            {
                Array.Resize(ref boundingSpheresArray, sphereCount * 2);
                cullingGroup.SetBoundingSpheres(boundingSpheresArray);
            }

            int newIndex = this.sphereCount;
            cullables.Add(item);
            boundingSpheresArray[this.sphereCount] = new BoundingSphere(item.Transform.position, item.GetRadius());
            cullableMap[item] = newIndex;
            this.sphereCount++;
            // The count is raised before querying, so IsVisible and GetDistance are asked about an
            // active index. The starting state is pushed at once instead of waiting for a change
            // event.
            cullingGroup.SetBoundingSphereCount(this.sphereCount);

            bool isVisible = cullingGroup.IsVisible(newIndex);
            int currentBand = isVisible ? cullingGroup.GetDistance(newIndex) : cullingDistances.Length;
            item.SetCullingState(targetCamera, isVisible, currentBand, cullingDistances.Length);
            return true;
        }

        /// <summary>
        /// Removes an object from being managed and updates internal lists.
        /// Uses swap-with-last to keep arrays compact.
        /// </summary>
        public bool RemoveCullable(ICullable item)
        {
            if (cullingGroup == null || item == null || cullables == null || boundingSpheresArray == null || cullableMap == null || sphereCount == 0)
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): RemoveCullable failed due to null references or empty list.");
                return false;
            }

            if (!cullableMap.TryGetValue(item, out var index))
            {
                Debug.LogWarning($"CustomCulling ({cullingGroupName}): Item to remove not found in the map.");
                return false;
            }

            // EraseSwapBack has the group move its final sphere onto the erased one. The lines
            // below repeat the same swap in cullables, the array and the map so indices stay
            // aligned.
            cullingGroup.EraseSwapBack(index);

            int lastIndex = sphereCount - 1;
            var movedCullable = cullables[lastIndex];
            // Move last to removed index in managed lists
            cullables[index] = movedCullable;
            boundingSpheresArray[index] = boundingSpheresArray[lastIndex];
            // When the removed item is itself the last one, movedCullable is the item. Because
            // Remove runs after this assignment, its entry still ends up deleted; for example,
            // removing index 2 of 3 writes map[item]=2, truncates, then removes item.
            cullableMap[movedCullable] = index;

            // Truncate last
            cullables.RemoveAt(lastIndex);
            this.sphereCount--;
            cullableMap.Remove(item);
            return true;
        }
    }
}
