// Replaces SharpGLTF.Toolkit: the vertex types GlbAssembler builds its triangles from.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes;

/// <summary>The geometry part of a vertex: where it is and which way it faces.</summary>
public interface IVertexGeometry
{
    Vector3 GetPosition();

    Vector3 GetNormal();
}

/// <summary>The material part of a vertex: its texture coordinates.</summary>
public interface IVertexMaterial
{
    Vector2 GetTexCoord();
}

/// <summary>The skinning part of a vertex; GlbAssembler uses none.</summary>
public interface IVertexSkinning
{
}

public readonly record struct VertexPositionNormal(Vector3 Position, Vector3 Normal) : IVertexGeometry
{
    public Vector3 GetPosition() => Position;

    public Vector3 GetNormal() => Normal;
}

public readonly record struct VertexTexture1(Vector2 TexCoord) : IVertexMaterial
{
    public Vector2 GetTexCoord() => TexCoord;
}

public readonly record struct VertexEmpty : IVertexSkinning;
