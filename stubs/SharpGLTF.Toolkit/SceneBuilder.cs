// Replaces SharpGLTF.Toolkit: collects meshes with their transforms and writes them into a
// SharpGLTF.Core ModelRoot (accessors, materials, images, textures, nodes).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Schema2;
using SharpGLTF.Transforms;

namespace SharpGLTF.Scenes;

public sealed class SceneBuilder
{
    private readonly List<Action<ModelRoot, Scene, Dictionary<MaterialBuilder, Material>>> _instances = new();

    public void AddRigidMesh<TG, TM, TS>(MeshBuilder<TG, TM, TS> mesh, AffineTransform transform)
        where TG : struct, IVertexGeometry
        where TM : struct, IVertexMaterial
        where TS : struct, IVertexSkinning
    {
        _instances.Add((model, scene, materials) =>
        {
            var node = scene.CreateNode(mesh.Name);
            node.LocalTransform = transform;
            node.Mesh = WriteMesh(model, mesh, materials);
        });
    }

    /// <summary>A new model whose default scene holds a node for each mesh added.</summary>
    public ModelRoot ToGltf2()
    {
        var model = ModelRoot.CreateModel();
        var scene = model.UseScene("Default");
        var materials = new Dictionary<MaterialBuilder, Material>();
        foreach (var instance in _instances)
        {
            instance(model, scene, materials);
        }
        return model;
    }

    private static Schema2.Mesh WriteMesh<TG, TM, TS>(
        ModelRoot model, MeshBuilder<TG, TM, TS> source, Dictionary<MaterialBuilder, Material> materials)
        where TG : struct, IVertexGeometry
        where TM : struct, IVertexMaterial
        where TS : struct, IVertexSkinning
    {
        var mesh = model.CreateMesh(source.Name);
        foreach (var primitive in source.Primitives)
        {
            // Every primitive is written as a triangle list, and one with no indices is dropped,
            // unlike SharpGLTF, which also writes points and lines.
            if (primitive.Indices.Count == 0)
            {
                continue;
            }
            var vertices = primitive.Vertices;
            var target = mesh.CreatePrimitive();
            // Positions, normals and the first UV set are always written, whatever vertex types
            // the mesh declares, unlike SharpGLTF.
            target.SetVertexAccessor("POSITION", WriteAccessor(model, "POSITION", vertices.Select(v => v.Geometry.GetPosition()).ToArray(), DimensionType.VEC3));
            target.SetVertexAccessor("NORMAL", WriteAccessor(model, "NORMAL", vertices.Select(v => v.Geometry.GetNormal()).ToArray(), DimensionType.VEC3));
            target.SetVertexAccessor("TEXCOORD_0", WriteAccessor(model, "TEXCOORD_0", vertices.Select(v => v.Material.GetTexCoord()).ToArray(), DimensionType.VEC2));

            var indices = WriteAccessor(model, "INDEX", primitive.Indices.Select(i => (uint)i).ToArray(), DimensionType.SCALAR, EncodingType.UNSIGNED_INT);
            target.SetIndexAccessor(indices);
            target.DrawPrimitiveType = PrimitiveType.TRIANGLES;

            if (!materials.TryGetValue(primitive.Material, out var material))
            {
                material = WriteMaterial(model, primitive.Material);
                materials.Add(primitive.Material, material);
            }
            target.Material = material;
        }
        return mesh;
    }

    /// <summary>Indices when the encoding is an integer one, else vertex data.</summary>
    private static Accessor WriteAccessor<T>(
        ModelRoot model, string attribute, T[] values, DimensionType dimensions, EncodingType encoding = EncodingType.FLOAT)
        where T : unmanaged
    {
        var info = new MemoryAccessInfo(attribute, 0, values.Length, 0, dimensions, encoding, false);
        var data = new MemoryAccessor(MemoryMarshal.AsBytes(values.AsSpan()).ToArray(), info);
        var accessor = model.CreateAccessor();
        if (encoding == EncodingType.FLOAT)
        {
            accessor.SetVertexData(data);
        }
        else
        {
            accessor.SetIndexData(data);
        }
        return accessor;
    }

    private static Material WriteMaterial(ModelRoot model, MaterialBuilder source)
    {
        var material = model.CreateMaterial(source.Name);
        material.InitializePBRMetallicRoughness();
        material.Alpha = (Schema2.AlphaMode)source.Alpha;

        var baseColor = material.FindChannel("BaseColor")!.Value;
        baseColor.Color = source.BaseColor;
        if (source.BaseColorImage is { } image)
        {
            // Core writes a WebP image under EXT_texture_webp.
            baseColor.SetTexture(0, model.UseImage(image), null,
                TextureWrapMode.REPEAT, TextureWrapMode.REPEAT,
                TextureMipMapFilter.DEFAULT, TextureInterpolationFilter.DEFAULT);
        }

        var metallicRoughness = material.FindChannel("MetallicRoughness")!.Value;
        metallicRoughness.SetFactor("MetallicFactor", source.Metallic);
        metallicRoughness.SetFactor("RoughnessFactor", source.Roughness);

        var emissive = material.FindChannel("Emissive")!.Value;
        emissive.Color = new Vector4(source.Emissive, 1f);
        return material;
    }
}
