/*
 * Runs a snowfall particle effect that follows the player, emitting flakes from script rather than
 * through the emission module. Configure builds the system on first use and copies the settings
 * into fields and the material. Update eases an anchor toward the player and spends an accumulated
 * emission budget each frame. Emit places one flake in a disc above the anchor. Puff adds a short
 * burst at a contact point, and Clear destroys everything so the next Configure starts over.
 */
using MelonLoader;
using UnityEngine;

namespace BoneWinter;

internal sealed class Snowfall
{
    /// <summary>
    /// Every layer except layer 2, Unity's built-in Ignore Raycast layer; used both for flake
    /// collision and for the indoor ceiling test.
    /// </summary>
    const int CeilingMask = ~(1 << 2);

    readonly MelonLogger.Instance log;
    readonly System.Random random = new();

    GameObject root;
    ParticleSystem particles;
    bool blockIndoors;
    float flakeSize;
    float wind;
    float rate;
    float emitDebt;
    float radius;
    float fallSpeed;
    float spawnHeight;
    float lifetimeScale;
    Vector2 windHeading;
    Vector3 anchor;
    bool anchored;

    internal Snowfall(MelonLogger.Instance log) => this.log = log;

    internal void Configure(Material material, WinterSettings settings)
    {
        if (!material)
        {
            Clear();
            return;
        }

        try
        {
            bool blockIndoors = settings.BlockIndoors.Value;
            // Read before Create, so a mode change clears flakes only on an existing system.
            bool hasParticles = particles;
            if (!hasParticles) Create(material);
            if (hasParticles && blockIndoors != this.blockIndoors) particles.Clear(false);
            this.blockIndoors = blockIndoors;

            flakeSize = settings.FlakeSize.Value;
            wind = settings.Wind.Value;
            float windRadians = settings.WindDirection.Value * Mathf.Deg2Rad;
            windHeading = new(Mathf.Cos(windRadians), Mathf.Sin(windRadians));
            radius = settings.Radius.Value;
            fallSpeed = settings.FallSpeed.Value;
            spawnHeight = settings.SpawnHeight.Value;
            // Follows the time needed to fall the spawn height: height 14 at speed 1 gives 1,
            // while height 28 gives 2, which is clamped to 1.8.
            lifetimeScale = Mathf.Clamp(spawnHeight / 14f / fallSpeed, 0.5f, 1.8f);
            float requestedRate = settings.Density.Value;
            // Flakes per second: density 1 at Heavy gives 165, and any other value falls back to
            // Normal's rate.
            rate = requestedRate * settings.Intensity.Value switch
            {
                SnowfallIntensity.Light => 44f,
                SnowfallIntensity.Normal => 90f,
                SnowfallIntensity.Heavy => 165f,
                SnowfallIntensity.Blizzard => 255f,
                _ => 90f
            };
            material.SetFloat("_DrawRadius", radius * 1.2f);
            material.SetFloat("_Opacity", settings.Opacity.Value);
            particles.main.maxParticles = Mathf.RoundToInt(settings.ParticleLimit.Value);
            var noise = particles.noise;
            noise.strength = new(0.28f * settings.Turbulence.Value);
            noise.enabled = settings.Turbulence.Value > 0f;
            log.Msg($"Snowfall configured at {settings.Intensity.Value.ToString().ToLowerInvariant()} intensity.");
        }
        catch (System.Exception e)
        {
            log.Error($"Could not set up snowfall: {e}");
            // Any failure tears down the partly built system.
            Clear();
        }
    }

    void Create(Material material)
    {
        root = new("BoneWinter snowfall");
        // Held inactive while modules are set, then activated and played by hand, since play on
        // awake is off.
        root.SetActive(false);
        particles = root.AddComponent<ParticleSystem>();

        var main = particles.main;
        main.playOnAwake = false;
        main.loop = true;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // With no gravity, a flake keeps the velocity Emit gave it, changed only by noise and
        // collision.
        main.gravityModifier = new(0f);

        particles.emission.enabled = false;
        var noise = particles.noise;
        noise.quality = ParticleSystemNoiseQuality.Low;
        noise.frequency = 0.26f;
        noise.scrollSpeed = new(0.22f);

        var collision = particles.collision;
        collision.enabled = true;
        collision.type = ParticleSystemCollisionType.World;
        collision.quality = ParticleSystemCollisionQuality.Medium;
        collision.enableDynamicColliders = false;
        collision.collidesWith = CeilingMask;
        collision.radiusScale = 0.35f;
        collision.bounce = new(0f);
        collision.dampen = new(1f);

        var renderer = root.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.alignment = ParticleSystemRenderSpace.View;
        renderer.sortMode = ParticleSystemSortMode.None;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        renderer.maxParticleSize = 0.04f;
        root.SetActive(true);
        particles.Play(false);
    }

