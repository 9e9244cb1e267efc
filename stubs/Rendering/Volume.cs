// Stand-in for the render pipeline's Volume, VolumeProfile, VolumeComponent and volume parameters (UnityEngine.Rendering): they keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState;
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

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _))
            {
                throw new InvalidOperationException("Component already exists in the volume");
            }

            // The overrides argument is ignored, so each parameter keeps its own overrideState,
            // while Unity's Add sets every parameter of the new component to it.
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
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
        private VolumeProfile m_Profile;

        public float weight = 1f;

        public VolumeProfile profile
        {
            get { return m_Profile; }
            set { m_Profile = value; }
        }
    }
}
