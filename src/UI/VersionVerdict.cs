namespace Daltedor.Rhino.UI;

/// <summary>
/// Outcome of the add-on version check, with the copy and upgrade link to show.
/// </summary>
public sealed record VersionVerdict(VersionGate Gate, string Title, string Body, string UpgradeUrl)
{
    /// <summary>
    /// Shared empty verdict for the passing case, with no copy or link to show.
    /// </summary>
    public static readonly VersionVerdict None = new(VersionGate.Ok, string.Empty, string.Empty, string.Empty);
}
