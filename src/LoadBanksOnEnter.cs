/*
 * On state entry asks the AudioManager service to load banks, and registers an enter interceptor
 * returning the load-complete flag.
 */
using BAP.HFSM;
using ZALVIFEN;

public class LoadBanksOnEnter : StateBehaviour
{
    private bool _isComplete = false;

    public override void OnEnter()
    {
        _isComplete = false;

        if (!Service.Get(out AudioManager audioManager))
            return; 

        audioManager.LoadBanks(() => _isComplete = true);
        
        Trigger.AddEnterInterceptor(() => _isComplete);
    }
}
