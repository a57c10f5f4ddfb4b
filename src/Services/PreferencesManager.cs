using Rhino;

namespace Daltedor.Rhino.Services;

/// <summary>Persisted add-on state backing the user-facing flow.</summary>
public sealed class DaltedorPrefs
{
    public string UserUniqueId { get; set; } = string.Empty;
    public int Last3dExportScope { get; set; } = 1;     // ScopeVisible
    public int WebpQuality { get; set; } = 75;
    public int LastExportKind { get; set; } = 1;        // Kind3d
    /// <summary>
    /// Stored as a string in settings, since PersistentSettings is written here only through
    /// SetString for this value.
    /// </summary>
    public long LastExportSuccessAt { get; set; }       // unix seconds; 0 = never

    // The model the most recent 3D export landed in. Empty/-1 when unknown.
    public string LastAssetId { get; set; } = string.Empty;
    public string LastAssetName { get; set; } = string.Empty;
    public int LastAssetVersion { get; set; } = -1;
    public string LastAssetSourceHash { get; set; } = string.Empty;

    /// <summary>A stored userUniqueId marks the add-on as linked.</summary>
    public bool IsLinked => !string.IsNullOrEmpty(UserUniqueId);
}

/// <summary>
/// Reads and writes DaltedorPrefs from/to RhinoCommon's PersistentSettings.
/// </summary>
internal static class PreferencesManager
{
    private const int SchemaVersion = 5;

    private const int KindImage = 0;
    private const int Kind3d = 1;
    private const int ScopeSelected = 0;
    private const int ScopeVisible = 1;

    private static global::Rhino.PersistentSettings S => DaltedorPlugin.Instance.Settings;

    public static DaltedorPrefs Load()
    {
        var p = new DaltedorPrefs
        {
            UserUniqueId = S.GetString(Keys.UserUniqueId, string.Empty),
            Last3dExportScope = S.GetInteger(Keys.Last3dExportScope, ScopeVisible),
            WebpQuality = S.GetInteger(Keys.WebpQuality, 75),
            LastExportKind = S.GetInteger(Keys.LastExportKind, Kind3d),

            LastAssetId = S.GetString(Keys.LastAssetId, string.Empty),
            LastAssetName = S.GetString(Keys.LastAssetName, string.Empty),
            LastAssetVersion = S.GetInteger(Keys.LastAssetVersion, -1),
            LastAssetSourceHash = S.GetString(Keys.LastAssetSourceHash, string.Empty),
        };

        // LastExportSuccessAt round-trips as text, ToString/Parse.
        p.LastExportSuccessAt = long.TryParse(S.GetString(Keys.LastExportSuccessAt, "0"), out var t) ? t : 0;

        // Out-of-range persisted ints are coerced back to the defaults so ToScope never sees an
        // unknown kind or scope.
        if (p.LastExportKind != KindImage && p.LastExportKind != Kind3d) p.LastExportKind = Kind3d;
        if (p.Last3dExportScope != ScopeSelected && p.Last3dExportScope != ScopeVisible) p.Last3dExportScope = ScopeVisible;

        return p;
    }

    public static void Save(DaltedorPrefs p)
    {
        // The schema version is written on every save but Load never reads it.
        S.SetInteger(Keys.SchemaVersion, SchemaVersion);
        S.SetString(Keys.UserUniqueId, p.UserUniqueId);
        S.SetInteger(Keys.Last3dExportScope, p.Last3dExportScope);
        S.SetInteger(Keys.WebpQuality, p.WebpQuality);
        S.SetInteger(Keys.LastExportKind, p.LastExportKind);
        // Written as text and read back with long.TryParse; an unparseable value loads as 0, which
        // RelativeTime shows as "never".
        S.SetString(Keys.LastExportSuccessAt, p.LastExportSuccessAt.ToString());

        S.SetString(Keys.LastAssetId, p.LastAssetId);
        S.SetString(Keys.LastAssetName, p.LastAssetName);
        S.SetInteger(Keys.LastAssetVersion, p.LastAssetVersion);
        S.SetString(Keys.LastAssetSourceHash, p.LastAssetSourceHash);
    }

