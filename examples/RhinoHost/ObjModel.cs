// Opens a Wavefront .obj model as a Rhino document, as Rhino's importer would: each object (o or
// g) is a mesh object, and each material of its .mtl a render material.
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace RhinoHost;

/// <summary>
/// Reads a Wavefront OBJ file and the MTL files it names into a new millimetre RhinoDoc that always
/// has one perspective view and one page view. Read streams the OBJ lines and collects vertex
/// positions, texture coordinates and normals into lists that are shared by the whole file. Face
/// lines build the current mesh. An o, g or usemtl line flushes that mesh into the document as an
/// object, using the current name and the active render material. ReadMaterials turns each newmtl
/// block into a basic render material, keyed by its name, which usemtl then picks.
/// </summary>
internal static class ObjModel
{
    /// <summary>An empty document when path is null; a page view and a model view either way.</summary>
    public static RhinoDoc Open(string? path)
    {
        // The full path is resolved against the current directory, so a relative argument names
        // the same file that Read opens. An untitled document gets an empty path.
        var doc = new RhinoDoc(path is null ? string.Empty : Path.GetFullPath(path), UnitSystem.Millimeters);
        // Both views are added even for an empty document, because Program's layout and
        // perspective commands take the first view of each type.
        doc.Views.Add(new RhinoView("Perspective", 800, 600));
        doc.Views.Add(new RhinoPageView("Page 1", 1100, 850));
        if (path is not null)
        {
            Read(doc, Path.GetFullPath(path));
        }
        return doc;
    }

    private static void Read(RhinoDoc doc, string path)
    {
        var positions = new List<Point3f>();
        var uvs = new List<Point2f>();
        var normals = new List<Vector3f>();
        var materials = new Dictionary<string, RenderMaterial>();
        var name = Path.GetFileNameWithoutExtension(path);
        RenderMaterial? material = null;
        Mesh? mesh = null;
        // Maps a corner's text, such as "3/1/2", to the mesh vertex it became. It is reset with
        // each new mesh, so corners are shared only within one object.
        Dictionary<string, int> corners = new();
        // These flags drop to false as soon as any corner of the current mesh lacks a texture or
        // normal index. Flush then clears that whole list, so it never has fewer entries than
        // there are vertices.
        bool withUvs = true, withNormals = true;

        // A mesh with no faces is dropped. The name and material stay set after a flush, so a
        // usemtl inside an object gives its second part the same name.
        void Flush()
        {
            if (mesh is { Faces.Count: > 0 })
            {
                if (!withUvs) mesh.TextureCoordinates.Clear();
                if (!withNormals) mesh.Normals.Clear();
                doc.Objects.Add(new RhinoObject(mesh) { Name = name, RenderMaterial = material });
            }
            mesh = null;
        }

        foreach (var raw in File.ReadLines(path))
        {
            // Text after '#' is ignored, and only spaces separate fields.
            var parts = raw.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            // Invariant culture makes "1.5" parse the same whatever the machine's locale.
            float F(int i) => float.Parse(parts[i], CultureInfo.InvariantCulture);
            switch (parts[0])
            {
                case "v": positions.Add(new Point3f(F(1), F(2), F(3))); break;
                case "vt": uvs.Add(new Point2f(F(1), F(2))); break;
                case "vn": normals.Add(new Vector3f(F(1), F(2), F(3))); break;
                // The name is every word after the keyword, so "g left wing" gives "left wing",
                // and a bare "g" gives an empty name.
                case "o" or "g": Flush(); name = string.Join(' ', parts[1..]); break;
                // The MTL file is looked up next to the OBJ file.
                case "mtllib": ReadMaterials(Path.Combine(Path.GetDirectoryName(path)!, parts[1]), materials); break;
                // A material name that is not in the library gives null, which leaves the
                // following mesh without a render material.
                case "usemtl": Flush(); material = materials.GetValueOrDefault(parts[1]); break;
                case "f":
                    // A mesh starts lazily at the first face after a flush, and its flags start
                    // true again.
                    if (mesh is null)
                    {
                        mesh = new Mesh();
                        corners = new();
                        withUvs = withNormals = true;
                    }
                    var face = new List<int>();
                    foreach (var corner in parts[1..])
                    {
                        // A repeated corner reuses its vertex, which keeps neighbouring faces
                        // connected. The same position with a different texture or normal index
                        // becomes a separate vertex, as at a UV seam.
                        if (!corners.TryGetValue(corner, out var index))
                        {
                            var ids = corner.Split('/');
                            // A field that is absent or empty gives -1. For example, "4//2" has no
                            // texture index.
                            int At(int i, int count) => i < ids.Length && ids[i].Length > 0 ? Index(ids[i], count) : -1;
                            // Each index is resolved against the entries read so far. With 10
                            // normals, "5/2/-1" gives v 4, t 1 and n 9.
                            var (v, t, n) = (At(0, positions.Count), At(1, uvs.Count), At(2, normals.Count));
                            index = mesh.Vertices.Add(positions[v].X, positions[v].Y, positions[v].Z);
                            // Texture coordinates and normals are appended in step with the
                            // vertices, so they share indices as long as every corner has them.
                            if (t >= 0) mesh.TextureCoordinates.Add(uvs[t]); else withUvs = false;
                            if (n >= 0) mesh.Normals.Add(normals[n]); else withNormals = false;
                            corners[corner] = index;
                        }
                        face.Add(index);
                    }
                    // Quads stay quads, and other polygons are fanned from their first corner. A
                    // pentagon a b c d e becomes the triangles abc, acd and ade. Faces with fewer
                    // than three corners add nothing.
                    if (face.Count == 4) mesh.Faces.AddFace(face[0], face[1], face[2], face[3]);
                    else for (var i = 1; i + 1 < face.Count; i++) mesh.Faces.AddFace(face[0], face[i], face[i + 1]);
                    break;
            }
        }
        // The last mesh has no o, g or usemtl after it, so it is flushed here.
        Flush();
    }

