/*
 * Contract for objects a caller of type T can hover and interact with; hold interaction stays off
 * unless overridden.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public interface IInteractable<in T>
    {
        public void Interact(T identity);
        public bool CanInteract(T identity);

        public void OnHover(T identity);
        public void OnUnhover(T identity);

        public bool CanHoldInteract(T identity) => false;
        public void HoldInteract(T identity) { }
    }
}