    internal void Update(Vector3 player)
    {
        if (!particles) return;
        // The 0.1 cap keeps one long stall from releasing a burst.
        float frameTime = Mathf.Min(Time.deltaTime, 0.1f);
        if (frameTime <= 0f) return;
        float recenterDistance = radius * 1.5f;
        // On the first frame, or after a jump beyond 1.5 radius, every flake is dropped and the
        // debt is prefilled to 85 percent of one second's rate, at most 120.
        if (!anchored || (player - anchor).sqrMagnitude > recenterDistance * recenterDistance)
        {
            particles.Clear(false);
            anchor = player;
            anchored = true;
            emitDebt = Mathf.Min(rate * 0.85f, 120f);
        }
        else
        {
            // Frame-rate-independent easing that closes about 3 percent of the gap per frame at 60
            // fps.
            anchor = Vector3.Lerp(anchor, player, 1f - Mathf.Exp(-2f * frameTime));
        }
        root.transform.position = anchor;

        // At rate 90 and 60 fps, each frame adds 1.5, so frames alternate between one and two
        // flakes; the fraction carries over, capped at 150 in the debt and 32 emitted per frame.
        emitDebt = Mathf.Min(150f, emitDebt + rate * frameTime);
        int count = Mathf.Min((int)emitDebt, 32);
        emitDebt -= count;
        for (int i = 0; i < count; i++) Emit();
    }

    void Emit()
    {
        float angle = Range(0f, Mathf.PI * 2f);
        // The square root spreads points evenly over the disc's area instead of crowding its
        // center.
        float radiusFraction = Mathf.Sqrt(Range(0f, 1f));
        Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radiusFraction * radius);
        // Without this thinning, circularly distributed horizontal points produce a visible cookie-
        // cutter frame.
        if (radiusFraction > 0.82f && Range(0f, 1f) < 0.55f) return;
        Vector3 position = anchor + new Vector3(
            offset.x, Range(spawnHeight * 0.39f, spawnHeight), offset.y);
        // The ray runs from 80 above down to the flake itself, so any collider over the spawn
        // point counts as a ceiling.
        if (blockIndoors && Physics.Raycast(position + Vector3.up * 80f, Vector3.down,
            80f, CeilingMask, QueryTriggerInteraction.Ignore)) return;

        float drift = wind * Range(0.38f, 0.93f);
        var parameters = new ParticleSystem.EmitParams
        {
            position = position,
            velocity = new(
            Range(-0.23f, 0.23f) + windHeading.x * drift,
            Range(-2.9f, -1.25f) * fallSpeed,
            Range(-0.2f, 0.2f) + windHeading.y * drift),
            startLifetime = Range(5.5f, 8.5f) * lifetimeScale,
            startSize = flakeSize * Range(0.016f, 0.052f),
            startColor = new Color(0.90f, 0.95f, 1f, Range(0.52f, 0.93f))
        };
        particles.Emit(parameters, 1);
    }

    // A small snow displacement is visual at foot/hand contact; gameplay colliders remain unchanged.
    internal void Puff(Vector3 point, WinterSettings settings, Material flakeMaterial)
    {
        if (!particles) Configure(flakeMaterial, settings);
        if (!particles) return;
        // Twelve brief flakes burst outward and upward from a ring up to 0.11 around the point.
        for (int i = 0; i < 12; i++)
        {
            float angle = Range(0f, Mathf.PI * 2f);
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var parameters = new ParticleSystem.EmitParams
            {
                position = point + Vector3.up * 0.065f + direction * Range(0.02f, 0.11f),
                velocity = direction * Range(0.35f, 1f) + Vector3.up * Range(0.12f, 0.45f),
                startLifetime = Range(0.14f, 0.36f),
                startSize = Range(0.022f, 0.045f),
                startColor = new Color(0.95f, 0.98f, 1f, Range(0.4f, 0.8f))
            };
            particles.Emit(parameters, 1);
        }
    }

    /// <summary>
    /// NextSingle lies in [0, 1), so results run from min up to, but not including, max.
    /// </summary>
    float Range(float min, float max) => min + (max - min) * random.NextSingle();

    internal void Clear()
    {
        if (root)
        {
            // Deactivated first because Destroy is deferred to the end of the frame.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
        }
        root = null;
        particles = null;
        // A cleared anchor makes the next Update on a rebuilt system re-center and prefill.
        anchored = false;
        emitDebt = 0f;
    }
}

/// <summary>The menu cycles these by their values 0 to 3.</summary>
internal enum SnowfallIntensity { Light, Normal, Heavy, Blizzard }
