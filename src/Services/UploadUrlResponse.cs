/*
 * Immutable record of an upload target, its storage filename and asset versioning.
 */
namespace Daltedor.Rhino.Services;

public sealed record UploadUrlResponse(
    string Id,
    string UploadUrl,
    string StorageFilename,
    bool IsUpdate,
    int VersionNumber,
    string ExistingAssetId);
