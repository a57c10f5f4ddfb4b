// Stands in for the DALTEDOR service's storage: accounts, assets with their versions, blobs
// and images, in memory.
namespace DaltedorServer;

public sealed class AssetVersion
{
    public required string Id { get; init; }

    public required int Number { get; init; }

    public required byte[] Glb { get; init; }

    public DataUrl? Thumbnail { get; set; }
}

public sealed class Asset
{
    public required string Id { get; init; }

    public required string Owner { get; init; }

    public required string Name { get; set; }

    public required string SourceFileHash { get; init; }

    public required string SourceFileName { get; init; }

    public string CreatedAt { get; } = DateTime.UtcNow.ToString("O");

    public string UpdatedAt { get; set; } = DateTime.UtcNow.ToString("O");

    public List<AssetVersion> Versions { get; } = new();

    /// <summary>The lookup's fields, and the versions with their addresses.</summary>
    public object Summary(string baseUrl) => new
    {
        id = Id,
        name = Name,
        source = "rhino",
        sourceFileName = SourceFileName,
        createdAt = CreatedAt,
        updatedAt = UpdatedAt,
        thumbnailUrl = Versions.LastOrDefault(v => v.Thumbnail != null) is { } t ? $"{baseUrl}/assets/{Id}/v/{t.Number}/thumbnail" : string.Empty,
        versions = Versions.Select(v => new { versionId = v.Id, versionNumber = v.Number, glbUrl = $"{baseUrl}/assets/{Id}/v/{v.Number}.glb" }),
    };
}

public sealed class Store
{
    private readonly object _gate = new();
    private readonly HashSet<string> _linked = new();
    private readonly List<Asset> _assets = new();
    private readonly Dictionary<string, (Asset Asset, byte[]? Bytes)> _blobs = new();
    private readonly Dictionary<string, DataUrl> _images = new();

    public void Link(string eid)
    {
        lock (_gate) _linked.Add(eid);
    }

    public bool IsLinked(string key)
    {
        lock (_gate) return _linked.Contains(key);
    }

    /// <summary>The caller's assets with that hash and a completed version, newest first.</summary>
    public Asset[] Lookup(string owner, string hash)
    {
        lock (_gate) return _assets.Where(a => a.Owner == owner && a.SourceFileHash == hash && a.Versions.Count > 0).OrderByDescending(a => a.UpdatedAt).ToArray();
    }

    /// <summary>The caller's asset (any owner's when owner is null).</summary>
    public Asset? Find(string? owner, string? id)
    {
        lock (_gate) return _assets.FirstOrDefault(a => a.Id == id && (owner == null || a.Owner == owner));
    }

    /// <summary>The caller's asset that already holds this non-empty hash.</summary>
    public Asset? Claimed(string owner, string? hash)
    {
        lock (_gate) return string.IsNullOrEmpty(hash) ? null : _assets.FirstOrDefault(a => a.Owner == owner && a.SourceFileHash == hash);
    }

    public Asset Add(string owner, Body body)
    {
        var asset = new Asset
        {
            Id = Guid.NewGuid().ToString("N"),
            Owner = owner,
            Name = body.Name ?? "Untitled",
            SourceFileHash = body.SourceFileHash ?? string.Empty,
            SourceFileName = body.SourceFileName ?? string.Empty,
        };
        lock (_gate) _assets.Add(asset);
        return asset;
    }

    /// <summary>A new blob name for the asset's next version.</summary>
    public string Mint(Asset asset)
    {
        var name = $"{asset.Id}-{Guid.NewGuid():N}.glb";
        lock (_gate) _blobs[name] = (asset, null);
        return name;
    }

    public bool PutBlob(string name, byte[] bytes)
    {
        lock (_gate)
        {
            if (!_blobs.TryGetValue(name, out var blob))
            {
                return false;
            }
            _blobs[name] = (blob.Asset, bytes);
            return true;
        }
    }

    public byte[]? Blob(string? name)
    {
        lock (_gate) return name != null && _blobs.TryGetValue(name, out var blob) ? blob.Bytes : null;
    }

    public AssetVersion Complete(Asset asset, byte[] glb)
    {
        lock (_gate)
        {
            var version = new AssetVersion { Id = Guid.NewGuid().ToString("N"), Number = asset.Versions.Count + 1, Glb = glb };
            asset.Versions.Add(version);
            asset.UpdatedAt = DateTime.UtcNow.ToString("O");
            return version;
        }
    }

    public string AddImage(DataUrl image)
    {
        var id = Guid.NewGuid().ToString("N");
        lock (_gate) _images[id] = image;
        return id;
    }

    public DataUrl? Image(string id)
    {
        lock (_gate) return _images.GetValueOrDefault(id);
    }
}
