using UnityEngine;

namespace ZALVIFEN
{
    // Runs the PreAwake of the scene's singleton managers, in the listed order, before any other script of
    // the scene wakes, so that their Awake finds every manager's Instance set.
    [DefaultExecutionOrder(-1000)]
    public class ScenePreAwake : MonoBehaviour
    {
        [Header("Managers")]
        [SerializeField] private MonoBehaviour[] _managers = new MonoBehaviour[0];

        private void Awake()
        {
            // Entries that don't implement IPreAwake, including empty array slots, are skipped
            // without a warning.
            foreach (MonoBehaviour manager in _managers)
            {
                if (manager is IPreAwake preAwake)
                {
                    preAwake.PreAwake();
                }
            }
        }
    }
}
