using System.Collections.Generic;
using UnityEngine;
using FMODUnity;
using Mirror;
using System.Collections;

namespace ZALVIFEN {

	public partial class PawnTaskList : NetworkBehaviour {

		/// <summary>
		/// Shows the active dungeon tasks on a world-space scroll. A UI canvas is rendered to a
		/// texture, and that texture is pushed onto the scroll mesh through a property block.
		/// Visibility follows the blackboard's viewing flag.
		/// </summary>
		[Header("Scroll")]
		[SerializeField] float _scrollRotLerpSpeed = 5f;
		[SerializeField] float _scrollDistance = 1.5f; // Distance from head along look direction
		[SerializeField] float _scrollHeightOffset = 0.2f; // Additional height offset above head

		[Header("Animation")]
		[SerializeField] float _fadeInDuration = 0.3f;
		[SerializeField] float _fadeInDelay = 0.25f;
		[SerializeField] float _fadeOutDuration = 0.2f;
		[SerializeField] float _collectedTaskDilateInDuration = 2f;
		
		/// <summary>
		/// _taskItems holds display order and _taskToItemMap finds a task's item. Every add, insert
		/// or removal updates both, so one item sits in both or in neither.
		/// </summary>
		private List<UITaskItem> _taskItems = new List<UITaskItem>();
		private Dictionary<GameplayTask, UITaskItem> _taskToItemMap = new Dictionary<GameplayTask, UITaskItem>();
		
		[Header("UI References")]
		[SerializeField] UITaskItem _taskItemPrefab;
		[SerializeField] Transform _taskListParent;

		[SerializeField] RenderCanvasToTexture _renderToTexture;

		[SerializeField] GameObject _scrollObj;
		[SerializeField] Transform _scrollPivot;
		[SerializeField] Renderer _scrollMesh;
		[SerializeField] Animator _scrollAnimator;
		[SerializeField] float _fadeOutDelay;

		[Header("Audio")]
		[SerializeField] EventReference _scrollOpenSfx;
		[SerializeField] EventReference _scrollCloseSfx;
		[SerializeField] EventReference _newTaskRevealSfx;

		[Header("Debug")]
		[SerializeField] bool _forceOpen = false;

		private static readonly int ScrollOpenHash = Animator.StringToHash("Open");

		private static readonly int ColorPropertyID = Shader.PropertyToID("_Color");
		private static readonly int ContentPropertyID = Shader.PropertyToID("_Content");
		
		private Coroutine _fadeCoroutine;
		/// <summary>
		/// Created only in OnEnable and only when _scrollMesh is set. While it is null, the alpha
		/// and texture helpers do nothing.
		/// </summary>
		private MaterialPropertyBlock _scrollMeshPropertyBlock;

		bool _isVisible = false;

		InputProvider _inputProvider;
		PawnBlackboard _blackboard;
		Pawn _pawn;

		private void Awake() {

			_inputProvider = GetComponent<InputProvider>();
			_blackboard = GetComponent<PawnBlackboard>();
			_pawn = GetComponent<Pawn>();
		}

		/// <summary>
		/// Start runs after OnEnable, so the property block already exists when the scroll is made
		/// transparent here.
		/// </summary>
		private void Start() {

			// Set scroll mesh as fully transparent
			SetScrollMeshAlpha(0f);
		}

		/// <summary>
		/// Every subscription made here has a matching removal in OnDisable.
		/// </summary>
		private void OnEnable() {

			if (_inputProvider != null) {

				_inputProvider.OnTaskListE += OnTaskList;
			}

			if (_pawn != null && _pawn.ControllerStateMachine != null) {
				_pawn.ControllerStateMachine.OnStateChange += HandlePawnControllerStateChange;
			}

			if (_blackboard != null) {
				_blackboard.OnViewingTaskListChangedEvent += OnViewingTaskListChanged;
			}

			if (_scrollMesh != null) {
				_scrollMeshPropertyBlock = new MaterialPropertyBlock();
			}

			// Subscribe to localisation changes
			if (Service.Get(out LocalisationManager localisationManager)) {
				// Applies the current language at once, because the event only reports later
				// changes.
				localisationManager.OnLanguageChanged += Localise;
				Localise(localisationManager.CurrentTranslator);
			}
		}

