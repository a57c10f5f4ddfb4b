// Stands in for the DALTEDOR web service: the routes the add-on calls, with its state kept in
// memory. Start: dotnet run --project stubs/DaltedorServer -- --urls http://127.0.0.1:5080
// [--latest 1.2.0] [--minimum 1.0.0] [--project NAME]
using System.Security.Cryptography;
using System.Text;

namespace DaltedorServer;

public static class ServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>The service with its routes, not yet started.</summary>
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.Create(args);
        var store = new Store();

        app.MapGet("/login", (string eid) =>
        {
            store.Link(eid);
            return Results.Content("<html><body>Your DALTEDOR account is linked. You can return to Rhino.</body></html>", "text/html");
        });

        app.MapGet("/api/v1/addon/status", (HttpRequest request, string? addonVersion) =>
        {
            var (latest, minimum, project) = (app.Configuration["latest"], app.Configuration["minimum"], app.Configuration["project"]);
            var key = request.Headers["X-Api-Key"].ToString();
            var linkage = key.Length == 0 ? "unknown" : store.IsLinked(key) ? "linked" : "unlinked";
            var version = Version.TryParse(addonVersion, out var v) ? v : new Version(0, 0, 0);
            var status = minimum != null && version < Version.Parse(minimum) ? "blocked"
                : latest != null && version < Version.Parse(latest) ? "outdated"
                : "ok";
            return Results.Json(new
            {
                linkage,
                status,
                latestVersion = latest,
                message = status == "ok" ? null : new
                {
                    title = status == "blocked" ? "This add-on version is no longer supported" : "A new DALTEDOR add-on is available",
                    body = $"You have {version}; the latest is {latest ?? minimum}.",
                    upgradeUrl = BaseUrl(request) + "/download",
                },
                targetProject = linkage == "linked" && project != null
                    ? new { name = project, shortId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project)))[..8].ToLowerInvariant() }
                    : null,
            });
        });

        var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
            store.IsLinked(context.HttpContext.Request.Headers["X-Api-Key"].ToString())
                ? await next(context)
                : Results.Json(new { status = "error", message = "Not linked." }, statusCode: 401));

        api.MapGet("/3d/lookup", (HttpRequest request, string sourceFileHash) =>
            Results.Json(new { assets = store.Lookup(Key(request), sourceFileHash).Select(a => a.Summary(BaseUrl(request))) }));

        api.MapPost("/3d/upload-url", (HttpRequest request, Body body) =>
        {
            var key = Key(request);
            Asset? asset;
            if (!string.IsNullOrEmpty(body.ExistingAssetId))
            {
                asset = store.Find(key, body.ExistingAssetId);
                if (asset is null)
                {
                    return Results.NotFound(new { status = "error", message = "No such asset." });
                }
            }
            else if (store.Claimed(key, body.SourceFileHash) is { } claimed)
            {
                return Results.Json(new
                {
                    status = "error",
                    message = "Another export already claimed this file.",
                    data = new { existingAssetId = claimed.Id, existingAssetName = claimed.Name },
                }, statusCode: 409);
            }
            else
            {
                asset = store.Add(key, body);
            }
            var storageFilename = store.Mint(asset);
            return Results.Json(new
            {
                id = asset.Id,
                uploadUrl = $"{BaseUrl(request)}/blob/{storageFilename}",
                storageFilename,
                isUpdate = asset.Versions.Count > 0,
                versionNumber = asset.Versions.Count + 1,
                existingAssetId = asset.Versions.Count > 0 ? asset.Id : null,
            });
        });

        app.MapPut("/blob/{storageFilename}", async (HttpRequest request, string storageFilename) =>
        {
            if (request.Headers["x-ms-blob-type"] != "BlockBlob")
            {
                return Results.BadRequest("x-ms-blob-type must be BlockBlob.");
            }
            using var bytes = new MemoryStream();
            await request.Body.CopyToAsync(bytes);
            return store.PutBlob(storageFilename, bytes.ToArray()) ? Results.Created() : Results.NotFound();
        });

        api.MapPost("/3d/upload-complete", (HttpRequest request, Body body) =>
        {
            var asset = store.Find(Key(request), body.Id);
            var glb = store.Blob(body.StorageFilename);
            if (asset is null)
            {
                return Results.NotFound(new { status = "error", message = "No such asset." });
            }
            if (!IsGlb(glb))
            {
                return Results.BadRequest(new { status = "error", message = "The stored upload is not a GLB." });
            }
            var version = store.Complete(asset, glb!);
            var baseUrl = BaseUrl(request);
            return Results.Json(new
            {
                id = asset.Id,
                name = asset.Name,
                glbUrl = $"{baseUrl}/assets/{asset.Id}/v/{version.Number}.glb",
                thumbnailUrl = $"{baseUrl}/assets/{asset.Id}/v/{version.Number}/thumbnail",
                isUpdate = version.Number > 1,
                renderState = "ready",
                createdAt = asset.CreatedAt,
                updatedAt = asset.UpdatedAt,
                versionId = version.Id,
                versionNumber = version.Number,
                existingAssetId = version.Number > 1 ? asset.Id : null,
                webUrl = $"{baseUrl}/assets/{asset.Id}",
            });
        });

        api.MapPost("/3d/upload-thumbnail", (HttpRequest request, Body body) =>
        {
            var version = store.Find(Key(request), body.ObjectId)?.Versions.FirstOrDefault(v => v.Id == body.VersionId);
            if (version is null)
            {
                return Results.NotFound(new { status = "error", message = "No such asset version." });
            }
            if (DataUrl.Parse(body.ThumbnailDataUrl) is not { } thumbnail)
            {
                return Results.BadRequest(new { status = "error", message = "thumbnailDataUrl must be a base64 image data URL." });
            }
            version.Thumbnail = thumbnail;
            return Results.Json(new { status = "ok" });
        });

        api.MapPost("/images", (HttpRequest request, Body body) =>
        {
            if (DataUrl.Parse(body.ImageDataUrl) is not { } image)
            {
                return Results.BadRequest(new { status = "error", message = "imageDataUrl must be a base64 image data URL." });
            }
            var id = store.AddImage(image);
            return Results.Json(new { id, webUrl = $"{BaseUrl(request)}/images/{id}" });
        });

        app.MapGet("/assets/{id}", (HttpRequest request, string id) =>
            store.Find(null, id) is { } asset ? Results.Json(asset.Summary(BaseUrl(request))) : Results.NotFound());
        app.MapGet("/assets/{id}/v/{number:int}.glb", (string id, int number) =>
            store.Find(null, id)?.Versions.ElementAtOrDefault(number - 1) is { } v ? Results.Bytes(v.Glb, "model/gltf-binary") : Results.NotFound());
        app.MapGet("/assets/{id}/v/{number:int}/thumbnail", (string id, int number) =>
            store.Find(null, id)?.Versions.ElementAtOrDefault(number - 1)?.Thumbnail is { } t ? Results.Bytes(t.Bytes, t.MimeType) : Results.NotFound());
        app.MapGet("/images/{id}", (string id) =>
            store.Image(id) is { } image ? Results.Bytes(image.Bytes, image.MimeType) : Results.NotFound());
        return app;
    }

    private static string Key(HttpRequest request) => request.Headers["X-Api-Key"].ToString();

    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>The glTF binary header: magic "glTF", version 2, and the file's own length.</summary>
    private static bool IsGlb(byte[]? bytes) =>
        bytes is { Length: >= 12 }
        && BitConverter.ToUInt32(bytes, 0) == 0x46546C67
        && BitConverter.ToUInt32(bytes, 4) == 2
        && BitConverter.ToUInt32(bytes, 8) == bytes.Length;
}

/// <summary>The fields of every JSON body the add-on posts; each route reads its own.</summary>
public sealed record Body(
    string? Name,
    string? SourceFileHash,
    string? SourceFileName,
    string? ExistingAssetId,
    string? Id,
    string? StorageFilename,
    string? ObjectId,
    string? VersionId,
    string? ThumbnailDataUrl,
    string? ImageDataUrl);

public sealed record DataUrl(string MimeType, byte[] Bytes)
{
    /// <summary>A data:image/…;base64, URL with a body that decodes, else null.</summary>
    public static DataUrl? Parse(string? url)
    {
        const string prefix = "data:image/";
        var comma = url?.IndexOf(";base64,", StringComparison.Ordinal) ?? -1;
        if (url is null || !url.StartsWith(prefix, StringComparison.Ordinal) || comma <= prefix.Length)
        {
            return null;
        }
        var bytes = new byte[url.Length];
        return Convert.TryFromBase64String(url[(comma + 8)..], bytes, out var length) && length > 0
            ? new DataUrl(url[5..comma], bytes[..length])
            : null;
    }
}
