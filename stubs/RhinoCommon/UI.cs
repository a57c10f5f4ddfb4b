// A stand-in for Rhino's panel host and its Eto helpers.
using System.Drawing.Imaging;
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum PanelType
    {
        PerDoc,
        System,
    }

    public enum ShowPanelReason
    {
        Show,
        ShowOnDeactivate,
    }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);

        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);

        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        private static readonly Dictionary<Guid, Type> s_registered = new();
        private static readonly Dictionary<Guid, object> s_open = new();

        public static void RegisterPanel(PlugIn plugIn, Type panelType, string caption, System.Drawing.Icon icon, PanelType type)
        {
            // Only the panel type is kept, keyed by its GUID; the plug-in, caption, icon and panel
            // type are ignored, where Rhino shows the caption and icon on the panel's tab and
            // makes a PerDoc panel for each document.
            s_registered[panelType.GUID] = panelType;
        }

        /// <summary>Creates the registered panel once, keeps it, and tells it that it is shown.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!s_open.TryGetValue(panelId, out var panel))
            {
                panel = Activator.CreateInstance(s_registered[panelId])!;
                s_open[panelId] = panel;
            }
            (panel as IPanel)?.PanelShown(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, ShowPanelReason.Show);
        }

        /// <summary>The open panel with this id, or null.</summary>
        public static object GetPanel(Guid panelId) => s_open.GetValueOrDefault(panelId);

        internal static void CloseAll()
        {
            foreach (var panel in s_open.Values)
            {
                (panel as IPanel)?.PanelClosing(RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0, false);
            }
            s_open.Clear();
        }
    }

    public static class EtoExtensions
    {
        /// <summary>Through PNG bytes.</summary>
        public static Eto.Drawing.Bitmap ToEto(this System.Drawing.Bitmap bitmap)
        {
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            png.Position = 0;
            return new Eto.Drawing.Bitmap(png);
        }
    }
}

namespace Rhino.UI.Controls
{
    public class StaticAlignedLabel : Eto.Forms.Label
    {
    }
}