    /// <summary>Maps the persisted kind/scope ints to the export-action scope (single-value radio).</summary>
    public static ExportScope ToScope(DaltedorPrefs p)
    {
        if (p.LastExportKind == KindImage) return ExportScope.Image;
        return p.Last3dExportScope == ScopeSelected ? ExportScope.Selected : ExportScope.Visible;
    }

    public static void SetScope(DaltedorPrefs p, ExportScope scope)
    {
        p.LastExportKind = scope == ExportScope.Image ? KindImage : Kind3d;
        if (scope == ExportScope.Selected) p.Last3dExportScope = ScopeSelected;
        else if (scope == ExportScope.Visible) p.Last3dExportScope = ScopeVisible;
        // ExportScope.Image leaves the persisted 3D scope untouched.
    }

    /// <summary>Lowercase RFC 4122 v4 UUID for a freshly generated userUniqueId.</summary>
    public static string GenerateUuidV4() => Guid.NewGuid().ToString();

    /// <summary>
    /// These strings are the persisted setting names; renaming one silently resets that preference
    /// for existing users.
    /// </summary>
    private static class Keys
    {
        public const string SchemaVersion = "schemaVersion";
        public const string UserUniqueId = "userUniqueId";
        public const string Last3dExportScope = "last3dExportScope";
        public const string WebpQuality = "webpQuality";
        public const string LastExportKind = "lastExportKind";
        public const string LastExportSuccessAt = "lastExportSuccessAt";
        public const string LastAssetId = "lastAssetId";
        public const string LastAssetName = "lastAssetName";
        public const string LastAssetVersion = "lastAssetVersion";
        public const string LastAssetSourceHash = "lastAssetSourceHash";
    }
}

/// <summary>
/// Human "time ago" for the export footer. Pure functions of (timestamp, now) so the
/// bucket boundaries are unit-testable without a real clock.
/// </summary>
internal static class RelativeTime
{
    /// <summary>
    /// Formats a unix-seconds timestamp relative to now. Returns "never" for the 0 placeholder
    /// (first launch / never exported).
    /// </summary>
    public static string Format(long unixSeconds)
    {
        // Zero and negative values both mean never exported.
        if (unixSeconds <= 0) return "never";
        return Format(DateTimeOffset.FromUnixTimeSeconds(unixSeconds), DateTimeOffset.Now);
    }

    /// <summary>
    /// Bucketed format, mapped to the nearest English unit:
    /// <c>&lt;45s → "just now"</c>, <c>&lt;2m → "a minute ago"</c>, <c>&lt;1h → "N minutes ago"</c>,
    /// <c>&lt;2h → "an hour ago"</c>, <c>&lt;1d → "N hours ago"</c>, <c>&lt;2d → "yesterday"</c>,
    /// <c>&lt;30d → "N days ago"</c>, <c>&lt;60d → "a month ago"</c>, <c>&lt;365d → "N months ago"</c>,
    /// <c>&lt;730d → "a year ago"</c>, else <c>"N years ago"</c>.
    /// A future timestamp (clock skew) renders as <c>"just now"</c>.
    /// </summary>
    public static string Format(DateTimeOffset when, DateTimeOffset now)
    {
        var delta = now - when;
        // Clamping negative deltas makes a future timestamp fall into the "just now" bucket.
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalSeconds < 45) return "just now";
        if (delta.TotalMinutes < 2) return "a minute ago";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes} minutes ago";
        if (delta.TotalHours < 2) return "an hour ago";
        if (delta.TotalHours < 24) return $"{(int)delta.TotalHours} hours ago";
        if (delta.TotalDays < 2) return "yesterday";
        if (delta.TotalDays < 30) return $"{(int)delta.TotalDays} days ago";
        if (delta.TotalDays < 60) return "a month ago";
        // Months are 30-day blocks: 59 days hits "a month ago", 60 to 89 days gives "2 months
        // ago", and 364 days gives "12 months ago".
        if (delta.TotalDays < 365) return $"{(int)(delta.TotalDays / 30)} months ago";
        if (delta.TotalDays < 730) return "a year ago";
        // Years are 365-day blocks, so 730 days gives "2 years ago" and leap days are ignored.
        return $"{(int)(delta.TotalDays / 365)} years ago";
    }
}