		private void OnDisable() {

			if (_inputProvider != null) {

				_inputProvider.OnTaskListE -= OnTaskList;
			}

			if (_pawn != null && _pawn.ControllerStateMachine != null) {
				_pawn.ControllerStateMachine.OnStateChange -= HandlePawnControllerStateChange;
			}

			if (_blackboard != null) {
				_blackboard.OnViewingTaskListChangedEvent -= OnViewingTaskListChanged;
			}

			// The handle is cleared here because a stopped coroutine never reaches its own final
			// line, which would otherwise null it.
			if (_fadeCoroutine != null) {
				StopCoroutine(_fadeCoroutine);
				_fadeCoroutine = null;
			}

			// Return RenderCanvasToTexture to OnDemand if it's in Continuous mode
			if (_renderToTexture != null) {
				_renderToTexture.EndContinuousRender();
			}

			if (Service.Get(out LocalisationManager localisationManager)) {

				localisationManager.OnLanguageChanged -= Localise;
			}
		}

		/// <summary>
		/// A hidden list needs no update: SetVisible rebuilds every item when the list opens.
		/// </summary>
		private void Localise(Translator translator) {

			// Update task texts when language changes
			if (_isVisible) {
				RefreshTaskList();
			}
		}

		public override void OnStartClient() {

			base.OnStartClient();

			// This is a static event, so it keeps this instance referenced until OnStopClient
			// removes the handler.
			GameplayTask.OnTaskStateChanged += OnTaskStateChanged;

			// Refresh task list when tasks are synced from server
			if (DungeonTasks.Instance != null) {

				// If no DungeonTasks instance exists at client start, nothing is subscribed and
				// the list stays empty until a later refresh.
				DungeonTasks.Instance.ActiveTasks.OnChange += OnTaskListChanged;
				RefreshTaskList();
			}
		}

		public override void OnStopClient() {

			base.OnStopClient();

			GameplayTask.OnTaskStateChanged -= OnTaskStateChanged;

			if (DungeonTasks.Instance != null) {
				DungeonTasks.Instance.ActiveTasks.OnChange -= OnTaskListChanged;
			}
		}


		private void LateUpdate() {

			// SetVisible returns early once the list is already visible, so calling it every frame
			// costs only a comparison.
			if (_forceOpen) {
				SetVisible(true);
			}

			// Called every frame. SetScrollPosition returns straight away while the scroll object
			// is inactive.
			SetScrollPosition();

			// Render the UI camera to the texture only when the list is visible
			if (_isVisible || _forceOpen) {

				if (_renderToTexture != null) {

					_renderToTexture.UpdateContinuousRender();

					SetScrollMeshTexture(_renderToTexture.ResultingTexture);
				}
			}
		}

		private void OnTaskStateChanged(GameplayTask task) {
    
			// Changes are dropped while hidden. The list is rebuilt from DungeonTasks when it next
			// opens.
			if (!_isVisible) return;

			// Find and update the specific task item
			UITaskItem taskItem;

			if (_taskToItemMap.TryGetValue(task, out taskItem)) {

				if (Service.Get(out LocalisationManager localisationManager)) {
					Translator translator = localisationManager.CurrentTranslator;
					taskItem.SetTitle(task.GetTaskName(translator));
					taskItem.SetPoints(task.GetPointValueString(translator));
				}
				taskItem.SetProgress(task.GetProgressString());
				taskItem.SetCollectedTaskMaterial(task.wasCollected);
			}
		}

		/// <summary>
		/// Rebuilds every item from DungeonTasks. With no active tasks the list is left empty, and
		/// null entries get no item.
		/// </summary>
		public void RefreshTaskList() {

			if (DungeonTasks.Instance == null) return;

			// Clearing before the empty check means an empty task set leaves no stale items
			// behind.
			ClearAllTaskItems();

			if (DungeonTasks.Instance.ActiveTasks.Count == 0) {

				Debug.Log("No active tasks");
				return;
			}

			foreach (var task in DungeonTasks.Instance.ActiveTasks) {
				
				if (task != null) {
					AddTaskItem(task);
				}
			}
		}

