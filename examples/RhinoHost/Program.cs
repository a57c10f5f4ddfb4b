// The start: does Rhino's part for the DALTEDOR plug-in. It loads the plug-in at startup, opens
// the model named as its argument (.obj), takes typed lines as Rhino's command line (commands,
// and the texts of the panel's buttons to click them) and prints the panel each time it changes.
using Daltedor.Rhino;
using Daltedor.Rhino.UI;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Headless;

namespace RhinoHost;

/// <summary>
/// Runs the plug-in in a headless Eto application that acts as a console Rhino. On the UI loop, it
/// loads the plug-in, opens the model, and starts a 50 ms timer that prints the panel whenever its
/// text changes. A background thread reads console lines and passes each one to Handle on the UI
/// loop. Handle first tries to click a panel control whose text is the whole line, then tries the
/// built-in commands, and otherwise runs the line as a Rhino command. PrintScreen records the time
/// of each change, and the reader uses it to pace piped input.
/// </summary>
public static class Program
{
    /// <summary>
    /// Holds the panel text that was printed last. PrintScreen prints only when the panel text
    /// differs from it.
    /// </summary>
    private static string _screen = string.Empty;
    /// <summary>
    /// Written on the UI loop and read by the reader thread, which waits while this is less than 3
    /// s old.
    /// </summary>
    private static DateTime _changedUtc = DateTime.UtcNow;

    public static void Main(string[] args)
    {
        var platform = new HeadlessPlatform();
        Eto.Platform.Initialize(platform);
        var app = new Application(platform);
        var model = args.FirstOrDefault();
        // Queued so that startup runs inside the loop that app.Run starts below.
        app.AsyncInvoke(() =>
        {
            Start(model);
            Console.WriteLine($"Model: {(model ?? "untitled")}. Type Daltedor to open the panel, the text of a button to click it, or Exit.");
            var screenTimer = new UITimer { Interval = 0.05 };
            screenTimer.Elapsed += (_, _) => PrintScreen();
            screenTimer.Start();
            // The reader is a background thread, so it does not keep the process alive after Quit.
            new Thread(ReadCommands) { IsBackground = true }.Start();
        });
        app.Run();
    }

    /// <summary>Rhino's startup: the plug-in loads, then the model opens as the active document.</summary>
    internal static void Start(string? model)
    {
        HostUtils.LoadPlugIn(typeof(DaltedorPlugin));
        HostUtils.OpenDocument(ObjModel.Open(model));
    }

    /// <summary>Each typed line runs on the loop; piped input waits for the panel to settle between lines.</summary>
    private static void ReadCommands()
    {
        while (Console.ReadLine() is { } line)
        {
            try
            {
                // Invoke holds the reader until the line has been handled. Any exception is
                // printed, and reading continues.
                Application.Instance.Invoke(() => Handle(line.Trim()));
            }
            catch (Exception x)
            {
                Console.WriteLine($"{line}: {x.Message}");
            }
            // This applies to piped input only: the reader sleeps in 100 ms steps until the panel
            // has been unchanged for 3 s. If the panel changed 1 s ago, that is about 2 s more.
            // Typed input is not held back.
            while (Console.IsInputRedirected && DateTime.UtcNow - _changedUtc < TimeSpan.FromSeconds(3))
            {
                Thread.Sleep(100);
            }
        }
        // When input ends, ReadLine returns null, so Exit is queued and the application closes.
        Application.Instance.AsyncInvoke(() => Handle("Exit"));
    }

