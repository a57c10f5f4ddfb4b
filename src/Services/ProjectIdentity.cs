/*
 * Pairs a source-file hash with its file name; a null or empty hash means empty.
 */
namespace Daltedor.Rhino.Services;

public readonly record struct ProjectIdentity(string SourceFileHash, string SourceFileName)
{
    public bool IsEmpty => string.IsNullOrEmpty(SourceFileHash);

    public static ProjectIdentity Empty => new ProjectIdentity(string.Empty, string.Empty);
}