		/// <summary>
		/// Appends an item for the task. Null tasks and tasks that already have an item are
		/// skipped, so each task has at most one item.
		/// </summary>
		private void AddTaskItem(GameplayTask task) {

			if (task == null || _taskToItemMap.ContainsKey(task)) {
				return;
			}

			var taskItem = Instantiate(_taskItemPrefab, _taskListParent);
			taskItem.gameObject.SetActive(true);

			// Set task name from game data
			if (Service.Get(out LocalisationManager localisationManager)) {
				Translator translator = localisationManager.CurrentTranslator;

				taskItem.SetTitle(task.GetTaskName(translator));
				taskItem.SetPoints(task.GetPointValueString(translator));
			}
			taskItem.SetProgress(task.GetProgressString());

			// Collected styling is applied only while the list is visible. A hidden list leaves
			// HasBeenSeen unset, so the reveal plays on the next open. This works because
			// SetVisible sets _isVisible before it calls RefreshTaskList.
			if (task.wasCollected && _isVisible)  {

				if (task.HasBeenSeen) {

					// Already seen - set collected material immediately
					taskItem.SetCollectedTaskMaterial(true);
				
				} else {

					// New task - dilate in with animation
					StartCoroutine(DilateInTaskItemCoroutine(taskItem, _collectedTaskDilateInDuration));
					// The task is marked seen as soon as the animation is queued. A rebuild before
					// the animation plays then shows the collected material directly instead of
					// replaying it.
					task.MarkAsSeen();
				}
			}

			_taskItems.Add(taskItem);
			_taskToItemMap[task] = taskItem;
		}

		private void RemoveTaskItem(GameplayTask task) {

			UITaskItem taskItem;

			if (task == null || !_taskToItemMap.TryGetValue(task, out taskItem)) {
				return;
			}

			_taskItems.Remove(taskItem);
			_taskToItemMap.Remove(task);
			
			// An item already destroyed by Unity compares equal to null. It is still removed from
			// both collections, but Destroy is skipped.
			if (taskItem != null)  {
				Destroy(taskItem.gameObject);
			}
		}

		/// <summary>
		/// Same setup as AddTaskItem, but the item goes to a given position. An index at or past
		/// the end appends.
		/// </summary>
		private void InsertTaskItem(int index, GameplayTask task) {

			if (task == null || _taskToItemMap.ContainsKey(task)) {
				return;
			}

			var taskItem = Instantiate(_taskItemPrefab, _taskListParent);

			// Set task name from game data
			if (Service.Get(out LocalisationManager localisationManager)) {
				Translator translator = localisationManager.CurrentTranslator;

				taskItem.SetTitle(task.GetTaskName(translator));
				taskItem.SetPoints(task.GetPointValueString(translator));
			}
			taskItem.SetProgress(task.GetProgressString());

			if (task.wasCollected && _isVisible)  {

				if (task.HasBeenSeen) {

					// Already seen - set collected material immediately
					taskItem.SetCollectedTaskMaterial(true);
				
				} else {

					// New task - dilate in with animation
					StartCoroutine(DilateInTaskItemCoroutine(taskItem, _collectedTaskDilateInDuration));
					task.MarkAsSeen();
				}
			}


			// Insert at specific index
			if (index < _taskItems.Count) {
				_taskItems.Insert(index, taskItem);
				taskItem.transform.SetSiblingIndex(index);
			} else {
				_taskItems.Add(taskItem);
			}

			_taskToItemMap[task] = taskItem;
		}

		/// <summary>
		/// Makes the item at the given index match the task. If its title text differs, that item
		/// and whichever map entry points at it are removed, and the task is inserted again at the
		/// same index.
		/// </summary>
		private void UpdateTaskItem(int index, GameplayTask task) {

			if (task == null) return;

			// Update the existing task item at the given index
			// Since we've already synced the task data, we can check if our UI item matches
			if (index < _taskItems.Count) {

				var existingItem = _taskItems[index];

				if (existingItem != null) {

					// Check if the task text matches - if not, recreate the item
					bool needsRecreate = true;

					if (Service.Get(out LocalisationManager localisationManager)) {

						// Compare formatted task text (without points)
						needsRecreate = existingItem.TitleText != task.GetFormattedString(localisationManager.CurrentTranslator);
					}

					// If task text doesn't match, recreate the item
					if (needsRecreate) {

						_taskItems.RemoveAt(index);
						// The map is searched by value because the item at this index may belong
						// to a different task. The loop breaks right after the removal, so
						// enumeration does not continue past the change.
						foreach (var pair in _taskToItemMap) {
							if (pair.Value == existingItem) {
								_taskToItemMap.Remove(pair.Key);
								break;
							}
						}
						_taskToItemMap.Remove(task);
						Destroy(existingItem.gameObject);
					}
				}
			}

			// Add as new item if it doesn't exist
			if (!_taskToItemMap.ContainsKey(task)) {
				InsertTaskItem(index, task);
			}
		}

