/*
 * Builds a snow overlay over the loaded scene's static environment as an iterator that Update
 * advances within a per-frame millisecond budget, and afterwards lets contact stamps press
 * impressions into the published pieces. Build gathers upward-facing triangles from visible mesh
 * renderers (CPU copies or GPU readbacks), terrain heightmaps and, when meshes are unavailable or
 * no mesh surface lies near the focus, reconstructed collider triangles. Each triangle also feeds
 * an optional shelter model and an edge map whose unpaired edges become skirts or tapered drop
 * edges. BuildSheltered then emits top faces and skirts into 24 m chunks, which Publish turns into
 * child objects of one root, each tracked as a SnowImpressionPatch. Generate starts a build, Clear
 * destroys everything and cancels pending readbacks, and once building ends Update rebuilds at
 * most one dirtied patch per call.
 */
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Player = BoneLib.Player;
using System.Diagnostics;
namespace BoneWinter;
sealed class SnowCoverage(MelonLoader.MelonLogger.Instance log)
{
    /// <summary>
    /// A chunk is published early once another triangle would push it past 12000 vertices;
    /// ChunkSize is the world grid cell edge, EdgeWidth the width of the band over which snow thins
    /// to zero at a drop edge, and frame is restarted at each Update so OutOfTime measures only the
    /// current call.
    /// </summary>
    const int MaxChunkVertices = 12000; const float ChunkSize = 24, EdgeWidth = 0.16f; readonly Stopwatch frame = new();
    /// <summary>
    /// meshes holds every published patch; dirty and queued together form a FIFO of patches
    /// awaiting rebuild in which a patch appears at most once, and pressed lists patches holding
    /// impressions so ClearImpressions can reset them.
    /// </summary>
    readonly List<SnowImpressionPatch> meshes = []; readonly Queue<SnowImpressionPatch> dirty = new(); readonly HashSet<SnowImpressionPatch> queued = [], pressed = [];
    /// <summary>
    /// In-flight GPU readback requests keyed by mesh instance id, kept here so CancelReadbacks can
    /// cancel them if the build stops.
    /// </summary>
    readonly Dictionary<int, GpuMeshReadback> readbacks = [];
    /// <summary>
    /// minUp is the cosine of the configured slope angle plus a tiny epsilon; a triangle gets top
    /// snow only when its unit normal's y exceeds it, so with Angle 60 the normal's y must be above
    /// about 0.500001.
    /// </summary>
    GameObject? root; IEnumerator? generation; CoverageOptions options; Material? material; float minUp; const int MaxCollisionTriangles = 100000;
    /// <summary>
    /// Counters reported in the final log message; skippedMeshes and usedFallback also drive
    /// NeedsNewFallbackRegion.
    /// </summary>
    int triangleCount, skippedMeshes, failedMeshes; bool usedFallback;
    /// <summary>
    /// Drop edges of the surface currently being emitted, at most one per side of the triangle.
    /// </summary>
    readonly List<TaperSide> taper = new(3);

    /// <summary>
    /// Any previous coverage is cleared first, and a missing material leaves nothing to generate.
    /// The build starts only on the next Update; without a player position the world origin is used
    /// for distance ordering and no collision focus is passed.
    /// </summary>
    internal void Generate(Material snow, CoverageOptions settings, Vector3? playerPosition)
    { Clear(); if (!snow) return; material = snow; options = settings; minUp = Mathf.Cos(settings.Angle * Mathf.Deg2Rad) + 1E-06f;
      root = new GameObject("BoneWinter snow coverage"); generation = Build(playerPosition ?? Vector3.zero, playerPosition); }
    /// <summary>
    /// While a build runs, each call performs one MoveNext and nothing is rebuilt; after it ends,
    /// one queued patch is rebuilt per call.
    /// </summary>
    internal void Update()
    { if (generation is null) { if (dirty.TryDequeue(out var patch)) { queued.Remove(patch); patch.Rebuild(); } return; }
      // An exception from the build is logged and wipes all partial coverage so no half-built root
      // remains.
      frame.Restart(); try { if (!generation.MoveNext()) generation = null; } catch (Exception e) { log.Error($"Snow generation stopped: {e}"); Clear(); } }
    internal void Clear()
    { (generation as IDisposable)?.Dispose(); generation = null; CancelReadbacks();
      // The root is deactivated before Destroy because Unity destroys objects only at the end of
      // the frame, which would leave the overlay visible for the rest of it.
      if (root) { root.SetActive(false); Object.Destroy(root); } foreach (SnowImpressionPatch patch in meshes) patch.Destroy(); root = null; meshes.Clear(); dirty.Clear(); queued.Clear(); pressed.Clear(); }
    internal bool ReadyForContacts => generation is null && root && meshes.Count > 0;
    /// <summary>
    /// True after a finished build that skipped unreadable meshes or drew on collider triangles,
    /// which signals the coverage depends on where the build was focused.
    /// </summary>
    internal bool NeedsNewFallbackRegion => generation is null && root && (skippedMeshes > 0 || usedFallback);
    /// <summary>
    /// Uses a default footprint of length 0.158 and width 0.092.
    /// </summary>
    internal bool Stamp(Vector3 contact, Vector3 forward, float depth) => StampContact(contact, forward, depth, .158f, .092f);
    /// <summary>
    /// Stamps are refused while building, for non-positive depth, or when more than 12 patches
    /// already wait for rebuild, since Update rebuilds only one per call. Every patch that accepts
    /// the stamp is marked pressed and queued, and the result tells whether any patch accepted it.
    /// </summary>
    internal bool StampContact(Vector3 contact, Vector3 forward, float depth, float length, float width)
    { if (!ReadyForContacts || depth <= 0 || dirty.Count > 12) return false; bool any = false;
      foreach (SnowImpressionPatch patch in meshes) { if (!patch.Stamp(contact, forward, depth, options.Thickness, length, width)) continue; any = true; pressed.Add(patch); Queue(patch); }
      return any; }
    /// <summary>
    /// Only patches whose Reset reports a change are queued for rebuild; the pressed set is emptied
    /// regardless.
    /// </summary>
    internal void ClearImpressions() { foreach (SnowImpressionPatch patch in pressed) if (patch.Reset()) Queue(patch); pressed.Clear(); }
    void Queue(SnowImpressionPatch patch) { if (queued.Add(patch)) dirty.Enqueue(patch); }

