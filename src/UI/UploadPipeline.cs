using Daltedor.Rhino.Services;
using Daltedor.Rhino.Services.GlbExport;

namespace Daltedor.Rhino.UI;

/// <summary>
/// Phase of an in-flight upload.
/// </summary>
public enum UploadPhase
{
    Idle,
    Snapshot,
    Extracting,
    Building,
    RequestingUrl,
    SendingBytes,
    Finalizing,
    Done,
}

/// <summary>
/// One export in flight — production plus handoff to the web viewer.
/// </summary>
public sealed class UploadJob
{
    /// <summary>The export shape this job produces.</summary>
    public required ExportScope Kind { get; init; }

    /// <summary>The prepared scene (3D jobs only).</summary>
    internal MeshScene? Scene { get; init; }

    /// <summary>Bundle quality for 3D jobs.</summary>
    public ExportSettings Settings { get; init; }

    /// <summary>Snapshot data URL (Image jobs only).</summary>
    public string? ImageDataUrl { get; init; }

    /// <summary>3D metadata to attach (3D jobs only).</summary>
    public ProjectIdentity Identity { get; init; }

    /// <summary>Optional asset the upload should target (3D jobs only).</summary>
    public string? ExistingAssetId { get; init; }

    /// <summary>Viewer thumbnail to attach after the GLB lands; empty when not configured.</summary>
    public string ThumbnailDataUrl { get; init; } = string.Empty;

    /// <summary>Account credential; never logged.</summary>
    public required string ApiKey { get; init; }

    /// <summary>Add-on version, build, and backend tag.</summary>
    public required BuildIdentity Build { get; init; }

    /// <summary>Fallback asset title (the open document's name).</summary>
    public string DisplayNameFallback = string.Empty;

    /// <summary>
    /// Set only after a successful build; the upload sends an empty array if it is still null.
    /// </summary>
    public byte[]? GlbBytes;

    /// <summary>
    /// Volatile fields are written by the worker and polled by the UI thread.
    /// </summary>
    public volatile UploadPhase Phase;
    public volatile int BuildCurrent;
    public volatile int BuildTotal;
    public volatile bool Done;
    public bool Success;
    public volatile bool Canceled;

    public ExportStats? Stats;
    public string? AssetId;
    public bool IsUpdate;
    /// <summary>
    /// Stays -1 unless a 3D upload completes.
    /// </summary>
    public int VersionNumber = -1;
    public string WebUrl = string.Empty;
    public bool RecoveredFromConflict;

    /// <summary>Polished reason text after a failure (set on failure only).</summary>
    public string? FailureReason;

    /// <summary>HTTP status on platform-returned failures (set on failure only).</summary>
    public int HttpStatus;

    public CancellationTokenSource Cancellation { get; } = new();
}

/// <summary>
/// Drives one export: build, upload, finalize, hand off to the web viewer.
/// </summary>
internal static class UploadPipeline
{
    /// <summary>
    /// Runs the job to a terminal state; never throws — failures populate
    /// <see cref="UploadJob.FailureReason"/> and <see cref="UploadJob.HttpStatus"/>.
    /// </summary>
    public static async Task RunAsync(UploadJob job)
    {
        // One token governs build, lookup, upload and finalize, so Cancel stops whichever step is
        // running.
        var ct = job.Cancellation.Token;
        try
        {
            if (job.Kind == ExportScope.Image)
                await RunImageAsync(job, ct).ConfigureAwait(false);
            else
                await RunModel3dAsync(job, ct).ConfigureAwait(false);
        }
        catch (UploadConflictException)
        {
            // Reached only when the single retry also hits a conflict.
            job.HttpStatus = 409;
            job.FailureReason = "This project was just exported elsewhere. Try again.";
        }
        catch (UploadHttpException x)
        {
            job.HttpStatus = x.Status;
            job.FailureReason = ModelUpload.UserMessageFor(ModelUpload.ClassifyStatus(x.Status));
        }
        catch (TaskCanceledException) when (ct.IsCancellationRequested)
        {
            job.FailureReason = "Export canceled.";
        }
        catch (TaskCanceledException)
        {
            job.FailureReason = ModelUpload.UserMessageFor(UploadStatus.Network);
        }
        catch (HttpRequestException x)
        {
            job.FailureReason = ModelUpload.UserMessageFor(UploadStatus.Network);
            Log.Warn("Upload network error: " + x.Message);
        }
        catch (Exception x)
        {
            job.FailureReason = ModelUpload.UserMessageFor(UploadStatus.Other);
            Log.Error("Upload failed: " + x.Message);
        }
        finally
        {
            // Set on every path so the UI poller always sees a terminal state.
            job.Phase = UploadPhase.Done;
            job.Done = true;
        }
    }

    static async Task RunImageAsync(UploadJob job, CancellationToken ct)
    {
        job.Phase = UploadPhase.SendingBytes;
        var response = await ModelUpload.PostImageAsync(
            job.ApiKey,
            job.ImageDataUrl ?? string.Empty,
            job.DisplayNameFallback,
            job.Build,
            ct).ConfigureAwait(false);
        job.AssetId = response.Id;
        job.WebUrl = response.WebUrl ?? string.Empty;
        job.Success = true;
    }

