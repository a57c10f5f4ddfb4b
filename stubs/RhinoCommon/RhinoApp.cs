// A stand-in for Rhino's application object, units and math helpers.
using Rhino.UI.Headless;

namespace Rhino;

public static class RhinoApp
{
    public static Version Version { get; } = new Version(8, 0, 0, 0);

    /// <summary>Raised by the headless loop when no other work waits.</summary>
    public static event EventHandler Idle;

    public static event EventHandler EscapeKeyPressed;

    /// <summary>Runs the loop's pending work once, as Rhino pumps its messages.</summary>
    public static void Wait() => HeadlessLoop.RunPending();

    /// <summary>The host's Escape key.</summary>
    public static void PressEscape() => EscapeKeyPressed?.Invoke(null, EventArgs.Empty);

    internal static bool RaiseIdle()
    {
        var idle = Idle;
        idle?.Invoke(null, EventArgs.Empty);
        return idle != null;
    }
}

public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Inches = 8,
    Feet = 9,
    Miles = 10,
}

public static class RhinoMath
{
    /// <summary>The factor that turns a length in one unit system into the other.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

    private static double Meters(UnitSystem unit) => unit switch
    {
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 1e-3,
        UnitSystem.Centimeters => 1e-2,
        UnitSystem.Kilometers => 1e3,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Miles => 1609.344,
        _ => 1.0,
    };
}
