/*
 * On Start, gets the Light on this object and passes it to CullingManager's static RegisterLight
 * when a manager instance exists; without a Light, the component disables itself.
 */
using UnityEngine;

namespace ZALVIFEN.Utilities
{
    [RequireComponent(typeof(Light))]
    public class RegisterLightForCulling : MonoBehaviour
    {
        private Light _lightComponent;

        void Start()
        {
            _lightComponent = GetComponent<Light>();
            if (_lightComponent == null)
            {
                enabled = false;
                return;
            }

            if (CullingManager.Instance != null)
            {
                CullingManager.RegisterLight(_lightComponent);
            }
        }
    }
}
