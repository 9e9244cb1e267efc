/*
 * Server-side interactable that turns one dungeon task on when a pawn uses it. The server assigns
 * taskId through Initialize. Once a pawn interacts, OnTaskInteract adds the task to the room
 * through DungeonTasks and marks this object spent. It then sends an RPC that hides the outline,
 * fades the mesh out, refreshes the task list UI and disables the component on each client. The
 * mesh fade writes a "_Color" value into a MaterialPropertyBlock, so the shared material is left
 * unchanged.
 */
using System.Collections;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class CollectableTaskInteractable : Interactable
    {
        [SerializeField]
        private float fadeOutDelay;
        [Header("Animation")]
        [SerializeField] private float fadeOutDuration = 0.2f;
        [SerializeField] private GameObject meshRoot;
        [SerializeField] private Renderer meshRenderer;
        [SerializeField]
        private ParticleSystem taskActivatedVfx;

        [SyncVar]
        [SerializeField]
        private int taskId = -1;

        private bool taskActivated;
        private Coroutine fadeCoroutine;
        private MaterialPropertyBlock meshPropertyBlock;
        /// <summary>
        /// Cached shader property ID, so the fade does not look up "_Color" by name every frame.
        /// </summary>
        private static readonly int ColorPropertyID = Shader.PropertyToID("_Color");

        protected override void Awake()
        {
            base.Awake();
            // Subscribed here and removed in OnDestroy, so the handler is attached exactly once
            // for this object's lifetime.
            SvOnInteractAction += OnTaskInteract;

            if (meshRenderer != null)
            {
                // Created only when a renderer is assigned. The alpha helpers check for null and
                // do nothing without it.
                meshPropertyBlock = new MaterialPropertyBlock();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SvOnInteractAction -= OnTaskInteract;

            if (fadeCoroutine != null)
            {
                StopCoroutine(fadeCoroutine);
                fadeCoroutine = null;
            }
        }

        [Server]
        public void Initialize(int taskId)
        {
            this.taskId = taskId;
        }

        /// <summary>
        /// Returns null when no task is assigned (taskId below 0) or when no DungeonTasks instance
        /// exists.
        /// </summary>
        private GameplayTaskSO GetTaskSO()
        {
            if (taskId < 0 || DungeonTasks.Instance == null)
            {
                return null;
            }

            return DungeonTasks.Instance.GetTaskSO(taskId);
        }

        /// <summary>
        /// Refuses interaction once the task is activated or before a task ID has been assigned,
        /// then falls back to the base checks.
        /// </summary>
        public override bool CanInteract(NetworkIdentity identity)
        {
            if (taskActivated)
            {
                return false;
            }

            if (taskId < 0)
            {
                return false;
            }

            return base.CanInteract(identity);
        }

        [ServerCallback]
        private void OnTaskInteract(Interactable interactable, NetworkIdentity identity)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Only an identity that has a Pawn component can activate the task.
            if (!identity.TryGetComponent(out Pawn pawn))
            {
                return;
            }

            // Checked again here even though CanInteract covers the same case, so a second
            // interaction that gets through cannot add the task twice.
            if (taskActivated || taskId < 0)
            {
                return;
            }

            GameplayTaskSO taskSO = GetTaskSO();
            // The object is marked activated only after the task is actually added. If the lookup
            // fails, the object stays usable.
            if (taskSO != null && DungeonTasks.Instance != null)
            {
                DungeonTasks.Instance.ServerAddRoomTask(taskSO);
                taskActivated = true;
                enabled = false;

                RpcOnTaskActivated();
            }
        }

        [ClientRpc]
        private void RpcOnTaskActivated()
        {
            if(Outline != null)
            {
                Outline.enabled = false;
            }

            if (meshRenderer != null && meshRoot != null)
            {
                // Any fade already running is stopped first, so two coroutines never write alpha
                // at the same time.
                if (fadeCoroutine != null)
                {
                    StopCoroutine(fadeCoroutine);
                }

                float startAlpha = GetMeshAlpha();
                fadeCoroutine = StartCoroutine(FadeMeshAlpha(startAlpha, 0f, fadeOutDuration, fadeOutDelay));
            }

            if (UIManager.Instance?.uiGame?.uiGameRound?.uiTaskList != null)
            {
                UIManager.Instance.uiGame.uiGameRound.uiTaskList.RefreshTaskList();
            }

            enabled = false;
        }

        private float GetMeshAlpha()
        {
            if (meshRenderer != null && meshPropertyBlock != null)
            {
                meshRenderer.GetPropertyBlock(meshPropertyBlock);
                Color currentColor = meshPropertyBlock.GetColor(ColorPropertyID);

                // An all-zero color means the property block has no "_Color" set yet. White is
                // written in its place, so the fade starts from full opacity instead of 0.
                if (currentColor.r == 0f && currentColor.g == 0f && currentColor.b == 0f && currentColor.a == 0f)
                {
                    currentColor = Color.white;
                    meshPropertyBlock.SetColor(ColorPropertyID, currentColor);
                    meshRenderer.SetPropertyBlock(meshPropertyBlock);
                }

                return currentColor.a;
            }
            return 1f;
        }

        private void SetMeshAlpha(float alpha)
        {
            if (meshRenderer != null && meshPropertyBlock != null)
            {
                meshRenderer.GetPropertyBlock(meshPropertyBlock);
                Color currentColor = meshPropertyBlock.GetColor(ColorPropertyID);

                // Same unset check as in GetMeshAlpha, so the fade keeps a white base instead of
                // black.
                if (currentColor.r == 0f && currentColor.g == 0f && currentColor.b == 0f && currentColor.a == 0f)
                {
                    currentColor = Color.white;
                }

                currentColor.a = alpha;
                meshPropertyBlock.SetColor(ColorPropertyID, currentColor);
                meshRenderer.SetPropertyBlock(meshPropertyBlock);
            }
        }

        /// <summary>
        /// Waits delay seconds, then lerps alpha over duration seconds. With a duration of 0.2 and
        /// frames of 0.05 seconds, alpha goes 0.75, 0.5, 0.25, then 0. Disabling the component does
        /// not stop this coroutine.
        /// </summary>
        private IEnumerator FadeMeshAlpha(float startAlpha, float endAlpha, float duration, float delay = 0f)
        {
            float elapsed = 0f;

            while (elapsed < delay)
            {
                elapsed += Time.deltaTime;
                yield return null;
            }

            // Resets the timer, so time left over from the delay does not shorten the fade.
            elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;
                float alpha = Mathf.Lerp(startAlpha, endAlpha, t);
                SetMeshAlpha(alpha);
                yield return null;
            }

            // Sets the exact end value, because the last lerp step can use a t slightly above 1.
            SetMeshAlpha(endAlpha);

            // Only a fade to zero hides the mesh and plays the activation effect.
            if (endAlpha <= 0f && meshRoot != null)
            {
                meshRoot.SetActive(false);
                if (taskActivatedVfx != null)
                {
                    taskActivatedVfx.Play();
                }
            }

            fadeCoroutine = null;
        }
    }
}
