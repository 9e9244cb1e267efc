using System.Linq;
using AmbientLightVolumes;
using System.Reflection;
using Host;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// Job 35, the rendering helpers, by what they compute (nothing is drawn here): the hourglass's fill, the
// pixel-perfect view's render size, the shader binder's material values, the boids handed to their renderer,
// the level's geometry combined by material, and the ambient volumes packed into the render pass's buffer.
[Collection("UnityPlayerLoop")]
public class RenderingTests
{
    private static readonly Vector3 Spot = new Vector3(28f, 0f, 26f);

    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

    // An object built inactive, its script's fields set as the scene loader sets them, then woken.
    private static T Woken<T>(GameObject go, params (string field, object value)[] fields) where T : Component
    {
        go.SetActive(false);
        T script = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
        {
            Build.Set(script, field, value);
        }
        go.SetActive(true);
        return script;
    }

    [Fact]
    public void The_treasure_hourglass_empties_its_top_into_its_bottom_as_the_puzzle_time_runs()
    {
        using GameWorld world = GameWorld.StartInHub();
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var puzzle = PuzzleRoom.Single<TreasureRoomPuzzleOrbs>();
        Renderer glass = puzzle.transform.Find("Hourglass").GetComponent<Renderer>();
        world.GoTo(puzzle.transform.position);
        Assert.Equal(1f, glass.materials[0].GetFloat("_FillAmount"));
        Assert.Equal(0f, glass.materials[1].GetFloat("_FillAmount"));

        world.Frames(50 + 500);
        Assert.Equal(0.5f, glass.materials[0].GetFloat("_FillAmount"), 1);
        Assert.Equal(0.5f, glass.materials[1].GetFloat("_FillAmount"), 1);
        Assert.True(puzzle.transform.Find("Hourglass/Pour").GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void The_pixel_perfect_view_renders_at_the_screen_divided_by_the_whole_scale_nearest_its_reference_height()
    {
        using GameWorld world = GameWorld.StartInHub();
        var canvas = new GameObject("PixelCanvas", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        var canvasRect = (RectTransform)canvas.transform;
        canvasRect.anchorMin = Vector2.zero;
        canvasRect.anchorMax = Vector2.one;
        canvasRect.sizeDelta = Vector2.zero;
        Camera camera = new GameObject("PixelCamera").AddComponent<Camera>();
        var view = new GameObject("View", typeof(RectTransform), typeof(RawImage));
        view.transform.SetParent(canvas.transform, false);
        var scaler = Woken<PixelPerfectScaler>(view, ("sourceCamera", camera));
        (int, int) Size() => (camera.targetTexture.width, camera.targetTexture.height);

        Assert.Equal((960, 540), Size());
        Assert.Same(camera.targetTexture, view.GetComponent<RawImage>().texture);
        try
        {
            Screen.SetResolution(3840, 2160, FullScreenMode.FullScreenWindow);
            world.Frames(1);
            Assert.Equal((960, 540), Size());
            scaler.SetReferenceWidthMode(ReferenceWidthMode._1920p);
            Assert.Equal((1920, 1080), Size());
            scaler.SetReferenceWidthMode(ReferenceWidthMode._480p);
            Assert.Equal((960, 540), Size());
        }
        finally
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }
    }

    private enum Finish { Matte, Gloss }

    private class Look
    {
        [ShaderProperty("_Tint")] public Color tint = Color.red;
        [ShaderProperty("_Glow")] public float glow = 0.5f;
        [ShaderProperty("_Outline", "OUTLINE_ON")] public bool outline = true;
        [ShaderProperty("_Finish")] public Finish finish = Finish.Gloss;
        [ShaderProperty("_SpecularModel")] public float specular = 3f;
        [ShaderProperty("_MainTex")] public Sprite sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero);
        public float notAProperty = 9f;
    }

    [Fact]
    public void The_shader_binder_sets_each_marked_field_on_the_material_and_toggles_keywords()
    {
        var look = new Look();
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        ShaderBinder.ApplyProperties(look, material);

        Assert.Equal(Color.red, material.GetColor("_Tint"));
        Assert.Equal(0.5f, material.GetFloat("_Glow"));
        Assert.True(material.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(1f, material.GetFloat("_Outline"));
        Assert.Equal(1, material.GetInt("_Finish"));
        Assert.Equal(0f, material.GetFloat("_SpecularModel"));
        Assert.Same(look.sprite.texture, material.GetTexture("_MainTex"));

        look.outline = false;
        ShaderBinder.ApplyProperties(look, material);
        Assert.False(material.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(0f, material.GetFloat("_Outline"));
    }

    [Fact]
    public void Boids_spawn_in_their_volume_grow_in_and_are_handed_to_the_renderer_within_its_draw_distance()
    {
        using GameWorld world = GameWorld.StartInHub();
        world.GoTo(Spot);
        var flock = new GameObject("Bats");
        flock.transform.position = Spot + new Vector3(0f, 3f, 8f);
        var renderer = Woken<GPUAnimationRenderer>(new GameObject("BatRenderer"), ("mesh", new Mesh()), ("material", new Material(Shader.Find("Hidden/GPUAnimation"))), ("maxDrawDistance", 30f));
        Woken<GPUAnimatedBoidsVolume>(flock, ("_renderer", renderer), ("_count", 20), ("_radius", 3f), ("_spawnDuration", 0.5f), ("_spawnRate", 20), ("_maxSpeed", 2f), ("_animClipIndex", 2));
        Matrix4x4[] Boids() => Field<Matrix4x4[]>(renderer, "_matrices").Take(Field<int>(renderer, "_visibleCount")).ToArray();

        world.Frames(5);
        float young = Boids().Average(m => m.lossyScale.x);
        world.Frames(45);
        Assert.Equal(20, Boids().Length);
        Assert.InRange(young, 0.05f, 0.5f);
        Assert.All(Boids(), m => Assert.Equal(1f, m.lossyScale.x, 2));
        Assert.All(Boids(), m => Assert.InRange(Vector3.Distance(m.GetPosition(), flock.transform.position), 0f, 6f));
        Assert.All(Field<Vector4[]>(renderer, "_animIndices"), v => Assert.Equal(2f, v.x));

        world.GoTo(Spot + new Vector3(0f, 0f, -30f));
        world.Frames(2);
        Assert.Empty(Boids());
    }

    [Fact]
    public void The_level_combines_its_geometry_into_one_mesh_per_material_in_place()
    {
        using GameWorld world = GameWorld.StartInHub();
        var level = new GameObject("Level");
        level.SetActive(false);
        var geometry = new GameObject("Geometry");
        geometry.transform.SetParent(level.transform, false);
        var moss = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Moss" };
        for (int i = 0; i < 3; i++)
        {
            var block = new GameObject("Block" + i);
            block.transform.SetParent(geometry.transform, false);
            block.transform.position = Spot + new Vector3(i * 2f, 0.5f, 4f);
            Presentation.Solid(block, Vector3.one);
            if (i == 2)
            {
                block.GetComponent<MeshRenderer>().sharedMaterial = moss;
            }
        }
        level.AddComponent<LevelGeometryCombiner>();
        level.SetActive(true);
        world.Frames(2);

        MeshFilter stone = geometry.transform.Find("CombinedMesh_Stone").GetComponent<MeshFilter>();
        MeshFilter mossy = geometry.transform.Find("CombinedMesh_Moss").GetComponent<MeshFilter>();
        Assert.Equal(16, stone.sharedMesh.vertexCount);
        Assert.Equal(8, mossy.sharedMesh.vertexCount);
        Assert.Same(moss, mossy.GetComponent<MeshRenderer>().sharedMaterial);
        Assert.Equal(2, stone.transform.childCount);
        Assert.Empty(stone.GetComponentsInChildren<MeshRenderer>().Where(r => r.gameObject != stone.gameObject));
        Vector3 far = stone.transform.TransformPoint(stone.sharedMesh.vertices.OrderBy(v => v.x).Last());
        Assert.Equal(Spot.x + 2.5f, far.x, 3);
    }

    private class Renderer2 : ScriptableRenderer
    {
    }

    [Fact]
    public void The_ambient_pass_packs_each_volume_with_its_profiles_colours_and_parent_into_its_buffer()
    {
        using GameWorld world = GameWorld.StartInHub();
        var profile = ScriptableObject.CreateInstance<AmbientLightProfile>();
        profile.skyColor = Color.blue;
        profile.intensity = 2f;
        var hall = Woken<AmbientLightVolume>(new GameObject("HallLight"), ("lightProfile", profile), ("strength", 0.5f), ("size", new Vector3(8f, 4f, 8f)));
        hall.transform.position = Spot;
        var alcove = Woken<AmbientLightVolume>(new GameObject("AlcoveLight"), ("lightProfile", profile), ("parentVolume", hall), ("isSubtractive", true));
        var feature = ScriptableObject.CreateInstance<AmbientVolumeRenderFeature>();
        feature.Create();
        var data = new RenderingData();
        var renderer = new Renderer2();
        feature.AddRenderPasses(renderer, ref data);

        object pass = Field<object>(feature, "_pass");
        GraphicsBuffer buffer = Field<GraphicsBuffer>(pass, "m_AllVolumesBuffer");
        Assert.Equal(32, buffer.count);
        var packed = new AmbientVolumeData[buffer.count];
        buffer.GetData(packed);
        AmbientVolumeData hallData = packed[hall.VolumeIndex], alcoveData = packed[alcove.VolumeIndex];
        Assert.Equal(Spot, hallData.position);
        Assert.Equal(new Vector3(8f, 4f, 8f), hallData.size);
        Assert.Equal(Color.blue * 1f, hallData.skyColor);
        Assert.Equal(Color.blue * 2f, alcoveData.skyColor);
        Assert.Equal(hall.VolumeIndex, alcoveData.parentIndex);
        Assert.Equal(1u, alcoveData.isSubtractive);
        Assert.Equal(-1, packed.Where((d, i) => i != hall.VolumeIndex && i != alcove.VolumeIndex).Select(d => d.parentIndex).Distinct().Single());
    }
}
