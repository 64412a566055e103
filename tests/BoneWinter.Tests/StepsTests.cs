/*
 * Tests how snow takes prints from a walking rig, from resting rigid bodies and from stamps made
 * straight into one impression patch. Some tests run the whole mod frame by frame through Start,
 * Ground and FramesUntil. Others call Snowed, which builds settings, look, coverage and snowfall
 * by hand, then drive SnowSteps or SnowContacts themselves and call Rebuild so the prints reach
 * the meshes. Snow gathers every overlay vertex in world space with its red channel, where 255
 * means untouched and anything lower means pressed, and the asserts search that list.
 */
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public sealed class StepsTests : Host
{
    /// <summary>
    /// Shared state that Snowed and Ground fill in for each test; the null! values must not be read
    /// before Snowed has run.
    /// </summary>
    WinterSettings settings = null!; WinterLook look = null!; SnowCoverage coverage = null!; Snowfall snowfall = null!; GameObject ground = null!;

    /// <summary>
    /// Each overlay's vertices are local to its Origin, so the origin is added to put them in world
    /// space, paired with the red byte of the matching vertex color.
    /// </summary>
    static (Vector3 P, byte R)[] Snow() => Overlays().SelectMany(o => o.Mesh.vertices.Zip(o.Mesh.colors32, (v, c) => (v + o.Origin, c.r))).ToArray();

    /// <summary>
    /// True if any pressed vertex lies inside the square of half-size r around (x, z); height is
    /// ignored.
    /// </summary>
    static bool Pressed(float x, float z, float r) => Snow().Any(v => v.R < 255 && Mathf.Abs(v.P.x - x) < r && Mathf.Abs(v.P.z - z) < r);

    static void Walk(Transform rig, float x, int frames)
    {
        // Moves the rig in equal slices of x and runs one frame per slice, so 3 m over 180 frames
        // is about 1.7 cm a frame.
        for (int i = 0; i < frames; i++) { rig.position += new Vector3(x / frames, 0, 0); MelonHost.RunFrame(); }
    }

    Transform Ground(Action more = null)
    {
        Transform rig = null;
        // The ground is a 20 by 20 slab whose top face sits at y = 0, with the rig standing on it
        // at the origin; more adds extra objects to the same level.
        Level(() => { ground = Cube("Ground", new(0, -.5f, 0), new(20, 1, 20)); rig = Rig(Vector3.zero); more?.Invoke(); });
        return rig;
    }

    // Snow without grain straight through SnowCoverage, flat at Thickness + 3 mm = 0.058.
    Transform Snowed()
    {
        var log = new MelonLogger.Instance("t");
        (settings, look, coverage, snowfall) = (new(), new(log), new(log), new(log));
        settings.Roughness.Value = 0; settings.Snowfall.Value = false;
        Transform rig = Ground();
        coverage.Generate(look.Snow, settings.GetCoverageOptions(), null);
        // Updates until the coverage accepts contacts, capped at 9999 so a coverage that never
        // gets ready cannot hang the test.
        for (int i = 0; i < 9999 && !coverage.ReadyForContacts; i++) coverage.Update();
        return rig;
    }

    /// <summary>
    /// Nine coverage updates, so stamped impressions reach the overlay meshes that Snow reads.
    /// </summary>
    void Rebuild() { for (int i = 0; i < 9; i++) coverage.Update(); }

    /// <summary>
    /// Counts live particles in every particle system in the scene, which is how a step's powder
    /// puff is detected.
    /// </summary>
    static int Flakes() => Object.FindObjectsOfType<ParticleSystem>().Sum(p => p.particleCount);

    // Puts the rig at x and probes after dt; a print's ray falls 0.06 m ahead and 0.105 m to the side.
    int At(SnowSteps steps, Transform rig, float x, float dt = .07f)
    {
        rig.position = new(x, 0, 0);
        Time.unscaledTime += dt;
        steps.Update(coverage, snowfall, look, settings);
        return Flakes();
    }

    [Fact]
    public void WalkingPressesAlternatingPrintsIntoTheSnow()
    {
        Start();
        Transform rig = Ground();
        FramesUntil("Snow coverage generated");
        Assert.DoesNotContain(Snow(), v => v.R < 255);
        Walk(rig, 3, 180);
        Frames(10);
        // A red value of 0 marks a fully pressed vertex; partly pressed edges are left out.
        var full = Snow().Where(v => v.R == 0).ToArray();
        // Prints fall 0.105 m to either side of the path, the tread (0.092 wide) around them.
        Assert.Contains(full, v => v.P.z < 0);
        Assert.Contains(full, v => v.P.z > 0);
        Assert.All(full, v => { Assert.InRange(Mathf.Abs(v.P.z), .02f, .19f); Assert.InRange(v.P.x, 0, 3.3f); });
        // Full snow sinks Thickness x 0.7 = 0.0385, within the 0.045 depth, from 0.058 give or take the grain.
        Assert.All(full, v => Assert.InRange(v.P.y, .0195f - .0095f, .0195f + .0095f));
    }

    [Fact]
    public void CrateRestingOnSnowPressesItsFootprint()
    {
        Start();
        Ground(() => Cube("Crate", new(3, .25f, 2), new(.5f, .5f, .5f)).AddComponent<Rigidbody>());
        FramesUntil("Snow coverage generated");
        Frames(30);
        var pressed = Snow().Where(v => v.R < 255).ToArray();
        Assert.NotEmpty(pressed);
        // The crate is 0.5 m wide and centered at (3, 2), so its print may reach 0.25 m from the
        // center plus 0.01 m of slack.
        Assert.All(pressed, v => { Assert.InRange(v.P.x, 2.74f, 3.26f); Assert.InRange(v.P.z, 1.74f, 2.26f); });
    }

    [Fact]
    public void CompressionOffPressesNothingAndClearsThePrints()
    {
        Start();
        GameObject crate = null!;
        Transform rig = Ground(() => (crate = Cube("Crate", new(3, .25f, 2), new(.5f, .5f, .5f))).AddComponent<Rigidbody>());
        FramesUntil("Snow coverage generated");
        Walk(rig, 2, 120);
        // Both the rig's path and the crate have left prints before compression is switched off.
        Assert.True(Pressed(1, 0, 1) && Pressed(3, 2, .3f));
        BoolElement compress = Page.Root.Find<Page>("WinterLab").Find<Page>("Snow coverage").Find<Page>("Snow compression").Find<BoolElement>("Compress snow on contact");
        compress.Flip();
        Frames(10);
        // Turning compression off removes the prints that were already there, not just new ones.
        Assert.DoesNotContain(Snow(), v => v.R < 255);
        // Back on, the crate that has not moved presses its print again.
        compress.Flip();
        Frames(30);
        Assert.True(Pressed(3, 2, .3f));
        compress.Flip();
        Frames(10);
        crate.transform.position += new Vector3(.5f, 0, 0);
        Walk(rig, 2, 120);
        // With compression off, neither the moved crate nor the new walk leaves a print.
        Assert.DoesNotContain(Snow(), v => v.R < 255);
    }

    [Fact]
    public void StepsPressOnlyWhenWalkingGroundedAndPuffOnlyWithPowder()
    {
        Transform rig = Snowed();
        var steps = new SnowSteps();
        // The first probe at -6 presses nothing; -5.59 is only 0.41 m on, so it stays at 0.
        At(steps, rig, -6);
        Assert.Equal(0, At(steps, rig, -5.59f));
        // 12 flakes a print, every 0.42 m.
        Assert.Equal(12, At(steps, rig, -5.5f));
        // Probes come at most every 0.065 s.
        Assert.Equal(12, At(steps, rig, -5, .06f));
        // After the 2.6 m jump from -5.5 no print is added, but the next 0.5 m from -2.9 adds one.
        Assert.Equal(12, At(steps, rig, -2.9f));
        Assert.Equal(24, At(steps, rig, -2.4f));
        Physics.physG.isGrounded = false;
        // While the rig is not grounded, moving 0.9 m adds no flakes.
        Assert.Equal(24, At(steps, rig, -1.5f));
        Physics.physG.isGrounded = true;
        Assert.Equal(24, At(steps, rig, -1));
        settings.StepPowder.Value = false;
        Assert.Equal(24, At(steps, rig, 0));
        Rebuild();
        // With powder off the flake count stays at 24, yet the print is still pressed at 0.06 m
        // ahead and 0.105 m to the left of x = 0.
        Assert.True(Pressed(.06f, -.105f, .1f));
    }

    [Fact]
    public void StepsSkipTheFootsLayerSteepHitsAndMovingBodies()
    {
        Transform rig = Snowed();
        var steps = new SnowSteps();
        Cube("Board", new(-3.94f, .01f, -.105f), new(.4f, .02f, .4f)).AddComponent<Rigidbody>();
        // Tilted 75 degrees, its face has a normal y of 0.26.
        Cube("Plate", new(.06f, 0, -.105f), new(1, .02f, .4f)).transform.rotation = Quaternion.AngleAxis(75, Vector3.forward);
        // Reset clears the earlier history, then a 0.5 m stride ending at x is probed, so each
        // case depends only on what the ray hits at x.
        int Step(float x) { steps.Reset(); At(steps, rig, x - .5f); return At(steps, rig, x); }
        // At x = -4 the ray lands on the board, a rigid body, so nothing is printed.
        Assert.Equal(0, Step(-4));
        // At x = 0 the ray lands on the tilted plate, which is too steep.
        Assert.Equal(0, Step(0));
        ground.layer = 8;
        // With the ground on layer 8, the step at 4 prints nothing.
        Assert.Equal(0, Step(4));
        // A foot on layer 0 is seen too, so it is narrowed out of the ray's way.
        Physics._football.gameObject.layer = ground.layer = 0;
        ((BoxCollider)Physics._football).size = new(.1f, .1f, .1f);
        Assert.Equal(12, Step(4));
        ground.layer = 2;
        // The ground on layer 2 still takes a print.
        Assert.Equal(12, Step(6));
    }

    [Fact]
    public void ContactsPressLooseObjectsByMassAndSizeOnlyOnceMoved()
    {
        Transform rig = Snowed();
        settings.CompressionDepth.Value = .02f;
        GameObject light = Cube("Light", new(-6, .25f, -6), new(.5f, .5f, .5f));
        light.AddComponent<Rigidbody>();
        Cube("Heavy", new(-3, .25f, -6), new(.5f, .5f, .5f)).AddComponent<Rigidbody>().mass = 100;
        Cube("Plank", new(3, .1f, -6), new(1.6f, .2f, .4f));
        Cube("Beam", new(0, .1f, 6), new(6.2f, .2f, 1));
        Cube("BoneWinter ice sheet", new(6, .05f, 0), new(1, .1f, 1));
        GameObject hill = new("Hill");
        hill.transform.position = new(-6, 0, 3);
        hill.AddComponent<Terrain>().terrainData = new() { size = new(1, .2f, 1) };
        hill.AddComponent<TerrainCollider>();
        var contacts = new SnowContacts();
        // Three contact passes, each 0.25 s after the last, then a rebuild so the prints show in
        // the meshes.
        void Touch() { for (int i = 0; i < 3; i++) { Time.unscaledTime += .25f; contacts.Update(rig.position, Physics._football, coverage, settings); } Rebuild(); }
        Touch();
        // Finds the lowest fully pressed vertex within 0.3 m of (x, z).
        float Bottom(float x, float z) => Snow().Where(v => v.R == 0 && Mathf.Abs(v.P.x - x) < .3f && Mathf.Abs(v.P.z - z) < .3f).Min(v => v.P.y);
        // Depth 0.02 x 0.8 at mass 1; x 1.35 at most (mass 100).
        Assert.Equal(.058f - .016f, Bottom(-6, -6), .001f);
        Assert.Equal(.058f - .027f, Bottom(-3, -6), .001f);
        // The plank's print runs along its long side: 0.8 by 0.2.
        var plank = Snow().Where(v => v.R < 255 && v.P.x > 1).ToArray();
        // The plank reaches from 3 out to 3 + 0.8 along x and from -6 to -6 + 0.2 along z.
        Assert.InRange(plank.Max(v => v.P.x), 3.7f, 3.8f);
        Assert.InRange(plank.Max(v => v.P.z), -5.85f, -5.8f);
        // The area under the rig, the beam, the ice sheet and the terrain hill all stay unpressed.
        Assert.False(Pressed(0, 0, .5f) || Pressed(0, 6, 3) || Pressed(6, 0, .6f) || Pressed(-5.5f, 3.5f, .6f));
        coverage.ClearImpressions();
        Rebuild();
        light.transform.position += new Vector3(.11f, 0, 0);
        Touch();
        // After the clear, a 0.11 m move is not enough to press again, while 0.13 m in total below
        // does press.
        Assert.False(Pressed(-6, -6, 1));
        light.transform.position += new Vector3(.02f, 0, 0);
        Touch();
        Assert.True(Pressed(-6, -6, 1));
    }

    [Fact]
    public void PatchKeepsSixteenPrintsAndFallsBackToTheSlopeUnderOne()
    {
        // A strip of 18 quads, each 0.5 m wide along x at y = 0.05, built from two upward-facing
        // triangles.
        var strip = Enumerable.Range(0, 18).SelectMany(i => new Vector3[] { new(i * .5f, .05f, 0), new(i * .5f, .05f, .5f), new(i * .5f + .5f, .05f, 0),
            new(i * .5f + .5f, .05f, 0), new(i * .5f, .05f, .5f), new(i * .5f + .5f, .05f, .5f) }).ToArray();
        var (patch, filter) = Patch(strip);
        // Seventeen stamps at the quad centers 0.25, 0.75 and so on up to 8.25, one more than the
        // patch keeps.
        for (int i = 0; i < 17; i++) Assert.True(patch.Stamp(new(i * .5f + .25f, 0, .25f), Vector3.right, .02f, .05f, .158f, .092f));
        patch.Rebuild();
        var snow = filter.sharedMesh.vertices.Zip(filter.sharedMesh.colors32).Where(v => v.Second.r < 255).ToArray();
        // The oldest print, on the first quad, is gone, while the second one is still there.
        Assert.DoesNotContain(snow, v => v.First.x < .5f);
        Assert.Contains(snow, v => v.First.x < 1);
        // Sunk by the depth 0.02, below Thickness x 0.7 = 0.035.
        Assert.Equal(.03f, snow.Min(v => v.First.y), .0001f);
        // Beside a 45-degree face (y = x), the print is taken where the face's plane passes under it.
        (patch, _) = Patch(new(0, 0, 0), new(0, 0, 1), new(1, 1, 0));
        // At x = -0.1 the face's plane is at y = -0.1, so the point at y 0 lies above it and is
        // refused, while -0.13 lies below it and is taken.
        Assert.False(patch.Stamp(new(-.1f, 0, .5f), Vector3.right, .02f, .05f, .158f, .092f));
        Assert.True(patch.Stamp(new(-.1f, -.13f, .5f), Vector3.right, .02f, .05f, .158f, .092f));
    }

    static (SnowImpressionPatch, MeshFilter) Patch(params Vector3[] vertices)
    {
        var normals = new Vector3[vertices.Length];
        // Flat shading: all three vertices of a triangle share one unit normal from the cross
        // product of its two edges, so the strip faces straight up and the 45-degree triangle gets
        // the normal (-1, 1, 0) normalized.
        for (int i = 0; i < vertices.Length; i += 3) normals[i] = normals[i + 1] = normals[i + 2] = Vector3.Cross(vertices[i + 1] - vertices[i], vertices[i + 2] - vertices[i]).normalized;
        var colors = vertices.Select(_ => new Color32(255, 255, 255, 255)).ToArray();
        var filter = new GameObject("Patch").AddComponent<MeshFilter>();
        // Every vertex starts white, so all red values are 255 (untouched), and the patch's origin
        // is zero, so mesh positions are already in world space.
        return (new(filter, filter.sharedMesh = SnowImpressionPatch.MakeMesh(vertices, normals, colors), Vector3.zero, vertices, normals, colors), filter);
    }
}
