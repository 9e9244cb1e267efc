/*
 * When InstallServices is called, registers each listed component with Service under its runtime
 * type, logging and skipping empty slots.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // Registers the scene's manager components with the service locator.
    public class SceneServiceInstaller : MonoBehaviour
    {
        [Header("Services")]
        [SerializeField] private MonoBehaviour[] _services = new MonoBehaviour[0];

        public void InstallServices()
        {
            foreach (MonoBehaviour service in _services)
            {
                if (service == null)
                {
                    Debug.LogWarning($"[SceneServiceInstaller] {name} has an empty service slot");
                    continue;
                }

                // Service keys entries by runtime type, so when two slots hold the same component
                // type the later one stays registered.
                Service.Register(service);
            }
        }
    }
}
