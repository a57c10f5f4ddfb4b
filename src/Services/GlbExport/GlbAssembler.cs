using System.Collections.Generic;
using System.Numerics;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Memory;
using SharpGLTF.Scenes;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Webp;

namespace Daltedor.Rhino.Services.GlbExport;

/// <summary>
/// Turns an extracted MeshScene into GLB bytes, reporting progress over materials plus meshes and
/// stopping on cancellation.
/// </summary>
internal static class GlbAssembler
{
public static GlbExportResult Assemble(
        MeshScene scene, int webpQuality, ProgressSink progress, CancellationToken cancel)
{
if (cancel.IsCancellationRequested)
            return GlbExportResult.Failed("Export canceled.");
if (scene.IsEmpty)
            return GlbExportResult.Failed("No exportable geometry in this scope.");

// Progress counts one step per material and one per mesh, so 3 materials and 7 meshes report up to
// 10.
int total = scene.Materials.Count + scene.Meshes.Count;
int done = 0;
// Keyed by texture path, ignoring case, so materials sharing a file transcode it once; its count
// is reported as the texture total.
var webpCache = new Dictionary<string, MemoryImage>(StringComparer.OrdinalIgnoreCase);

        // Materials first — transcoding is the expensive step for texture-heavy models.
var materials = new List<MaterialBuilder>(scene.Materials.Count);
foreach (var pod in scene.Materials)
        {
            // Throws rather than returning Failed, so cancellation after this point reaches the
            // caller as an exception.
            cancel.ThrowIfCancellationRequested();
            materials.Add(BuildMaterial(pod, Transcode(pod.BaseColorTexturePath, webpQuality, webpCache)));
            progress(++done, total);
        }

var defaultMaterial = MaterialBuilder.CreateDefault();
// All meshes share one builder, so the file holds a single mesh with one primitive per material.
var group = new MeshBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>("DALTEDOR");

foreach (var pod in scene.Meshes)
        {
            cancel.ThrowIfCancellationRequested();
// An out-of-range material index falls back to the default material instead of throwing.
var material = pod.MaterialIndex >= 0 && pod.MaterialIndex < materials.Count
                ? materials[pod.MaterialIndex]
                : defaultMaterial;
            AppendMesh(group, pod, material);
            progress(++done, total);
}

        // The root matrix carries both the Z-up→Y-up conversion and the units-to-metres scale;
        // it is set again on the root nodes after conversion to the glTF model.
var scene3D = new SceneBuilder();
var rootMatrix = RootMatrix(scene.UnitsToMeters);
scene3D.AddRigidMesh(group, rootMatrix);

var model = scene3D.ToGltf2();
ForceRootNodeMatrix(model, rootMatrix);

var bytes = model.WriteGLB(GlbWriteSettings()).ToArray();
var stats = new ExportStats(
scene.ElementCount, scene.TriangleCount, scene.VertexCount,
            scene.Materials.Count, webpCache.Count, bytes.Length);
return new GlbExportResult(bytes, stats);
}

/// <summary>
/// Maps Z-up to Y-up while scaling: model (x, y, z) becomes (s·x, s·z, −s·y); with millimetres s is
/// 0.001, so (1000, 0, 500) becomes (1, 0.5, 0).
/// </summary>
static Matrix4x4 RootMatrix(double unitsToMeters)
{
var s = (float)unitsToMeters;
return new Matrix4x4(
s, 0, 0, 0,
            0, 0, -s, 0,
            0, s, 0, 0,
            0, 0, 0, 1);
}

static MaterialBuilder BuildMaterial(MaterialPod pod, MemoryImage? baseColorWebp)
{
var mb = new MaterialBuilder(pod.Name)
.WithMetallicRoughnessShader()
.WithMetallicRoughness(pod.Metallic, pod.Roughness)
            .WithEmissive(pod.Emissive);

if (baseColorWebp.HasValue)
        {
            // glTF multiplies factor × texel; keep the factor white so the texture shows at
            // true colour.
mb.WithBaseColor(new Vector4(1, 1, 1, pod.BaseColor.W));
            mb.WithChannelImage(KnownChannel.BaseColor, baseColorWebp.Value);
}
else
        {
            mb.WithBaseColor(pod.BaseColor);
}

// Only transparent materials get BLEND; all others keep the builder's default alpha mode.
if (pod.Transparent) mb.WithAlpha(SharpGLTF.Materials.AlphaMode.BLEND);
return mb;
}

