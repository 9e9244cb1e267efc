using Mirror;

namespace ZALVIFEN
{
    public partial class UITaskList
    {
        // Follows changes of the dungeon's task list item by item while the list is shown
        // (it is rebuilt whole when shown again).
        private void OnTaskListChanged(SyncList<GameplayTask>.Operation op, int index, GameplayTask oldItem, GameplayTask newItem)
        {
            if (!_isVisible)
            {
                return;
            }

            switch (op)
            {
                case SyncList<GameplayTask>.Operation.OP_ADD:
                    AddTaskItem(newItem);
                    break;
                case SyncList<GameplayTask>.Operation.OP_INSERT:
                    InsertTaskItem(index, newItem);
                    break;
                case SyncList<GameplayTask>.Operation.OP_REMOVEAT:
                    RemoveTaskItem(oldItem);
                    break;
                case SyncList<GameplayTask>.Operation.OP_SET:
                    RemoveTaskItem(oldItem);
                    InsertTaskItem(index, newItem);
                    break;
                case SyncList<GameplayTask>.Operation.OP_CLEAR:
                    ClearAllTaskItems();
                    break;
            }
        }
    }
}
