// A stand-in for Rhino's document objects and materials: plain holders of what the host put in.
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects;

public class RhinoObject
{
    private bool _selected;

    public RhinoObject(GeometryBase geometry)
    {
        Geometry = geometry;
    }

    public RhinoDoc Document { get; internal set; }

    public GeometryBase Geometry { get; }

    public string Name { get; set; } = string.Empty;

    public RenderMaterial RenderMaterial { get; set; }

    public bool IsHidden { get; set; }

    public bool IsLocked { get; set; }

    /// <summary>Rhino keeps no cached render mesh here; the exporter meshes the geometry itself.</summary>
    public Mesh[] GetMeshes(MeshType meshType) => Array.Empty<Mesh>();

    /// <summary>0 when not selected, 2 when selected.</summary>
    public int IsSelected(bool checkSubObjects) => _selected ? 2 : 0;

    /// <summary>Selects or deselects the object and raises the document's selection event.</summary>
    public int Select(bool on)
    {
        SetSelected(on);
        Document?.RaiseSelection(on, all: false);
        return IsSelected(false);
    }

    internal void SetSelected(bool on) => _selected = on && !IsHidden;
}

public sealed class InstanceDefinition
{
    private readonly RhinoObject[] _objects;

    public InstanceDefinition(string name, params RhinoObject[] objects)
    {
        Name = name;
        _objects = objects;
    }

    public string Name { get; }

    public RhinoObject[] GetObjects() => _objects;
}

/// <summary>A block instance: its definition's objects placed by InstanceXform.</summary>
public sealed class InstanceObject : RhinoObject
{
    public InstanceObject(InstanceDefinition definition, Transform xform)
        : base(null)
    {
        InstanceDefinition = definition;
        InstanceXform = xform;
    }

    public InstanceDefinition InstanceDefinition { get; }

    public Transform InstanceXform { get; }
}

public sealed class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;

    public bool LockedObjects { get; set; } = true;

    public bool HiddenObjects { get; set; }

    public bool VisibleFilter { get; set; }
}

public enum TextureType
{
    None,
    Diffuse,
    PBR_BaseColor,
}

public sealed class FileReference
{
    public FileReference(string fullPath)
    {
        FullPath = fullPath;
    }

    public string FullPath { get; }
}

public sealed class Texture
{
    public FileReference FileReference { get; set; }
}

/// <summary>A basic material: diffuse colour, transparency and a bitmap texture.</summary>
public sealed class Material
{
    private string _bitmap;

    public string Name { get; set; } = string.Empty;

    public System.Drawing.Color DiffuseColor { get; set; } = System.Drawing.Color.White;

    /// <summary>0 is opaque, 1 fully transparent.</summary>
    public double Transparency { get; set; }

    public bool IsPhysicallyBased => PhysicallyBased != null;

    public PhysicallyBasedMaterial PhysicallyBased { get; private set; }

    public bool SetBitmapTexture(string filename)
    {
        _bitmap = filename;
        return true;
    }

    /// <summary>Converts in place: diffuse becomes the base colour, transparency the opacity.</summary>
    public void ToPhysicallyBased()
    {
        PhysicallyBased ??= new PhysicallyBasedMaterial
        {
            BaseColor = new Color4f(DiffuseColor),
            Opacity = 1.0 - Transparency,
            Roughness = 0.5,
            BaseColorTexture = _bitmap is null ? null : new Texture { FileReference = new FileReference(_bitmap) },
        };
    }
}

public sealed class PhysicallyBasedMaterial
{
    public Color4f BaseColor { get; set; }

    public Color4f Emission { get; set; }

    public double Opacity { get; set; } = 1.0;

    public double Metallic { get; set; }

    public double Roughness { get; set; }

    internal Texture BaseColorTexture { get; set; }

    public Texture GetTexture(TextureType which) => which == TextureType.PBR_BaseColor ? BaseColorTexture : null;
}
