/*
 * Keeps one UIStatusElement on screen for each active Status object, matched by reference.
 * SetStatus either refreshes a matching element or spawns a new one, RemoveStatus destroys the
 * match, and Update refreshes every element's time and progress each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public class UIStatus : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Transform statusContainer = null;
        [SerializeField] private GameObject statusElementPrefab = null;

        private List<UIStatusElement> _statusElements = new List<UIStatusElement>();

        private void Awake()
        {
            _statusElements = new List<UIStatusElement>();
        }

        private void Update()
        {
            // Update remaining time for active status elements
            for (int i = 0; i < _statusElements.Count; i++)
            {
                _statusElements[i].UpdateTimeRemaining();
            }
        }

        /// <summary>
        /// The match uses reference identity, so a distinct but equal Status gets its own element.
        /// Setting an existing status again re-runs Initialize, which restarts its fade-in.
        /// </summary>
        public void SetStatus(Status status)
        {
            int index = _statusElements.FindIndex(x => ReferenceEquals(x.StatusInstance, status));
            if (index != -1)
            {
                _statusElements[index].Initialize(status);
            }
            else
            {
                SpawnStatusElement(status);
            }
        }

        /// <summary>
        /// A status with no element is ignored. The element is destroyed and then removed from the
        /// list at the same index.
        /// </summary>
        public void RemoveStatus(Status status)
        {
            int index = _statusElements.FindIndex(x => ReferenceEquals(x.StatusInstance, status));
            if (index != -1)
            {
                DespawnStatusElement(_statusElements[index]);
                _statusElements.RemoveAt(index);
            }
        }

        private void SpawnStatusElement(Status status)
        {
            // The prefab root must carry a UIStatusElement, or GetComponent returns null and
            // Initialize throws.
            UIStatusElement statusElement = Instantiate(statusElementPrefab, statusContainer).GetComponent<UIStatusElement>();
            statusElement.Initialize(status);
            _statusElements.Add(statusElement);
        }

        private void DespawnStatusElement(UIStatusElement statusElement)
        {
            Destroy(statusElement.gameObject);
        }
    }
}
