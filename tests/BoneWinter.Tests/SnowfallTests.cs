/*
 * Tests the particle snowfall around the player. Each test starts the mod, may tune the Snowfall
 * page, loads a level with ground, an optional roof and a rig at (3, 0, 4), runs frames at 60 a
 * second and reads the live particles. Snow finds the system by name, and Flakes copies the
 * particles out. Settings changed before Ground apply when the level loads, while changes made
 * during a level are checked for their effect at once or after a few frames.
 */
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public sealed class SnowfallTests : Host
{
    /// <summary>
    /// This gives null once the system is destroyed, and throws if two exist.
    /// </summary>
    static ParticleSystem Snow() => Object.FindObjectsOfType<ParticleSystem>().SingleOrDefault(p => p.name == "BoneWinter snowfall");

    static ParticleSystem.Particle[] Flakes()
    {
        // The array is sized from particleCount so that GetParticles copies every live flake.
        var all = new ParticleSystem.Particle[Snow().particleCount];
        Snow().GetParticles(all);
        Assert.NotEmpty(all);
        return all;
    }

    static Page Menu => Page.Root.Find<Page>("WinterLab").Find<Page>("Snowfall");
    static void Flip(Page page, string name) => page.Find<BoolElement>(name).Flip();
    static void Step(Page page, string name, bool up, int times) { for (int i = 0; i < times; i++) page.Find<FloatElement>(name).Step(up); }

    /// <summary>
    /// A roof of 0 means no roof is built.
    /// </summary>
    void Ground(float roof = 0) => Level(() =>
    {
        Cube("Ground", new(0, -.5f, 0), new(80, 1, 80));
        // Over the default spawn height (14 m) and radius (30 m).
        if (roof > 0) Cube("Roof", new(0, roof, 0), new(80, 1, 80));
        // The rig stands off the origin, so the bounds below are measured from the player.
        Rig(new(3, 0, 4));
    });

    [Fact]
    public void FlakesFallAroundThePlayer()
    {
        Start();
        Ground();
        Frames(30);
        Assert.Equal("BoneWinter snowfall", Snow().GetComponent<ParticleSystemRenderer>().sharedMaterial.name);
        var flakes = Flakes();
        // Thirty frames are 0.5 s of default emission.
        Assert.InRange(flakes.Length, 40, 140);
        // Within the default radius 30, between 39% and 100% of the default height 14.
        Assert.All(flakes, f =>
        {
            // The horizontal distance is taken from the rig at x 3, z 4.
            Assert.InRange(new Vector3(f.position.x - 3, 0, f.position.z - 4).magnitude, 0, 30.01f);
            // The lower bound is 14 * 0.39 = 5.46 m.
            Assert.InRange(f.position.y, 14 * .39f - .01f, 14.01f);
            Assert.InRange(f.velocity.y, -2.91f, -1.24f);
        });
    }

    [Fact]
    public void IndoorRuleKeepsFlakesFromUnderARoofAndFlushesOnChange()
    {
        Start();
        Ground(roof: 20);
        Frames(60);
        // The roof at 20 m covers every spawn point, so with the indoor rule on no flake survives.
        Assert.Equal(0, Snow().particleCount);
        Flip(Menu, "Indoor snowfall prevention");
        Frames(30);
        int count = Snow().particleCount;
        Assert.True(count > 0);
        // Another weather change keeps the flakes; only a change of the indoor rule flushes them.
        Step(Menu, "Wind strength", true, 1);
        // No frame runs between the wind step and the check, so any flush would have to happen
        // inside the step itself.
        Assert.Equal(count, Snow().particleCount);
        Flip(Menu, "Indoor snowfall prevention");
        // Turning the rule back on empties the system at once.
        Assert.Equal(0, Snow().particleCount);
        Frames(30);
        Assert.Equal(0, Snow().particleCount);
    }

    [Fact]
    public void ParticleLimitHolds()
    {
        Start();
        // Blizzard (two presses from Normal) at density 2: 510 flakes a second.
        Menu.Find<FunctionElement>("Snowfall intensity (Normal)").Press();
        Menu.Find<FunctionElement>("Snowfall intensity (Heavy)").Press();
        // Four steps down the particle limit bring it to the 500 asserted below.
        Step(Menu.Find<Page>("Density and visibility"), "Density multiplier", true, 4);
        Step(Menu.Find<Page>("Density and visibility"), "Particle limit", false, 4);
        Ground();
        // Three seconds at 510 flakes a second would exceed 1500, so the count must stop at the
        // limit.
        Frames(180);
        Assert.Equal(500, Snow().particleCount);
    }

    [Fact]
    public void SnowfallGoesWhenTurnedOffOrTheLevelEnds()
    {
        Start();
        Ground();
        Frames(5);
        Flip(Menu, "Enable snowfall");
        // Turning snowfall off destroys the system at once, and it stays gone.
        Assert.Null(Snow());
        Frames(5);
        Assert.Null(Snow());
        Flip(Menu, "Enable snowfall");
        Frames(5);
        Assert.NotEqual(0, Snow().particleCount);
        // The main toggle removes the system too, and turning it back on recreates it without a
        // frame.
        Flip(Page.Root.Find<Page>("WinterLab"), "Enable WinterLab");
        Assert.Null(Snow());
        Flip(Page.Root.Find<Page>("WinterLab"), "Enable WinterLab");
        Assert.NotNull(Snow());
        // Unloading the level alone must remove the snowfall.
        Hooking.UnloadLevel();
        Assert.Null(Snow());
    }

    [Fact]
    public void WindAtNinetyDegreesDriftsFlakesAlongZ()
    {
        Start();
        // From 15 degrees in steps of 15, and strength 2 (its maximum) so drift outweighs the jitter.
        Step(Menu.Find<Page>("Wind and movement"), "Wind direction (degrees)", true, 5);
        // Twenty steps up are meant to reach the strength maximum of 2.
        Step(Menu, "Wind strength", true, 20);
        Ground();
        Frames(30);
        // Drift is 2 * 0.38..0.93 along the heading, plus up to 0.23 of jitter across it.
        Assert.All(Flakes(), f =>
        {
            // A heading of 90 degrees points along +z, so x holds only the jitter.
            Assert.InRange(f.velocity.x, -.24f, .24f);
            Assert.InRange(f.velocity.z, .55f, 2.07f);
        });
    }

    [Fact]
    public void JumpBeyondOneAndAHalfRadiiRecentres()
    {
        Start();
        Ground();
        Frames(30);
        int count = Snow().particleCount;
        Transform rig = Player.RigManager.transform;
        // 1.5 radii is 45 m at the default radius 30; one frame eases the anchor 3.3% of 44 m up.
        rig.position = new(3, 44, 4);
        // At 44 m the rig is still within 45 m of the anchor, so the flakes are kept and the count
        // cannot drop.
        Frames(1);
        Assert.True(Snow().particleCount >= count);
        // With the anchor eased about 1.45 m up, 48 m is about 46.5 m away, beyond 45, so the
        // snowfall recentres.
        rig.position = new(3, 48, 4);
        Frames(1);
        // Every flake must now lie between 48 + 5.46 and 48 + 14 m.
        Assert.All(Flakes(), f => Assert.InRange(f.position.y, 48 + 14 * .39f - .01f, 62.01f));
    }
}
