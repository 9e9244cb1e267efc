/*
 * Tests culling for the main camera. Each test owns its world. The first moves and aims the pawn
 * to check that the hub's torch light and the shopkeeper's animator turn off when far and back on
 * when near. The second checks the dungeon rooms' combined floor meshes and their shadow casting
 * mode as the camera looks at them or away. The third reads ProxyCullingSystem's private fields
 * through RenderingTests.Field to check the sizes of its texture and buffer.
 */
using System.Linq;
using Host;
using ProxyCulling;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Utilities;

// Culling for the main camera as the scene holds it: the hub's torch and its NPCs are culled by whether the
// camera sees them and how far they are, the dungeon's rooms likewise, and the GPU proxy culling sizes its targets
// and buffers for the camera and the hub's pillars.
[Collection("UnityPlayerLoop")]
public class CullingTests
{
    [Fact]
    public void The_hubs_torch_and_shopkeeper_are_culled_while_the_pawn_is_far_and_come_back_as_it_nears()
    {
        using GameWorld world = GameWorld.StartInHub();
        Light torch = GameObject.Find("WallTorch").GetComponent<Light>();
        GenericCullable shopkeeper = GameObject.Find("Shopkeeper").GetComponent<GenericCullable>();
        Animator model = shopkeeper.GetComponentInChildren<Animator>();
        // From the arena the torch is too far: its light stays disabled even while looked at, and
        // the shopkeeper's animator is off.
        Aims.ToArena(world);
        world.LookAt(torch.transform.position);
        world.Frames(40);
        Assert.False(torch.enabled);
        world.LookAt(shopkeeper.transform.position);
        world.Frames(5);
        Assert.False(model.enabled);

        // Close to the torch and looking at it, the light comes back on at intensity 2. Standing 4
        // m from the shopkeeper turns its animator back on.
        world.GoTo(Presentation.TorchPosition + new Vector3(-4f, -2.5f, -6f));
        world.LookAt(torch.transform.position);
        world.Frames(40);
        Assert.True(torch.enabled);
        Assert.Equal(2f, torch.intensity);

        world.GoBefore(Npcs.ShopkeeperSpot, 4f);
        world.LookAt(shopkeeper.transform.position);
        world.Frames(5);
        Assert.True(model.enabled);
    }

    [Fact]
    public void The_dungeons_rooms_combine_their_floors_and_cast_only_shadows_while_out_of_view()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        MeshRenderer[] floors = DungeonPlay.Rooms.Select(r => r.transform.Find("Geometry/CombinedMesh_Stone").GetComponent<MeshRenderer>()).ToArray();
        // Every room's combined stone mesh has eight vertices for each of its local voxels.
        Assert.All(DungeonPlay.Rooms, r => Assert.Equal(r.LocalVoxels.Count * 8, r.transform.Find("Geometry/CombinedMesh_Stone").GetComponent<MeshFilter>().sharedMesh.vertexCount));

        // Looking straight up, the floor of the pawn's room keeps full shadow casting. At least
        // one other floor is set to ShadowsOnly, so it still casts shadows but is not drawn.
        Aims.Look(world, Vector3.up);
        world.Frames(5);
        MeshRenderer here = floors.Single(f => f.GetComponentInParent<DungeonGeneration.RoomData>() == world.Pawn.CurrentRoom);
        Assert.Equal(ShadowCastingMode.On, here.shadowCastingMode);
        MeshRenderer[] hidden = floors.Where(f => f.shadowCastingMode == ShadowCastingMode.ShadowsOnly).ToArray();
        Assert.NotEmpty(hidden);

        MeshRenderer other = hidden.First();
        // Aiming from the camera at that floor's bounds centre switches it back to On.
        Aims.Look(world, other.bounds.center - CameraManager.Instance.MainCamera.transform.position);
        world.Frames(5);
        Assert.Equal(ShadowCastingMode.On, other.shadowCastingMode);
    }

    [Fact]
    public void The_proxy_culling_sizes_its_targets_from_the_camera_and_its_buffers_from_the_hubs_pillars()
    {
        using GameWorld world = GameWorld.StartInHub();
        var culling = Object.FindFirstObjectByType<ProxyCullingSystem>();
        world.Frames(10);

        RenderTexture ids = RenderingTests.Field<RenderTexture>(culling, "m_ProxyIDTexture");
        // The ID texture is half the camera's pixel size in each dimension, with integer division;
        // for example, 1920×1080 gives 960×540.
        Assert.Equal((Camera.main.pixelWidth / 2, Camera.main.pixelHeight / 2), (ids.width, ids.height));
        Assert.Equal(3, RenderingTests.Field<GraphicsBuffer>(culling, "m_AllVisibilityInfosBuffer").count);
    }
}
