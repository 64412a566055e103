/*
 * Decides how well ground is sheltered from falling snow by testing it against overhead
 * obstructions. Obstructions are mesh triangles or colliders, bucketed into a 12-unit XZ grid,
 * with oversized ones kept in a separate list. After adding them, SortColumns must be enumerated
 * to the end so every list is ordered by descending top height, which the early breaks in
 * ClassifyList and SampleList rely on. Classify labels a whole triangle as open, boundary or
 * covered, while Sample scores a single point and caches the result. A surface counts only if it
 * lies between clearance and reach above the tested height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneWinter;

internal sealed class SnowShelter(float clearance, float reach, float feather)
{
    private const float CellSize = 12f;
    private const int MaxCellsPerItem = 64;
    /// <summary>
    /// clearance and reach bound the vertical band above a tested height in which a surface
    /// shelters it; feather is the horizontal distance over which snow depth rises from zero at a
    /// shelter edge back to full.
    /// </summary>
    private readonly float clearance = clearance, reach = reach, feather = feather;
    /// <summary>
    /// Ids handed out by AddTriangle; every collider is stored with -2 instead.
    /// </summary>
    private int nextId;
    private readonly Dictionary<(int X, int Z), List<Obstruction>> cells = [];
    /// <summary>
    /// Items whose bounds span more than MaxCellsPerItem cells; every query checks these before the
    /// grid.
    /// </summary>
    private readonly List<Obstruction> large = [];
    /// <summary>
    /// Memoised Sample results keyed by quantised position and slope.
    /// </summary>
    private readonly Dictionary<(int X, int Y, int Z, int SlopeX, int SlopeZ), Exposure> samples = [];

    internal int AddTriangle(Vector3 a, Vector3 b, Vector3 c, float projectedArea)
    {
        // A near-zero area would make InverseArea huge, so such triangles are dropped and -1 is
        // returned.
        if (Math.Abs(projectedArea) < 0.000001f) return -1;
        int id = nextId++;
        // IsAbove expects projectedArea to be (B.z-A.z)(C.x-A.x) - (B.x-A.x)(C.z-A.z), either
        // sign. For A=(0,0,0), B=(1,0,0), C=(0,0,1) that is -1.
        Add(new Obstruction(TriangleBounds(a, b, c), id, a, b, c, 1f / projectedArea, null, false));
        return id;
    }

    internal void AddCollider(Collider collider)
    {
        // Colliders that are too thin in X or Z cannot shelter anything.
        Bounds b = collider.bounds;
        Vector3 min = b.min, max = b.max;
        if (max.x - min.x < 0.015f || max.z - min.z < 0.015f) return;
        // Only BoxColliders are flagged ConvexBox, and only those can fully cover a triangle in
        // ClassifyList.
        Add(new Obstruction(new Area(min.x, max.x, min.y, max.y, min.z, max.z),
            -2, default, default, default, 0, collider,
            collider.TryCast<BoxCollider>() is not null));
    }

    private void Add(Obstruction item)
    {
        (int minX, int maxX, int minZ, int maxZ) = CellRange(item.Bounds);
        // A 30 by 30 item at the origin touches cells 0..2 on each axis, so 9 cells. A 100 by 100
        // item touches 9 by 9 = 81 > 64 cells and goes to the large list. The long product avoids
        // overflow on huge bounds.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > MaxCellsPerItem) { large.Add(item); return; }
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                if (!cells.TryGetValue((x, z), out var list)) cells.Add((x, z), list = []);
                list.Add(item);
            }
    }

    internal IEnumerable<int> SortColumns()
    {
        large.Sort(CompareRoofHeight);
        // Nothing is sorted until enumeration starts. It yields once per cell list, so a caller
        // can spread the work over several steps.
        foreach (var list in cells.Values) { list.Sort(CompareRoofHeight); yield return 0; }
    }
    private static int CompareRoofHeight(Obstruction a, Obstruction b) => b.Bounds.MaxY.CompareTo(a.Bounds.MaxY);

    internal ShelterRegion Classify(Vector3 a, Vector3 b, Vector3 c, int skip)
    {
        Area bounds = TriangleBounds(a, b, c);
        // The search widens by feather horizontally and looks from clearance above the lowest
        // vertex up to reach above the highest.
        var query = new Area(bounds.MinX - feather, bounds.MaxX + feather,
            bounds.MinY + clearance, bounds.MaxY + reach, bounds.MinZ - feather, bounds.MaxZ + feather);
        var region = ClassifyList(large, query, [a, b, c], skip);
        if (region == ShelterRegion.Covered) return region;
        (int minX, int maxX, int minZ, int maxZ) = CellRange(query);
        long queriedCells = (long)(maxX - minX + 1) * (maxZ - minZ + 1);
        // When the range dwarfs the stored cells, walking the dictionary is cheaper. A query 1200
        // units wide spans 101 by 101 = 10201 cells, but with 200 stored cells only those are
        // visited.
        if (queriedCells > cells.Count * 2L && queriedCells > MaxCellsPerItem)
        {
            foreach (var ((gridX, gridZ), obstructions) in cells)
                if (gridX >= minX && gridX <= maxX && gridZ >= minZ && gridZ <= maxZ)
                {
                    region = Max(region, ClassifyList(obstructions, query, [a, b, c], skip));
                    if (region == ShelterRegion.Covered) break;
                }
            return region;
        }
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                if (cells.TryGetValue((x, z), out var obstructions))
                    region = Max(region, ClassifyList(obstructions, query, [a, b, c], skip));
                if (region == ShelterRegion.Covered) return region;
            }
        return region;
    }

    private ShelterRegion ClassifyList(List<Obstruction> values, Area query, Vector3[] tri, int skip)
    {
        var region = ShelterRegion.Open;
        foreach (var item in values)
        {
            // Lists are sorted by descending MaxY, so once one top is below the band, all later
            // tops are too.
            if (item.Bounds.MaxY < query.MinY) break; // descending order prune
            if (item.Id == skip || !item.Bounds.Intersects(query)) continue;
            if (item.Collider is null)
            {
                // A triangle shelters only if all three vertices lie under it within the band;
                // partial overlap falls through to Boundary.
                if (IsAbove(item, tri[0]) && IsAbove(item, tri[1]) && IsAbove(item, tri[2]))
                    return ShelterRegion.Covered;
            }
            else if (item.ConvexBox && WithinFootprint(item.Bounds, tri[0]) &&
                WithinFootprint(item.Bounds, tri[1]) && WithinFootprint(item.Bounds, tri[2]) &&
                RayHits(item.Collider, tri[0]) && RayHits(item.Collider, tri[1]) && RayHits(item.Collider, tri[2]))
                return ShelterRegion.Covered;
            // Any obstruction that reaches the query box without covering marks the triangle as a
            // boundary.
            region = ShelterRegion.Boundary;
        }
        return region;
    }

    internal Exposure Sample(Vector3 point, Vector2 slope)
    {
        // Impacts are dense and often recur near the same place. Quantising
        // the position to 2 mm and the slope to 0.01 lets repeats hit the cache.
        var key = ((int)MathF.Round(point.x * 500f), (int)MathF.Round(point.y * 500f),
            (int)MathF.Round(point.z * 500f), (int)MathF.Round(slope.x * 100f),
            (int)MathF.Round(slope.y * 100f));
        // The cache is checked before the large list or any grid cell is searched.
        if (samples.TryGetValue(key, out var cached)) return cached;
        float best = feather;
        // best starts at feather and only shrinks as nearer shelter edges are found.
        bool blocked = SampleList(large, point, slope, ref best);
        if (!blocked)
        {
            (int minX, int maxX, int minZ, int maxZ) = CellRange(new Area(
                point.x - feather, point.x + feather, 0, 0, point.z - feather, point.z + feather));
            for (int x = minX; x <= maxX && !blocked; x++)
                for (int z = minZ; z <= maxZ && !blocked; z++)
                    if (cells.TryGetValue((x, z), out var values))
                        blocked = SampleList(values, point, slope, ref best);
        }
        // With feather 0.5 and best 0.25, normalized is 0.5 and depth is 0.5*0.5*(3-1) = 0.5. With
        // no nearer edge, best stays at feather and depth is 1.
        float normalized = feather > 0f ? Math.Clamp(best / feather, 0f, 1f) : 1f;
        var result = new Exposure(blocked,
            blocked ? 0f : normalized * normalized * (3f - 2f * normalized));
        // Past 160000 entries, new results are returned but not stored.
        if (samples.Count < 160000) samples.Add(key, result);
        return result;
    }

    private bool SampleList(List<Obstruction> list, Vector3 point, Vector2 slope,
        ref float distance)
    {
        foreach (var item in list)
        {
            // Relies on the descending MaxY order from SortColumns.
            if (item.Bounds.MaxY < point.y + clearance) break; // nothing later can cover
            if (item.Bounds.MinY > point.y + reach) continue;
            // The horizontal test widens by the current best distance, so it tightens as nearer
            // edges are found.
            if (point.x < item.Bounds.MinX - distance || point.x > item.Bounds.MaxX + distance ||
                point.z < item.Bounds.MinZ - distance || point.z > item.Bounds.MaxZ + distance)
                continue;
            if (item.Collider is not null)
            {
                if (CheckCollider(item, point, slope, ref distance)) return true;
            }
            else
            {
                if (IsAbove(item, point)) return true;
                if (distance > 0f)
                {
                    EdgeDistance(item.A, item.B, point, slope, ref distance);
                    EdgeDistance(item.B, item.C, point, slope, ref distance);
                    EdgeDistance(item.C, item.A, point, slope, ref distance);
                }
            }
        }
        return false;
    }

    private bool CheckCollider(Obstruction item, Vector3 point, Vector2 slope,
        ref float distance)
    {
        // A point is normally under the collider footprint, whose own
        // face is hit by the vertical ray. Check it before the probe cast
        // at the nearest point of the footprint.
        var projected = new Vector3(Math.Clamp(point.x, item.Bounds.MinX + 0.002f,
            item.Bounds.MaxX - 0.002f), point.y, Math.Clamp(point.z,
            item.Bounds.MinZ + 0.002f, item.Bounds.MaxZ - 0.002f));
        // An inset of 2 mm keeps the probe inside the footprint edges, where a vertical ray could
        // graze past.
        if (WithinFootprint(item.Bounds, point) && RayHits(item.Collider, point)) return true;
        float dx = projected.x - point.x, dz = projected.z - point.z;
        float distanceAtY = MathF.Sqrt(dx * dx + dz * dz);
        projected.y = UphillHeight(point.y, slope, dx, dz);
        // Probes closer than 2 mm are skipped; they come from points already inside the footprint
        // whose own ray missed.
        if (distanceAtY < distance && distanceAtY > 0.002f &&
            RayHits(item.Collider, projected)) distance = distanceAtY;
        return false;
    }

    private bool RayHits(Collider collider, Vector3 point)
    {
        // Destroyed, disabled or inactive colliders never shelter.
        if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
            return false;
        // Cast down from the top of the reach band, then up from the clearance height.
        var ray = new Ray(new Vector3(point.x, point.y + reach, point.z), Vector3.down);
        // Both rays span the band between clearance and reach. Casting from each end catches a
        // surface even when one ray starts inside the collider, which Collider.Raycast does not
        // report.
        if (collider.Raycast(ray, out _, reach - clearance)) return true;
        ray = new Ray(new Vector3(point.x, point.y + clearance, point.z), Vector3.up);
        return collider.Raycast(ray, out _, reach - clearance);
    }

    private bool IsAbove(Obstruction item, Vector3 point)
    {
        float x = point.x - item.A.x, z = point.z - item.A.z;
        // v and w are barycentric weights of B and C in the XZ plane. With the example triangle
        // from AddTriangle and point (0.25, y, 0.25), both are 0.25, so the point is inside.
        float v = (z * (item.C.x - item.A.x) - x * (item.C.z - item.A.z)) * item.InverseArea;
        float w = ((item.B.z - item.A.z) * x - (item.B.x - item.A.x) * z) * item.InverseArea;
        // The small tolerance keeps points on shared edges covered by at least one triangle.
        if (v < -0.00001f || w < -0.00001f || v + w > 1.00001f) return false;
        float surface = item.A.y + v * (item.B.y - item.A.y) + w * (item.C.y - item.A.y);
        // The surface height is interpolated at the point and must lie inside the band.
        return surface >= point.y + clearance && surface <= point.y + reach;
    }

    private void EdgeDistance(Vector3 a, Vector3 b, Vector3 point, Vector2 slope,
        ref float best)
    {
        float dx = b.x - a.x, dz = b.z - a.z;
        float divisor = dx * dx + dz * dz;
        if (divisor < 0.000001f) return;
        // amount is the point's clamped projection onto the edge. For an edge from (0,0) to (2,0)
        // and point (3,1), amount clamps to 1 and the closest point is (2,0), one unit away in X
        // and Z.
        float amount = Math.Clamp(((point.x - a.x) * dx + (point.z - a.z) * dz) / divisor, 0f, 1f);
        float surface = a.y + amount * (b.y - a.y);
        float closestX = a.x + dx * amount, closestZ = a.z + dz * amount;
        float distanceX = closestX - point.x, distanceZ = closestZ - point.z;
        // An edge counts only if its height at the closest point sits inside the band, measured
        // from ground raised by the uphill slope.
        if (surface < UphillHeight(point.y, slope, distanceX, distanceZ) + clearance || surface > point.y + reach) return;
        best = Math.Min(best, MathF.Sqrt(distanceX * distanceX + distanceZ * distanceZ));
    }

    /// <summary>
    /// Only a rise toward the offset is added. A slope x of 0.5 and dx of 0.4 add 0.2, while a
    /// downhill offset adds nothing.
    /// </summary>
    private static float UphillHeight(float y, Vector2 slope, float dx, float dz) =>
        y + Math.Max(0f, slope.x * dx + slope.y * dz);

    private static bool WithinFootprint(Area bounds, Vector3 point) =>
        point.x >= bounds.MinX && point.x <= bounds.MaxX &&
        point.z >= bounds.MinZ && point.z <= bounds.MaxZ;

    private static ShelterRegion Max(ShelterRegion left, ShelterRegion right) =>
        left >= right ? left : right;

    private static Area TriangleBounds(Vector3 a, Vector3 b, Vector3 c) =>
        new(Math.Min(a.x, Math.Min(b.x, c.x)), Math.Max(a.x, Math.Max(b.x, c.x)),
            Math.Min(a.y, Math.Min(b.y, c.y)), Math.Max(a.y, Math.Max(b.y, c.y)),
            Math.Min(a.z, Math.Min(b.z, c.z)), Math.Max(a.z, Math.Max(b.z, c.z)));
    private static (int X0, int X1, int Z0, int Z1) CellRange(Area bounds) =>
        ((int)MathF.Floor(bounds.MinX / CellSize), (int)MathF.Floor(bounds.MaxX / CellSize),
         (int)MathF.Floor(bounds.MinZ / CellSize), (int)MathF.Floor(bounds.MaxZ / CellSize));

    private readonly record struct Area(float MinX, float MaxX, float MinY, float MaxY,
        float MinZ, float MaxZ)
    {
        /// <summary>
        /// The comparisons are inclusive, so boxes that only touch still intersect.
        /// </summary>
        internal bool Intersects(Area other) =>
            MinX <= other.MaxX && MaxX >= other.MinX && MinY <= other.MaxY &&
            MaxY >= other.MinY && MinZ <= other.MaxZ && MaxZ >= other.MinZ;
    }
    /// <summary>
    /// Triangle items use A, B, C and InverseArea with a null Collider; collider items use only
    /// Bounds, Collider and ConvexBox.
    /// </summary>
    private sealed record Obstruction(Area Bounds, int Id, Vector3 A, Vector3 B, Vector3 C,
        float InverseArea, Collider Collider, bool ConvexBox);
}

/// <summary>Whether a sampled point is covered, and the snow depth factor near shelter edges.</summary>
internal readonly record struct Exposure(bool Covered, float Depth);

/// <summary>Ordered by how much cover is found, so the larger value wins; Covered ends a search.</summary>
internal enum ShelterRegion { Open, Boundary, Covered }