    static async Task RunModel3dAsync(UploadJob job, CancellationToken ct)
    {
        // A failed or canceled build has already recorded its reason, so this just stops.
        if (!BuildGlb(job, ct))
            return;

        var existingAssetId = job.ExistingAssetId;
        // Lookup runs only when the model has identity and no target was chosen; the first match
        // is reused.
        if (!job.Identity.IsEmpty && string.IsNullOrEmpty(existingAssetId))
        {
            var matches = await ModelUpload.LookupAsync(job.ApiKey, job.Identity.SourceFileHash, ct)
                .ConfigureAwait(false);
            if (matches.Count > 0)
                existingAssetId = matches[0].Id;
        }

        CompleteResponse complete;
        try
        {
            complete = await RunUploadOnceAsync(job, existingAssetId, ct).ConfigureAwait(false);
        }
        catch (UploadConflictException conflict)
        {
            // HTTP 409: another export claimed the asset first. Retry once
            // against the asset the platform reports.
            job.RecoveredFromConflict = true;
            // Only one retry here; a second conflict propagates to RunAsync.
            complete = await RunUploadOnceAsync(job, conflict.ExistingAssetId, ct).ConfigureAwait(false);
        }

        // The thumbnail is attached only after finalize, because it needs the new version id.
        if (!string.IsNullOrEmpty(job.ThumbnailDataUrl))
        {
            await ModelUpload.AttachThumbnailAsync(
                job.ApiKey, complete.Id, complete.VersionId, job.ThumbnailDataUrl, job.Build, ct)
                .ConfigureAwait(false);
        }

        job.AssetId = complete.Id;
        job.VersionNumber = complete.VersionNumber;
        job.IsUpdate = complete.IsUpdate;
        job.WebUrl = complete.WebUrl ?? string.Empty;
        // Prefer the platform's asset name over the document-name fallback.
        if (!string.IsNullOrEmpty(complete.Name))
            job.DisplayNameFallback = complete.Name;
        job.Success = true;
    }

    static bool BuildGlb(UploadJob job, CancellationToken ct)
    {
        job.Phase = UploadPhase.Building;

        GlbExportResult result;
        try
        {
            result = GlbAssembler.Assemble(
                job.Scene ?? throw new InvalidOperationException("3D job has no extracted scene."),
                job.Settings.WebpQuality,
                (current, total) =>
                {
                    job.BuildCurrent = current;
                    job.BuildTotal = total;
                },
                ct);
        }
        catch (OperationCanceledException)
        {
            job.Canceled = true;
            return false;
        }

        // A failed result after cancellation counts as a cancel, not an error.
        if (!result.Success)
        {
            if (ct.IsCancellationRequested)
                job.Canceled = true;
            else
                job.FailureReason = result.ErrorMessage ?? "The model could not be exported.";
            return false;
        }

        job.GlbBytes = result.GlbBytes;
        job.Stats = result.Stats;
        Log.Info($"GLB built — {result.Stats}");

        // Checked after the build so oversized bundles fail without any network call.
        if (job.GlbBytes.Length > Constants.MaxAddon3dFileSize)
        {
            job.HttpStatus = 413;
            job.FailureReason = ModelUpload.UserMessageFor(UploadStatus.PayloadTooLarge);
            return false;
        }
        return true;
    }

    static async Task<CompleteResponse> RunUploadOnceAsync(
        UploadJob job, string? existingAssetId, CancellationToken ct)
    {
        job.Phase = UploadPhase.RequestingUrl;
        UploadUrlResponse minted;
        try
        {
            minted = await ModelUpload.RequestUploadUrlAsync(
                job.ApiKey, job.Identity, job.DisplayNameFallback,
                existingAssetId, job.Build, ct).ConfigureAwait(false);
        }
        catch (UploadConflictException second)
        {
            // HTTP 409 on the mint step: the canonical asset changed between the
            // lookup and this mint. Take the winner's id and retry once.
            job.RecoveredFromConflict = true;
            // The winner's id also flows into CompleteUploadAsync below.
            existingAssetId = second.ExistingAssetId;
            minted = await ModelUpload.RequestUploadUrlAsync(
                job.ApiKey, job.Identity, job.DisplayNameFallback,
                existingAssetId, job.Build, ct).ConfigureAwait(false);
        }

        job.Phase = UploadPhase.SendingBytes;
        // Bytes go straight to the minted storage URL, not through the API.
        await ModelUpload.PutGlbToAzureAsync(minted.UploadUrl, job.GlbBytes ?? Array.Empty<byte>(), ct).ConfigureAwait(false);

        job.Phase = UploadPhase.Finalizing;
        return await ModelUpload.CompleteUploadAsync(
            job.ApiKey, minted, job.Identity, job.DisplayNameFallback,
            existingAssetId ?? minted.ExistingAssetId, job.Build, ct)
            .ConfigureAwait(false);
    }
}
