using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Daltedor.Rhino.Services;

/// <summary>
/// Four-step 3D upload pipeline: (1) lookup sibling assets by sourceFileHash, (2)
/// upload-url mint, (3) PUT the GLB to Azure, (4) upload-complete.
/// </summary>
internal static class ModelUpload
{
    /// <summary>
    /// Relative request paths resolve against this client's BaseAddress, so every control call must
    /// go through ApiRequest or a relative HttpRequestMessage and be sent here, not on BlobClient.
    /// </summary>
    private static readonly HttpClient ControlClient = CreateControlClient();

    // Azure blob PUT gets its own client with the upload timeout.
    private static readonly HttpClient BlobClient = new HttpClient { Timeout = Constants.UploadTimeout };

    /// <summary>
    /// Shared by request composition and response parsing: camelCase names on the way out,
    /// case-insensitive matching on the way in, and null members such as a null existingAssetId are
    /// dropped from the body instead of sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // ---- Status mapping ----------------------------------------------

    public static UploadStatus ClassifyStatus(int httpStatus) => httpStatus switch
    {
        >= 200 and < 300 => UploadStatus.None,
        400 => UploadStatus.BadRequest,
        401 => UploadStatus.Unauthorized,
        403 => UploadStatus.Forbidden,
        404 => UploadStatus.NotFound,
        409 => UploadStatus.Conflict,
        413 => UploadStatus.PayloadTooLarge,
        >= 500 and < 600 => UploadStatus.ServerError,
        _ => UploadStatus.Other,
    };

    /// <summary>
    /// Conflict has no entry and falls to the generic message, since a 409 from the control API
    /// arrives as UploadConflictException and is meant to be handled by the new-vs-reuse choice.
    /// </summary>
    public static string UserMessageFor(UploadStatus status) => status switch
    {
        UploadStatus.None => "Uploaded.",
        UploadStatus.BadRequest => "Something about this export looked malformed. Try again.",
        UploadStatus.Unauthorized => "Your DALTEDOR account is no longer linked. Re-link to continue.",
        UploadStatus.Forbidden => "Your account doesn't have 3D upload permission. Contact support.",
        UploadStatus.NotFound => "The asset you were updating was deleted. Export as new to continue.",
        UploadStatus.PayloadTooLarge => "This export is larger than 200 MB. Try exporting a smaller scope or lower texture quality.",
        UploadStatus.ServerError => "DALTEDOR is temporarily unavailable. Try again in a moment.",
        UploadStatus.Network => "Couldn't reach DALTEDOR. Check your connection and try again.",
        _ => "Something went wrong. Try again.",
    };

    // ---- Lookup ------------------------------------------------------

    private sealed record LookupResponse(IReadOnlyList<LookupAsset> Assets);

    /// <summary>
    /// Fresh sibling list from /api/v1/3d/lookup. No caching — cache state would drift as soon as the
    /// user mints a new version.
    /// </summary>
    public static async Task<IReadOnlyList<LookupAsset>> LookupAsync(
        string apiKey, string sourceFileHash, CancellationToken ct = default)
    {
        // A file with no hash has no siblings to find, so no request is made.
        if (string.IsNullOrEmpty(sourceFileHash))
            return Array.Empty<LookupAsset>();

        var path = Constants.LookupPath + "?sourceFileHash=" + Uri.EscapeDataString(sourceFileHash);
        using var request = ApiRequest(HttpMethod.Get, path, apiKey);
        var response = await SendJsonAsync<LookupResponse>(request, ct).ConfigureAwait(false);
        // A 2xx body that deserializes to null, or carries no assets array, is treated as "no
        // siblings" rather than an error.
        return response?.Assets ?? Array.Empty<LookupAsset>();
    }

    // ---- upload-url --------------------------------------------------

    public static async Task<UploadUrlResponse> RequestUploadUrlAsync(
        string apiKey,
        ProjectIdentity identity,
        string name,
        string? existingAssetId,
        BuildIdentity build,
        CancellationToken ct = default)
    {
        // mimeType is sent as the extension ".glb", not a MIME type; the PUT later uses
        // model/gltf-binary.
        var body = ComposeJson(new
        {
            name,
            mimeType = ".glb",
            source = Constants.SourceTag,
            sourceFileHash = identity.SourceFileHash,
            sourceFileName = identity.SourceFileName,
            existingAssetId,
        }, build);
        Log.Info($"upload-url body: {body}");

        using var request = ApiRequest(HttpMethod.Post, Constants.UploadUrlPath, apiKey, JsonBody(body));

        // SendJsonAsync throws UploadConflictException on a 409 carrying data.existingAssetId,
        // surfaced to the commit path so it can offer the new-vs-reuse choice.
        return await SendJsonAsync<UploadUrlResponse>(request, ct).ConfigureAwait(false)
               ?? throw new UploadHttpException(0);
    }

