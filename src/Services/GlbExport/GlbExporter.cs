/*
 * Turns the Rhino objects in scope into a MeshScene of flat vertex arrays, triangle indices and
 * material descriptions, ready for GLB assembly. Extract walks each top-level object and hands it
 * to AppendObject, which recurses into block definitions with the combined transform and converts
 * every render mesh through ToPod. Materials are converted once per render content id and
 * referenced from meshes by their position in the scene's material list. Only the units-to-metres
 * factor is recorded here; axis and unit conversion are applied later on the glTF root node.
 */
using System.IO;
using System.Numerics;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Daltedor.Rhino.Services.GlbExport;

internal static class GlbExporter
{
/// Drawable Rhino objects in scope. Locked objects export too; hidden ones do not.
    /// Null when the export is canceled or Escape is pressed.
public static MeshScene? Extract(
        RhinoDoc doc, ExportSettings settings, ProgressSink progress, CancellationToken cancel)
{
// Materialised up front so the total is known for progress reporting.
var objects = EnumerateObjects(doc, settings.Scope).ToArray();
int total = objects.Length;

var scene = new MeshScene
{
UnitsToMeters = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters),
};
// Shared across the whole walk, nested instances included, so a material seen in several blocks
// still yields one entry.
var materialIndex = new Dictionary<Guid, int>();

bool escaped = false;
// The lambda writes the captured local; the finally block detaches it so the handler never
// outlives this call.
EventHandler onEscape = (_, _) => escaped = true;
RhinoApp.EscapeKeyPressed += onEscape;
try
{
// RhinoApp.Wait runs when i & 0xF is zero, i.e. at i = 0, 16, 32 and so on, once every 16 objects.
for (var i = 0; i < total; i++)
{
                    // Pump the message loop periodically so Rhino stays responsive and
                    // Escape is noticed on large models.
if ((i & 0xF) == 0) RhinoApp.Wait();
if (escaped || cancel.IsCancellationRequested) return null;

// Top-level objects start with the identity transform and transformed false, so their document
// meshes are read without copying; an object counts as an element only if it added at least one
// mesh.
if (AppendObject(scene, objects[i], Transform.Identity, transformed: false, materialIndex))
scene.ElementCount++;
progress(i + 1, total);
}
}
finally
{
RhinoApp.EscapeKeyPressed -= onEscape;
}
return scene;
}

static IEnumerable<RhinoObject> EnumerateObjects(RhinoDoc doc, ExportScope scope)
    => scope == ExportScope.Selected
            ? doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false)
            : doc.Objects.GetObjectList(new ObjectEnumeratorSettings
{
NormalObjects = true,
LockedObjects = true,
HiddenObjects = false,
VisibleFilter = true,
});

    /// Expands block instances by pushing the transform onto their definition's objects.
static bool AppendObject(
        MeshScene scene, RhinoObject obj, Transform xform, bool transformed,
        Dictionary<Guid, int> materialIndex)
{
if (obj is InstanceObject instance)
        {
// For nested blocks the instance's own placement is applied first, then the enclosing transform.
var child = xform * instance.InstanceXform;
var appended = false;
// The |= operator does not short-circuit, so every inner object is appended even after one
// succeeds.
foreach (var inner in instance.InstanceDefinition.GetObjects())
appended |= AppendObject(scene, inner, child, transformed: true, materialIndex);
return appended;
}

var meshes = RenderMeshesFor(obj);
// Objects that yield no mesh add no material entry and are not counted.
if (meshes.Length == 0) return false;

int material = ResolveMaterial(scene, obj, materialIndex);
var appendedAny = false;
foreach (var source in meshes)
        {
if (source is null) continue;
var pod = ToPod(source, xform, transformed, material);
if (pod is null) continue;

scene.Meshes.Add(pod);
scene.VertexCount += pod.VertexCount;
scene.TriangleCount += pod.TriangleCount;
appendedAny = true;
}
return appendedAny;
}

    /// The document's cached render mesh, falling back to meshing the geometry directly
    /// when there is none.
static Mesh[] RenderMeshesFor(RhinoObject obj)
        => obj.GetMeshes(MeshType.Render) is { Length: > 0 } cached
                ? cached
                : CreateRenderMeshes(obj.Geometry) ?? [];

/// <summary>
/// Extrusions try their own render mesh, then a Brep conversion, and give null if both fail; SubD
/// is meshed at density 1; unsupported geometry gives null, which RenderMeshesFor turns into an
/// empty array.
/// </summary>
static Mesh[]? CreateRenderMeshes(GeometryBase geometry)
{
switch (geometry)
        {
case Brep brep:
return Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
case Extrusion extrusion
when extrusion.GetMesh(MeshType.Render) is { } extruded:
return [extruded];
case Extrusion extrusion
when extrusion.ToBrep() is { } openBrep:
return Mesh.CreateFromBrep(openBrep, MeshingParameters.FastRenderMesh);
case Extrusion:
return null;
case SubD subD
when Mesh.CreateFromSubD(subD, 1) is { } smooth:
return [smooth];
case Surface surface
when Mesh.CreateFromSurface(surface, MeshingParameters.FastRenderMesh) is { } tessellated:
return [tessellated];
case Mesh mesh:
return [mesh];
default:
return null;
}
}

    /// One material per distinct render content, converted once from
    /// <see cref="RenderMaterial.ToMaterial"/> and cached by content id.
