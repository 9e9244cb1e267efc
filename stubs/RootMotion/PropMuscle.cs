// Stand-in for PuppetMaster's prop muscle (PropMuscle, RootMotion.Dynamics): the hand muscle that holds a prop.
// Setting currentProp asks for a prop; OnUpdate drops the old one and picks the new one up as activeProp.
using UnityEngine;

namespace RootMotion.Dynamics
{
    public class PropMuscle : MonoBehaviour
    {
        public PuppetMaster puppetMaster;
        public PuppetMasterProp currentProp;

        public PuppetMasterProp activeProp { get; private set; }

        public void OnUpdate()
        {
            if (currentProp == activeProp)
            {
                return;
            }

            if (activeProp != null)
            {
                activeProp.Release(this);
            }

            activeProp = currentProp;

            if (activeProp != null)
            {
                activeProp.PickUp(this);
            }
        }

        private void Update()
        {
            OnUpdate();
        }
    }
}
