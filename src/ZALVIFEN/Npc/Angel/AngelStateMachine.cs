/*
 * Networked state machine for the angel NPC. The server runs the Hidden and Visible states built
 * in OnInitializeCustomStates, starting from Hidden.InactiveState, while client RPCs and SyncVar
 * hooks turn state changes into renderer fades, VFX, audio and UI overlays. The server also scales
 * the inactive wait by the game's alert level, listening on a static event for changes and
 * applying the current level when it starts. Update drives the fade set up by the appear and
 * disappear RPCs, which share one timer and a direction flag.
 */
using System;
using Mirror;
using UnityEngine;
using Utilities;

namespace ZALVIFEN.Npc.Angel {
    public class AngelStateMachine : NetworkStateMachine<IState> {
        [Header("Config")]
        [SerializeField] public float worldHeight;
        /// <summary>
        /// Radius around the starting position within which a visible player can be chosen when the
        /// angel is bound; it is also drawn as a gizmo when the object is selected.
        /// </summary>
        [OverrideInstanceField] [SerializeField] public float boundStartPosPlayerDetectRange = 10f;
        [SerializeField] private LayerMask obstacleLayer;
        
        [OverrideInstanceField]
        [SerializeField] public bool boundToStartingPosition;
        
        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] private GameObject _rootRenderer;
        [SerializeField] internal GameObject alertHitbox;
        [SerializeField] private Renderer[] _appearRenderers;
        [SerializeField] private ParticleSystem _attackChargeVfx;

        [SerializeField] private GameObject _appearVfxPrefab;
        [SerializeField] private FmodEventFader _alertAudioFader;
        
        [Header("Alert Level Config")]
        [Tooltip("Per level additive multiplier for the inactive wait duration, remapped to game max level length")] [OverrideInstanceField] [SerializeField] private float[] inactiveWaitDurationAlertLevelMult;
        
        [Header("Behaviour Config")]
        [SerializeField, BoxAreaContainer(""), Space(12)] private Hidden.Settings _hiddenSettings;
        [SerializeField, BoxAreaContainer(""), Space(12)] private Visible.Settings _appearSettings;
        
        [Header("FX")] [SerializeField] private float _appearRendererDuration = 1f;
        
        [NonSerialized] [SyncVar(hook = nameof(OnIsWaitingChanged))] public bool isWaiting;
        public bool NetworkisWaiting { get => isWaiting; set => isWaiting = value; }
        
