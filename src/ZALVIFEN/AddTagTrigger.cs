/*
 * Adds a fixed set of gameplay tags to a taggable object each time it is triggered. If no target
 * is assigned, it uses the TaggableObject on the same GameObject.
 */
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class AddTagTrigger : NetworkBehaviour, ITriggereable
    {
        [SerializeField]
        private TaggableObject taggableObject;
        [SerializeField]
        private GameplayTag[] tagsToAdd;

        void Awake()
        {
            if (taggableObject == null)
                taggableObject = GetComponent<TaggableObject>();
        }

        public void Trigger()
        {
            // A missing target or an empty tag list makes Trigger do nothing.
            if (taggableObject == null || tagsToAdd == null || tagsToAdd.Length == 0)
                return;

            foreach (var tag in tagsToAdd)
            {
                taggableObject.AddTag(tag);
            }
        }
    }
}
