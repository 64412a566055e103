/*
 * Declares each mod preference in a MelonPreferences category named "BoneWinter", with a default,
 * and exposes the entries for the menu and other code to read and write. Each entry created
 * through Add also records a closure that writes its default back, and Reset replays those
 * closures in creation order. Float entries are clamped into a fixed range on creation, and the
 * intensity enum is checked for defined values, so out-of-range stored values are replaced.
 * GetCoverageOptions packs the coverage values into a CoverageOptions snapshot, and Save writes
 * the category out.
 */
using MelonLoader;

using System;
using System.Collections.Generic;

namespace BoneWinter
{
    internal sealed class WinterSettings
    {
        readonly MelonPreferences_Category category;
        /// <summary>
        /// One restore action per entry, appended by Add in the order the entries are created.
        /// </summary>
        readonly List<Action> defaults = [];

        internal readonly MelonPreferences_Entry<bool> Enabled;
        internal readonly MelonPreferences_Entry<bool> Coverage;
        internal readonly MelonPreferences_Entry<bool> Snowfall;
        internal readonly MelonPreferences_Entry<bool> BlockIndoors;
        internal readonly MelonPreferences_Entry<bool> Ice;
        internal readonly MelonPreferences_Entry<bool> PreventShelteredSnow;
        internal readonly MelonPreferences_Entry<bool> UseRoofColliders;
        internal readonly MelonPreferences_Entry<bool> EdgeSkirts;
        internal readonly MelonPreferences_Entry<bool> Compression;
        internal readonly MelonPreferences_Entry<bool> StepPowder;
        internal readonly MelonPreferences_Entry<float> CompressionDepth;
        internal readonly MelonPreferences_Entry<float> Thickness;
        internal readonly MelonPreferences_Entry<float> Angle;
        internal readonly MelonPreferences_Entry<float> FlakeSize;
        internal readonly MelonPreferences_Entry<float> Wind;
        internal readonly MelonPreferences_Entry<float> Slipperiness;
        internal readonly MelonPreferences_Entry<float> RoofRange;
        internal readonly MelonPreferences_Entry<float> RoofClearance;
        internal readonly MelonPreferences_Entry<float> RoofFeather;
        internal readonly MelonPreferences_Entry<float> RoofResolution;
        internal readonly MelonPreferences_Entry<float> Roughness;
        internal readonly MelonPreferences_Entry<float> BuildBudget;
        internal readonly MelonPreferences_Entry<float> Density;
        internal readonly MelonPreferences_Entry<float> Radius;
        internal readonly MelonPreferences_Entry<float> FallSpeed;
        internal readonly MelonPreferences_Entry<float> SpawnHeight;
        internal readonly MelonPreferences_Entry<float> Turbulence;
        internal readonly MelonPreferences_Entry<float> Opacity;
        internal readonly MelonPreferences_Entry<float> WindDirection;
        internal readonly MelonPreferences_Entry<float> ParticleLimit;
        internal readonly MelonPreferences_Entry<float> IceThickness;
        internal readonly MelonPreferences_Entry<float> IceOpacity;
        internal readonly MelonPreferences_Entry<SnowfallIntensity> Intensity;

