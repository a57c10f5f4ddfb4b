// A stand-in for the host side of Rhino: what Rhino does when it loads a plug-in, runs a typed
// command, opens a document and exits. Rhino itself is not rebuilt.
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Rhino.Runtime;

public static class HostUtils
{
    /// <summary>Rhino's debug stream; here standard error.</summary>
    public static void DebugString(string msg) => Console.Error.Write(msg);

    private static readonly List<PlugIn> s_plugIns = new();

    /// <summary>Creates the plug-in and calls its OnLoad, as Rhino does at startup.</summary>
    public static PlugIn LoadPlugIn(Type type)
    {
        var plugIn = (PlugIn)Activator.CreateInstance(type)!;
        var error = string.Empty;
        if (plugIn.Load(ref error) != LoadReturnCode.Success)
        {
            throw new InvalidOperationException($"{type.Name} failed to load: {error}");
        }
        s_plugIns.Add(plugIn);
        return plugIn;
    }

    /// <summary>Runs the command of a loaded plug-in whose EnglishName is typed, ignoring case.</summary>
    public static Result RunCommand(string englishName)
    {
        var command = s_plugIns
            .SelectMany(p => p.GetType().Assembly.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(Command)) && !t.IsAbstract)
            .Select(t => (Command)Activator.CreateInstance(t)!)
            .FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
        return command?.Run(RhinoDoc.ActiveDoc, RunMode.Interactive) ?? Result.UnknownCommand;
    }

    /// <summary>Makes the document active and raises the events Rhino raises for an opened or new one.</summary>
    public static void OpenDocument(RhinoDoc doc)
    {
        RhinoDoc.ActiveDoc = doc;
        RhinoDoc.RaiseOpened(doc);
    }

    /// <summary>Closes the panels and shuts the plug-ins down, as Rhino does on exit.</summary>
    public static void Shutdown()
    {
        Panels.CloseAll();
        foreach (var plugIn in s_plugIns)
        {
            plugIn.Shutdown();
        }
        s_plugIns.Clear();
    }
}
