using UnityEngine;
using Mirror;
using System.Collections;

namespace ZALVIFEN
{
    /// <summary>
    /// Extended version of ProjectilePush that animates blend shape transition from "Projectile" to "Push"
    /// </summary>
    public class ProjectilePushAnimated : ProjectilePush
    {
        [Header("Blend Shape Animation")]
        [SerializeField] private SkinnedMeshRenderer skinnedMeshRenderer;
        [SerializeField] private float animationDuration = 0.3f;
        [SerializeField] private float animationHoldDuration = 0.2f;
        [SerializeField] private float animationScaleMultiplier = 1.5f;
        [SerializeField] private Transform animatorTransform;
        
        [Header("Scale Over Time")]
        [SerializeField] private float scaleDownDuration = 1f;
        /// <summary>
        /// Despite the name, scaleDownTime is the scale factor reached at the end of the
        /// scale-down, as a multiple of originalAnimatorScale. scaleDownDuration is how many
        /// seconds that takes.
        /// </summary>
        [SerializeField] private float scaleDownTime = 1f;

        /// <summary>
        /// The server writes these; the hooks apply them on clients. Blend weights use Unity's
        /// 0–100 range.
        /// </summary>
        [SyncVar(hook = nameof(OnProjectileBlendWeightChanged))] private float projectileBlendWeight = 100f;
        [SyncVar(hook = nameof(OnPushBlendWeightChanged))] private float pushBlendWeight;
        [SyncVar(hook = nameof(OnAnimatorScaleChanged))] private Vector3 animatorScale = Vector3.one;
        [SyncVar(hook = nameof(OnAnimatorPositionChanged))] private Vector3 animatorPosition = Vector3.zero;

        /// <summary>
        /// Stays -1 when the mesh has no shape of that name. Every write to that shape is then
        /// skipped.
        /// </summary>
        private int projectileBlendShapeIndex = -1;
        private int pushBlendShapeIndex = -1;
        private Vector3 originalAnimatorScale;
        private bool hasPlayedAnimation = false;
        private bool isScalingDown = false;
        private float scaleDownStartTime;
        private float scaleDownStartScale;
        private float currentScale = 1f;

        /// <summary>
        /// Override Initialize to set up blend shapes and the animator transform state
        /// </summary>
        public override void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            base.Initialize(caster, ownerSpell);

            // Runs before the scale capture. Every later scale is a multiple of
            // originalAnimatorScale, so that capture must see the unanimated transform.
            InitializeBlendShapes();
            if (animatorTransform != null)
            {
                originalAnimatorScale = animatorTransform.localScale;
                // Initialize SyncVar with original scale for clients
                animatorScale = originalAnimatorScale;
                animatorPosition = animatorTransform.localPosition;
            }

            // The scale multiplier starts at 1; the push animation and scale-down both start from
            // this value.
            currentScale = 1f;
        }

        protected override void FixedUpdate()
        {
            // Clients skip base.FixedUpdate entirely, so unlike the base class they don't copy
            // transform.forward into Direction here.
            if (!isServer) return;

            // Handle scale-down over time
            if (isScalingDown)
            {
                float elapsedTime = Time.time - scaleDownStartTime;
                float t = elapsedTime / scaleDownDuration;

                // Snap to the end value and stop, so overshooting t never extrapolates past
                // scaleDownTime.
                if (t >= 1f)
                {
                    currentScale = scaleDownTime;
                    isScalingDown = false;
                }
                else
                {
                    currentScale = Mathf.Lerp(scaleDownStartScale, scaleDownTime, t);
                }

                // Update animator transform scale
                if (animatorTransform != null)
                {
                    animatorScale = originalAnimatorScale * currentScale;
                }
            }

            // Call base movement logic
            base.FixedUpdate();
        }

        /// <summary>
        /// Override OnTargetHit to play the blend shape animation when hit a target
        /// </summary>
        protected override void OnTargetHit(Collider target, Rigidbody targetRigidbody, NetworkIdentity targetIdentity)
        {
            // The base may ignore this hit (layer mask, already pushed, immovable). The animation
            // below still starts for any non-null rigidbody.
            base.OnTargetHit(target, targetRigidbody, targetIdentity);

            if (!isServer) return;

            // Play blend shape animation (only once)
            if (!hasPlayedAnimation && targetRigidbody != null)
            {
                // Set before starting the coroutine, so hits arriving during the animation don't
                // start a second one. The coroutine clears it when done.
                hasPlayedAnimation = true;
                StartCoroutine(AnimatePushTransition(targetRigidbody));
            }
        }

