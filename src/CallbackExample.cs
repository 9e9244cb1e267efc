using System.Collections.Generic;
using UnityEngine;
using DungeonGeneration;

/// <summary>
/// This class is an example of how to connect decorating of a spawned dungeon using the callbacks.
/// 
/// Once the dungeon generator completes, we compute Locks and Keys and spawn keys in rooms.
/// We then choose a random end room among the rooms with three connections, initialize the rooms and spawn the player.
/// </summary>
public class CallbackExample : MonoBehaviour
{
    //--------------------
    // Fields
    //--------------------
    public DungeonGenerator generator;

    //--------------------
    public GameObject PlayerPrefab;
    public GameObject spawnedPlayer;

    //--------------------
    public GameObject KeyPrefab;
    public List<GameObject> keys = new List<GameObject>();
    public int keysToSpawnMin = 5;
    public int keysToSpawnMax = 10;

    //--------------------
    void Awake()
    {
        if (generator != null)
        {
            Debug.Log("Registered post generation callback");
        }
    }

    public void GeneratorComplete(DungeonGenerator generator) 
    {
        Debug.Log("CallbackExample::Generator complete!");

        if (this.spawnedPlayer != null)
        {
            Object.DestroyImmediate(this.spawnedPlayer);
        }

        // Clearing existing keys so this doesn't error in editor
        for (int i = 0; i < this.keys.Count; i++)
        {
            Object.DestroyImmediate(this.keys[i].gameObject);
        }

        this.keys = new List<GameObject>();

        // Next returns 0 up to max−min−1, so with 5 and 10 the count is 5 to 9. If min equals max
        // the count is min; if max is below min, Next throws.
        int num_keys_to_spawn = this.keysToSpawnMin + generator.Rand.Next(this.keysToSpawnMax - this.keysToSpawnMin);
        Debug.Log("CallbackExample::Computing Locks and Keys - Total keys: " + num_keys_to_spawn);
        // Locks must be computed before SpawnKeys, which reads keyIDs.
        ComputeLocksAndKeys(num_keys_to_spawn);

        SpawnKeys();

        ChooseEndRoom();

        // Color room as player spawn location
        generator.DungeonGraph[0].data.GetComponent<GameplayRoom>().ColorRoom(Color.green);

        // Lets finish by telling the rooms that they are done!
        for (int i = 0; i < generator.DungeonGraph.Count; i++)
        {
            // Rooms are initialised after the end room is colored, and each gets its index in
            // DungeonGraph.
            OnInitRoomCallback(generator.DungeonGraph[i].data.gameObject, generator.Rand, i);
        }

        if (this.PlayerPrefab != null)
        {
            // The player spawns in room 0, the room colored green above.
            var spawnPos = generator.DungeonGraph[0].data.gameObject.transform.position;
            spawnedPlayer = GameObject.Instantiate(this.PlayerPrefab, spawnPos, Quaternion.identity);
        }
    }

    /// <summary>
    /// This example function essentially does a randomized depth first search to compute where our keys should spawn.
    ///
    /// First we declare that a certain number of doors should have locks on them.
    /// For each iteration we pick a random node and consider its connections as a potential lock spot.
    /// Once a spot is chosen we perform a random number of steps from our original room (as if we were exploring) until we can no longer go any farther.
    /// This room is set where we will place the holder.
    /// Possible Optimization: Once keys are spawned it would be faster to use FindLargestHop on them rather than all rooms
    /// </summary>
    /// <param name="totalKeys">Total keys/locked doors we want on the map</param>
    /// <param name="randomStepsMax">Potentially randomized max count to limit step distance between locked door to key</param>
    public void ComputeLocksAndKeys(int totalKeys, int randomStepsMax = 25)
    {
        // Our own track of what key we are currently on.
        int key = 0;

        // An iteration that picks an already closed connection places no lock, so fewer than
        // totalKeys keys can result.
        for (int i = 0; i < totalKeys; i++)
        {
            // Find a connection in the while loop below
            int node_index = generator.Rand.Next(generator.DungeonGraph.Count);
            GraphNode start_node = generator.DungeonGraph[node_index];
            // Every node needs at least one connection. With none, Next gives 0 and the indexing
            // throws.
            int connection_index = generator.Rand.Next(start_node.connections.Count);
            GraphConnection connection = generator.DungeonGraph[node_index].connections[connection_index];

            // Check if the connection can be locked:
            if (connection.open)
            {
                // We have found a potential lock, remove it from open set and add lock

                // Lock our door
                connection.open = false;
                connection.needsKey = true;
                OnLockDoorCallback(connection.doorRef.spawnedDoor);

                // Do a random DFS from lock_node to find a suitable key spawn
                int random_steps = generator.Rand.Next(randomStepsMax);

                GraphNode current_node;
                // When depths are equal, b is chosen.
                if (connection.a != null && connection.b != null)
                {
                    // Use shallower depth node as path for random walk
                    if (connection.a.depth < connection.b.depth)
                    {
                        current_node = connection.a;
                    }
                    else
                    {
                        current_node = connection.b;
                    }
                }
                else if (connection.a == null)
                {
                    current_node = connection.b;
                }
                else
                {
                    current_node = connection.a;
                }

                for (int j = 0; j < random_steps; j++)
                {
                    // Track all the possible connections in this list so we can do a random one
                    List<GraphConnection> open_connections = new List<GraphConnection>();

                    // Filter out all the connections that aren't open OR are towards the end of our path
                    for (int c = 0; c < current_node.connections.Count; c++)
                    {
                        var conn = current_node.connections[c];

                        // Connections with a missing end are never walked.
                        if (conn.a != null && conn.b != null)
                        {
                            // Open connections are followed either way; closed ones only toward a
                            // shallower node.
                            if (conn.open)
                            {
                                // Choose Spot in Dungeon, not necessarily Spot behind Locked Door, therefore no needsKey condition
                                open_connections.Add(conn);
                            }
                            else
                            {
                                GraphNode temp_node;
                                if (conn.a == current_node)
                                {
                                    temp_node = conn.b;
                                }
                                else
                                {
                                    temp_node = conn.a;
                                }

                                if (temp_node.depth < current_node.depth)
                                {
                                    open_connections.Add(conn);
                                }
                            }
                        }
                    }

                    // If we still have possible connections, pick one and continue walking.
                    if (open_connections.Count == 0)
                    {
                        break;
                    }

                    int next_path_index = generator.Rand.Next(open_connections.Count);

                    GraphConnection next_connection = open_connections[next_path_index];

                    if (next_connection.a == current_node)
                    {
                        current_node = next_connection.b;
                    }
                    else
                    {
                        current_node = next_connection.a;
                    }
                }

                // Spawn our key
                current_node.keyIDs.Add(key);
                // Key ids count only placed locks, so they run 0, 1, 2… without gaps.
                key++;
            }
        }
    }