        [NonSerialized] [SyncVar(hook = nameof(OnAlertedChanged))] public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }
        
        private bool _animateAppear;
        private bool _isAppearing;
        private float _appearAnimationTimer;
        internal StateWaitRangeComponent _inactiveWaitRangeComponent;

        internal Vector3 _startingPosition;
        
        // Property to access the appear position
        public Vector3 appearPosition { get; set; }
        
        protected override void Awake() {
            base.Awake();
            // Static event subscription, matched by the removal in OnDestroy so that a destroyed
            // angel is not called by later alert-level changes.
            GameManager.SvOnAlertLevelChanged += OnAlertLevelChanged;
            
            // The anchor is captured once, in Awake, so moving the angel afterwards does not move
            // it.
            if(boundToStartingPosition)
                _startingPosition = transform.position;
        }
        
        public override void OnStartServer() {
            // The pattern matches when there is no DungeonManager instance or its state is
            // anything other than Waiting; in that case the current alert level is applied at
            // once, passing Normal as the old level, which the handler does not read.
            if (DungeonManager.Instance is not {CurrentDungeonState: DungeonManager.DungeonState.Waiting}) {
                OnAlertLevelChanged(GameManager.AlertLevel.Normal, GameManager.Instance.CurrentAlertLevel);
            }
        }
        
        private void OnDestroy() {
            GameManager.SvOnAlertLevelChanged -= OnAlertLevelChanged;
        }
        
        private void OnAlertLevelChanged(GameManager.AlertLevel oldLevel, GameManager.AlertLevel newLevel) {
            // Maps the alert level onto the multiplier array, whose length can differ from the
            // number of levels, and applies the chosen value as the inactive wait component's
            // SpeedMultiplier.
            int index = Utilities.Utility.MapToArrayIndex((int) newLevel, GameManager.MaxAlertLevel, inactiveWaitDurationAlertLevelMult.Length);
            float levelMultiplier = inactiveWaitDurationAlertLevelMult[index];
            
            _inactiveWaitRangeComponent.SpeedMultiplier = levelMultiplier;
        }
        
        protected override IState GetInitialState() {
            return GetState<Hidden.InactiveState>();
        }
        
        protected override void OnInitializeCustomStates() {
            Hidden.Build(this, _hiddenSettings);
            Visible.Build(this, _appearSettings);
        }
        
        private void Update() {
            if (_animateAppear) {
                AnimateRendererAppear();
            }
        }
        
        private void AnimateRendererAppear() {
            _appearAnimationTimer += Time.deltaTime;
            
            // t is the fade progress from 0 to 1; with _appearRendererDuration 1 and 0.25 s
            // elapsed, t is 0.25, giving alpha 0.25 when appearing and 0.75 when disappearing.
            float t = Mathf.Clamp01(_appearAnimationTimer / _appearRendererDuration);
            
            foreach (var rend in _appearRenderers) {

                var alpha = _isAppearing ? t : 1f - t;
                
                var mats = rend.materials;
                
                for (int i = 0; i < mats.Length; i++) {
                    mats[i].color = mats[i].color.alpha(alpha);
                }
            }
            
            // Once the fade completes, the animation stops and the timer resets, leaving alpha at
            // 1 or 0 until the next RPC.
            if (t >= 1f) {
                _animateAppear = false;
                _appearAnimationTimer = 0f;
            }
        }
        
        [ClientRpc]
        public void RpcOnAppearBegin(Vector3 position) {
            // Resetting the timer and direction lets an appear interrupt a fade-out in progress,
            // restarting from alpha 0.
            _animateAppear = true;
            _isAppearing = true;
            _appearAnimationTimer = 0f;
            
            VfxManager.Instance.SpawnVfx(_appearVfxPrefab, position, transform.rotation, transform);
        }
        
        [ClientRpc]
        public void RpcOnDisappearBegin() {
            _animateAppear = true;
            _isAppearing = false;
            _appearAnimationTimer = 0f;
        }
        
        [ClientRpc]
        public void RpcPlayAppearVfx(Vector3 position) {
            VfxManager.Instance.SpawnVfx(_appearVfxPrefab, position, transform.rotation, transform);
        }
        
        public bool HasLineOfSight(Vector3 startPos, Vector3 targetPos) {
            // Line of sight holds when a linecast against obstacleLayer, ignoring triggers, hits
            // nothing between the two points.
            return !Physics.Linecast(startPos, targetPos, obstacleLayer, QueryTriggerInteraction.Ignore);
        }
        
        [TargetRpc]
        public void TargetRpcPlayAppearSequence(NetworkConnectionToClient conn) {
            // As a TargetRpc, this runs on the client of the given connection and starts that
            // player's overlay appear sequence.
            UIManager.Instance.uiGame.uiOverlayEffects.BeginAppearSequence();
        }
        
        private void OnIsWaitingChanged(bool oldValue, bool newValue) {
            // Hides the angel's root renderer while it waits and shows it otherwise.
            _rootRenderer.SetActive(!isWaiting);
        }
        
        private void OnAlertedChanged(bool oldValue, bool newValue) {
            if (newValue) {
                _attackChargeVfx.Play();
                _alertAudioFader.FadeIn();
            }
            else {
                _attackChargeVfx.Stop();
                _alertAudioFader.FadeOut();
            }
        }
        
        private void OnDrawGizmosSelected() {
            if (boundToStartingPosition) {
                Gizmos.color = Color.red;
                Gizmos.DrawWireSphere(transform.position, boundStartPosPlayerDetectRange);
            }
        }
    }
}
