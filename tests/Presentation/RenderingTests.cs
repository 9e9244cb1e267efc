/*
 * Each test checks the values a rendering helper leaves behind: material floats and textures, a
 * camera's render-texture size, private arrays and counters, mesh vertex counts, and a GPU buffer
 * copied back to the CPU. Most tests start in the hub, move the pawn with GoTo and advance play
 * with Frames, so positions and frame counts decide what the assertions see. The shader binder
 * test needs no scene and builds its own material. Field reads private state by reflection, and
 * the sound tests use it too.
 */
using System.Linq;
using AmbientLightVolumes;
using System.Reflection;
using Host;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;
using ZALVIFEN;

// The rendering helpers as the scene holds them, by what they compute (nothing is drawn here): the
// hourglass's fill, the settings' pixel-perfect view's render size, the shader binder's material values, the hub's
// bats handed to their renderer, the hub's ruin combined by material, and the hub's ambient volume packed into the
// buffer of the pipeline's ambient pass.
[Collection("UnityPlayerLoop")]
public class RenderingTests
{
    /// <summary>
    /// Where the bat test stands; 40 units back along z from here is where it expects no bats to be
    /// handed over.
    /// </summary>
    private static readonly Vector3 Spot = new Vector3(28f, 0f, 26f);

    /// <summary>
    /// Reads an instance field by name through reflection on the owner's runtime type. It finds
    /// private fields declared on that type, but not private fields declared on a base type. A
    /// missing name makes GetField return null, so GetValue throws, and a wrong T fails the cast.
    /// </summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

    [Fact]
    public void The_treasure_hourglass_empties_its_top_into_its_bottom_as_the_puzzle_time_runs()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Places the puzzle room and goes to the orbs puzzle, which starts the hourglass for that
        // puzzle.
        PuzzleRoom.Place(world, Puzzles.PuzzleRoom);
        var puzzle = PuzzleRoom.Single<TreasureRoomPuzzleOrbs>();
        Renderer glass = puzzle.transform.Find("Hourglass").GetComponent<Renderer>();
        world.GoTo(puzzle.transform.position);
        // On arrival, material 0 is full and material 1 is empty.
        Assert.Equal(1f, glass.materials[0].GetFloat("_FillAmount"));
        Assert.Equal(0f, glass.materials[1].GetFloat("_FillAmount"));

