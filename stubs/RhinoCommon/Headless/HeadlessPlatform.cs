// Stands in for the Eto platform that Rhino supplies: no window is drawn; every handler keeps the
// values set on it, and the loop, timers, clicks and radio groups work for real.
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.UI.Headless;

public sealed class HeadlessPlatform : Platform
{
    public HeadlessPlatform()
    {
        // Every handler interface of Eto's widgets is served by one value-keeping proxy.
        foreach (var type in typeof(Widget).Assembly.GetTypes())
        {
            if (type.IsInterface && type.Name == "IHandler" && typeof(Widget.IHandler).IsAssignableFrom(type))
            {
                Add(type, () => HeadlessHandler.Create(type));
            }
        }
    }

    public override string ID => "headless";

    public override bool IsDesktop => true;

    public override bool IsMobile => false;

    public override bool IsValid => true;

    public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;

    /// <summary>Clicks a button, link or radio button as the user would.</summary>
    public static void Click(Control control)
    {
        if (control is RadioButton radio)
        {
            radio.Checked = true;
        }
        Raise(control, "OnClick");
    }

    internal static void Raise(Widget widget, string method) =>
        widget.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, [typeof(EventArgs)])!
            .Invoke(widget, [EventArgs.Empty]);
}

/// <summary>One handler for any Eto handler interface: it keeps what is set and answers it back.</summary>
public class HeadlessHandler : DispatchProxy
{
    private readonly Dictionary<string, object> _values = new();
    private List<RadioButton> _group;

    internal static object Create(Type type) => DispatchProxy.Create(type, typeof(HeadlessHandler));

    private Widget Widget => _values.GetValueOrDefault("Widget") as Widget;

    protected override object Invoke(MethodInfo method, object[] args)
    {
        var name = method.Name;
        if (name.StartsWith("set_") && args.Length == 1)
        {
            Set(name[4..], args[0]);
            return null;
        }
        if (name.StartsWith("get_") && args.Length == 0)
        {
            return _values.TryGetValue(name[4..], out var value) ? value : Default(name[4..], method.ReturnType);
        }
        switch (name)
        {
            case "Create" when args.Length == 1 && args[0] is RadioButton controller:
                var first = (HeadlessHandler)controller.Handler;
                first._group ??= [controller];
                first._group.Add((RadioButton)Widget);
                _group = first._group;
                break;
            case "Create" when args.Length == 1 && args[0] is Stream stream:
                var bytes = new MemoryStream();
                stream.CopyTo(bytes);
                _values["Bytes"] = bytes.ToArray();
                break;
            case "Save" when args[0] is Stream target:
                target.Write((byte[])_values.GetValueOrDefault("Bytes") ?? []);
                break;
            case "Start":
                HeadlessLoop.StartTimer((UITimer)Widget);
                break;
            case "Stop":
                HeadlessLoop.StopTimer((UITimer)Widget);
                break;
            case "Run":
                HeadlessLoop.Run();
                break;
            case "Quit":
                HeadlessLoop.Quit();
                break;
            case "AsyncInvoke":
                HeadlessLoop.Post((Action)args[0]);
                break;
            case "Invoke":
                HeadlessLoop.Send((Action)args[0]);
                break;
        }
        // Any other handler method, such as Focus or Invalidate, does nothing here and gives back
        // the default of its return type, where a real Eto platform acts on a native control.
        return method.ReturnType == typeof(void) ? null : Default(name, method.ReturnType);
    }

    private void Set(string property, object value)
    {
        var changed = !Equals(_values.GetValueOrDefault(property), value);
        _values[property] = value;
        if (property == "Checked" && changed && Widget is RadioButton radio)
        {
            if (value is true)
            {
                foreach (var other in _group ?? [])
                {
                    if (other != radio)
                    {
                        other.Checked = false;
                    }
                }
            }
            HeadlessPlatform.Raise(radio, "OnCheckedChanged");
        }
    }

    /// <summary>
    /// A property that was never set reads as Visible or Enabled true, or else as the default of
    /// its type, rather than any state a native control would report.
    /// </summary>
    private static object Default(string property, Type type) =>
        property is "Visible" or "Enabled" ? true : type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
}
