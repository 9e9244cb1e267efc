// Stand-in for Animation Rigging's TwoBoneIKConstraint (UnityEngine.Animations.Rigging): keeps its weight, solves nothing.
namespace UnityEngine.Animations.Rigging
{
    public class TwoBoneIKConstraint : MonoBehaviour
    {
        [SerializeField]
        private float m_Weight = 1f;

        public float weight
        {
            get { return m_Weight; }
            set { m_Weight = Mathf.Clamp01(value); }
        }
    }
}