		private void ClearAllTaskItems() {

			foreach (var item in _taskItems) {

				if (item != null) {
					Destroy(item.gameObject);
				}
			}
			_taskItems.Clear();
			_taskToItemMap.Clear();
		}

		/// <summary>
		/// A repeated call with the same value returns at once, so sounds, animation and fades only
		/// run on a real change.
		/// </summary>
		public void SetVisible(bool visible) {

			if (_isVisible == visible) return;
			_isVisible = visible;

			if (visible) {

				// Update scroll position instantly to match expected position before animation starts
				SetScrollPositionInstant();
				// Activated before the fade starts. Only a fade that ends at zero alpha
				// deactivates it again.
				_scrollObj.SetActive(true);
				
				RefreshTaskList();

				if (_renderToTexture != null) {

					// Switch to continuous rendering when task list becomes visible
					_renderToTexture.BeginContinuousRender();
				}

				if (_pawn != null && _pawn.isLocalPlayer) {

					if (UIManager.Instance != null && UIManager.Instance.uiGame != null && UIManager.Instance.uiGame.uiPlayer != null) {

						UIManager.Instance.uiGame.uiPlayer.HideNewTaskIndicator();
					}
				}

				if (Service.Get(out AudioManager audioManager)) {

					audioManager.PlayEvent(
						_scrollOpenSfx,
						transform.position,
						volume: 1f,
						is3D: true
					);
				}

			} else {

				// End continuous rendering and return to on-demand when hidden
				if (_renderToTexture != null) {
					
					_renderToTexture.EndContinuousRender();
				}

				if (Service.Get(out AudioManager audioManager)) {

					audioManager.PlayEvent(
						_scrollCloseSfx,
						transform.position,
						volume: 1f,
						is3D: true
					);
				}
			}

			_scrollAnimator.SetBool(ScrollOpenHash, visible);

			// Trigger mesh fade
			if (_scrollMesh != null) {
				// An interrupted fade restarts from the current alpha, so reversing mid-fade does
				// not jump. For example, closing at alpha 0.6 fades from 0.6 to 0 over
				// _fadeOutDuration.
				if(_fadeCoroutine != null) {
					StopCoroutine(_fadeCoroutine);
				}

				float currentAlpha = GetScrollMeshAlpha();
				float targetAlpha = visible ? 1f : 0f;
				float fadeDuration = visible ? _fadeInDuration : _fadeOutDuration;
				float delay = visible ? _fadeInDelay : _fadeOutDelay;

				_fadeCoroutine = StartCoroutine(FadeScrollMeshAlpha(currentAlpha, targetAlpha, fadeDuration, delay));
			}
		}

		/// <summary>
		/// An all-zero colour is treated as unset and replaced with opaque white, which is also
		/// written back. Fully transparent black therefore cannot be held as a state.
		/// </summary>
		private float GetScrollMeshAlpha() {
			if (_scrollMesh != null && _scrollMeshPropertyBlock != null) {
				_scrollMesh.GetPropertyBlock(_scrollMeshPropertyBlock);
				Color color = _scrollMeshPropertyBlock.GetColor(ColorPropertyID);
				// If color is zero/default, initialize it
				if (color.r == 0 && color.g == 0 && color.b == 0 && color.a == 0) {
					color = Color.white;
					_scrollMeshPropertyBlock.SetColor(ColorPropertyID, color);
					_scrollMesh.SetPropertyBlock(_scrollMeshPropertyBlock);
				}
				return color.a;
			}
			// Fallback: if visible, assume 1, otherwise 0
			return _isVisible ? 1f : 0f;
		}

