/*
 * Immutable record of an asset's id, name, source, timestamps and thumbnail.
 */
namespace Daltedor.Rhino.Services;

public sealed record LookupAsset(
    string Id,
    string Name,
    string Source,
    string SourceFileName,
    string CreatedAt,
    string UpdatedAt,
    string ThumbnailUrl);