    /// Decodes a source texture and re-encodes it as WebP. Null on any failure — the
    /// material falls back to its flat base colour rather than failing the whole export.
static MemoryImage? Transcode(
        string? path, int webpQuality, Dictionary<string, MemoryImage> cache)
{
if (string.IsNullOrEmpty(path)) return null;
// A cache hit skips the file check, so a path that succeeded once is reused even if the file has
// since gone.
if (cache.TryGetValue(path, out var cached)) return cached;
if (!File.Exists(path)) return null;

try
{
using var image = SixLabors.ImageSharp.Image.Load(path);
var encoder = new WebpEncoder { Quality = webpQuality };
var webp = new MemoryImage(Encode(image, encoder));
// Only successes are cached; a failed path is retried by each material that uses it.
cache[path] = webp;
return webp;
}
catch (Exception ex)
{
Log.Warn($"Texture transcode failed for '{Path.GetFileName(path)}' (using base colour only): {ex.Message}");
return null;
}
}

static byte[] Encode(SixLabors.ImageSharp.Image image, IImageEncoder encoder)
{
using var ms = new MemoryStream();
image.Save(ms, encoder);
return ms.ToArray();
}

static void AppendMesh(
        MeshBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty> meshBuilder,
        MeshPod pod, MaterialBuilder material)
{
var prim = meshBuilder.UsePrimitive(material);
bool hasNormals = pod.HasNormals;
bool hasUvs = pod.HasTexCoords;

for (int i = 0; i < pod.Indices.Length; i += 3)
{
prim.AddTriangle(
Vertex(pod, pod.Indices[i], hasNormals, hasUvs),
Vertex(pod, pod.Indices[i + 1], hasNormals, hasUvs),
Vertex(pod, pod.Indices[i + 2], hasNormals, hasUvs));
}
}

static VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty> Vertex(
        MeshPod pod, int v, bool hasNormals, bool hasUvs)
{
// Positions and normals hold three floats per vertex and UVs two, so vertex 4 reads floats 12 to
// 14 and UVs 8 and 9.
var p = v * 3;
var position = new Vector3(pod.Positions[p], pod.Positions[p + 1], pod.Positions[p + 2]);
var normal = hasNormals
                ? new Vector3(pod.Normals[p], pod.Normals[p + 1], pod.Normals[p + 2])
                : Vector3.UnitZ;
var uv = hasUvs
                ? new Vector2(pod.TexCoords[v * 2], pod.TexCoords[v * 2 + 1])
                : Vector2.Zero;

var geometry = new VertexPositionNormal(position, normal);
var texture = new VertexTexture1(uv);
return new VertexBuilder<VertexPositionNormal, VertexTexture1, VertexEmpty>(geometry, texture);
}

    /// Everything in the group hangs off the Z-up→Y-up root node; instances and meshes sit
    /// below it and must not carry the conversion a second time.
static void ForceRootNodeMatrix(ModelRoot model, Matrix4x4 rootMatrix)
{
// Overwrites every top-level node, so the root must be the only node that carries the conversion.
foreach (var child in model.DefaultScene.VisualChildren)
            child.LocalMatrix = rootMatrix;
}

static WriteSettings GlbWriteSettings()
    => new()
    {
            // Images are stored inside the GLB's binary buffer.
            ImageWriting = ResourceWriteMode.BufferView,
            MergeBuffers = true,
            Validation = SharpGLTF.Validation.ValidationMode.Skip,
};
}
