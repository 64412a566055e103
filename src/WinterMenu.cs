/*
 * Builds the BoneMenu page tree for the mod and binds each element to a WinterSettings entry. Each
 * toggle or slider writes its entry immediately, then calls changed with a WinterChange kind
 * naming the area affected: Coverage, Steps, Weather or Ice, or All for the master switch and
 * reset. Each bound element also adds a closure to refresh that copies its entry back into the
 * element. The reset button runs these closures after restoring defaults so the menu shows the new
 * values. Regenerate and clear become plain buttons on the coverage page.
 */
using BoneLib.BoneMenu;

using MelonLoader;

using System;
using System.Collections.Generic;

using UnityEngine;

namespace BoneWinter
{
    internal sealed class WinterMenu
    {
        /// <summary>
        /// Light blue accent shared by all pages and elements.
        /// </summary>
        static readonly Color Accent = new(0.72f, 0.89f, 1);
        readonly Page page;
        /// <summary>
        /// changed is supplied by the owner; every element forwards its WinterChange kind here
        /// after storing the value.
        /// </summary>
        readonly Action<WinterChange> changed;
        /// <summary>
        /// Holds one closure per bound element plus the intensity label; only the reset button runs
        /// them.
        /// </summary>
        readonly List<Action> refresh = [];

