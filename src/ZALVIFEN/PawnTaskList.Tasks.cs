using Mirror;

namespace ZALVIFEN {

	public partial class PawnTaskList {

		// The dungeon's task list changed on the server: rebuild the list from it.
		private void OnTaskListChanged(SyncList<GameplayTask>.Operation op, int index, GameplayTask task) {

			// Every operation, index and task is ignored; the whole list rebuilds.
			RefreshTaskList();
		}
	}
}
