using System.Linq;
using System.Reflection;
using Host;
using ProxyCulling;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using ZALVIFEN;
using ZALVIFEN.Utilities;

// Job 34, culling for the main camera: lights, the dungeon's rooms and other objects are culled by whether the
// camera sees them and how far they are; the GPU proxy culling sizes its targets and buffers for the camera.
[Collection("UnityPlayerLoop")]
public class CullingTests
{
    private static readonly Vector3 Spot = new Vector3(26f, 0f, 20f);

    [Fact]
    public void A_light_goes_out_when_the_camera_turns_away_or_walks_far_off_and_comes_back_in_view_and_near()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        var torch = new GameObject("Torch");
        torch.transform.position = Spot + new Vector3(0f, 2f, 8f);
        Light light = torch.AddComponent<Light>();
        light.range = 3f;
        light.intensity = 2f;
        torch.AddComponent<RegisterLightForCulling>();
        Aims.Look(world, Vector3.forward);
        world.Frames(30);
        Assert.True(light.enabled);
        Assert.Equal(2f, light.intensity);

        Aims.Look(world, Vector3.back);
        world.Frames(15);
        Assert.InRange(light.intensity, 0.1f, 1.9f);
        world.Frames(20);
        Assert.False(light.enabled);

        Aims.Look(world, Vector3.forward);
        world.Frames(30);
        Assert.True(light.enabled);
        Assert.Equal(2f, light.intensity);

        world.GoTo(Spot + new Vector3(0f, 0f, -40f));
        Aims.Look(world, Vector3.forward);
        world.Frames(30);
        Assert.False(light.enabled);
    }

    [Fact]
    public void An_object_with_culled_parts_hides_them_while_the_camera_looks_away()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        var statue = new GameObject("Statue");
        statue.transform.position = Spot + new Vector3(0f, 1f, 6f);
        var body = new GameObject("Body");
        body.transform.SetParent(statue.transform, false);
        Presentation.Solid(body, Vector3.one);
        statue.AddComponent<GenericCullable>();
        Aims.Look(world, Vector3.forward);
        world.Frames(5);
        Assert.True(body.GetComponent<MeshRenderer>().enabled);

        Aims.Look(world, Vector3.back);
        world.Frames(5);
        Assert.False(body.GetComponent<MeshRenderer>().enabled);
        Aims.Look(world, Vector3.forward);
        world.Frames(5);
        Assert.True(body.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void The_dungeons_rooms_combine_their_floors_and_cast_only_shadows_while_out_of_view()
    {
        using GameWorld world = DungeonPlay.StartInHub();
        DungeonPlay.EnterDungeon(world);
        MeshRenderer[] floors = DungeonPlay.Rooms.Select(r => r.transform.Find("Geometry/CombinedMesh_Stone").GetComponent<MeshRenderer>()).ToArray();
        Assert.All(DungeonPlay.Rooms, r => Assert.Equal(r.LocalVoxels.Count * 8, r.transform.Find("Geometry/CombinedMesh_Stone").GetComponent<MeshFilter>().sharedMesh.vertexCount));

        Aims.Look(world, Vector3.up);
        world.Frames(5);
        MeshRenderer here = floors.Single(f => f.GetComponentInParent<DungeonGeneration.RoomData>() == world.Pawn.CurrentRoom);
        Assert.Equal(ShadowCastingMode.On, here.shadowCastingMode);
        MeshRenderer[] hidden = floors.Where(f => f.shadowCastingMode == ShadowCastingMode.ShadowsOnly).ToArray();
        Assert.NotEmpty(hidden);

        MeshRenderer other = hidden.First();
        Aims.Look(world, other.bounds.center - CameraManager.Instance.MainCamera.transform.position);
        world.Frames(5);
        Assert.Equal(ShadowCastingMode.On, other.shadowCastingMode);
    }

    [Fact]
    public void The_proxy_culling_sizes_its_targets_from_the_camera_and_its_buffers_from_the_proxies()
    {
        using GameWorld world = GameWorld.StartInHub();
        var system = new GameObject("ProxyCulling");
        system.SetActive(false);
        var culling = system.AddComponent<ProxyCullingSystem>();
        void Set(string field, object value) => typeof(ProxyCullingSystem).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(culling, value);
        T Get<T>(string field) => (T)typeof(ProxyCullingSystem).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(culling);
        var compute = new ComputeShader();
        Set("m_ProxyMaterial", new Material(Shader.Find("Hidden/ProxyID")));
        Set("m_VisibilityComputeShader", compute);
        Set("m_TargetCamera", Camera.main);
        Set("m_RenderScale", 0.5f);
        for (int i = 0; i < 3; i++)
        {
            var wall = new GameObject("ProxyWall" + i);
            wall.transform.position = Spot + new Vector3(i * 2f, 1f, 6f);
            Presentation.Solid(wall, Vector3.one);
            wall.AddComponent<GeometryProxyCullable>().geometryRenderer = wall.GetComponent<MeshRenderer>();
        }
        system.SetActive(true);
        world.Frames(10);

        RenderTexture ids = Get<RenderTexture>("m_ProxyIDTexture");
        Assert.Equal((Camera.main.pixelWidth / 2, Camera.main.pixelHeight / 2), (ids.width, ids.height));
        Assert.Equal(3, Get<GraphicsBuffer>("m_AllVisibilityInfosBuffer").count);
    }
}
