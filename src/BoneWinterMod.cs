/*
 * Runs the winter effects as a MelonLoader mod: it builds the settings, look, snow coverage,
 * snowfall and frozen-water parts once, hands the menu its callbacks, and follows BoneLib level
 * hooks to start and end each level. Deferred work runs through two unscaled-time deadlines,
 * rebuildAt for regenerating coverage and saveAt for writing preferences, which OnUpdate checks
 * every frame. Between levels levelReady is false, so setting changes only schedule a save, and
 * OnLevelLoaded applies WinterChange.All once the next level is loaded.
 */
using BoneLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using System;
using System.Linq;
using UnityEngine;

[assembly: MelonInfo(typeof(BoneWinter.BoneWinterMod), "WinterLab", "1.0.0", "BoneWinter")]

namespace BoneWinter;

public sealed class BoneWinterMod : MelonMod
{
    private WinterSettings settings;
    private WinterLook look;
    private SnowCoverage coverage;
    private Snowfall snowfall;
    private FrozenWater frozenWater;
    private readonly SnowSteps steps = new();
    private readonly SnowContacts contacts = new();
    private bool levelReady;
    /// <summary>
    /// Set by ClearSnow so that scene loads, player movement and the update loop do not bring snow
    /// back; a coverage change, RegenerateSnow or OnLevelLoaded sets it false again.
    /// </summary>
    private bool clearSnow;
    /// <summary>
    /// Deadlines in Time.unscaledTime seconds; positive infinity means nothing is pending, and
    /// OnUpdate acts once the clock reaches the value.
    /// </summary>
    private float rebuildAt = float.PositiveInfinity;
    /// <summary>
    /// Rig position at the last rebuild; the fallback-region distance check in OnUpdate measures
    /// from here.
    /// </summary>
    private Vector3 coverageOrigin;
    private float saveAt = float.PositiveInfinity;

    public override void OnInitializeMelon()
    {
        settings = new();
        look = new(LoggerInstance);
        coverage = new(LoggerInstance);
        snowfall = new(LoggerInstance);
        frozenWater = new(LoggerInstance, HarmonyInstance);
        // The menu receives the one-argument ApplySettings overload, so every change made from the
        // menu schedules a save.
        new WinterMenu(settings, ApplySettings, RegenerateSnow, ClearSnow);
        Hooking.OnLevelLoading += OnLevelLoading;
        Hooking.OnLevelLoaded += OnLevelLoaded;
        Hooking.OnLevelUnloaded += EndLevel;
        LoggerInstance.Msg("Initialized. Waiting for a playable level.");
    }

    public override void OnLateInitializeMelon() => frozenWater.Connect();

