/*
 * Declares palette stage and version gate enums; each has its own Blocked member.
 */
namespace Daltedor.Rhino.UI
{
    public enum PaletteStage
    {
        SignedOut,
        Linking,
        Ready,
        Replace,
        Exporting,
        Uploading,
        Failure,
        Blocked,
    }

    public enum VersionGate
    {
        Ok,
        Outdated,
        Blocked,
    }
}
