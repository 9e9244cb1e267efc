/*
 * Holds timed status effects on a pawn. Live Status objects sit in a local list and are ticked
 * every FixedUpdate and Update. The server mirrors each one into a synced list of library index,
 * time remaining and duration. Clients subscribe OnCurrentStatusChanged to that list and replay
 * its existing entries on start. Single-instance statuses are reactivated instead of duplicated.
 * Lookups by StatusSO match on its runtime type, not on the asset reference.
 */
using System;
using Mirror;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
    /// <summary>
    /// Replicated snapshot of one status; statusId is its index in the library's statusSoById
    /// array.
    /// </summary>
    public struct StatusSyncData : IEquatable<StatusSyncData>
    {
        public readonly int statusId;
        public readonly float timeRemaining;
        public readonly float duration;

        public StatusSyncData(int statusId, float timeRemaining, float duration)
        {
            this.statusId = statusId;
            this.timeRemaining = timeRemaining;
            this.duration = duration;
        }

        /// <summary>
        /// Uses exact float comparison, so any change in time remaining makes two entries unequal.
        /// </summary>
        public bool Equals(StatusSyncData other)
        {
            return statusId == other.statusId && 
                   timeRemaining == other.timeRemaining && 
                   duration == other.duration;
        }
    }
    
    public partial class PawnStatus : NetworkBehaviour
    {
        [Header("Required")]
        [SerializeField] private Pawn _pawn;
        [SerializeField] private StatusLibrarySO _statusLibrary;

        /// <summary>
        /// Live instances, kept on the server and on clients alike.
        /// </summary>
        private List<Status> _currentStatus = new();
        /// <summary>
        /// Written by the server and paired with _currentStatus entries through statusId.
        /// </summary>
        private readonly SyncList<StatusSyncData> _currentStatusSyncData = new ();

        public override void OnStartClient()
        {
            _currentStatusSyncData.Callback += OnCurrentStatusChanged;
            for (int i = 0; i < _currentStatusSyncData.Count; i++)
            {
                // Replays each entry as an add with a default old value, so statuses present
                // before this client started are built the same way as later additions.
                _currentStatusSyncData.Callback(SyncList<StatusSyncData>.Operation.OP_ADD, i, new (), _currentStatusSyncData[i]);
            }
        }

        public override void OnStopClient()
        {
            // On a host, OnStopServer already deactivates the same list, so this skip keeps
            // statuses from being deactivated twice.
            if (isClientOnly)
            {
                // Cleanup
                for (int i = 0; i < _currentStatus.Count; i++)
                {
                    _currentStatus[i].OnDeactivated();   
                } 
            }
        }

        public override void OnStopServer()
        {
            // Cleanup
            for (int i = 0; i < _currentStatus.Count; i++)
            {
                _currentStatus[i].OnDeactivated();   
            }
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < _currentStatus.Count; i++)
            {
                Status status = _currentStatus[i];
                if (status == null)
                {
                    // On the server a null entry goes through RemoveStatus, and i-- revisits the
                    // index that now holds the next element. Clients only skip it.
                    if (isServer)
                    {
                        RemoveStatus(_currentStatus[i]);
                        i--;
                        continue;
                    }
                    continue;
                }

                status.OnFixedUpdate();
            }
        }

        private void Update()
        {
            for (int i = 0; i < _currentStatus.Count; i++)
            {
                if (_currentStatus[i] == null) continue;
                _currentStatus[i].OnUpdate();
            }
        }

        public void AddStatus(int statusId, float duration, float timeRemaining = 0)
        {
            // statusId indexes the library array directly.
            var statusSO = _statusLibrary.statusSoById[statusId];
            AddStatus(statusSO, duration, timeRemaining);
        }

        /// <summary>
        /// Handles the creation of the Status instance. Adds to list, etc.
        /// <param name="statusSO">The Status SO asset from _statusLibrary</param>
        /// <param name="duration">Duration of the Status in seconds</param>
        /// <param name="timeRemaining">If timeRemaining is not set/is zero, we default to assuming `duration` is still intended as the timeRemaining</param>
        /// </summary>
        public void AddStatus(StatusSO statusSO, float duration, float timeRemaining = 0)
        {
            // A live status of the same SO type, or of a type listed in
            // singleInstanceSameStatusSO, is reactivated and resynced instead of adding a new one.
            if (statusSO.singleInstance)
            {
                var available = _currentStatus.FirstOrDefault(s => 
                    s.statusSO.GetType() == statusSO.GetType() || 
                    statusSO.singleInstanceSameStatusSO.Any(sameSO => sameSO.GetType() == s.statusSO.GetType()));
                if (available != null)
                {
                    // A timeRemaining of zero or less falls back to duration. For example,
                    // (duration 5) starts at 5 left, and (5, 2) starts at 2 of 5.
                    available.OnReactivated(duration, timeRemaining > 0 ? timeRemaining : duration);
                    SyncStatusData(available);
                    return;
                }
            }
            var status = statusSO.NewInstance(_pawn);
            _currentStatus.Add(status);

            status.OnActivated(duration, timeRemaining > 0 ? timeRemaining : duration);

            // Only the server appends sync data; statusId is -1 if the asset is not in the
            // library.
            if (isServer)
            {
                int statusId = Array.IndexOf(_statusLibrary.statusSoById, statusSO);
                StatusSyncData newSyncData = new StatusSyncData(statusId, status.TimeRemaining, status.Duration);
                _currentStatusSyncData.Add(newSyncData);
            }
        }


        public void RemoveStatus(int statusId)
        {
            var statusSO = _statusLibrary.statusSoById[statusId];
            RemoveStatus(statusSO);
        }
    
        public void RemoveStatus(StatusSO statusSO)
        {
            // Removes only the first live instance whose SO type matches.
            var status = _currentStatus.FirstOrDefault(s => s.statusSO.GetType() == statusSO.GetType());
            if (status != null)
            {
                RemoveStatus(status);
            }
        }

        public void RemoveStatus(Status statusInstance)
        {
            // Removal and deactivation happen on every side; the sync entry is dropped only on the
            // server.
            _currentStatus.Remove(statusInstance);
            statusInstance.OnDeactivated();
            
            if (isServer)
            {
                int statusId = Array.IndexOf(_statusLibrary.statusSoById, statusInstance.statusSO);
                if (statusId != -1)
                {
                    // Drops the first sync entry with this id.
                    int syncDataIndex = _currentStatusSyncData.FindIndex(data => data.statusId == statusId);
                    if (syncDataIndex != -1)
                    {
                        _currentStatusSyncData.RemoveAt(syncDataIndex);
                    }
                }
            }
        }

        public void SyncStatusData(Status status)
        {
            // No-op on clients.
            if (!isServer) return;

            int statusId = Array.IndexOf(_statusLibrary.statusSoById, status.statusSO);
            int syncDataIndex = _currentStatusSyncData.FindIndex(data => data.statusId == statusId);
    
            if (syncDataIndex != -1)
            {
                StatusSyncData updatedData = new StatusSyncData(statusId, status.TimeRemaining, status.Duration);
                // Replacing the element is what replicates the new timing.
                _currentStatusSyncData[syncDataIndex] = updatedData;
            }
        }

        public bool HasStatus(StatusSO statusSO)
        {
            return _currentStatus.Any(s => s.statusSO.GetType() == statusSO.GetType());
        }

        public T GetLastStatus<T>() where T : Status
        {
            // Scans from the end so the newest matching instance wins; returns null if none
            // matches.
            for (int i = _currentStatus.Count - 1; i >= 0; i--)
            {
                if (_currentStatus[i] is T status) { return status; }
            }
            return null;
        }
    }
}
