using System.Numerics;
using Daltedor.Rhino.Services;
using Daltedor.Rhino.Services.GlbExport;
using Daltedor.Rhino.UI;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using SharpGLTF.Schema2;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static Daltedor.Rhino.Tests.Harness;
using Mesh = Rhino.Geometry.Mesh;
using RhinoMaterial = Rhino.DocObjects.Material;

namespace Daltedor.Rhino.Tests;

public class GlbAssemblerTests
{
    /// <summary>
    /// The second vertex sits at (x+1000, 0, 500), which the first test traces through the unit
    /// scale and the axis change.
    /// </summary>
    private static MeshPod Triangle(int material, float x = 0) =>
        new([x, 0, 0, x + 1000, 0, 500, x, 1000, 0], [], [0, 0, 1, 0, 0, 1], [0, 1, 2], material);

    [Fact]
    public void GlbIsYUpInMetresWithOneMaterialEachAndAWebpTexture()
    {
        var png = Path.Combine(Home, "texture.png");
        new Image<Rgba32>(4, 4, new Rgba32(200, 10, 10)).SaveAsPng(png);
        // 0.001 means one scene unit is one millimetre, so 1000 units become 1 m.
        var scene = new MeshScene { UnitsToMeters = 0.001 };
        scene.Materials.Add(new MaterialPod("textured", new Vector4(0.2f, 0.3f, 0.4f, 0.5f), 0.1f, 0.7f, Vector3.Zero, true, png));
        scene.Materials.Add(new MaterialPod("flat", new Vector4(0.2f, 0.3f, 0.4f, 1f), 0f, 1f, Vector3.Zero, false, null));
        scene.Meshes.Add(Triangle(0));
        scene.Meshes.Add(Triangle(1, 5000));
        // Material index 7 has no entry in Materials, and the assembled GLB gives it a third
        // material named Default.
        scene.Meshes.Add(Triangle(7, 9000));

        var result = GlbAssembler.Assemble(scene, 75, (_, _) => { }, CancellationToken.None);
        var model = ModelRoot.ParseGLB(result.GlbBytes);

        var root = model.DefaultScene.VisualChildren.Single();
        var corner = model.LogicalMeshes.Single().Primitives[0].GetVertexAccessor("POSITION").AsVector3Array()[1];
        // Worked example: the accessor's (1000, 0, 500) times 0.001 is (1, 0, 0.5), and the root's
        // world matrix turns Z-up into Y-up, giving (1, 0.5, 0).
        var world = Vector3.Transform(corner, root.WorldMatrix);
        Assert.Equal(1f, world.X, 4);
        Assert.Equal(0.5f, world.Y, 4);
        Assert.Equal(0f, world.Z, 4);
        var primitive = model.LogicalMeshes.Single().Primitives[0];
        // The normal is still +Z in the vertex data, so the axis change sits in the node
        // transform, not in the vertices.
        Assert.Equal(Vector3.UnitZ, primitive.GetVertexAccessor("NORMAL").AsVector3Array()[1]);
        Assert.Equal(new Vector2(1, 0), primitive.GetVertexAccessor("TEXCOORD_0").AsVector2Array()[1]);
        Assert.Equal([0, 1, 2], primitive.GetIndices().Select(i => (int)i));

        // Materials keep the scene's order, with Default added last for the missing index.
        Assert.Equal(["textured", "flat", "Default"], model.LogicalMaterials.Select(m => m.Name));
        var textured = model.LogicalMaterials[0];
        Assert.Equal(SharpGLTF.Schema2.AlphaMode.BLEND, textured.Alpha);
        // Given (0.2, 0.3, 0.4, 0.5), the textured material's base colour becomes white while
        // keeping alpha 0.5, so the texture alone sets the colour.
        Assert.Equal(new Vector4(1, 1, 1, 0.5f), textured.FindChannel("BaseColor")!.Value.Color);
        Assert.True(textured.FindChannel("BaseColor")!.Value.Texture.PrimaryImage.Content.IsWebp);
        // The flat material has alpha 1, so it stays opaque.
        Assert.Equal(SharpGLTF.Schema2.AlphaMode.OPAQUE, model.LogicalMaterials[1].Alpha);
        Assert.Equal((1, 1), (result.Stats.TextureCount, model.LogicalImages.Count));
    }

