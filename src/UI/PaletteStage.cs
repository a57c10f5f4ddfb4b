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

    /// <summary>
    /// Members are listed in upload order, from Queued through Done.
    /// </summary>
    public enum UploadPhase
    {
        Queued,
        Building,
        RequestingUrl,
        SendingBytes,
        Finalizing,
        Done,
    }

    /// <summary>
    /// Ok comes first and is the default value of an unset gate.
    /// </summary>
    public enum VersionGate
    {
        Ok,
        Outdated,
        Blocked,
    }
}
