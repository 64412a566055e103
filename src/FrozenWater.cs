/*
 * Replaces plain water volumes from the FluidLab assembly with solid, slippery ice slabs, and puts
 * the water back when the feature is turned off or a slab goes stale. Connect finds the
 * LiquidVolume type by reflection, checks the members it reads, and patches its OnEnable so newly
 * enabled volumes get queued. Enable then arms the feature with a material and friction settings.
 * Once armed, Update scans existing volumes once and tries to freeze everything queued. Every 0.2
 * seconds of unscaled time it also re-fits each slab to its volume or releases it. Clear undoes
 * all slabs and Disconnect removes the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace BoneWinter;

internal sealed class FrozenWater {
    /// <summary>
    /// Static link for the static Harmony postfix, which has no instance of its own; it is set only
    /// after a successful Connect.
    /// </summary>
    private static FrozenWater bridge;
    private readonly MelonLogger.Instance log;
    private readonly HarmonyLib.Harmony harmony;
    /// <summary>
    /// Volumes waiting to be frozen, keyed by Unity instance ID so a volume queued twice before the
    /// next Update is handled once.
    /// </summary>
    private readonly Dictionary<int, MonoBehaviour> pending = new();
    /// <summary>
    /// Maps the instance ID of each frozen volume to its slab; a key here keeps that volume out of
    /// pending.
    /// </summary>
    private readonly Dictionary<int, IceSheet> frozen = new();
    /// <summary>
    /// Reused scratch list of IDs to drop after the refresh loop, because the frozen dictionary
    /// can't be changed while it is being enumerated.
    /// </summary>
    private readonly List<int> removed = new();
    private System.Reflection.MethodInfo enableHook;
    /// <summary>
    /// Delegate bound to Discover for the reflected volume type; it is non-null only after Connect
    /// succeeded, which is what Connected reports.
    /// </summary>
    private Action<FrozenWater> scan;
    private System.Reflection.PropertyInfo density;
    private System.Reflection.PropertyInfo ambience, splashVisual, splashSound;
    private System.Reflection.FieldInfo center, size;
    private Material surface;
    private PhysicMaterial grip;
    private bool active, needsScan;
    /// <summary>
    /// refreshAt is the unscaled time of the next pose refresh; depth is the slab thickness in
    /// world units.
    /// </summary>
    private float refreshAt, depth;

    internal FrozenWater(MelonLogger.Instance log, HarmonyLib.Harmony harmony) {
        this.log = log;
        this.harmony = harmony;
    }

    internal bool Connected => scan != null;

    internal void Connect() {
        System.Reflection.Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(item => !item.IsDynamic && item.GetName().Name == "FluidLab");
        if (assembly == null) { log.Msg("FluidLab is absent. Frozen water is unavailable."); return; }

        try {
            Type component = assembly.GetType("FluidLab.LiquidVolume", true);
            density = AccessTools.Property(component, "Density");
            ambience = AccessTools.Property(component, "AmbienceBarcode");
            splashVisual = AccessTools.Property(component, "SplashVFXBarcode");
            splashSound = AccessTools.Property(component, "SplashSFXBarcode");
            center = AccessTools.Field(component, "center");
            size = AccessTools.Field(component, "size");
            enableHook = AccessTools.DeclaredMethod(component, "OnEnable", Type.EmptyTypes);
            // Every reflected member must exist with the expected type before anything is patched.
            // A missing member fails the check through the ?. comparison, and the exception lands
            // in the catch below, leaving the instance unconnected.
            if (density?.PropertyType != typeof(float) || ambience?.PropertyType != typeof(string) ||
                splashVisual?.PropertyType != typeof(string) || splashSound?.PropertyType != typeof(string) ||
                center?.FieldType != typeof(Il2CppInterop.Runtime.InteropTypes.Fields.Il2CppValueField<Vector3>) ||
                size?.FieldType != typeof(Il2CppInterop.Runtime.InteropTypes.Fields.Il2CppValueField<Vector3>) ||
                enableHook == null)
                throw new NotSupportedException("LiquidVolume does not match the inspected FluidLab 1.0.3 API.");

            // FindObjectsOfType needs the volume type as a generic argument, so Discover is closed
            // over the reflected type and turned into a plain delegate.
            Action<FrozenWater> discovery = (Action<FrozenWater>)AccessTools.DeclaredMethod(typeof(FrozenWater), "Discover")
                .MakeGenericMethod(component).CreateDelegate(typeof(Action<FrozenWater>));
            harmony.Patch(enableHook, postfix: new HarmonyMethod(typeof(FrozenWater), nameof(OnVolumeEnabled)));
            // bridge and scan are assigned only after the patch succeeds, so any failure above
            // leaves Connected false.
            bridge = this; scan = discovery;
            log.Msg($"Connected to FluidLab {assembly.GetName().Version}.");
        } catch (Exception exception) {
            log.Warning("Frozen water unavailable: " + exception.GetBaseException().Message);
        }
    }

    internal void Disconnect() {
        if (Connected) harmony.Unpatch(enableHook, HarmonyPatchType.Postfix, harmony.Id);
        if (bridge == this) bridge = null;
        scan = null;
    }

    private static void Discover<T>(FrozenWater instance) where T : MonoBehaviour {
        foreach (T volume in UnityEngine.Object.FindObjectsOfType<T>()) instance.Queue(volume);
    }

    private static void OnVolumeEnabled(MonoBehaviour __instance) => bridge?.Queue(__instance);

    /// <summary>
    /// Ignores calls while the feature is off or when the object is already destroyed; a volume
    /// that is already frozen is not queued again.
    /// </summary>
    private void Queue(MonoBehaviour volume) {
        if (!active || !volume) return;
        int identifier = volume.GetInstanceID();
        if (!frozen.ContainsKey(identifier)) pending[identifier] = volume;
    }

    /// <summary>
    /// Without a connection or a live material, the feature is turned off instead. Setting
    /// refreshAt to zero forces the next Update to re-fit every slab, which is how a new thickness
    /// reaches existing slabs; those slabs keep the material they were built with.
    /// </summary>
    internal void Enable(Material material, float slipperiness, float thickness) {
        if (!Connected || !material) { Clear(); return; }
        surface = material; depth = thickness; refreshAt = 0f;
        if (!active) {
            // One physics material is built per activation and shared by all slabs. Minimum
            // combine makes the lower friction of the two touching colliders win, and bounce is
            // removed.
            grip = new PhysicMaterial("BoneWinter slippery ice") {
                frictionCombine = PhysicMaterialCombine.Minimum,
                bounceCombine = PhysicMaterialCombine.Minimum,
                bounciness = 0f
            };
            active = needsScan = true;
        }
        // Lerp clamps slipperiness to 0..1. A value of 0 gives dynamic 0.72 and static 0.80, 1
        // gives 0.014 and 0.022, and 0.5 gives about 0.367 and 0.411. Because the material is
        // shared, existing slabs pick up the change too.
        grip.dynamicFriction = Mathf.Lerp(0.72f, 0.014f, slipperiness);
        grip.staticFriction = Mathf.Lerp(0.80f, 0.022f, slipperiness);
    }

    internal void Update() {
        if (!active) return;
        // The one-time scan finds volumes that were enabled before the feature was armed, which
        // the OnEnable postfix never queued.
        if (needsScan) { needsScan = false; try { scan(this); } catch (Exception error) { log.Warning("Could not enumerate FluidLab volumes: " + error.GetBaseException().Message); } }

        int count = 0;
        foreach ((int identifier, MonoBehaviour volume) in pending) {
            // Volumes destroyed, disabled or frozen since being queued are skipped. pending is
            // emptied afterwards either way, so a refused or failed volume is not retried until it
            // is queued again.
            if (!volume || !volume.isActiveAndEnabled || frozen.ContainsKey(identifier)) continue;
            try { if (TryFreeze(identifier, volume)) count++; }
            catch (Exception error) { log.Warning($"Could not freeze FluidLab volume '{volume.name}': {error.GetBaseException().Message}"); }
        }
        pending.Clear();
        if (count != 0) log.Msg($"Froze {count} FluidLab water volume(s).");

        // Because the throttle uses unscaled time, refreshes keep happening while the game's time
        // scale is zero.
        if (Time.unscaledTime < refreshAt) return;
        refreshAt = Time.unscaledTime + 0.2f;
        foreach ((int identifier, IceSheet sheet) in frozen) {
            try {
                // A slab stays while its volume is alive and active in the hierarchy, its trigger
                // and cube still exist, and the volume still yields a valid level pose; the cube
                // moves only when the pose differs. Any other outcome, including an exception,
                // marks it for removal.
                if (sheet.Volume && sheet.Volume.gameObject.activeInHierarchy && sheet.Trigger && sheet.GameObject && TryGetPose(sheet.Volume, out var pose)) {
                    if (sheet.Pose != pose) sheet.SetPose(pose);
                    continue;
                }
            } catch (Exception error) { log.Warning("Removing a stale ice sheet: " + error.GetBaseException().Message); }
            removed.Add(identifier);
        }
        removed.ForEach(identifier => { var sheet = frozen[identifier]; frozen.Remove(identifier); Release(sheet); });
        removed.Clear();
    }

    private bool TryFreeze(int id, MonoBehaviour volume) {
        // Only a density within 0.001 of 1000 counts as water, and the negated <= form also
        // rejects NaN. The ambience, splash and object names must not name another liquid, and a
        // valid level pose is required.
        if (!(Mathf.Abs((float)density.GetValue(volume) - 1000f) <= 0.001f) || NonWater(ambience.GetValue(volume) as string) ||
            NonWater(splashVisual.GetValue(volume) as string) || NonWater(splashSound.GetValue(volume) as string) ||
            NonWater(volume.gameObject.name) || !TryGetPose(volume, out var pose)) return false;

        var colliders = volume.GetComponents<Collider>().Where(collider => collider && collider.enabled && collider.isTrigger).ToArray();
        // Requires exactly one enabled trigger collider, which must be a BoxCollider, and no
        // component named FlowVolume on the same object.
        if (colliders.Length != 1 || colliders[0].TryCast<BoxCollider>() == null || volume.GetComponent("FlowVolume")) return false;
        // On failure the partial slab is dropped from frozen and released, which re-enables the
        // volume and trigger, and the exception goes on to Update's log.
        IceSheet sheet = null;
        try {
            sheet = new IceSheet(volume, colliders[0], surface, grip);
            sheet.SetPose(pose);
            frozen.Add(id, sheet);
            // Disabling the volume and its trigger stops the water from acting; the slab is shown
            // only after it is posed and recorded.
            volume.enabled = false; colliders[0].enabled = false; sheet.GameObject.SetActive(true);
            return true;
        } catch { frozen.Remove(id); if (sheet != null) Release(sheet); throw; }
    }

    /// <summary>
    /// Case-insensitive substring test in which a null name counts as water; for example,
    /// "Magma_Pool" returns true and "Pond" returns false.
    /// </summary>
    private static bool NonWater(string name) => name != null && (
        name.Contains("lava", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("acid", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("magma", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("oil", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// World center, yaw-only rotation and size of a slab; record struct equality lets Update skip
    /// poses that haven't changed.
    /// </summary>
    private readonly record struct IcePose(Vector3 Center, Quaternion Rotation, Vector3 Scale);

    /// <summary>
    /// A cube primitive standing in for a frozen volume; it keeps the volume and trigger it
    /// replaced so that Release can restore them.
    /// </summary>
    private sealed class IceSheet {
        internal readonly MonoBehaviour Volume;
        internal readonly Collider Trigger;
        internal readonly GameObject GameObject;
        internal IcePose Pose { get; private set; }

        internal IceSheet(MonoBehaviour volume, Collider trigger, Material surface, PhysicMaterial grip) {
            Volume = volume; Trigger = trigger;
            GameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject.name = "BoneWinter ice sheet";
            // The cube starts inactive and is moved into the volume's scene; if setup fails, the
            // cube is destroyed and the exception rethrown.
            GameObject.SetActive(false);
            try {
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(GameObject, volume.gameObject.scene);
                GameObject.GetComponent<MeshRenderer>().sharedMaterial = surface;
                GameObject.GetComponent<BoxCollider>().sharedMaterial = grip;
            } catch { UnityEngine.Object.Destroy(GameObject); throw; }
        }

        internal void SetPose(IcePose pose) {
            var transform = GameObject.transform;
            transform.SetPositionAndRotation(pose.Center, pose.Rotation);
            transform.localScale = pose.Scale;
            Pose = pose;
        }
    }

    /// <summary>
    /// The box's center and size fields are mapped through the volume's local-to-world matrix, with
    /// size multiplied by the lossy scale.
    /// </summary>
    private bool TryGetPose(MonoBehaviour volume, out IcePose pose) {
        pose = default;
        var transform = volume.transform;
        Matrix4x4 matrix = transform.localToWorldMatrix;
        Vector3 worldScale = matrix.lossyScale, worldCenter = matrix.MultiplyPoint3x4(((Il2CppInterop.Runtime.InteropTypes.Fields.Il2CppValueField<Vector3>)center.GetValue(volume)).Get());
        Vector3 scale = Vector3.Scale(worldScale, ((Il2CppInterop.Runtime.InteropTypes.Fields.Il2CppValueField<Vector3>)size.GetValue(volume)).Get()), axis = transform.forward, normal = transform.up;
        // Rejects boxes 0.05 or less on x or z, boxes with no height, non-finite values, and an up
        // axis more than about 2.6 degrees from world up.
        if (scale.x <= 0.05f || scale.y <= 0f || scale.z <= 0.05f || !float.IsFinite(scale.sqrMagnitude) || !float.IsFinite(worldCenter.sqrMagnitude) || Vector3.Dot(normal, Vector3.up) < 0.999f) return false;
        // Puts the slab's top face 0.012 above the water's top. For example, center y 0, height 2
        // and depth 0.1 give a slab center of 0 + 1 + 0.012 − 0.05 = 0.962 and a top of 1.012.
        worldCenter.y += scale.y * 0.5f + 0.012f - depth * 0.5f;
        // Flattening forward keeps only the volume's yaw; with up this close to vertical, the
        // flattened vector can't be zero.
        axis.y = 0f;
        pose = new IcePose(worldCenter, Quaternion.LookRotation(axis, Vector3.up), new Vector3(scale.x, depth, scale.z));
        return true;
    }

    /// <summary>
    /// After this, the next Enable builds a fresh physics material because active is false.
    /// </summary>
    internal void Clear() {
        active = false; needsScan = false; pending.Clear();
        foreach (var sheet in frozen.Values) Release(sheet);
        frozen.Clear();
        if (grip) UnityEngine.Object.Destroy(grip);
        grip = null; surface = null;
    }

    /// <summary>
    /// The cube is deactivated before Destroy because Unity defers destruction to the end of the
    /// frame, and the collider would otherwise stay solid until then. Restore errors are logged
    /// rather than thrown, so Clear and Update keep going.
    /// </summary>
    private void Release(IceSheet sheet) {
        if (sheet.GameObject) { sheet.GameObject.SetActive(false); UnityEngine.Object.Destroy(sheet.GameObject); }
        try {
            if (sheet.Volume) sheet.Volume.enabled = true;
            if (sheet.Trigger) sheet.Trigger.enabled = true;
        } catch (Exception error) { log.Warning("Could not restore a FluidLab trigger: " + error.GetBaseException().Message); }
    }
}
