// Stand-in for the render pipeline's Volume, VolumeProfile, VolumeComponent and volume parameters (UnityEngine.Rendering): they keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter()
        {
        }

        protected VolumeParameter(T value, bool overrideState)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public static implicit operator T(VolumeParameter<T> prop)
        {
            return prop.m_Value;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false)
            : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false)
            : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Math.Max(value, min); }
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false)
            : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get { return m_Value; }
            set { m_Value = Math.Clamp(value, min, max); }
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>())
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }

            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent
        {
            return TryGet(out T _);
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate is T match)
                {
                    component = match;
                    return true;
                }
            }

            component = null;
            return false;
        }
    }

    public class Volume : MonoBehaviour
    {
        [SerializeField]
        private VolumeProfile m_SharedProfile;

        private VolumeProfile _profile;

        public bool isGlobal = true;
        public float weight = 1f;
        public float priority;

        public VolumeProfile sharedProfile
        {
            get { return m_SharedProfile; }
            set
            {
                m_SharedProfile = value;
                _profile = null;
            }
        }

        public VolumeProfile profile
        {
            get { return _profile ?? m_SharedProfile; }
            set { _profile = value; }
        }
    }
}