    /// <summary>
    /// This function spawns a preview of keys on each node that has a keyIndex > 0
    /// </summary>
    public void SpawnKeys()
    {
        for (int i = 0; i < generator.DungeonGraph.Count; i++)
        {
            GraphNode current_node = generator.DungeonGraph[i];

            if (current_node.keyIDs.Count > 0)
            {
                for (int j = 0; j < current_node.keyIDs.Count; j++)
                {
                    Vector3 roomPosition = current_node.data.transform.position;

                    // The random offset of up to 0.1 keeps keys in one room from overlapping. It
                    // uses UnityEngine.Random, not generator.Rand.
                    var mousePosition = new Vector3(Random.Range(-0.1f, 0.1f), 0, Random.Range(-0.1f, 0.1f));

                    // spawn key
                    GameObject playerKey = Instantiate(KeyPrefab, roomPosition + mousePosition, Quaternion.identity);
                    this.keys.Add(playerKey);

                    // KeyPrefab needs a Renderer and a Light among its children, since neither
                    // result is null-checked.
                    var keyRenderer = playerKey.GetComponentInChildren<Renderer>();
                    keyRenderer.material.color = DungeonGenerator.GetKeyColor(current_node.keyIDs[j]);

                    var lightRenderer = playerKey.GetComponentInChildren<Light>();
                    lightRenderer.color = DungeonGenerator.GetKeyColor(current_node.keyIDs[j]);
                }
            }
        }
    }

    /// <summary>
    /// This function chooses a random end room among the rooms with three connections.
    /// It will color the room red to mark it.
    /// </summary>
    public void ChooseEndRoom()
    {
        List<GraphNode> dead_ends = new List<GraphNode>();

        // first gather dead ends
        for (int i = 0; i < generator.DungeonGraph.Count; i++)
        {
            // Only rooms with exactly three connections qualify. If there are none, no end room is
            // marked.
            if (generator.DungeonGraph[i].connections.Count == 3)
            {
                dead_ends.Add(generator.DungeonGraph[i]);
            }
        }

        // You can do any computation for valid spots here
        // We are just going to do random, but maybe you don't want to spawn your boss next to the player!
        if (dead_ends.Count > 0)
        {
            int chosen_room = generator.Rand.Next(dead_ends.Count);

            var end_room_go = dead_ends[chosen_room].data.gameObject;

            // Rooms without GameplayRoom are skipped here, unlike room 0 above.
            if (end_room_go.GetComponent<GameplayRoom>() != null)
            {
                end_room_go.GetComponent<GameplayRoom>().ColorRoom(Color.red);
            }
        }
    }

    //--------------------
    // Callbacks for custom code when doors and rooms are initialized
    //--------------------
    
    void OnLockDoorCallback(GameObject door)
    {
        GameplayDoor gameplay_door = door.GetComponent<GameplayDoor>();
        // Doors without GameplayDoor stay unlocked visually, but the graph still marks them as
        // needing a key.
        if (gameplay_door != null)
        {
            gameplay_door.LockDoor();
        }
    }

    void OnInitRoomCallback(GameObject room, System.Random rand, int roomIndex)
    {
        GameplayRoom gameplayRoom = room.GetComponent<GameplayRoom>();
        if (gameplayRoom != null)
        {
            gameplayRoom.Init(roomIndex, rand);
        }
    }
}
