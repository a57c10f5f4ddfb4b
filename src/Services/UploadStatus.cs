/*
 * Lists kinds of upload outcome; None comes first, so it is the default value.
 */
namespace Daltedor.Rhino.Services
{
    public enum UploadStatus
    {
        None,
        BadRequest,
        Unauthorized,
        Forbidden,
        NotFound,
        Conflict,
        PayloadTooLarge,
        ServerError,
        Network,
        Other,
    }
}