    [Fact]
    public void EmptyOrCanceledScenesFail()
    {
        // A scene with no meshes fails with a message rather than an empty GLB.
        Assert.Equal("No exportable geometry in this scope.", GlbAssembler.Assemble(new MeshScene(), 75, (_, _) => { }, CancellationToken.None).ErrorMessage);
        var scene = new MeshScene();
        scene.Meshes.Add(Triangle(0));
        // An already-canceled token fails before any output is built.
        Assert.Equal("Export canceled.", GlbAssembler.Assemble(scene, 75, (_, _) => { }, new CancellationToken(true)).ErrorMessage);
    }
}

public class GlbExporterTests
{
    private static Mesh Quad(float x)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(x, 0, 0);
        mesh.Vertices.Add(x + 1, 0, 0);
        mesh.Vertices.Add(x + 1, 1, 0);
        mesh.Vertices.Add(x, 1, 0);
        // The unit square's one quad face is split into two triangles, 0,1,2 and 0,2,3.
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }

    private static MeshScene Extract(RhinoDoc doc, ExportScope scope, CancellationToken cancel = default) =>
        GlbExporter.Extract(doc, new ExportSettings(scope), (_, _) => { }, cancel);

    [Fact]
    public void ObjectsInScopeAreReadWithTheirBlocksAndRenderMeshes()
    {
        // A millimetre document gives UnitsToMeters 0.001.
        var doc = new RhinoDoc("/models/scene.3dm", UnitSystem.Millimeters);
        var shared = RenderMaterial.CreateBasicMaterial(new RhinoMaterial(), doc);
        var plain = doc.Objects.Add(new RhinoObject(Quad(0)) { RenderMaterial = shared });
        // Locked objects are still exported; only the hidden one below is left out.
        doc.Objects.Add(new RhinoObject(new Brep(Quad(10))) { RenderMaterial = shared, IsLocked = true });
        doc.Objects.Add(new RhinoObject(new Extrusion(Quad(20))));
        doc.Objects.Add(new RhinoObject(new SubD(Quad(30))));
        doc.Objects.Add(new RhinoObject(new Surface(Quad(40))));
        doc.Objects.Add(new RhinoObject(Quad(50)) { IsHidden = true });
        var blockMesh = Quad(0);
        var inner = new InstanceDefinition("inner", new RhinoObject(blockMesh));
        var outer = new InstanceDefinition("outer", new InstanceObject(inner, Transform.Translation(1, 0, 0)));
        // Worked example: block vertex (0,0,0) is moved by 1 to (1,0,0), then scaled by 2 to
        // (2,0,0), the first position of the last mesh.
        doc.Objects.Add(new InstanceObject(outer, Transform.Scale(2)));

        var scene = Extract(doc, ExportScope.Visible);
        Assert.Equal(0.001, scene.UnitsToMeters);
        // Six visible elements, each a quad split into 2 triangles, give 12 triangles.
        Assert.Equal(6, scene.ElementCount);
        Assert.Equal(12, scene.TriangleCount);
        // Two objects use the same render material, which appears only once among the two
        // materials.
        Assert.Equal(2, scene.Materials.Count);
        Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, scene.Meshes[0].Indices);
        Assert.Equal(new[] { 0f, 0f, 1f }, scene.Meshes[0].Normals[..3]);
        Assert.Equal(new[] { 2f, 0f, 0f }, scene.Meshes[^1].Positions[..3]);
        // The block's own mesh is unchanged, so the transforms were applied to a copy.
        Assert.Equal(0f, blockMesh.Vertices[0].X);

        plain.Select(true);
        // Selected scope reads only the one selected mesh.
        Assert.Single(Extract(doc, ExportScope.Selected).Meshes);
    }

    [Fact]
    public void EscapeOrCancelDuringTheReadGivesNull()
    {
        var doc = new RhinoDoc("/models/scene.3dm", UnitSystem.Meters);
        doc.Objects.Add(new RhinoObject(Quad(0)));
        // A token canceled before the read returns null rather than a partial scene.
        Assert.Null(Extract(doc, ExportScope.Visible, new CancellationToken(true)));
        Assert.Null(Ui(() =>
        {
            // The posted Escape reaches the loop while Extract runs on the UI thread, so the read
            // stops and returns null.
            Application.Instance.AsyncInvoke(RhinoApp.PressEscape);
            return Extract(doc, ExportScope.Visible);
        }));
        // A later read succeeds, so the Escape did not stay pending.
        Assert.NotNull(Ui(() => Extract(doc, ExportScope.Visible)));
    }
}

