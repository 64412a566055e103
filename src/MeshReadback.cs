/*
 * Produces CPU copies of a mesh's vertex positions and triangle indices, either straight from a
 * Mesh through MeshSource or from GPU buffers through GpuMeshReadback. GpuMeshReadback records the
 * position layout and submesh ranges when constructed. It then requests the position stream and
 * the index buffer from AsyncGPUReadback, and each callback stores its bytes or marks failure.
 * Callers poll Done, then call Decode, which returns a MeshSource, or null when data is missing or
 * out of range. Cancel makes late callbacks drop their data.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace BoneWinter;

internal sealed class MeshSource {
    internal MeshSource(Mesh mesh) : this(mesh.vertices.ToArray(), ReadIndices(mesh)) { }

    internal MeshSource(Vector3[] vertices, int[][] indices) {
        Vertices = vertices;
        Indices = indices;
        // Bytes counts 12 per position and 4 per index, so 1,000 vertices plus one 3,000-index
        // submesh gives 24,000; null submeshes add nothing.
        Bytes = vertices.Length * 12L + indices.Sum(part => (part?.Length ?? 0) * 4L);
    }

    internal readonly Vector3[] Vertices;
    internal readonly int[][] Indices;
    internal long Bytes { get; }

    /// <summary>
    /// Submeshes that are not triangle lists stay null, as they do in Decode.
    /// </summary>
    private static int[][] ReadIndices(Mesh mesh) {
        var slices = new int[mesh.subMeshCount][];
        for (int i = 0; i < slices.Length; i++)
            if (mesh.GetTopology(i) == MeshTopology.Triangles) slices[i] = mesh.GetIndices(i).ToArray();
        return slices;
    }
}

internal sealed class GpuMeshReadback {
    /// <summary>
    /// Caps each buffer read back at 24 MiB, which is 25,165,824 bytes.
    /// </summary>
    private const int MaxBufferBytes = 24 * 1024 * 1024;
    private readonly int vertexCount, stride, positionOffset, componentSize, indexSize;
    private readonly VertexAttributeFormat format;
    private readonly SubMeshDescriptor[] submeshes;
    private byte[] vertexBytes;
    private byte[] indexBytes;
    private bool failed, canceled;

    internal bool Done => failed || (vertexBytes != null && indexBytes != null);

    internal GpuMeshReadback(Mesh mesh) {
        vertexCount = mesh.vertexCount;
        // Stride and offset come from the stream that holds positions, which may interleave other
        // attributes.
        stride = mesh.GetVertexBufferStride(mesh.GetVertexAttributeStream(VertexAttribute.Position));
        positionOffset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
        format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
        componentSize = format switch {
            VertexAttributeFormat.Float32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UNorm16 => 2,
            _ => throw new NotSupportedException($"Position format '{format}' is unsupported.")
        };
        // Three components must fit in one vertex, so a Float32 position at offset 0 needs a
        // stride of at least 12.
        if (mesh.GetVertexAttributeDimension(VertexAttribute.Position) < 3 || positionOffset < 0 ||
            stride < positionOffset + componentSize * 3 || (long)stride * vertexCount > MaxBufferBytes)
            throw new NotSupportedException("The mesh has an unsupported position stream.");

        indexSize = mesh.indexFormat == IndexFormat.UInt32 ? 4 : 2;
        submeshes = new SubMeshDescriptor[mesh.subMeshCount];
        for (int i = 0; i < submeshes.Length; i++) submeshes[i] = mesh.GetSubMesh(i);
        // If the second request throws, Cancel makes the first callback discard whatever it
        // receives.
        try {
            Read(mesh.GetVertexBuffer(mesh.GetVertexAttributeStream(VertexAttribute.Position)), data => vertexBytes = data);
            Read(mesh.GetIndexBuffer(), data => indexBytes = data);
        } catch { Cancel(); throw; }
    }

    internal void Cancel() {
        canceled = true;
        vertexBytes = indexBytes = null;
    }

    private void Read(GraphicsBuffer buffer, Action<byte[]> store) {
        if (buffer == null) throw new InvalidOperationException("Unity did not expose the mesh graphics buffer.");
        try {
            // Computing the size as a long keeps count times stride from overflowing before the
            // limit check.
            var byteCount = (long)buffer.count * buffer.stride;
            if (byteCount <= 0 || byteCount > MaxBufferBytes)
                throw new InvalidOperationException($"The graphics buffer is outside the {MaxBufferBytes >> 20} MiB readback limit.");
            AsyncGPUReadback.Request(buffer, (int)byteCount, 0, new Action<AsyncGPUReadbackRequest>(request => {
                try {
                    // The buffer is disposed in finally whatever the callback decides, and in the
                    // outer catch if Request itself throws.
                    if (canceled) return;
                    // A size mismatch or a null data pointer sets failed, which also makes Done
                    // true.
                    if (request.hasError || request.layerDataSize != byteCount) { failed = true; return; }
                    var source = request.GetDataRaw(0);
                    if (source == IntPtr.Zero) { failed = true; return; }
                    var data = new byte[(int)byteCount];
                    Marshal.Copy(source, data, 0, data.Length);
                    store(data);
                } catch { failed = true; }
                finally { buffer.Dispose(); }
            }));
        } catch { buffer.Dispose(); throw; }
    }

    internal MeshSource Decode() {
        // Vertex i starts at positionOffset + i * stride, so every vertex must fit in the received
        // bytes before decoding starts.
        if (failed || vertexBytes == null || indexBytes == null || (long)vertexCount * stride > vertexBytes.Length) return null;
        var vertices = new Vector3[vertexCount];
        for (int vertexIndex = 0, offset = positionOffset; vertexIndex < vertices.Length; vertexIndex++, offset += stride)
            vertices[vertexIndex] = new Vector3(ReadComponent(offset), ReadComponent(offset + componentSize), ReadComponent(offset + 2 * componentSize));
        var indices = new int[submeshes.Length][];
        for (int slice = 0; slice < submeshes.Length; slice++) {
            var submesh = submeshes[slice];
            if (submesh.topology != MeshTopology.Triangles) continue;
            // indexStart counts indices, not bytes, so with 16-bit indices an indexStart of 6
            // begins at byte 12.
            if (submesh.indexStart < 0 || submesh.indexCount < 0 || ((long)submesh.indexStart + submesh.indexCount) * indexSize > indexBytes.Length)
                return null;
            var values = new int[submesh.indexCount];
            for (int index = 0, offset = submesh.indexStart * indexSize; index < values.Length; index++, offset += indexSize) {
                int value = (indexSize == 4
                    ? BinaryPrimitives.ReadInt32LittleEndian(indexBytes.AsSpan(offset, 4))
                    : BinaryPrimitives.ReadUInt16LittleEndian(indexBytes.AsSpan(offset, 2))) + submesh.baseVertex;
                // The unsigned compare rejects negative values as well as values past the last
                // vertex, including 32-bit indices that read as negative.
                if ((uint)value >= (uint)vertexCount) return null;
                values[index] = value;
            }
            indices[slice] = values;
        }
        return new MeshSource(vertices, indices);
    }

    private float ReadComponent(int offset) {
        var bytes = vertexBytes.AsSpan(offset, componentSize);
        // SNorm16 is clamped because -32768 / 32767 falls just below -1, while UNorm16 maps 65535
        // to exactly 1.
        return format switch {
            VertexAttributeFormat.Float32 => BinaryPrimitives.ReadSingleLittleEndian(bytes),
            VertexAttributeFormat.Float16 => (float)BitConverter.UInt16BitsToHalf(BinaryPrimitives.ReadUInt16LittleEndian(bytes)),
            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32767f),
            VertexAttributeFormat.UNorm16 => BinaryPrimitives.ReadUInt16LittleEndian(bytes) / 65535f,
            _ => throw new InvalidOperationException("Unexpected vertex position format.")
        };
    }
}
