// Replaces SharpGLTF.Toolkit: a mesh gathered as one primitive per material, turned into
// SharpGLTF.Core accessors by SceneBuilder.ToGltf2.
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Geometry;

public readonly record struct VertexBuilder<TG, TM, TS>(TG Geometry, TM Material)
    where TG : struct, IVertexGeometry
    where TM : struct, IVertexMaterial
    where TS : struct, IVertexSkinning;

public sealed class MeshBuilder<TG, TM, TS>
    where TG : struct, IVertexGeometry
    where TM : struct, IVertexMaterial
    where TS : struct, IVertexSkinning
{
    private readonly Dictionary<MaterialBuilder, PrimitiveBuilder> _primitives = new();

    public MeshBuilder(string name)
    {
        Name = name;
    }

    public string Name { get; }

    /// <summary>The primitives in the order their materials were first used.</summary>
    public IReadOnlyCollection<PrimitiveBuilder> Primitives => _primitives.Values;

    /// <summary>The one primitive that holds the triangles of this material.</summary>
    public PrimitiveBuilder UsePrimitive(MaterialBuilder material)
    {
        if (!_primitives.TryGetValue(material, out var primitive))
        {
            primitive = new PrimitiveBuilder(material);
            _primitives.Add(material, primitive);
        }
        return primitive;
    }

    /// <summary>Triangles of one material; equal vertices are stored once.</summary>
    public sealed class PrimitiveBuilder
    {
        private readonly Dictionary<VertexBuilder<TG, TM, TS>, int> _index = new();

        internal PrimitiveBuilder(MaterialBuilder material)
        {
            Material = material;
        }

        public MaterialBuilder Material { get; }

        public List<VertexBuilder<TG, TM, TS>> Vertices { get; } = new();

        public List<int> Indices { get; } = new();

        public void AddTriangle(VertexBuilder<TG, TM, TS> a, VertexBuilder<TG, TM, TS> b, VertexBuilder<TG, TM, TS> c)
        {
            Indices.Add(Use(a));
            Indices.Add(Use(b));
            Indices.Add(Use(c));
        }

        private int Use(VertexBuilder<TG, TM, TS> vertex)
        {
            if (!_index.TryGetValue(vertex, out var i))
            {
                i = Vertices.Count;
                Vertices.Add(vertex);
                _index.Add(vertex, i);
            }
            return i;
        }
    }
}
