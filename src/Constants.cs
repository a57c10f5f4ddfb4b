/*
 * Holds fixed settings shared across the add-on: the service base address, read once from
 * DALTEDOR_URL when the class is first used, relative API paths, a 3D file size cap, identifying
 * tags and two timeouts.
 */
namespace Daltedor.Rhino;

internal static class Constants
{
    /// <summary>
    /// The service's base address; the environment variable DALTEDOR_URL overrides it.
    /// </summary>
    public static readonly string DaltedorUrl = Environment.GetEnvironmentVariable("DALTEDOR_URL") ?? "https://app.render.example";
    /// <summary>
    /// Upper limit in bytes on a built GLB; any larger bundle is rejected before upload with a
    /// payload-too-large message.
    /// </summary>
    public const long MaxAddon3dFileSize = 200_000_000L;
    public const string SourceTag = "rhino";
    public const string AddOnName = "DALTEDOR";

    public const string LookupPath = "/api/v1/3d/lookup";
    public const string UploadUrlPath = "/api/v1/3d/upload-url";
    public const string UploadCompletePath = "/api/v1/3d/upload-complete";
    public const string UploadThumbnailPath = "/api/v1/3d/upload-thumbnail";
    public const string ImagesPath = "/api/v1/images";
    public const string AddonStatusPath = "/api/v1/addon/status";

    public static readonly TimeSpan ControlTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan UploadTimeout = TimeSpan.FromSeconds(60);
}