        /// <summary>
        /// Initialize blend shape indices from the skinned mesh renderer
        /// </summary>
        private void InitializeBlendShapes()
        {
            if (skinnedMeshRenderer == null)
            {
                return;
            }

            Mesh mesh = skinnedMeshRenderer.sharedMesh;
            if (mesh == null)
            {
                return;
            }

            // Find blend shape indices by name
            for (int i = 0; i < mesh.blendShapeCount; i++)
            {
                string blendShapeName = mesh.GetBlendShapeName(i);
                
                // Names must match exactly, case included. If two shapes share a name, the last
                // index wins.
                if (blendShapeName == "Projectile")
                {
                    projectileBlendShapeIndex = i;
                }
                else if (blendShapeName == "Push")
                {
                    pushBlendShapeIndex = i;
                }
            }

            // Initialize blend shapes
            if (projectileBlendShapeIndex >= 0)
            {
                this.projectileBlendWeight = 100f;
                // Set directly as well, because the hooks change the renderer only where isClient
                // is true.
                skinnedMeshRenderer.SetBlendShapeWeight(projectileBlendShapeIndex, 100f);
            }

            if (pushBlendShapeIndex >= 0)
            {
                pushBlendWeight = 0f;
                skinnedMeshRenderer.SetBlendShapeWeight(pushBlendShapeIndex, 0f);
            }

            if (projectileBlendShapeIndex < 0)
            {
                Debug.LogWarning("[ProjectilePushAnimated] 'Projectile' blend shape not found!");
            }
            if (pushBlendShapeIndex < 0)
            {
                Debug.LogWarning("[ProjectilePushAnimated] 'Push' blend shape not found!");
            }
        }

        /// <summary>
        /// Calculate target scale multiplier based on push target's approximate size
        /// </summary>
        private float CalculateTargetScaleMultiplier(Rigidbody targetRigidbody)
        {
            // Collider.bounds is the world-space box. A side with no colliders keeps default
            // bounds of size 0 and falls to the base multiplier below.
            if (targetRigidbody == null)
                return animationScaleMultiplier;

            // Get attached object bounds (this projectile)
            Bounds attachedBounds = default;
            Collider[] attachedColliders = GetComponentsInChildren<Collider>();
            if (attachedColliders.Length != 0)
            {
                attachedBounds = attachedColliders[0].bounds;
                for (int i = 1; i < attachedColliders.Length; i++)
                {
                    attachedBounds.Encapsulate(attachedColliders[i].bounds);
                }
            }

            // Get target object bounds
            Bounds targetBounds = default;
            Collider[] targetColliders = targetRigidbody.GetComponentsInChildren<Collider>();
            if (targetColliders.Length != 0)
            {
                targetBounds = targetColliders[0].bounds;
                for (int i = 1; i < targetColliders.Length; i++)
                {
                    targetBounds.Encapsulate(targetColliders[i].bounds);
                }
            }

            // Use the largest dimension as approximate size
            float attachedSize = Mathf.Max(attachedBounds.size.x, attachedBounds.size.y, attachedBounds.size.z);
            float targetSize = Mathf.Max(targetBounds.size.x, targetBounds.size.y, targetBounds.size.z);

            // Avoid division by zero
            if (attachedSize <= 0.001f || targetSize <= 0.001f)
                return animationScaleMultiplier;

            // Calculate scale to make target approximately the same size as this projectile
            float sizeRatio = targetSize / attachedSize;

            // Use maximum of base multiplier and size-based calculation
            float calculatedScale = Mathf.Max(animationScaleMultiplier, sizeRatio * 1.2f);

            // Clamp to reasonable values
            return Mathf.Clamp(calculatedScale, 0.1f, 10f);
        }
        
