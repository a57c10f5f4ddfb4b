using System.Numerics;

namespace Daltedor.Rhino.Services.GlbExport
{
    /// <summary>
    /// Material description the exporter consumes. It stays close to the glTF PBR
    /// metallic roughness model but carries no Rhino specific types.
    /// </summary>
    /// <param name="Name">material name, empty is fine</param>
    /// <param name="BaseColor">rgba multiplier in 0 to 1</param>
    /// <param name="Metallic">metallic factor in 0 to 1</param>
    /// <param name="Roughness">roughness factor in 0 to 1</param>
    /// <param name="Emissive">emissive rgb multiplier in 0 to 1</param>
    /// <param name="Transparent">true when the material should use the blend alpha mode</param>
    /// <param name="BaseColorTexturePath">absolute path to a baseColor texture image; null or empty means no texture</param>
    internal sealed record MaterialPod(
        string Name,
        Vector4 BaseColor,
        float Metallic,
        float Roughness,
        Vector3 Emissive,
        bool Transparent,
        string BaseColorTexturePath);
}
