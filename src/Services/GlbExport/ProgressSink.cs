namespace Daltedor.Rhino.Services.GlbExport
{
    /// <summary>
    /// Progress callback used during the GLB export.
    /// </summary>
    /// <param name="current">progress current so far</param>
    /// <param name="total">progress total, 0 means unknown</param>
    public delegate void ProgressSink(int current, int total);
}
