/*
 * Responds to the synced status list on clients by mapping each list operation onto local
 * AddStatus, OnReactivated or RemoveStatus calls. The server's duration and time remaining are
 * passed on, so local timers match the server's. Entries are matched by the type of their
 * StatusSO, looked up by id in the status library.
 */
using System.Linq;
using Mirror;

namespace ZALVIFEN
{
    // Client side of the status list: a client that is not the server mirrors the statuses the server
    // keeps in the synced list, so they tick and show on every peer.
    public partial class PawnStatus
    {
        private void OnCurrentStatusChanged(SyncList<StatusSyncData>.Operation op, int index, StatusSyncData oldItem, StatusSyncData newItem)
        {
            // The server made these statuses itself.
            if (isServer)
                return;

            switch (op)
            {
                // Add and insert both create a local status.
                case SyncList<StatusSyncData>.Operation.OP_ADD:
                case SyncList<StatusSyncData>.Operation.OP_INSERT:
                    AddStatus(newItem.statusId, newItem.duration, newItem.timeRemaining);
                    break;

                // A set reactivates the matching status; if none is found locally, one is added
                // instead.
                case SyncList<StatusSyncData>.Operation.OP_SET:
                    Status status = FindStatus(newItem.statusId);
                    if (status != null)
                        status.OnReactivated(newItem.duration, newItem.timeRemaining);
                    else
                        AddStatus(newItem.statusId, newItem.duration, newItem.timeRemaining);
                    break;

                case SyncList<StatusSyncData>.Operation.OP_REMOVEAT:
                    // Removal only happens when a matching status exists locally.
                    if (FindStatus(oldItem.statusId) != null)
                        RemoveStatus(oldItem.statusId);
                    break;

                case SyncList<StatusSyncData>.Operation.OP_CLEAR:
                    // ToList walks a copy of _currentStatus, so removing statuses during the loop
                    // does not break the enumeration.
                    foreach (Status current in _currentStatus.ToList())
                        RemoveStatus(current);
                    break;
            }
        }

        private Status FindStatus(int statusId)
        {
            // A missing library or an id outside the table counts as not found.
            if (_statusLibrary == null || statusId < 0 || statusId >= _statusLibrary.statusSoById.Length)
                return null;

            StatusSO statusSO = _statusLibrary.statusSoById[statusId];
            // Matching is by StatusSO type, not by asset. Two assets of the same class would match
            // the same running status.
            return _currentStatus.FirstOrDefault(s => s != null && s.statusSO.GetType() == statusSO.GetType());
        }
    }
}
