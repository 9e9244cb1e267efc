using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using ZALVIFEN;
using System;

#region RoomRandomPartContainer Script
[ExecuteInEditMode]
public class RoomRandomPartContainer : NetworkBehaviour, INetworkSpawnableProvider
{
    [SyncVar(hook = nameof(OnSpawnedPartChanged))] private int spawnedPartIndex = -1;

    [Tooltip("If UseSelf, spawn a random NetworkIdentity on this object instead of a random part")]
    public bool useSelf = false;

    public WeightedRandomPartEntry[] weightedRandomParts = new WeightedRandomPartEntry[0];
    public WeightedNetworkIdentityEntry[] weightedSelfNetworkIdentities = new WeightedNetworkIdentityEntry[0];

    private NetworkIdentity selectedSelfNetworkIdentity;

    #region Editor preview properties
    private int previewIndex = 0;
    private bool drawBounds;
    private bool drawAll;
    private RoomRandomPart activeRandomPart = null;
    public RoomRandomPart ActiveRandomPart => activeRandomPart;
    public int PreviewIndex { get => previewIndex; set => previewIndex = value; }
    public bool DrawBounds { get => drawBounds; set => drawBounds = value; }
    public bool DrawAll { get => drawAll; set => drawAll = value; }

    private void Awake()
    {
    }
    #endregion

    public override void OnStartServer()
    {
        base.OnStartServer();

        SpawnRandomPart();
    }

    private void SpawnRandomPart()
    {
        var runtimeChildSpawnables = new Dictionary<GameObject, GameObject>();

        var rand = new System.Random(System.Guid.NewGuid().GetHashCode());

        if (useSelf)
        {
            var selectedEntry = SelectWeightedEntry(weightedSelfNetworkIdentities, rand);
            if (selectedEntry != null && selectedEntry.networkIdentity != null)
            {
                selectedSelfNetworkIdentity = selectedEntry.networkIdentity;

                var spawnedObj = GameManager.SpawnNetworkPrefab(selectedEntry.networkIdentity, transform.position, transform.rotation, transform.lossyScale, true);
                runtimeChildSpawnables[selectedEntry.networkIdentity.gameObject] = spawnedObj;
            }
        }
        else
        {
            var selectedEntry = SelectWeightedEntry(weightedRandomParts, rand);
            if (selectedEntry != null && selectedEntry.part != null)
            {
                int chosenIndex = System.Array.FindIndex(weightedRandomParts, e => e == selectedEntry);
                spawnedPartIndex = chosenIndex;

                RoomRandomPart randomPart = Instantiate(selectedEntry.part, transform);
                activeRandomPart = randomPart;

                GameplayRoom.NetworkSpawnableInfo[] spawnables = randomPart.GetNetworkSpawnables();

                foreach (var info in spawnables)
                {
                    var prefabNetIdentity = info.registeredPrefab?.GetComponent<NetworkIdentity>();

                    if (prefabNetIdentity == null)
                    {
                        Debug.LogError($"[RoomRandomPartContainer] ({this.name}) prefabNetIdentity is null for {info}", this);
                        continue;
                    }

                    var spawnedObj = SpawnSpawnable(this, prefabNetIdentity, info.localPosition, info.localScale, info.localRotation);
                    runtimeChildSpawnables[info.instanceObj] = spawnedObj;
                }
            }
        }

        GameplayRoom.ProcessOverrideInstanceField(runtimeChildSpawnables);
    }

