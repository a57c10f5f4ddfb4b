// Replaces SharpGLTF.Toolkit: a PBR metallic-roughness material description that
// SceneBuilder.ToGltf2 writes as a SharpGLTF.Core material.
using System.Numerics;
using SharpGLTF.Memory;

namespace SharpGLTF.Materials;

public enum KnownChannel
{
    BaseColor,
}

public enum AlphaMode
{
    OPAQUE,
    MASK,
    BLEND,
}

public sealed class MaterialBuilder
{
    public MaterialBuilder(string? name = null)
    {
        Name = name ?? string.Empty;
    }

    public string Name { get; }

    public Vector4 BaseColor { get; private set; } = Vector4.One;

    public MemoryImage? BaseColorImage { get; private set; }

    public float Metallic { get; private set; } = 1f;

    public float Roughness { get; private set; } = 1f;

    public Vector3 Emissive { get; private set; }

    public AlphaMode Alpha { get; private set; } = AlphaMode.OPAQUE;

    /// <summary>A white, metallic-roughness material.</summary>
    public static MaterialBuilder CreateDefault() => new MaterialBuilder("Default").WithMetallicRoughnessShader();

    /// <summary>Metallic-roughness is the only shader this replacement writes.</summary>
    public MaterialBuilder WithMetallicRoughnessShader() => this;

    public MaterialBuilder WithMetallicRoughness(float metallic, float roughness)
    {
        Metallic = metallic;
        Roughness = roughness;
        return this;
    }

    public MaterialBuilder WithEmissive(Vector3 rgb)
    {
        Emissive = rgb;
        return this;
    }

    public MaterialBuilder WithBaseColor(Vector4 rgba)
    {
        BaseColor = rgba;
        return this;
    }

    public MaterialBuilder WithChannelImage(KnownChannel channel, MemoryImage image)
    {
        // The channel argument is not read, so the image always becomes the base-colour image,
        // where SharpGLTF puts it on whichever channel is named.
        BaseColorImage = image;
        return this;
    }

    public MaterialBuilder WithAlpha(AlphaMode alpha)
    {
        Alpha = alpha;
        return this;
    }
}
