/*
 * Holds the add-on version, Rhino version and OS slug, and turns them into one fixed sequence of
 * key/value pairs. That sequence is written three ways: as an escaped query string, as fields on a
 * JSON body, or appended to the login URL after the escaped user id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Rhino;

namespace Daltedor.Rhino.Services;

// Describes the running add-on build so the dashboard can tell clients apart.
public sealed record BuildIdentity(string AddonVersion, string HostVersion, string Os)
{
    public const string UnknownVersion = "0.0.0";

    public string Host => "rhino";

    /// <summary>
    /// An empty or null AddonVersion is reported as 0.0.0, so the addonVersion pair is always
    /// present.
    /// </summary>
    public string ReportedVersion => string.IsNullOrEmpty(AddonVersion) ? UnknownVersion : AddonVersion;

    public static BuildIdentity Snapshot()
    {
        return new BuildIdentity(AssemblyVersion(), RhinoApp.Version.ToString(), Platform.OsSlug());
    }

    public static string AssemblyVersion()
    {
        var version = typeof(BuildIdentity).Assembly.GetName().Version;
        if (version is null)
        {
            return UnknownVersion;
        }
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    public string QueryString()
    {
        // Only values are escaped, not keys; a value "a b" is written as a%20b.
        return string.Join("&", Pairs().Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
    }

    public void ApplyTo(JsonObject body)
    {
        foreach (var (key, value) in Pairs())
        {
            // A key already on the body is overwritten, not duplicated.
            body[key] = value;
        }
    }

    public string LoginUrl(string userUniqueId)
    {
        return $"{Constants.DaltedorUrl}/login?eid={Uri.EscapeDataString(userUniqueId)}&{QueryString()}";
    }

    /// <summary>
    /// host and addonVersion always come first; hostVersion and os are left out when null or empty,
    /// giving two to four pairs.
    /// </summary>
    private IEnumerable<KeyValuePair<string, string>> Pairs()
    {
        yield return new KeyValuePair<string, string>("host", Host);
        yield return new KeyValuePair<string, string>("addonVersion", ReportedVersion);
        if (!string.IsNullOrEmpty(HostVersion))
        {
            yield return new KeyValuePair<string, string>("hostVersion", HostVersion);
        }
        if (!string.IsNullOrEmpty(Os))
        {
            yield return new KeyValuePair<string, string>("os", Os);
        }
    }
}
