/*
 * On entering its state, initialises the registered localisation manager. If no manager is
 * registered, it logs a warning and does nothing.
 */
using BAP.HFSM;
using UnityEngine;

namespace ZALVIFEN
{
    public class InitialiseLocalisationOnEnter : StateBehaviour
    {
        public override void OnEnter()
        {
            if (!Service.Get(out LocalisationManager localisationManager))
            {
                Debug.LogWarning("[InitialiseLocalisationOnEnter] No LocalisationManager registered");
                return;
            }

            localisationManager.Initialise();
        }
    }
}
