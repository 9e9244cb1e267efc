using UnityEngine;

namespace Utils
{
    // Hides parts of an object for the local player only (e.g. a scouting prop's own mesh in front of the camera).
    public class LocalObjectDisabler : MonoBehaviour
    {
        [SerializeField] private GameObject[] objectsToDisable = new GameObject[0];
        [SerializeField] private Renderer[] renderersToDisable = new Renderer[0];

        /// <summary>
        /// Only hides; nothing here turns them back on. Null entries are skipped.
        /// </summary>
        public void Disable()
        {
            foreach (GameObject target in objectsToDisable)
            {
                if (target != null)
                {
                    target.SetActive(false);
                }
            }

            foreach (Renderer target in renderersToDisable)
            {
                if (target != null)
                {
                    // The GameObject and its other components stay active.
                    target.enabled = false;
                }
            }
        }
    }
}
