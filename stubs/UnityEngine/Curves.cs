// Stand-in for Unity's AnimationCurve, Keyframe and Gradient (UnityEngine): real evaluation.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keyframes are kept sorted by time in AnimationCurve. Evaluate maps a time outside the first
    /// and last key through the pre- or post-wrap mode, then finds the surrounding pair of keys and
    /// blends them as a cubic Hermite segment scaled by the gap between them. Gradient keeps color
    /// and alpha keys as separate sorted copies. It evaluates each track on its own, lerping
    /// between neighbours or taking the later key in Fixed mode, then joins the two into one Color.
    /// </summary>
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    [Serializable]
    public struct Keyframe
    {
        /// <summary>
        /// Unlike Unity's Keyframe, no tangent weights or weighted mode are stored, so Evaluate
        /// always treats segments as unweighted Hermite curves.
        /// </summary>
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = inTangent;
            m_OutTangent = outTangent;
        }


        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private List<Keyframe> m_Keys = new List<Keyframe>();
        [SerializeField] private WrapMode m_PreWrapMode = WrapMode.ClampForever;
        [SerializeField] private WrapMode m_PostWrapMode = WrapMode.ClampForever;

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys = new List<Keyframe>(value ?? new Keyframe[0]);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public Keyframe this[int index] => m_Keys[index];

        public int length => m_Keys.Count;

        public WrapMode preWrapMode { get => m_PreWrapMode; set => m_PreWrapMode = value; }
        public WrapMode postWrapMode { get => m_PostWrapMode; set => m_PostWrapMode = value; }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time)
                {
                    return -1;
                }
            }
            m_Keys.Add(key);
            m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            return m_Keys.IndexOf(key);
        }

        private static float Wrap(float t, float start, float end, WrapMode mode)
        {
            float len = end - start;
            if (len <= 0f)
            {
                return start;
            }
            switch (mode)
            {
                case WrapMode.Loop:
                    return start + Mathf.Repeat(t - start, len);
                case WrapMode.PingPong:
                    return start + Mathf.PingPong(t - start, len);
                default:
                    return Mathf.Clamp(t, start, end);
            }
        }

        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0)
            {
                return 0f;
            }
            if (n == 1)
            {
                return m_Keys[0].value;
            }
            float start = m_Keys[0].time;
            float end = m_Keys[n - 1].time;
            if (time < start)
            {
                time = Wrap(time, start, end, m_PreWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, end, m_PostWrapMode);
            }
            for (int i = 0; i < n - 1; i++)
            {
                Keyframe a = m_Keys[i];
                Keyframe b = m_Keys[i + 1];
                if (time > b.time)
                {
                    continue;
                }
                float dt = b.time - a.time;
                if (dt <= 0f)
                {
                    return b.value;
                }
                if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
                {
                    return a.value;
                }
                float s = (time - a.time) / dt;
                float s2 = s * s;
                float s3 = s2 * s;
                float h00 = 2f * s3 - 3f * s2 + 1f;
                float h10 = s3 - 2f * s2 + s;
                float h01 = -2f * s3 + 3f * s2;
                float h11 = s3 - s2;
                return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
            }
            return m_Keys[n - 1].value;
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        [SerializeField] private GradientMode m_Mode;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            // Any number of keys is accepted here, whereas Unity's Gradient allows at most eight
            // color keys and eight alpha keys.
            set => m_ColorKeys = Sorted(value);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value);
        }

        public GradientMode mode { get => m_Mode; set => m_Mode = value; }

        private static GradientColorKey[] Sorted(GradientColorKey[] keys)
        {
            var copy = (GradientColorKey[])(keys ?? new GradientColorKey[0]).Clone();
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        private static GradientAlphaKey[] Sorted(GradientAlphaKey[] keys)
        {
            var copy = (GradientAlphaKey[])(keys ?? new GradientAlphaKey[0]).Clone();
            Array.Sort(copy, (a, b) => a.time.CompareTo(b.time));
            return copy;
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        internal static Gradient TwoColors(Color a, Color b)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 1f) }, new[] { new GradientAlphaKey(a.a, 0f), new GradientAlphaKey(b.a, 1f) });
            return g;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                c = m_ColorKeys[m_ColorKeys.Length - 1].color;
                if (time <= m_ColorKeys[0].time)
                {
                    c = m_ColorKeys[0].color;
                }
                else
                {
                    for (int i = 0; i < m_ColorKeys.Length - 1; i++)
                    {
                        GradientColorKey a = m_ColorKeys[i];
                        GradientColorKey b = m_ColorKeys[i + 1];
                        if (time <= b.time)
                        {
                            // In this stub PerceptualBlend takes the same straight RGB Lerp as
                            // Blend, while Unity blends that mode in a perceptual color space.
                            c = m_Mode == GradientMode.Fixed ? b.color : Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                            break;
                        }
                    }
                }
            }
            float alpha = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                alpha = m_AlphaKeys[m_AlphaKeys.Length - 1].alpha;
                if (time <= m_AlphaKeys[0].time)
                {
                    alpha = m_AlphaKeys[0].alpha;
                }
                else
                {
                    for (int i = 0; i < m_AlphaKeys.Length - 1; i++)
                    {
                        GradientAlphaKey a = m_AlphaKeys[i];
                        GradientAlphaKey b = m_AlphaKeys[i + 1];
                        if (time <= b.time)
                        {
                            alpha = m_Mode == GradientMode.Fixed ? b.alpha : Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                            break;
                        }
                    }
                }
            }
            c.a = alpha;
            return c;
        }
    }
}
