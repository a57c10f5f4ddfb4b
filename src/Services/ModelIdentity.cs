/*
 * Hashes the normalized path, the literal "rhino" and a GUID kept in the document's user text into
 * a lowercase SHA-256 hex string, paired with the bare file name. Compute creates and stores the
 * GUID when it is missing; Peek only reads it. A document with an empty path gets
 * ProjectIdentity.Empty.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rhino;

namespace Daltedor.Rhino.Services;

// Derives a stable identity for a saved document from its path and a project id
// stored in the document's user text, without sending the full path anywhere.
internal static class ModelIdentity
{
    private const string UserTextSection = "DALTEDOR";
    private const string ProjectIdKey = "projectId";

    public static ProjectIdentity ComputeForCurrentProject(RhinoDoc doc)
    {
        var path = doc?.Path ?? string.Empty;
        if (string.IsNullOrEmpty(path))
        {
            return ProjectIdentity.Empty;
        }
        var projectId = ResolveOrCreateProjectId(doc!);
        // C:\Models\A.3dm is hashed as "c:/models/a.3dm\nrhino\n<guid>", so differences in case or
        // slash direction give the same hash.
        return new ProjectIdentity(Sha256Hex(NormalizePath(path) + "\nrhino\n" + projectId), Path.GetFileName(path));
    }

    public static ProjectIdentity PeekForCurrentProject(RhinoDoc doc)
    {
        var path = doc?.Path ?? string.Empty;
        if (string.IsNullOrEmpty(path))
        {
            return ProjectIdentity.Empty;
        }
        // With no stored id this hashes an empty id, so it differs from the hash Compute gives
        // once it has assigned one.
        var projectId = doc!.Strings.GetValue(UserTextSection, ProjectIdKey) ?? string.Empty;
        return new ProjectIdentity(Sha256Hex(NormalizePath(path) + "\nrhino\n" + projectId), Path.GetFileName(path));
    }

    private static string ResolveOrCreateProjectId(RhinoDoc doc)
    {
        var existing = doc.Strings.GetValue(UserTextSection, ProjectIdKey) ?? string.Empty;
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }
        var created = Guid.NewGuid().ToString();
        // The id is only set in memory; it lasts only if the document is saved afterwards.
        doc.Strings.SetString(UserTextSection, ProjectIdKey, created);
        Log.Info("Assigned DALTEDOR project id to document (persists on next save)");
        return created;
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/').ToLowerInvariant().Normalize(NormalizationForm.FormC);
    }

    private static string Sha256Hex(string input)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }
}
