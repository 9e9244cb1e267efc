/*
 * Chooses the pawn's move target and writes it to its AIInputProvider. ApplyTarget is called from
 * Initialize, SetExternalTarget, the ExternalControlEnabled setter and every server Update, so the
 * latest inputs take effect at once and are then held. A dead pawn has its move target cleared and
 * no new one applied.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    // An AI pawn summoned by a spell: on the server it walks after its caster through its AI input, or, once
    // put under external control, after whatever target the spell sets (standing still without one).
    public class PawnAIFollower : NetworkBehaviour, ISpellSpawnable
    {
        [Header("References")]
        [SerializeField] private Pawn _pawn;
        [SerializeField] private AIInputProvider _aiInput;

        [Header("Follow")]
        [Tooltip("How close it stays to its caster while following")]
        [SerializeField] private float _followStoppingDistance = 2f;

        private NetworkIdentity _caster;
        private Spell _ownerSpell;
        private Transform _externalTarget;
        private bool _externalControlEnabled;

        public NetworkIdentity Caster => _caster;
        public Spell OwnerSpell => _ownerSpell;
        public Pawn Pawn => _pawn;

        public bool ExternalControlEnabled
        {
            get => _externalControlEnabled;
            set
            {
                _externalControlEnabled = value;
                // Applies the new mode straight away instead of waiting for the next Update.
                ApplyTarget();
            }
        }

        private void Awake()
        {
            if (_pawn == null)
                _pawn = GetComponent<Pawn>();

            if (_aiInput == null)
                _aiInput = GetComponent<AIInputProvider>();
        }

        public void Initialize(NetworkIdentity caster, Spell ownerSpell)
        {
            _caster = caster;
            _ownerSpell = ownerSpell;
            ApplyTarget();
        }

        public void SetExternalTarget(Transform target)
        {
            _externalTarget = target;
            ApplyTarget();
        }

        // Lets go of whatever it carries and stops following anything.
        public void DropAllItemsAndClearTargets()
        {
            // Props are dropped only on the server. The targets are cleared on every peer, and
            // because both are now null, later Updates keep the move target empty.
            if (isServer && _pawn != null)
                _pawn.SvDropAllProps();

            _externalTarget = null;
            _caster = null;

            if (_aiInput != null)
                _aiInput.MoveTarget = null;
        }

        private void Update()
        {
            if (!isServer)
                return;

            // Returns before ApplyTarget, so a dead pawn never regains a target.
            if (_pawn != null && _pawn.IsDead)
            {
                if (_aiInput != null && _aiInput.MoveTarget != null)
                    _aiInput.MoveTarget = null;

                return;
            }

            ApplyTarget();
        }

        private void ApplyTarget()
        {
            if (!isServer || _aiInput == null)
                return;

            // Under external control with no target set, the result is null and the pawn stands
            // still. The caster is then ignored even if present.
            Transform target = _externalControlEnabled ? _externalTarget : (_caster != null ? _caster.transform : null);
            // Writes only on a change.
            if (_aiInput.MoveTarget != target)
                _aiInput.MoveTarget = target;

            // External mode leaves the stopping distance at whatever was last set.
            if (!_externalControlEnabled)
                _aiInput.StoppingDistance = _followStoppingDistance;
        }
    }
}
