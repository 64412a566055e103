// What the tests share: a start of the mod as the host joins it (MelonLoader's loader, BoneLib's
// level events, frames run), the mod's log read off the console, and a small level's parts.
using BoneLib;
using BoneWinter;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Object = UnityEngine.Object;

// The stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("BoneWinter.Tests.WithoutFluidLabFirst", "BoneWinter.Tests")]

namespace BoneWinter.Tests;

/// <summary>A loaded FluidLab cannot be unloaded, so the test of its absence runs before any other.</summary>
public sealed class WithoutFluidLabFirst : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains("WithoutFluidLab") ? 0 : 1).ThenBy(c => c.DisplayName);
}

public abstract class Host : IDisposable
{
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new();
    protected PhysicsRig Physics;

    protected Host()
    {
        Console.SetOut(output);
        MelonPreferences.Folder = Path.Combine(Path.GetTempPath(), "BoneWinter.Tests", Guid.NewGuid().ToString("N"));
        SystemInfo.supportsAsyncGPUReadback = true;
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        Player.RigManager = null; Player.PhysicsRig = null; Player.LeftHand = Player.RightHand = null;
    }

    protected string Log => output.ToString();

    protected static BoneWinterMod Start() => (BoneWinterMod)MelonHost.Load(typeof(BoneWinterMod).Assembly);

    protected static void Level(Action build) => Hooking.LoadLevel("Test level", build);

    protected static void Frames(int count) { for (int i = 0; i < count; i++) MelonHost.RunFrame(); }

    /// <summary>Runs frames until the log holds the text a given number of times.</summary>
    protected void FramesUntil(string text, int times = 1, int limit = 3000)
    {
        for (int i = 0; i < limit && Count(text) < times; i++) MelonHost.RunFrame();
        Assert.True(Count(text) >= times, $"'{text}' was not logged:\n{Log}");
    }

    protected int Count(string text) => Log.Split(text).Length - 1;

    protected static GameObject Cube(string name, Vector3 position, Vector3 scale)
    {
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        cube.name = name;
        cube.transform.position = position;
        cube.transform.localScale = scale;
        return cube;
    }

    /// <summary>The player rig, with a grounded foot collider on layer 8.</summary>
    protected Transform Rig(Vector3 position)
    {
        GameObject rig = new("Player rig");
        rig.transform.position = position;
        Player.RigManager = rig.AddComponent<RigManager>();
        Player.PhysicsRig = Physics = rig.AddComponent<PhysicsRig>();
        GameObject foot = new("Foot") { layer = 8 };
        foot.transform.SetParent(rig.transform, false);
        foot.transform.position = position + new Vector3(0, .05f, 0);
        Physics._football = foot.AddComponent<BoxCollider>();
        ((BoxCollider)Physics._football).size = new(.3f, .1f, .3f);
        Physics.physG = foot.AddComponent<PhysGrounder>();
        Physics.physG.isGrounded = true;
        return rig.transform;
    }

    /// <summary>The overlay chunks' meshes with their world offsets.</summary>
    protected static (Mesh Mesh, Vector3 Origin)[] Overlays() => Object.FindObjectsOfType<MeshFilter>()
        .Where(f => f.name == "Snow overlay").Select(f => (f.sharedMesh, f.transform.position)).ToArray();

    protected static Vector3[] OverlayVertices() => Overlays().SelectMany(o => o.Mesh.vertices.Select(v => v + o.Origin)).ToArray();

    public void Dispose()
    {
        Hooking.UnloadLevel();
        MelonHost.Quit();
        Console.SetOut(console);
    }
}
