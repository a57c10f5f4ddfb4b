using System.Collections.Generic;

namespace Daltedor.Rhino.Services.GlbExport
{
    /// <summary>
    /// The scene the exporter consumes. Holds material descriptions and a set of
    /// material indexed mesh pieces. A piece is a slice of the original mesh that
    /// shares one material.
    /// </summary>
    internal sealed class MeshScene
    {
        /// <summary>
        /// Each piece's MaterialIndex is meant to point into Materials, so pieces and materials
        /// belong together.
        /// </summary>
        public List<MeshPod> Meshes { get; } = new List<MeshPod>();

        /// <summary>
        /// Shared by pieces through MaterialIndex; removing or reordering entries shifts what each
        /// piece refers to.
        /// </summary>
        public List<MaterialPod> Materials { get; } = new List<MaterialPod>();

        /// <summary>
        /// Number of triangle meshable elements that were handled.
        /// </summary>
        public int ElementCount { get; set; }

        /// <summary>
        /// Total number of triangles across all meshes.
        /// </summary>
        public long TriangleCount { get; set; }

        /// <summary>
        /// Total number of vertices across all meshes.
        /// </summary>
        public long VertexCount { get; set; }

        /// <summary>
        /// Conversion factor from the model unit to meters.
        /// </summary>
        public double UnitsToMeters { get; init; } = 1.0;

        /// <summary>
        /// Looks only at Meshes, so a scene holding materials but no pieces still counts as empty.
        /// </summary>
        public bool IsEmpty => Meshes.Count == 0;
    }
}
