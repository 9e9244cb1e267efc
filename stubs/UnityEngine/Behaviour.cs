// Stand-in for Unity's Behaviour (UnityEngine).
namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                {
                    return;
                }
                m_Enabled = value;
                GameObject go = RawGameObject;
                if (go != null && !IsDestroyed && go.activeInHierarchy)
                {
                    if (value)
                    {
                        Lifecycle.Enable(this);
                    }
                    else
                    {
                        Lifecycle.Disable(this);
                    }
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && !IsDestroyed && RawGameObject != null && RawGameObject.activeInHierarchy;

        internal bool RawEnabled => m_Enabled;

        internal bool AwakeCalled;
        internal bool EnableCalled;
        internal bool StartCalled;

        // Called by the lifecycle for stand-in components that need to react to being enabled or disabled.
        internal virtual void OnStandInEnable()
        {
        }

        internal virtual void OnStandInDisable()
        {
        }
    }
}
