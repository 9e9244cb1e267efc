/*
 * Switches a character between animated and physics-driven states. GatherRagdollBones collects the
 * child rigidbodies once, EnableRagdoll makes them simulate with colliders on while it hides the
 * listed objects and turns off the listed behaviours, and DisableRagdoll undoes each of these
 * steps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public class GenericRagdoll : MonoBehaviour
    {
        [Header("Settings")]
        [Tooltip("Total mass to distribute across all ragdoll bones")]
        public float totalMass = 20f;

        [Header("References")]
        [SerializeField] public Rigidbody[] ragdollBones;
        [SerializeField] public Behaviour[] disableComponents;
        [SerializeField] public GameObject[] deactiveObjects;

        public void GatherRagdollBones()
        {
            // Inactive children are searched too, because of the true argument. Any Rigidbody on
            // this object itself is left out, so the root body is never switched with the bones.
            var bones = new List<Rigidbody>();
            var rigidbodies = GetComponentsInChildren<Rigidbody>(true);
            
            foreach (var rb in rigidbodies)
            {
                // Exclude the root object and include only child bones
                if (rb.transform != transform)
                {
                    bones.Add(rb);
                }
            }
            
            ragdollBones = bones.ToArray();
        }

        public void EnableRagdollBones()
        {
            // Null entries are skipped, so gaps left in the inspector arrays cause no problem here
            // or in the loops below.
            foreach (var bone in ragdollBones)
            {
                if (bone != null) 
                {
                    bone.isKinematic = false;
                    bone.GetComponent<Collider>().enabled = true;
                }
            }
        }

        public void DisableRagdollBones()
        {
            foreach (var bone in ragdollBones)
            {
                if (bone != null) 
                {
                    bone.isKinematic = true;
                    bone.GetComponent<Collider>().enabled = false;
                }
            }
        }

        /// <summary>
        /// The two arrays are inverted on purpose: deactiveObjects are hidden and disableComponents
        /// are switched off while the ragdoll is active. DisableRagdoll restores both.
        /// </summary>
        public void EnableRagdoll()
        {
            EnableRagdollBones();
            foreach (var obj in deactiveObjects)
            {
                if (obj != null) obj.SetActive(false);
            }
            foreach (var comp in disableComponents)
            {
                if (comp != null) comp.enabled = false;
            }
        }

        public void DisableRagdoll()
        {
            DisableRagdollBones();
            foreach (var obj in deactiveObjects)
            {
                if (obj != null) obj.SetActive(true);
            }
            foreach (var comp in disableComponents)
            {
                if (comp != null) comp.enabled = true;
            }
        }
    }
}