		private void SetScrollMeshAlpha(float alpha) {

			if (_scrollMesh != null && _scrollMeshPropertyBlock != null) {

				_scrollMesh.GetPropertyBlock(_scrollMeshPropertyBlock);
				Color color = _scrollMeshPropertyBlock.GetColor(ColorPropertyID);

				// If color is zero/default, initialize it to white (RGB)
				if (color.r == 0 && color.g == 0 && color.b == 0 && color.a == 0) {
					color = Color.white;
				}

				color.a = alpha;

				_scrollMeshPropertyBlock.SetColor(ColorPropertyID, color);
				_scrollMesh.SetPropertyBlock(_scrollMeshPropertyBlock);
			}
		}

		private void SetScrollMeshTexture(RenderTexture texture) {

			if (_scrollMesh != null && _scrollMeshPropertyBlock != null) {

				_scrollMesh.GetPropertyBlock(_scrollMeshPropertyBlock);

				_scrollMeshPropertyBlock.SetTexture(ContentPropertyID, texture);

				_scrollMesh.SetPropertyBlock(_scrollMeshPropertyBlock);
			}
		}

		/// <summary>
		/// A delay or duration of zero skips its loop. The final alpha is still set. Lerp clamps t,
		/// so the last step cannot overshoot. A 0.3 s fade at 60 fps takes about 18 steps.
		/// </summary>
		private IEnumerator FadeScrollMeshAlpha(float startAlpha, float endAlpha, float duration, float delay = 0f) {

			// Wait for delay before starting fade
			float elapsed = 0f;
			while (elapsed < delay) {

				elapsed += Time.deltaTime;
				yield return null;
			}

			elapsed = 0f;

			// Fade the mesh alpha
			while (elapsed < duration) {

				elapsed += Time.deltaTime;
				float t = elapsed / duration;
				float currentAlpha = Mathf.Lerp(startAlpha, endAlpha, t);

				SetScrollMeshAlpha(currentAlpha);

				yield return null;
			}

			// Ensure final alpha is set
			SetScrollMeshAlpha(endAlpha);

			// Hide GameObject when fully faded out
			if (endAlpha <= 0f && _scrollObj != null) {
				_scrollObj.SetActive(false);
			}
			
			// Nulled so that SetVisible sees no fade running.
			_fadeCoroutine = null;
		}
		
		/// <summary>
		/// Eases the pivot toward a point _scrollDistance ahead of the head along the look
		/// direction, raised by _scrollHeightOffset. With a speed of 5 at 60 fps, each frame covers
		/// about 8% of the remaining gap. LookRotation(-lookDirection) turns the scroll's forward
		/// back toward the viewer.
		/// </summary>
		private void SetScrollPosition() {

			if (!_scrollObj.activeSelf || _pawn == null || _blackboard == null)  {
				return;
			}

			Vector3 targetPosition = GetHeadPosition();
			Vector3 lookDirection = GetLookDirection();
			_scrollPivot.position = Vector3.Lerp(_scrollPivot.position, targetPosition + lookDirection * _scrollDistance + Vector3.up * _scrollHeightOffset, Time.deltaTime * _scrollRotLerpSpeed);
			_scrollPivot.rotation = Quaternion.Lerp(_scrollPivot.rotation, Quaternion.LookRotation(-lookDirection), Time.deltaTime * _scrollRotLerpSpeed);
		}

		/// <summary>
		/// Same target without easing. It is used on open, because SetScrollPosition does not move
		/// the pivot while the scroll is inactive. Without it, the scroll would sweep in from its
		/// last position.
		/// </summary>
		private void SetScrollPositionInstant() {

			if (_pawn == null || _blackboard == null)  {
				return;
			}

			Vector3 targetPosition = GetHeadPosition();
			Vector3 lookDirection = GetLookDirection();
			_scrollPivot.position = targetPosition + lookDirection * _scrollDistance + Vector3.up * _scrollHeightOffset;
			_scrollPivot.rotation = Quaternion.LookRotation(-lookDirection);
		}

		/// <summary>
		/// Gets the target world position for the scroll based on head position and look direction.
		/// </summary>
		public Vector3? GetScrollTargetPosition() {
			// Returns null while the list is closed or the scroll is inactive.
			if (!_isVisible || !_scrollObj.activeSelf || _pawn == null || _blackboard == null) {
				return null;
			}

			Vector3 headPosition = GetHeadPosition();
			Vector3 lookDirection = GetLookDirection();
			return headPosition + lookDirection * _scrollDistance + Vector3.up * _scrollHeightOffset;
		}

