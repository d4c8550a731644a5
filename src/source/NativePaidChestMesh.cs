/*
 * Rebuilds a skinned chest mesh from the base64 Data string by reading a fixed binary layout with
 * BinaryReader. The layout is a vertex count, then per-vertex attributes, then bind-pose matrices,
 * then triangle indices, with each list preceded by its Int32 length. The reads must run in
 * exactly this order, because the stream carries no field tags and a single skipped value shifts
 * every later read.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;
namespace MuckReforged
{
    internal static partial class NativePaidChestMesh
    {
        internal static Mesh Create()
        {
            using BinaryReader reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(Data)));

            // Read the serialized mesh into plain writable arrays.
            int vertexCount = reader.ReadInt32();
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector4[] tangents = new Vector4[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] weights = new BoneWeight[vertexCount];
            // Each vertex takes 80 bytes: 16 floats for position (3), normal (3), tangent (4), uv
            // (2) and four bone weights, then four Int32 bone indices.
            for (int vertex = 0; vertex < vertexCount; vertex++)
            {
                vertices[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                normals[vertex] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                tangents[vertex] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                uvs[vertex] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                weights[vertex] = new BoneWeight
                {
                    weight0 = reader.ReadSingle(),
                    weight1 = reader.ReadSingle(),
                    weight2 = reader.ReadSingle(),
                    weight3 = reader.ReadSingle(),
                    boneIndex0 = reader.ReadInt32(),
                    boneIndex1 = reader.ReadInt32(),
                    boneIndex2 = reader.ReadInt32(),
                    boneIndex3 = reader.ReadInt32()
                };
            }

            // The bind-pose count comes straight from the stream, so the bone indices read above
            // are meant to point into this array.
            Matrix4x4[] bindPoses = new Matrix4x4[reader.ReadInt32()];
            for (int pose = 0; pose < bindPoses.Length; pose++)
            {
                // Each matrix is 16 floats stored row by row, written through the [row, column]
                // indexer.
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        bindPoses[pose][row, column] = reader.ReadSingle();
            }

            int[] triangles = new int[reader.ReadInt32()];
            for (int index = 0; index < triangles.Length; index++)
                triangles[index] = reader.ReadInt32();

            // A generated mesh is guaranteed to be readable.
            Mesh mesh = new Mesh
            {
                name = "Native Paid Chest Readable",
                vertices = vertices,
                normals = normals,
                tangents = tangents,
                uv = uvs,
                boneWeights = weights,
                bindposes = bindPoses,
                triangles = triangles
            };
            // Bounds are derived from the loaded vertex positions, since the stream stores none.
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