public class UploadPipelineTests
{
    private static string LinkedKey()
    {
        var key = Guid.NewGuid().ToString();
        // Visiting the login page with a fresh eid links that key on the server, as the browser
        // does in Harness.Link.
        Http.GetStringAsync($"{Server.Urls.First()}/login?eid={key}").Wait();
        return key;
    }

    private static UploadJob ModelJob(string key, ProjectIdentity identity, string existing = null, string thumbnail = "")
    {
        var scene = new MeshScene();
        scene.Meshes.Add(new MeshPod([0, 0, 0, 1, 0, 0, 0, 1, 0], [], [], [0, 1, 2], 0));
        return new UploadJob
        {
            Kind = ExportScope.Visible,
            Scene = scene,
            Identity = identity,
            ExistingAssetId = existing,
            ThumbnailDataUrl = thumbnail,
            ApiKey = key,
            Build = new BuildIdentity("1.0.0", "8", ""),
            DisplayNameFallback = "model",
        };
    }

    private static UploadJob Run(UploadJob job)
    {
        // Done is checked whether the job succeeded or not.
        UploadPipeline.RunAsync(job).Wait();
        Assert.True(job.Done);
        return job;
    }

    [Fact]
    public void ASecondExportOfTheSameFileFindsItAndAddsAVersion()
    {
        var key = LinkedKey();
        var identity = new ProjectIdentity(Guid.NewGuid().ToString(), "a.3dm");
        var first = Run(ModelJob(key, identity, thumbnail: "data:text/plain;base64,AAAA"));
        // The same identity lets the second run find the first asset and add version 2 instead of
        // creating a new asset.
        var second = Run(ModelJob(key, identity));
        Assert.True(first.Success, first.FailureReason);
        Assert.Equal((false, 1), (first.IsUpdate, first.VersionNumber));
        Assert.Equal((first.AssetId, true, 2), (second.AssetId, second.IsUpdate, second.VersionNumber));
    }

    [Fact]
    public void ServiceStatusesBecomeTheCardsMessages()
    {
        // The server never linked "nobody", so it answers 401.
        var unlinked = Run(ModelJob("nobody", ProjectIdentity.Empty));
        Assert.Equal((401, "Your DALTEDOR account is no longer linked. Re-link to continue."), (unlinked.HttpStatus, unlinked.FailureReason));

        // The server has no asset called "deleted", so updating it gives 404.
        var gone = Run(ModelJob(LinkedKey(), ProjectIdentity.Empty, existing: "deleted"));
        Assert.Equal((404, "The asset you were updating was deleted. Export as new to continue."), (gone.HttpStatus, gone.FailureReason));

        Assert.Equal("DALTEDOR is temporarily unavailable. Try again in a moment.", ModelUpload.UserMessageFor(ModelUpload.ClassifyStatus(503)));
        Assert.Equal("Something went wrong. Try again.", ModelUpload.UserMessageFor(ModelUpload.ClassifyStatus(418)));

        var canceled = ModelJob("nobody", ProjectIdentity.Empty);
        // Canceling before the run ends the job as canceled, with no failure reason.
        canceled.Cancellation.Cancel();
        Run(canceled);
        Assert.True(canceled.Canceled);
        Assert.Null(canceled.FailureReason);
    }

