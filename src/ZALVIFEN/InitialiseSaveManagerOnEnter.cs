/*
 * A state behaviour that initialises the registered save manager with a set number of slots. It
 * skips this when the manager already has slots, and only warns if no manager is registered.
 */
using BAP.HFSM;
using UnityEngine;

namespace ZALVIFEN
{
    // Loads the save slots the first time the state is entered.
    public class InitialiseSaveManagerOnEnter : StateBehaviour
    {
        /// <summary>
        /// The slot count used when the constructor is given none.
        /// </summary>
        public const int DefaultSlotCount = 3;

        private readonly int _slotCount;

        public InitialiseSaveManagerOnEnter(int slotCount = DefaultSlotCount)
        {
            _slotCount = slotCount;
        }

        public override void OnEnter()
        {
            if (!Service.Get(out SaveManager saveManager))
            {
                Debug.LogWarning("[InitialiseSaveManagerOnEnter] No SaveManager registered");
                return;
            }

            // A positive slot count means an earlier entry already initialised the manager, so
            // entering this state again does not reset it.
            if (saveManager.SlotCount > 0)
                return;

            saveManager.Initialise(_slotCount);
        }
    }
}
