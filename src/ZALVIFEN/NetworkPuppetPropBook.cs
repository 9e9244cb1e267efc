/*
 * Runs a network-synced book prop whose two page rigidbodies swing from closed to open rotations
 * while it is held. When the prop is picked up, the pages snap closed and move to the page layer.
 * After 0.2 seconds the server sets the synced isBookOpen flag if the prop is still held. The hook
 * OnBookOpenChanged then toggles page physics and colliders, starts the rotation lerp that Update
 * drives, and plays the sound. Dropping the prop, or any state other than held with an interactor,
 * makes the server close the book.
 */
using Mirror;
using System.Collections;
using UnityEngine;
using FMODUnity;

namespace ZALVIFEN
{
    public class NetworkPuppetPropBook : NetworkPuppetProp
    {
        #region Serialized Fields

        [Header("Book Settings")]
        [SerializeField] private RenderCanvasToTexture _renderToTexture;
        /// <summary>
        /// Layer name, resolved once to an index in Awake so the handlers can reuse it.
        /// </summary>
        [SerializeField] private string _pageLayer;

        [Header("Pages")]
        [SerializeField] private Rigidbody leftSidePage;
        [SerializeField] private Rigidbody rightSidePage;
        [SerializeField] private Quaternion leftSidePageRotation;
        [SerializeField] private Quaternion leftSideClosedPageRotation;
        [SerializeField] private Quaternion rightSidePageRotation;
        [SerializeField] private Quaternion rightSideClosedPageRotation;

        [Header("FX")]
        [SerializeField] private EventReference openSfxEvent;

        #endregion

        #region Variables

        [SerializeField] public bool renderOnStart = true;

        /// <summary>
        /// The minimum keeps the division in Update away from zero; with 0.5, after 0.25 s the
        /// pages are halfway open.
        /// </summary>
        [SerializeField, Min(0.01f)] private float openPageLerpDuration = 0.5f;

        [SyncVar(hook = nameof(OnBookOpenChanged))]
        private bool isBookOpen;
        private int pageLayer;
        private bool openPageLerp;
        private float openPageLerpTime;

        #endregion

        #region Properties

        public override bool IsUsable => true;

        #endregion

        #region Overrides

        protected override void Awake()
        {
            base.Awake();
            pageLayer = LayerMask.NameToLayer(_pageLayer);

            // Do hook to ensure that the book is correctly displayed upon awake
            OnBookOpenChanged(isBookOpen, isBookOpen);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (renderOnStart)
            {
                RenderToTexture();
            }
        }

        public void RenderToTexture()
        {
            if (_renderToTexture != null)
            {
                _renderToTexture.RenderToRenderTexture();
            }
        }

        protected virtual void Update()
        {
            if (openPageLerp)
            {
                openPageLerpTime += Time.deltaTime;
                // Normalised progress: 0 at start, 1 or more once the duration has elapsed.
                float lerpTime = openPageLerpTime / openPageLerpDuration;

                // Quaternion.Lerp clamps its factor to 0..1, so a frame that overshoots still
                // lands exactly on the open pose.
                Quaternion leftLerp = Quaternion.Lerp(leftSideClosedPageRotation, leftSidePageRotation, lerpTime);
                Quaternion rightLerp = Quaternion.Lerp(rightSideClosedPageRotation, rightSidePageRotation, lerpTime);

                leftSidePage.transform.localRotation = leftLerp;
                rightSidePage.transform.localRotation = rightLerp;

                // Stops once fully open or once the prop leaves the held state, leaving the pages
                // wherever they are.
                if (lerpTime >= 1 || currentState.state != PropState.BeingHeld)
                {
                    openPageLerp = false;
                }
            }
        }

        protected override void OnPickedUp(PropStateData stateData)
        {
            base.OnPickedUp(stateData);
            leftSidePage.gameObject.layer = pageLayer;
            rightSidePage.gameObject.layer = pageLayer;

            // Masks out every layer except the page layer, so while held the page colliders only
            // touch other page-layer colliders.
            rightSidePage.GetComponent<Collider>().excludeLayers = ~(1 << pageLayer);
            leftSidePage.GetComponent<Collider>().excludeLayers = ~(1 << pageLayer);

            leftSidePage.transform.localRotation = leftSideClosedPageRotation;
            rightSidePage.transform.localRotation = rightSideClosedPageRotation;

            // Only the server starts the delay, because only it may set isBookOpen.
            if (isServer)
            {
                StartCoroutine(OpenBookAfterDelay());
            }
        }


        protected override void OnDropped(PropStateData stateData)
        {
            base.OnDropped(stateData);
            if (isServer && isBookOpen)
            {
                SetBookOpen(false);
            }

            // Zero excludes no layers, restoring normal collisions after the drop.
            rightSidePage.GetComponent<Collider>().excludeLayers = 0;
            leftSidePage.GetComponent<Collider>().excludeLayers = 0;
        }

        protected override void OnPropStateChanged(PropStateData oldState, PropStateData newState)
        {
            base.OnPropStateChanged(oldState, newState);

            // Covers state changes that do not pass through OnDropped, such as held with no
            // interactor.
            if (newState.state != PropState.BeingHeld || newState.Interactor == null)
            {
                if (isServer && isBookOpen)
                {
                    SetBookOpen(false);
                }
            }
        }

        [Server]
        protected override void OnPropUsed(bool useInput)
        {

        }

        #endregion

        #region Misc Methods

        [Server]
        private void SetBookOpen(bool open)
        {
            isBookOpen = open;
        }

        #endregion

        #region Client Handlers

        /// <summary>
        /// Closed pages are kinematic with colliders off. Open pages are dynamic with colliders on.
        /// This hook also runs from Awake with equal old and new values, to apply the initial pose.
        /// </summary>
        private void OnBookOpenChanged(bool oldState, bool newState)
        {
            leftSidePage.gameObject.layer = pageLayer;
            rightSidePage.gameObject.layer = pageLayer;

            leftSidePage.isKinematic = !newState;
            rightSidePage.isKinematic = !newState;

            leftSidePage.GetComponent<Collider>().enabled = newState;
            rightSidePage.GetComponent<Collider>().enabled = newState;

            if (!newState)
            {
                leftSidePage.transform.localRotation = leftSideClosedPageRotation;
                rightSidePage.transform.localRotation = rightSideClosedPageRotation;
            }
            else
            {
                openPageLerp = true;
                openPageLerpTime = 0f;
            }

            // The sound plays on each call, whether the book opens or closes.
            if (Service.Get(out AudioManager audioManager))
            {
                audioManager.PlayEvent(openSfxEvent, transform.position, 1, true, transform, true);
            }
        }

        #endregion

        #region Methods

        private IEnumerator OpenBookAfterDelay()
        {
            // A short grace period lets a release right after pickup cancel the opening.
            yield return new WaitForSeconds(0.2f);

            // If the client released LMB during this period, don't open the book
            if (currentState.state == PropState.BeingHeld)
            {
                SetBookOpen(true);
                // Restarts the page lerp from zero here as well as in the hook.
                openPageLerp = true;
                openPageLerpTime = 0f;
            }
        }


        #endregion
    }
}
