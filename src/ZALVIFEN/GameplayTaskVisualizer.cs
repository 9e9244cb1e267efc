/*
 * Shows the dungeon's task list on a paper object held in hand. The text comes from DungeonTasks
 * as one string, is put into a TextMeshPro field and rendered to a texture, and a roll shader
 * property on the paper renderer is animated to unroll or roll it up. The text refreshes whenever
 * any GameplayTask raises OnTaskStateChanged or the synced ActiveTasks list changes, with
 * subscriptions held between OnEnable and OnDisable. SetPaperRenderer must be called first,
 * because Show and PrepareForHand do nothing without a renderer.
 */
using Mirror;
using System.Collections;
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    public class GameplayTaskVisualizer : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private RenderTMPToTexture taskTextRenderer;
        [SerializeField] private TextMeshProUGUI taskTMP;

        [Header("Animation")]
        [SerializeField] private float rollAnimationTime = 0.5f;
        [SerializeField] private AnimationCurve rollCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        private Renderer paperRenderer;
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Shader property ids are looked up once in Awake and reused each frame.
        /// </summary>
        private int rollValueId;
        private int rollDirectionId;
        private Coroutine rollCoroutine;
        private bool isShowing;
        
        private void Awake()
        {
            propertyBlock = new MaterialPropertyBlock();
            rollValueId = Shader.PropertyToID("_RollValue");
            rollDirectionId = Shader.PropertyToID("_RollDirection");
        }
        private void OnEnable()
        {
            GameplayTask.OnTaskStateChanged += OnTasksUpdated;
            // Needs DungeonTasks.Instance to exist when the component is enabled.
            DungeonTasks.Instance.ActiveTasks.Callback += OnTaskListChanged;
            UpdateTasksText();
        }
        private void OnDisable()
        {
            GameplayTask.OnTaskStateChanged -= OnTasksUpdated;
            // The static event outlives this component, so the handler must be removed here.
            DungeonTasks.Instance.ActiveTasks.Callback -= OnTaskListChanged;
        }
        void OnTaskListChanged(SyncList<GameplayTask>.Operation op, int itemIndex, GameplayTask oldItem, GameplayTask newItem)
        {
            UpdateTasksText();
        }
        void OnTasksUpdated(GameplayTask task)
        {
            UpdateTasksText();
        }
        
        public void SetPaperRenderer(Renderer renderer)
        {
            paperRenderer = renderer;
            taskTextRenderer.SetRenderer(renderer);
        }
        
        public void PrepareForHand(bool isRightHand)
        {
            if (paperRenderer == null)
                return;
                
            // The current block is read first so the roll value already set is kept.
            paperRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(rollDirectionId, isRightHand ? 1f : -1f);
            paperRenderer.SetPropertyBlock(propertyBlock);
        }
        
        public void Show(bool show, bool isRightHand)
        {
            // Repeat calls for the same state are ignored; isShowing changes at once, before the
            // animation ends.
            if (isShowing == show || transform == null)
                return;
                
            isShowing = show;
            
            // Stops a running roll so two coroutines never write the property together; the new
            // roll restarts from its fixed start value.
            if (rollCoroutine != null)
                StopCoroutine(rollCoroutine);
                
            rollCoroutine = StartCoroutine(AnimateRoll(show, isRightHand));
        }
        
        private void UpdateTasksText()
        {
            if (taskTMP == null)
                return;

            taskTMP.text = DungeonTasks.Instance.GetTasksProgressString();

            if (taskTextRenderer != null) 
                taskTextRenderer.SendTmpToRenderTexture();
        }
        
        // Animation
        private IEnumerator AnimateRoll(bool show, bool isRightHand)
        {
            Debug.Log("AnimateRoll: " + show);
            if (paperRenderer == null)
                yield break;
                
            // The text is refreshed before unrolling so the paper shows current tasks.
            if (show) UpdateTasksText();
            
            paperRenderer.GetPropertyBlock(propertyBlock);
            propertyBlock.SetFloat(rollDirectionId, isRightHand ? 1f : -1f);
            
            // 0.1 is the rolled-up value and 1 is fully open.
            float startValue = show ? 0.1f : 1f;
            float endValue = show ? 1f : 0.1f;
            float timer = 0f;
            
            while (timer < rollAnimationTime)
            {
                timer += Time.deltaTime;
                // With a time of 0.5, after 0.25 s normalizedTime is 0.5, the ease curve gives
                // 0.5, and the roll is 0.55.
                float normalizedTime = timer / rollAnimationTime;
                float rollValue = Mathf.Lerp(startValue, endValue, rollCurve.Evaluate(normalizedTime));
                
                propertyBlock.SetFloat(rollValueId, rollValue);
                paperRenderer.SetPropertyBlock(propertyBlock);
                
                yield return null;
            }
            
            // The last loop step may end short of or past 1, so the end value is set exactly.
            propertyBlock.SetFloat(rollValueId, endValue);
            paperRenderer.SetPropertyBlock(propertyBlock);
        }
    }
}
