namespace Daltedor.Rhino
{
    /// <summary>
    /// Selects what should be exported for a share.
    /// </summary>
    public enum ExportScope
    {
        /// <summary>render the document, the dialog supplies the embed image.</summary>
        Image,

        /// <summary>the user's pre selected curves only.</summary>
        Selected,

        /// <summary>curves on visible layers, no selection requirement.</summary>
        Visible,
    }
}
