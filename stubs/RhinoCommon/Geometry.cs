// A stand-in for Rhino's geometry. Meshes are real vertex and face lists; breps, extrusions,
// SubD and surfaces are plain: each holds the mesh that stands for its render mesh (no NURBS
// meshing here).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType
    {
        Default,
        Render,
        Analysis,
        Preview,
        Any,
    }

    public readonly record struct Point3f(float X, float Y, float Z);

    public readonly record struct Vector3f(float X, float Y, float Z);

    public readonly record struct Point2f(float X, float Y);

    public readonly record struct Color4f(float R, float G, float B, float A)
    {
        public Color4f(System.Drawing.Color color)
            : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f)
        {
        }
    }

    public readonly record struct MeshFace(int A, int B, int C, int D)
    {
        public bool IsQuad => C != D;

        public bool IsTriangle => C == D;
    }

    /// <summary>A 4x4 matrix acting on column vectors, as Rhino's.</summary>
    public struct Transform
    {
        private double[,] _m;

        /// <summary>
        /// A Transform that was never written to, whether from new Transform(), default or
        /// Identity, reads as the identity here because the matrix is built on first use; in
        /// RhinoCommon a default Transform is all zeros, and only Transform.Identity gives the
        /// identity.
        /// </summary>
        private double[,] M => _m ??= new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };

        public static Transform Identity => new Transform();

        public double this[int row, int column]
        {
            get => M[row, column];
            set => M[row, column] = value;
        }

        public static Transform Translation(double dx, double dy, double dz)
        {
            var t = new Transform();
            t[0, 3] = dx;
            t[1, 3] = dy;
            t[2, 3] = dz;
            return t;
        }

        public static Transform Scale(double factor)
        {
            var t = new Transform();
            t[0, 0] = t[1, 1] = t[2, 2] = factor;
            return t;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            var product = new Transform();
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    product[r, c] = Enumerable.Range(0, 4).Sum(k => a[r, k] * b[k, c]);
                }
            }
            return product;
        }

        internal (float, float, float) Apply(float x, float y, float z, double w)
        {
            var m = M;
            double Row(int r) => m[r, 0] * x + m[r, 1] * y + m[r, 2] * z + m[r, 3] * w;
            var h = w == 0 ? 1 : Row(3);
            return ((float)(Row(0) / h), (float)(Row(1) / h), (float)(Row(2) / h));
        }
    }

    public abstract class GeometryBase
    {
    }

    public sealed class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh { get; } = new MeshingParameters();
    }

    public sealed class Mesh : GeometryBase
    {
        public Mesh()
        {
            Normals = new MeshVertexNormalList(this);
        }

        public MeshVertexList Vertices { get; } = new MeshVertexList();

        public MeshFaceList Faces { get; } = new MeshFaceList();

        public MeshVertexNormalList Normals { get; }

        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        /// <summary>
        /// The meshing parameters are ignored, and the array holds the brep's own stored mesh
        /// rather than a new one, so changing the result changes the brep; Rhino meshes the brep
        /// anew and returns fresh meshes, often one per face.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => [brep.RenderMesh];

        /// <summary>
        /// The display density is ignored and the SubD's stored mesh itself is returned, where
        /// Rhino builds a new mesh at that density.
        /// </summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd.RenderMesh;

        public static Mesh CreateFromSurface(Surface surface, MeshingParameters meshingParameters) => surface.RenderMesh;

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Vertices.AddRange(Vertices);
            copy.Faces.AddRange(Faces);
            copy.Normals.AddRange(Normals);
            copy.TextureCoordinates.AddRange(TextureCoordinates);
            return copy;
        }

        /// <summary>Moves the vertices, and turns the normals by the same matrix.</summary>
        public bool Transform(Transform xform)
        {
            for (var i = 0; i < Vertices.Count; i++)
            {
                var (x, y, z) = xform.Apply(Vertices[i].X, Vertices[i].Y, Vertices[i].Z, 1);
                Vertices[i] = new Point3f(x, y, z);
            }
            for (var i = 0; i < Normals.Count; i++)
            {
                var (x, y, z) = xform.Apply(Normals[i].X, Normals[i].Y, Normals[i].Z, 0);
                Normals[i] = MeshVertexNormalList.Unit(x, y, z);
            }
            return true;
        }
    }

    public sealed class Brep : GeometryBase
    {
        public Brep(Mesh renderMesh)
        {
            RenderMesh = renderMesh;
        }

        internal Mesh RenderMesh { get; }
    }

    public class Surface : GeometryBase
    {
        public Surface(Mesh renderMesh)
        {
            RenderMesh = renderMesh;
        }

        internal Mesh RenderMesh { get; }
    }

    public sealed class Extrusion : Surface
    {
        public Extrusion(Mesh renderMesh)
            : base(renderMesh)
        {
        }

        /// <summary>
        /// The mesh type is ignored and the stored mesh is always returned, where Rhino returns
        /// null when no mesh of that type has been cached.
        /// </summary>
        public Mesh GetMesh(MeshType meshType) => RenderMesh;

        public Brep ToBrep() => new Brep(RenderMesh);
    }

    public sealed class SubD : GeometryBase
    {
        public SubD(Mesh renderMesh)
        {
            RenderMesh = renderMesh;
        }

        internal Mesh RenderMesh { get; }
    }
}

namespace Rhino.Geometry.Collections
{
    public sealed class MeshVertexList : List<Point3f>
    {
        public int Add(float x, float y, float z)
        {
            Add(new Point3f(x, y, z));
            return Count - 1;
        }
    }

    public sealed class MeshFaceList : List<MeshFace>
    {
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);

        public int AddFace(int a, int b, int c, int d)
        {
            Add(new MeshFace(a, b, c, d));
            return Count - 1;
        }
    }

    public sealed class MeshTextureCoordinateList : List<Point2f>
    {
        public int Add(float s, float t)
        {
            Add(new Point2f(s, t));
            return Count - 1;
        }
    }

    public sealed class MeshVertexNormalList : List<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh)
        {
            _mesh = mesh;
        }

        /// <summary>Each vertex normal is the sum of its faces' area-weighted normals, made unit length.</summary>
        public bool ComputeNormals()
        {
            var sums = new System.Numerics.Vector3[_mesh.Vertices.Count];
            foreach (var face in _mesh.Faces)
            {
                var corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
                var p = corners.Select(i => new System.Numerics.Vector3(_mesh.Vertices[i].X, _mesh.Vertices[i].Y, _mesh.Vertices[i].Z)).ToArray();
                var normal = face.IsQuad
                    ? System.Numerics.Vector3.Cross(p[2] - p[0], p[3] - p[1])
                    : System.Numerics.Vector3.Cross(p[1] - p[0], p[2] - p[0]);
                foreach (var i in corners)
                {
                    sums[i] += normal;
                }
            }
            Clear();
            AddRange(sums.Select(n => Unit(n.X, n.Y, n.Z)));
            return true;
        }

        internal static Vector3f Unit(float x, float y, float z)
        {
            var length = MathF.Sqrt(x * x + y * y + z * z);
            return length > 0 ? new Vector3f(x / length, y / length, z / length) : new Vector3f(0, 0, 0);
        }
    }
}