static int ResolveMaterial(
        MeshScene scene, RhinoObject obj, Dictionary<Guid, int> cache)
{
var rm = obj.RenderMaterial;
// Objects without a render material all share the Guid.Empty key and so one default material.
var id = (rm as RenderContent)?.Id ?? Guid.Empty;

if (cache.TryGetValue(id, out var existing)) return existing;

// The index equals the new entry's position in scene.Materials, which is what MeshPod stores.
int index = scene.Materials.Count;
        scene.Materials.Add(BuildMaterialPod(rm, index));
cache[id] = index;
return index;
}

static MaterialPod BuildMaterialPod(RenderMaterial? rm, int index)
{
// Names follow first appearance: DALTEDOR_0, DALTEDOR_1 and so on.
var name = $"DALTEDOR_{index}";
if (rm is null) return new MaterialPod(name, DefaultBaseColor, 0f, 1f, Vector3.Zero, false, null);

var material = rm.ToMaterial(RenderTexture.TextureGeneration.Disallow);
if (!material.IsPhysicallyBased) material.ToPhysicallyBased();

var pbr = material.PhysicallyBased;
// Same fallback as a missing render material: grey 0.8, metallic 0, roughness 1, no emission,
// opaque, no texture.
if (pbr is null) return new MaterialPod(name, DefaultBaseColor, 0f, 1f, Vector3.Zero, false, null);

var baseColor = pbr.BaseColor;
var emission = pbr.Emission;
// Opacity becomes the base colour's alpha; opacity 0.5 or base alpha below 0.999 sets the
// transparent flag.
var opacity = (float)pbr.Opacity;

return new MaterialPod(
name,
new Vector4(baseColor.R, baseColor.G, baseColor.B, opacity),
(float)pbr.Metallic,
(float)pbr.Roughness,
new Vector3(emission.R, emission.G, emission.B),
opacity < 0.999f || baseColor.A < 0.999f,
ResolveBaseColorTexturePath(pbr));
}

    /// The authored colour map on disk, or null when the material is flat or the file
    /// can't be found.
static string? ResolveBaseColorTexturePath(PhysicallyBasedMaterial pbr)
{
// A PBR base-colour texture wins; a diffuse texture is the fallback.
var texture = pbr.GetTexture(TextureType.PBR_BaseColor)
                      ?? pbr.GetTexture(TextureType.Diffuse);
var path = texture?.FileReference?.FullPath;
return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path;
}

    /// Block-instance geometry is pre-transformed here; units and axes stay as modelled and
    /// are converted on the glTF root node.
static MeshPod? ToPod(Mesh source, Transform xform, bool transformed, int materialIndex)
{
var mesh = source;
bool owned = false;
// Only instance geometry is copied before transforming, so document meshes are never altered;
// owned records whether mesh is a private copy.
if (transformed)
        {
mesh = source.DuplicateMesh();
mesh.Transform(xform);
owned = true;
}

int count = mesh.Vertices.Count;
        if (count == 0 || mesh.Faces.Count == 0) return null;

if (mesh.Normals.Count != count)
        {
// Normals are computed on a copy so the document mesh stays untouched.
if (!owned) { mesh = mesh.DuplicateMesh(); owned = true; }
mesh.Normals.ComputeNormals();
}

var positions = new float[count * 3];
for (var i = 0; i < count; i++)
        {
var v = mesh.Vertices[i];
positions[i * 3] = v.X;
            positions[i * 3 + 1] = v.Y;
            positions[i * 3 + 2] = v.Z;
}

var normals = System.Array.Empty<float>();
// If normals still don't match the vertex count, the array stays empty and HasNormals-style checks
// downstream see none.
if (mesh.Normals.Count == count)
        {
normals = new float[count * 3];
for (var i = 0; i < count; i++)
        {
var n = mesh.Normals[i];
normals[i * 3] = n.X;
                normals[i * 3 + 1] = n.Y;
                normals[i * 3 + 2] = n.Z;
}
}

var uvs = System.Array.Empty<float>();
// Texture coordinates are kept only when there is exactly one per vertex.
if (mesh.TextureCoordinates.Count == count)
        {
uvs = new float[count * 2];
for (var i = 0; i < count; i++)
        {
var t = mesh.TextureCoordinates[i];
uvs[i * 2] = t.X;
                uvs[i * 2 + 1] = t.Y;
}
}

        // Quad faces fan into two triangles; export is always triangulated.
var indices = new List<int>(mesh.Faces.Count * 3);
// A quad A,B,C,D gives triangles (A,B,C) and (A,C,D); 10 quads give 60 indices, so the list grows
// beyond its initial capacity of 30.
for (var i = 0; i < mesh.Faces.Count; i++)
        {
var f = mesh.Faces[i];
indices.Add(f.A); indices.Add(f.B); indices.Add(f.C);
if (f.IsQuad) { indices.Add(f.A); indices.Add(f.C); indices.Add(f.D); }
}

return new MeshPod(positions, normals, uvs, indices.ToArray(), materialIndex);
}

/// <summary>
/// Light grey used whenever no physically based colour is available.
/// </summary>
static readonly System.Numerics.Vector4 DefaultBaseColor = new(0.8f, 0.8f, 0.8f, 1f);
}
