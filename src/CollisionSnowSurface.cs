/*
 * Builds snow triangles on top of a collider from its collision shape alone, by casting rays
 * straight down in a grid against that single collider. AddMissing first records padded bounds of
 * shapes lacking meshes in a 12 m grid of cells, with very wide boxes in a separate list.
 * Reconstruct then keeps only triangles whose centre lies inside a recorded box overlapping the
 * collider, or inside the collider's own padded box when colliderOnly is set. Hits are sampled one
 * row at a time, and each pair of neighbouring rows is stitched into two triangles per grid
 * square, skipping any triangle that straddles different surfaces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneWinter;

// Triangulates the top height field of a collider directly from its
// collision shape, as a fallback for props whose meshes are not available.
internal sealed class CollisionSnowSurface
{
    private const float Spacing = .5f;
    private const float HorizontalPadding = .12f;
    private const float VerticalPadding = .18f;
    /// <summary>
    /// Target sample count per collider; Reconstruct widens Spacing so that width × depth /
    /// spacing² stays near it.
    /// </summary>
    private const int SamplesPerCollider = 16384;
    private const float CellSize = 12f;

    private readonly record struct Hit(bool Valid, Vector3 Point, Vector3 Normal);
    internal readonly record struct Triangle(bool Valid, Vector3 A, Vector3 B, Vector3 C);

    private readonly Dictionary<(int x, int z), List<Bounds>> regions = [];
    private readonly List<Bounds> large = [];

    /// <summary>
    /// Becomes true with the first AddMissing call, since nothing here removes entries.
    /// </summary>
    internal bool HasMissingMeshes => regions.Count != 0 || large.Count != 0;

    internal void AddMissing(Bounds bounds)
    {
        // The box grows by .12 m sideways and .18 m vertically on each side before it is stored.
        bounds.Expand(new Vector3(HorizontalPadding, VerticalPadding, HorizontalPadding) * 2);
        (int minX, int maxX, int minZ, int maxZ) = Cells(bounds);
        // Shapes spanning many cells are kept in a separate list.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > 64)
        {
            // A box spanning 0 to 100 m in x and z covers cells 0 to 8 on each axis, 81 cells, so
            // it goes here instead of into 81 cell lists.
            large.Add(bounds);
            return;
        }
        for (int x = minX; x <= maxX; x++)
            for (int z = minZ; z <= maxZ; z++)
            {
                if (!regions.TryGetValue((x, z), out List<Bounds> cell))
                    regions.Add((x, z), cell = []);
                // A box is added to every cell it touches, so one box can sit in several lists.
                cell.Add(bounds);
            }
    }

    private List<Bounds> OverlappingRegions(Bounds bounds)
    {
        List<Bounds> result = [];
        foreach (Bounds region in large)
            if (region.Intersects(bounds)) result.Add(region);

        // seen drops those repeats; the large list needs no such check because its boxes are never
        // stored in cells.
        HashSet<Bounds> seen = [];
        void AddIntersecting(List<Bounds> cell)
        {
            foreach (Bounds region in cell)
                if (region.Intersects(bounds) && seen.Add(region)) result.Add(region);
        }

        (int minX, int maxX, int minZ, int maxZ) = Cells(bounds);
        // When the query covers more cells than twice the number of occupied cells, walking the
        // dictionary costs less than probing each cell.
        if ((long)(maxX - minX + 1) * (maxZ - minZ + 1) > regions.Count * 2L)
        {
            foreach (var ((x, z), cell) in regions)
                if (x >= minX && x <= maxX && z >= minZ && z <= maxZ)
                    AddIntersecting(cell);
        }
        else
        {
            for (int x = minX; x <= maxX; x++)
                for (int z = minZ; z <= maxZ; z++)
                    if (regions.TryGetValue((x, z), out List<Bounds> cell))
                        AddIntersecting(cell);
        }
        return result;
    }

    private static Hit Check(Collider collider, float x, float z, float top,
                             float length, float minUp)
    {
        Ray ray = new(new Vector3(x, top, z), Vector3.down);
        // Collider.Raycast tests only this collider; a miss, a destroyed collider or a normal.y at
        // or below minUp gives an invalid default Hit.
        return collider && collider.Raycast(ray, out RaycastHit hit, length) && hit.normal.y > minUp
            ? new Hit(true, hit.point, hit.normal) : default;
    }

    private static Triangle MakeTriangle(Hit a, Hit b, Hit c, List<Bounds> regions)
    {
        // Never bridge different surfaces; a normal or height jump leaves a
        // gap instead.
        if (!a.Valid || !b.Valid || !c.Valid || !SameSurface(a, b) || !SameSurface(b, c) || !SameSurface(c, a))
            return default;

        // The centroid test drops triangles that lie outside every recorded box.
        Vector3 center = (a.Point + b.Point + c.Point) / 3f;
        foreach (Bounds region in regions)
            if (region.Contains(center)) return new Triangle(true, a.Point, b.Point, c.Point);
        return default;
    }

    private static bool SameSurface(Hit a, Hit b)
    {
        Vector3 step = b.Point - a.Point;
        // Two hits match when their normals are under about 37 degrees apart (dot above .8) and
        // the step between them leaves each hit's plane by under .085 m.
        return Vector3.Dot(a.Normal, b.Normal) > .8f &&
               Math.Abs(Vector3.Dot(a.Normal, step)) < .085f &&
               Math.Abs(Vector3.Dot(b.Normal, step)) < .085f;
    }

    private static (int minX, int maxX, int minZ, int maxZ) Cells(Bounds bounds)
    {
        Vector3 min = bounds.min, max = bounds.max;
        // Floor division keeps negative coordinates in the right cell: x = -5 gives cell -1, and x
        // = 30 gives cell 2.
        return (Mathf.FloorToInt(min.x / CellSize), Mathf.FloorToInt(max.x / CellSize),
                Mathf.FloorToInt(min.z / CellSize), Mathf.FloorToInt(max.z / CellSize));
    }

    // Must be consumed immediately: the rows are a lazy sliding window.
    internal IEnumerable<Triangle> Reconstruct(Collider collider, float minUp, Vector3? focus,
                                               bool colliderOnly = false)
    {
        Bounds bounds = collider.bounds, padded = bounds;
        // The collider's own box is padded as a missing mesh's is, so hits on its top stay inside it.
        padded.Expand(new Vector3(HorizontalPadding, VerticalPadding, HorizontalPadding) * 2);
        // Sources come from the unpadded bounds, and their union is then clipped to the collider's
        // box.
        List<Bounds> sources = colliderOnly ? new() { padded } : OverlappingRegions(bounds);
        if (sources.Count == 0) yield break;
        Bounds regionBounds = sources[0];
        for (int i = 1; i < sources.Count; i++) regionBounds.Encapsulate(sources[i]);
        Vector3 min = Vector3.Max(regionBounds.min, bounds.min);
        Vector3 max = Vector3.Min(regionBounds.max, bounds.max);

        // Limit the sampled area to a box around the focus point.
        if (focus is Vector3 p)
        {
            // Sampling is limited to 105 m on each side of the focus in x and z.
            min.x = Math.Max(min.x, p.x - 105f);
            min.z = Math.Max(min.z, p.z - 105f);
            max.x = Math.Min(max.x, p.x + 105f);
            max.z = Math.Min(max.z, p.z + 105f);
        }
        float width = max.x - min.x;
        float depth = max.z - min.z;
        // An area under .08 m wide or deep, or with no vertical overlap, yields nothing.
        if (width < .08f || depth < .08f || max.y < min.y)
            yield break;

        // Widen the spacing on large shapes so the sample count per collider
        // stays bounded.
        float actualSpacing = Math.Max(Spacing, MathF.Sqrt(width * depth / SamplesPerCollider));
        int columns = Math.Clamp((int)MathF.Ceiling(width / actualSpacing), 1, 192);
        int rows = Math.Clamp((int)MathF.Ceiling(depth / actualSpacing), 1, 192);
        // The two row arrays swap after each row, so a row's hits are overwritten two rows later.
        Hit[] previous = new Hit[columns + 1], current = new Hit[columns + 1];
        // Rays start .15 m above the collider top and reach .1 m below the sampled minimum y.
        float top = bounds.max.y + .15f;
        float length = top - min.y + .1f;
        for (int row = 0; row <= rows; row++)
        {
            // Sample positions are inset .004 m from each edge of the sampled area.
            float z = Mathf.Lerp(min.z + .004f, max.z - .004f, row / (float)rows);
            for (int column = 0; column <= columns; column++)
            {
                float x = Mathf.Lerp(min.x + .004f, max.x - .004f, column / (float)columns);
                current[column] = Check(collider, x, z, top, length, minUp);
                // Each grid square between the previous row and this one is split along the
                // diagonal from current[column - 1] to previous[column].
                if (column > 0 && row > 0)
                {
                    Triangle first = MakeTriangle(previous[column - 1], current[column - 1],
                                                 previous[column], sources);
                    if (first.Valid) yield return first;
                    Triangle second = MakeTriangle(previous[column], current[column - 1],
                                                   current[column], sources);
                    if (second.Valid) yield return second;
                }
            }
            (previous, current) = (current, previous);
        }
    }
}
