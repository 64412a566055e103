/*
 * Finds small colliders near the player and stamps snow compression where they rest on static
 * ground. Update re-queries a sphere around the player only after the previous batch is used up
 * and at most every 0.22 seconds. It then handles up to 28 colliders per call, skipping repeats,
 * flat or oversized bounds, and objects that barely moved since their last stamp. TryFindSupport
 * casts a ray down from each collider's bottom to find the closest upward-facing surface without a
 * rigidbody, and that point is passed to StampContact.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BoneWinter;

internal sealed class SnowContacts
{
    readonly Il2CppReferenceArray<Collider> nearby = new(1024);
    readonly Il2CppStructArray<RaycastHit> hits = new(16);
    readonly Dictionary<int, Vector3> lastContact = new();
    readonly HashSet<int> seen = new();
    /// <summary>
    /// count is how many entries the last overlap filled, and cursor is the next one to handle, so
    /// one batch spreads across several calls.
    /// </summary>
    int count, cursor;
    float refreshAt;
    internal void Reset()
    {
        ArrayClear();
        lastContact.Clear();
        seen.Clear();
        count = cursor = 0;
        refreshAt = 0f;
    }
    void ArrayClear()
    {
        // Only the first count slots hold results from the last query, so only those are cleared.
        for (int i = 0; i < count; i++) nearby[i] = null!;
    }
    internal void Update(Vector3 player, Collider steppingBall, SnowCoverage coverage, WinterSettings settings)
    {
        if (!settings.Enabled.Value || !settings.Compression.Value || !coverage.ReadyForContacts) return;
        float now = Time.unscaledTime;
        if (cursor >= count && now >= refreshAt)
        {
            ArrayClear();
            count = Physics.OverlapSphereNonAlloc(player, 18f, nearby, ~0, QueryTriggerInteraction.Ignore);
            cursor = 0;
            refreshAt = now + 0.22f;
            if (lastContact.Count > 2048) lastContact.Clear();
            seen.Clear();
        }
        int end = System.Math.Min(count, cursor + 28);
        for (; cursor < end; cursor++)
        {
            Collider c = nearby[cursor];
            if (!c || c == steppingBall || !c.enabled || c is TerrainCollider || c.gameObject.name == "BoneWinter ice sheet") continue;
            int id = c.GetInstanceID();
            // seen stops a collider from being handled twice within one overlap batch, and it is
            // emptied on each refresh.
            if (!seen.Add(id)) continue;
            Bounds b = c.bounds;
            Vector3 extents = b.extents;
            if (extents.y < .005f || extents.x > 3f || extents.z > 3f || extents.y > 3f) continue;
            Vector3 bottom = new(b.center.x, b.min.y, b.center.z);
            // 0.0144 is 0.12 squared, so a bottom that moved less than 0.12 units since its last
            // successful stamp is skipped.
            if (lastContact.TryGetValue(id, out Vector3 lastBottom) && (lastBottom - bottom).sqrMagnitude < .0144f) continue;
            Rigidbody body = c.attachedRigidbody;
            if (!TryFindSupport(c, bottom, out Vector3 contact)) continue;
            Vector3 axis = extents.x > extents.z ? Vector3.right : Vector3.forward;
            float depth = settings.CompressionDepth.Value;
            // Heavier bodies press deeper. Mass 10 gives 0.8 + 1 × 0.3 = 1.1, mass 1 or less gives
            // 0.8, and the 1.35 cap is reached near mass 68.
            if (body) depth *= Mathf.Clamp(.8f + Mathf.Log10(Mathf.Max(1f, body.mass)) * .3f, .8f, 1.35f);
            if (coverage.StampContact(contact, axis, depth, Mathf.Clamp(Mathf.Max(extents.x, extents.z), .045f, 1.25f),
                                      Mathf.Clamp(Mathf.Min(extents.x, extents.z), .04f, 1.25f))) lastContact[id] = bottom;
        }
    }
    internal bool TryFindSupport(Collider collider, Vector3 bottom, out Vector3 contact)
    {
        contact = default;
        // The ray starts 0.025 above the bottom and is 0.14 long, so it reaches about 0.115 below
        // the bottom.
        Vector3 start = bottom + Vector3.up * .025f;
        float best = float.PositiveInfinity;
        int hitCount = Physics.RaycastNonAlloc(start, Vector3.down, hits, .14f, ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = hits[i];
            Collider c = hit.collider;
            if (!c || c == collider || c.attachedRigidbody || hit.normal.y < .2f ||
                c.gameObject.name == "BoneWinter ice sheet" || hit.distance >= best) continue;
            best = hit.distance;
            contact = hit.point;
        }
        // best stays infinite when no hit qualifies, which makes the result false.
        return float.IsFinite(best);
    }
}
