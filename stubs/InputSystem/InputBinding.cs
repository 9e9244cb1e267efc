// Stand-in for the Input System's InputBinding (UnityEngine.InputSystem).
using System;

namespace UnityEngine.InputSystem
{
    [Serializable]
    public struct InputBinding : IEquatable<InputBinding>
    {
        [Flags]
        public enum DisplayStringOptions
        {
            DontUseShortDisplayNames = 1 << 0,
            DontOmitDevice = 1 << 1,
            DontIncludeInteractions = 1 << 2,
            IgnoreBindingOverrides = 1 << 3
        }

        [SerializeField]
        private string m_Id;

        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            m_Id = null;
            this.path = path;
            this.action = action;
            this.groups = groups;
            this.processors = processors;
            this.interactions = interactions;
            this.name = name;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }

        public Guid id
        {
            get { return string.IsNullOrEmpty(m_Id) ? Guid.Empty : new Guid(m_Id); }
            set { m_Id = value.ToString(); }
        }

        public string path { get; set; }

        public string overridePath { get; set; }

        public string interactions { get; set; }

        public string processors { get; set; }

        public string groups { get; set; }

        public string action { get; set; }

        public bool isComposite { get; set; }

        public bool isPartOfComposite { get; set; }

        public string effectivePath => overridePath ?? path;

        /// <summary>
        /// Only overridePath counts here. Unity's hasOverrides is also true for interaction and
        /// processor overrides, which this stub does not have.
        /// </summary>
        public bool hasOverrides => overridePath != null;

        public string ToDisplayString(DisplayStringOptions options = default)
        {
            string shown = (options & DisplayStringOptions.IgnoreBindingOverrides) != 0 ? path : effectivePath;
            return BindingPathText.ToDisplay(shown, out _, out _, (options & DisplayStringOptions.DontOmitDevice) != 0);
        }

        public bool Equals(InputBinding other)
        {
            return m_Id == other.m_Id && path == other.path && overridePath == other.overridePath && action == other.action && name == other.name;
        }

        public override bool Equals(object obj)
        {
            return obj is InputBinding other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_Id, path, action);
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(action) ? effectivePath : action + ":" + effectivePath;
        }
    }
}
