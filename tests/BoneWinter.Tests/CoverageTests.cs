using UnityEngine;
using Xunit;

namespace BoneWinter.Tests;

public sealed class CoverageTests : Host
{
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
}