    [Fact]
    public void AGlbOver200MegabytesFailsBeforeAnyRequest()
    {
        var x = Assert.Throws<UploadHttpException>(() =>
            ModelUpload.PutGlbToAzureAsync("http://127.0.0.1:9/never", new byte[200_000_001]).GetAwaiter().GetResult());
        Assert.Equal(413, x.Status);
        Assert.Equal(UploadStatus.PayloadTooLarge, ModelUpload.ClassifyStatus(x.Status));
    }
}

public class AddonStatusTests
{
    [Fact]
    public void UnknownValuesDegradeAndEmptyPartsAreDropped()
    {
        // Unknown linkage and status values become "unknown" and "ok"; an empty message and a
        // project without a name become null.
        var result = ModelUpload.ParseAddonStatus("""{"linkage":"weird","status":"new","message":{},"targetProject":{"shortId":"x"}}""");
        Assert.Equal(("unknown", "ok"), (result.Linkage, result.Status));
        Assert.Null(result.Message);
        Assert.Null(result.TargetProject);
        var named = ModelUpload.ParseAddonStatus("""{"linkage":"linked","status":"blocked","message":{"title":"T"},"targetProject":{"name":"P","shortId":7}}""");
        Assert.Equal(("linked", "blocked"), (named.Linkage, named.Status));
        // A message with only a title gets empty strings for its other parts.
        Assert.Equal(new AddonStatusMessage("T", "", ""), named.Message);
        // A numeric shortId is not a string, so it is dropped to null while the name is kept.
        Assert.Equal(new AddonTargetProject("P", null), named.TargetProject);
    }

    [Fact]
    public void MalformedBodiesGiveNull()
    {
        // Text that is not JSON, a top-level array, or a field of the wrong type each give null.
        Assert.Null(ModelUpload.ParseAddonStatus("not json"));
        Assert.Null(ModelUpload.ParseAddonStatus("[]"));
        Assert.Null(ModelUpload.ParseAddonStatus("""{"linkage":5}"""));
        Assert.Null(ModelUpload.ParseAddonStatus("""{"message":{"title":true}}"""));
    }
}

public class IdentityTests
{
    [Fact]
    public void BuildIdentityEscapesValuesAndLeavesOutEmptyOnes()
    {
        var build = new BuildIdentity("", "", "linux mint");
        // An empty add-on version becomes 0.0.0, the empty second part is left out, and the space
        // is escaped as %20.
        Assert.Equal("host=rhino&addonVersion=0.0.0&os=linux%20mint", build.QueryString());
        // The eid is escaped too, so its & and = cannot start new query fields.
        Assert.Equal($"{Constants.DaltedorUrl}/login?eid=a%26b%3Dc&host=rhino&addonVersion=0.0.0&os=linux%20mint", build.LoginUrl("a&b=c"));
    }

    [Fact]
    public void PathSpellingsHashAlikeAndTheProjectIdIsWrittenOnce()
    {
        var windows = new RhinoDoc(@"C:\Models\A.3dm", UnitSystem.Millimeters);
        var other = new RhinoDoc("c:/models/a.3dm", UnitSystem.Millimeters);
        windows.Strings.SetString("DALTEDOR", "projectId", "p1");
        other.Strings.SetString("DALTEDOR", "projectId", "p1");
        // Backslashes, forward slashes and letter case give the same hash for one path.
        Assert.Equal(ModelIdentity.ComputeForCurrentProject(windows).SourceFileHash, ModelIdentity.ComputeForCurrentProject(other).SourceFileHash);

        var fresh = new RhinoDoc("/models/b.3dm", UnitSystem.Millimeters);
        var peeked = ModelIdentity.PeekForCurrentProject(fresh);
        var computed = ModelIdentity.ComputeForCurrentProject(fresh);
        // Peek does not write a project id, so it differs until Compute writes one; after that
        // both return the same identity.
        Assert.NotEqual(peeked, computed);
        Assert.Equal(computed, ModelIdentity.ComputeForCurrentProject(fresh));
        Assert.Equal(computed, ModelIdentity.PeekForCurrentProject(fresh));
        Assert.Equal("b.3dm", computed.SourceFileName);
        // A document with no path gives an empty identity.
        Assert.True(ModelIdentity.ComputeForCurrentProject(new RhinoDoc("", UnitSystem.Millimeters)).IsEmpty);
    }
}