        /// <summary>
        /// Coroutine to animate the blend shape transition from Projectile to Push
        /// </summary>
        private IEnumerator AnimatePushTransition(Rigidbody targetRigidbody)
        {
            if (skinnedMeshRenderer == null)
                yield break;

            // Calculate target scale multiplier based on target size
            float targetScaleMultiplier = CalculateTargetScaleMultiplier(targetRigidbody);

            // Calculate target scale
            Vector3 startScale = originalAnimatorScale * currentScale;
            float startScaleMultiplier = currentScale;
            Vector3 targetScale = originalAnimatorScale * targetScaleMultiplier;
            
            float elapsedTime = 0f;
            // With the defaults, 0.3 + 0.2 = 0.5 s. The blend shapes finish at 0.3 s, while scale
            // and position keep easing until 0.5 s.
            float totalDuration = animationDuration + animationHoldDuration;

            // Animate over time
            while (elapsedTime < totalDuration)
            {
                // Validate targetRigidbody is still valid
                if (targetRigidbody == null)
                {
                    Debug.LogWarning("[ProjectilePushAnimated] Target rigidbody was destroyed during animation, stopping animation");
                    break;
                }
                
                float normalizedTime = elapsedTime / totalDuration;
                // SmoothStep eases in and out, so change is slowest at the start and end.
                float scaleT = Mathf.SmoothStep(0f, 1f, normalizedTime);

                // Blend shape animation (only during the main animation duration)
                if (elapsedTime < animationDuration)
                {
                    float shapeTime = elapsedTime / animationDuration;
                    float shapeT = Mathf.SmoothStep(0f, 1f, shapeTime);

                    // Animate projectile blend shape (100 to 0)
                    if (projectileBlendShapeIndex >= 0)
                    {
                        float projectileWeight = Mathf.Lerp(100f, 0f, shapeT);
                        projectileBlendWeight = projectileWeight;
                    }

                    // Animate push blend shape (0 to 100)
                    if (pushBlendShapeIndex >= 0)
                    {
                        float pushWeight = Mathf.Lerp(0f, 100f, shapeT);
                        pushBlendWeight = pushWeight;
                    }
                }

                // Animate animator transform scale and position (for entire duration including hold)
                if (animatorTransform != null && targetRigidbody != null)
                {
                    // Scale animation
                    currentScale = Mathf.Lerp(startScaleMultiplier, targetScaleMultiplier, scaleT);
                    animatorScale = originalAnimatorScale * currentScale;

                    // Position animation - move to target object's bounds center
                    Collider targetCollider = targetRigidbody.GetComponentInChildren<Collider>();
                    if (targetCollider != null)
                    {
                        Bounds targetBounds = targetCollider.bounds;
                        Vector3 targetCenter = targetBounds.center;
                        
                        // Convert world position to local position relative to the animator's parent
                        Vector3 targetLocalPosition = animatorTransform.parent != null ? animatorTransform.parent.InverseTransformPoint(targetCenter) : targetCenter;
                        
                        // Interpolate from current position to target position
                        Vector3 currentPosition = Vector3.Lerp(animatorTransform.localPosition, targetLocalPosition, scaleT);
                        animatorPosition = currentPosition;
                    }
                }

                // Advances per rendered frame, because the coroutine resumes once per Update.
                elapsedTime += Time.deltaTime;
                yield return null;
            }

            // Ensure final values are set
            if (projectileBlendShapeIndex >= 0)
            {
                projectileBlendWeight = 0f;
            }
            if (pushBlendShapeIndex >= 0)
            {
                pushBlendWeight = 100f;
            }

            // Reset flag so animation can be played again if needed
            hasPlayedAnimation = false;
            
            // Start scaling down over time
            isScalingDown = true;
            // FixedUpdate takes over from here, easing currentScale from its reached value toward
            // scaleDownTime.
            scaleDownStartTime = Time.time;
            scaleDownStartScale = currentScale;
        }

        /// <summary>
        /// Reset the animator transform to its original state
        /// </summary>
        private void ResetAnimatorTransform()
        {
            if (animatorTransform != null)
            {
                if (isServer)
                {
                    // Server resets via SyncVars
                    animatorScale = originalAnimatorScale;
                    // Resets to a zero local position, not to the position captured in Initialize.
                    animatorPosition = Vector3.zero;
                }
                else if (isClient)
                {
                    // Client can reset locally for immediate feedback
                    animatorTransform.localScale = originalAnimatorScale;
                    animatorTransform.localPosition = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// SyncVar hook callback for projectile blend weight
        /// </summary>
        private void OnProjectileBlendWeightChanged(float oldValue, float newValue)
        {
            // Index -1 means the shape wasn't found on this instance, so the value is dropped.
            if (isClient && skinnedMeshRenderer != null && projectileBlendShapeIndex >= 0)
            {
                skinnedMeshRenderer.SetBlendShapeWeight(projectileBlendShapeIndex, newValue);
            }
        }

        /// <summary>
        /// SyncVar hook callback for push blend weight
        /// </summary>
        private void OnPushBlendWeightChanged(float oldValue, float newValue)
        {
            if (isClient && skinnedMeshRenderer != null && pushBlendShapeIndex >= 0)
            {
                skinnedMeshRenderer.SetBlendShapeWeight(pushBlendShapeIndex, newValue);
            }
        }

        /// <summary>
        /// SyncVar hook callback for animator scale
        /// </summary>
        private void OnAnimatorScaleChanged(Vector3 oldValue, Vector3 newValue)
        {
            if (isClient && animatorTransform != null)
            {
                animatorTransform.localScale = newValue;
            }
        }

        /// <summary>
        /// SyncVar hook callback for animator position
        /// </summary>
        private void OnAnimatorPositionChanged(Vector3 oldValue, Vector3 newValue)
        {
            if (isClient && animatorTransform != null)
            {
                animatorTransform.localPosition = newValue;
            }
        }

        private void OnDestroy()
        {
            // Reset animator transform on destroy
            ResetAnimatorTransform();
        }
    }
}
