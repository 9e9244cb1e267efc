using UnityEngine;
using Mirror;
using DungeonGeneration;
using ZALVIFEN;

// You will need a RoomSpawnable wherever you plan on using this, for remote procedure calls
public class GameplayDoor : NetworkBehaviour, INetworkObjectSpawner
{
    // Visual mesh that's part of the room, this is what will be toggled off when player moves into new room
    public GameObject doorMesh;
    // Door trigger that must be touched to actually open the doorway - will be sent a command when the player enters the room
    public GameObject doorTrigger;

    // If this door has an associated start pos prefab associated with it, spawn it in at this transform
    public Transform doorSpawnLocation;

    private bool spawnDoor = true;
    // If this door has a networked associate prefab, this is it
    public LockableDoor doorNetObject;
    
    public GeneratorDoor genDoor;

    private LockableDoor _spawnedDoorNetObjectInstance = null;

    private bool netObjectSpawned = false;

    void Awake()
    {
        // Replaces any inspector assignment; stays null if no GeneratorDoor sits on this object,
        // which the later null checks allow for.
        genDoor = GetComponent<GeneratorDoor>();
    }

    [Server]
    public void ServerSpawnObjects() //Called when you change rooms. in room script
    {
        if (!spawnDoor)
            return;
        if (netObjectSpawned)
            return;

        // Without an active server this returns silently and leaves netObjectSpawned false, so a
        // later call can still spawn.
        if (doorNetObject == null || doorSpawnLocation == null || !NetworkServer.active)
        {
            if (doorNetObject == null) Debug.LogWarning($"GameplayDoor {gameObject.name}: doorNetObject is not assigned.", this);
            if (doorSpawnLocation == null) Debug.LogWarning($"GameplayDoor {gameObject.name}: doorSpawnLocation is not assigned.", this);
            return;
        }

        _spawnedDoorNetObjectInstance = Instantiate(doorNetObject, doorSpawnLocation.position, doorSpawnLocation.rotation);
        NetworkServer.Spawn(_spawnedDoorNetObjectInstance.gameObject);

        // Notify the GraphConnection (genDoor.data) about its spawned door instance
        if (genDoor != null && genDoor.data != null && genDoor.data.doorRef != null)
        {
            genDoor.data.doorRef.spawnedDoor = _spawnedDoorNetObjectInstance.gameObject;
        }

        ConfigureLockableDoor(_spawnedDoorNetObjectInstance);
        // Set only after a successful spawn, so repeated calls do nothing until
        // ServerDespawnObjects clears it.
        netObjectSpawned = true;
    }

    public void DebugSpawnDoorPrefab()
    {
        if (!spawnDoor)
            return;
        if (doorNetObject == null || doorSpawnLocation == null)
            return;

        // Local instance only: not network-spawned, lock not configured, and netObjectSpawned is
        // left unchanged.
        _spawnedDoorNetObjectInstance = Instantiate(doorNetObject, doorSpawnLocation.position, doorSpawnLocation.rotation);

        // Notify the GraphConnection (genDoor.data) about its spawned door instance
        if (genDoor != null && genDoor.data != null && genDoor.data.doorRef != null)
        {
            genDoor.data.doorRef.spawnedDoor = _spawnedDoorNetObjectInstance.gameObject;
        }
    }

    private void ConfigureLockableDoor(LockableDoor lockableDoor)
    {
        if (lockableDoor == null || genDoor == null)
            return;

        // Configure lock state using the GeneratorDoor component
        GraphConnection connectionData = genDoor.data;
        // The door starts locked exactly when the connection is not open.
        lockableDoor.InitializeLockConfiguration(!connectionData.open, connectionData.needsKey, connectionData.approachSide);
    }

    [Server]
    public void ServerDespawnObjects() //Called when you change rooms
    {
        if (_spawnedDoorNetObjectInstance != null)
        {
            // Notify the GraphConnection (genDoor.data) about de-spawning its door instance
            if (genDoor != null && genDoor.data != null && genDoor.data.doorRef != null)
            {
                // Cleared before Destroy so the connection never keeps a reference to the
                // destroyed door.
                genDoor.data.doorRef.spawnedDoor = null;
            }

            NetworkServer.Destroy(_spawnedDoorNetObjectInstance.gameObject);
            _spawnedDoorNetObjectInstance = null;
            // Lets the next ServerSpawnObjects spawn the door again.
            netObjectSpawned = false;
        }
    }

    protected void OnTriggerEnter(Collider other)
    {
        // Any collider hides the mesh; other is not filtered.
        if (doorMesh == null) return;

        doorMesh.gameObject.SetActive(false);
    }

    protected void OnTriggerExit(Collider other)
    {
        if (doorMesh == null) return;

        doorMesh.gameObject.SetActive(true);
    }
    public void LockDoor()
    {
    }

    public void SetSpawnDoor(bool spawn)
    {
        // False makes both spawn paths return early; despawn is unaffected.
        spawnDoor = spawn;
    }

    public override bool Weaved() => true;
}
//This is a custom inspector to add an array to Rooms
public class RoomArrayAttribute : PropertyAttribute { }
