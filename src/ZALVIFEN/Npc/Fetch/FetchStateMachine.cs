/*
 * Turns a networked NPC into a mimic of a player pawn. On server start it copies a random player's
 * costume and name into SyncVars, whose hooks apply them to the pawn on each client. It also
 * spawns a random held prop after a delay and locks the pawn against scanning and death. Each
 * physics tick the server turns the AI agent's direction into pawn move input, while every
 * instance steers body turn and look IK toward the current target. The isAttacking SyncVar drives
 * the scream animation layer, the looping scream sound and the eye material swap, and Update fades
 * the layer weight out once the attack ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZALVIFEN.Npc.Fetch
{
    /// <summary>
    /// The concrete IState states are registered by the Roaming, Caution and Alert Build calls in
    /// OnInitializeCustomStates.
    /// </summary>
    public class FetchStateMachine : NetworkStateMachine<IState>
    {
        #region Inspector

        [Header("References")]
        [SerializeField] public NpcBehaviour _npcBehaviour;
        [SerializeField] public AIInputProvider _pawnInputProvider;
        [SerializeField] public Pawn _pawn;
        [SerializeField] public RandomEventPlaySync _followEventPlay;
        /// <summary>
        /// An empty array means no prop is spawned. A null entry, or one without a NetworkIdentity,
        /// yields no prop for that roll, and the roll is not retried.
        /// </summary>
        [SerializeField] private NetworkPuppetProp[] _randomHeldProps;
        [SerializeField] private GameObject _despawnVfxPrefab;

        [Header("Eye Scream FX")]
        [SerializeField] private Renderer _eyeRenderer;
        [SerializeField] private Material _eyeScreamMaterial;
        /// <summary>
        /// This must be a valid index into the eye renderer's shared materials, because Start and
        /// both swap paths index the array directly.
        /// </summary>
        [SerializeField] private int _eyeMaterialIndex;
        [SerializeField] private EventReference _screamSfxLoopEvent;
        
        [Header("State Config")]
        [SerializeField, BoxAreaContainer(""), Space(12f)] private Roaming.Settings _roamingSettings;
        [SerializeField, BoxAreaContainer(""), Space(12f)] private Caution.Settings _cautionSettings;
        [SerializeField, BoxAreaContainer(""), Space(12f)] private Alert.Settings _alertSettings;
        /// <summary>
        /// Passed to the wait component built in OnInitializeCustomStates, which queues a Caution
        /// retreat when its time runs out.
        /// </summary>
        [SerializeField, BoxAreaContainer(""), Space(5f)] private global::Utilities.RangeFloat _maxTimeRetreatDurationRange;

        [Header("Settings")]
        [SerializeField, Min(0f)] private float _pawnLookMaxAngle = 125f;
        /// <summary>
        /// The minimum keeps the division in Update away from zero.
        /// </summary>
        [SerializeField, Min(0.01f)] private float _layerWeightLerpDuration = 0.5f;

        #endregion
        
        #region SyncVar
        
        /// <summary>
        /// Mirror replicates these from the server and runs each named hook on change. The
        /// Network-prefixed properties read and write the same fields.
        /// </summary>
        [NonSerialized, SyncVar(hook = nameof(OnIsSuspiciousChanged))] public bool isSuspicious;
        public bool NetworkisSuspicious { get => isSuspicious; set => isSuspicious = value; }
        [NonSerialized, SyncVar(hook = nameof(OnIsAlertedChanged))] public bool isAlerted;
        public bool NetworkisAlerted { get => isAlerted; set => isAlerted = value; }
        [NonSerialized, SyncVar(hook = nameof(OnIsAttackingChanged))] public bool isAttacking;
        public bool NetworkisAttacking { get => isAttacking; set => isAttacking = value; }
        /// <summary>
        /// Both are written once by CopyPawnIdentity on the server.
        /// </summary>
        [NonSerialized, SyncVar(hook = nameof(OnCostumeThemeIdChanged))] public int costumeThemeId;
        [NonSerialized, SyncVar(hook = nameof(OnPlayerNameChanged))] public string playerName;
        
        #endregion

        #region State

        private ViewStateMoveJump viewMoveJumpState;
        private ControllerStateMoveJump controllerMoveJumpState;
        /// <summary>
        /// Built once per machine in OnInitializeCustomStates and public, so code outside this
        /// class can reach the same timer.
        /// </summary>
        public StateWaitPersistentComponent waitRetreatComp;
        /// <summary>
        /// The original is the renderer's own shared material, kept for restoring. The scream one
        /// is a per-NPC copy made in Start.
        /// </summary>
        private Material _eyeOriginalMaterialInst;
        private Material _eyeScreamMaterialInst;
        /// <summary>
        /// Update moves _currentLayerWeight toward _targetLayerWeight while _isLerpingLayerWeight
        /// is set.
        /// </summary>
        private bool _isLerpingLayerWeight;
        private float _layerWeightLerpStartTime;
        private float _currentLayerWeight;
        private float _targetLayerWeight;
        private int _upperOverrideLayerIndex;
        [NonSerialized] public int hitCount;
        private GameObject _heldPropInstance;
        [NonSerialized] public GameObject hitboxObj;
        /// <summary>
        /// Checked with isValid before starting a new loop, so at most one scream loop runs per
        /// NPC.
        /// </summary>
        private EventInstance _screamSfxLoopInstance;

        #endregion

        protected override void Awake()
        {
            base.Awake();

            // Cached once. The reveal, scream and fade code all address the upper-body override
            // layer through this index.
            _upperOverrideLayerIndex = _npcBehaviour.Animator.GetLayerIndex("UpperOverride");
        }

        private void Start()
        {
            // FixedUpdate dereferences both cached states without a null check, so it relies on
            // Start having run first.
            viewMoveJumpState = _pawn.ViewStateMachine.MoveJumpState;
            controllerMoveJumpState = _pawn.ControllerStateMachine.MoveJumpState;
            // Stored before any swap, so the stop-attack path can put the original back.
            _eyeOriginalMaterialInst = _eyeRenderer.sharedMaterials[_eyeMaterialIndex];
            _eyeScreamMaterialInst = new Material(_eyeScreamMaterial);
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            _pawn.Blackboard.IsHidingLocks++; // lock scanning as a strategy target
            _pawn.Hurtbox.DeathInvulnerableLocks++; // lock being able to die
            // The hit handler is subscribed only on the server.
            _pawn.Hurtbox.HitEvent += OnPawnHit;

            InitializeMimicCopy();
            // Invoke defers the prop spawn by one second, so it runs after OnStartServer has
            // returned.
            Invoke(nameof(SpawnRandomProp), 1f);
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            if (_heldPropInstance != null)
            {
                // Destroying through NetworkServer removes the object on every client. Clearing
                // the field makes a later stop skip it.
                NetworkServer.Destroy(_heldPropInstance);
                _heldPropInstance = null;
            }

            if (hitboxObj != null)
            {
                NetworkServer.Destroy(hitboxObj);
                hitboxObj = null;
            }
        }

        private void SpawnRandomProp()
        {
            if (_heldPropInstance != null)
            {
                NetworkServer.Destroy(_heldPropInstance);
            }
            
            if (_randomHeldProps.Length == 0)
            {
                return;
            }

            // Integer Random.Range excludes the maximum, so with 3 props the index is 0, 1 or 2.
            var randomProp = _randomHeldProps[Random.Range(0, _randomHeldProps.Length)];

            if (randomProp != null && randomProp.TryGetComponent<NetworkIdentity>(out var networkIdentity))
            {
                _heldPropInstance = GameManager.SpawnNetworkPrefab(networkIdentity, transform.position, transform.rotation);
                if (_heldPropInstance.TryGetComponent<NetworkPuppetProp>(out var puppetProp))
                {
                    // The server marks the new prop as held by the pawn's prop interactions. The
                    // RPC then registers the prop with each client's NPC toggler.
                    puppetProp.ServerHandleHeld(_pawn.PropInteractions, true);
                }
                
                RpcAddHeldPropToToggler(_heldPropInstance);
            }
        }

        private void OnPawnHit()
        {
            Debug.Log("[FetchStateMachine] OnPawnHit " + _npcBehaviour.name);
            // Forwards the hit with the fixed arguments 0, default and false, plus this object's
            // network identity.
            _npcBehaviour.OnHit(0, default, false, netIdentity);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            // Stopping with fade-out and then releasing frees the FMOD instance when the client
            // stops.
            if (_screamSfxLoopInstance.isValid())
            {
                _screamSfxLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                _screamSfxLoopInstance.release();
            }
        }

        #region FSM
        
        protected override IState GetInitialState()
        {
            return GetState<Roaming.IdleState>();
        }

        protected override void OnInitializeCustomStates()
        {
            // Built before the state groups. When its duration, taken from
            // _maxTimeRetreatDurationRange, elapses, it queues a transition to the Caution retreat
            // state.
            waitRetreatComp = new StateWaitPersistentComponent(_maxTimeRetreatDurationRange, () =>
            {
                EnqueueTransition<Caution.RetreatState>();
            });
            
            Roaming.Build(this, _roamingSettings);
            Caution.Build(this, _cautionSettings);
            Alert.Build(this, _alertSettings);
        }

        #endregion

        private void Update()
        {
            if (_isLerpingLayerWeight)
            {
                // t is the fraction of the fade duration elapsed. Because each frame lerps from
                // the already-moved current weight, the fade eases out. Example: with a 0.5 s
                // duration and 0.25 s gone, t is 0.5, so a weight of 0.8 becomes 0.4. When t
                // reaches 1 the weight lands on the target and the fade stops.
                var t = Mathf.Clamp01(((Time.time - _layerWeightLerpStartTime) / _layerWeightLerpDuration));
                _currentLayerWeight = Mathf.Lerp(_currentLayerWeight, _targetLayerWeight, t);
                _npcBehaviour.Animator.SetLayerWeight(_upperOverrideLayerIndex, _currentLayerWeight);

                if (t >= 1f)
                {
                    _isLerpingLayerWeight = false;
                }
            }
        }

        private void FixedUpdate()
        {
            // Only the server drives move input. A stopped agent gets a zero vector, so the pawn
            // does not keep its last input.
            if (isServer)
            {
                // set move input
                if (!_npcBehaviour.AIAgent.IsStopped)
                {
                    var aiMoveDir = _npcBehaviour.AIAgent.CalculateMoveDirection();
                    _pawnInputProvider.SetMoveInput(aiMoveDir);
                }
                else
                {
                    _pawnInputProvider.SetMoveInput(Vector3.zero);
                }
            }
            
            // set body turn at desired angle offset
            if (controllerMoveJumpState.MovementComponent != null)
            {
                // Runs on every instance, not only the server.
                controllerMoveJumpState.MovementComponent.SetTargetDirection(_npcBehaviour.CurrentAngleToTurn);
            }
                
            // set look position
            if (viewMoveJumpState.LookAtIKComponent != null)
            {
                if (_npcBehaviour.CurrentTarget != null)
                {
                    var lookPos = _npcBehaviour.CurrentTarget.position;

                    // Unsigned angle from 0 to 180 degrees, using the full 3D offset. With the
                    // default 125, a target directly behind (180) falls back to looking straight
                    // ahead.
                    var angleToTarget = Vector3.Angle(transform.forward, lookPos - transform.position);

                    // only do pawn look stuff if target is within angle
                    if (angleToTarget < _pawnLookMaxAngle)
                    {
                        // only look at pawn if we are actually targeting pawn
                        if (_npcBehaviour.CurrentTargetPawn != null)
                        {
                            lookPos = _npcBehaviour.CurrentTargetPawn.HeadBone.position;
                        }
                        
                        viewMoveJumpState.LookAtIKComponent.SetLookPosition(lookPos);
                        viewMoveJumpState.LookAtIKComponent.SetTargetLookPosition(lookPos);
                    }
                    else
                    {
                        // The fallback point is four units straight ahead, the same point used
                        // when there is no target.
                        viewMoveJumpState.LookAtIKComponent.SetLookPosition(transform.position + transform.forward * 4f);
                        viewMoveJumpState.LookAtIKComponent.SetTargetLookPosition(transform.position + transform.forward * 4f);
                    }
                }
                else
                {
                    viewMoveJumpState.LookAtIKComponent.SetLookPosition(transform.position + transform.forward * 4f); // look straight
                    viewMoveJumpState.LookAtIKComponent.SetTargetLookPosition(transform.position + transform.forward * 4f); // look straight
                }
            }
        }

        #region Actions

        [Server]
        public void Despawn()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Npc.Fetch.FetchStateMachine::Despawn()' called when server was not active");
                return;
            }

            // The VFX is spawned at the current position before the object is destroyed on the
            // network. The direct call covers an instance that is both server and client.
            RpcOnDespawned();

            if (isClient)
            {
                ClOnDespawned();
            }

            NetworkServer.Destroy(gameObject);
        }

        [ClientRpc]
        public void RpcOnDespawned()
        {
            ClOnDespawned();
        }

        private void ClOnDespawned()
        {
            VfxManager.Instance.SpawnVfx(_despawnVfxPrefab, transform.position, Quaternion.identity);
        }
        
        [Server]
        public void PlayRevealEvent()
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void ZALVIFEN.Npc.Fetch.FetchStateMachine::PlayRevealEvent()' called when server was not active");
                return;
            }
            
            RpcPlayRevealEvent();
        }

        [ClientRpc]
        private void RpcAddHeldPropToToggler(GameObject heldProp)
        {
            // heldProp can be null on a client where that object is not spawned. NPCs without a
            // toggler are skipped.
            if (heldProp != null && _npcBehaviour.npcToggler != null)
            {
                _npcBehaviour.npcToggler.AddGameObject(heldProp);
            }
        }
        
        [ClientRpc]
        public void RpcPlayRevealEvent()
        {
            // Plays on the UpperOverride layer only and leaves that layer's weight as it is.
            _npcBehaviour.Animator.Play("PawnFetchReveal", _upperOverrideLayerIndex);
        }

        #endregion
        
        #region On Sync hooks
        
        private IEnumerator ApplyEyeScreamMaterialDelayed()
        {
            // Unity's sharedMaterials returns a copy of the array. The copy is edited at the eye
            // slot and assigned back, or the renderer would not change.
            yield return new WaitForSeconds(0.12f);
            var sharedMaterials = _eyeRenderer.sharedMaterials;
            sharedMaterials[_eyeMaterialIndex] = _eyeScreamMaterialInst;
            _eyeRenderer.sharedMaterials = sharedMaterials;
        }

        private void InitializeMimicCopy()
        {
            var pawn = SelectRandomPlayer(out bool soloPlayer);
            CopyPawnIdentity(pawn, soloPlayer);
        }

        private Pawn SelectRandomPlayer(out bool soloPlayer)
        {
            // Null entries are dropped. The query is lazy, so Count and ElementAt each enumerate
            // it again.
            var players = GameManager.Instance.playersByPlayerId.Values
                .Where(p => p != null);

            var count = players.Count();
            // True only with exactly one player. With none it is false and null is returned.
            soloPlayer = count == 1;
            
            if (count == 0)
            {
                return null;
            }

            int index = Random.Range(0, count);
            return players.ElementAt(index);
        }
        
        /// <summary>
        /// With a chosen player the costume is always copied, but the name is copied only when
        /// several players exist, and a lone player gets a random name. With no player both are
        /// random. For example, a CostumeCount of 8 gives an id from 0 to 7.
        /// </summary>
        private void CopyPawnIdentity(Pawn pawn, bool soloPlayer = false)
        {
            if (pawn != null)
            {
                costumeThemeId = pawn.CostumeId;

                if (soloPlayer)
                {
                    playerName = UIManager.Instance.GetRandomPlayerName();
                    return;
                }
                playerName = pawn.PlayerName;
            }
            else
            {
                costumeThemeId = Random.Range(0, UIManager.Instance.CostumeCount);
                playerName = UIManager.Instance.GetRandomPlayerName();
            }
        }

        private void OnCostumeThemeIdChanged(int oldValue, int newValue)
        {
            // Mirror sets the field before calling the hook, so costumeThemeId already equals
            // newValue here.
            _pawn.PawnMaterial.ApplyCostume(costumeThemeId);
        }
        
        private void OnPlayerNameChanged(string oldValue, string newValue)
        {
            _pawn.PlayerName = newValue;
        }

        private void OnIsSuspiciousChanged(bool oldValue, bool newValue)
        {
        }

        private void OnIsAlertedChanged(bool oldValue, bool newValue)
        {
        }

        private void OnIsAttackingChanged(bool oldValue, bool newValue)
        {
            if (newValue)
            {
                // Starting an attack cancels any running fade and sets the layer fully on at once
                // before the scream plays.
                _isLerpingLayerWeight = false;
                _currentLayerWeight = 1f;
                _targetLayerWeight = 1f;
                _npcBehaviour.Animator.SetLayerWeight(_upperOverrideLayerIndex, 1f);
                _npcBehaviour.Animator.Play("PawnFetchScream", _upperOverrideLayerIndex);
                
                // A new loop is created only when none is valid, so repeated true values do not
                // stack sounds. When the NPC is shrunk, its shrunk parameter is set to 1 before
                // the loop is attached to this transform and started.
                if (_screamSfxLoopInstance.isValid() == false)
                {
                    if (Service.Get<AudioManager>(out var audioManager))
                    {
                        _screamSfxLoopInstance = audioManager.PlayLoopingEvent(_screamSfxLoopEvent, transform.position, 1f, true, _npcBehaviour.transform, false);
                        if (_npcBehaviour.IsShrunk)
                        {
                            _screamSfxLoopInstance.setParameterByName(_npcBehaviour.shrunkSfxParameterName, 1f);
                        }
                        RuntimeManager.AttachInstanceToGameObject(_screamSfxLoopInstance, transform);
                        _screamSfxLoopInstance.start();
                    }
                }
            }
            else
            {
                // Ending an attack fades the weight from its current value to zero in Update.
                // Meanwhile the layer cross-fades to the None state over 0.5 s and the loop fades
                // out.
                _targetLayerWeight = 0f;
                _layerWeightLerpStartTime = Time.time;
                _isLerpingLayerWeight = true;
            
                _npcBehaviour.Animator.CrossFadeInFixedTime("None", 0.5f, _upperOverrideLayerIndex);
                if (_screamSfxLoopInstance.isValid())
                {
                    _screamSfxLoopInstance.stop(STOP_MODE.ALLOWFADEOUT);
                    _screamSfxLoopInstance.release();
                }
            }
            
            //Eye Scream
            if (newValue == false)
            {
                // The original eye material is restored immediately, and the method returns before
                // the delayed scream swap.
                var sharedMaterials = _eyeRenderer.sharedMaterials;
                sharedMaterials[_eyeMaterialIndex] = _eyeOriginalMaterialInst;
                _eyeRenderer.sharedMaterials = sharedMaterials;
                return;
            }

            // Only reached when newValue is true. The swap waits 0.12 s inside the coroutine.
            StartCoroutine(ApplyEyeScreamMaterialDelayed());
        }

        #endregion
    }
}
