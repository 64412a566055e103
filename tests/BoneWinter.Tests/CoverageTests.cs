using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public sealed class CoverageTests : Host
{
    const string Done = "Snow coverage generated";
    readonly SnowCoverage snow = new(new MelonLogger.Instance("t"));
    static CoverageOptions Defaults => new WinterSettings().GetCoverageOptions();

    void Build(CoverageOptions options)
    {
        int before = Count(Done);
        snow.Generate(new Material(new Shader()), options, null);
        for (int i = 0; i < 100000 && Count(Done) == before; i++) snow.Update();
        Assert.Equal(before + 1, Count(Done));
    }

    static bool Snowed(GameObject o) { Bounds b = o.GetComponent<MeshRenderer>().bounds; b.Expand(.2f); return OverlayVertices().Any(b.Contains); }

    static float Side(Vector3 a, Vector3 b, float x, float z) => (b.x - a.x) * (z - a.z) - (b.z - a.z) * (x - a.x);

    static bool Over(float x, float z) => OverlayVertices().Chunk(3).Any(t => t[0].y < 1
        && Enumerable.Range(0, 3).Select(k => Side(t[k], t[(k + 1) % 3], x, z)).ToArray() is var s && (s.All(d => d >= 0) || s.All(d => d <= 0)));

    // How many of nine points 1.5 m apart around (x, 0) have ground snow (below y = 1) over them.
    static int Under(float x) => Enumerable.Range(0, 9).Count(i => Over(x + i % 3 * 1.5f - 1.5f, i / 3 * 1.5f - 1.5f));

    // Rounded to the millimetre, as the batch root's 1 m shift may round the last bits.
    static (float, float, float)[] Sorted(Vector3[] v) => v.Select(p => (MathF.Round(p.x, 3), MathF.Round(p.y, 3), MathF.Round(p.z, 3))).Order().ToArray();

    static GameObject Below<T>(GameObject o) where T : Component, new()
    {
        GameObject parent = new("Parent");
        parent.AddComponent<T>();
        o.transform.SetParent(parent.transform, true);
        return o;
    }

    [Fact]
    public void LevelLoadLaysSnowOverTheGround()
    {
        Start();
        Level(() => { Cube("Ground", new(0, -.5f, 0), new(20, 1, 20)); Rig(new(0, 0, 0)); });
        FramesUntil("Snow coverage generated");
        // From 0.16 m inside the outline (a drop all round) on, the snow lies Thickness (0.055) + 3 mm above the top, give or
        // take the surface grain of at most 9 mm.
        Vector3[] inner = OverlayVertices().Where(v => Mathf.Abs(v.x) < 9.85f && Mathf.Abs(v.z) < 9.85f).ToArray();
        Assert.NotEmpty(inner);
        Assert.All(inner, v => Assert.InRange(v.y, .058f - .0095f, .058f + .0095f));
    }

    [Fact]
    public void FacesSteeperThanTheMaximumAngleStayBare()
    {
        GameObject gentle = null!, steep = null!;
        Level(() =>
        {
            (gentle = Cube("Gentle", new(0, 0, 0), new(2, 1, 2))).transform.rotation = Quaternion.AngleAxis(20, Vector3.right);
            (steep = Cube("Steep", new(5, 0, 0), new(2, 1, 2))).transform.rotation = Quaternion.AngleAxis(30, Vector3.right);
        });
        Build(Defaults with { Angle = 25 });
        Assert.True(Snowed(gentle));
        Assert.False(Snowed(steep));
    }

    [Fact]
    public void OnlyStillLevelGeometryGetsSnow()
    {
        GameObject[] c = null!;
        Level(() =>
        {
            c = Enumerable.Range(0, 15).Select(i => Cube("C" + i, new(i * 3, 0, 0), Vector3.one)).ToArray();
            Below<Rigidbody>(c[1]); Below<RigManager>(c[2]); Below<Animator>(c[3]); Below<MarrowEntity>(c[4]); Below<Poolee>(c[5]);
            Below<Animator>(c[6]).isStatic = true;
            Below<Rigidbody>(c[7]).isStatic = true;
            (Player.LeftHand = new GameObject("Hand").AddComponent<Hand>()).attachedObject = c[8];
            Object.DontDestroyOnLoad(c[9]);
            c[10].GetComponent<MeshRenderer>().enabled = false;
            // c[11] draws in LOD0 and LOD1, c[12] only in LOD1.
            new GameObject("LOD").AddComponent<LODGroup>().SetLODs([new(.5f, [c[11].GetComponent<MeshRenderer>()]),
                new(.1f, [c[11].GetComponent<MeshRenderer>(), c[12].GetComponent<MeshRenderer>()])]);
            c[13].GetComponent<MeshRenderer>().sharedMaterial = new(new Shader { name = "Lab/Liquid surface" });
            // c[14] is liquid too, with a mesh that cannot be read: its box sends no collider to the fallback.
            c[14].GetComponent<MeshRenderer>().sharedMaterial = new(new Shader { name = "Lab/Water surface" });
            c[14].GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
        });
        SystemInfo.supportsAsyncGPUReadback = false;
        Build(Defaults);
        int[] snowed = Enumerable.Range(0, 15).Where(i => Snowed(c[i])).ToArray();
        Object.Destroy(c[9]);
        Assert.Equal([0, 6, 11], snowed);
    }

    [Fact]
    public void RoofsKeepSnowOffWhatLiesUnderThem()
    {
        Level(() =>
        {
            Cube("Ground", new(0, -.5f, 0), new(30, 1, 10));
            Cube("Roof", new(-7, 3, 0), new(4, .2f, 4));
            Object.Destroy(Cube("Collider roof", new(7, 3, 0), new(4, .2f, 4)).GetComponent<MeshFilter>());
        });
        Build(Defaults);
        Assert.Equal(0, Under(-7));
        Assert.Equal(0, Under(7));
        // Toward the open middle the snow rises from the lip at the roof's edge (x = -5) over the 0.75 m feather to full depth.
        Vector3[] lip = OverlayVertices().Where(v => v.y < 1 && v.x > -5 && v.x < -4.97f && Mathf.Abs(v.z) < 1.5f).ToArray();
        Assert.NotEmpty(lip);
        Assert.All(lip, v => Assert.InRange(v.y, 0, .01f));
        Assert.Contains(OverlayVertices(), v => v.x > -4.75f && v.x < -4.25f && v.y > .015f && v.y < .045f);
        Assert.All(OverlayVertices().Where(v => Mathf.Abs(v.x) < 3 && Mathf.Abs(v.z) < 4), v => Assert.InRange(v.y, .0485f, .0675f));

        Build(Defaults with { UseColliders = false });
        Assert.Equal(0, Under(-7));
        Assert.Equal(9, Under(7));

        Build(Defaults with { PreventShelteredSnow = false });
        Assert.Equal(9, Under(-7));
        Assert.Equal(9, Under(7));
    }

    [Fact]
    public void UnreadableAndBatchedMeshesGiveTheSameSnow()
    {
        GameObject ground = null!;
        Level(() => ground = Cube("Ground", new(0, -.5f, 0), new(6, 1, 6)));
        Build(Defaults);
        var plain = Sorted(OverlayVertices());

        Mesh mesh = ground.GetComponent<MeshFilter>().sharedMesh;
        mesh.UploadMeshData(true);
        Build(Defaults);
        Assert.Contains("Recovered 1 GPU meshes", Log);
        Assert.Equal(plain, Sorted(OverlayVertices()));

        // The same box as one combined mesh in the space of a batch root 1 m down, shared by the ground and a second member.
        Transform root = new GameObject("Batch root").transform;
        root.position = new(0, -1, 0);
        Mesh combined = new() { vertices = mesh.vertices.Select(v => Vector3.Scale(v, new(6, 1, 6)) + new Vector3(0, .5f, 0)).ToArray(), triangles = mesh.triangles };
        foreach (GameObject member in new[] { ground, Cube("Member", new(20, 0, 0), Vector3.one) })
        {
            member.GetComponent<MeshFilter>().sharedMesh = combined;
            MeshRenderer renderer = member.GetComponent<MeshRenderer>();
            renderer.isPartOfStaticBatch = true;
            renderer.staticBatchRootTransform = root;
        }
        Build(Defaults);
        Assert.Equal(plain, Sorted(OverlayVertices()));

        Mesh broken = new() { vertices = new Vector3[3], triangles = new[] { 0, 1, 3 } };
        Assert.Null(new GpuMeshReadback(broken).Decode());
        broken.triangles = new[] { 0, 1, 2 };
        Assert.NotNull(new GpuMeshReadback(broken).Decode());
    }

    [Fact]
    public void TerrainGetsSnowExceptInItsHoles()
    {
        Level(() =>
        {
            // 8 m square in 1 m cells, rising 0.1 m per metre in x; the cell at x 2..3, z 5..6 is a hole.
            TerrainData data = new() { heightmapResolution = 9, size = new(8, 2, 8) };
            float[,] heights = new float[9, 9];
            for (int i = 0; i < 81; i++) heights[i / 9, i % 9] = i % 9 * .05f;
            data.SetHeights(0, 0, heights);
            data.SetHoles(2, 5, new bool[1, 1]);
            new GameObject("Terrain").AddComponent<Terrain>().terrainData = data;
        });
        Build(Defaults);
        Vector3[] snowed = OverlayVertices();
        Assert.DoesNotContain(snowed, v => v.x > 2 && v.x < 3 && v.z > 5 && v.z < 6);
        Vector3[] inner = snowed.Where(v => v.x > 4 && v.x < 7 && v.z > .5f && v.z < 4).ToArray();
        Assert.NotEmpty(inner);
        Assert.All(inner, v => Assert.InRange(v.y - .1f * v.x, .058f - .0095f, .058f + .0095f));
    }

    [Fact]
    public void CollidersStandInNearThePlayerAndFollowHim()
    {
        Start();
        Transform rig = null!;
        Level(() =>
        {
            Object.Destroy(Cube("Floor", new(0, -.5f, 0), new(300, 1, 20)).GetComponent<MeshFilter>());
            Cube("Far", new(0, -.5f, 40), new(2, 1, 2));
            rig = Rig(Vector3.zero);
        });
        FramesUntil(Done);
        // The colliders are sampled within 105 m of the player.
        Assert.InRange(OverlayVertices().Max(v => v.x), 100, 105);
        Assert.Contains(OverlayVertices(), v => Mathf.Abs(v.x) > 3 && Mathf.Abs(v.x) < 5 && Mathf.Abs(v.y - .058f) < .0095f);
        rig.position = new(60, 0, 0);
        Frames(60);
        Assert.Equal(1, Count(Done));
        rig.position = new(70, 0, 0);
        FramesUntil(Done, 2);
        Assert.InRange(OverlayVertices().Max(v => v.x), 149, 150);
    }

    [Fact]
    public void DropsTaperToNothingAndOtherOutlinesGetSkirts()
    {
        Level(() =>
        {
            Cube("Ground", new(0, -.5f, 0), new(4, 1, 4));
            Cube("Stage", new(10, -.5f, 0), new(4, 1, 4));
            Cube("Slab", new(10, .025f, 0), new(1, .05f, 1));
        });
        Build(Defaults with { Roughness = 0 });
        // Over the ground's drops the depth rises linearly over the 0.16 m band from 3 mm to 0.058 m; each piece lies wholly in
        // or beyond the band, so its centre agrees too (the corner squares, where two bands meet, aside).
        Vector3[][] pieces = OverlayVertices().Chunk(3).Where(t => t.All(v => Mathf.Abs(v.x) < 2.01f)).ToArray();
        Assert.Contains(pieces, t => t.Any(v => v.y > .0579f));
        Vector3[] centres = pieces.Select(t => (t[0] + t[1] + t[2]) / 3).Where(v => Mathf.Min(Mathf.Abs(v.x), Mathf.Abs(v.z)) < 1.84f).ToArray();
        Assert.All(pieces.SelectMany(t => t).Concat(centres),
            v => Assert.Equal(.003f + .055f * Mathf.Clamp01((2 - Mathf.Max(Mathf.Abs(v.x), Mathf.Abs(v.z))) / .16f), v.y, .0001f));
        // The slab's outline is no drop (the stage lies 5 cm below): four skirts of two triangles.
        Assert.Equal(24, Overlays().Sum(o => o.Mesh.normals.Count(n => n.y == 0)));

        Build(Defaults with { EdgeSkirts = false });
        Assert.Equal(0, Overlays().Sum(o => o.Mesh.normals.Count(n => n.y == 0)));
    }

    [Fact]
    public void MenuAndSceneLoadsRebuildOrClearTheSnow()
    {
        Start();
        Level(() => { Cube("Ground", new(0, -.5f, 0), new(20, 1, 20)); Rig(Vector3.zero); });
        FramesUntil(Done);
        Page page = Page.Root.Find<Page>("WinterLab").Find<Page>("Snow coverage");
        Mesh[] old = Overlays().Select(o => o.Mesh).ToArray();
        page.Find<FunctionElement>("Regenerate snow").Press();
        // The next frame starts the rebuild, which clears the old snow; a settings change would wait 0.75 s.
        Frames(1);
        Assert.All(old, m => Assert.False(m));
        FramesUntil(Done, 2);

        page.Find<FunctionElement>("Clear all snow").Press();
        Assert.Empty(Overlays());
        SceneManager.LoadScene("Part", LoadSceneMode.Additive);
        Frames(120);
        Assert.Empty(Overlays());
        Assert.Equal(2, Count(Done));

        page.Find<FunctionElement>("Regenerate snow").Press();
        FramesUntil(Done, 3);
        SceneManager.LoadScene("Part", LoadSceneMode.Additive);
        Frames(70); // 1.17 s
        Assert.Equal(3, Count(Done));
        FramesUntil(Done, 4);

        Mesh[] meshes = Overlays().Select(o => o.Mesh).ToArray();
        Assert.NotEmpty(meshes);
        Hooking.UnloadLevel();
        Assert.All(meshes, m => Assert.False(m));
    }
}
