using System.Runtime.CompilerServices;
using System.Text.Json;
using Daltedor.Rhino.UI;
using Eto.Forms;
using Microsoft.AspNetCore.Builder;
using Rhino.Runtime;
using Rhino.UI;
using Rhino.UI.Headless;
using RhinoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daltedor.Rhino.Tests;

/// <summary>
/// One Rhino session per test, as the host joins it: the server stand-in on 127.0.0.1 with
/// DALTEDOR_URL pointing at it, a home of its own, a browser that records what it is asked to
/// open, and the headless loop on its own thread.
/// </summary>
internal static class Harness
{
    public static readonly HttpClient Http = new();
    public static WebApplication Server;
    public static string Home;
    public static string House;

    private static string BrowserLog => Path.Combine(Home, "browser.log");

    public static string SettingsFile => Path.Combine(Home, ".rhino", "Daltedor.Rhino.DaltedorPlugin.settings.json");

    public static string LogFile => Path.Combine(Home, ".daltedor", "addon.log");

    [ModuleInitializer]
    internal static void Initialize()
    {
        Home = Directory.CreateTempSubdirectory("daltedor-home-").FullName;
        Directory.CreateDirectory(Path.Combine(Home, ".rhino"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Home, recursive: true);
        Environment.SetEnvironmentVariable("HOME", Home);
        var browser = Path.Combine(Home, "bin", "xdg-open");
        Directory.CreateDirectory(Path.GetDirectoryName(browser)!);
        File.WriteAllText(browser, $"#!/bin/sh\necho \"$1\" >> '{BrowserLog}'\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(browser) + ":" + Environment.GetEnvironmentVariable("PATH"));

        Server = DaltedorServer.ServerApp.Create(["--urls", "http://127.0.0.1:0", "--project", "Demo Project"]);
        Server.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DALTEDOR_URL", Server.Urls.First());

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Daltedor.slnx"))) root = Path.GetDirectoryName(root)!;
        House = Path.Combine(root, "examples", "RhinoHost", "models", "house.obj");

        using var started = new ManualResetEventSlim();
        new Thread(() =>
        {
            var platform = new HeadlessPlatform();
            Eto.Platform.Initialize(platform);
            var app = new Application(platform);
            app.AsyncInvoke(started.Set);
            app.Run();
        }) { IsBackground = true }.Start();
        started.Wait();
    }

    public static void Ui(Action action) => Application.Instance.Invoke(action);

    public static T Ui<T>(Func<T> read)
    {
        T value = default;
        Ui(() => { value = read(); });
        return value;
    }

    /// <summary>Rhino started afresh with the model: settings as given (none by default), the browser's record cleared.</summary>
    public static void Start(string model = null, Dictionary<string, string> settings = null, bool keepSettings = false)
    {
        Ui(HostUtils.Shutdown);
        if (!keepSettings)
        {
            File.Delete(SettingsFile);
        }
        if (settings != null)
        {
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(settings));
        }
        File.Delete(BrowserLog);
        // A new process would run the startup status check again.
        typeof(DaltedorPanel).GetField("s_startupStatusKicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        Ui(() => Program.Start(model));
    }

    /// <summary>A typed line: a command, or the text of a button to click.</summary>
    public static void Type(string line) => Ui(() => Program.Handle(line));

    public static string Screen() =>
        Ui(() => string.Join("\n", Program.Shown(Panels.GetPanel(DaltedorPanel.PanelId) as Control).Select(Program.Describe).Where(l => l != null)));

    /// <summary>Runs the loop until the panel shows the text.</summary>
    public static string WaitFor(string text, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        string screen;
        while (!(screen = Screen()).Contains(text))
        {
            Assert.True(DateTime.UtcNow < deadline, $"'{text}' never showed; the panel:\n{screen}");
            Thread.Sleep(50);
        }
        return screen;
    }

    public static string[] BrowserOpened()
    {
        for (var i = 0; i < 40 && !File.Exists(BrowserLog); i++) Thread.Sleep(50);
        Thread.Sleep(100);
        return File.Exists(BrowserLog) ? File.ReadAllLines(BrowserLog) : [];
    }

    public static string Setting(string key) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile))!.GetValueOrDefault(key);

    /// <summary>The panel opened, Link account clicked, and the login page visited as the browser would.</summary>
    public static void Link(string model = null)
    {
        Start(model);
        Type("Daltedor");
        Type("Link account");
        Http.GetStringAsync(BrowserOpened().Last()).GetAwaiter().GetResult();
        WaitFor("● Connected");
    }
}
