/*
 * Keeps the shown task items in step with the synced task list by mapping each list operation onto
 * an item add, insert, update, remove or clear. Operations with no case here change nothing.
 */
using Mirror;

namespace ZALVIFEN
{
    public partial class UITaskList
    {
        // The dungeon's task list changed: apply the same change to the shown items.
        private void OnTaskListChanged(SyncList<GameplayTask>.Operation op, int index, GameplayTask oldItem, GameplayTask newItem)
        {
            switch (op)
            {
                case SyncList<GameplayTask>.Operation.OP_ADD:
                    AddTaskItem(newItem);
                    break;

                case SyncList<GameplayTask>.Operation.OP_INSERT:
                    InsertTaskItem(index, newItem);
                    break;

                case SyncList<GameplayTask>.Operation.OP_SET:
                    UpdateTaskItem(index, newItem);
                    break;

                case SyncList<GameplayTask>.Operation.OP_REMOVEAT:
                    // The removed item is matched by the old task value, not by its index.
                    RemoveTaskItem(oldItem);
                    break;

                case SyncList<GameplayTask>.Operation.OP_CLEAR:
                    ClearAllTaskItems();
                    break;
            }
        }
    }
}
