namespace Daltedor.Rhino;

/// <summary>
/// Export shape plus the texture quality used when building a 3D bundle.
/// </summary>
public readonly record struct ExportSettings(ExportScope Scope, int WebpQuality = 75)
{
    public bool IsImage => Scope == ExportScope.Image;

    /// <summary>
    /// Selected and Visible both build a 3D bundle.
    /// </summary>
    public bool IsModel => Scope is ExportScope.Selected or ExportScope.Visible;
}
