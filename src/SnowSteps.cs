/*
 * Turns the player's walking into snow imprints. At most once every 0.065 s of unscaled time, it
 * samples the horizontal position of the foot collider. Each time that position has moved at least
 * 0.42 m, it raycasts down under an alternating left or right foot and asks SnowCoverage to stamp
 * the hit point. A successful stamp can also trigger a powder puff from Snowfall. Tracking is
 * dropped whenever the feature is off or the rig is not grounded, so the next valid sample only
 * re-anchors.
 */
using Il2CppSLZ.Marrow;

using UnityEngine;

namespace BoneWinter
{
    internal sealed class SnowSteps
    {
        /// <summary>
        /// last is the foot centre at the last anchor or stamp. left chooses which side the next
        /// imprint is offset to.
        /// </summary>
        Vector3 last;
        bool tracking;
        bool left;
        float nextProbe;

        internal void Reset()
        {
            tracking = false;
            left = false;
            nextProbe = 0;
        }

        internal void Update(SnowCoverage coverage, Snowfall snowfall, WinterLook look, WinterSettings settings)
        {
            if (!settings.Enabled.Value || !settings.Coverage.Value || !settings.Compression.Value)
            {
                tracking = false;
                return;
            }

            float now = Time.unscaledTime;

            if (now < nextProbe)
            {
                return;
            }

            nextProbe = now + 0.065f;

            PhysicsRig rig = BoneLib.Player.PhysicsRig;

            if (!rig || !rig.physG || !rig.physG.isGrounded || !rig._football)
            {
                tracking = false;
                return;
            }

            Bounds bounds = rig._football.bounds;
            Vector3 center = bounds.center;
            Vector3 delta = center - last;

            delta.y = 0;

            float distance = delta.magnitude;

            // A horizontal jump over 2.5 m re-anchors instead of stamping one long stride.
            if (!tracking || distance > 2.5f)
            {
                tracking = true;
                last = center;
                return;
            }

            if (distance < 0.42f)
            {
                return;
            }

            last = center;

            Vector3 heading = delta / distance;
            // Horizontal perpendicular to heading: heading +Z gives side +X, and left flips its
            // sign.
            Vector3 side = new Vector3(heading.z, 0, -heading.x);
            // Start 0.22 m above the foot's lowest point and 0.06 m ahead, so the 0.55 m ray
            // reaches 0.33 m below the foot.
            Vector3 source = new Vector3(center.x, bounds.min.y + 0.22f, center.z) + side * (left ? -0.105f : 0.105f) + heading * 0.06f;

            left = !left;

            int layer = rig._football.gameObject.layer;
            // Layer 2 is Unity's Ignore Raycast layer. The foot's own layer is also excluded
            // unless it is 0, so Default-layer ground stays hittable.
            int mask = layer == 0 ? ~(1 << 2) : ~(1 << 2) & ~(1 << layer);

            // Hits on rigidbody-attached colliders, or on faces with normal.y under 0.3 (steeper
            // than about 72°), are skipped.
            if (!Physics.Raycast(source, Vector3.down, out RaycastHit hit, 0.55f, mask, QueryTriggerInteraction.Ignore) || !hit.collider || hit.collider.attachedRigidbody || hit.normal.y < 0.3f)
            {
                return;
            }

            if (coverage.Stamp(hit.point, heading, settings.CompressionDepth.Value) && settings.StepPowder.Value)
            {
                snowfall.Puff(hit.point, settings, look.Flakes);
            }
        }
    }
}
