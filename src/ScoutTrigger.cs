/*
 * When a collider enters this trigger, every configured TriggerAnimatedTransform fires if that
 * collider has a Scout component. It also fires for a Pawn component when triggerOnPlayer is set.
 * Each entry logs the collider's name.
 */
using UnityEngine;
using ZALVIFEN;

public class ScoutTrigger : MonoBehaviour
{
    [SerializeField]
    private bool triggerOnPlayer;

    [SerializeField]
    private TriggerAnimatedTransform[] triggerableComponents;

    private void OnTriggerEnter(Collider other)
    {
        Debug.Log($"ScoutTrigger OnTriggerEnter {other.name}");
        if (other.TryGetComponent(out Scout scout))
        {
            Debug.Log($"ScoutTrigger TriggerComponents");
            TriggerComponents();
            // Returning here keeps a collider with both components from firing the set twice.
            return;
        }

        if (triggerOnPlayer)
        {
            if (other.TryGetComponent(out Pawn pawn))
            {
                TriggerComponents();
            }
        }
    }

    private void TriggerComponents()
    {
        Debug.Log($"ScoutTrigger TriggerComponents");
        if (triggerableComponents != null)
        {
            foreach (var component in triggerableComponents)
            {
                component.Trigger();
            }
        }
    }
}
