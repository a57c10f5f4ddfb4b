/*
 * Defines the Rhino command named Daltedor, which opens the add-on panel by its id and always
 * reports success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Daltedor.Rhino.UI;

namespace Daltedor.Rhino;

/// <summary>
/// Opens the add-on panel.
/// </summary>
public sealed class DaltedorPanelCommand : Command
{
    public override string EnglishName => "Daltedor";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(DaltedorPanel.PanelId);
        return Result.Success;
    }
}