    // ---- Azure PUT ---------------------------------------------------

    public static async Task PutGlbToAzureAsync(string uploadUrl, byte[] glbBytes, CancellationToken ct = default)
    {
        // 200 MB guard so the user gets the friendly status mapping before Azure does.
        if (glbBytes.Length > Constants.MaxAddon3dFileSize)
            throw new UploadHttpException(413);

        // The whole GLB is held in memory and sent in one PUT, so the 200 MB guard above also
        // bounds this buffer.
        using var content = new ByteArrayContent(glbBytes);
        // The SAS is sr=b (block blob) — a destination without this header fails 409/InvalidBlobType.
        content.Headers.Add("x-ms-blob-type", "BlockBlob");
        content.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");

        Log.Info($"→ PUT GLB to Azure ({glbBytes.Length} bytes)");
        // Absolute SAS URL on the client without a BaseAddress and without X-Api-Key, so the
        // account key never reaches blob storage.
        using var response = await BlobClient.PutAsync(uploadUrl, content, ct).ConfigureAwait(false);
        var code = (int)response.StatusCode;
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            Log.Warn($"← PUT {code} (Azure): {Truncate(body)}");
            throw new UploadHttpException(code);
        }

        Log.Info($"← PUT {code} (GLB stored)");
    }

    // ---- upload-complete ---------------------------------------------

    public static async Task<CompleteResponse> CompleteUploadAsync(
        string apiKey,
        UploadUrlResponse minted,
        ProjectIdentity identity,
        string name,
        string? existingAssetId,
        BuildIdentity build,
        CancellationToken ct = default)
    {
        // minted.Id, StorageFilename and VersionNumber must match the upload-url response whose
        // URL received the PUT; the same name, identity and existingAssetId as that request are
        // passed again.
        var body = ComposeJson(new
        {
            id = minted.Id,
            storageFilename = minted.StorageFilename,
            versionNumber = minted.VersionNumber,
            source = Constants.SourceTag,
            name,
            sourceFileHash = identity.SourceFileHash,
            sourceFileName = identity.SourceFileName,
            existingAssetId,
        }, build);
        Log.Info($"upload-complete body: {body}");

        using var request = ApiRequest(HttpMethod.Post, Constants.UploadCompletePath, apiKey, JsonBody(body));

        return await SendJsonAsync<CompleteResponse>(request, ct).ConfigureAwait(false)
               ?? throw new UploadHttpException(0);
    }

    // ---- Thumbnail ---------------------------------------------------

    public static async Task AttachThumbnailAsync(
        string apiKey, string objectId, string versionId, string thumbnailDataUrl, BuildIdentity build,
        CancellationToken ct = default)
    {
        // Best-effort: a failed thumbnail must not roll back the version.
        try
        {
            var body = ComposeJson(
                new { objectId, versionId, thumbnailDataUrl },
                build);
            using var request = ApiRequest(HttpMethod.Post, Constants.UploadThumbnailPath, apiKey, JsonBody(body));
            Log.Info($"→ {request.Method} {request.RequestUri}");
            // Sent directly rather than through SendJsonAsync, so a 409 here is logged like any
            // other failure instead of raising UploadConflictException.
            using var response = await ControlClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                Log.Warn($"Thumbnail attach returned {(int)response.StatusCode}; ignoring (best-effort).");
        }
        catch (Exception ex)
        {
            Log.Warn("Thumbnail attach failed; ignoring (best-effort): " + ex.Message);
        }
    }

    // ---- Image export (POST /api/v1/images) -------------------------

    // sourceFileHash is not sent with image uploads.
    public static async Task<ImageResponse> PostImageAsync(
        string apiKey, string imageDataUrl, string name, BuildIdentity build, CancellationToken ct = default)
    {
        // Metadata only — never the dataUrl bytes (which would be ~MBs of base64 in the log).
        Log.Info($"image POST: name='{name}', source='rhino', " +
                 $"build={build.ReportedVersion}/{build.Os}, dataUrl={imageDataUrl.Length} chars");
        using var request = ApiRequest(HttpMethod.Post, Constants.ImagesPath, apiKey,
            JsonBody(BuildImageBody(imageDataUrl, name, build)));
        return await SendJsonAsync<ImageResponse>(request, ct).ConfigureAwait(false)
               ?? throw new UploadHttpException(0);
    }

    /// <summary>
    /// Raw JSON for an image upload, tagged with this client's <c>source</c>.
    /// </summary>
    internal static string BuildImageBody(string imageDataUrl, string name, BuildIdentity build) =>
        ComposeJson(new { imageDataUrl, name, source = Constants.SourceTag }, build);

    // ---- Addon status (GET /api/v1/addon/status) ---------------------

    /// <summary>
    /// Best-effort version-gate status check for a linked session. Transport failures, HTTP errors and
    /// malformed bodies return null so the caller keeps its cached state.
    /// </summary>
    public static async Task<AddonStatusResult?> AddonStatusAsync(
        string apiKey, BuildIdentity build, CancellationToken ct = default)
    {
        // Relative path, sent on ControlClient; the build fields travel in the query string
        // because this is a GET with no body.
        var path = Constants.AddonStatusPath + "?" + build.QueryString();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, path);
            request.Headers.Accept.ParseAdd("application/json");
            // The key is sent only when we have one, i.e. a linked session.
            if (!string.IsNullOrEmpty(apiKey))
                request.Headers.Add("X-Api-Key", apiKey);

            Log.Info("→ GET " + path);
            using var response = await ControlClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                Log.Info($"← {(int)response.StatusCode} {path}; status check is best-effort, ignoring.");
                return null;
            }

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return ParseAddonStatus(body);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or OperationCanceledException or IOException)
        {
            // Best-effort: a failed gate check must never throw out of the upload pipeline.
            // OperationCanceledException also covers HttpClient's own response-timeout cancellation.
            Log.Info("Addon status check could not reach DALTEDOR: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Parses the status envelope's payload. Unknown <c>status</c>/<c>linkage</c> values and a
    /// malformed <c>targetProject</c> degrade toward "ok" rather than failing the whole parse — only a
    /// body that isn't a JSON object, or a field of the wrong kind, returns null.
    /// </summary>
    internal static AddonStatusResult? ParseAddonStatus(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var data = document.RootElement;

            // A missing or non-string-null value becomes "" and then "unknown"; a non-string value
            // makes GetString throw InvalidOperationException, which the catch below turns into null.
            var linkage = NormalizeLinkage(
                data.TryGetProperty("linkage", out var linkageEl) ? linkageEl.GetString() ?? string.Empty : string.Empty);
            // Missing or unrecognised status falls back to "ok", so a server that adds a new value
            // never blocks the add-on.
            var status = NormalizeStatus(
                data.TryGetProperty("status", out var statusEl) ? statusEl.GetString() ?? string.Empty : string.Empty);
            var latestVersion = data.TryGetProperty("latestVersion", out var latestEl) ? latestEl.GetString() : null;

            var message = data.TryGetProperty("message", out var messageEl) ? ParseAddonMessage(messageEl) : null;
            var target = data.TryGetProperty("targetProject", out var targetEl) ? ParseTargetProject(targetEl) : null;

            return new AddonStatusResult(linkage, status, latestVersion, message, target);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // InvalidOperationException: a body that is not an object, or a field of the wrong kind.
            Log.Warn("Addon status parse failed: " + ex.Message);
            return null;
        }
    }

    private static AddonStatusMessage? ParseAddonMessage(JsonElement message)
    {
        if (message.ValueKind != JsonValueKind.Object)
            return null;

        var title = message.TryGetProperty("title", out var titleEl) ? titleEl.GetString() ?? string.Empty : string.Empty;
        var body = message.TryGetProperty("body", out var bodyEl) ? bodyEl.GetString() ?? string.Empty : string.Empty;
        var upgradeUrl = message.TryGetProperty("upgradeUrl", out var urlEl) ? urlEl.GetString() ?? string.Empty : string.Empty;

        // An entirely empty message object is no banner at all, not a banner with blank text.
        if (title.Length == 0 && body.Length == 0 && upgradeUrl.Length == 0)
            return null;

        return new AddonStatusMessage(title, body, upgradeUrl);
    }

    private static AddonTargetProject? ParseTargetProject(JsonElement target)
    {
        if (target.ValueKind != JsonValueKind.Object)
            return null;

        // A target without a non-empty string name is dropped entirely; shortId alone is not
        // enough to show one.
        var name = target.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String
            ? nameEl.GetString() ?? string.Empty : string.Empty;
        if (name.Length == 0)
            return null;

        string? shortId = null;
        if (target.TryGetProperty("shortId", out var shortEl) && shortEl.ValueKind == JsonValueKind.String)
            shortId = shortEl.GetString();

        return new AddonTargetProject(name, shortId);
    }

    private static string NormalizeLinkage(string linkage) => linkage switch
    {
        "linked" or "unlinked" or "unknown" => linkage,
        _ => "unknown",
    };

    private static string NormalizeStatus(string status) => status switch
    {
        "ok" or "outdated" or "blocked" => status,
        _ => "ok",
    };

    // ---- helpers -----------------------------------------------------

    private static HttpRequestMessage ApiRequest(HttpMethod method, string path, string apiKey, HttpContent? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body };
        request.Headers.Add("X-Api-Key", apiKey);
        request.Headers.Accept.ParseAdd("application/json");
        return request;
    }

    // Every DALTEDOR JSON request body carries the requesting addon's reported build identity. The
    // anonymous payload built by the caller goes through the serializer (so its naming/ignore-null
    // rules still apply) and the build fields are merged in.
    internal static string ComposeJson(object payload, BuildIdentity build)
    {
        // The payload must serialize to a JSON object; AsObject throws on a primitive or array, so
        // callers always pass an anonymous object.
        var node = JsonSerializer.SerializeToNode(payload, Json)!.AsObject();
        // Build fields are merged after serialization, so they are not subject to the camelCase
        // policy.
        build.ApplyTo(node);
        return node.ToJsonString();
    }

    private static StringContent JsonBody(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    private static async Task<T?> SendJsonAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        Log.Info($"→ {request.Method} {request.RequestUri}");
        using var response = await ControlClient.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var code = (int)response.StatusCode;

        // Checked before the generic failure branch so a 409 carries the server's existingAssetId
        // to the commit path instead of becoming a plain UploadHttpException.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            Log.Info($"← {code} {request.RequestUri} (conflict): {Truncate(body)}");
            throw new UploadConflictException(ExtractExistingAssetId(body));
        }

        if (!response.IsSuccessStatusCode)
        {
            Log.Warn($"← {code} {request.RequestUri}: {Truncate(body)}");
            throw new UploadHttpException(code);
        }

        Log.Info($"← {code} {request.RequestUri} ({body.Length} bytes)");
        // A non-null result still may lack required fields; callers only guard against the whole
        // body being null.
        var result = JsonSerializer.Deserialize<T>(body, Json);
        if (result is null)
            Log.Warn($"← {code} {request.RequestUri} deserialized to null for {typeof(T).Name}; body: {Truncate(body)}");
        return result;
    }

    // Never log a whole response body unbounded. 2 KB is plenty to diagnose a 4xx.
    private static string Truncate(string s, int max = 2000) =>
        string.IsNullOrEmpty(s) ? "<empty>" : s.Length <= max ? s : $"{s[..max]}…(+{s.Length - max} more chars)";

    // Parses data.existingAssetId out of a 409 body ({"status":"error","message":"…",
    // "data":{"existingAssetId":"…","existingAssetName":"…"}}). Empty string if absent/unparseable.
    private static string ExtractExistingAssetId(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("data", out var data) &&
                data.TryGetProperty("existingAssetId", out var id))
            {
                // A non-string existingAssetId makes GetString throw InvalidOperationException,
                // which the catch below covers.
                return id.GetString() ?? string.Empty;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Non-JSON or unexpected-shape 409 body: fall through to the empty string.
        }

        return string.Empty;
    }

    private static HttpClient CreateControlClient()
    {
        // Control calls use the short control timeout; only the blob PUT gets the longer upload
        // timeout.
        return new HttpClient { BaseAddress = new Uri(Constants.DaltedorUrl), Timeout = Constants.ControlTimeout };
    }
}
