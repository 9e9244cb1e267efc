using System;
using UnityEngine;

namespace BAP.HFSM
{
    // A state machine kept as an asset: Initialise builds and starts it and creates the runner that
    // ticks it every frame; Tick is the asset's own per-frame work; Dispose stops it.
    public abstract class StateMachineAsset : ScriptableObject
    {
        [NonSerialized] private StateMachine _machine;
        [NonSerialized] private StateMachineRunner _runner;

        public StateMachine Machine => _machine;

        public virtual void Initialise()
        {
            Dispose();

            _machine = Build();
            if (_machine == null)
            {
                Debug.LogError($"[{GetType().Name}] Build returned no state machine");
                return;
            }

            GameObject runnerObject = new GameObject($"[{GetType().Name}]");
            DontDestroyOnLoad(runnerObject);
            _runner = runnerObject.AddComponent<StateMachineRunner>();
            _runner.Machine = _machine;

            _machine.Start();
        }

        public virtual void Tick()
        {
        }

        public virtual void Dispose()
        {
            if (_runner != null)
            {
                _runner.Machine = null;
                Destroy(_runner.gameObject);
                _runner = null;
            }

            _machine?.Dispose();
            _machine = null;
        }

        protected abstract StateMachine Build();
    }
}
