/*
 * Tests the freezing of FluidLab liquid volumes into ice sheets. Each test starts the mod, builds
 * a level through a callback, runs frames until the log reports how many volumes froze, and then
 * checks two things: the sheet objects, found by name, and the enabled state of each volume and
 * its trigger. Pond builds the shared fixture, and MenuTests reuses it. The Frozen water menu page
 * and the Harmony patch info for LiquidVolume.OnEnable are read back to check tuning, turning ice
 * off and unhooking at quit. WithoutFluidLab covers a run with FluidLab never loaded, so the
 * collection orderer in Host puts it before the others.
 */
using BoneLib.BoneMenu;
using FluidLab;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public sealed class IceTests : Host
{
    /// <summary>
    /// The pond is centred at y 1 and is 0.5 high, so its water top sits at 1.25, the height the
    /// sheet checks build on. A density of 1000 is the default; the Heavy pond at 1100 is expected
    /// to stay liquid.
    /// </summary>
    internal static LiquidVolume Pond(string name, float x, float density = 1000)
    {
        GameObject pond = new(name);
        pond.transform.position = new(x, 1, 0);
        BoxCollider trigger = pond.AddComponent<BoxCollider>();
        trigger.size = new(4, .5f, 4);
        trigger.isTrigger = true;
        LiquidVolume water = pond.AddComponent<LiquidVolume>();
        water.Density = density;
        water.size.Set(new(4, .5f, 4));
        return water;
    }

    /// <summary>
    /// Sheets are looked up by name over all objects, so an empty result shows that a sheet was
    /// removed rather than just hidden.
    /// </summary>
    static GameObject[] Sheets() => Object.FindObjectsOfType<GameObject>().Where(o => o.name == "BoneWinter ice sheet").ToArray();

    static Page IcePage => Page.Root.Find<Page>("WinterLab").Find<Page>("Frozen water");

    /// <summary>
    /// The Owners list holds Harmony ids, and "WinterLab" is expected there only while the mod's
    /// hook on OnEnable is in place.
    /// </summary>
    static Patches Hook => Harmony.GetPatchInfo(AccessTools.DeclaredMethod(typeof(LiquidVolume), "OnEnable"));

    [Fact]
    public void LevelLoadFreezesWaterIntoAnIceSheet()
    {
        Start();
        LiquidVolume water = null;
        Level(() => water = Pond("Pond", 0));
        FramesUntil("Froze 1 FluidLab water volume(s).");
        Assert.Contains("Connected to FluidLab", Log);
        // Assert.Single both requires exactly one sheet and returns it.
        Transform sheet = Assert.Single(Sheets()).transform;
        Assert.False(water.enabled);
        Assert.False(water.GetComponent<BoxCollider>().enabled);
        // The water's top is at 1.25; the sheet's top sits 0.012 above it, IceThickness (0.085) deep.
        Assert.Equal(1.262f - .0425f, sheet.position.y, 4);
        Assert.Equal(new Vector3(4, .085f, 4), sheet.localScale);
        Assert.Equal("BoneWinter ice", sheet.GetComponent<MeshRenderer>().sharedMaterial.name);
    }

    [Fact]
    public void OnlyLevelWaterWithOneBoxTriggerFreezes()
    {
        Start();
        LiquidVolume[] kept = null, left = null;
        Level(() =>
        {
            // Leaning, at 2 degrees, stays inside the limit and freezes, while Tilted, at 3
            // degrees, passes it and stays liquid.
            LiquidVolume leaning = Pond("Leaning", 10), tilted = Pond("Tilted", 20);
            leaning.transform.rotation = Quaternion.AngleAxis(2, Vector3.right);
            // Up must lie within about 2.6 degrees of world up.
            tilted.transform.rotation = Quaternion.AngleAxis(3, Vector3.forward);
            // Each of these breaks one rule: an oil splash barcode, a second box trigger, or a
            // FlowVolume component.
            LiquidVolume oily = Pond("Pool", 30), twin = Pond("Twin", 40), flowing = Pond("Flowing", 50);
            oily.SplashSFXBarcode = "Splash.Oil";
            twin.gameObject.AddComponent<BoxCollider>().isTrigger = true;
            flowing.gameObject.AddComponent<FlowVolume>();
            kept = [Pond("Pond", 0), leaning];
            left = [Pond("Lava pool", -10), Pond("Heavy", -20, 1100), tilted, oily, twin, flowing];
        });
        FramesUntil("Froze 2 FluidLab water volume(s).");
        // Thirty more frames after the message give any wrongly accepted volume time to freeze
        // late.
        Frames(30);
        Assert.Equal(2, Sheets().Length);
        Assert.All(kept, v => Assert.False(v.enabled));
        // Every box collider on a left volume must stay enabled; the volume's name is the failure
        // message.
        Assert.All(left, v => Assert.True(v.enabled && v.GetComponents<BoxCollider>().All(c => c.enabled), v.name));
    }

    [Fact]
    public void SheetsFollowTheirVolumesAndVolumesEnabledLaterFreeze()
    {
        Start();
        // The pond is made after the level loads, so only the OnEnable hook can freeze it, and one
        // frame is enough.
        Level(() => { });
        Frames(5);
        LiquidVolume water = Pond("Late pond", 0);
        Frames(1);
        Assert.False(water.enabled);
        Transform sheet = Assert.Single(Sheets()).transform;
        water.transform.position = new(3, 2, 0);
        // At 60 frames a second, 13 frames are about 0.217 s, past one 0.2 s refresh.
        Frames(13); // poses refresh every 0.2 s
        // The new top is 2.25 + 0.012 = 2.262, and half of 0.085 comes off for the centre.
        Assert.Equal(new Vector3(3, 2.262f - .0425f, 0), sheet.position);
        // Deactivating the object removes its sheet and hands the volume and trigger back enabled.
        water.gameObject.SetActive(false);
        Frames(13);
        Assert.Empty(Sheets());
        Assert.True(water.enabled && water.GetComponent<BoxCollider>().enabled);
        // Reactivating fires OnEnable again, so the volume refreezes within one frame.
        water.gameObject.SetActive(true);
        Frames(1);
        Assert.False(water.enabled);
        Assert.Single(Sheets());
    }

    [Fact]
    public void MenuTunesFrictionAndTurningIceOffRestoresTheVolume()
    {
        Start();
        LiquidVolume water = null;
        Level(() => water = Pond("Pond", 0));
        FramesUntil("Froze 1");
        // The slider is stepped down until it reaches about 0.5; the 0.5001 bound absorbs float
        // drift in the steps.
        FloatElement slipperiness = IcePage.Find<FloatElement>("Ice slipperiness");
        while (slipperiness.Value > .5001f) slipperiness.Step(false);
        Frames(1);
        PhysicMaterial grip = Assert.Single(Sheets()).GetComponent<BoxCollider>().sharedMaterial;
        // With Minimum combine, the lower friction of the sheet and whatever touches it is used at
        // contact.
        Assert.Equal(.367f, grip.dynamicFriction, 3);
        Assert.Equal(.411f, grip.staticFriction, 3);
        Assert.Equal(PhysicMaterialCombine.Minimum, grip.frictionCombine);
        BoolElement ice = IcePage.Find<BoolElement>("Enable frozen water");
        // No frames run after the flip, so removing the sheet and restoring the volume must happen
        // inside the toggle's own call.
        ice.Flip();
        Assert.Empty(Sheets());
        Assert.True(water.enabled && water.GetComponent<BoxCollider>().enabled);
        // Thirty frames with ice off show that the volume is not frozen again.
        Frames(30);
        Assert.True(water.enabled);
        ice.Flip();
        Frames(1);
        Assert.False(water.enabled);
        Assert.Single(Sheets());
    }

    [Fact]
    public void QuittingRemovesTheHook()
    {
        Start();
        LiquidVolume water = null;
        Level(() => water = Pond("Pond", 0));
        FramesUntil("Froze 1");
        Assert.Contains("WinterLab", Hook.Owners);
        // Quit alone must undo the freeze, drop the patch owner and destroy the sheet.
        MelonHost.Quit();
        Assert.True(water.enabled);
        Assert.DoesNotContain("WinterLab", Hook.Owners);
        Assert.Empty(Sheets());
    }
}

public sealed class WithoutFluidLab : Host
{
    [Fact]
    public void FrozenWaterIsUnavailable()
    {
        Start();
        Assert.Contains("FluidLab is absent. Frozen water is unavailable.", Log);
        // A trigger cube named Pond but lacking a LiquidVolume, the most a level can offer without
        // FluidLab.
        Level(() => Cube("Pond", new(0, 1, 0), new(4, .5f, 4)).GetComponent<BoxCollider>().isTrigger = true);
        Frames(30);
        Assert.DoesNotContain("FluidLab water volume", Log);
        Assert.DoesNotContain(Object.FindObjectsOfType<GameObject>(), o => o.name == "BoneWinter ice sheet");
        // Every patched method is checked, so no WinterLab patch may exist anywhere.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("WinterLab"));
    }
}