        internal WinterSettings()
        {
            category = MelonPreferences.CreateCategory("BoneWinter");

            Enabled = Add("Enabled", true);
            Coverage = Add("SnowCoverage", true);
            Thickness = AddFloat("SnowThicknessMeters", 0.055f, 0.015f, 0.15f);
            Angle = AddFloat("MaximumSnowAngle", 85, 5, 85);
            PreventShelteredSnow = Add("PreventShelteredSnow", true);
            UseRoofColliders = Add("UseStaticCollidersForCover", true);
            RoofRange = AddFloat("RoofSearchDistanceMeters", 100, 10, 300);
            RoofClearance = AddFloat("MinimumOverheadClearanceMeters", 0.16f, 0.04f, 1);
            RoofFeather = AddFloat("RoofEdgeFeatherMeters", 0.75f, 0, 3);
            RoofResolution = AddFloat("RoofEdgeSamplingMeters", 0.5f, 0.25f, 2);
            Roughness = AddFloat("SnowSurfaceVariation", 1, 0, 2);
            EdgeSkirts = Add("SnowEdgeSkirts", true);
            BuildBudget = AddFloat("SnowBuildBudgetMilliseconds", 2, 0.5f, 5);
            Compression = Add("SnowCompression", true);
            CompressionDepth = AddFloat("FootprintDepthMeters", 0.045f, 0.01f, 0.12f);
            StepPowder = Add("FootstepPowder", true);

            Snowfall = Add("Snowfall", true);
            Intensity = Add("SnowfallIntensity", SnowfallIntensity.Normal);

            // A stored number that names no SnowfallIntensity member falls back to Normal;
            // booleans need no such check.
            if (!Enum.IsDefined(typeof(SnowfallIntensity), Intensity.Value))
            {
                Intensity.Value = SnowfallIntensity.Normal;
            }

            FlakeSize = AddFloat("SnowflakeSize", 1, 0.35f, 2);
            Wind = AddFloat("WindStrength", 0.35f, 0, 2);
            BlockIndoors = Add("PreventIndoorSnowfall", true);
            Density = AddFloat("SnowfallDensityMultiplier", 1, 0.25f, 2);
            Radius = AddFloat("SnowfallRadiusMeters", 30, 10, 55);
            FallSpeed = AddFloat("SnowflakeFallSpeedMultiplier", 1, 0.4f, 2);
            SpawnHeight = AddFloat("SnowfallSpawnHeightMeters", 14, 6, 30);
            Turbulence = AddFloat("SnowfallTurbulence", 1, 0, 2);
            Opacity = AddFloat("SnowflakeOpacity", 1, 0.2f, 1);
            WindDirection = AddFloat("WindDirectionDegrees", 15, 0, 360);
            ParticleLimit = AddFloat("SnowfallParticleLimit", 2500, 500, 4500);

            Ice = Add("FrozenWater", true);
            Slipperiness = AddFloat("IceSlipperiness", 0.85f, 0, 1);
            IceThickness = AddFloat("IceThicknessMeters", 0.085f, 0.03f, 0.3f);
            IceOpacity = AddFloat("IceOpacityMultiplier", 1, 0.25f, 1.25f);
        }

        /// <summary>
        /// Returns a copy of the current values; a caller holding an older CoverageOptions keeps
        /// the old values after later edits.
        /// </summary>
        internal CoverageOptions GetCoverageOptions()
        {
            return new(Thickness.Value,
                       Angle.Value,
                       PreventShelteredSnow.Value,
                       UseRoofColliders.Value,
                       RoofRange.Value,
                       RoofClearance.Value,
                       RoofFeather.Value,
                       RoofResolution.Value,
                       Roughness.Value,
                       EdgeSkirts.Value,
                       BuildBudget.Value);
        }

        MelonPreferences_Entry<T> Add<T>(string name, T value)
        {
            MelonPreferences_Entry<T> entry = category.CreateEntry(name, value);

            // The closure captures the default passed here, not the value the entry currently
            // holds, so Reset restores this default even if the entry was loaded differently.
            defaults.Add(() => entry.Value = value);
            return entry;
        }

        MelonPreferences_Entry<float> AddFloat(string name, float value, float min, float max)
        {
            MelonPreferences_Entry<float> entry = Add(name, value);

            // The entry's value can differ from the default passed in. A non-finite value (NaN or
            // infinity) is replaced by the default, and anything else is clamped; for thickness, a
            // stored 0.5 becomes 0.15 and -1 becomes 0.015.
            entry.Value = float.IsFinite(entry.Value) ? Math.Clamp(entry.Value, min, max) : value;
            return entry;
        }

        /// <summary>
        /// Only writes values: the defaults already lie inside their ranges, so no clamping is
        /// needed, and nothing is saved to the file.
        /// </summary>
        internal void Reset()
        {
            foreach (Action reset in defaults)
            {
                reset();
            }
        }

        /// <summary>
        /// Writes the category's current values to the preferences file.
        /// </summary>
        internal void Save()
        {
            category.SaveToFile(false);
        }
    }
}
