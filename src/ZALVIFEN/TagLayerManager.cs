/*
 * Resolves the project's layer names to layer indices and layer masks once, in static fields, and
 * keeps the tag and layer names as constants for other code to use. The lookups run in PreAwake
 * from IPreAwake, so the statics are only valid after that call.
 */
using UnityEngine;

namespace ZALVIFEN
{

    public class TagLayerManager : MonoBehaviour, IPreAwake
    {
        public const string IgnoreCollisionTag = "IgnoreCollision";
        public const string EntityBlockerTag = "EntityBlocker";
        public const string TriggerPhysicalTag = "TriggerPhysical";
        public const string ObstacleBlockerTag = "ObstacleBlocker";
        
        public const string PropLayerName = "Prop";
        public const string EntityLayerName = "Entity";
        public const string ObstaclesLayerName = "Obstacles";
        public const string ObstaclesThroughLayerName = "ObstaclesThrough";
        public const string RagdollLayerName = "Ragdoll";
        public const string GibsLayerName = "Gibs";
        public const string FallZoneLayerName = "FallZone";

        public static int PropLayer;
        public static int EntityLayer;
        public static int RagdollLayer;
        public static int GibsLayer;
        public static int FallZoneLayer;
        
        public static LayerMask DefaultEntityPropsMask;
        public static LayerMask EntityMask;
        public static LayerMask PropMask;
        public static LayerMask ObstaclesLayerMask;
        public static LayerMask ObstaclesPropsLayerMask;

        public static TagLayerManager Instance;

        /// <summary>
        /// A newer instance destroys the previous instance's GameObject before replacing it.
        /// </summary>
        public void PreAwake()
        {
            if (Instance != null)
                Destroy(Instance.gameObject);

            Instance = this;

            // NameToLayer returns -1 for a layer name not defined in the project.
            PropLayer = LayerMask.NameToLayer(PropLayerName);
            EntityLayer = LayerMask.NameToLayer(EntityLayerName);
            RagdollLayer = LayerMask.NameToLayer(RagdollLayerName);
            GibsLayer = LayerMask.NameToLayer(GibsLayerName);
            FallZoneLayer = LayerMask.NameToLayer(FallZoneLayerName);
            
            // Each mask ORs together the bits of the named layers. For example, the default layer
            // plus the Prop and Entity layers gives the mask that covers all three.
            DefaultEntityPropsMask = LayerMask.GetMask("Default") | LayerMask.GetMask(PropLayerName) | LayerMask.GetMask(EntityLayerName);
            EntityMask = LayerMask.GetMask(EntityLayerName);
            PropMask = LayerMask.GetMask(PropLayerName);
            ObstaclesLayerMask = LayerMask.GetMask("Default") | LayerMask.GetMask(ObstaclesLayerName);
            ObstaclesPropsLayerMask = LayerMask.GetMask("Default") | LayerMask.GetMask(PropLayerName) | LayerMask.GetMask(ObstaclesLayerName);
        }
    }
}
