using Mirror;

namespace ZALVIFEN
{
    // A hidden star in the world; once a player interacts with it, the graffiti spell's secret spot opens.
    public class StarInteractor : Interactable
    {
        [SyncVar] public bool done;

        protected override void Awake()
        {
            base.Awake();
            SvOnInteractAction += OnInteracted;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            SvOnInteractAction -= OnInteracted;
        }

        private void OnInteracted(Interactable interactable, NetworkIdentity identity)
        {
            done = true;
        }
    }
}
