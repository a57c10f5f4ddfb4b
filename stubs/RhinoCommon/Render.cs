// A stand-in for Rhino's render content: a render material wraps the document material it gives.
using Rhino.DocObjects;

namespace Rhino.Render;

public abstract class RenderContent
{
    public Guid Id { get; } = Guid.NewGuid();
}

public class RenderTexture : RenderContent
{
    public enum TextureGeneration
    {
        Allow,
        Disallow,
        Skip,
    }
}

public sealed class RenderMaterial : RenderContent
{
    private readonly Material _material;

    private RenderMaterial(Material material)
    {
        _material = material;
    }

    public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) => new RenderMaterial(material);

    public Material ToMaterial(RenderTexture.TextureGeneration tg) => _material;
}
