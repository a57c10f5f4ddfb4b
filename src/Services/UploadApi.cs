/*
 * Defines the errors and result shapes used by these services: one exception keeps an existing
 * asset id, one keeps an HTTP status code, and immutable records hold the returned data.
 */
using System;
using System.Buffers;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Daltedor.Rhino.Services;

public sealed class UploadConflictException : Exception
{
    /// <summary>
    /// The message is always the fixed 409 text; the passed id is kept only in ExistingAssetId.
    /// </summary>
    public UploadConflictException(string existingAssetId)
        : base("Upload conflict (409)")
    {
        ExistingAssetId = existingAssetId;
    }

    public string ExistingAssetId { get; }
}

public sealed class UploadHttpException : Exception
{
    /// <summary>
    /// Status 500, for example, yields the message "Upload failed (500)" and Status 500 for callers
    /// to branch on.
    /// </summary>
    public UploadHttpException(int status)
        : base($"Upload failed ({status})")
    {
        Status = status;
    }

    public int Status { get; }
}

public sealed record CompleteResponse(
    string Id,
    string Name,
    string GlbUrl,
    string ThumbnailUrl,
    bool IsUpdate,
    string RenderState,
    string CreatedAt,
    string UpdatedAt,
    string VersionId,
    int VersionNumber,
    string ExistingAssetId,
    string WebUrl
);

public sealed record ImageResponse(string Id, string WebUrl);

public sealed record AddonStatusMessage(string Title, string Body, string UpgradeUrl);

public sealed record AddonTargetProject(string Name, string ShortId);

public sealed record AddonStatusResult(string Linkage, string Status, string LatestVersion, AddonStatusMessage Message, AddonTargetProject TargetProject);
