/*
 * Declares lock options and a serializable struct that groups a lock's state flags, configuration
 * and unlock requirements. The struct is filled through one constructor in which every parameter
 * has a default.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public enum ApproachSide { Front, Back, Both }

    public enum LockType { LockAndKey, Slider }

    [System.Serializable]
    public struct LockStateData
    {
        [Header("Lock State")]
        public bool isLockable;

        public bool isLocked;
        public bool isUnlocking;
        public bool isLocking;

        [Header("Lock Configuration")]
        public bool needsKey;
        public LockType lockType;
        public ApproachSide approachSide;
        public bool isApproachSideValid;

        [Header("Unlock Requirements")]
        public bool requiresCorrectSide;

        public bool requiresSpecificAngle;

        /// <summary>
        /// A parameterless new LockStateData() or default zero-fills the struct, which leaves
        /// approachSide as Front; calling this constructor with any argument makes approachSide
        /// Both unless it is given explicitly.
        /// </summary>
        public LockStateData(
            bool lockable = false,
            bool locked = false,
            bool unlocking = false,
            bool locking = false,
            bool needsKey = false,
            LockType type = LockType.LockAndKey,
            ApproachSide side = ApproachSide.Both,
            bool approachValid = false,
            bool needsCorrectSide = false,
            bool needsSpecificAngle = false)
        {
            isLockable = lockable;
            isLocked = locked;
            isUnlocking = unlocking;
            isLocking = locking;
            this.needsKey = needsKey;
            lockType = type;
            approachSide = side;
            isApproachSideValid = approachValid;
            requiresCorrectSide = needsCorrectSide;
            requiresSpecificAngle = needsSpecificAngle;
        }
    }
}
