/*
 * Spawns networked replacements for objects laid out inside a room prefab and rewires their
 * references. ServerSpawnObjects walks networkSpawnables, checks each entry, spawns the registered
 * prefab at the room-relative pose and builds a map from each disabled in-room source object to
 * its live instance. ProcessOverrideInstanceField then uses that map to copy fields marked with
 * OverrideInstanceFieldAttribute from source components to instance components, remapping
 * component references to the spawned counterparts, before a RoomPersistence component, if
 * present, receives the same map. SpawnablesValid runs the same entry checks without spawning.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using ZALVIFEN;

// Important to make all gameplay rooms have this component
[ExecuteInEditMode]
public class GameplayRoom : MonoBehaviour, INetworkObjectSpawner
{
    public bool initialized = false;

    public int roomIndex = -1;

    [Space(10)]
    [SerializeField]
    public bool spawnNetworkedObjects = true;
    /// <summary>
    /// Passed straight through as the last argument of GameManager.SpawnNetworkPrefab for every
    /// spawned entry.
    /// </summary>
    [SerializeField]
    public bool trackSpawnedObjects = true;

    [Header("Networked Spawnables")]
    [SerializeField]
    public NetworkSpawnableInfo[] networkSpawnables = new NetworkSpawnableInfo[0];
    
    // This is filled by the "RoomPoint" script, found on gameobjects placed in rooms with the intent of when a generation is done,
    // the game can place networked gameplay elements there (like raider/entity gen, task gen, etc)
    [ReadOnly]
    public RoomPoint[] points = new RoomPoint[0];

    /// <summary>
    /// Pairs a registered network prefab with the disabled in-room object it replaces; the local
    /// pose and scale are relative to the room transform.
    /// </summary>
    [System.Serializable]
    public struct NetworkSpawnableInfo
    {
        [ReadOnly] public GameObject registeredPrefab;
        public GameObject instanceObj;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
    }


    [HideInInspector]
    public List<GameObject> spawnedNetworkObjects = new List<GameObject>();
    
    /// <summary>
    /// Stores the index and flags the room as initialized; roomIndex stays -1 and initialized stays
    /// false until this runs.
    /// </summary>
    public void Init(int roomIndex, System.Random rand)
    {
        initialized = true;
        this.roomIndex = roomIndex;
    }
    
    private void OnEnable()
    {
    }

    // This is a server call sent every time a room is generated
    [Server]
    public void ServerSpawnObjects()
    {
        // With this off, nothing spawns, no fields are copied and persistence is not applied.
        if (!spawnNetworkedObjects)
            return;

        // Map of the source prefab object to the spawned instance, used for Overriding the instance fields
        var sourceToInstance = new Dictionary<GameObject, GameObject>();

        // An entry that fails any check is logged and skipped, and the remaining entries still
        // spawn.
        foreach (var spawnable in networkSpawnables)
        {
            if (spawnable.registeredPrefab == null || spawnable.instanceObj == null)
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) NetworkSpawnableInfo is invalid. registeredPrefab: {spawnable.registeredPrefab}, instancePrefab: {spawnable.instanceObj}", this);
                continue;
            }

            // The source object must be inactive so that only the spawned copy is live in the
            // scene.
            if (spawnable.instanceObj.activeInHierarchy)
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) Original instance was still active in the prefab, this will unintended behaviour.", this);
                continue;
            }

            // The NetworkIdentity is taken from the registered prefab, not from the in-room source
            // object.
            if (!spawnable.registeredPrefab.TryGetComponent<NetworkIdentity>(out var networkIdentity))
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) registeredPrefab {spawnable.registeredPrefab} does not have a NetworkIdentity.", this);
                continue;
            }

            // A zero scale is read as unset, so a default entry with localScale (0,0,0) spawns at
            // (1,1,1).
            Vector3 scale = spawnable.localScale != Vector3.zero ? spawnable.localScale : Vector3.one;
            
            // TransformPoint applies the room's position, rotation and scale, so a local (0,0,2)
            // in a room turned 90 degrees about Y lands 2 units along world X from the room
            // origin.
            Vector3 worldPosition = transform.TransformPoint(spawnable.localPosition);
            // Apply world rotation
            Quaternion worldRotation = transform.rotation * spawnable.localRotation;

            // The spawn call here must also make sure we get Instance reference as well.
            GameObject newInstance = GameManager.SpawnNetworkPrefab(
                networkIdentity,
                worldPosition,
                worldRotation,
                scale,
                trackSpawnedObjects);
            
            // Keyed by the source object, so two entries sharing one instanceObj both spawn but
            // only the later one is kept in the map.
            sourceToInstance[spawnable.instanceObj] = newInstance;

            newInstance.SetActive(true);

            // The list is only appended to here, so calling this again adds more entries without
            // clearing the earlier ones.
            spawnedNetworkObjects.Add(newInstance);
        }

        // Process any OverrideInstanceField attributes
        ProcessOverrideInstanceField(sourceToInstance);

        if (TryGetComponent<RoomPersistence>(out var persistence))
        {
            persistence.ApplyPersistence(sourceToInstance);
        }
    }

    /// <summary>
    /// Runs in two passes: first every marked field on every pair is copied, then each instance's
    /// IOverrideFieldsInitialized callback fires, so a callback sees remapped values on all
    /// instances, not only its own.
    /// </summary>
    public static void ProcessOverrideInstanceField(Dictionary<GameObject, GameObject> sourceToInstance)
    {
        foreach (var pair in sourceToInstance)
        {
            var sourceObject = pair.Key;
            var spawnedInstance = pair.Value;

            // GetComponents can yield null entries for missing scripts; those are skipped.
            foreach (var sourceComponent in sourceObject.GetComponents<Component>())
            {
                if (sourceComponent == null) continue;

                // Matched by exact runtime type, taking the first such component on the instance,
                // so a second component of the same type is never written.
                var spawnedInstanceComponent = spawnedInstance.GetComponent(sourceComponent.GetType());

                if (spawnedInstanceComponent == null) continue;

                // Public and non-public instance fields are both scanned, so private serialized
                // fields can carry the attribute too.
                foreach (var field in sourceComponent.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (System.Attribute.IsDefined(field, typeof(OverrideInstanceFieldAttribute)))
                    {
                        // A failure on one field is logged and the remaining fields and objects
                        // are still processed.
                        try
                        {
                            var fieldValue = field.GetValue(sourceComponent);
                            fieldValue = TryParseFieldValue(
                                fieldValue,
                                sourceComponent,
                                sourceToInstance,
                                field);

                            field.SetValue(spawnedInstanceComponent, fieldValue);
                        }
                        catch (System.Exception e)
                        {
                            Debug.LogError($"[GameplayRoom] Error copying field {field.Name} from {sourceComponent.GetType().Name} on {sourceComponent.name} to {spawnedInstanceComponent.GetType().Name} on {sourceObject.name}. Error: {e.Message}", sourceObject);
                        }
                    }
                }
            }
        }

        foreach (var spawnedInstance in sourceToInstance.Values)
        {
            // TryGetComponent returns only one implementer, so one callback runs per instance.
            if (spawnedInstance.TryGetComponent<IOverrideFieldsInitialized>(out var callback))
            {
                callback.OnOverrideFieldsInitialized();
            }
        }
    }

    /// <summary>
    /// Component references and MonoBehaviour arrays pointing at source objects in the map are
    /// swapped for the matching component on the spawned instance; any other value is returned
    /// unchanged.
    /// </summary>
    private static object TryParseFieldValue(object fieldValue, Component sourceComponent, Dictionary<GameObject, GameObject> sourceToInstance, System.Reflection.FieldInfo field)
    {
        switch (fieldValue)
        {
            case Component c:
                GameObject sourceReferencedObject = c.gameObject;
                // When the referenced object was not spawned from this map, the field keeps
                // pointing at the original component.
                if (sourceToInstance.TryGetValue(sourceReferencedObject, out GameObject spawnedReferencedObject))
                {
                    Component spawnedComponent = spawnedReferencedObject.GetComponent(c.GetType());
                    if (spawnedComponent != null)
                    {
                        fieldValue = spawnedComponent;
                    }
                    else
                    {
                        Debug.LogWarning($"[GameplayRoom] Could not find component of type {c.GetType().Name} on spawned instance {spawnedReferencedObject.name} for field {field.Name}", sourceComponent);
                    }
                }
                else
                {
                    Debug.Log($"[GameplayRoom] Could not find spawned instance for source object {sourceReferencedObject.name} (ID: {sourceReferencedObject.GetInstanceID()}) for field {field.Name}", sourceComponent);
                }
                break;

            case MonoBehaviour[] monoBehaviourArray:
                // Cloned so the source component's array is left untouched and unmatched or null
                // slots keep their original value.
                var remappedArray = (MonoBehaviour[])monoBehaviourArray.Clone();
                for (int i = 0; i < monoBehaviourArray.Length; i++)
                {
                    var sourceComp = monoBehaviourArray[i];
                    if (sourceComp == null)
                    {
                        remappedArray[i] = null;
                        continue;
                    }

                    GameObject sourceObj = sourceComp.gameObject;
                    if (sourceToInstance.TryGetValue(sourceObj, out GameObject spawnedObj))
                    {
                        Component spawnedComp = spawnedObj.GetComponent(sourceComp.GetType());
                        if (spawnedComp != null)
                        {
                            remappedArray[i] = spawnedComp as MonoBehaviour;
                        }
                        else
                        {
                            Debug.LogWarning($"[GameplayRoom] Could not find component of type {sourceComp.GetType().Name} on spawned instance {spawnedObj.name} for field {field.Name}[{i}]", sourceComponent);
                        }
                    }
                    else
                    {
                         // Such a slot keeps its source reference, as the clone already holds it.
                         Debug.Log($"[GameplayRoom] Could not find spawned instance for source object {sourceObj.name} (ID: {sourceObj.GetInstanceID()}) for field {field.Name}[{i}]", sourceComponent);
                    }
                }
                fieldValue = remappedArray;
                break;
        }
        
        return fieldValue;
    }

    public void ColorRoom(Color c)
    {
    }

    // Debug Function
    public bool SpawnablesValid()
    {
        bool isValid = true;

        // Only active objects are returned here, and any active, enabled NetworkIdentity marks the
        // room invalid; the search stops at the first one found.
        var networkIdentities = GetComponentsInChildren<NetworkIdentity>(includeInactive: false);
        bool foundActiveNetIdGO = false;
        foreach (var networkIdentity in networkIdentities)
        {
            if (networkIdentity.isActiveAndEnabled)
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) NetworkIdentity is active and enabled. networkIdentity: {networkIdentity}", this);
                foundActiveNetIdGO = true;
                break;
            }
        }

        if (foundActiveNetIdGO)
        {
            isValid = false;
        }

        // Unlike the spawn loop, every entry is checked and every problem logged before returning,
        // so one call reports all faulty entries.
        foreach (var spawnable in networkSpawnables)
        {
            if (spawnable.registeredPrefab == null || spawnable.instanceObj == null)
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) NetworkSpawnableInfo is invalid. registeredPrefab: {spawnable.registeredPrefab}, instancePrefab: {spawnable.instanceObj}", this);
                isValid = false;
            }

            if (spawnable.instanceObj != null && spawnable.instanceObj.activeInHierarchy)
            {
                Debug.LogError($"[GameplayRoom] ({base.name}) Instance object is active in hierarchy. instanceObj: {spawnable.instanceObj}", this);

                isValid = false;
            }
        }

        return isValid;
    }
}

[ExecuteInEditMode]
public class RoomPoint : MonoBehaviour
{
    /// <summary>
    /// Only holds a type; the value chooses whether the spot is for an entity, a task or an
    /// interest node.
    /// </summary>
    public enum PointType
    {
        Entity,
        Task,
        InterestNode
    }

    public PointType pointType;
}
