// Stand-in for Unity's Animator and animation assets (UnityEngine): the Animator keeps and returns the parameters,
// layer weights and states set on it; nothing is animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct AnimatorStateInfo
    {
        internal int m_Name;
        internal int m_FullPath;
        internal float m_NormalizedTime;
        internal float m_Length;
        internal float m_Speed;

        public int shortNameHash => m_Name;
        public int fullPathHash => m_FullPath;
        public float normalizedTime => m_NormalizedTime;
        public float length => m_Length;
        public float speed => m_Speed;

        public bool IsName(string name)
        {
            int hash = Animator.StringToHash(name);
            return hash == m_Name || hash == m_FullPath;
        }
    }

    public sealed class AnimationClip : Object
    {
        [SerializeField] private float m_Length = 1f;

        /// <summary>
        /// Settable in this stub, with a default of 1 second. In Unity a clip's length is
        /// read-only.
        /// </summary>
        public float length { get => m_Length; set => m_Length = value; }
    }

    public class RuntimeAnimatorController : Object
    {
        [SerializeField] private AnimationClip[] m_Clips = new AnimationClip[0];
        [SerializeField] private List<string> m_Layers = new List<string> { "Base Layer" };

        public AnimationClip[] animationClips
        {
            get => (AnimationClip[])m_Clips.Clone();
            set => m_Clips = value ?? new AnimationClip[0];
        }

        internal List<string> Layers => m_Layers;
    }

    public class Animator : Behaviour
    {
        private sealed class LayerState
        {
            public string Name;
            public float Weight;
            public int StateHash;
            public string StateName;
            public double StateStartTime;
            public double TransitionEnd;
        }

        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();

        [SerializeField] private RuntimeAnimatorController m_Controller;
        [SerializeField] private float m_Speed = 1f;
        private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private readonly List<LayerState> _layers = new List<LayerState>();

        public RuntimeAnimatorController runtimeAnimatorController { get => m_Controller; set => m_Controller = value; }
        public float speed { get => m_Speed; set => m_Speed = value; }

        public static int StringToHash(string name)
        {
            if (name == null)
            {
                return 0;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (char ch in name)
            {
                crc ^= (byte)ch;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1u) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            int hash = (int)~crc;
            lock (_names)
            {
                _names[hash] = name;
            }
            return hash;
        }

        private static string NameOf(int hash)
        {
            lock (_names)
            {
                return _names.TryGetValue(hash, out string n) ? n : null;
            }
        }

        private List<LayerState> Layers
        {
            get
            {
                if (_layers.Count == 0)
                {
                    List<string> names = m_Controller != null ? m_Controller.Layers : new List<string> { "Base Layer" };
                    for (int i = 0; i < names.Count; i++)
                    {
                        _layers.Add(new LayerState { Name = names[i], Weight = i == 0 ? 1f : 0f });
                    }
                }
                return _layers;
            }
        }

        public int layerCount => Layers.Count;

        // Layers come from the controller asset, which is not here: a layer name not yet known joins as a new layer.
        public int GetLayerIndex(string layerName)
        {
            List<LayerState> layers = Layers;
            for (int i = 0; i < layers.Count; i++)
            {
                if (layers[i].Name == layerName)
                {
                    return i;
                }
            }
            if (string.IsNullOrEmpty(layerName))
            {
                return -1;
            }
            layers.Add(new LayerState { Name = layerName, Weight = 0f });
            return layers.Count - 1;
        }

        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < Layers.Count ? Layers[layerIndex].Weight : 0f;

        public void SetLayerWeight(int layerIndex, float weight)
        {
            if (layerIndex >= 0 && layerIndex < Layers.Count)
            {
                Layers[layerIndex].Weight = weight;
            }
        }

        private sealed class TriggerValue
        {
            public bool Set;
        }

        public void SetFloat(string name, float value) => _parameters[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _parameters[id] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);

        /// <summary>
        /// Damping here is a linear step. Going from 0 toward 10 with dampTime 0.5 and deltaTime
        /// 0.1 gives t = 0.2, so the value becomes 2. Unity smooths a damped float with its own
        /// damper, so its results differ.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            float current = GetFloat(id);
            float t = dampTime > 0f ? Mathf.Clamp01(deltaTime / dampTime) : 1f;
            _parameters[id] = Mathf.Lerp(current, value, t);
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _parameters.TryGetValue(id, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => _parameters[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => _parameters[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => _parameters.TryGetValue(id, out object v) && v is int i ? i : 0;
        public void SetBool(string name, bool value) => _parameters[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _parameters[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id)
        {
            if (!_parameters.TryGetValue(id, out object v))
            {
                return false;
            }
            return v is bool b ? b : v is TriggerValue t && t.Set;
        }

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// Nothing in this stub consumes a trigger, so it stays set until ResetTrigger or Rebind.
        /// In Unity, a transition that fires on a trigger resets it.
        /// </summary>
        public void SetTrigger(int id) => _parameters[id] = new TriggerValue { Set = true };
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _parameters[id] = new TriggerValue { Set = false };

        /// <summary>
        /// Here layer -1 maps to layer 0, and an index past the end adds placeholder layers. In
        /// Unity, -1 in Play or CrossFade picks the first layer that holds the named state.
        /// </summary>
        private LayerState LayerAt(int layer)
        {
            if (layer < 0)
            {
                layer = 0;
            }
            List<LayerState> layers = Layers;
            while (layers.Count <= layer)
            {
                layers.Add(new LayerState { Name = "Layer " + layers.Count });
            }
            return layers[layer];
        }

        private void EnterState(int stateHash, string name, int layer, double fadeSeconds)
        {
            LayerState l = LayerAt(layer);
            l.StateHash = stateHash;
            l.StateName = name ?? NameOf(stateHash);
            l.StateStartTime = Time.timeAsDouble;
            l.TransitionEnd = Time.timeAsDouble + Math.Max(0.0, fadeSeconds);
        }

        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);
        public void Play(string stateName, int layer) => Play(stateName, layer, float.NegativeInfinity);
        /// <summary>
        /// This stub ignores normalizedTime and always restarts the state at the current time.
        /// Unity starts the state at that fraction of its length.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => EnterState(StringToHash(stateName), stateName, layer, 0.0);
        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);
        public void Play(int stateNameHash, int layer, float normalizedTime) => EnterState(stateNameHash, null, layer, 0.0);

        public void CrossFade(string stateName, float normalizedTransitionDuration) => CrossFade(stateName, normalizedTransitionDuration, -1, float.NegativeInfinity);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => CrossFade(stateName, normalizedTransitionDuration, layer, float.NegativeInfinity);
        /// <summary>
        /// This stub takes the duration as seconds and ignores the time offsets. In Unity a
        /// normalized duration is a fraction of the state's length.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => EnterState(StringToHash(stateName), stateName, layer, normalizedTransitionDuration);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset, float normalizedTransitionTime) => EnterState(StringToHash(stateName), stateName, layer, normalizedTransitionDuration);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration) => CrossFade(stateHashName, normalizedTransitionDuration, -1, float.NegativeInfinity);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer) => CrossFade(stateHashName, normalizedTransitionDuration, layer, float.NegativeInfinity);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) => EnterState(stateHashName, null, layer, normalizedTransitionDuration);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset, float normalizedTransitionTime) => EnterState(stateHashName, null, layer, normalizedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => EnterState(StringToHash(stateName), stateName, -1, fixedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) => EnterState(StringToHash(stateName), stateName, layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => EnterState(StringToHash(stateName), stateName, layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer, float fixedTimeOffset, float normalizedTransitionTime) => EnterState(StringToHash(stateName), stateName, layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration) => EnterState(stateHashName, null, -1, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer) => EnterState(stateHashName, null, layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset) => EnterState(stateHashName, null, layer, fixedTransitionDuration);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer, float fixedTimeOffset, float normalizedTransitionTime) => EnterState(stateHashName, null, layer, fixedTransitionDuration);

        // Stand-in only: the name of the state last played or cross-faded to on a layer.
        public string GetCurrentStateName(int layerIndex) => LayerAt(layerIndex).StateName;

        public bool IsInTransition(int layerIndex) => Time.timeAsDouble < LayerAt(layerIndex).TransitionEnd;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            LayerState l = LayerAt(layerIndex);
            float elapsed = (float)(Time.timeAsDouble - l.StateStartTime) * m_Speed;
            // Length is fixed at 1 here, so normalizedTime is the seconds since the state was
            // entered times speed: 3 s at speed 2 gives 6. Unity divides by the state's real
            // length.
            return new AnimatorStateInfo { m_Name = l.StateHash, m_FullPath = l.StateHash, m_NormalizedTime = elapsed, m_Length = 1f, m_Speed = m_Speed };
        }

        public void Rebind()
        {
            _parameters.Clear();
            _layers.Clear();
        }

        /// <summary>
        /// Empty in this stub, so nothing is evaluated or animated. In Unity this method advances
        /// the Animator by deltaTime.
        /// </summary>
        public void Update(float deltaTime)
        {
        }
    }
}