    private T SelectWeightedEntry<T>(T[] entries, System.Random rand) where T : class, IWeightedEntry
    {
        if (entries == null || entries.Length == 0)
        {
            return null;
        }

        var candidates = new List<(T entry, float weight)>();
        float totalWeight = 0f;

        foreach (var e in entries)
        {
            if (e == null || !e.IsValid)
            {
                continue;
            }

            float w = e.Weight;
            if (w <= 0)
            {
                continue;
            }

            candidates.Add((e, w));
            totalWeight += w;
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        if (totalWeight < 0.0001f)
        {
            int idx = rand.Next(0, candidates.Count);
            return candidates[idx].entry;
        }

        float r = (float)rand.NextDouble() * totalWeight;
        float accum = 0f;

        foreach (var (entry, weight) in candidates)
        {
            accum += weight;

            if (r <= accum)
            {
                return entry;
            }
        }

        return candidates[^1].entry;
    }

    private GameObject SpawnSpawnable(RoomRandomPartContainer container, NetworkIdentity prefabNetIdentity, Vector3 localPosition, Vector3 localScale, Quaternion localRotation)
    {
        Vector3 worldPosition = container.transform.TransformPoint(localPosition);
        Quaternion worldRotation = container.transform.rotation * localRotation;

        Vector3 baseScale = container.transform.lossyScale;
        Vector3 worldScale = baseScale;
        if (localScale != Vector3.zero)
        {
            worldScale = Vector3.Scale(baseScale, localScale);
        }

        GameObject spawnedObj = GameManager.SpawnNetworkPrefab(prefabNetIdentity, worldPosition, worldRotation, worldScale, true);

        spawnedObj.SetActive(true);

        return spawnedObj;
    }

    private void OnSpawnedPartChanged(int oldValue, int newValue)
    {
        if (isServer)
        {
            return;
        }
        
        if (newValue >= 0 && newValue < weightedRandomParts.Length)
        {
            if (weightedRandomParts[newValue].part != null)
            {
                RoomRandomPart randomPart = Instantiate(weightedRandomParts[newValue].part, transform);
                activeRandomPart = randomPart;
            }
        }
    }

    public GameplayRoom.NetworkSpawnableInfo[] GetNetworkSpawnables()
    {
        if (useSelf)
        {
            return null;
        }

        if (activeRandomPart != null)
        {
            return activeRandomPart.GetNetworkSpawnables();
        }
        
        return new GameplayRoom.NetworkSpawnableInfo[] { };
    }

    public NetworkIdentity GetSelfSpawnable()
    {
        return useSelf ? selectedSelfNetworkIdentity : null;
    }

    public Bounds? GetBounds()
    {
        if (useSelf)
        {
            if (previewIndex >= 0 && previewIndex < weightedSelfNetworkIdentities.Length)
            { 
                if (weightedSelfNetworkIdentities[previewIndex].networkIdentity != null)
                {
                    var renderers = weightedSelfNetworkIdentities[previewIndex].networkIdentity.GetComponentsInChildren<MeshRenderer>();
                    if (renderers.Length > 0)
                    {
                        Bounds bounds = new Bounds();
                        bool first = true;

                        foreach (var r in renderers)
                        {
                            if (r == null)
                            {
                                continue;
                            }
                            
                            if (first)
                            {
                                bounds = r.bounds;
                                first = false;
                            }
                            else
                            {
                                bounds.Encapsulate(r.bounds);
                            }
                        }
                        
                        return bounds;
                    }
                }
            }
            
            return new Bounds(Vector3.zero, new Vector3(1.5f, 2f, 1.5f)); // Some default value if nothing selected
        }

        if (previewIndex >= 0 && previewIndex < weightedRandomParts.Length)
        {
            if (weightedRandomParts[previewIndex].part != null)
            {
                return weightedRandomParts[previewIndex].part.GetBounds();
            }
        }
        
        return null;
    }

    public MeshRenderer[] GetRenderers()
    {
        if (useSelf)
        {
            if (previewIndex >= 0 && previewIndex < weightedSelfNetworkIdentities.Length)
            {
                if (weightedSelfNetworkIdentities[previewIndex].networkIdentity != null)
                {
                    return weightedSelfNetworkIdentities[previewIndex].networkIdentity.GetComponentsInChildren<MeshRenderer>();
                }
            }

            return new MeshRenderer[] { };
        }
        
        if (previewIndex >= 0 && previewIndex < weightedRandomParts.Length)
        {
            if (weightedRandomParts[previewIndex].part != null)
            {
                return weightedRandomParts[previewIndex].part.GetRenderers();
            }
        }
        
        return new MeshRenderer[] { };
    }
}

#region Serialized Classes

[System.Serializable]
public class WeightedRandomPartEntry : IWeightedEntry
{
    public RoomRandomPart part;
    [Range(0f, 1f)] public float weight = 0.5f;

    public float Weight { get => weight; set => weight = value; }
    public bool IsValid => part != null;
}

[System.Serializable]
public class WeightedNetworkIdentityEntry : IWeightedEntry
{
    public NetworkIdentity networkIdentity;
    [Range(0f, 1f)] public float weight = 0.5f;

    public float Weight { get => weight; set => weight = value; }
    public bool IsValid => networkIdentity != null;
}

#endregion

#region Inspector Code

#if UNITY_EDITOR

[UnityEditor.CustomEditor(typeof(RoomRandomPartContainer))]
public class RoomRandomPartContainerEditor : UnityEditor.Editor
{
    public override void OnInspectorGUI()
    {
        DrawDefaultInspector();
        DrawPreviewSelection();
    }

    void OnSceneGUI()
    {
        DrawBoundsPreview();
        DrawRendererPreview();
    }
    