        // After 550 frames both fills read 0.5 to one decimal place, so half has moved from the
        // first material to the second, and the pour particles are playing.
        world.Frames(50 + 500);
        Assert.Equal(0.5f, glass.materials[0].GetFloat("_FillAmount"), 1);
        Assert.Equal(0.5f, glass.materials[1].GetFloat("_FillAmount"), 1);
        Assert.True(puzzle.transform.Find("Hourglass/Pour").GetComponent<ParticleSystem>().isPlaying);
    }

    [Fact]
    public void The_settings_pixel_perfect_view_renders_the_main_camera_at_the_screen_divided_by_the_whole_scale_nearest_its_reference_height()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Expects exactly one scaler in the settings UI's private scaler list; Single throws on
        // none or several.
        PixelPerfectScaler scaler = Field<PixelPerfectScaler[]>(UIManager.Instance.uiSettings, "scalers").Single();
        Camera camera = Camera.main;
        (int, int) Size() => (camera.targetTexture.width, camera.targetTexture.height);

        // The scaler's source is the main camera, and that camera renders into a texture that the
        // scaler's RawImage shows.
        Assert.Same(camera, scaler.sourceCamera);
        // At the starting 1920 by 1080 screen the texture is 960 by 540, a scale of 2.
        Assert.Equal((960, 540), Size());
        Assert.Same(camera.targetTexture, scaler.GetComponent<RawImage>().texture);
        // Screen resolution is global, so the finally block puts back 1920 by 1080 for later tests
        // in the shared collection, even when an assertion fails.
        try
        {
            Screen.SetResolution(1280, 720, FullScreenMode.FullScreenWindow);
            world.Frames(1);
            // At 1280 by 720 the texture becomes 640 by 360, again 1280 / 640 = 2, after a single
            // frame.
            Assert.Equal((640, 360), Size());
        }
        finally
        {
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
        }
    }

    private enum Finish { Matte, Gloss }

    /// <summary>
    /// Each field marked ShaderProperty names the material property it should land in, and one
    /// field also names a keyword. notAProperty has no mark, and the test asserts nothing about it.
    /// </summary>
    private class Look
    {
        [ShaderProperty("_Tint")] public Color tint = Color.red;
        [ShaderProperty("_Glow")] public float glow = 0.5f;
        [ShaderProperty("_Outline", "OUTLINE_ON")] public bool outline = true;
        /// <summary>
        /// Gloss is the second member of Finish, so its value is 1, which the test reads back with
        /// GetInt.
        /// </summary>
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
        // The binder reads the marked fields of any object and writes them onto the given
        // material.
        ShaderBinder.ApplyProperties(look, material);

        Assert.Equal(Color.red, material.GetColor("_Tint"));
        Assert.Equal(0.5f, material.GetFloat("_Glow"));
        // A true bool both enables its keyword and writes 1 to its float; the sprite is stored as
        // its underlying texture.
        Assert.True(material.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(1f, material.GetFloat("_Outline"));
        Assert.Equal(1, material.GetInt("_Finish"));
        Assert.Equal(0f, material.GetFloat("_SpecularModel"));
        Assert.Same(look.sprite.texture, material.GetTexture("_MainTex"));

        // Applying again after clearing outline disables the keyword and writes 0, so a second
        // call overwrites the first.
        look.outline = false;
        ShaderBinder.ApplyProperties(look, material);
        Assert.False(material.IsKeywordEnabled("OUTLINE_ON"));
        Assert.Equal(0f, material.GetFloat("_Outline"));
    }

    [Fact]
    public void The_hubs_bats_spawn_in_their_volume_at_full_size_and_are_handed_to_the_renderer_within_its_draw_distance()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Takes the first GPUAnimationRenderer in the scene.
        GPUAnimationRenderer renderer = Object.FindFirstObjectByType<GPUAnimationRenderer>();
        // Only the first _visibleCount entries of the private matrix array count as handed over;
        // entries after that are left out.
        Matrix4x4[] Boids() => Field<Matrix4x4[]>(renderer, "_matrices").Take(Field<int>(renderer, "_visibleCount")).ToArray();
        world.GoTo(Spot);
        world.Frames(50);
        // Fifty frames after arriving, all 20 bats are handed over at unit scale (to two decimals)
        // and within 6 units of the bats' position.
        Assert.Equal(20, Boids().Length);
        Assert.All(Boids(), m => Assert.Equal(1f, m.lossyScale.x, 2));
        Assert.All(Boids(), m => Assert.InRange(Vector3.Distance(m.GetPosition(), Presentation.BatsPosition), 0f, 6f));

        // Forty units back along z and two frames later, no matrix is handed over.
        world.GoTo(Spot + new Vector3(0f, 0f, -40f));
        world.Frames(2);
        Assert.Empty(Boids());
    }

    [Fact]
    public void The_hub_combines_its_ruins_blocks_into_one_mesh_per_material_in_place()
    {
        using GameWorld world = GameWorld.StartInHub();
        // The combined meshes are looked up by the names they get under the hub's Geometry object.
        Transform geometry = GameObject.Find("Hub").transform.Find("Geometry");
        MeshFilter stone = geometry.Find("CombinedMesh_Stone").GetComponent<MeshFilter>();
        MeshFilter mossy = geometry.Find("CombinedMesh_Moss").GetComponent<MeshFilter>();
        // Stone holds 16 vertices and moss holds 8, and the moss mesh keeps the Moss material.
        Assert.Equal(16, stone.sharedMesh.vertexCount);
        Assert.Equal(8, mossy.sharedMesh.vertexCount);
        Assert.Equal("Moss", mossy.GetComponent<MeshRenderer>().sharedMaterial.name);
        // The stone object keeps two children, but none of them has a MeshRenderer, so only the
        // combined mesh draws.
        Assert.Equal(2, stone.transform.childCount);
        Assert.DoesNotContain(stone.GetComponentsInChildren<MeshRenderer>(), r => r.gameObject != stone.gameObject);
        // Takes the vertex with the largest local x and converts it to world space. Its x lands
        // 2.5 units past the ruin's position, to three decimals, so the combined mesh stays where
        // the blocks stood.
        Vector3 far = stone.transform.TransformPoint(stone.sharedMesh.vertices.OrderBy(v => v.x).Last());
        Assert.Equal(Presentation.RuinPosition.x + 2.5f, far.x, 3);
    }

    [Fact]
    public void The_pawn_walking_at_the_ruins_pillar_stops_against_it()
    {
        using GameWorld world = GameWorld.StartInHub();
        Vector3 pillar = GameObject.Find("Hub").transform.Find("Pillar").position;
        // Starts 2 units on the pillar's −x side, looking at it along +x at eye height, then walks
        // forward for 100 frames.
        world.GoTo(new Vector3(pillar.x - 2f, 0f, pillar.z));
        world.LookAt(new Vector3(pillar.x, world.Pawn.LookOrigin.y, pillar.z));
        world.Do("set Move 0 1");
        world.Frames(100);
        world.Do("set Move 0 0");
        // The pawn must end between 1 and 0.25 units short of the pillar's centre: it stopped and
        // did not pass through.
        Assert.InRange(world.Pawn.transform.position.x, pillar.x - 1f, pillar.x - 0.25f);
    }

    [Fact]
    public void The_pipelines_ambient_pass_packs_the_hubs_volume_with_its_profiles_colours_into_its_buffer()
    {
        using GameWorld world = GameWorld.StartInHub();
        // Reads the default pipeline asset's private renderer data list and expects exactly one
        // entry with one ambient volume feature.
        var data = Field<ScriptableRendererData[]>(GraphicsSettings.defaultRenderPipeline, "m_RendererDataList").Single();
        var feature = data.rendererFeatures.OfType<AmbientVolumeRenderFeature>().Single();
        AmbientLightVolume hall = Object.FindFirstObjectByType<AmbientLightVolume>();

        // Reaches the buffer through the feature's private pass, then copies the whole buffer,
        // sized by its element count, back into managed structs.
        GraphicsBuffer buffer = Field<GraphicsBuffer>(Field<object>(feature, "_pass"), "m_AllVolumesBuffer");
        var packed = new AmbientVolumeData[buffer.count];
        buffer.GetData(packed);
        // The hall's slot is its VolumeIndex, and that slot holds the hall's position, size, the
        // profile's sky colour and -1 as its parent index.
        Assert.Equal(hall.transform.position, packed[hall.VolumeIndex].position);
        Assert.Equal(hall.Size, packed[hall.VolumeIndex].size);
        Assert.Equal(hall.LightProfile.skyColor, packed[hall.VolumeIndex].skyColor);
        Assert.Equal(-1, packed[hall.VolumeIndex].parentIndex);
    }
}
