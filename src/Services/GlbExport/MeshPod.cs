using System.Numerics;

namespace Daltedor.Rhino.Services.GlbExport
{
    /// <summary>
    /// One mesh piece: a single material worth of triangles with optional normals and texcoords.
    /// </summary>
    /// <param name="Positions">vertex positions, x y z repeated, length = vertexCount times 3</param>
    /// <param name="Normals">per vertex normals; length 0 or equal to Positions</param>
    /// <param name="TexCoords">per vertex uvs, length = vertexCount times 2, or 0</param>
    /// <param name="Indices">triangle indices, length = triangleCount times 3</param>
    /// <param name="MaterialIndex">index of the material this mesh uses</param>
    internal sealed record MeshPod(
        float[] Positions,
        float[] Normals,
        float[] TexCoords,
        int[] Indices,
        int MaterialIndex)
    {
        /// <summary>
        /// Integer division drops any trailing partial vertex, so 10 floats gives 3 vertices with
        /// one value unused.
        /// </summary>
        public int VertexCount => Positions.Length / 3;

        /// <summary>
        /// Integer division drops a partial triangle, so 7 indices count as 2 triangles.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;

        /// <summary> True when normals are present and the right length. </summary>
        public bool HasNormals => Normals.Length == Positions.Length;

        /// <summary> True when texcoords are present and the right length. </summary>
        public bool HasTexCoords => TexCoords.Length / 2 == VertexCount && TexCoords.Length > 0;
    }
}