    /// <summary>
    /// FrameBudget is in milliseconds of work per Update call.
    /// </summary>
    bool OutOfTime => frame.Elapsed.TotalMilliseconds >= options.FrameBudget;
    void CancelReadbacks() { foreach (GpuMeshReadback read in readbacks.Values) read.Cancel(); readbacks.Clear(); }
    /// <summary>
    /// All working collections are locals, so a Clear that disposes the iterator mid-build drops
    /// them with it. Yields of null only hand control back to Update; the phases are LOD filtering,
    /// renderer collection, mesh triangle collection, terrain, collider fallback, edge
    /// classification, emission and final publishing.
    /// </summary>
    IEnumerator Build(Vector3 origin, Vector3? collisionFocus)
    {
        triangleCount = skippedMeshes = failedMeshes = 0; usedFallback = false; taper.Clear();
        Dictionary<Vector3Int, SnowChunk> chunks = [];
        // shelter and borders stay null when their options are off, and later steps test for that.
        SnowShelter shelter = options.PreventShelteredSnow ? new(options.Clearance, options.RoofRange, options.Feather) : null!;
        List<Surface> surfaces = [];
        Dictionary<EdgeKey, Edge> edges = [];
        List<Edge> borders = options.EdgeSkirts ? [] : null!;
        CollisionSnowSurface collisionFallback = new();
        HashSet<int> noSnow = [];
        foreach (LODGroup group in Object.FindObjectsOfType<LODGroup>())
        {
            if (!group) continue;
            Il2CppReferenceArray<LOD> lods = group.GetLODs();
            HashSet<int> draws = [];
            for (int index = 0; index < lods.Length; index++)
                foreach (Renderer renderer in lods[index].renderers) if (renderer) { int id = renderer.GetInstanceID(); if (index == 0) draws.Add(id); else if (!draws.Contains(id)) noSnow.Add(id); }
            if (OutOfTime) yield return null;
        }
        Dictionary<BatchKey, StaticBatch> batches = [];
        List<(MeshFilter, MeshRenderer, StaticBatch? Batch, float Distance)> candidates = [];
        // Geometry under either hand's held object is excluded from coverage.
        GameObject? heldLeft = Player.GetObjectInHand(Player.LeftHand), heldRight = Player.GetObjectInHand(Player.RightHand);
        // Inactive objects are included so every member of a static batch, eligible or not, is
        // registered with its batch; eligibility itself still requires an active, enabled
        // renderer.
        foreach (MeshFilter filter in Object.FindObjectsOfType<MeshFilter>(true))
        {
            if (!filter) { if (OutOfTime) yield return null; continue; } MeshRenderer renderer = filter.GetComponent<MeshRenderer>(); if (!renderer) { if (OutOfTime) yield return null; continue; }
            bool eligible = filter.gameObject.activeInHierarchy && renderer.enabled && !renderer.forceRenderingOff && !noSnow.Contains(renderer.GetInstanceID()) && IsEnvironment(filter, heldLeft, heldRight);
            StaticBatch? owner = null;
            // Statically batched renderers share one combined mesh, so they are grouped by
            // combined mesh, batch root and scene; the group is later processed once using the
            // root's matrix.
            Mesh? combined = renderer.isPartOfStaticBatch ? filter.sharedMesh : null; if (combined)
            {
                Transform? root = renderer.staticBatchRootTransform;
                var key = new BatchKey(combined.GetInstanceID(), root ? root.GetInstanceID() : 0, filter.gameObject.scene.handle);
                if (!batches.TryGetValue(key, out owner)) batches.Add(key, owner = new(root));
                owner.Add(renderer, eligible);
            }
            // The sort key is the squared distance from the origin to the renderer bounds, so
            // nearest geometry is collected first.
            if (eligible) candidates.Add((filter, renderer, owner, renderer.bounds.SqrDistance(origin)));
            if (OutOfTime) yield return null;
        }
        candidates.Sort((left, right) => left.Distance.CompareTo(right.Distance));
        // Decoded meshes are cached by instance id so repeated instances reuse one read; ids in
        // rejected count as skipped and pass their bounds to the collision fallback.
        Dictionary<int, MeshSource> readCache = [];
        HashSet<int> rejected = [];
        bool gpuSupported = SystemInfo.supportsAsyncGPUReadback; int recovered = 0; long cachedBytes = 0;
        for (int candidate = 0; candidate < candidates.Count; candidate++)
        {
            var (filter, renderer, batch, _) = candidates[candidate];
            // Rechecked because objects can be destroyed or disabled across the yields since
            // collection.
            if (!filter || !filter.gameObject.activeInHierarchy || !renderer || !renderer.enabled) continue;
            // Only the first, nearest, candidate of a batch processes the shared combined mesh.
            if (batch is not null && batch.Processed) continue; if (batch is not null) batch.Processed = true;
            Mesh mesh = filter.sharedMesh; if (!mesh) continue;
            int id = mesh.GetInstanceID(); if (rejected.Contains(id)) { skippedMeshes++; AddMissingBounds(collisionFallback, renderer, batch); continue; }
            if (!readCache.TryGetValue(id, out MeshSource? source))
            {
                if (mesh.isReadable)
                {
                    try { source = new(mesh); }
                    catch (Exception error) { FailMesh(mesh, error); rejected.Add(id); }
                }
                else if (gpuSupported)
                {
                    // Forty-eight candidates per pass keeps decompression overlapped without allocating a
                    // result for every Flowerfield pod; six requests remain the GPU-memory ceiling.
                    for (int look = candidate; look < Math.Min(candidates.Count, candidate + 48); look++)
                    {
                        if (look > candidate && readbacks.Count >= 6) break; // Keep GPU copies bounded on dense maps.
                        MeshFilter sourceFilter = candidates[look].Item1; Mesh? sourceMesh = sourceFilter ? sourceFilter.sharedMesh : null;
                        if (sourceMesh && !sourceMesh.isReadable)
                        {
                            // The look-ahead starts at the current candidate, so its own request
                            // is made even when six are already pending.
                            int sourceId = sourceMesh.GetInstanceID(); if (readbacks.ContainsKey(sourceId) || rejected.Contains(sourceId) || readCache.ContainsKey(sourceId)) continue;
                            try
                            {
                                GpuMeshReadback request = new(sourceMesh);
                                readbacks.Add(sourceId, request);
                            }
                            catch (Exception error) { rejected.Add(sourceId); FailMesh(sourceMesh, error); }
                        }
                    }
                    // A pending request for this mesh is awaited for up to two seconds of real
                    // time; while waiting it is put back into readbacks so a Clear during the wait
                    // still cancels it.
                    if (readbacks.Remove(id, out GpuMeshReadback readback))
                    {
                        float deadline = Time.realtimeSinceStartup + 2f;
                        while (!readback.Done && Time.realtimeSinceStartup < deadline) { readbacks[id] = readback; yield return null; }
                        readbacks.Remove(id);
                        // If decoding throws the failure is logged and source stays null; the
                        // request is cancelled either way.
                        try { source = readback.Decode(); }
                        catch (Exception error) { FailMesh(mesh, error); }
                        readback.Cancel();
                    }
                    if (source is not null) recovered++;
                }
                if (source is null)
                {
                    skippedMeshes++; AddMissingBounds(collisionFallback, renderer, batch); rejected.Add(id); if (OutOfTime) yield return null; continue;
                }
                // Cached sources are capped at 48 MiB in total; a source beyond the cap is used
                // for this candidate only.
                if (cachedBytes + source.Bytes <= 48 * 1024 * 1024) { readCache.Add(id, source); cachedBytes += source.Bytes; }
            }
            // A negative determinant means the transform mirrors geometry, and the triangle
            // winding is swapped below so the computed normal still faces outward.
            Matrix4x4 transform = batch is null ? filter.transform.localToWorldMatrix : batch.WorldMatrix; bool mirrored = transform.determinant < 0;
            Vector3 translation = transform.MultiplyPoint3x4(Vector3.zero);
            // Vertices get only the linear part here; the translation is added in CollectSurface
            // after the degenerate-triangle test.
            Vector3[] world = new Vector3[source.Vertices.Length];
            for (int index = 0; index < world.Length; index++)
            {
                world[index] = transform.MultiplyVector(source.Vertices[index]);
                if ((index & 511) == 0 && OutOfTime) yield return null;
            }
            // Non-batched renderers pick materials per submesh index; a batch instead asks
            // ShouldCover which member each submesh belongs to.
            Il2CppReferenceArray<Material>? materials = batch is null ? renderer.sharedMaterials : null;
            for (int index = 0; index < source.Indices.Length; index++)
            {
                int[]? indices = source.Indices[index]; if (indices is null) continue;
                bool eligibleSubmesh = batch is null ? !IsLiquidOrEffect(materials, index) : batch.ShouldCover(mesh.GetSubMesh(index).bounds);
                if (!eligibleSubmesh) continue;
                // Only whole triples are read; trailing indices that do not complete a triangle
                // are ignored.
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    Vector3 a = world[indices[i]], b = world[indices[i + (mirrored ? 2 : 1)]], c = world[indices[i + (mirrored ? 1 : 2)]];
                    CollectSurface(chunks, shelter, surfaces, a, b, c, edges, translation);
                    if ((i & 127) == 0 && OutOfTime) yield return null;
                }
            }
            if (OutOfTime) yield return null;
            // Clears the reference so the next iteration starts without a source.
            source = null!;
        }
        // Look-ahead requests that were never consumed are cancelled before the terrain phase.
        CancelReadbacks();
        foreach (Terrain terrain in Object.FindObjectsOfType<Terrain>())
        {
            if (!terrain || !terrain.enabled || !terrain.drawHeightmap) continue;
            TerrainData? data = terrain.terrainData; if (!data) continue;
            Vector3 position = terrain.GetPosition();
            // Cells per side are one fewer than heightmap samples; a resolution below one cell has
            // nothing to triangulate.
            int resolution = data.heightmapResolution - 1;
            if (resolution < 1) continue;
            // The stride keeps at most about 512 cells per side, e.g. 2048 cells gives stride 4
            // and 512 steps, while 513 cells gives stride 2.
            int stride = Mathf.Max(1, Mathf.CeilToInt(resolution / 512f)); Vector3 scale = data.heightmapScale;
            for (int z = 0; z < resolution; z += stride)
            {
                int zEnd = Mathf.Min(z + stride, resolution);
                for (int x = 0; x < resolution; x += stride)
                {
                    int xEnd = Mathf.Min(x + stride, resolution);
                    // The hole test reads the block's centre cell, clamped because the hole map
                    // has one fewer entry per side than the heightmap.
                    if (!data.IsHole(Mathf.Min(resolution - 1, (x + xEnd) / 2), Mathf.Min(resolution - 1, (z + zEnd) / 2)))
                    {
                        Vector3 a = position + new Vector3(x * scale.x, data.GetHeight(x, z), z * scale.z);
                        Vector3 b = position + new Vector3(x * scale.x, data.GetHeight(x, zEnd), zEnd * scale.z);
                        Vector3 c = position + new Vector3(xEnd * scale.x, data.GetHeight(xEnd, z), z * scale.z);
                        Vector3 d = position + new Vector3(xEnd * scale.x, data.GetHeight(xEnd, zEnd), zEnd * scale.z);
                        // Both triangles wind so their cross product points up, e.g. b - a along
                        // +z and c - a along +x give a +y normal on flat ground.
                        CollectSurface(chunks, shelter, surfaces, a, b, c, edges, Vector3.zero);
                        CollectSurface(chunks, shelter, surfaces, c, b, d, edges, Vector3.zero);
                    }
                    if ((x & 15) == 0 && OutOfTime) yield return null;
                }
            }
        }
        int fallbackSurfaces = 0;
        // DistanceToFaceBounds is squared, so with a focus the build relies only on colliders when
        // no surface flatter than a normal y of 0.35 lies within 10 m of the origin.
        bool colliderOnly = surfaces.Count == 0 || collisionFocus is not null && !surfaces.Any(face => face.Normal.y > .35f && DistanceToFaceBounds(face, origin) < 100);
        if (colliderOnly || collisionFallback.HasMissingMeshes || shelter is not null && options.UseColliders)
        {
            Il2CppArrayBase<Collider> colliders = Object.FindObjectsOfType<Collider>();
            // Colliders are sorted nearest first only when triangles are reconstructed around a
            // focus, so the triangle cap is spent close to the player.
            IEnumerable<Collider> orderedColliders = !colliderOnly && !collisionFallback.HasMissingMeshes || collisionFocus is null
                ? colliders : colliders.OrderBy(c => c ? c.bounds.SqrDistance(origin) : float.PositiveInfinity);
            foreach (Collider collider in orderedColliders)
            {
                // Triggers, colliders on rigidbodies, the object named as the ice sheet and
                // anything failing IsEnvironment are skipped.
                if (collider && collider.enabled && !collider.isTrigger && !collider.attachedRigidbody && collider.gameObject.name != "BoneWinter ice sheet" && IsEnvironment(collider, heldLeft, heldRight))
                {
                    if (shelter is not null && options.UseColliders) shelter.AddCollider(collider);
                    // A TerrainCollider on an object that also has a Terrain is skipped because
                    // its heightmap was already sampled.
                    if ((colliderOnly || collisionFallback.HasMissingMeshes) && fallbackSurfaces < MaxCollisionTriangles
                        && (collider.TryCast<TerrainCollider>() is null || !collider.GetComponent<Terrain>()))
                    {
                        foreach (CollisionSnowSurface.Triangle triangle in collisionFallback.Reconstruct(collider, minUp, collisionFocus, colliderOnly))
                        {
                            if (triangle.Valid)
                            {
                                CollectSurface(chunks, shelter, surfaces, triangle.A, triangle.B, triangle.C, edges, Vector3.zero);
                                // The cap counts only valid triangles; reaching it ends this
                                // collider, and the check above then keeps later colliders from
                                // adding more.
                                if (++fallbackSurfaces == MaxCollisionTriangles) break;
                            }
                            if (OutOfTime) yield return null;
                        }
                    }
                }
                if (OutOfTime) yield return null;
            }
        }
        usedFallback = fallbackSurfaces > 0 | colliderOnly;
        // Column sorting is enumerated only to yield whenever the budget runs out.
        if (shelter is not null) foreach (int _ in shelter.SortColumns()) { if (OutOfTime) yield return null; }
        HashSet<EdgeKey> drops = [];
        // Edges still in the map were used by a single accepted triangle; each is probed, drops
        // get tapered and the rest become skirts when skirts are enabled.
        foreach ((EdgeKey key, Edge edge) in edges)
        {
            if (IsDrop(edge)) drops.Add(key); else borders?.Add(edge);
            if (OutOfTime) yield return null;
        }
        foreach (int _ in BuildSheltered(chunks, shelter, surfaces, borders, drops, origin)) yield return null;
        // Chunks emptied by an earlier publish are skipped by Publish, so nothing is published
        // twice.
        foreach (SnowChunk chunk in chunks.Values) { Publish(chunk); if (OutOfTime) yield return null; }
        log.Msg($"Snow coverage generated: {triangleCount:N0} surface triangles in {meshes.Count:N0} chunks. " +
            $"Recovered {recovered:N0} GPU meshes and sampled {fallbackSurfaces:N0} collision triangles. {skippedMeshes:N0} visual mesh instances were unavailable ({failedMeshes:N0} read errors).");
    }

    static void AddMissingBounds(CollisionSnowSurface fallback, MeshRenderer renderer, StaticBatch? batch)
    {
        // As for a batch member, only a renderer with a material that is not liquid or effect sends its bounds.
        if (batch is null) { var materials = renderer.sharedMaterials; if (Enumerable.Range(0, Math.Max(1, materials?.Length ?? 0)).Any(i => !IsLiquidOrEffect(materials, i))) fallback.AddMissing(renderer.bounds); return; }
        // A batch reports the bounds of its own eligible members instead of the combined
        // renderer's.
        batch.AddMissingBounds(fallback);
    }

    /// <summary>
    /// Every failure is counted, but only the first three are logged.
    /// </summary>
    void FailMesh(Mesh mesh, Exception error) { if (++failedMeshes <= 3) log.Warning("Could not read mesh '" + mesh.name + "': " + error.GetBaseException().Message); }

    /// <summary>
    /// Requires a loaded scene other than DontDestroyOnLoad and no Rigidbody or RigManager above;
    /// non-static objects are further rejected under an Animator, MarrowEntity or Poolee, and
    /// anything under either held object is rejected.
    /// </summary>
    static bool IsEnvironment(Component component, GameObject? heldLeft, GameObject? heldRight)
    {
        GameObject owner = component.gameObject; var scene = owner.scene;
        if (!scene.IsValid() || !scene.isLoaded || scene.name == "DontDestroyOnLoad") return false;
        // Static level geometry can safely be anywhere on the map; moving non-static parents are still excluded.
        if (owner.GetComponentInParent<Rigidbody>() || owner.GetComponentInParent<RigManager>()) return false;
        return (owner.isStatic || !owner.GetComponentInParent<Animator>() && !owner.GetComponentInParent<MarrowEntity>() && !owner.GetComponentInParent<Poolee>())
            && (!heldLeft || !component.transform.IsChildOf(heldLeft.transform)) && (!heldRight || !component.transform.IsChildOf(heldRight.transform));
    }

    static bool IsLiquidOrEffect(Il2CppReferenceArray<Material>? materials, int index)
    {
        // Material-less meshes are still normal static geometry. If a persistent source exposes materials, only
        // skip named liquid/effect shaders; a missing material must not look like a hole.
        if (materials is null || materials.Length == 0) return false;
        // The index is clamped to the last material, so with three submeshes and two materials the
        // third submesh uses the second material.
        Material material = materials[Math.Min(index, materials.Length - 1)]; if (!material) return false;
        Shader? shader = material.shader; string name = shader ? shader.name : string.Empty;
        return name.Contains("Water", StringComparison.OrdinalIgnoreCase) || name.Contains("Liquid", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Lava", StringComparison.OrdinalIgnoreCase) || name.Contains("Particle", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Decal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The cross product's length is twice the triangle's area, so non-finite or near-zero values
    /// drop degenerate triangles. Every remaining triangle, steep ones included, reaches the
    /// shelter as a possible roof before the slope test; only accepted triangles are stored and
    /// have their edges toggled.
    /// </summary>
    void CollectSurface(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter? shelter, List<Surface> surfaces, Vector3 a, Vector3 b, Vector3 c, Dictionary<EdgeKey, Edge>? edges, Vector3 translation)
    {
        Vector3 cross = Vector3.Cross(b - a, c - a); float magnitude = cross.magnitude;
        if (!float.IsFinite(magnitude) || magnitude < 1E-06f) return;
        a += translation; b += translation; c += translation;
        // A roof id of -1 means no shelter is in use.
        int roofId = shelter?.AddTriangle(a, b, c, cross.y) ?? -1;
        if (cross.y <= magnitude * minUp) return;
        cross /= magnitude;
        surfaces.Add(new(a, b, c, cross, roofId));
        if (edges is null) return;
        ToggleEdge(edges, a, b, cross); ToggleEdge(edges, b, c, cross); ToggleEdge(edges, c, a, cross);
    }

    /// <summary>
    /// Returns the squared distance from the point to the triangle's axis-aligned bounds, zero when
    /// the point lies inside them.
    /// </summary>
    static float DistanceToFaceBounds(Surface face, Vector3 point)
    {
        Bounds bounds = new(face.A, Vector3.zero); bounds.Encapsulate(face.B); bounds.Encapsulate(face.C);
        return bounds.SqrDistance(point);
    }

    /// <summary>
    /// Surfaces are processed nearest first. With no shelter every face is Open and emitted whole
    /// at full depth; Boundary faces are split into four until the longest horizontal edge is
    /// within Resolution or depth 8 is reached, then clipped against the shelter; other regions
    /// emit nothing.
    /// </summary>
    IEnumerable<int> BuildSheltered(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, List<Surface> surfaces,
        List<Edge>? borders, HashSet<EdgeKey> drops, Vector3 origin)
    {
        Stack<(Vector3, Vector3, Vector3, int)> faces = [];
        float spacingSquared = options.Resolution * options.Resolution;
        bool nearbyPublished = false;
        foreach (Surface surface in surfaces.OrderBy(face => DistanceToFaceBounds(face, origin)))
        {
            // At the first triangle beyond 24 m, everything nearer has been emitted, so the nearby snow
            // can become visible while the rest of the border/leaf work finishes.
            if (!nearbyPublished && DistanceToFaceBounds(surface, origin) > 24 * 24)
            {
                nearbyPublished = true;
                foreach (SnowChunk ready in chunks.Values) { Publish(ready); if (OutOfTime) yield return 0; }
            }
            // The third argument is the opposite corner, which decides which side of each drop
            // edge is the face's interior.
            taper.Clear(); SetTaper(surface.A, surface.B, surface.C, drops); SetTaper(surface.B, surface.C, surface.A, drops); SetTaper(surface.C, surface.A, surface.B, drops);
            Vector2 slope = SurfaceSlope(surface.Normal); faces.Push((surface.A, surface.B, surface.C, 0));
            while (faces.TryPop(out (Vector3 A, Vector3 B, Vector3 C, int Depth) item))
            {
                ShelterRegion region = shelter?.Classify(item.A, item.B, item.C, surface.RoofId) ?? ShelterRegion.Open;
                if (region == ShelterRegion.Open) AddTop(chunks, item.A, item.B, item.C, surface.Normal, 1, 1, 1);
                else if (region == ShelterRegion.Boundary)
                {
                    // Each split halves the edges, e.g. a 4 m edge with Resolution 0.25 reaches
                    // 0.25 after four levels; depth 8 caps it at 1/256 of the original length.
                    if (item.Depth < 8 && Math.Max(HorizontalDistanceSquared(item.A, item.B), Math.Max(HorizontalDistanceSquared(item.B, item.C), HorizontalDistanceSquared(item.C, item.A))) > spacingSquared)
                    {
                        Vector3 ab = (item.A + item.B) * .5f, bc = (item.B + item.C) * .5f, ca = (item.C + item.A) * .5f; int depth = item.Depth + 1;
                        faces.Push((item.A, ab, ca, depth)); faces.Push((ab, item.B, bc, depth)); faces.Push((ca, bc, item.C, depth)); faces.Push((ab, bc, ca, depth));
                    }
                    else AddShelterLeaf(chunks, shelter!, item.A, item.B, item.C, surface.Normal, slope);
                }
                if (OutOfTime) yield return 0;
            }
        }
        taper.Clear();
        if (borders is null) yield break;
        Stack<(Vector3, Vector3, int)> segments = [];
        foreach (Edge border in borders)
        {
            Vector2 slope = SurfaceSlope(border.Normal); segments.Push((border.A, border.B, 0));
            while (segments.TryPop(out (Vector3 A, Vector3 B, int Depth) item))
            {
                Vector3 middle = (item.A + item.B) * .5f;
                // A segment is classified as a flat triangle of its ends and midpoint, without
                // excluding any roof.
                ShelterRegion region = shelter?.Classify(item.A, item.B, middle, -1) ?? ShelterRegion.Open;
                if (region == ShelterRegion.Open) AddSkirt(chunks, item.A, item.B, 1, 1);
                else if (region == ShelterRegion.Boundary)
                {
                    if (item.Depth < 8 && HorizontalDistanceSquared(item.A, item.B) > spacingSquared)
                    {
                        segments.Push((item.A, middle, item.Depth + 1)); segments.Push((middle, item.B, item.Depth + 1));
                    }
                    else
                    {
                        // The midpoint sample is shared by both halves so their skirts meet at the
                        // same point and depth.
                        SnowSample middleSample = Sample(shelter!, middle, slope);
                        AddShelteredSkirt(chunks, shelter!, Sample(shelter!, item.A, slope), middleSample, slope);
                        AddShelteredSkirt(chunks, shelter!, middleSample, Sample(shelter!, item.B, slope), slope);
                    }
                }
                if (OutOfTime) yield return 0;
            }
        }
    }

    /// <summary>
    /// Samples the corners and centroid; when the centroid's coverage differs from three agreeing
    /// corners, or an uncovered centroid's depth differs from the corner average by more than 0.12,
    /// the leaf is fanned around the centroid so that detail is kept.
    /// </summary>
    void AddShelterLeaf(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, Vector3 a, Vector3 b, Vector3 c,
        Vector3 normal, Vector2 slope)
    {
        SnowSample sampleA = Sample(shelter, a, slope), sampleB = Sample(shelter, b, slope), sampleC = Sample(shelter, c, slope);
        SnowSample middle = Sample(shelter, (a + b + c) / 3, slope);
        float averageDepth = (sampleA.Depth + sampleB.Depth + sampleC.Depth) / 3;
        if (sampleA.Covered == sampleB.Covered && sampleB.Covered == sampleC.Covered && sampleC.Covered != middle.Covered
            || !middle.Covered && Math.Abs(middle.Depth - averageDepth) > .12f)
        {
            ClipTop(chunks, shelter, sampleA, sampleB, middle, normal, slope);
            ClipTop(chunks, shelter, sampleB, sampleC, middle, normal, slope);
            ClipTop(chunks, shelter, sampleC, sampleA, middle, normal, slope);
        }
        else ClipTop(chunks, shelter, sampleA, sampleB, sampleC, normal, slope);
    }

    /// <summary>
    /// Zero covered corners emit the triangle whole and three emit nothing. Rotations keep the
    /// winding: with one covered corner it moves into a and the open quad between the lips on ab
    /// and ac and the edge bc is emitted as two triangles; with two covered the open corner moves
    /// into a and only the triangle to the lips remains.
    /// </summary>
    void ClipTop(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, SnowSample a, SnowSample b, SnowSample c, Vector3 normal, Vector2 slope)
    {
        int covered = (a.Covered ? 1 : 0) + (b.Covered ? 1 : 0) + (c.Covered ? 1 : 0);
        if (covered == 0) { AddTop(chunks, a.Point, b.Point, c.Point, normal, a.Depth, b.Depth, c.Depth); return; }
        if (covered == 1)
        {
            if (b.Covered) (a, b, c) = (b, c, a); else if (c.Covered) (a, b, c) = (c, a, b);
            SnowSample lipB = FindLip(shelter, b, a, slope), lipC = FindLip(shelter, c, a, slope);
            AddTop(chunks, lipB.Point, b.Point, c.Point, normal, lipB.Depth, b.Depth, c.Depth);
            AddTop(chunks, lipB.Point, c.Point, lipC.Point, normal, lipB.Depth, c.Depth, lipC.Depth);
            return;
        }
        if (covered == 2)
        {
            if (!b.Covered) (a, b, c) = (b, c, a); else if (!c.Covered) (a, b, c) = (c, a, b);
            SnowSample lipB = FindLip(shelter, a, b, slope), lipC = FindLip(shelter, a, c, slope);
            AddTop(chunks, a.Point, lipB.Point, lipC.Point, normal, a.Depth, lipB.Depth, lipC.Depth);
        }
    }

    /// <summary>
    /// Fully covered segments emit nothing; a covered end is pulled back to the lip found toward
    /// the open end.
    /// </summary>
    void AddShelteredSkirt(Dictionary<Vector3Int, SnowChunk> chunks, SnowShelter shelter, SnowSample a, SnowSample b, Vector2 slope)
    {
        if (a.Covered && b.Covered) return;
        if (a.Covered) a = FindLip(shelter, b, a, slope);
        if (b.Covered) b = FindLip(shelter, a, b, slope);
        AddSkirt(chunks, a.Point, b.Point, a.Depth, b.Depth);
    }

    // A coarse column classification may be off by one column. Bisecting keeps the lip near the exposed edge.
    SnowSample FindLip(SnowShelter shelter, SnowSample open, SnowSample covered, Vector2 slope)
    {
        // Seven halvings narrow the interval to 1/128 of its length, e.g. a 0.5 m span ends within
        // about 4 mm of the coverage edge.
        for (int i = 0; i < 7; i++)
        {
            SnowSample middle = Sample(shelter, (open.Point + covered.Point) * .5f, slope);
            if (middle.Covered) covered = middle; else open = middle;
        }
        // The lip gets depth zero when feathering is on, so snow fades out toward it, and full
        // depth otherwise.
        return open with { Depth = options.Feather > 0 ? 0 : 1 };
    }

    static SnowSample Sample(SnowShelter shelter, Vector3 point, Vector2 slope)
    { Exposure e = shelter.Sample(point, slope); return new(point, e.Covered, e.Depth); }

    /// <summary>
    /// Gives the plane's height change per unit x and z from its normal; e.g. normal (0.6, 0.8, 0)
    /// gives slope (-0.75, 0).
    /// </summary>
    static Vector2 SurfaceSlope(Vector3 normal) => new(-normal.x / normal.y, -normal.z / normal.y);
    static float HorizontalDistanceSquared(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return x * x + z * z; }

    /// <summary>
    /// Without drop edges the triangle goes straight to EmitTop; otherwise it is cut on the stack
    /// against each taper side.
    /// </summary>
    unsafe void AddTop(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 a, Vector3 b, Vector3 c, Vector3 normal,
        float firstDepth, float secondDepth, float thirdDepth)
    {
        if (taper.Count == 0) { EmitTop(chunks, a, b, c, normal, firstDepth, secondDepth, thirdDepth); return; }
        TaperVertex* vertices = stackalloc TaperVertex[3];
        vertices[0] = new(a, firstDepth); vertices[1] = new(b, secondDepth); vertices[2] = new(c, thirdDepth);
        Span<TaperVertex> triangle = new(vertices, 3);
        EmitTapered(chunks, triangle, normal, 0);
    }

    // A drop is detected by a short probe below the edge: missing ground, ground far below,
    // a steep hit, or a hit on a moving body.
    static bool IsDrop(Edge edge)
    {
        // Nearly vertical edges have no horizontal direction and never count as drops.
        Vector3 direction = Vector3.Cross(edge.B - edge.A, Vector3.up).normalized;
        if (direction.sqrMagnitude < .5f) return false;
        Vector3 inside = (edge.A + edge.B) * .5f;
        // The ray starts 0.075 to one side of the edge midpoint and 0.24 above it and travels 0.42
        // down, reaching 0.18 below the edge.
        if (!Physics.Raycast(inside + direction * .075f + Vector3.up * .24f, Vector3.down, out RaycastHit hit, .42f,
            -1, QueryTriggerInteraction.Ignore)) return true;
        return !hit.collider || hit.collider.attachedRigidbody || hit.normal.y < .2f || hit.point.y < inside.y - .085f;
    }

    void SetTaper(Vector3 a, Vector3 b, Vector3 inside, HashSet<EdgeKey> drops)
    {
        if (!drops.Contains(new(a, b))) return;
        // The side normal is flipped to point toward the opposite corner, so TaperSide.Distance is
        // positive inside the face.
        Vector3 side = Vector3.Cross(Vector3.up, b - a).normalized; if (Vector3.Dot(inside - a, side) < 0) side = -side;
        if (side.sqrMagnitude > .5f) taper.Add(new(a, side));
    }

    float TaperDepth(TaperVertex vertex)
    {
        // The scale is the smallest band fraction over all drop sides, e.g. a point 0.08 from a
        // drop edge keeps half its depth, and any point 0.16 or more away keeps all of it.
        float scale = 1; foreach (TaperSide side in taper) scale = Math.Min(scale, Mathf.Clamp01(side.Distance(vertex.Point) / EdgeWidth));
        return vertex.Depth * scale;
    }

    // Each drop edge from side on cuts the face along the line EdgeWidth inside it, so that every
    // emitted piece lies wholly in or beyond each taper band and its corner depths interpolate the
    // taper exactly: zero on the edge, linear across the band, full beyond it.
    void EmitTapered(Dictionary<Vector3Int, SnowChunk> chunks, Span<TaperVertex> triangle, Vector3 normal, int side)
    {
        // After every side has cut the piece, corner depths are scaled by the taper.
        if (side == taper.Count)
        {
            EmitTop(chunks, triangle[0].Point, triangle[1].Point, triangle[2].Point, normal, TaperDepth(triangle[0]), TaperDepth(triangle[1]), TaperDepth(triangle[2]));
            return;
        }
        // A corner is inside the band when its offset from the cut line is negative.
        Span<float> offset = stackalloc float[3]; int inside = 0;
        // Offsets are signed distances from the cut line EdgeWidth inside the drop edge.
        for (int i = 0; i < 3; i++) if ((offset[i] = taper[side].Distance(triangle[i].Point) - EdgeWidth) < 0) inside++;
        if (inside is 0 or 3) { EmitTapered(chunks, triangle, normal, side + 1); return; }
        // The corner alone on its side of the line is rotated into a, keeping the winding; the
        // line meets ab and ac, leaving a corner triangle and a quad of two triangles.
        int lone = 0; for (int i = 1; i < 3; i++) if ((offset[i] < 0) == (inside == 1)) lone = i;
        TaperVertex a = triangle[lone], b = triangle[(lone + 1) % 3], c = triangle[(lone + 2) % 3];
        // The parameters place the cut where the offset reaches zero, e.g. offsets -0.06 and 0.10
        // give 0.06 / 0.16 = 0.375 of the way from a to b.
        float tb = offset[lone] / (offset[lone] - offset[(lone + 1) % 3]), tc = offset[lone] / (offset[lone] - offset[(lone + 2) % 3]);
        TaperVertex ab = new(a.Point + (b.Point - a.Point) * tb, a.Depth + (b.Depth - a.Depth) * tb), ac = new(a.Point + (c.Point - a.Point) * tc, a.Depth + (c.Depth - a.Depth) * tc);
        Span<TaperVertex> pieces = stackalloc TaperVertex[9];
        // The three pieces are the corner triangle a, ab, ac and the quad split as ab, b, c and
        // ab, c, ac; with three drop sides one triangle can end as up to 27 pieces.
        pieces[0] = a; pieces[1] = ab; pieces[2] = ac; pieces[3] = ab; pieces[4] = b; pieces[5] = c; pieces[6] = ab; pieces[7] = c; pieces[8] = ac;
        for (int i = 0; i < 9; i += 3) EmitTapered(chunks, pieces.Slice(i, 3), normal, side + 1);
    }

    void EmitTop(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 a, Vector3 b, Vector3 c, Vector3 normal,
        float firstDepth, float secondDepth, float thirdDepth)
    {
        // The chunk is chosen by the centroid and needs room for three vertices.
        SnowChunk chunk = GetChunk(chunks, (a + b + c) / 3, 3);
        chunk.Triangle(Raise(a, firstDepth), Raise(b, secondDepth), Raise(c, thirdDepth), normal, firstDepth, secondDepth, thirdDepth); triangleCount++;
    }

    static void ToggleEdge(Dictionary<EdgeKey, Edge> edges, Vector3 a, Vector3 b, Vector3 normal)
    { EdgeKey key = new(a, b); if (!edges.Remove(key)) edges.Add(key, new(a, b, normal)); }

    // The small grain keeps large flat fields from looking like a perfectly machined plane without moving the
    // contact level much.
    Vector3 Raise(Vector3 point, float depth)
    {
        float grain = 0;
        if (options.Roughness > 0 && depth > 0)
        {
            float noise = Mathf.PerlinNoise(point.x * 1.4f + point.y * .47f, point.z * 1.4f + 19.6f);
            // The grain is at most min(0.18 times Thickness, 0.009) times Roughness in either
            // direction, e.g. Thickness 0.05, Roughness 1 and noise 0.75 add 0.0045.
            grain = Mathf.Min(options.Thickness * .18f, .009f) * options.Roughness * (2 * noise - 1);
        }
        // Every point sits 0.003 above the surface even at zero depth, and zero-depth points get
        // no grain.
        point.y += .003f + depth * (options.Thickness + grain);
        return point;
    }

    /// <summary>
    /// Builds a vertical quad from the raised snow top down to 0.002 below the surface along a
    /// horizontal edge; vertical edges are skipped, and the chunk needs six vertices.
    /// </summary>
    void AddSkirt(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 a, Vector3 b, float depthA, float depthB)
    {
        Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized;
        if (side.sqrMagnitude < .5f) return;
        SnowChunk chunk = GetChunk(chunks, (a + b) / 2, 6);
        Vector3 upA = Raise(a, depthA), upB = Raise(b, depthB); a.y -= .002f; b.y -= .002f;
        chunk.Triangle(upA, a, upB, side, depthA, depthA, depthB);
        chunk.Triangle(upB, a, b, side, depthB, depthA, depthB);
    }

    SnowChunk GetChunk(Dictionary<Vector3Int, SnowChunk> chunks, Vector3 center, int needed)
    {
        // Keys floor each coordinate over 24, so x of -1 falls in cell -1 and x of 23.9 in cell 0.
        Vector3Int key = new(Mathf.FloorToInt(center.x / ChunkSize), Mathf.FloorToInt(center.y / ChunkSize), Mathf.FloorToInt(center.z / ChunkSize));
        if (!chunks.TryGetValue(key, out SnowChunk chunk)) chunks[key] = chunk = new((Vector3)key * ChunkSize);
        // A full chunk is published and emptied before adding, so one key can yield several
        // published meshes.
        if (chunk.Vertices.Count + needed > MaxChunkVertices) Publish(chunk);
        return chunk;
    }

    /// <summary>
    /// Empty chunks publish nothing. Vertices stay relative to the chunk origin, which becomes the
    /// object's position; shadows and probes are turned off, and the chunk is emptied for reuse.
    /// </summary>
    void Publish(SnowChunk chunk)
    {
        if (chunk.Vertices.Count == 0) return;
        GameObject part = new("Snow overlay"); part.transform.SetParent(root!.transform, false); part.transform.position = chunk.Origin;
        MeshFilter filter = part.AddComponent<MeshFilter>();
        Vector3[] vertices = chunk.Vertices.ToArray(), normals = chunk.Normals.ToArray(); Color32[] colors = chunk.Colors.ToArray();
        Mesh mesh = SnowImpressionPatch.MakeMesh(vertices, normals, colors);
        filter.sharedMesh = mesh; meshes.Add(new(filter, mesh, chunk.Origin, vertices, normals, colors));
        MeshRenderer
         renderer = part.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        chunk.Clear();
    }

    readonly record struct BatchKey(int Mesh, int Root, int Scene);
    /// <summary>
    /// Members are recorded in the order their renderers were found; WorldMatrix is the root's
    /// matrix, or identity without a root.
    /// </summary>
    sealed class StaticBatch(Transform? root)
    {
        internal bool Processed;
        internal Matrix4x4 WorldMatrix { get; } = root ? root.localToWorldMatrix : Matrix4x4.identity;
        readonly List<Member> members = [];
        bool allEligible = true;

        internal void Add(MeshRenderer renderer, bool eligible)
        {
            var materials = renderer.sharedMaterials;
            bool[] excluded = new bool[materials?.Length ?? 0];
            for (int i = 0; i < excluded.Length; i++) excluded[i] = IsLiquidOrEffect(materials, i);
            // A single ineligible member or excluded material makes the batch check each submesh
            // individually.
            allEligible &= eligible && !excluded.Contains(true);
            members.Add(new(renderer.bounds, eligible, excluded));
        }
        internal void AddMissingBounds(CollisionSnowSurface fallback)
        {
            // A member sends its bounds when eligible and either without materials or with at
            // least one material that is not liquid or effect.
            foreach (Member member in members) if (member.Eligible && (member.Excluded.Length is 0 || member.Excluded.Contains(false))) fallback.AddMissing(member.Bounds);
        }
        /// <summary>
        /// Maps the submesh bounds into a world box by summing the absolute transformed axes, keeps
        /// members whose bounds, grown by 0.04 in size, contain the box, and picks the closest by
        /// centre and extent difference.
        /// </summary>
        internal bool ShouldCover(Bounds localBounds)
        {
            if (allEligible) return true;
            Vector3 center = WorldMatrix.MultiplyPoint3x4(localBounds.center), extent = localBounds.extents;
            Vector3 xAxis = WorldMatrix.MultiplyVector(new(extent.x, 0, 0)), yAxis = WorldMatrix.MultiplyVector(new(0, extent.y, 0)), zAxis = WorldMatrix.MultiplyVector(new(0, 0, extent.z));
            Vector3 radius = new(Mathf.Abs(xAxis.x) + Mathf.Abs(yAxis.x) + Mathf.Abs(zAxis.x),
                Mathf.Abs(xAxis.y) + Mathf.Abs(yAxis.y) + Mathf.Abs(zAxis.y), Mathf.Abs(xAxis.z) + Mathf.Abs(yAxis.z) + Mathf.Abs(zAxis.z));
            Vector3 min = center - radius, max = center + radius; Member? owner = null; float score = float.PositiveInfinity;
            foreach (Member member in members)
            {
                Bounds bounds = member.Bounds; bounds.Expand(.04f);
                if (!bounds.Contains(min) || !bounds.Contains(max)) continue;
                float candidate = (member.Bounds.center - center).sqrMagnitude + (member.Bounds.extents - radius).sqrMagnitude;
                if (candidate < score) { owner = member; score = candidate; }
            }
            if (owner is null || !owner.Eligible) return false;
            // Each submesh matched to a member takes that member's next material index, clamped to
            // its last material.
            int submesh = owner.NextMaterial++;
            return owner.Excluded.Length is 0 || !owner.Excluded[Math.Min(submesh, owner.Excluded.Length - 1)];
        }
        sealed class Member(Bounds bounds, bool eligible, bool[] excluded)
        { internal readonly Bounds Bounds = bounds; internal readonly bool Eligible = eligible; internal readonly bool[] Excluded = excluded; internal int NextMaterial; }
    }

    readonly record struct TaperVertex(Vector3 Point, float Depth);
    /// <summary>
    /// Signed distance along a unit normal, positive on the face's interior side.
    /// </summary>
    readonly record struct TaperSide(Vector3 Start, Vector3 Normal) { internal float Distance(Vector3 point) => Vector3.Dot(point - Start, Normal); }

    sealed class SnowChunk(Vector3 origin)
    {
        internal readonly Vector3 Origin = origin;
        internal readonly List<Vector3> Vertices = [], Normals = [];
        internal readonly List<Color32> Colors = []; // RGB stays white; alpha is the coverage.
        internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 normal, float alphaA, float alphaB, float alphaC)
        {
            Vertices.Add(a - Origin); Vertices.Add(b - Origin); Vertices.Add(c - Origin);
            Normals.Add(normal); Normals.Add(normal); Normals.Add(normal);
            Colors.Add(CoverageColor(alphaA)); Colors.Add(CoverageColor(alphaB)); Colors.Add(CoverageColor(alphaC));
        }
        /// <summary>
        /// Maps 0 to 1 onto 0 to 255, e.g. alpha 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        static Color32 CoverageColor(float alpha) => new(255, 255, 255, (byte)MathF.Round(alpha * 255));
        internal void Clear() { Vertices.Clear(); Normals.Clear(); Colors.Clear(); }
    }

    readonly record struct Edge(Vector3 A, Vector3 B, Vector3 Normal);
    readonly struct EdgeKey : IEquatable<EdgeKey>
    {
        readonly Vector3Int a, b;
        /// <summary>
        /// Coordinates are quantised to millimetres so the matching corners of neighbouring
        /// triangles give equal keys despite small float differences.
        /// </summary>
        internal EdgeKey(Vector3 first, Vector3 second) { a = Vector3Int.RoundToInt(first * 1000); b = Vector3Int.RoundToInt(second * 1000); }
        /// <summary>
        /// Equality and the XOR hash ignore direction, so an edge keys the same whichever triangle
        /// walks it first.
        /// </summary>
        public bool Equals(EdgeKey other) => a == other.a && b == other.b || a == other.b && b == other.a;
        public override bool Equals(object? obj) => obj is EdgeKey other && Equals(other);
        public override int GetHashCode() => a.GetHashCode() ^ b.GetHashCode();
    }

    readonly record struct Surface(Vector3 A, Vector3 B, Vector3 C, Vector3 Normal, int RoofId);
    readonly record struct SnowSample(Vector3 Point, bool Covered, float Depth);
}
