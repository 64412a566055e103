/*
 * Tests the WinterLab BoneMenu and the settings behind it. Pages are reached by name from the
 * root, every control is collected by walking subpages, and Change alters any control in one step
 * so that a test can sweep the whole menu. Some tests check that edits apply at once, are saved to
 * MelonPreferences.cfg in the per-test temporary folder after a quiet spell, and are read back and
 * clamped on the next Start. Others build WinterSettings, WinterMenu and WinterLook directly to
 * check which entry each control writes, which change kind it reports, and how the material bundle
 * loads and is released. Winter prepares a level with snow, ice and snowfall for the enable and
 * shutdown tests.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using FluidLab;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace BoneWinter.Tests;

public sealed class MenuTests : Host
{
    /// <summary>
    /// The folder is a fresh GUID path set in Host's constructor, so each test starts without a
    /// saved file.
    /// </summary>
    static string Saved => Path.Combine(MelonPreferences.Folder, "MelonPreferences.cfg");

    /// <summary>
    /// With no names this returns the WinterLab page itself; each name descends one subpage.
    /// </summary>
    static Page MenuPage(params string[] path) => path.Aggregate(Page.Root.Find<Page>("WinterLab"), (p, n) => p.Find<Page>(n));

    /// <summary>
    /// Subpages are flattened recursively and are not themselves included, so only leaf controls
    /// are returned.
    /// </summary>
    static IEnumerable<Element> Controls(Page p) => p.Elements.SelectMany(e => e is Page s ? Controls(s) : [e]);

    /// <summary>
    /// A function element is compared by its name, so the intensity button's label stands for its
    /// state.
    /// </summary>
    static object Value(Element e) => e switch { BoolElement b => b.Value, FloatElement f => f.Value, _ => e.ElementName };

    /// <summary>Flips a toggle, steps a slider down (no default sits at its minimum) or presses the intensity button.</summary>
    static bool Change(Element e)
    {
        // Any other element, such as the reset button, returns false, so counting with Change
        // counts only changed controls.
        if (e is BoolElement b) b.Flip();
        else if (e is FloatElement f) f.Step(false);
        else if (e is FunctionElement x && x.ElementName.StartsWith("Snowfall intensity")) x.Press();
        else return false;
        return true;
    }

    static FloatElement Wind => MenuPage("Snowfall").Find<FloatElement>("Wind strength");

    /// <summary>The materials on the snow overlay, the ice sheets and the snowfall.</summary>
    static Material[] Looks() => Object.FindObjectsOfType<Renderer>()
        .Where(r => r.name is "Snow overlay" or "BoneWinter ice sheet" or "BoneWinter snowfall").Select(r => r.sharedMaterial).Distinct().ToArray();

    /// <summary>A started mod in a level with snow, ice and snowfall, each with its material.</summary>
    void Winter()
    {
        GC.KeepAlive(typeof(LiquidVolume)); // loads FluidLab before the mod looks for it
        Start();
        Level(() =>
        {
            Cube("Ground", new(0, -.5f, 0), new(20, 1, 20));
            Rig(new(0, 0, 0));
            IceTests.Pond("Pond", -5);
        });
        // Coverage and ice both log when ready, and both must appear before the materials are
        // counted.
        FramesUntil("Snow coverage generated");
        FramesUntil("Froze 1");
        // Three distinct materials are expected, one each for the overlay, the ice sheet and the
        // snowfall.
        Assert.Equal(3, Looks().Length);
    }

    [Fact]
    public void MenuChangeIsAppliedSavedAndReadByTheNextStart()
    {
        Start();
        Assert.Contains("Initialized. Waiting for a playable level.", Log);
        Level(() => { });
        // The level has no other particle system, so Single picks the snowfall.
        Material flakes = Object.FindObjectsOfType<ParticleSystemRenderer>().Single().sharedMaterial;
        MenuPage("Snowfall", "Density and visibility").Find<FloatElement>("Snowflake opacity").Step(false);
        // The material follows the slider with no frame run in between.
        Assert.Equal(.9f, flakes.GetFloat("_Opacity"), .001f);
        // Thirty frames are 0.5 s, past the 0.4 s save delay.
        Frames(30);
        MelonHost.Quit();
        // The second Start reads back the file written by the first.
        Start();
        Assert.Equal(.9f, MenuPage("Snowfall", "Density and visibility").Find<FloatElement>("Snowflake opacity").Value, .001f);
    }

    [Fact]
    public void IntensityButtonCyclesAndItsLabelFollows()
    {
        Start();
        Level(() => { });
        FunctionElement button = MenuPage("Snowfall").Find<FunctionElement>("Snowfall intensity (Normal)");
        // Four presses take the button round the whole cycle and back to Normal, and each press
        // logs the new intensity as the last line.
        foreach (string name in new[] { "Heavy", "Blizzard", "Light", "Normal" })
        {
            button.Press();
            Assert.Equal($"Snowfall intensity ({name})", button.ElementName);
            Assert.EndsWith($"Snowfall configured at {name.ToLowerInvariant()} intensity.", Log.Trim());
        }
    }

    [Fact]
    public void ResetRestoresEveryDefaultAndControlAndAppliesOnce()
    {
        Start();
        Level(() => { });
        Element[] controls = Controls(MenuPage()).ToArray();
        object[] defaults = controls.Select(Value).ToArray();
        // Count runs Change on every control, so this one line both alters the controls and counts
        // them.
        Assert.Equal(33, controls.Count(Change)); // Enable WinterLab is last, so it ends off
        int configured = Count("Snowfall configured");
        MenuPage().Find<FunctionElement>("Reset settings to defaults").Press();
        Assert.Equal(defaults, controls.Select(Value));
        // The reset reports a single configuration of the snowfall, not one per restored setting.
        Assert.Equal(configured + 1, Count("Snowfall configured"));
        Frames(60);
        // Over 60 frames the coverage is generated once, despite the sweep and the reset.
        Assert.Equal(1, Count("Snow coverage generated"));
        string saved = File.ReadAllText(Saved);
        // Moving the folder makes Saved point at a fresh file, so the reset's output can be
        // compared with a freshly saved default WinterSettings.
        MelonPreferences.Folder += "-defaults";
        new WinterSettings().Save();
        Assert.Equal(File.ReadAllText(Saved), saved);
    }

    [Fact]
    public void EachControlWritesItsOwnSettingWithItsPagesChangeKind()
    {
        WinterSettings settings = new();
        List<WinterChange> kinds = [];
        // The menu is built without starting the mod; kinds collects each reported change, and the
        // other two callbacks do nothing.
        new WinterMenu(settings, kinds.Add, () => { }, () => { });
        // Entries are gathered by reflection as the private instance fields of type
        // MelonPreferences_Entry<>.
        FieldInfo[] entries = typeof(WinterSettings).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(MelonPreferences_Entry<>)).ToArray();
        object[] Values() => entries.Select(f => f.FieldType.GetProperty("Value").GetValue(f.GetValue(settings))).ToArray();
        // This is the change kind each page is expected to report, keyed by its path from the
        // root.
        Dictionary<string, WinterChange> pages = new()
        {
            ["WinterLab"] = WinterChange.All,
            ["WinterLab/Snow coverage"] = WinterChange.Coverage,
            ["WinterLab/Snow coverage/Roofs and shelter"] = WinterChange.Coverage,
            ["WinterLab/Snow coverage/Surface and performance"] = WinterChange.Coverage,
            ["WinterLab/Snow coverage/Snow compression"] = WinterChange.Steps,
            ["WinterLab/Snowfall"] = WinterChange.Weather,
            ["WinterLab/Snowfall/Wind and movement"] = WinterChange.Weather,
            ["WinterLab/Snowfall/Density and visibility"] = WinterChange.Weather,
            ["WinterLab/Frozen water"] = WinterChange.Ice,
        };
        List<string> seen = [];
        HashSet<int> written = [];
        void Walk(Page page, string path)
        {
            seen.Add(path);
            foreach (Element e in page.Elements)
            {
                if (e is Page sub) { Walk(sub, path + "/" + sub.ElementName); continue; }
                object[] was = Values();
                kinds.Clear();
                if (!Change(e)) continue;
                object[] now = Values();
                // Exactly one entry may differ after a change; Single returns its index.
                int changed = Assert.Single(Enumerable.Range(0, now.Length), i => !Equals(was[i], now[i]));
                // For toggles and sliders, the entry holds the same value the control now shows.
                if (e is not FunctionElement) Assert.Equal(Value(e), now[changed]);
                // Add returns false if an earlier control already wrote this entry, so no two
                // controls share one.
                Assert.True(written.Add(changed), e.ElementName);
                // Each change must report exactly one kind, the one listed for its page.
                Assert.Equal([pages[path]], kinds);
            }
        }
        Walk(Page.Root.Find<Page>("WinterLab"), "WinterLab");
        // Every listed page is visited, and no unlisted page is.
        Assert.Equal(pages.Keys.Order(), seen.Order());
        // Together with the Add check, this shows that every entry has exactly one control.
        Assert.Equal(entries.Length, written.Count);
    }

    [Fact]
    public void EditsAreSavedOnce0_4sAfterTheLastWithOrWithoutALevel()
    {
        Start();
        foreach (bool level in new[] { false, true })
        {
            if (level) Level(() => { });
            // Twenty frames are 0.33 s at 60 frames a second.
            Wind.Step(true);
            Frames(20);
            Wind.Step(true);
            Frames(20); // 0.67 s after the first edit, 0.33 s after the second
            // Only 0.33 s have passed since the last edit, short of the 0.4 s delay.
            Assert.False(File.Exists(Saved));
            // Ten more frames bring it to 0.5 s after the last edit.
            Frames(10);
            Assert.True(File.Exists(Saved));
            File.Delete(Saved);
            Frames(60); // one save, and none for the level start
            Assert.False(File.Exists(Saved));
        }
    }

    [Fact]
    public void NextStartReadsSavedValuesClampedWithInvalidOnesGivingDefaults()
    {
        Directory.CreateDirectory(MelonPreferences.Folder);
        // Thickness 9 is out of range and should come back as 0.15; NaN and -Infinity should come
        // back as 0.35 and 1; intensity 7 is expected as Normal, while False for frozen water is
        // kept.
        File.WriteAllText(Saved, "[BoneWinter]\nSnowThicknessMeters = 9\nWindStrength = NaN\nSnowflakeSize = -Infinity\nSnowfallIntensity = 7\nFrozenWater = False\n");
        Start();
        Assert.Equal(.15f, MenuPage("Snow coverage").Find<FloatElement>("Snow thickness (m)").Value);
        Assert.Equal(.35f, Wind.Value);
        Assert.Equal(1, MenuPage("Snowfall").Find<FloatElement>("Snowflake size").Value);
        Assert.NotNull(MenuPage("Snowfall").Find<FunctionElement>("Snowfall intensity (Normal)"));
        Assert.False(MenuPage("Frozen water").Find<BoolElement>("Enable frozen water").Value);
    }

    [Fact]
    public void FailingSaveLogsOnceAndIsNotRetried()
    {
        Directory.CreateDirectory(MelonPreferences.Folder);
        string file = Path.Combine(MelonPreferences.Folder, "file");
        File.WriteAllText(file, "");
        // The folder sits below a regular file, so it cannot be created and every save fails.
        MelonPreferences.Folder = Path.Combine(file, "below");
        Start();
        Wind.Step(true);
        // 120 frames are 2 s, well past the delay; Quit gives a second chance to save, yet only
        // one warning may appear.
        Frames(120);
        MelonHost.Quit();
        Assert.Equal(1, Count("[Warning] Could not save preferences"));
    }

    [Fact]
    public void MaterialsComeFromTheBundleAndAFailureIsNotRetried()
    {
        WinterLook look = new(new MelonLogger.Instance("t"));
        Material snow = look.Snow, ice = look.Ice, flakes = look.Flakes;
        Assert.Equal(("surface", "surface", "flake"), (snow.shader.name, ice.shader.name, flakes.shader.name));
        // Snow and ice share one shader and differ only in _Ice, 0 for snow and 1 for ice.
        Assert.Equal((0f, 1f), (snow.GetFloat("_Ice"), ice.GetFloat("_Ice")));
        Assert.Equal(1, Count("Loaded the winter material bundle."));
        look.Dispose();
        // Destroyed Unity objects test false, so Dispose must destroy both the materials and the
        // shaders.
        Assert.False(snow || ice || flakes || snow.shader || flakes.shader);

        // A Null graphics device makes material creation fail.
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        using WinterLook failing = new(new MelonLogger.Instance("t"));
        Assert.Null(failing.Snow);
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
        // With Vulkan back, later reads still give null, which shows the failure is not retried.
        failing.Clear();
        Assert.Null(failing.Flakes);
        Assert.Null(failing.Ice);
        Assert.Equal(1, Count("Could not initialize winter materials"));
    }

    [Fact]
    public void EnableOffClearsEverythingAndOnBringsItBack()
    {
        Winter();
        Material[] looks = Looks();
        BoolElement enable = MenuPage().Find<BoolElement>("Enable WinterLab");
        // After 60 frames nothing may render, and the old materials must be destroyed, not just
        // unused.
        enable.Flip();
        Frames(60);
        Assert.Empty(Looks());
        Assert.DoesNotContain(looks, m => m);
        enable.Flip();
        // The second messages show coverage and ice were rebuilt, with new, live materials.
        FramesUntil("Snow coverage generated", 2);
        FramesUntil("Froze 1", 2);
        Assert.Equal(3, Looks().Length);
        Assert.All(Looks(), m => Assert.True(m));
    }

    [Fact]
    public void ShutdownUnhooksSavesClearsAndUnloadsTheBundle()
    {
        Winter();
        Material[] looks = Looks();
        // This edit is still waiting for its save delay when Quit runs, so the file can only come
        // from shutdown.
        Wind.Step(true);
        int configured = Count("Snowfall configured");
        MelonHost.Quit();
        Assert.True(File.Exists(Saved));
        Assert.Empty(Looks());
        Assert.DoesNotContain(looks, m => m || m.shader);
        // A level loaded after Quit must not configure or create any snowfall.
        Level(() => { });
        Assert.Equal(configured, Count("Snowfall configured"));
        Assert.Empty(Object.FindObjectsOfType<ParticleSystem>());
    }
}