        internal WinterMenu(WinterSettings settings, Action<WinterChange> changed, Action regenerate, Action clear)
        {
            this.changed = changed;
            page = Page.Root.CreatePage("WinterLab", Accent, 0, true);

            // Top level has coverage, snowfall and frozen water. Coverage holds roofs, surface and
            // compression, and snowfall holds wind and density.
            Page coverage = page.CreatePage("Snow coverage", Accent);
            Page snowfall = page.CreatePage("Snowfall", Accent);
            Page ice = page.CreatePage("Frozen water", Accent);
            Page roofs = coverage.CreatePage("Roofs and shelter", Accent);
            Page surface = coverage.CreatePage("Surface and performance", Accent);
            Page compression = coverage.CreatePage("Snow compression", Accent);
            Page precipitation = snowfall.CreatePage("Wind and movement", Accent);
            Page density = snowfall.CreatePage("Density and visibility", Accent);

            AddToggle(page, "Enable WinterLab", settings.Enabled, WinterChange.All);

            AddToggle(coverage, "Enable snow coverage", settings.Coverage, WinterChange.Coverage);
            // Every slider's minimum and maximum match the range WinterSettings clamps that entry
            // to on load; for example, thickness is 0.015 to 0.15 m in steps of 0.01.
            AddFloat(coverage, "Snow thickness (m)", settings.Thickness, 0.01f, 0.015f, 0.15f, WinterChange.Coverage);
            AddFloat(coverage, "Maximum snow surface angle", settings.Angle, 5, 5, 85, WinterChange.Coverage);
            coverage.CreateFunction("Regenerate snow", Accent, regenerate);
            coverage.CreateFunction("Clear all snow", Accent, clear);

            AddToggle(compression, "Compress snow on contact", settings.Compression, WinterChange.Steps);
            AddFloat(compression, "Maximum imprint depth (m)", settings.CompressionDepth, 0.01f, 0.01f, 0.12f, WinterChange.Steps);
            AddToggle(compression, "Footstep powder", settings.StepPowder, WinterChange.Steps);

            AddToggle(roofs, "Keep snow off covered surfaces", settings.PreventShelteredSnow, WinterChange.Coverage);
            AddToggle(roofs, "Detect collider-only roofs", settings.UseRoofColliders, WinterChange.Coverage);
            AddFloat(roofs, "Roof edge softness (m)", settings.RoofFeather, 0.25f, 0, 3, WinterChange.Coverage);
            AddFloat(roofs, "Roof sampling spacing (m)", settings.RoofResolution, 0.25f, 0.25f, 2, WinterChange.Coverage).ElementTooltip = "Smaller spacing traces smaller roof openings and details. It takes longer to build.";
            AddFloat(roofs, "Roof search height (m)", settings.RoofRange, 10, 10, 300, WinterChange.Coverage);
            AddFloat(roofs, "Minimum roof clearance (m)", settings.RoofClearance, 0.04f, 0.04f, 1, WinterChange.Coverage).ElementTooltip = "Ignore geometry closer than this above the snow surface.";

            AddToggle(surface, "Visible snow edges", settings.EdgeSkirts, WinterChange.Coverage);
            AddFloat(surface, "Snow surface variation", settings.Roughness, 0.1f, 0, 2, WinterChange.Coverage);
            AddFloat(surface, "Snow generation budget (ms)", settings.BuildBudget, 0.5f, 0.5f, 5, WinterChange.Coverage).ElementTooltip = "A higher budget builds snow faster and leaves less frame time for the game.";

            AddToggle(snowfall, "Enable snowfall", settings.Snowfall, WinterChange.Weather);
            // Intensity has no value element. Each press advances the enum by one modulo 4, so 3
            // wraps to 0, then reports a Weather change.
            FunctionElement intensity = snowfall.CreateFunction(Label(), Accent, () =>
            {
                settings.Intensity.Value = (SnowfallIntensity)(((int)settings.Intensity.Value + 1) % 4);
                changed(WinterChange.Weather);
            });

            // The label is text built from the current value, so it is rebuilt both on reset
            // through refresh and after each press through the element's Callback.
            refresh.Add(() => intensity.ElementName = Label());
            intensity.Callback += () => intensity.ElementName = Label();
            AddFloat(snowfall, "Snowflake size", settings.FlakeSize, 0.1f, 0.35f, 2, WinterChange.Weather);
            AddFloat(snowfall, "Wind strength", settings.Wind, 0.1f, 0, 2, WinterChange.Weather);
            AddToggle(snowfall, "Indoor snowfall prevention", settings.BlockIndoors, WinterChange.Weather);

            AddFloat(precipitation, "Wind direction (degrees)", settings.WindDirection, 15, 0, 360, WinterChange.Weather).ElementTooltip = "World-space heading. 0 points along +X, and 90 points along +Z.";
            AddFloat(precipitation, "Fall speed multiplier", settings.FallSpeed, 0.1f, 0.4f, 2, WinterChange.Weather);
            AddFloat(precipitation, "Turbulence", settings.Turbulence, 0.1f, 0, 2, WinterChange.Weather);
            AddFloat(precipitation, "Maximum spawn height (m)", settings.SpawnHeight, 2, 6, 30, WinterChange.Weather);

            AddFloat(density, "Density multiplier", settings.Density, 0.25f, 0.25f, 2, WinterChange.Weather);
            AddFloat(density, "Snowfall radius (m)", settings.Radius, 5, 10, 55, WinterChange.Weather);
            AddFloat(density, "Snowflake opacity", settings.Opacity, 0.1f, 0.2f, 1, WinterChange.Weather);
            // Particle limit is stored as a float and edited in steps of 500.
            AddFloat(density, "Particle limit", settings.ParticleLimit, 500, 500, 4500, WinterChange.Weather);

            AddToggle(ice, "Enable frozen water", settings.Ice, WinterChange.Ice);
            AddFloat(ice, "Ice slipperiness", settings.Slipperiness, 0.05f, 0, 1, WinterChange.Ice);
            AddFloat(ice, "Ice thickness (m)", settings.IceThickness, 0.01f, 0.03f, 0.3f, WinterChange.Ice);
            AddFloat(ice, "Ice opacity multiplier", settings.IceOpacity, 0.1f, 0.25f, 1.25f, WinterChange.Ice);

            // Defaults are written first, then each element is refreshed from them, and finally a
            // single All change is raised instead of one per setting.
            page.CreateFunction("Reset settings to defaults", Accent, () =>
            {
                settings.Reset();

                foreach (Action update in refresh)
                {
                    update();
                }

                changed(WinterChange.All);
            });

            // Local function, callable above its declaration; it reads the entry each time, so the
            // label reflects the stored value.
            string Label() => $"Snowfall intensity ({settings.Intensity.Value})";
        }

        /// <summary>
        /// Creates a bool element seeded from the entry, whose callback stores the new value and
        /// then reports kind.
        /// </summary>
        void AddToggle(Page destination, string label, MelonPreferences_Entry<bool> setting, WinterChange kind)
        {
            BoolElement item = destination.CreateBool(label, Accent, setting.Value, value =>
            {
                setting.Value = value;
                changed(kind);
            });

            refresh.Add(() => item.Value = setting.Value);
        }

        /// <summary>
        /// Float counterpart of AddToggle; it returns the element so callers can attach a tooltip.
        /// </summary>
        FloatElement AddFloat(Page destination, string label, MelonPreferences_Entry<float> setting, float step, float min, float max, WinterChange kind)
        {
            FloatElement item = destination.CreateFloat(label, Accent, setting.Value, step, min, max, value =>
            {
                setting.Value = value;
                changed(kind);
            });

            refresh.Add(() => item.Value = setting.Value);
            return item;
        }
    }
}