    internal static void Handle(string line)
    {
        var doc = RhinoDoc.ActiveDoc;
        // The line is split at its first space. For example, "selname Wall A" gives the command
        // "selname" and the argument "Wall A".
        var (command, argument) = line.IndexOf(' ') is var space and > 0 ? (line[..space], line[(space + 1)..]) : (line, string.Empty);
        // Clicking is tried first with the whole line, so a button whose text matches a command
        // name wins. The "clicked" branch does nothing, but still prints the panel.
        switch (Click(line) ? "clicked" : command.ToLowerInvariant())
        {
            // An empty line returns without printing anything.
            case "":
                return;
            case "clicked":
                break;
            // This branch returns, so it skips the echo and print below.
            case "exit":
                HostUtils.Shutdown();
                Application.Instance.Quit();
                return;
            case "selall":
                foreach (var obj in doc.Objects) obj.Select(true);
                break;
            case "selnone":
                doc.Objects.UnselectAll();
                break;
            case "selname":
                // Names are compared exactly, including case.
                foreach (var obj in doc.Objects.Where(o => o.Name == argument)) obj.Select(true);
                break;
            case "layout" or "perspective":
                var filter = command.Equals("layout", StringComparison.OrdinalIgnoreCase) ? Rhino.Display.ViewTypeFilter.Page : Rhino.Display.ViewTypeFilter.Model;
                doc.Views.ActiveView = doc.Views.GetViewList(filter).First();
                break;
            case "escape":
                RhinoApp.PressEscape();
                break;
            case "open" or "new":
                // "new" passes null, which gives an empty, untitled document.
                HostUtils.OpenDocument(ObjModel.Open(command.Equals("open", StringComparison.OrdinalIgnoreCase) ? argument : null));
                break;
            default:
                // Any other line, arguments included, is handed to Rhino's command runner.
                if (HostUtils.RunCommand(line) == Rhino.Commands.Result.UnknownCommand)
                {
                    Console.WriteLine($"Unknown command or button: {line}");
                }
                break;
        }
        Console.WriteLine($"Command: {line}");
        PrintScreen();
    }

    /// <summary>Clicks the shown, enabled button, link or radio button with this text.</summary>
    private static bool Click(string text)
    {
        // Controls are searched in layout order, so with duplicate texts the first one wins. The
        // comparison ignores case. If the panel is not open, nothing matches.
        var target = Shown(Panels.GetPanel(DaltedorPanel.PanelId) as Control)
            .FirstOrDefault(c => c is Button or LinkButton or RadioButton && string.Equals((c as TextControl)?.Text, text, StringComparison.OrdinalIgnoreCase));
        if (target is null)
        {
            return false;
        }
        if (target.Enabled)
        {
            HeadlessPlatform.Click(target);
        }
        else
        {
            // A disabled match still returns true, so the line is not run as a command.
            Console.WriteLine($"'{text}' is disabled.");
        }
        return true;
    }

    private static void PrintScreen()
    {
        // Layouts and control types that Describe does not cover give null and are left out.
        var lines = Shown(Panels.GetPanel(DaltedorPanel.PanelId) as Control).Select(Describe).Where(l => l != null);
        var screen = string.Join(Environment.NewLine, lines);
        if (screen != _screen)
        {
            _screen = screen;
            _changedUtc = DateTime.UtcNow;
            Console.WriteLine("┌── DALTEDOR panel ──" + Environment.NewLine + screen + Environment.NewLine + "└────");
        }
    }

    /// <summary>The visible controls of the panel, in layout order.</summary>
    internal static IEnumerable<Control> Shown(Control? control)
    {
        // A hidden control hides its whole subtree.
        if (control is null || !control.Visible)
        {
            yield break;
        }
        yield return control;
        var children = control switch
        {
            DynamicLayout layout => layout.Rows.Where(r => r != null).SelectMany(r => r).OfType<DynamicControl>().Select(i => i.Control),
            StackLayout stack => stack.Items.Select(i => i.Control),
            Panel panel => [panel.Content],
            _ => [],
        };
        foreach (var child in children.SelectMany(Shown))
        {
            yield return child;
        }
    }

    internal static string? Describe(Control control)
    {
        var off = control.Enabled ? string.Empty : " (disabled)";
        return control switch
        {
            RadioButton radio => $"({(radio.Checked ? "•" : " ")}) {radio.Text}{off}",
            LinkButton link => $"<{link.Text}>{off}",
            Button button => $"[ {button.Text} ]{off}",
            Label label => label.Text,
            ProgressBar bar when bar.Indeterminate => "[~~~~~~~~~~~~~~~~~~~~]",
            ProgressBar bar => $"[{new string('#', 20 * bar.Value / Math.Max(bar.MaxValue, 1)),-20}] {bar.Value}/{bar.MaxValue}",
            _ => null,
        };
    }
}
