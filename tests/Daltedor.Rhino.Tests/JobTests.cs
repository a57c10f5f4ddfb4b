using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Daltedor.Rhino.Services;
using Daltedor.Rhino.UI;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.Runtime;
using Rhino.UI;
using RhinoHost;
using SharpGLTF.Schema2;
using Xunit;
using static Daltedor.Rhino.Tests.Harness;

namespace Daltedor.Rhino.Tests;

/// <summary>One test for each job of the add-on, driven as a user drives the host.</summary>
public class JobTests
{
    [Fact]
    public void LoadLogsTheGlbStackAndShutdownClosesTheLog()
    {
        // Start with no settings deletes the settings file, so the plug-in loads signed out and
        // writes its loading lines first.
        Start();
        var log = File.ReadAllText(LogFile);
        Assert.Contains("DALTEDOR Rhino plug-in loading", log);
        // The library versions are matched only as digits and dots, so any build of either library
        // passes.
        Assert.Matches("GLB stack loaded: SharpGLTF.Core [0-9.]+, SixLabors.ImageSharp [0-9.]+", log);
        Ui(HostUtils.Shutdown);
        Assert.EndsWith("DALTEDOR Rhino plug-in shutting down", File.ReadAllLines(LogFile).Last());
        // The private static _file field is read by reflection: null after shutdown shows the log
        // released its file, not just that the last line was written.
        Assert.Null(typeof(Daltedor.Rhino.Services.Log).GetField("_file", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null));
    }

    [Fact]
    public void PanelOpensSignedOutOrConnectedFromTheStoredLink()
    {
        Start();
        Type("Daltedor");
        Assert.Contains("Not connected to DALTEDOR\nLink your DALTEDOR account to start exporting. Linking opens your browser.\n[ Link account ]", Screen());

        // Link leaves a stored key in the settings file, and keepSettings: true keeps that file,
        // so this start reads the link instead of linking again.
        Link();
        Start(keepSettings: true);
        Type("Daltedor");
        Assert.Contains("● Connected\n<Disconnect>", Screen());
        // Nothing is selected, so Selected 3D shows as disabled and Visible 3D is the chosen
        // scope.
        Assert.Contains("Choose what to export:\n( ) Image\n( ) Selected 3D (disabled)\n(•) Visible 3D\n[ Export ]", Screen());
    }

