/*
 * Mirrors DungeonTasks' active tasks as UITaskItem rows and fades its CanvasGroup in and out.
 * _taskItems holds the rows in display order and _taskToItemMap maps each task to its row. The
 * add, insert, update, remove and clear methods change both collections together. Handlers are
 * attached in OnEnable and detached in OnDisable. RefreshTaskList rebuilds every row from scratch.
 * State changes and language changes update rows only while the list is visible, and
 * SetVisible(true) rebuilds first, so shown rows are current.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ZALVIFEN
{
    public partial class UITaskList : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private UITaskItem _taskItemPrefab;
        [SerializeField] private Transform _taskListParent;
        [SerializeField] private CanvasGroup _canvasGroup;
        
        [Header("Animation")]
        [SerializeField] private float _fadeInDuration = 0.3f;
        [SerializeField] private float _fadeInDelay = 0.25f;
        [SerializeField] private float _fadeOutDuration = 0.2f;
        [SerializeField] private float _fadeOutDelay;

        /// <summary>
        /// Row order as shown. Each entry should also appear as a value in _taskToItemMap.
        /// </summary>
        private List<UITaskItem> _taskItems = new List<UITaskItem>();
        private Dictionary<GameplayTask, UITaskItem> _taskToItemMap = new Dictionary<GameplayTask, UITaskItem>();
        private Coroutine _fadeCoroutine;
        private bool _isVisible;
        private float _scrollRollValue;

        private void OnEnable()
        {
            // The task list callbacks are attached only if DungeonTasks exists when the component
            // is enabled.
            if (DungeonTasks.Instance != null) {
                DungeonTasks.Instance.ActiveTasks.Callback += OnTaskListChanged;
                GameplayTask.OnTaskStateChanged += OnTaskStateChanged;
                RefreshTaskList();
            }

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged += Localise;
                // Applies the current language at once, rather than waiting for the next change.
                Localise(localisationManager.CurrentTranslator);
            }
        }
        private void OnDisable()
        {
            if (DungeonTasks.Instance != null) {
                DungeonTasks.Instance.ActiveTasks.Callback -= OnTaskListChanged;
            }
            // Detached without a check, since removing a handler that was never added does
            // nothing.
            GameplayTask.OnTaskStateChanged -= OnTaskStateChanged;
            
            // Stopping a fade leaves the alpha wherever it had reached.
            if (_fadeCoroutine != null) {
                StopCoroutine(_fadeCoroutine);
                _fadeCoroutine = null;
            }

            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.OnLanguageChanged -= Localise;
            }
        }

        private void Localise(Translator translator)
        {
            if (_isVisible)
            {
                RefreshTaskList();
            }
        }

        /// <summary>
        /// Hidden lists skip updates. SetVisible(true) rebuilds the rows anyway.
        /// </summary>
        private void OnTaskStateChanged(GameplayTask task)
        {
            if (_isVisible == false)
            {
                return;
            }
            
            if (_taskToItemMap.TryGetValue(task, out UITaskItem taskItem)) {
                // Title and points are updated only with a localisation manager. Progress is
                // updated in every case.
                if (Service.Get(out LocalisationManager localisationManager))
                {
                    Translator translator = localisationManager.CurrentTranslator;
                    taskItem.SetTitle(task.GetTaskName(translator));
                    taskItem.SetPoints(task.GetPointValueString(translator));
                }
                taskItem.SetProgress(task.GetProgressString());
            }
        }

        /// <summary>
        /// Clears all rows before checking the count, so an empty task list leaves no rows behind.
        /// Null tasks are skipped.
        /// </summary>
        public void RefreshTaskList()
        {
            if (DungeonTasks.Instance == null) {
                return;
            }
            
            ClearAllTaskItems();
            
            if (DungeonTasks.Instance.ActiveTasks.Count == 0) {
                return;
            }
            
            foreach (var task in DungeonTasks.Instance.ActiveTasks) {
                if (task != null) {
                    AddTaskItem(task);
                }
            }
        }
        
        private void AddTaskItem(GameplayTask task)
        {
            // A task already in the map is ignored, so a task listed twice gets one row.
            if (task == null || _taskToItemMap.ContainsKey(task)) return;
            
            UITaskItem taskItem = Instantiate(_taskItemPrefab, _taskListParent);
            // Activated explicitly, so the row shows even if the prefab asset is inactive.
            taskItem.gameObject.SetActive(true);
            if (Service.Get(out LocalisationManager localisationManager))
            {
                Translator translator = localisationManager.CurrentTranslator;
                taskItem.SetTitle(task.GetTaskName(translator));
                taskItem.SetPoints(task.GetPointValueString(translator));
            }
            taskItem.SetProgress(task.GetProgressString());

            _taskItems.Add(taskItem);
            _taskToItemMap[task] = taskItem;
        }
        
        private void RemoveTaskItem(GameplayTask task)
        {
            // Rows missing from the map are ignored. The null check on the row also covers a row
            // object that Unity has already destroyed.
            if (task == null || !_taskToItemMap.TryGetValue(task, out UITaskItem taskItem)) return;
            
            _taskItems.Remove(taskItem);
            _taskToItemMap.Remove(task);

            if (taskItem != null)
            {
                Destroy(taskItem.gameObject);
            }
        }
        
        /// <summary>
        /// An index past the end appends. Otherwise the row goes into the list at that index and
        /// its sibling index is set to match. For example, inserting at 1 among 3 rows puts it
        /// second both in the list and under the parent, provided _taskListParent holds only task
        /// rows.
        /// </summary>
        private void InsertTaskItem(int index, GameplayTask task)
        {
            if (task == null || _taskToItemMap.ContainsKey(task)) return;

            UITaskItem taskItem = Instantiate(_taskItemPrefab, _taskListParent);

            if (Service.Get(out LocalisationManager localisationManager))
            {
                Translator translator = localisationManager.CurrentTranslator;
                taskItem.SetTitle(task.GetTaskName(translator));
                taskItem.SetPoints(task.GetPointValueString(translator));
            }
            taskItem.SetProgress(task.GetProgressString());

            if (index < _taskItems.Count)
            {
                _taskItems.Insert(index, taskItem);
                taskItem.transform.SetSiblingIndex(index);
            }
            else
            {
                _taskItems.Add(taskItem);
            }
            
            _taskToItemMap[task] = taskItem;
        }

        /// <summary>
        /// Keeps the row at index when its title equals the task's formatted string under the
        /// current translator. Otherwise, and always when there is no localisation manager, the row
        /// and its map entries are discarded. The task is then inserted at that index if it is no
        /// longer mapped.
        /// </summary>
        private void UpdateTaskItem(int index, GameplayTask task)
        {
            if (task == null) return;

            // Check if we need to replace the task item at the index
            if (index < _taskItems.Count)
            {
                UITaskItem existingItem = _taskItems[index];
                if (existingItem != null)
                {
                    bool taskItemIsDifferent = true;

                    if (Service.Get(out LocalisationManager localisationManager))
                    {
                        if (existingItem.TitleText == task.GetFormattedString(localisationManager.CurrentTranslator))
                        {
                            taskItemIsDifferent = false;
                        }
                    }

                    if (taskItemIsDifferent)
                    {
                        // Dropping the task's own mapping lets the ContainsKey check below
                        // re-insert it.
                        _taskToItemMap.Remove(task);

                        GameplayTask oldTask = null;
                        // Linear search for the task that currently owns the old row, so its map
                        // entry goes with the destroyed row.
                        foreach (var pair in _taskToItemMap)
                        {
                            if (pair.Value == existingItem)
                            {
                                oldTask = pair.Key;
                                break;
                            }
                        }
                        if (oldTask != null)
                        {
                            _taskToItemMap.Remove(oldTask);
                        }
                        _taskItems.RemoveAt(index);
                    
                        Destroy(existingItem.gameObject);
                    }
                }
            }

            if (!_taskToItemMap.ContainsKey(task))
            {
                InsertTaskItem(index, task);
            }
        }

        private void ClearAllTaskItems()
        {
            foreach (var taskItem in _taskItems)
            {
                if (taskItem != null)
                {
                    Destroy(taskItem.gameObject);
                }
            }
            
            _taskItems.Clear();
            _taskToItemMap.Clear();
        }
        
        /// <summary>
        /// Repeating the current state does nothing. Showing rebuilds the rows before the fade
        /// starts. Each fade begins at the current alpha, so hiding midway at 0.6 fades from 0.6 to
        /// 0 over _fadeOutDuration, after _fadeOutDelay.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (_isVisible == visible)
            {
                return;
            }
            
            _isVisible = visible;

            if (visible) {
                RefreshTaskList();
            }
            
            // Without a CanvasGroup, only the flag and the rows change, and no fade runs.
            if (_canvasGroup != null) {
                if (_fadeCoroutine != null) {
                    StopCoroutine(_fadeCoroutine);
                }
                
                float targetAlpha = visible ? 1f : 0f;
                float duration = visible ? _fadeInDuration : _fadeOutDuration;
                float delay = visible ? _fadeInDelay : _fadeOutDelay;
                
                _fadeCoroutine = StartCoroutine(FadeCanvasGroup(_canvasGroup.alpha, targetAlpha, duration, delay));
            }
        }

        /// <summary>
        /// Waits out the delay, then interpolates. With the defaults for fading in, 0.15 s into the
        /// 0.3 s fade the alpha is 0.5 when starting from 0. A zero duration skips the loop and
        /// sets the alpha directly.
        /// </summary>
        private System.Collections.IEnumerator FadeCanvasGroup(float startAlpha, float endAlpha, float duration, float delay = 0f)
        {
            float elapsed = 0f;

            while (elapsed < delay)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            elapsed = 0f;
            
            while (elapsed < duration) {
                elapsed += Time.deltaTime;
                float progress = elapsed / duration;
                
                _canvasGroup.alpha = Mathf.Lerp(startAlpha, endAlpha, progress);
                yield return null;
            }

            _canvasGroup.alpha = endAlpha;
            // Clears the handle so SetVisible does not stop a finished coroutine.
            _fadeCoroutine = null;
        }
    }
}