public class PreferenceTests
{
    [Fact]
    public void StoredValuesOutOfRangeLoadAsTheDefaults()
    {
        // Kind 7, scope 9 and a timestamp of "soon" are all out of range, so they load as 1, 1 and
        // 0.
        Start(settings: new() { ["lastExportKind"] = "7", ["last3dExportScope"] = "9", ["lastExportSuccessAt"] = "soon" });
        var prefs = PreferencesManager.Load();
        Assert.Equal((1, 1, 0L), (prefs.LastExportKind, prefs.Last3dExportScope, prefs.LastExportSuccessAt));
        Assert.Equal(ExportScope.Visible, PreferencesManager.ToScope(prefs));
        PreferencesManager.SetScope(prefs, ExportScope.Selected);
        PreferencesManager.SetScope(prefs, ExportScope.Image);
        Assert.Equal(ExportScope.Image, PreferencesManager.ToScope(prefs));
        // Choosing Image after Selected keeps the 3D scope as Selected, stored as 0.
        Assert.Equal(0, prefs.Last3dExportScope);
    }

    [Fact]
    public void RelativeTimeFallsIntoItsBuckets()
    {
        var now = DateTimeOffset.UnixEpoch.AddYears(50);
        string Ago(TimeSpan span) => RelativeTime.Format(now - span, now);
        Assert.Equal("never", RelativeTime.Format(0));
        // A time 30 s in the future still reads "just now".
        Assert.Equal("just now", Ago(TimeSpan.FromSeconds(-30)));
        Assert.Equal("just now", Ago(TimeSpan.FromSeconds(44)));
        // The boundaries run 45 s to a minute, 60 min to an hour, 24 h to yesterday, 59 days to a
        // month and 365 days to a year.
        Assert.Equal("a minute ago", Ago(TimeSpan.FromSeconds(45)));
        Assert.Equal("59 minutes ago", Ago(TimeSpan.FromMinutes(59)));
        Assert.Equal("an hour ago", Ago(TimeSpan.FromMinutes(60)));
        Assert.Equal("23 hours ago", Ago(TimeSpan.FromHours(23)));
        Assert.Equal("yesterday", Ago(TimeSpan.FromHours(24)));
        Assert.Equal("29 days ago", Ago(TimeSpan.FromDays(29)));
        Assert.Equal("a month ago", Ago(TimeSpan.FromDays(59)));
        Assert.Equal("2 months ago", Ago(TimeSpan.FromDays(60)));
        Assert.Equal("12 months ago", Ago(TimeSpan.FromDays(364)));
        Assert.Equal("a year ago", Ago(TimeSpan.FromDays(365)));
        Assert.Equal("2 years ago", Ago(TimeSpan.FromDays(730)));
    }

    [Fact]
    public void UploadTargetReportsOnlyChanges()
    {
        var target = new UploadTargetState();
        Assert.Null(target.HeaderLine);
        // Apply returns true only when the header text changes, so the repeated project returns
        // false.
        Assert.True(target.Apply(new AddonTargetProject("P", "1")));
        Assert.False(target.Apply(new AddonTargetProject("P", "1")));
        Assert.Equal("Uploads to P", target.HeaderLine);
        // A null project switches the header to the most recent project, and Reset clears it to
        // null.
        Assert.True(target.Apply(null));
        Assert.Equal("Uploads to your most recent project", target.HeaderLine);
        target.Reset();
        Assert.Null(target.HeaderLine);
    }
}
