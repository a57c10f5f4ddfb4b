/*
 * Rhino loads this plug-in at startup. The constructor publishes the plug-in through a static
 * property. Loading registers the panel type and logs the GLB library versions. Shutdown logs a
 * message and then closes the log.
 */
using Rhino.PlugIns;
using Rhino.UI;
using Daltedor.Rhino.Services;
using Daltedor.Rhino.UI;

namespace Daltedor.Rhino;

public sealed class DaltedorPlugin : PlugIn
{
    public DaltedorPlugin()
    {
        // Instance stays null until Rhino constructs the plug-in.
        Instance = this;
    }

    public static DaltedorPlugin Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        Log.Info("DALTEDOR Rhino plug-in loading");
        // The panel must be registered here, with no icon, before the panel command can open it by
        // id.
        Panels.RegisterPanel(this, typeof(DaltedorPanel), "DALTEDOR", default(System.Drawing.Icon), PanelType.System);
        LogGlbStackVersions();
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Logs the versions of the GLB and image libraries; a failure to resolve them is only a warning.
    /// </summary>
    static void LogGlbStackVersions()
    {
        try
        {
            var gltf = typeof(SharpGLTF.Schema2.ModelRoot).Assembly.GetName();
            var imaging = typeof(SixLabors.ImageSharp.Image).Assembly.GetName();
            Log.Info($"GLB stack loaded: {gltf.Name} {gltf.Version}, {imaging.Name} {imaging.Version}");
        }
        catch (Exception x)
        {
            Log.Warn("Could not resolve the GLB stack assemblies at load: " + x.Message);
        }
    }

    protected override void OnShutdown()
    {
        Log.Info("DALTEDOR Rhino plug-in shutting down");
        // The log is closed last, so the shutdown message above is still written.
        Log.Shutdown();
    }
}