    [Fact]
    public void LinkingOpensTheLoginPageAndWaitsUntilTheServiceSaysLinked()
    {
        Start();
        Type("Daltedor");
        Type("Link account");
        // The eid in the login URL is the userUniqueId the plug-in wrote to settings when Link
        // account was clicked.
        var id = Setting("userUniqueId");
        // Single holds because Start cleared the browser record, so this is the only URL opened so
        // far.
        Assert.StartsWith($"{Server.Urls.First()}/login?eid={id}&host=rhino&addonVersion=", BrowserOpened().Single());
        Assert.Contains("Finish connecting in your browser.\nWaiting for confirmation…\n[ Cancel ]\n[ Open browser ]", Screen());
        Type("Cancel");
        Assert.Contains("Not connected to DALTEDOR", Screen());

        // The record is not cleared between clicks: the first link, this one and Open browser make
        // three URLs, all carrying the same id.
        Type("Link account");
        Type("Open browser");
        var opened = BrowserOpened();
        Assert.Equal(3, opened.Length);
        Assert.All(opened, url => Assert.Contains("eid=" + id, url));
        // Three seconds with nobody visiting the login page still leave the panel waiting, so
        // polling alone never confirms the link.
        Thread.Sleep(3000);
        Assert.Contains("Waiting for confirmation…", Screen());
        // Five minutes on.
        Ui(() => typeof(DaltedorPanel).GetField("_linkConfirmDeadlineUtc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(global::Rhino.UI.Panels.GetPanel(DaltedorPanel.PanelId), DateTime.UtcNow));
        // The unnumbered line above moves the private deadline to now, so the panel treats the
        // wait as expired without the real five minutes passing.
        WaitFor("Still waiting. Finish connecting, then choose Open browser — or Cancel.");
        Type("Open browser");
        Http.GetStringAsync(opened.Last()).Wait();
        WaitFor("● Connected");
        WaitFor("Uploads to Demo Project");
    }

    [Fact]
    public void StatusShowsTheVersionNoticeOrBlocksOrSignsOutAnUnlinkedKey()
    {
        try
        {
            // A latest version above the add-on's own 1.0.0 only adds a notice, and the panel
            // still offers Link account.
            Server.Configuration["latest"] = "9.0.0";
            Start();
            Type("Daltedor");
            var screen = WaitFor("A new DALTEDOR add-on is available");
            Assert.Contains("You have 1.0.0; the latest is 9.0.0.\n[ Upgrade ]", screen);
            Assert.Contains("[ Link account ]", screen);
            Type("Upgrade");
            Assert.Equal(Server.Urls.First() + "/download", BrowserOpened().Single());

            // Adding a minimum of 9.0.0 blocks the add-on: Assert.Equal below shows the card
            // replaces everything else on the panel.
            Server.Configuration["minimum"] = "9.0.0";
            Start();
            Type("Daltedor");
            screen = WaitFor("This add-on version is no longer supported");
            Assert.Equal("DALTEDOR\nThis add-on version is no longer supported\nYou have 1.0.0; the latest is 9.0.0.\n[ Upgrade ]", screen);
        }
        finally
        {
            // Both values are cleared even when an assert fails, because later tests share this
            // server.
            Server.Configuration["latest"] = null;
            Server.Configuration["minimum"] = null;
        }

        Link();
        // This swaps in a key the server never linked, and reopening the panel then reports the
        // link as lost.
        Ui(() => DaltedorPlugin.Instance.Settings.SetString("userUniqueId", "never-linked"));
        Type("Daltedor");
        WaitFor("Your DALTEDOR account is no longer linked. Re-link to continue.");
    }

    [Fact]
    public void HeaderNamesTheTargetProjectOrTheMostRecentOne()
    {
        Link();
        Assert.Contains("Uploads to Demo Project", WaitFor("Uploads to"));
        try
        {
            // With no project configured the server names no target, and the header falls back to
            // the most recent project.
            Server.Configuration["project"] = null;
            Link();
            WaitFor("Uploads to your most recent project");
        }
        finally
        {
            Server.Configuration["project"] = "Demo Project";
        }
    }

    [Fact]
    public void ScopeIsSavedAndSelectedNeedsASelection()
    {
        Link(House);
        Type("Image");
        // Image scope is stored as lastExportKind "0".
        Assert.Equal("0", Setting("lastExportKind"));
        // The restart keeps the settings file, so Image comes back as the chosen scope.
        Start(House, keepSettings: true);
        Type("Daltedor");
        Assert.Contains("(•) Image\n( ) Selected 3D (disabled)\n( ) Visible 3D", Screen());
        // Selecting an object by name enables Selected 3D; the newline in the check rules out a
        // trailing "(disabled)".
        Type("SelName Roof");
        Assert.Contains("( ) Selected 3D\n", Screen());
        Type("Selected 3D");
        // Clearing the selection keeps Selected 3D chosen but disables both it and Export.
        Type("SelNone");
        Assert.Contains("(•) Selected 3D (disabled)", Screen());
        Assert.Contains("Select objects in a 3D view to enable export.\n[ Export ] (disabled)", Screen());
    }

    [Fact]
    public void LayoutViewOffersTheSwitchTo3D()
    {
        Link(House);
        // In a layout (page) view the panel offers a switch to a 3D view in place of Export.
        Type("Layout");
        Type("Daltedor");
        Assert.Contains("[ Switch to 3D view ]", Screen());
        Type("Switch to 3D view");
        Assert.IsNotType<RhinoPageView>(Ui(() => RhinoDoc.ActiveDoc.Views.ActiveView));
        Assert.Contains("[ Export ]", Screen());
    }

    [Fact]
    public void ImageExportUploadsTheViewportAsJpeg()
    {
        Link(House);
        Type("Image");
        Type("Export");
        var screen = WaitFor("Your image was uploaded to DALTEDOR.");
        Assert.Contains("<Open in DALTEDOR>", screen);
        Assert.Contains("[ Export again ]", screen);
        Type("Open in DALTEDOR");
        var image = Http.GetByteArrayAsync(BrowserOpened().Last()).Result;
        // FF D8 is the JPEG start-of-image marker, so the uploaded image is a JPEG.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, image[..2]);
    }

    [Fact]
    public void ModelExportUploadsAGlbAndTheNextOneIsAVersionOfIt()
    {
        Link(House);
        Type("Export");
        // The first model export creates version 1, named after the model file.
        var screen = WaitFor("Uploaded as 'house'  ·  version 1");
        Assert.Contains("Last export: just now", screen);
        Assert.Contains("[ Update ]", screen);
        // Update uploads again to the same asset, so the server now lists two versions.
        Type("Update");
        WaitFor("Uploaded as 'house'  ·  version 2");
        Type("Open in DALTEDOR");
        // The Open in DALTEDOR URL serves the asset as JSON here, with its versions and thumbnail.
        var asset = Http.GetFromJsonAsync<JsonObject>(BrowserOpened().Last()).Result!;
        Assert.Equal(2, asset["versions"]!.AsArray().Count);
        Assert.NotEmpty(asset["thumbnailUrl"]!.GetValue<string>());
        var glb = Http.GetByteArrayAsync(asset["versions"]![1]!["glbUrl"]!.GetValue<string>()).Result;
        var model = ModelRoot.ParseGLB(glb);
        Assert.Equal(16, model.LogicalMeshes.Single().Primitives.Sum(p => p.GetTriangleIndices().Count()));
        Assert.Equal(2, model.LogicalMaterials.Count);
        Assert.True(model.LogicalImages.Single().Content.IsWebp);

        // The panel closed and reopened while the upload runs still shows its result.
        ReopenThePanelDuringTheExport("Update", "");
        // With next set to "", the panel is only reopened, and it still shows the third version's
        // result.
        WaitFor("Uploaded as 'house'  ·  version 3");
    }

    [Fact]
    public void ConflictIsRetriedAgainstTheAssetTheServiceNames()
    {
        Link(House);
        // The test computes the same source file hash the export will send.
        var identity = Ui(() => ModelIdentity.ComputeForCurrentProject(RhinoDoc.ActiveDoc));
        var claim = new HttpRequestMessage(HttpMethod.Post, Server.Urls.First() + "/api/v1/3d/upload-url")
        {
            Content = JsonContent.Create(new { name = "elsewhere", sourceFileHash = identity.SourceFileHash }),
        };
        claim.Headers.Add("X-Api-Key", Setting("userUniqueId"));
        // Posting upload-url directly with that hash, under the user's key, makes the server hold
        // an asset named 'elsewhere' for this file before the export runs.
        var claimed = Http.Send(claim).Content.ReadFromJsonAsync<JsonObject>().Result!["id"]!.GetValue<string>();
        Type("Export");
        WaitFor("Added v1 to your existing export of 'elsewhere'.");
        Type("Open in DALTEDOR");
        // The result links to the asset the server named, not to a new one.
        Assert.EndsWith("/assets/" + claimed, BrowserOpened().Last());
    }

    [Fact]
    public void NothingToExportFailsAndTryAgainRepeatsIt()
    {
        // Link loads no model, so the scope has nothing to export.
        Link();
        Type("Export");
        var screen = WaitFor("Export failed.");
        Assert.Contains("There's no exportable geometry in this scope.\n[ Back ]\n[ Try again ]", screen);
        Type("Try again");
        WaitFor("Export failed.");
        Type("Back");
        Assert.Contains("Choose what to export:", Screen());
    }

    [Fact]
    public void CancelOrEscapeReturnsToReadyWithNothingUploaded()
    {
        Link(House);
        Ui(() =>
        {
            // Both calls run in one UI call, so Cancel is handled before the loop can run any part
            // of the export job.
            Program.Handle("Export");
            Program.Handle("Cancel");
        });
        Assert.Contains("[ Export ]", WaitFor("Choose what to export:"));

        EventHandler escape = null;
        // The handler removes itself, so Escape is posted only once, after Export returned and the
        // loop went idle.
        escape = (_, _) =>
        {
            RhinoApp.Idle -= escape;
            Application.Instance.AsyncInvoke(() => Program.Handle("Escape"));
        };
        Ui(() =>
        {
            RhinoApp.Idle += escape;
            Program.Handle("Export");
        });
        // The pause gives the job time to see the Escape before the panel is read.
        Thread.Sleep(500);
        Assert.Contains("[ Export ]", WaitFor("Choose what to export:"));

        // Cancel after the panel was closed and reopened during the export.
        ReopenThePanelDuringTheExport("Export", "Cancel");
        Assert.Contains("[ Export ]", WaitFor("Choose what to export:"));
        // Splitting on "plug-in loading" keeps only the log since this test's last start; no
        // upload-url line means none of the three cancels reached the upload.
        Assert.DoesNotContain("upload-url", File.ReadAllText(LogFile).Split("plug-in loading").Last());
    }

    [Fact]
    public void DisconnectClearsTheLinkAndTheLastAsset()
    {
        Link(House);
        Type("Export");
        WaitFor("version 1");
        Type("Disconnect");
        Assert.Contains("Not connected to DALTEDOR\nAccount unlinked.", Screen());
        // Disconnect writes the key and the last asset hash as empty strings rather than removing
        // them.
        Assert.Equal("", Setting("userUniqueId"));
        Assert.Equal("", Setting("lastAssetSourceHash"));
    }

    [Fact]
    public void ANewDocumentClearsTheResult()
    {
        Link(House);
        Type("Export");
        WaitFor("version 1");
        // A new document drops the last result and its link from the panel.
        Type("New");
        Assert.DoesNotContain("Uploaded as", Screen());
        Assert.DoesNotContain("Open in DALTEDOR", Screen());
    }

    [Fact]
    public void LogHasALineForEachStepAndNeverTheKeyOrTheImage()
    {
        Link(House);
        Type("Image");
        Type("Export");
        WaitFor("Export again");
        Type("Visible 3D");
        Type("Export");
        WaitFor("version 1");
        var log = File.ReadAllLines(LogFile);
        Assert.All(log, line => Assert.StartsWith("[DALTEDOR][", line));
        // Each step of a status check, an image upload and a model upload with its thumbnail must
        // have its own log line.
        foreach (var step in new[] { "→ GET /api/v1/addon/status", "image POST", "→ GET /api/v1/3d/lookup", "→ POST /api/v1/3d/upload-url", "→ PUT GLB", "→ POST /api/v1/3d/upload-complete", "→ POST /api/v1/3d/upload-thumbnail" })
        {
            Assert.Contains(log, line => line.Contains(step));
        }
        // No line may hold the key or base64 data.
        Assert.DoesNotContain(log, line => line.Contains(Setting("userUniqueId")) || line.Contains("base64"));
    }

    /// <summary>
    /// Clicks the button and, once its export job runs, closes and reopens the panel as Rhino lets
    /// the user, then types the next line.
    /// </summary>
    private static void ReopenThePanelDuringTheExport(string button, string next)
    {
        // The handler runs on the UI loop, so an exception is kept here and failed by Assert.Null
        // once done is set.
        Exception failure = null;
        using var done = new ManualResetEventSlim();
        EventHandler reopen = null;
        reopen = (_, _) =>
        {
            // The handler removes itself, so the close and reopen happen once.
            RhinoApp.Idle -= reopen;
            try
            {
                ((IPanel)Panels.GetPanel(DaltedorPanel.PanelId)).PanelClosing(0, false);
                // The unnumbered line above closes the panel the way Rhino does when the user
                // closes it, and typing Daltedor opens it again.
                Program.Handle("Daltedor");
                Program.Handle(next);
            }
            catch (Exception x)
            {
                failure = x;
            }
            // done is set on failure too, so done.Wait never hangs.
            done.Set();
        };
        Ui(() =>
        {
            Program.Handle(button);
            // The handler is added in the same UI call as the click, so it first runs at the next
            // idle after the export job has started.
            RhinoApp.Idle += reopen;
        });
        done.Wait();
        Assert.Null(failure);
    }
}
