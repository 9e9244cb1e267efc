/*
 * Base asset for a status. It holds the shared settings and UI data, plus a factory that builds a
 * Status runtime object for each pawn.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public abstract class StatusSO : ScriptableObject
    {
        #region Properties
        [Header("Settings")]
        [SerializeField] public float defaultDuration = 1;

        /// <summary>
        /// Read by code outside these classes. StatusProtection clears it at runtime on its own
        /// asset.
        /// </summary>
        [SerializeField] public bool singleInstance = true;

        /// <summary>
        /// Each concrete asset returns its matching Status subclass, bound to the given pawn.
        /// </summary>
        public abstract Status NewInstance(Pawn pawn);
        #endregion

        [Header("UI Config")]
        [SerializeField] public bool showUI = true;

        [SerializeField] public Sprite icon = null;

        [SerializeField] public string displayNameKey = null;

        [Tooltip("Consider the following statuses as the same type of this instance too.")]
        [SerializeField] public StatusSO[] singleInstanceSameStatusSO = null;
    }
}