    /// <summary>OBJ indices count from 1, or back from the end when negative.</summary>
    private static int Index(string text, int count)
    {
        var i = int.Parse(text, CultureInfo.InvariantCulture);
        // OBJ indices start at 1, so "1" gives 0. A negative index counts back from the end: "-1"
        // with count 10 gives 9, the last entry.
        return i < 0 ? count + i : i - 1;
    }

    /// <summary>Kd is the colour, d the opacity and map_Kd the colour texture of each newmtl.</summary>
    private static void ReadMaterials(string path, Dictionary<string, RenderMaterial> materials)
    {
        Material? current = null;
        foreach (var raw in File.ReadLines(path))
        {
            var parts = raw.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line with fewer than two fields, such as a bare keyword, is skipped.
            if (parts.Length < 2) continue;
            // The value is clamped to 0..1, then scaled and rounded to even. For example, 0.5
            // gives 127.5, which rounds to 128.
            int Byte(int i) => (int)Math.Round(255 * Math.Clamp(double.Parse(parts[i], CultureInfo.InvariantCulture), 0, 1));
            switch (parts[0])
            {
                case "newmtl":
                    // A later newmtl with the same name replaces the earlier entry. Kd, d and
                    // map_Kd lines that come before any newmtl are ignored.
                    current = new Material { Name = parts[1] };
                    materials[parts[1]] = RenderMaterial.CreateBasicMaterial(current, null);
                    break;
                case "Kd" when current != null:
                    current.DiffuseColor = System.Drawing.Color.FromArgb(Byte(1), Byte(2), Byte(3));
                    break;
                case "d" when current != null:
                    // OBJ gives opacity, while Transparency is its complement. For example, d 0.8
                    // gives a transparency of about 0.2.
                    current.Transparency = 1 - double.Parse(parts[1], CultureInfo.InvariantCulture);
                    break;
                case "map_Kd" when current != null:
                    // The last field is taken as the file name, so texture options written before
                    // it are skipped. The name is resolved next to the MTL file.
                    current.SetBitmapTexture(Path.Combine(Path.GetDirectoryName(path)!, parts[^1]));
                    break;
            }
        }
    }
}