    /// <summary>
    /// A level that starts loading ends the current one first, so OnLevelLoaded then sees
    /// levelReady false and applies everything afresh.
    /// </summary>
    private void OnLevelLoading(LevelInfo _) => EndLevel();

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // A scene loaded while a level is running moves the coverage rebuild to 1.2 s later.
        if (levelReady && !clearSnow && settings.Enabled.Value && settings.Coverage.Value)
            rebuildAt = Time.unscaledTime + 1.2f;
    }

    private void OnLevelLoaded(LevelInfo _)
    {
        // Repeated loaded events are ignored until EndLevel runs; save is false because loading a
        // level changes no preference.
        if (levelReady) return;
        levelReady = true;
        clearSnow = false;
        ApplySettings(WinterChange.All, false);
    }

    private void ApplySettings(WinterChange change) => ApplySettings(change, true);

    private void ApplySettings(WinterChange change, bool save)
    {
        // Each change moves this 0.4 s deadline forward, so a burst of edits is written once, and
        // the save is scheduled even between levels.
        if (save) saveAt = Time.unscaledTime + 0.4f;
        if (!levelReady) return;
        if (change.HasFlag(WinterChange.Coverage))
        {
            clearSnow = false;
            // The rebuild waits 0.75 s, so rapid coverage changes collapse into one Generate call.
            if (settings.Enabled.Value && settings.Coverage.Value) rebuildAt = Time.unscaledTime + 0.75f;
            else ClearSnow();
        }
        if (change.HasFlag(WinterChange.Weather))
        {
            if (settings.Enabled.Value && settings.Snowfall.Value) snowfall.Configure(look.Flakes, settings);
            else snowfall.Clear();
        }
        if (change.HasFlag(WinterChange.Ice))
        {
            if (settings.Enabled.Value && settings.Ice.Value && frozenWater.Connected)
            {
                Material ice = look.Ice;
                if (ice) ice.SetFloat("_IceOpacity", settings.IceOpacity.Value);
                frozenWater.Enable(ice, settings.Slipperiness.Value, settings.IceThickness.Value);
            }
            else frozenWater.Clear();
        }
        // The contact positions go with the prints, so resting objects press again when compression returns.
        if (change.HasFlag(WinterChange.Steps) && !settings.Compression.Value) { coverage.ClearImpressions(); contacts.Reset(); }
        // When the mod is disabled the look is cleared as well, whichever parts the change named.
        if (!settings.Enabled.Value) look.Clear();
    }

    private void RegenerateSnow()
    {
        if (!levelReady || !settings.Enabled.Value || !settings.Coverage.Value) return;
        clearSnow = false;
        // A deadline of now makes the next OnUpdate rebuild.
        rebuildAt = Time.unscaledTime;
    }

    private void ClearSnow()
    {
        clearSnow = true;
        rebuildAt = float.PositiveInfinity;
        coverage.Clear();
    }

    public override void OnUpdate()
    {
        float now = Time.unscaledTime;
        // Saving is checked before the levelReady return, so pending preferences are still written
        // between levels.
        if (now >= saveAt) Save();
        if (!levelReady) return;
        RigManager rig = Player.RigManager;
        // 4225 is 65 squared: when coverage needs a new fallback region and the rig is over 65 m
        // from the last origin, a rebuild is set 0.4 s out; a 70 m move gives 4900 > 4225.
        if (rig && !clearSnow && float.IsPositiveInfinity(rebuildAt) && coverage.NeedsNewFallbackRegion &&
            (rig.transform.position - coverageOrigin).sqrMagnitude > 4225f)
            rebuildAt = now + 0.4f;
        if (!clearSnow && now >= rebuildAt)
        {
            // The deadline is reset first so one rebuild happens, and contacts are dropped because
            // they belong to the coverage being replaced; without a rig Generate gets no origin.
            rebuildAt = float.PositiveInfinity;
            if (rig) coverageOrigin = rig.transform.position;
            contacts.Reset();
            coverage.Generate(look.Snow, settings.GetCoverageOptions(), rig ? coverageOrigin : null);
        }
        coverage.Update();
        if (rig && settings.Snowfall.Value) snowfall.Update(rig.transform.position);
        steps.Update(coverage, snowfall, look, settings);
        if (rig)
        {
            PhysicsRig physics = Player.PhysicsRig;
            contacts.Update(rig.transform.position, physics ? physics._football : null, coverage, settings);
        }
        frozenWater.Update();
    }

    private void Save()
    {
        // The deadline is cleared before saving, so a failing save is logged once rather than
        // every frame.
        saveAt = float.PositiveInfinity;
        try { settings.Save(); }
        catch (Exception exception) { LoggerInstance.Warning("Could not save preferences: " + exception.Message); }
    }

    private void EndLevel()
    {
        levelReady = false;
        steps.Reset();
        contacts.Reset();
        // This leaves clearSnow true until OnLevelLoaded resets it.
        ClearSnow();
        snowfall?.Clear();
        frozenWater?.Clear();
        look?.Clear();
    }

    public override void OnDeinitializeMelon()
    {
        Hooking.OnLevelLoading -= OnLevelLoading;
        Hooking.OnLevelLoaded -= OnLevelLoaded;
        Hooking.OnLevelUnloaded -= EndLevel;
        // A pending debounced save is written before the parts are torn down.
        if (!float.IsPositiveInfinity(saveAt)) Save();
        EndLevel();
        frozenWater?.Disconnect();
        look?.Dispose();
    }
}

/// <summary>Which parts a settings change touches; All is the four together.</summary>
[Flags]
internal enum WinterChange
{
    /// <summary>
    /// Each value is its own bit, so ApplySettings tests them independently with HasFlag.
    /// </summary>
    Coverage = 1,
    Weather = 2,
    Ice = 4,
    Steps = 8,
    All = Coverage | Weather | Ice | Steps
}
