// A stand-in for Rhino's views. There is no renderer: a capture is a blank bitmap of the view's size.
namespace Rhino.Display
{
    [Flags]
    public enum ViewTypeFilter
    {
        None = 0,
        Model = 1,
        Page = 2,
        All = Model | Page,
    }

    public class RhinoView
    {
        public RhinoView(string name, int width, int height)
        {
            Name = name;
            Size = new System.Drawing.Size(width, height);
        }

        public string Name { get; }

        public System.Drawing.Size Size { get; }

        public System.Drawing.Bitmap CaptureToBitmap(bool grid, bool worldAxes, bool cplaneAxes) =>
            new System.Drawing.Bitmap(Size.Width, Size.Height);
    }

    /// <summary>A layout (page) view.</summary>
    public sealed class RhinoPageView : RhinoView
    {
        public RhinoPageView(string name, int width, int height)
            : base(name, width, height)
        {
        }
    }
}
