/*
 * Holds a scene-wide set of debug flags behind a static Instance that the first copy to awake
 * claims.
 */
using UnityEngine;

namespace ZALVIFEN.Debugging
{
    // Development switches, one per scene; gameplay code asks the live instance.
    public class DebugManager : MonoBehaviour
    {
        public static DebugManager Instance { get; private set; }

        [Header("Spells")]
        public bool showSecretSpells;

        [Header("Entities")]
        public bool entityDebugEnabled;

        [Header("Console")]
        [SerializeField] private bool logConsoleShown;

        public bool LogConsoleIsShown => logConsoleShown;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // A later copy destroys only this component, not its GameObject; OnDestroy clears
                // Instance only when the claiming copy goes.
                Destroy(this);
                return;
            }

            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