		private Vector3 GetHeadPosition() {

			// Get head position from pawn's head bone
			Vector3 headPosition = Vector3.zero;

			if (_pawn.HeadBone != null) {
				headPosition = _pawn.HeadBone.position;
			} else {
				// Fallback to transform position + approximate head height
				headPosition = transform.position + Vector3.up * 1.6f;
			}

			return headPosition;
		}


		/// <summary>
		/// Always returns a unit-length, non-zero vector, which LookRotation needs. A squared
		/// length of 0.01 corresponds to a length of 0.1.
		/// </summary>
		private Vector3 GetLookDirection() {

			// Determine aim direction
			Vector3 lookDirection = Vector3.zero;

			// While emoting, the head bone's facing is used instead of the aim direction.
			if (_pawn.Emotes != null && _pawn.Emotes.IsEmoting) {

				lookDirection = _pawn.HeadBone.forward;

			} else {

				lookDirection = _blackboard.AimDirection;
			}

			// If no aim input, use character forward direction
			if (lookDirection == Vector3.zero) {
				lookDirection = _pawn.transform.forward; // Horizontal forward
			}

			// Ensure direction is normalized and valid
			if (lookDirection.sqrMagnitude > 0.01f) {
				lookDirection.Normalize();
			} else {
				lookDirection = Vector3.forward; // Default fallback
			}

			return lookDirection;
		}

		/// <summary>
		/// A jump state blocks the list only while its grounding reports airborne. Emote and flying
		/// states always block it.
		/// </summary>
		private bool CanViewTaskList() {

			// The task list can't be viewed while jumping, emoting or flying
			if (_pawn == null || _pawn.ControllerStateMachine == null) {
				return false;
			}

			var currentState = _pawn.ControllerStateMachine.CurrentState;

			bool isInAirState = (currentState is ControllerStateMoveJump moveJump && !moveJump.GroundingComponent.IsGrounded) || currentState is ControllerStateEmote || currentState is ControllerStateFlying;

			if (isInAirState) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Acts only on press, and only for the pawn with authority. It toggles the blackboard
		/// flag, whose change event then calls SetVisible.
		/// </summary>
		private void OnTaskList(bool pressed, InputProvider provider) {

			if (!pressed) return;
			if (!_pawn.HasAuthority) return;
			if (!CanViewTaskList()) return;

			// Blackboard now handles state locally and notifies UI via OnViewingTaskListChangedEvent
			if (_blackboard != null) {
				_blackboard.SetViewingTaskList(!_isVisible);
			}
		}

		/// <summary>
		/// Called when PawnBlackboard state changes locally.
		/// </summary>
		private void OnViewingTaskListChanged(bool oldState, bool newState) {

			SetVisible(newState);
		}

		/// <summary>
		/// The blackboard flag is cleared so the next press opens the list again. SetVisible is
		/// also called directly, so the list closes even without a blackboard. If the event already
		/// closed it, this second call returns early.
		/// </summary>
		private void HandlePawnControllerStateChange(ControllerState oldState, ControllerState newState) {

			// Monitor pawn state to ensure task list is closed if pawn becomes airborne
			if (!_isVisible) return;

			// If pawn enters a state where they can't view the task list, close it
			if (!CanViewTaskList()) {

				if (_blackboard != null) {
					_blackboard.SetViewingTaskList(false);
				}
				SetVisible(false);
			}
		}

		/// <summary>
		/// Waits one frame before the sound and dilation. An item destroyed in the meantime
		/// compares equal to null and is skipped.
		/// </summary>
		private IEnumerator DilateInTaskItemCoroutine(UITaskItem taskItem, float duration) {

			// Wait one frame to ensure everything is initialized
			yield return null;

			if (taskItem != null) {

				if (Service.Get(out AudioManager audioManager)) {
					audioManager.PlayEvent(
						_newTaskRevealSfx,
						transform.position,
						volume: 1f,
						is3D: true
					);
				}

				taskItem.DilateIn(duration);
			}
		}
	}
}
