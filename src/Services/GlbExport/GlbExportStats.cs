/*
 * Holds one export's outcome: the GLB bytes with counters, or a failure message; failures carry
 * default counters and never count as a success.
 */
namespace Daltedor.Rhino.Services.GlbExport;

public sealed record GlbExportResult(byte[]? GlbBytes, ExportStats Stats, string? ErrorMessage = null)
{
public bool Success => GlbBytes is not null && ErrorMessage is null;

public static GlbExportResult Failed(string message) => new(null, default, message);
}

/// Counters describing one export.
public readonly record struct ExportStats(
int ElementCount,
long TriangleCount,
long VertexCount,
int MaterialCount,
int TextureCount,
long GlbSizeBytes);