    private void DrawPreviewSelection()
    {
        var previewer = (RoomRandomPartContainer)target;

        UnityEditor.EditorGUILayout.Separator();

        string value;
        if (previewer.useSelf)
        {
            value = (previewer.weightedSelfNetworkIdentities != null && previewer.weightedSelfNetworkIdentities.Length > 0) 
                ? $"Self Entry {previewer.PreviewIndex}" 
                : string.Empty;
        }
        else
        {
            value = (previewer.weightedRandomParts != null && previewer.weightedRandomParts.Length > 0) 
                ? $"Part Entry {previewer.PreviewIndex}" 
                : string.Empty;
        }

        var options = new List<string> { $"Select {(previewer.useSelf ? "Self" : "Part")}..." };
        
        if (previewer.useSelf && previewer.weightedSelfNetworkIdentities != null)
        {
            options.AddRange(System.Linq.Enumerable.Range(0, previewer.weightedSelfNetworkIdentities.Length).Select(i => $"Self Entry {i}"));
        }
        else if (!previewer.useSelf && previewer.weightedRandomParts != null)
        {
            options.AddRange(System.Linq.Enumerable.Range(0, previewer.weightedRandomParts.Length).Select(i => $"Part Entry {i}"));
        }

        int selectedIndex = options.IndexOf(value);
        selectedIndex = (selectedIndex >= 0) ? selectedIndex : 0;

        int newSelectedIndex = UnityEditor.EditorGUILayout.Popup("Preview:", selectedIndex, options.ToArray());

        if (newSelectedIndex != selectedIndex)
        {
            previewer.PreviewIndex = newSelectedIndex - 1;
            UnityEditor.EditorUtility.SetDirty(previewer);
        }

        previewer.DrawAll = UnityEditor.EditorGUILayout.Toggle("Draw All", previewer.DrawAll);

        previewer.DrawBounds = UnityEditor.EditorGUILayout.Toggle("Draw Bounds", previewer.DrawBounds);
    }

    private void DrawBoundsPreview()
    {
        var previewer = (RoomRandomPartContainer)target;
        if (previewer.DrawBounds)
        {
            var b = previewer.GetBounds();
            if (b.HasValue)
            {
                UnityEditor.Handles.color = new Color(1f, 0.2f, 0.2f, 1f);
                var corners = new Vector3[8];
                CalculateBoundsCorners(b.Value, corners);
                foreach (var edge in boundsEdges)
                {
                    UnityEditor.Handles.DrawLine(corners[edge.Item1], corners[edge.Item2]);
                }
            }
        }
    }

    private void DrawRendererPreview()
    {
        var previewer = (RoomRandomPartContainer)target;
        Color previewColor = new Color(0.2f, 0.4f, 1f, 0.1f);
        UnityEditor.Handles.color = previewColor;

        if (previewer.DrawAll)
        {
            int length = previewer.useSelf ? previewer.weightedSelfNetworkIdentities.Length : previewer.weightedRandomParts.Length;

            for (int i = 0; i < length; i++)
            {
                var rs = previewer.useSelf ? previewer.weightedSelfNetworkIdentities[i].networkIdentity.GetComponentsInChildren<MeshRenderer>() : previewer.weightedRandomParts[i].part.GetRenderers();
                if (rs != null)
                {
                    foreach (var r in rs)
                    {
                        if (r != null)
                        {
                            var mf = r.GetComponent<MeshFilter>();
                            if (mf != null && mf.sharedMesh != null && r.enabled)
                            {
                                UnityEditor.Handles.DrawWireMesh(mf.sharedMesh, r.transform.position, r.transform.rotation, previewColor);
                                UnityEditor.Handles.DrawMesh(mf.sharedMesh, r.transform.position, r.transform.rotation, r.sharedMaterial, 0);
                            }
                        }
                    }
                }
            }
        }
        else
        {
            var rs = previewer.GetRenderers();

            if (rs != null)
            {
                foreach (var r in rs)
                {
                    if (r != null)
                    {
                        var mf = r.GetComponent<MeshFilter>();
                        if (mf != null && mf.sharedMesh != null && r.enabled)
                        {
                            UnityEditor.Handles.DrawWireMesh(mf.sharedMesh, r.transform.position, r.transform.rotation, previewColor);
                            UnityEditor.Handles.DrawMesh(mf.sharedMesh, r.transform.position, r.transform.rotation, r.sharedMaterial, 0);
                        }
                    }
                }
            }
        }
        UnityEditor.SceneView.RepaintAll();
    }
    
    private static void CalculateBoundsCorners(Bounds bounds, Vector3[] corners)
    {
        Vector3 c = bounds.center;
        Vector3 e = bounds.extents;

        corners[0] = new Vector3(c.x - e.x, c.y - e.y, c.z - e.z);
        corners[1] = new Vector3(c.x + e.x, c.y - e.y, c.z - e.z);
        corners[2] = new Vector3(c.x - e.x, c.y + e.y, c.z - e.z);
        corners[3] = new Vector3(c.x + e.x, c.y + e.y, c.z - e.z);
        corners[4] = new Vector3(c.x - e.x, c.y - e.y, c.z + e.z);
        corners[5] = new Vector3(c.x + e.x, c.y - e.y, c.z + e.z);
        corners[6] = new Vector3(c.x - e.x, c.y + e.y, c.z + e.z);
        corners[7] = new Vector3(c.x + e.x, c.y + e.y, c.z + e.z);
    }

    private static readonly (int, int)[] boundsEdges = {
        (0, 1), (0, 2), (0, 4),
        (1, 3), (1, 5),
        (2, 3), (2, 6),
        (3, 7),
        (4, 5), (4, 6),
        (5, 7),
        (6, 7)
    };
}

#endif

#endregion

#endregion
