/*
 * Turns a terrain patch, stored as a flat triangle list with one normal per triangle, into a snow
 * surface that shows recent footprints. Stamp tests a world-space contact against the patch. When
 * an upward-facing triangle lies under the contact, it records a Print in patch-local space, and
 * only the newest sixteen are kept. Rebuild replays every kept print against the source arrays,
 * which it never writes. It subdivides triangles near prints, presses and tints their corners,
 * then swaps a new mesh into the filter and destroys the old one. Reset only empties the list, so
 * the visible mesh changes on the next Rebuild.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BoneWinter;

internal sealed class SnowImpressionPatch
{
    const int MaxPrints = 16;
    /// <summary>
    /// Output stays under the 65,535 vertices that the default 16-bit index format can address.
    /// </summary>
    const int MaxVertices = 60000;

    readonly MeshFilter filter;
    readonly Vector3 origin;
    /// <summary>
    /// Three consecutive entries form one triangle; normals are read only at each triangle's first
    /// index, and colors only for their alpha, which acts as per-vertex snow coverage.
    /// </summary>
    readonly Vector3[] vertices;
    readonly Vector3[] normals;
    readonly Color32[] colors;
    Mesh mesh;
    readonly Bounds bounds;
    readonly System.Collections.Generic.List<Print> prints = new();

    internal SnowImpressionPatch(MeshFilter filter, Mesh mesh, Vector3 origin,
        Vector3[] vertices, Vector3[] normals, Color32[] colors)
    {
        this.filter = filter;
        this.mesh = mesh;
        this.origin = origin;
        this.vertices = vertices;
        this.normals = normals;
        this.colors = colors;
        bounds = new(mesh.bounds.center + origin, mesh.bounds.size);
    }

    // Depth covers the ground contact while thickness gives carved snow a plausible side wall.
    internal bool Stamp(Vector3 contact, Vector3 forward, float depth,
        float thickness, float length, float width)
    {
        // Expand grows the total size, so each side moves out by reach horizontally and by
        // thickness plus 0.1 vertically; with length 0.3 and width 0.12, every horizontal side
        // gains 0.3.
        var expanded = bounds;
        float reach = Math.Max(length, width);
        expanded.Expand(new Vector3(reach * 2f, thickness * 2f + 0.2f, reach * 2f));
        if (!filter || !expanded.Contains(contact)) return false;

        // Stored in patch-local space to match the vertex arrays, keeping only the horizontal part
        // of forward as its heading.
        var print = new Print(contact - origin, new(forward.x, forward.z),
            depth, thickness, length, width);
        for (int i = 0; i < vertices.Length; i += 3)
        {
            if (normals[i].y < 0.09f) continue;
            if (OnSurface(print, vertices[i], vertices[i + 1], vertices[i + 2]))
            {
                Remember(print);
                return true;
            }
        }

        // Fall back to the print thickness for sloped or coarsely tiled terrain surfaces.
        for (int i = 0; i < vertices.Length; i += 3)
        {
            if (normals[i].y < 0.09f) continue;
            if (!Near(print, vertices[i], vertices[i + 1], vertices[i + 2])) continue;
            // Extends the triangle's plane from its centroid to the print center, so a flat
            // triangle simply gives the centroid height; the surface is accepted from 0.025 below
            // the contact up to thickness plus 0.035 above it.
            var centroid = (vertices[i] + vertices[i + 1] + vertices[i + 2]) / 3f;
            float surface = centroid.y - (normals[i].x * (print.Center.x - centroid.x) +
                normals[i].z * (print.Center.z - centroid.z)) / normals[i].y;
            if (surface < print.Center.y - 0.025f ||
                surface > print.Center.y + thickness + 0.035f) continue;
            Remember(print);
            return true;
        }
        return false;
    }

    // The limit avoids growing an unbounded mesh as walking continues.
    void Remember(Print mark)
    {
        // Oldest-first eviction: a seventeenth print pushes out the first.
        if (prints.Count == MaxPrints) prints.RemoveAt(0);
        prints.Add(mark);
    }

    internal bool Reset()
    {
        if (prints.Count == 0) return false;
        prints.Clear();
        return true;
    }

    // The recent print list keeps the Il2Cpp mesh bounded while still replaying every recent impression.
    internal void Rebuild()
    {
        if (!filter) return;
        var points = new System.Collections.Generic.List<Vector3>(vertices.Length);
        var pointNormals = new System.Collections.Generic.List<Vector3>(vertices.Length);
        var tints = new System.Collections.Generic.List<Color32>(vertices.Length);
        var relevant = new System.Collections.Generic.List<Print>(MaxPrints);

        // Splits one triangle into four through its edge midpoints until every horizontal edge
        // fits the resolution, then presses the corners and appends them to the lists above.
        void Subdivide(Vertex a, Vertex b, Vertex c, Vector3 fallback, int level)
        {
            if (points.Count > MaxVertices) return;
            bool affected = false;
            foreach (var print in relevant)
                if (Near(print, a.Point, b.Point, c.Point)) { affected = true; break; }
            float resolution = 0.055f;
            // Larger prints allow coarser pieces: a reach of 1 sets the resolution to 0.1, while a
            // reach of 0.3 gives 0.03 and leaves the 0.055 floor in place.
            foreach (var print in relevant) resolution = Math.Max(resolution, print.Reach / 10f);
            float maximumSquared = resolution * resolution;

            // Midpoint subdivision spends a bounded amount of mesh memory only where a recent
            // print is near the triangle.
            if (affected && level < 10 &&
                Math.Max(PlanarLengthSquared(a.Point, b.Point),
                    Math.Max(PlanarLengthSquared(b.Point, c.Point),
                        PlanarLengthSquared(c.Point, a.Point))) > maximumSquared)
            {
                // Ten levels allow up to 4^10 pieces per source triangle, though the vertex cap
                // stops the work much sooner.
                var ab = Mid(a, b); var bc = Mid(b, c); var ca = Mid(c, a);
                Subdivide(a, ab, ca, fallback, level + 1);
                Subdivide(ab, b, bc, fallback, level + 1);
                Subdivide(ca, bc, c, fallback, level + 1);
                Subdivide(ab, bc, ca, fallback, level + 1);
                return;
            }

            // Passing null leaves unaffected corners at their height with a full red tint.
            var first = Press(a, affected ? relevant : null);
            var second = Press(b, affected ? relevant : null);
            var third = Press(c, affected ? relevant : null);
            // Rebuild the normal from the pressed triangle when a print is nearby so that the
            // pressed surface is lit by its own slope.
            var normal = affected
                ? Vector3.Cross(second.Point - first.Point, third.Point - first.Point).normalized
                : fallback;
            if (normal.sqrMagnitude < 0.1f) normal = fallback;

            points.Add(first.Point); points.Add(second.Point); points.Add(third.Point);
            pointNormals.Add(normal); pointNormals.Add(normal); pointNormals.Add(normal);
            tints.Add(first.Tint); tints.Add(second.Tint); tints.Add(third.Tint);
        }

        // Each rebuild starts from the original arrays, so repeated rebuilds never deepen a print.
        for (int i = 0; i < vertices.Length; i += 3)
        {
            var a = new Vertex(vertices[i], colors[i].a);
            var b = new Vertex(vertices[i + 1], colors[i + 1].a);
            var c = new Vertex(vertices[i + 2], colors[i + 2].a);
            var normal = normals[i];
            relevant.Clear();
            if (normal.y >= 0.09f)
                foreach (var print in prints)
                    if (Near(print, a.Point, b.Point, c.Point)) relevant.Add(print);
            Subdivide(a, b, c, normal, 0);
            // Once the cap is passed, the method returns before building anything, and the current
            // mesh stays in place.
            if (points.Count > MaxVertices) return;
        }

        var replacement = MakeMesh(points.ToArray(), pointNormals.ToArray(), tints.ToArray());
        // The new mesh is assigned before the old one is destroyed, and the field then owns the
        // replacement.
        filter.sharedMesh = replacement;
        UnityEngine.Object.Destroy(mesh);
        mesh = replacement;
    }

    internal static Mesh MakeMesh(Vector3[] points, Vector3[] normals, Color32[] colors)
    {
        var replacement = new Mesh { name = "BoneWinter overlay mesh" };
        replacement.vertices = points;
        replacement.normals = normals;
        replacement.colors32 = colors;
        var triangles = new int[points.Length];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = i;
        replacement.triangles = triangles;
        // Passing true frees the CPU-side copy, making the mesh unreadable from script, which is
        // why the patch keeps its own source arrays.
        replacement.UploadMeshData(true);
        return replacement;
    }

    internal void Destroy()
    {
        if (mesh) UnityEngine.Object.Destroy(mesh);
    }

    // Pressure is capped by the print depth and scaled by the vertex's snow coverage.
    static (Vector3 Point, Color32 Tint) Press(
        Vertex vertex, System.Collections.Generic.List<Print> relevant)
    {
        var point = vertex.Point;
        float press = 0f;
        float cut = 0f;
        if (relevant is not null)
        {
            foreach (var print in relevant)
            {
                if (point.y < print.Center.y - 0.04f ||
                    point.y > print.Center.y + print.Thickness + 0.12f) continue;
                float localX = point.x - print.Center.x;
                float localZ = point.z - print.Center.z;
                // Projects the offset onto the heading and its perpendicular, scaled by length and
                // width, so the print is an ellipse with normalized equal to 1 at its rim.
                float alongBoot = (print.Forward.x * localX + print.Forward.y * localZ) /
                    print.Length;
                float acrossBoot = (print.Forward.y * localX - print.Forward.x * localZ) /
                    print.Width;
                float normalized = alongBoot * alongBoot + acrossBoot * acrossBoot;
                // Full strength inside normalized 0.583, fading to zero at the rim; at 0.8 feather
                // is 0.48, and the smoothstep turns that into about 0.47.
                float feather = Math.Clamp((1f - normalized) * 2.4f, 0f, 1f);
                float smooth = feather * feather * (3f - 2f * feather);
                float coverage = vertex.Coverage / 255f;
                float displacement = coverage * print.Thickness * 0.7f;
                // Full coverage with thickness 0.1 gives displacement 0.07, so a depth of 0.05
                // sinks the center 0.05; overlapping prints take the deepest press, not the sum.
                press = Math.Max(press, smooth * Math.Min(displacement, print.Depth));
                cut = Math.Max(cut, smooth);
            }
        }
        point.y -= press;
        return (point, new((byte)(255f * (1f - cut)), 255, 255, (byte)vertex.Coverage));
    }

    readonly record struct Print(Vector3 Center, Vector2 Forward, float Depth,
        float Thickness, float Length, float Width)
    {
        internal float Reach => Math.Max(Length, Width);
    }
    readonly record struct Vertex(Vector3 Point, float Coverage);

    static Vertex Mid(Vertex a, Vertex b) =>
        new((a.Point + b.Point) * 0.5f, (a.Coverage + b.Coverage) * 0.5f);

    /// <summary>
    /// Box test: the center must lie within reach of the triangle's horizontal extent, and between
    /// thickness plus 0.12 below its lowest corner and 0.04 above its highest.
    /// </summary>
    static bool Near(Print mark, Vector3 a, Vector3 b, Vector3 c)
    {
        var center = mark.Center;
        float reach = mark.Reach;
        return center.x >= Math.Min(a.x, Math.Min(b.x, c.x)) - reach &&
            center.x <= Math.Max(a.x, Math.Max(b.x, c.x)) + reach &&
            center.z >= Math.Min(a.z, Math.Min(b.z, c.z)) - reach &&
            center.z <= Math.Max(a.z, Math.Max(b.z, c.z)) + reach &&
            center.y >= Math.Min(a.y, Math.Min(b.y, c.y)) - mark.Thickness - 0.12f &&
            center.y <= Math.Max(a.y, Math.Max(b.y, c.y)) + 0.04f;
    }

    // Barycentric containment decides whether the triangle passes under the print's tread.
    static bool OnSurface(Print mark, Vector3 a, Vector3 b, Vector3 c)
    {
        if (!Near(mark, a, b, c)) return false;
        var side1 = b - a;
        var side2 = c - a;
        var offset = mark.Center - a;
        // Solves barycentric weights in the horizontal plane; a near-zero determinant means the
        // triangle is edge-on from above.
        float denominator = side1.x * side2.z - side1.z * side2.x;
        if (Math.Abs(denominator) < 0.000001f) return false;
        float first = (offset.x * side2.z - offset.z * side2.x) / denominator;
        float second = (side1.x * offset.z - side1.z * offset.x) / denominator;
        if (first < 0f || second < 0f || first + second > 1f) return false;
        float surface = a.y + side1.y * first + side2.y * second;
        return surface >= mark.Center.y - 0.03f &&
            surface <= mark.Center.y + mark.Thickness + 0.08f;
    }

    static float PlanarLengthSquared(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x;
        float z = a.z - b.z;
        return x * x + z * z;
    }
}
